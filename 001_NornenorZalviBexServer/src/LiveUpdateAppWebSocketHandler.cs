/*
 * Handles an app's live-update connection in place of the regular app logic. Its own static lock
 * serializes these opens, and a server that isn't premium admits only one live-update app. The app
 * is then registered with the server and the desktop list is refreshed. OnOpen and OnClose are
 * overridden without calling the base, so the regular app counter and limit are never touched.
 * Messages reach the server as raw bytes.
 */
using Nornenor.ZalviBex.Server;
using AltServerWebSocketSharp;
using AltServerWebSocketSharp.Server;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace Nornenor.ZalviBex.Server
{
    public class LiveUpdateAppWebSocketHandler : AppWebSocketHandler
    {
        /// <summary>
        /// Separate from the base class's lock, so live-update opens don't wait on regular app
        /// opens.
        /// </summary>
        private static object _isOpenUsed = new object();
        protected override void OnOpen()
        {
            lock (_isOpenUsed)
            {
                OnOpenAppLogic();
            }
        }
        private void OnOpenAppLogic()
        {
            AltServer.Logger("App  " + this.AppDetails.ToStringSeparateWithApostrophe() + " trying to connect for live update.");

            if (!this.Server.IsPremium() && this.Server.LiveUpdateAppHandlersCount >= 1)
            {
                AltServer.Logger("Another app is connected for live update.");
                this.Close(CloseStatusCodes.MultipleApps, "Multiple apps detected. Free accounts are limited to a single app connection at a time. For more connections check out https://testing-tools.example/tools/#pricing");
                return;
            }

            // An app id not held by any regular app connection gets the prefix Old, so abc becomes
            // Oldabc; the change is made in place on this app's tags.
            if (!this.Server.WebSockerHandlerLocal.GetAppWebSocketHandlersAppIds().Contains(this.AppDetails.Tags.AppId))
            {
                this.AppDetails.Tags.AppId = "Old" + this.AppDetails.Tags.AppId;
            }

            // Only the success flag of the result is read, and any rejection closes with
            // NoAppConnected.
            if (!this.Server.OnConnect(this).Item1)
            {
                this.Close(CloseStatusCodes.NoAppConnected, "No " + this.AppDetails.Tags.Name + " app connected.");
                return;
            }

            AltServer.Logger("App " + this.AppDetails.ToStringSeparateWithApostrophe() + " connected for live update.");
            this.Server.WebSockerHandlerLocal.SendUpdatedListToDesktop();

        }


        protected override void OnClose(CloseEventArgs e)
        {
            AltServer.Logger("App " + this.AppDetails.ToStringSeparateWithApostrophe() + " disconnected from live update.");
            if (!this.Server.OnDisconnect(this))
            {
                AltServer.Logger("App for Live Update: " + this.AppDetails.ToStringSeparateWithApostrophe() + " was not successfully unregistered");
            }
            this.Server.WebSockerHandlerLocal.SendUpdatedListToDesktop();

        }

        protected override void OnMessage(MessageEventArgs e)
        {
            // RawData passes the frame's bytes rather than decoded text.
            this.Server.OnMessage(this, e.RawData);
        }
    }
}
