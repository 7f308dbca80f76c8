// Stand-in for the AltWebSocketSharp package's close event arguments (the package's own cannot be constructed).
using System;

namespace AltWebSocketSharp
{
    public class CloseEventArgs : EventArgs
    {
        public CloseEventArgs(ushort code, string reason)
        {
            Code = code;
            Reason = reason ?? "";
        }

        public ushort Code { get; }

        public string Reason { get; }
    }
}
