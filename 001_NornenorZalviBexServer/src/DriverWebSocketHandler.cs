/*
 * Handles a driver's WebSocket connection once Init has supplied the server and the driver's
 * details. OnOpen finds a matching app, enforces the driver and MCP-driver limits, and registers
 * the driver with the server, closing with a specific code at the first failed step. A static flag
 * shared by instances of this class lets one open proceed at a time; a concurrent open fails at
 * once instead of waiting. Messages are counted per command, flushed to the server's command
 * tracking every 501 messages and again on close, then forwarded as parsed JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AltServerWebSocketSharp;
using AltServerWebSocketSharp.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nornenor.ZalviBex.Server
{
    public class DriverWebSocketHandler : AltWebSocketHandler
    {
        /// <summary>
        /// Static, so closes of all drivers run one at a time.
        /// </summary>
        private static object lockOnClose = new object();
        private static bool isOpenUsed = false;
        private static readonly object openLock = new object();
        public DriverDetails DriverDetails { get { return _driverDetails; } }
        private DriverDetails _driverDetails;
        public bool ClosedWasCalled;

        /// <summary>
        /// Maps a command name, suffixed with the driver type, to its call count since the last
        /// flush. It is created in Init, so Init must run before any message or close.
        /// </summary>
        public Dictionary<String, int> commandsCalled;
        private int commandCounter;
        /// <summary>
        /// The counter must exceed this value, so a flush happens on the 501st message after each
        /// reset.
        /// </summary>
        private int commandCounterLimit = 500;

        public void Init(AltServer server, DriverDetails driverDetails)
        {
            base.Init(server);
            _driverDetails = driverDetails;
            commandsCalled = new Dictionary<string, int>();
        }

        protected override void OnOpen()
        {
            try
            {
                ClosedWasCalled = false;

                AltServer.Logger("Driver #" + this._driverDetails.DriverId + " trying to connect to app: " + _driverDetails.ToStringSeparateWithApostrophe() + ".");

                // The flag is checked and set under one lock, so two opens can't both take it.
                lock (openLock)
                {
                    if (isOpenUsed)
                    {
                        Close(CloseStatusCodes.MultipleDriverTryingToConnect, "Another driver is trying to connect.");
                        return;
                    }

                    isOpenUsed = true;
                }

                // The matched app id is stored before any limit check, so the later steps and
                // OnClose can read it.
                this.DriverDetails.AppIdToWhichIsConnected = this.Server.WebSockerHandlerLocal.GetMatchingAppCommunication(this);

                // Every exit from here on must clear the flag taken above, or every later driver
                // open is rejected.
                if (this.DriverDetails.AppIdToWhichIsConnected == null)
                {
                    isOpenUsed = false;
                    Close(CloseStatusCodes.NoAppConnected, "No app connected that has the given tags.");
                    return;
                }

                // Counts are read before OnConnect adds this driver, so with a limit of 2 and 2
                // connected, a third is closed here.
                if (this.Server.DriverConnectedCount >= this.Server.MaxNoOfConnectionsDrivers)
                {
                    AltServer.Logger("Too many drivers connected.");
                    this.Server.InvokeDriverConnectionLimitExceeded();
                    isOpenUsed = false;
                    Close(CloseStatusCodes.MaxNoOfConnectionsDriversExceeded, string.Format("Limit exceeded, your license supports max. {0} drivers at a time. Get more: https://testing-tools.example/tools/#pricing", this.Server.MaxNoOfConnectionsDrivers));
                    return;
                }

                // Applies only to drivers whose type starts with mcp, and is counted separately
                // from the overall driver limit.
                if (this.IsMcpDriver() && this.Server.MCPDriverConnectedCount >= this.Server.MaxNoOfMCPDrivers)
                {
                    AltServer.Logger("Too many MCP drivers connected.");
                    this.Server.InvokeMCPDriverConnectionLimitExceeded();
                    isOpenUsed = false;
                    Close(CloseStatusCodes.MaxNoOfMCPDriversExceeded, string.Format("Limit exceeded, your license supports max. {0} MCP drivers at a time. Get more: https://testing-tools.example/tools/#pricing", this.Server.MaxNoOfMCPDrivers));
                    return;
                }

                // A false return reuses the NoAppConnected code, which OnClose treats as a driver
                // that was never registered.
                if (!this.Server.OnConnect(this))
                {
                    isOpenUsed = false;
                    Close(CloseStatusCodes.NoAppConnected, "No " + this.DriverDetails.ToStringSeparateWithApostrophe() + " app connected.");
                    return;
                }

                AltServer.Logger("Driver #" + this._driverDetails.DriverId + " connected to app: " + this._driverDetails.AppIdToWhichIsConnected + ".");
                AltServer.Logger(string.Format("{0}/{1} driver connections active", this.Server.DriverConnectedCount, this.Server.MaxNoOfConnectionsDrivers));
                isOpenUsed = false;
                SendDriverRegistrationNotification();

            }
            catch (Exception e)
            {

                // The flag is cleared here too, so a step that throws doesn't leave later opens
                // rejected.
                AltServer.Logger("Got the following error when trying to connect" + e.Message);
                isOpenUsed = false;
            }

        }

        protected override void OnClose(CloseEventArgs e)
        {
            lock (lockOnClose)
            {
                // Sends whatever counts remain since the last flush.
                this.Server.SendCommandTracking(commandsCalled);

                ClosedWasCalled = true;

                AltServer.Logger("Driver #" + this._driverDetails.DriverId + " disconnected from app: " + this._driverDetails.AppIdToWhichIsConnected + ".");

                AltServer.Logger(string.Format("Driver #{0} disconnected because: {1}-{2}.", _driverDetails.DriverId, e.Code, e.Reason));

                // OnOpen uses these four codes for its rejections, including a failed OnConnect.
                // For them, the app is not freed and OnDisconnect is skipped.
                if (e.Code != CloseStatusCodes.NoAppConnected && e.Code != CloseStatusCodes.MultipleDriverTryingToConnect && e.Code != CloseStatusCodes.MaxNoOfConnectionsDriversExceeded && e.Code != CloseStatusCodes.MaxNoOfMCPDriversExceeded)
                {
                    // Only drivers whose type IsTestDriver accepts release the app they were
                    // attached to.
                    if (WebSockerHandlerLocal.IsTestDriver(this.DriverDetails.DriverType))
                    {
                        this.Server.WebSockerHandlerLocal.SetAppFree(_driverDetails.AppIdToWhichIsConnected);
                    }

                    this.Server.OnDisconnect(this);
                    AltServer.Logger(string.Format("{0}/{1} driver connections active", this.Server.DriverConnectedCount, this.Server.MaxNoOfConnectionsDrivers));
                }

                // Runs for every close, rejected or not.
                this.Server.WebSockerHandlerLocal.SendUpdatedListToDesktop();
            }
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            // The message must be JSON with a string commandName.
            var data = JObject.Parse(e.Data);
            var commandName = data["commandName"].Value<string>();
            // Example: command tap from a driver of type python is counted as tap_python, while an
            // empty type leaves tap.
            if (this.DriverDetails.DriverType != "")
            {
                commandName = commandName + "_" + this.DriverDetails.DriverType;
            }
            if (commandsCalled.ContainsKey(commandName))
            {
                commandsCalled[commandName] += 1;
            }
            else
            {
                commandsCalled.Add(commandName, 1);
            }
            commandCounter++;
            // Trace: when the counter goes from 500 to 501, the map is sent and cleared, and
            // counting restarts at 0.
            if (commandCounter > commandCounterLimit)
            {
                this.Server.SendCommandTracking(commandsCalled);
                commandsCalled.Clear();
                commandCounter = 0;
            }
            // The parsed JObject is forwarded, not the raw text.
            this.Server.OnMessage(this, data);
        }

        /// <summary>
        /// True when the part of the type before the first underscore is mcp in any letter case.
        /// MCP_x and mcp give true; mcpx and unknown give false.
        /// </summary>
        public bool IsMcpDriver()
        {
            return this.DriverDetails.DriverType.Split('_')[0].ToLower().Equals("mcp");
        }
    }
}
