// Stand-in for the engine scripts' driver SDK's driver exceptions used by the desktop.
using System;

namespace AltTester.AltTesterSDK.Driver
{
    public class ConnectionException : Exception
    {
        public ConnectionException(string message) : base(message)
        {
        }
    }

    public class ConnectionTimeoutException : Exception
    {
        public ConnectionTimeoutException(string message) : base(message)
        {
        }
    }

    public class FormatException : Exception
    {
        public FormatException(string message) : base(message)
        {
        }
    }
}
