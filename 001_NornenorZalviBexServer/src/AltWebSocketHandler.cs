/*
 * Forms the base for the server's WebSocket handlers. Init stores the AltServer that subclasses
 * consult on open, close and message. The new members make the library's IsAlive, Send and Close
 * public members of this type by forwarding to the base.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Nornenor.ZalviBex;
using AltServerWebSocketSharp;
using AltServerWebSocketSharp.Server;

namespace Nornenor.ZalviBex.Server
{
    public class AltWebSocketHandler : WebSocketBehavior
    {
        private AltServer _server;

        public AltServer Server
        {
            get { return _server; }
        }

        public new bool IsAlive
        {
            get { return base.IsAlive; }
        }

        /// <summary>
        /// Must run before the socket opens, because subclass open handlers read Server straight
        /// away.
        /// </summary>
        public virtual void Init(AltServer server)
        {
            _server = server;
        }

        public new void Send(string message)
        {
            base.Send(message);
        }

        public new void Send(byte[] message)
        {
            base.Send(message);
        }

        public new void Close(ushort code, string reason)
        {
            base.Close(code, reason);
        }

        /// <summary>
        /// Serializes a notification with commandName driverRegistered and null messageId and
        /// driverId through Json.NET, then sends it as text on this connection.
        /// </summary>
        protected void SendDriverRegistrationNotification()
        {
            Message notification = new Message
            {
                isNotification = true,
                commandName = "driverRegistered",
                driverId = null
            };
            base.Send(JsonConvert.SerializeObject(notification));
        }
    }
}
