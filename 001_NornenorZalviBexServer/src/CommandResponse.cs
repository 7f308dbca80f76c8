/*
 * Holds one reply: message and driver ids, command name, an optional error, a data string and a
 * notification flag.
 */
using System;

namespace Nornenor.ZalviBex.Server
{
    public class CommandResponse
    {
        public string messageId;
        public string driverId;
        public String commandName;
        public CommandError error;
        public string data;
        public bool isNotification;
    }
}
