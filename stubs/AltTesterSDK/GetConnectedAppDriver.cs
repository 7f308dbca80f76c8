// Stand-in for the engine scripts' driver SDK's connected-apps driver: a WebSocket client that registers with the
// built-in server and relays the list of connected apps it sends back.
using System;
using System.Security.Authentication;
using System.Threading;
using AltTester.AltTesterSDK.Driver.Logging;
using Newtonsoft.Json.Linq;
using WS = WebSocketSharp;

namespace AltTester.AltTesterSDK.Driver.Communication
{
    public class GetConnectedAppDriver
    {
        private const string RegisteredNotice = "driverRegistered";
        private readonly string path;
        private volatile WS.WebSocket socket;

        public GetConnectedAppDriver(string path)
        {
            this.path = path;
        }

        public event EventHandler<string> OnMessageData;

        public event EventHandler<AltWebSocketSharp.CloseEventArgs> OnCloseEvent;

        public bool IsAlive => socket?.ReadyState == WS.WebSocketState.Open;

        /// <summary>
        /// Opens the connection and blocks until the server's registration notice, a close or the
        /// timeout (seconds). A server that can't be reached is tried again until the timeout.
        /// </summary>
        public void Connect(string host, int port, int connectTimeout, string appName, string platform, string platformVersion,
            string deviceInstanceId, string appId, string driverType, bool secure)
        {
            string url = string.Format("{0}://{1}:{2}{3}?appName={4}&platform={5}&platformVersion={6}&deviceInstanceId={7}&appId={8}&driverType={9}",
                secure ? "wss" : "ws", host, port, path, Escape(appName), Escape(platform), Escape(platformVersion),
                Escape(deviceInstanceId), Escape(appId), Escape(driverType));
            DateTime deadline = DateTime.UtcNow.AddSeconds(Math.Max(connectTimeout, 0));
            DriverLogManager.Log("Connecting to " + url);
            while (!TryConnect(url, deadline, secure))
            {
                if (DateTime.UtcNow >= deadline)
                {
                    throw new ConnectionException(string.Format("Could not connect to {0}:{1}.", host, port));
                }
                Thread.Sleep(500);
            }
            DriverLogManager.Log("Registered with the server at " + host + ":" + port);
        }

        /// <summary>
        /// False when the socket never opened; throws when the server closed it or did not register
        /// it before the deadline.
        /// </summary>
        private bool TryConnect(string url, DateTime deadline, bool secure)
        {
            var ws = new WS.WebSocket(url);
            if (secure)
            {
                ws.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls;
            }
            if (!DriverLogManager.IsLogging)
            {
                ws.Log.Output = (data, file) => { };
            }
            // 0 waiting, 1 registered, 2 given up (closed first, timed out or aborted).
            var done = new ManualResetEvent(false);
            int state = 0;
            bool opened = false;
            string closeReason = null;
            ws.OnOpen += (s, e) =>
            {
                opened = true;
                if (Volatile.Read(ref state) == 2)
                {
                    ws.CloseAsync();
                }
            };
            ws.OnMessage += (s, e) =>
            {
                if (!e.IsText)
                {
                    return;
                }
                if (Volatile.Read(ref state) == 1)
                {
                    OnMessageData?.Invoke(this, e.Data);
                }
                else if (IsRegisteredNotice(e.Data) && Interlocked.CompareExchange(ref state, 1, 0) == 0)
                {
                    done.Set();
                }
            };
            ws.OnClose += (s, e) =>
            {
                if (Volatile.Read(ref state) == 1)
                {
                    OnCloseEvent?.Invoke(this, new AltWebSocketSharp.CloseEventArgs(e.Code, e.Reason));
                }
                else
                {
                    closeReason = e.Reason;
                    Interlocked.CompareExchange(ref state, 2, 0);
                    done.Set();
                }
            };
            socket = ws;
            bool signalled;
            try
            {
                ws.ConnectAsync();
                TimeSpan left = deadline - DateTime.UtcNow;
                signalled = done.WaitOne(left > TimeSpan.Zero ? left : TimeSpan.Zero);
            }
            catch (ThreadAbortException)
            {
                GiveUp(ws, ref state);
                throw;
            }
            if (!signalled && GiveUp(ws, ref state))
            {
                throw new ConnectionTimeoutException("Could not register with the server at " + url + " in time.");
            }
            if (Volatile.Read(ref state) != 1)
            {
                if (!opened)
                {
                    return false;
                }
                throw new ConnectionException(closeReason);
            }
            return true;
        }

        /// <summary>Asks the server for the list of connected apps; the answer arrives through OnMessageData.</summary>
        public void Send()
        {
            var ws = socket;
            if (ws == null || ws.ReadyState != WS.WebSocketState.Open)
            {
                throw new ConnectionException("Not connected to the server.");
            }
            ws.Send("getConnectedApps");
        }

        public void Close()
        {
            socket?.Close(WS.CloseStatusCode.Normal);
        }

        private static bool GiveUp(WS.WebSocket ws, ref int state)
        {
            if (Interlocked.CompareExchange(ref state, 2, 0) != 0)
            {
                return false;
            }
            ws.CloseAsync();
            return true;
        }

        private static string Escape(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }

        private static bool IsRegisteredNotice(string data)
        {
            try
            {
                return JObject.Parse(data).Value<string>("commandName") == RegisteredNotice;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
