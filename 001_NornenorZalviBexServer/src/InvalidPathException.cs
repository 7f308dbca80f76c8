/*
 * Defines an AltException whose inner-exception constructor always uses the message invalidPath.
 */
using System;

namespace Nornenor.ZalviBex.Server
{
    public class InvalidPathException : AltException
    {
        public InvalidPathException(System.Exception innerException) : base("invalidPath", innerException)
        {
        }

        public InvalidPathException(string message) : base(message)
        {

        }
    }
}
