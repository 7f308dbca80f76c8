/*
 * Defines an exception type whose three constructors pass the message and inner exception straight
 * to Exception.
 */
using System;

namespace Nornenor.ZalviBex.Server
{
    public class AltException : Exception
    {
        public AltException() : base()
        { }

        public AltException(string message) : base(message)
        { }

        public AltException(string message, Exception inner) : base(message, inner)
        { }
    }
}
