// Stands in for websocket-sharp's API under the AltServerWebSocketSharp namespaces; hands on to WebSocketSharp-netstandard.
using System;
using AltServerWebSocketSharp.Net.WebSockets;

namespace AltServerWebSocketSharp.Server
{
    public class WebSocketBehavior
    {
        internal Relay Relay;

        public string ID => Relay.ID;

        protected bool IsAlive => Relay.State == WebSocketSharp.WebSocketState.Open;

        protected void Send(string data) => Relay.SendData(data);

        protected void Send(byte[] data) => Relay.SendData(data);

        /// <summary>
        /// Relay.Close shortens a reason longer than 123 characters, where websocket-sharp's own
        /// WebSocketBehavior.Close refuses an overlong reason.
        /// </summary>
        protected void Close(ushort code, string reason) => Relay.Close(code, reason);

        protected virtual void OnOpen()
        {
        }

        protected virtual void OnClose(CloseEventArgs e)
        {
        }

        protected virtual void OnMessage(MessageEventArgs e)
        {
        }

        internal void Open() => OnOpen();

        internal void Closed(CloseEventArgs e) => OnClose(e);

        internal void Message(MessageEventArgs e) => OnMessage(e);
    }

    /// <summary>
    /// The behaviour the package runs for each connection; it hands the events on to the handler.
    /// </summary>
    internal class Relay : WebSocketSharp.Server.WebSocketBehavior
    {
        internal Func<WebSocketContext, WebSocketBehavior> Create;
        private WebSocketBehavior _handler;

        internal void SendData(string data) => Send(data);

        internal void SendData(byte[] data) => Send(data);

        internal void Close(ushort code, string reason)
        {
            // The package refuses close reasons longer than 123 bytes.
            Context.WebSocket.Close(code, reason.Length > 123 ? reason.Substring(0, 123) : reason);
        }

        protected override void OnOpen()
        {
            _handler = Create(new WebSocketContext(Context.QueryString));
            _handler.Open();
        }

        protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
        {
            _handler?.Message(new MessageEventArgs(e.IsText ? e.Data : null, e.RawData));
        }

        protected override void OnClose(WebSocketSharp.CloseEventArgs e)
        {
            _handler?.Closed(new CloseEventArgs(e.Code, e.Reason));
        }
    }
}
