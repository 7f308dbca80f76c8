// Stand-in for the AltWebSocketSharp package's string extensions; hands on to WebSocketSharp.
namespace AltWebSocketSharp
{
    public static class Ext
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return WebSocketSharp.Ext.IsNullOrEmpty(value);
        }
    }
}
