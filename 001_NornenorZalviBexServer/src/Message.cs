/*
 * Holds the fields of a server message; ToJson writes them out by string concatenation.
 */
using System;

namespace Nornenor.ZalviBex.Server
{
    public class Message
    {
        public string messageId;
        public string driverId;
        public String commandName;
        public bool isNotification;

        /// <summary>
        /// messageId is always null and isNotification always true, whatever the fields hold.
        /// Example: driverId 7 and command x give {"messageId": null,"driverId": "7","commandName":
        /// "x","isNotification": true}.
        /// </summary>
        public string ToJson()
        {
            return  "{\"messageId\": null," + "\"driverId\": \"" + this.driverId +
                    "\"," + "\"commandName\": \"" + this.commandName +
                    "\"," + "\"isNotification\": " + "true}";
        }
    }
}
