namespace Nornenor.ZalviBex.Server
{
    /// <summary>
    /// Close status codes to be used when app or driver connections are closed. Codes are in range 4000-4999
    /// </summary>
    public class CloseStatusCodes
    {
        /// <summary>
        /// DriverWebSocketHandler.OnClose skips unregistering for NoAppConnected,
        /// MultipleDriverTryingToConnect and both driver-limit codes. A new driver refusal code
        /// must be added there as well.
        /// </summary>
        public static readonly ushort NoAppConnected = 4001;
        public static readonly ushort AppConnectionClosed = 4002;
        public static readonly ushort InvalidAppName = 4003;
        public static readonly ushort MultipleApps = 4004;
        public static readonly ushort MultipleDrivers = 4005;
        public static readonly ushort UnsupportedPlatform = 4006;
        public static readonly ushort MultipleDriverTryingToConnect = 4007;
        public static readonly ushort MaxNoOfConnectionsExceeded = 4008;
        public static readonly ushort MaxNoOfConnectionsDriversExceeded = 4009;
        public static readonly ushort UnsupportedGameEngine = 4010;
        public static readonly ushort UnsupportedSDK = 4011;
        public static readonly ushort MaxNoOfMCPDriversExceeded = 4012;
    }
}
