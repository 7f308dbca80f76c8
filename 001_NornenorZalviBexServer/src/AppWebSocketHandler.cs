/*
 * Handles one app's WebSocket connection once Init has supplied the server and the app's details.
 * An open is admitted only if the server's app count is below its limit and the server's OnConnect
 * accepts it. Each admitted app and each close sends an updated list to the desktop. A static
 * counter, raised in this class's OnOpen and lowered in its OnClose, feeds only the log lines. App
 * opens run one at a time under a lock shared by all instances of this class, so the count check
 * and registration of two apps don't interleave.
 */
using Nornenor.ZalviBex.Server;
using AltServerWebSocketSharp;
using AltServerWebSocketSharp.Server;
using Newtonsoft.Json;
using System;

namespace Nornenor.ZalviBex.Server
{
    public class AppWebSocketHandler : AltWebSocketHandler
    {
        private static object _isOpenUsed = new object();
        /// <summary>
        /// Updated with Interlocked because OnClose takes no lock. The limit check reads the
        /// server's own count, not this one.
        /// </summary>
        static int _currentlyConnectedApps = 0;
        private AppDetails _appDetails;
        /// <summary>
        /// Cleared in Init and set at the start of OnClose, so it shows whether this connection has
        /// begun closing.
        /// </summary>
        public bool ClosedWasCalled;
        public string sdkVersion;

        public AppDetails AppDetails { get { return _appDetails; } }


        /// <summary>
        /// An AppId left at the default unknown is replaced by a generated id, and the change is
        /// made in place on the given details.
        /// </summary>
        public void Init(AltServer server, AppDetails appDetails)
        {
            base.Init(server);
            _appDetails = appDetails;
            ClosedWasCalled = false;


            if (_appDetails.Tags.AppId.Equals("unknown"))
            {
                _appDetails.Tags.AppId = UniqueNumberGenerator.GenerateUniqueId();
            }
        }

        protected override void OnOpen()
        {
            lock (_isOpenUsed)
            {
                System.Threading.Interlocked.Increment(ref _currentlyConnectedApps);
                OnOpenAppLogic();
            }
        }
        private void OnOpenAppLogic()
        {
            AltServer.Logger("App " + _appDetails.ToStringSeparateWithApostrophe() + " trying to connect.");

            // Runs before OnConnect registers this app, so with a limit of 3 and 3 apps
            // registered, a fourth is closed here.
            if (this.Server.AppHandlersCount >= this.Server.MaxNoOfConnections)
            {
                AltServer.Logger("Too many apps connected.");
                this.Server.InvokeConnectionLimitExceeded();
                this.Close(CloseStatusCodes.MaxNoOfConnectionsExceeded, string.Format("Limit exceeded, your license supports max. {0} apps at a time. Get more: https://testing-tools.example/tools/#pricing", this.Server.MaxNoOfConnections));
                return;
            }

            var result = this.Server.OnConnect(this);

            // Item2 carries the close code. Codes other than the three below leave the message
            // empty but still close with that code.
            if (!result.Item1)
            {
                string errorMessage = "";
                if (result.Item2 == CloseStatusCodes.InvalidAppName)
                {
                    errorMessage = "Another app with the name " + this._appDetails.Tags.Name + " is connected.";
                }

                if (result.Item2 == CloseStatusCodes.UnsupportedPlatform)
                {
                    errorMessage = "Your subscription doesn't support this platform. Contact us for details.";
                }              
                
                if (result.Item2 == CloseStatusCodes.UnsupportedSDK)
                {
                    errorMessage = "Your subscription doesn't support this SDK. Contact us for details.";
                }

                AltServer.Logger(errorMessage);
                this.Close(result.Item2, errorMessage);
                return;

            }
            this.Server.WebSockerHandlerLocal.SendUpdatedListToDesktop();
            AltServer.Logger("App " + this._appDetails.ToStringSeparateWithApostrophe() + " connected.");
            // The counter was raised at the start of OnOpen, so the logged figure includes this
            // app.
            AltServer.Logger(string.Format("{0}/{1} app connections active", _currentlyConnectedApps, this.Server.MaxNoOfConnections));
        }

        protected override void OnClose(CloseEventArgs e)
        {
            ClosedWasCalled = true;
            System.Threading.Interlocked.Decrement(ref _currentlyConnectedApps);
            AltServer.Logger("App " + this._appDetails.ToStringSeparateWithApostrophe() + " disconnected.");
            AltServer.Logger(string.Format("{0}/{1} app connections active", _currentlyConnectedApps, this.Server.MaxNoOfConnections));


            // A false result is only logged, and the desktop list is refreshed either way.
            if (!this.Server.OnDisconnect(this))
            {
                AltServer.Logger("App " + this._appDetails.ToStringSeparateWithApostrophe() + " was not successfully unregistered");
            }
            this.Server.WebSockerHandlerLocal.SendUpdatedListToDesktop();

        }

        protected override void OnMessage(MessageEventArgs e)
        {
            this.Server.OnMessage(this, e.Data);
        }

    }
}
