// Stands in for websocket-sharp's API under the AltServerWebSocketSharp namespaces; hands on to WebSocketSharp-netstandard.
using System;

namespace AltServerWebSocketSharp
{
    public class CloseEventArgs : EventArgs
    {
        public CloseEventArgs(ushort code, string reason)
        {
            Code = code;
            Reason = reason;
        }

        public ushort Code { get; }

        public string Reason { get; }
    }

    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string data, byte[] rawData)
        {
            Data = data;
            RawData = rawData;
        }

        public string Data { get; }

        public byte[] RawData { get; }
    }
}
