/*
 * Handles the desktop client's connection. On open it registers the socket with the server,
 * ignoring the result, and sends a driver-registered notification. On close it unregisters before
 * the base close logic runs. Each text message is passed to the server unchanged.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Nornenor.ZalviBex;
using AltServerWebSocketSharp.Server;
using AltServerWebSocketSharp;

namespace Nornenor.ZalviBex.Server
{
    public class DesktopWebSocketHandler : AltWebSocketHandler
    {
        protected override void OnOpen()
        {
            AltServer.Logger("AltTester(R) Desktop trying to connect.");
            base.OnOpen();
            this.Server.OnConnect(this);
            AltServer.Logger("AltTester(R) Desktop connected.");

            SendDriverRegistrationNotification();
        }

        protected override void OnClose(CloseEventArgs e)
        {
            this.Server.OnDisconnect(this);
            AltServer.Logger(string.Format("AltTester(R) Desktop disconnected.{0}-{1}", e.Code, e.Reason));
            base.OnClose(e);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            this.Server.OnMessage(this, e.Data);
        }


    }
}
