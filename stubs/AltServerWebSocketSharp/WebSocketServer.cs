// Stands in for websocket-sharp's API under the AltServerWebSocketSharp namespaces; hands on to WebSocketSharp-netstandard.
using System;
using System.Net;
using AltServerWebSocketSharp.Net.WebSockets;

namespace AltServerWebSocketSharp.Server
{
    public class WebSocketServer
    {
        private readonly WebSocketSharp.Server.WebSocketServer _server;

        public WebSocketServer(string url)
        {
            _server = new WebSocketSharp.Server.WebSocketServer(url);
        }

        public WebSocketServer(int port, bool secure)
        {
            _server = new WebSocketSharp.Server.WebSocketServer(port, secure);
        }

        public WebSocketServer(IPAddress address, int port, bool secure)
        {
            _server = new WebSocketSharp.Server.WebSocketServer(address, port, secure);
        }

        public WebSocketSharp.Logger Log => _server.Log;

        public WebSocketSharp.Net.ServerSslConfiguration SslConfiguration => _server.SslConfiguration;

        public void Start() => _server.Start();

        public void Stop() => _server.Stop();

        /// <summary>
        /// Each connection gets a new T; the initializer runs with the handshake context before T's OnOpen.
        /// </summary>
        public void AddWebSocketService<T>(string path, Action<WebSocketContext, T> initializer) where T : WebSocketBehavior, new()
        {
            _server.AddWebSocketService<Relay>(path, relay => relay.Create = context =>
            {
                T handler = new T { Relay = relay };
                initializer(context, handler);
                return handler;
            });
        }
    }
}
