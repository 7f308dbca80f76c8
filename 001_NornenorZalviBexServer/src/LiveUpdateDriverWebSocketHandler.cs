/*
 * Handles a driver's live-update connection, replacing the base driver logic. Opens wait their
 * turn on this class's own static flag. The driver is then matched to a live-update app; a server
 * that isn't premium allows one such driver per app. Finally the driver is registered and
 * notified. Close only unregisters, and messages are logged and forwarded as text, so the base
 * class's limits, command counting and app freeing don't apply here.
 */
using System;
using System.Linq;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Nornenor.ZalviBex;
using AltServerWebSocketSharp.Server;
using AltServerWebSocketSharp;

namespace Nornenor.ZalviBex.Server
{
    public class LiveUpdateDriverWebSocketHandler : DriverWebSocketHandler
    {
        /// <summary>
        /// Separate from the base class's private flag, so live-update and regular driver opens
        /// don't block each other.
        /// </summary>
        private static bool isOpenUsed;
        private static readonly object openLock = new object();

        protected override void OnOpen()
        {
            try
            {
                // Polls every 10 ms until the earlier open clears the flag; the flag is checked and
                // set under one lock, so two opens can't both take it. Every exit path below must
                // clear it, or later opens wait forever.
                while (true)
                {
                    lock (openLock)
                    {
                        if (!isOpenUsed)
                        {
                            isOpenUsed = true;
                            break;
                        }
                    }
                    System.Threading.Thread.Sleep(10);
                }

                AltServer.Logger("Driver #" + this.DriverDetails.DriverId + " trying to connect to app: " + this.DriverDetails.ToStringSeparateWithApostrophe() + " for live update.");

                // Stored first, so the count check below and the log in OnClose use this app id.
                this.DriverDetails.AppIdToWhichIsConnected = this.Server.WebSockerHandlerLocal.GetMatchingAppLiveUpdate(this);

                // The count is taken before this driver registers. On a server that isn't premium,
                // one existing live-update driver for the app makes it 1, and this one is closed.
                if (!this.Server.IsPremium() && this.Server.WebSockerHandlerLocal.GetLiveUpdateDriverHandlersCount(this.DriverDetails.AppIdToWhichIsConnected) >= 1)
                {
                    AltServer.Logger("Another driver is connected for live update.");
                    this.Close(CloseStatusCodes.MultipleDrivers, "Multiple drivers detected. Free accounts are limited to a single driver connection at a time. For more connections check out https://testing-tools.example/tools/#pricing");

                    isOpenUsed = false;
                    return;
                }

                // Rejection reuses NoAppConnected, and the flag is cleared after Close on this
                // path as on the others.
                if (!this.Server.OnConnect(this))
                {
                    this.Close(CloseStatusCodes.NoAppConnected, "No " + this.DriverDetails.ToStringSeparateWithApostrophe() + " app connected.");
                    isOpenUsed = false;
                    return;
                }

                AltServer.Logger("Driver #" + this.DriverDetails.DriverId + " connected to app: " + this.DriverDetails.AppIdToWhichIsConnected + " for live update'.");
                // The notification goes out while the flag is still held, so the next waiting open
                // starts only after it is sent.
                SendDriverRegistrationNotification();
                isOpenUsed = false;

            }
            catch (Exception e)
            {
                AltServer.Logger("Got the following error when trying to connect" + e.Message);
                isOpenUsed = false;
            }

        }

        /// <summary>
        /// Skips the base OnClose, so no command tracking is sent and the app is not freed.
        /// </summary>
        protected override void OnClose(CloseEventArgs e)
        {
            AltServer.Logger("Driver #" + this.DriverDetails.DriverId + " disconnected from app: " + this.DriverDetails.AppIdToWhichIsConnected + " for live update.");
            this.Server.OnDisconnect(this);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            Tags details = this.DriverDetails.Tags;
            // Logs every incoming payload in full before forwarding it unparsed.
            AltServer.Logger("Live-Update command received from '" + details.Name + "', '" + details.Platform + "', '" + details.PlatformVersion + "', '" + details.DeviceInstanceId + "' and '" + details.AppId + "': - " + e.Data + ".");
            this.Server.OnMessage(this, e.Data);
        }

    }
}
