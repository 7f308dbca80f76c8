/*
 * Defines an exception type whose three constructors forward the message and inner exception to
 * Exception unchanged.
 */
using System;

namespace Nornenor.ZalviBex.Server
{
    public class CustomException : Exception
    {
        public CustomException() : base()
        { }

        public CustomException(string message) : base(message)
        { }

        public CustomException(string message, Exception innerException) : base(message, innerException)
        { }
    }
}
