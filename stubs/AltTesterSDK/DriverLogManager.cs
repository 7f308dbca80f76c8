// Stand-in for the engine scripts' driver SDK's driver log manager: a switch for the SDK's own console logging.
using System;

namespace AltTester.AltTesterSDK.Driver.Logging
{
    public static class DriverLogManager
    {
        private static volatile bool logging = true;

        internal static bool IsLogging => logging;

        public static void StopLogging()
        {
            logging = false;
        }

        internal static void Log(string message)
        {
            if (logging)
            {
                Console.WriteLine("[SDK] " + message);
            }
        }
    }
}
