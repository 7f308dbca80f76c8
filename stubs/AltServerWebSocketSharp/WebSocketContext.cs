// Stands in for websocket-sharp's API under the AltServerWebSocketSharp namespaces; hands on to WebSocketSharp-netstandard.
using System.Collections.Specialized;

namespace AltServerWebSocketSharp.Net.WebSockets
{
    public class WebSocketContext
    {
        public WebSocketContext(NameValueCollection queryString)
        {
            QueryString = queryString;
        }

        public NameValueCollection QueryString { get; }
    }
}
