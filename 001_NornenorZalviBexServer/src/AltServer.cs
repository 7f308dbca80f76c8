/*
 * Hosts a WebSocket server that connects instrumented game apps to the drivers that automate them,
 * and also serves live-update streams and desktop clients, each on its own path. The constructor
 * picks a secure or plain listener, sets limits and empty registries, and registers one Init
 * overload per handler type so each new session is bound back to this instance with details parsed
 * from its connection. Handlers then call the OnConnect, OnMessage and OnDisconnect overloads,
 * which read and change shared dictionaries and lists keyed by app id. App messages fan out to the
 * drivers of the same app; driver messages are stamped with the driver's id, rewritten for older
 * SDKs when needed, and forwarded to that app. Start must be called after construction, and events
 * report connections, limits and detected engines to subscribers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Nornenor.ZalviBex.Server.Utils;
using AltServerWebSocketSharp;
using AltServerWebSocketSharp.Net.WebSockets;
using AltServerWebSocketSharp.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Nornenor.ZalviBex.Server
{
    /// <summary>
    /// One instance is shared by every handler through the Init callbacks, so all registries below
    /// are reached from many socket threads at once.
    /// </summary>
    public class AltServer
    {
        /// <summary>
        /// Raised through SendPlatformConnected at the end of HandleEngineVerification, with the
        /// app id, its platform tag and the engine name as a string.
        /// </summary>
        public delegate void PlatformConnected(string appId, string platform, string gameEngine);
        public event PlatformConnected OnPlatformConnected;
  
        /// <summary>
        /// Raised by AddAppConnected with the current number of registered apps, not an increment.
        /// </summary>
        public delegate void AppConnected(int totalApps);
        public event AppConnected AppConnectedHandler;

        public delegate void CommandTrackingEvent(Dictionary<string, int> commands);
        public event CommandTrackingEvent CommandTrackingHandler;

        /// <summary>
        /// Raised with no throttling, unlike the driver and MCP limit events, which share a
        /// 300-second gate.
        /// </summary>
        public delegate void ConnectionLimitExceeded();
        public event ConnectionLimitExceeded ConnectionLimitExceededHandler;

        /// <summary>
        /// Raised only through InvokeDriverConnectionLimitExceeded, so at most once per 300
        /// seconds.
        /// </summary>
        public delegate void DriverConnectionLimitExceeded();
        public event DriverConnectionLimitExceeded DriverConnectionLimitExceededHandler;

        /// <summary>
        /// Raised from AddDriverConnected while the driver id list is locked, with that list's
        /// size.
        /// </summary>
        public delegate void DriverConnected(int totalDrivers);
        public event DriverConnected DriverConnectedHandler;

        public delegate void MCPDriverConnectionLimitExceeded();
        public event MCPDriverConnectionLimitExceeded MCPDriverConnectionLimitExceededHandler;

        /// <summary>
        /// Static, so subscribers hear from every instance; IsGameEngineProvided raises it whenever
        /// an engine probe reply carries a non-empty data string.
        /// </summary>
        public delegate void EngineVersionConnected(string engineVersion);
        public static event EngineVersionConnected EngineVersionConnectedHandler;

        /// <summary>
        /// Static; SendTypeOfSDKConnected passes "UnrealSDK", "UnitySDK" or "UnitySDKNONGPL".
        /// </summary>
        public delegate void TypeOfSDKConnected(string appSDKType);
        public static event TypeOfSDKConnected TypeOfSDKConnectedHandler;

        /// <summary>
        /// Assigned only in the constructor, either by the secure branch or by the plain fallback,
        /// which replaces a secure instance whose TLS setup failed.
        /// </summary>
        private readonly WebSocketServer _wsServer;

        /// <summary>
        /// Each path is bound to exactly one handler type in the constructor; the same strings
        /// build the URIs returned by GetDriverUri, GetAppUri and GetDesktopUri and the addresses
        /// logged by Start.
        /// </summary>
        private readonly string _appPath = "/altws/app";
        private readonly string _driverPath = "/altws";
        private readonly string _liveUpdateAppPath = "/altws/live-update/app";
        private readonly string _liveUpdateDriverPath = "/altws/live-update";
        private readonly string _connectedAppPath = "/altws/connected-app";

        /// <summary>
        /// Used only when serializing the invalidPath error response; InvariantCulture keeps number
        /// formatting independent of the machine locale and reference loops are skipped instead of
        /// throwing.
        /// </summary>
        protected JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver(),
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Culture = CultureInfo.InvariantCulture
        };

        private readonly int _port;
        private readonly string _host;

        /// <summary>
        /// Not readonly because the constructor clears it when secure setup fails, and Start and
        /// the URI getters read it afterwards.
        /// </summary>
        private bool _isSecure;
        private readonly string _certificatePath;
        private readonly string _certificatePassword;
        /// <summary>
        /// Static, so one timestamp throttles both the driver and the MCP limit events across all
        /// instances.
        /// </summary>
        private static DateTime _lastConditionMetTime;
        private LicenseType _licenseType;
        private GameEngine _gameEngine;
        private string[] _licenseCapabilitiesTags;
        private SimpleTagsProvider _tagsProvider;
        private WebSockerHandlerLocal _webSockerHandlerLocal;
        /// <summary>
        /// A plain List changed by the desktop OnConnect and OnDisconnect overloads; unlike the
        /// driver lists it is not locked here.
        /// </summary>
        public List<DesktopWebSocketHandler> _desktopWebSocketHandlers;
        /// <summary>
        /// Static, so the last constructor given a logger decides the output for every instance.
        /// </summary>
        private static Action<string> _logger;
        /// <summary>
        /// These limits are static, so setting them through one instance's properties changes them
        /// for all instances.
        /// </summary>
        private static int _maxNoOfConnectionsDrivers;
        private static int _maxNoOfConnections;
        private static int _maxNoOfMCPDrivers;
        /// <summary>
        /// Starts as a no-op so Logger can be called safely before any instance has been
        /// constructed.
        /// </summary>
        static AltServer() => _logger = delegate (string m) { /*Do nothing!*/ };

        public static Action<string> Logger => _logger;

        /// <summary>
        /// Any license other than FREEMIUM and NONE counts as premium.
        /// </summary>
        public bool IsPremium()
        {
            return _licenseType != LicenseType.FREEMIUM && _licenseType != LicenseType.NONE;
        }

        public bool IsSecure => _isSecure;

        public LicenseType LicenseType
        {
            get => _licenseType;
            set => _licenseType = value;
        }

        public GameEngine GameEngine
        {
            get => _gameEngine;
            set => _gameEngine = value;
        }

        /// <summary>
        /// Maps app id to its single handler; OnConnect rejects a second app with the same id.
        /// </summary>
        public ConcurrentDictionary<string, AppWebSocketHandler> _appWsHandlers;
        /// <summary>
        /// Maps app id to every driver attached to that app; the lists are locked while being
        /// changed or copied.
        /// </summary>
        public ConcurrentDictionary<string, List<DriverWebSocketHandler>> _driverWsHandlers;

        /// <summary>
        /// Live-update apps keyed by app id, one per id, like the main app registry.
        /// </summary>
        public ConcurrentDictionary<string, LiveUpdateAppWebSocketHandler> _liveUpdateAppWsHandlers;
        public ConcurrentDictionary<string, List<LiveUpdateDriverWebSocketHandler>> _liveUpdateDriverWsHandlers;
        /// <summary>
        /// Filled by AddDriverConnected under a lock on the list itself; its Count backs
        /// DriverConnectedCount.
        /// </summary>
        public List<string> _connectedDriversIDs;
        /// <summary>
        /// Filled by the driver OnConnect when the driver type prefix is "mcp" and emptied by the
        /// driver OnDisconnect when IsMcpDriver is true, both under a lock on the list.
        /// </summary>
        public List<string> _connectedMCPDriversIDs;

        public int AppHandlersCount => _appWsHandlers.Count;
        public int DriverConnectedCount => _connectedDriversIDs.Count;

        public int MCPDriverConnectedCount => _connectedMCPDriversIDs.Count;

        public int LiveUpdateAppHandlersCount => _liveUpdateAppWsHandlers.Count;

        /// <summary>
        /// The setters write static fields, so the new value applies to every instance.
        /// </summary>
        public int MaxNoOfConnectionsDrivers { get => _maxNoOfConnectionsDrivers; set => _maxNoOfConnectionsDrivers = value; }
        public int MaxNoOfMCPDrivers { get => _maxNoOfMCPDrivers; set => _maxNoOfMCPDrivers = value; }
        public int MaxNoOfConnections { get => _maxNoOfConnections; set => _maxNoOfConnections = value; }

        public WebSockerHandlerLocal WebSockerHandlerLocal
        {
            get => _webSockerHandlerLocal;
            set => _webSockerHandlerLocal = value;
        }

        public string[] LicenseCapabilitiesTags
        {
            get => _licenseCapabilitiesTags;
            set => _licenseCapabilitiesTags = value;
        }

        /// <summary>
        /// Used as close reasons by HandleEngineVerification when the detected engine isn't allowed
        /// by the configured GameEngine.
        /// </summary>
        private const string UnityUnsupportedMessage = "Your subscription doesn't allow you to connect Unity apps. Upgrade your plan: https://vendor.example/tools/#pricing.";
        private const string UnrealUnsupportedMessage = "Your subscription doesn't allow you to connect Unreal apps. Upgrade your plan: https://vendor.example/tools/#pricing.";
        private const string GameEngineUnsupportedMessage = "Unsupported game engine. Upgrade your plan: https://vendor.example/tools/#pricing.";

        /// <summary>
        /// Initializes a new instance of the <see cref="AltServer"/>.
        /// </summary>
        /// <param name="host">The server hostname.</param>
        /// <param name="port">The server port.</param>
        public AltServer(string host = "0.0.0.0",
            int port = 13000,
            Action<string> logger = null,
            LicenseType licenseType = LicenseType.FREEMIUM,
            GameEngine gameEngine = GameEngine.UNITY,
            int maxNoOfConnections = 1,
            int maxNoOfConnectionsDrivers = 1,
            string[] capabilitiesTags = null,
            int maxNoOfMCPDrivers = 1,
            bool isSecure = false,
            string certificatePath = null,
            string certificatePassword = null)
        {
            // Wraps the caller's logger so each line is prefixed with local time to four
            // fractional digits of a second, followed by "| ".
            if (logger != null)
            {
                _logger = delegate (string m) { logger(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff") + "| " + m); };
            }
            // With a NONE license the constructor returns here, leaving the listener, limits and
            // all registries unset.
            if (licenseType == LicenseType.NONE)
            {
                Logger("License type is NONE. Cannot start server.");
                return;
            }

            _host = host;
            _port = port;
            _isSecure = isSecure;
            _certificatePath = certificatePath;
            _certificatePassword = certificatePassword;

            // Any failure in this block, whether a missing SECURE_SERVER tag, an unparsable host
            // or a bad certificate, is caught below and turns the server into a plain ws listener.
            if (_isSecure)
            {
                try
                {
                    if (capabilitiesTags == null || !capabilitiesTags.Contains("SECURE_SERVER"))
                    {
                        throw new InvalidOperationException("License does not support secure connections");
                    }

                    if (_host == "0.0.0.0")
                    {
                        _wsServer = new WebSocketServer(_port, true); // Secure constructor, no URL
                    }
                    else
                    {
                        if (IPAddress.TryParse(_host, out var ipAddress))
                        {
                            _wsServer = new WebSocketServer(ipAddress, _port, true);
                        }
                        else
                        {
                            throw new Exception("Invalid host IP address: " + _host);
                        }
                    }
                    // Runs after the server exists because it writes the server's
                    // SslConfiguration; it rethrows on failure, which triggers the fallback.
                    ConfigureSslSecurity();
                }
                catch (Exception e)
                {
                    _isSecure = false;
                    Logger("Failed to initialize secure WebSocket server: " + e.Message + ". Falling back to non-secure (WS) connection.");
                }
            }

            if (!_isSecure)
            {
                _wsServer = new WebSocketServer(GetServerUri(host, port).ToString());
            }
            // Routes the WebSocket library's own log lines through Logger with their level.
            _wsServer.Log.Output = (data, y) =>
            {
                Logger($"[{data.Level}] {data.Message}");
            };

            _licenseType = licenseType;
            _gameEngine = gameEngine;
            _maxNoOfConnections = maxNoOfConnections;
            _maxNoOfConnectionsDrivers = maxNoOfConnectionsDrivers;
            _maxNoOfMCPDrivers = maxNoOfMCPDrivers;

            // A FREEMIUM license forces the MCP driver limit to zero whatever was passed.
            if (_licenseType == LicenseType.FREEMIUM)
                _maxNoOfMCPDrivers = 0;

            // A null tag list becomes a one-element array holding an empty string, so later
            // capability checks always get a non-null array.
            _licenseCapabilitiesTags = capabilitiesTags == null ? new[] { "" } : capabilitiesTags;
            _webSockerHandlerLocal = new WebSockerHandlerLocal(this);
            _tagsProvider = new SimpleTagsProvider();
            _appWsHandlers = new ConcurrentDictionary<string, AppWebSocketHandler>();
            _driverWsHandlers = new ConcurrentDictionary<string, List<DriverWebSocketHandler>>();

            _liveUpdateAppWsHandlers = new ConcurrentDictionary<string, LiveUpdateAppWebSocketHandler>();
            _liveUpdateDriverWsHandlers = new ConcurrentDictionary<string, List<LiveUpdateDriverWebSocketHandler>>();
            _desktopWebSocketHandlers = new List<DesktopWebSocketHandler>();
            _connectedDriversIDs = new List<string>();
            _connectedMCPDriversIDs = new List<string>();

            // Starts the throttle ten minutes in the past so the first limit event is raised at
            // once.
            _lastConditionMetTime = DateTime.Now.AddMinutes(-10);

            // Overload resolution picks the Init method whose second parameter matches each
            // handler type, so every path gets its own initializer.
            _wsServer.AddWebSocketService<AppWebSocketHandler>(_appPath, Init);
            _wsServer.AddWebSocketService<DriverWebSocketHandler>(_driverPath, Init);
            _wsServer.AddWebSocketService<LiveUpdateAppWebSocketHandler>(_liveUpdateAppPath, Init);
            _wsServer.AddWebSocketService<LiveUpdateDriverWebSocketHandler>(_liveUpdateDriverPath, Init);
            _wsServer.AddWebSocketService<DesktopWebSocketHandler>(_connectedAppPath, Init);

        }

        /// <summary>
        /// Logs the bind host, not localhost, so the logged addresses can differ from those
        /// returned by GetDriverUri and GetAppUri.
        /// </summary>
        public void Start()
        {
            _wsServer.Start();
            string protocol = _isSecure ? "wss" : "ws";
            Logger("Security: " + (_isSecure ? "Enabled (WSS)" : "Disabled (WS)"));
            Logger($"Waiting for instrumented app on {protocol}://{_host}:{_port}{_appPath}");
            Logger($"Waiting for driver on {protocol}://{_host}:{_port}{_driverPath}");
            Logger($"ZalviBex(R) Server version: {typeof(AltServer).Assembly.GetName().Version}");
            Logger($"License type: {_licenseType.GetLicenseName()}");
            Logger($"Game engine: {_gameEngine}");
        }

        public void Stop()
        {
            _wsServer.Stop();
        }

        /// <summary>
        /// Limits TLS to 1.2, skips revocation checks and does not ask clients for certificates; a
        /// missing certificate or any other error is wrapped in InvalidOperationException so the
        /// constructor falls back to ws.
        /// </summary>
        private void ConfigureSslSecurity()
        {
            if (!_isSecure)
            {
                return;
            }

            try
            {
                X509Certificate2 certificate = LoadCertificate() ?? throw new InvalidOperationException("SSL/TLS certificate is required for secure connections but no valid certificate was found");
                _wsServer.SslConfiguration.ServerCertificate = certificate;
                _wsServer.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                _wsServer.SslConfiguration.CheckCertificateRevocation = false;
                _wsServer.SslConfiguration.ClientCertificateRequired = false;
                
                Logger("SSL/TLS configuration completed successfully");
            }
            catch (Exception e)
            {
                Logger("Error configuring SSL/TLS: " + e.Message);
                throw new InvalidOperationException("Failed to configure SSL/TLS", e);
            }
        }

        /// <summary>
        /// Returns null after logging the reason when there is no path, the file doesn't exist or
        /// loading throws; a null or empty password loads the file without one.
        /// </summary>
        private X509Certificate2 LoadCertificate()
        {
            string certPath = _certificatePath;
            string certPassword = _certificatePassword;

            if (string.IsNullOrEmpty(certPath))
            {
                Logger("No certificate path provided. SSL/TLS requires a certificate file.");
                return null;
            }

            if (!File.Exists(certPath))
            {
                Logger("Certificate file not found: " + certPath);
                return null;
            }

            try
            {
                Logger("Loading certificate from: " + certPath);
                if (string.IsNullOrEmpty(certPassword))
                {
                    return new X509Certificate2(certPath);
                }
                else
                {
                    return new X509Certificate2(certPath, certPassword);
                }
            }
            catch (Exception e)
            {
                Logger("Failed to load certificate from " + certPath + ": " + e.Message);
                return null;
            }
        }
        public static Uri GetServerUri(string host, int port, bool isSecure = false)
        {
            string protocol = isSecure ? "wss" : "ws";
            if (!Uri.TryCreate($"{protocol}://{host}:{port}/", UriKind.Absolute, out var uri))
            {
                throw new Exception($"Invalid host or port {host}:{port}.");
            }
            return uri;
        }
        public Uri GetDriverUri() => GetServerUri("localhost", _port, _driverPath, _isSecure);

        public Uri GetAppUri() => GetServerUri("localhost", _port, _appPath, _isSecure);

        public Uri GetDesktopUri() => GetServerUri("localhost", _port, _connectedAppPath, _isSecure);

        /// <summary>
        /// Joins the base URI with an absolute path; because each path starts with "/", it replaces
        /// the base's "/" path.
        /// </summary>
        private Uri GetServerUri(string host, int port, string path, bool isSecure)
        {
            if (!Uri.TryCreate(GetServerUri(host, port, isSecure), path, out var uri))
            {
                throw new Exception("An unexpected error occurred.");
            }

            return uri;
        }

        /// <summary>
        /// The event is raised inside the lock, so subscribers run while other driver registrations
        /// wait on the same list.
        /// </summary>
        public void AddDriverConnected(string driverId)
        {
            lock (_connectedDriversIDs)
            {
                _connectedDriversIDs.Add(driverId);
                DriverConnectedHandler?.Invoke(_connectedDriversIDs.Count);
            }
        }
        public void SendPlatformConnected(string appId, string platform, string gameEngine)
        {
            OnPlatformConnected?.Invoke(appId, platform, gameEngine);
        }

        public void SendCommandTracking(Dictionary<string, int> commands)
        {
            CommandTrackingHandler?.Invoke(commands);
        }



        /// <summary>
        /// Reports the registry size at the moment of the call.
        /// </summary>
        public void AddAppConnected()
        {
            AppConnectedHandler?.Invoke(_appWsHandlers.Count);
        }

        public void InvokeConnectionLimitExceeded()
        {
            ConnectionLimitExceededHandler?.Invoke();
        }
        /// <summary>
        /// Example: if the event fired at t=0, a call at t=120 s is dropped and one at t=300 s
        /// fires and resets the clock; the MCP variant shares the same timestamp.
        /// </summary>
        public void InvokeDriverConnectionLimitExceeded()
        {
            if ((DateTime.Now - _lastConditionMetTime).TotalSeconds >= 300)
            {
                DriverConnectionLimitExceededHandler?.Invoke();
                _lastConditionMetTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Each Init overload extracts app or driver details from the connection context through
        /// the tags provider and hands them, with this server, to the handler.
        /// </summary>
        private void Init(WebSocketContext context, AppWebSocketHandler appWebSocketHandler)
        {
            AppDetails appDetails = _tagsProvider.ExtractAppDetails(context);
            Logger($"Init app {appDetails}.");
            appWebSocketHandler.Init(this, appDetails);
        }

        private void Init(WebSocketContext context, DriverWebSocketHandler driverWebSocketHandler)
        {
            DriverDetails driverDetails = _tagsProvider.ExtractDriverDetails(context);
            Logger($"Init driver {driverDetails}.");
            driverWebSocketHandler.Init(this, driverDetails);
        }

        private void Init(WebSocketContext context, LiveUpdateAppWebSocketHandler appWebSocketHandler)
        {
            AppDetails appDetails = _tagsProvider.ExtractAppDetails(context);
            Logger($"Init for live update {appDetails}.");
            appWebSocketHandler.Init(this, appDetails);
        }

        private void Init(WebSocketContext context, LiveUpdateDriverWebSocketHandler driverWebSocketHandler)
        {
            DriverDetails driverDetails = _tagsProvider.ExtractDriverDetails(context);
            Logger($"Init driver for liveupdate {driverDetails}.");
            driverWebSocketHandler.Init(this, driverDetails);
        }

        /// <summary>
        /// Desktop handlers receive only the server; no details are extracted for them.
        /// </summary>
        private void Init(WebSocketContext context, DesktopWebSocketHandler desktopHandler)
        {
            desktopHandler.Init(this);
        }

        /// <summary>
        /// Checks run in order: an already-registered app id gives InvalidAppName, failed
        /// capability tags give UnsupportedSDK, a failed platform check gives UnsupportedPlatform.
        /// The tuple is (accepted, close code), with code 0 on success.
        /// </summary>
        public Tuple<bool, ushort> OnConnect(AppWebSocketHandler appWebSocketHandler)
        {
            if (_appWsHandlers.ContainsKey(appWebSocketHandler.AppDetails.Tags.AppId))
            {
                return new Tuple<bool, ushort>(false, CloseStatusCodes.InvalidAppName);
            }

            if (!_tagsProvider.CheckCapabilityTagsConditions(appWebSocketHandler, LicenseCapabilitiesTags))
            {
                return new Tuple<bool, ushort>(false, CloseStatusCodes.UnsupportedSDK);
            }
            if (!_tagsProvider.CheckPlatformConditions(appWebSocketHandler, LicenseCapabilitiesTags))
            {
                return new Tuple<bool, ushort>(false, CloseStatusCodes.UnsupportedPlatform);
            }


            // TryAdd can still fail if another connection registered the same id after the
            // ContainsKey check, so its result decides the outcome.
            bool added = _appWsHandlers.TryAdd(appWebSocketHandler.AppDetails.Tags.AppId, appWebSocketHandler);
            ushort closeCode = added ? (ushort)0 : CloseStatusCodes.InvalidAppName;
            if (added)
            {
                // After a successful add, the app gets its id, is told about the first waiting
                // driver when drivers connected before it, and engine detection starts with the
                // Unity probe.
                _webSockerHandlerLocal.SendAppIdToApp(appWebSocketHandler);
                //first driver for an app
                if (_webSockerHandlerLocal.GetDriverHandlersCount(appWebSocketHandler.AppDetails.Tags.AppId) > 0)
                {
                    _webSockerHandlerLocal.NotifyAppThatDriverConnected(_webSockerHandlerLocal.GetDriverHandlers(appWebSocketHandler.AppDetails.Tags.AppId)[0]);
                }
                    
                _webSockerHandlerLocal.VerifyIfGameEngineIsUnity(appWebSocketHandler);
            }

            // Reached whether or not TryAdd succeeded, but not on the earlier rejections, which
            // return first.
            AddAppConnected();
            return new Tuple<bool, ushort>(added, closeCode);
        }

        /// <summary>
        /// Throws when this same handler instance is already in the app's list; otherwise it always
        /// returns true.
        /// </summary>
        public bool OnConnect(DriverWebSocketHandler driverWebSocketHandler)
        {
            List<DriverWebSocketHandler> driverHandlers = _webSockerHandlerLocal.GetDriverHandlers(driverWebSocketHandler.DriverDetails.AppIdToWhichIsConnected);
            if (driverHandlers.Contains(driverWebSocketHandler))
            {
                throw new InvalidOperationException("Same driver instance already registered.");
            }

            // The list is read by app message threads, so it is changed and copied under its lock.
            lock (driverHandlers) driverHandlers.Add(driverWebSocketHandler);

            // The app is told about every new driver, not only the first one.
            _webSockerHandlerLocal.NotifyAppThatDriverConnected(driverWebSocketHandler);

            // The driver type's text before the first underscore, lowercased, decides handling,
            // e.g. "MCP_x" gives "mcp" and "Desktop" gives "desktop".
            string driverType = driverWebSocketHandler.DriverDetails.DriverType.Split('_')[0].ToLowerInvariant();
            if (driverType.Equals("mcp"))
            {
                lock (_connectedMCPDriversIDs) _connectedMCPDriversIDs.Add(driverWebSocketHandler.DriverDetails.DriverId);
                Logger($"MCP Driver connected. Current MCP drivers connected: {_connectedMCPDriversIDs.Count}");
            }

            // Only drivers that are neither desktop nor MCP mark the app as occupied.
            if (!driverType.Equals("desktop") && !driverType.Equals("mcp"))
                _webSockerHandlerLocal.SetAppOccupied(driverWebSocketHandler.DriverDetails.AppIdToWhichIsConnected);

            AddDriverConnected(driverWebSocketHandler.DriverDetails.DriverId);
            return true;
        }

        /// <summary>
        /// Unlike the app overload, a capability failure here closes with UnsupportedPlatform and
        /// no separate platform check is made.
        /// </summary>
        public Tuple<bool, ushort> OnConnect(LiveUpdateAppWebSocketHandler liveUpdateAppWebSocketHandler)
        {
            Logger("Register LiveUpdate App " + liveUpdateAppWebSocketHandler.AppDetails.Tags.AppId + " ");
            if (_liveUpdateAppWsHandlers.ContainsKey(liveUpdateAppWebSocketHandler.AppDetails.Tags.AppId))
            {
                return new Tuple<bool, ushort>(false, CloseStatusCodes.InvalidAppName);
            }

            if (!_tagsProvider.CheckCapabilityTagsConditions(liveUpdateAppWebSocketHandler, LicenseCapabilitiesTags))
            {
                return new Tuple<bool, ushort>(false, CloseStatusCodes.UnsupportedPlatform);
            }

            bool added = _liveUpdateAppWsHandlers.TryAdd(liveUpdateAppWebSocketHandler.AppDetails.Tags.AppId, liveUpdateAppWebSocketHandler);
            ushort closeCode = 0;

            // On success, a live-update driver that connected first is announced to the app
            // through its first list entry.
            if (!added) closeCode = CloseStatusCodes.InvalidAppName;
            else
            {
                //first liveupdatedriver for an appliveupdate
                if (_webSockerHandlerLocal.GetLiveUpdateDriverHandlersCount(liveUpdateAppWebSocketHandler.AppDetails.Tags.AppId) > 0)
                {
                    _webSockerHandlerLocal.NotifyAppThatDriverConnected(_webSockerHandlerLocal.GetLiveUpdateDriverHandlers(liveUpdateAppWebSocketHandler.AppDetails.Tags.AppId)[0]);
                }          
            }
            return new Tuple<bool, ushort>(added, closeCode);
        }

        /// <summary>
        /// Returns false when the driver names no app id, and throws when this same instance is
        /// already registered for that app.
        /// </summary>
        public bool OnConnect(LiveUpdateDriverWebSocketHandler driverWebSocketHandler)
        {
            Logger("Register LiveUpdate Driver " + driverWebSocketHandler.DriverDetails.DriverId + " ");
            if (driverWebSocketHandler.DriverDetails.AppIdToWhichIsConnected == null) return false;

            List<LiveUpdateDriverWebSocketHandler> driverHandlers = _webSockerHandlerLocal.GetLiveUpdateDriverHandlers(driverWebSocketHandler.DriverDetails.AppIdToWhichIsConnected);
            if (driverHandlers.Contains(driverWebSocketHandler))
            {
                throw new InvalidOperationException("Same driver instance already registered.");
            }

            driverHandlers.Add(driverWebSocketHandler);
            // This compares the whole DriverType to "Desktop" with case-sensitive equality, unlike
            // the lowercased prefix used for normal drivers.
            if (!driverWebSocketHandler.DriverDetails.DriverType.Equals("Desktop"))
                _webSockerHandlerLocal.SetAppOccupied(driverWebSocketHandler.DriverDetails.AppIdToWhichIsConnected);

            return true;
        }



        /// <summary>
        /// Every desktop connection triggers a broadcast that asks all registered apps to enable
        /// notifications.
        /// </summary>
        public void OnConnect(DesktopWebSocketHandler desktopWebSocketHandler)
        {

            _desktopWebSocketHandlers.Add(desktopWebSocketHandler);
            ActivatePauseNotificationInApps();
        }

        public void ActivatePauseNotificationInApps()
        {

            // Built once and serialized once, then the same string is sent to every registered
            // app.
            string serializedMessage = JsonConvert.SerializeObject(new PauseNotificationMessage
            {
                isNotification = false,
                commandName = "activateNotification",
                driverId = null,
                NotificationType = 3,
            });
            foreach (AppWebSocketHandler appWebSocketHandler in _appWsHandlers.Values)
            {
                appWebSocketHandler.Send(serializedMessage);

            }
        }

        /// <summary>
        /// Returns true without removing anything when the id isn't registered or belongs to
        /// another handler, so closing a rejected duplicate leaves the original app in place.
        /// </summary>
        public bool OnDisconnect(AppWebSocketHandler appWebSocketHandler)
        {
            Logger("Unregister the following App: " + appWebSocketHandler.AppDetails.Tags.AppId);

            if (!_appWsHandlers.ContainsKey(appWebSocketHandler.AppDetails.Tags.AppId))
            {
                return true;
            }

            if (_appWsHandlers[appWebSocketHandler.AppDetails.Tags.AppId] != appWebSocketHandler)
            {
                return true;
            }

            return _appWsHandlers.TryRemove(appWebSocketHandler.AppDetails.Tags.AppId, out _);
        }

        /// <summary>
        /// Order matters: the app is told the driver left before the driver is dropped from the
        /// connected-id list, the MCP list and finally the per-app list, whose Remove result is
        /// returned.
        /// </summary>
        public bool OnDisconnect(DriverWebSocketHandler driverWebSocketHandler)
        {
            // Notify app that driver disconnected
            Message driverDisconnectedMessage = new Message
            {
                commandName = Notifications.DriverDisconnected,
                messageId = null,
                driverId = driverWebSocketHandler.DriverDetails.DriverId,
                isNotification = true
            };

            _webSockerHandlerLocal.SendMessageToApp(driverWebSocketHandler, driverDisconnectedMessage);
            Logger("Unregister Driver " + driverWebSocketHandler.DriverDetails.DriverId + " from " + driverWebSocketHandler.DriverDetails.AppIdToWhichIsConnected);

            _webSockerHandlerLocal.RemoveDriverConected(driverWebSocketHandler.DriverDetails.DriverId);
            if (driverWebSocketHandler.IsMcpDriver())
            {
                lock (_connectedMCPDriversIDs) _connectedMCPDriversIDs.Remove(driverWebSocketHandler.DriverDetails.DriverId);
                Logger($"MCP Driver disconnected. Current MCP drivers connected: {_connectedMCPDriversIDs.Count}");
            }

            List<DriverWebSocketHandler> driverHandlers = _webSockerHandlerLocal.GetDriverHandlers(driverWebSocketHandler.DriverDetails.AppIdToWhichIsConnected);
            lock (driverHandlers) return driverHandlers.Remove(driverWebSocketHandler);
        }

        public bool OnDisconnect(LiveUpdateAppWebSocketHandler appWebSocketHandler)
        {
            Logger("Unregister LiveUpdate App " + appWebSocketHandler.AppDetails.Tags.AppId + " ");
            if (!_liveUpdateAppWsHandlers.ContainsKey(appWebSocketHandler.AppDetails.Tags.AppId))
            {
                return true;
            }

            if (_liveUpdateAppWsHandlers[appWebSocketHandler.AppDetails.Tags.AppId] != appWebSocketHandler)
            {
                return true;
            }
            // Removing a live-update app also discards the whole live-update driver list stored
            // under its id.
            _liveUpdateDriverWsHandlers.TryRemove(appWebSocketHandler.AppDetails.Tags.AppId, out _);
            return _liveUpdateAppWsHandlers.TryRemove(appWebSocketHandler.AppDetails.Tags.AppId, out _);
        }

        /// <summary>
        /// Frees the app unless the driver type is exactly "Desktop", then sends "Stop" to the app
        /// through OnMessage before dropping the driver; a null list counts as success.
        /// </summary>
        public bool OnDisconnect(LiveUpdateDriverWebSocketHandler driverWebSocketHandler)
        {
            Logger("Unregister LiveUpdate Driver " + driverWebSocketHandler.DriverDetails.DriverId + " ");
            if (!driverWebSocketHandler.DriverDetails.DriverType.Equals("Desktop"))
                _webSockerHandlerLocal.SetLiveUpdateAppFree(driverWebSocketHandler.DriverDetails.AppIdToWhichIsConnected);
            OnMessage(driverWebSocketHandler, "Stop");
            List<LiveUpdateDriverWebSocketHandler> liveUpdateAppWebSocketHandlers = _webSockerHandlerLocal.GetLiveUpdateDriverHandlers(driverWebSocketHandler.DriverDetails.AppIdToWhichIsConnected);
            if (liveUpdateAppWebSocketHandlers == null) return true;
            return liveUpdateAppWebSocketHandlers.Remove(driverWebSocketHandler);
        }

        public void OnDisconnect(DesktopWebSocketHandler desktopWebSocketHandler)
        {
            _desktopWebSocketHandlers.Remove(desktopWebSocketHandler);
        }

        /// <summary>
        /// Reads messageId, driverId, isNotification and commandName from the JSON before routing;
        /// the original text, not a reserialized copy, is what drivers receive.
        /// </summary>
        public void OnMessage(AppWebSocketHandler appWebSocketHandler, string message)
        {
            JObject data = JObject.Parse(message);
            string messageId = data["messageId"].Value<string>();
            string driverId = data["driverId"].Value<string>();
            bool isNotification = data["isNotification"].Value<bool>();

            // A driverId equal to the app's own id marks a reply to an engine probe, and it is
            // handled only while the engine is still UNKNOWN.
            if (string.Equals(driverId, appWebSocketHandler.AppDetails.Tags.AppId))
            {
                if (appWebSocketHandler.AppDetails.GameEngine.Equals(GameEngine.UNKNOWN))
                {
                    HandleEngineVerification(appWebSocketHandler, data);
                }
            }

            // The version in the getServerVersion reply is stored on the handler and later decides
            // whether HandleFindObjectPathValidation rewrites find commands.
            if (data["commandName"].Value<string>().Equals("getServerVersion"))
            {
                appWebSocketHandler.sdkVersion = data["data"].Value<string>();
            }

            if (isNotification)
            {
                HandleNotification(data, appWebSocketHandler);
            }

            // The list is copied under its lock so drivers connecting or leaving during the sends
            // can't change the collection being iterated.
            List<DriverWebSocketHandler> driverHandlers = _webSockerHandlerLocal.GetDriverHandlers(appWebSocketHandler.AppDetails.Tags.AppId);
            List<DriverWebSocketHandler> driverHandlersCopy;
            lock (driverHandlers) driverHandlersCopy = driverHandlers.ToList();
            foreach (DriverWebSocketHandler driverHandler in driverHandlersCopy)
            {
                
                // Notifications go to every driver of the app; other messages go only to the
                // driver whose ID matches driverId, which OnMessage for drivers stamps on each
                // request.
                if (isNotification || driverHandler.ID == driverId)
                {
                    try
                    {
                        driverHandler.Send(message);
                    }
                    catch (InvalidOperationException)
                    {
                        Logger("Driver " + driverHandler.ID + " was closed before we could send the message");
                    }
                }
            }
        }
        /// <summary>
        /// For a getObjectComponentProperty reply, a provided engine means Unity, otherwise the
        /// Unreal probe is started and this returns. For a callComponentMethodForObject reply, a
        /// provided engine means Unreal, otherwise the app is closed. Any other command skips both
        /// blocks and still reaches the tag update below.
        /// </summary>
        private void HandleEngineVerification(AppWebSocketHandler appWebSocketHandler, JObject data)
        {
            string responseCommandName = data["commandName"].Value<string>();
            if (string.Equals(responseCommandName, "getObjectComponentProperty"))
            {
                if (IsGameEngineProvided(data))
                {
                    appWebSocketHandler.AppDetails.GameEngine = GameEngine.UNITY;
                    SendTypeOfSDKConnected(appWebSocketHandler.AppDetails);
                    // Unity apps are allowed only when the configured engine is UNITY or ALL;
                    // after the close, the tag update and platform event below still run.
                    if (!_gameEngine.Equals(GameEngine.UNITY) && !_gameEngine.Equals(GameEngine.ALL))
                    {
                        appWebSocketHandler.Close(CloseStatusCodes.UnsupportedGameEngine, UnityUnsupportedMessage);
                    }
                }
                else
                {
                    _webSockerHandlerLocal.VerifyIfGameEngineIsUnreal(appWebSocketHandler);
                    return;
                }
            }
            if (string.Equals(responseCommandName, "callComponentMethodForObject"))
            {
                if (IsGameEngineProvided(data))
                {
                    appWebSocketHandler.AppDetails.GameEngine = GameEngine.UNREAL;
                    SendTypeOfSDKConnected(appWebSocketHandler.AppDetails);
                    if (!_gameEngine.Equals(GameEngine.UNREAL) && !_gameEngine.Equals(GameEngine.ALL))
                    {
                        appWebSocketHandler.Close(CloseStatusCodes.UnsupportedGameEngine, UnrealUnsupportedMessage);
                    }
                }
                else
                {
                    appWebSocketHandler.Close(CloseStatusCodes.UnsupportedGameEngine, GameEngineUnsupportedMessage);
                    return;
                }
            }

            appWebSocketHandler.AppDetails.Tags.GameEngine = appWebSocketHandler.AppDetails.GameEngine.ToString();
            SendPlatformConnected(appWebSocketHandler.AppDetails.Tags.AppId, appWebSocketHandler.AppDetails.Tags.Platform, appWebSocketHandler.AppDetails.GameEngine.ToString());
        }

        /// <summary>
        /// Unity apps whose capability tags contain "NONGPL" are reported separately; engines other
        /// than Unity and Unreal raise nothing.
        /// </summary>
        private void SendTypeOfSDKConnected(AppDetails appDetails)
        {
            if (appDetails.GameEngine == GameEngine.UNREAL)
            {
                TypeOfSDKConnectedHandler?.Invoke("UnrealSDK");
                return;
            }
            else if (appDetails.GameEngine == GameEngine.UNITY)
            {
                if (appDetails.CapabilityTags.Length > 0 && appDetails.CapabilityTags.Contains("NONGPL"))
                {
                    TypeOfSDKConnectedHandler?.Invoke("UnitySDKNONGPL");
                    return;
                }
                TypeOfSDKConnectedHandler?.Invoke("UnitySDK"); 
                return;
            }
        }

        /// <summary>
        /// Only applicationPausedNotification is acted on: its boolean data sets the app's
        /// background flag and the desktop clients get a refreshed app list. Other notifications
        /// are ignored here but still reach the drivers.
        /// </summary>
        private void HandleNotification(JObject data, AppWebSocketHandler appWebSocketHandler)
        {   
            string commandName = data["commandName"].Value<string>();
            switch (commandName)
            {
                case "applicationPausedNotification":
                    bool isInBackground = data["data"].Value<bool>();
                    appWebSocketHandler.AppDetails.Tags.IsInBackground = isInBackground;
                    this.WebSockerHandlerLocal.SendUpdatedListToDesktop();
                    break;
                default:
                    break;
            }
        }

        public void OnMessage(DriverWebSocketHandler driverWebSocketHandler, JObject data)
        {
            // Overwrites any driverId the driver sent with its handler ID, so the app's reply is
            // routed back to this exact driver.
            data["driverId"] = driverWebSocketHandler.ID;

            AppWebSocketHandler appWebSocketHandler = _webSockerHandlerLocal.GetAppHandler(driverWebSocketHandler.DriverDetails.AppIdToWhichIsConnected);
            // A missing app or one already closing causes the driver to be closed instead of
            // receiving an error response.
            if (appWebSocketHandler != null && !appWebSocketHandler.ClosedWasCalled)
            {
                if (!HandleFindObjectPathValidation(driverWebSocketHandler, appWebSocketHandler, ref data))
                        return;
                appWebSocketHandler.Send(data.ToString());
            }
            else
            {
                driverWebSocketHandler.Close(CloseStatusCodes.AppConnectionClosed, "The app closed the connection or unexpectedly disconnected.");
            }
        }

        /// <summary>
        /// Only findObject, findObjects, findObjectsLight and getAllLoadedScenesAndObjects are
        /// touched, and only when the app's SDK version is older than 2.1.1 or has major version 1.
        /// The path and camera path are parsed into bound conditions, the command is renamed with a
        /// "game" prefix, and the path fields are replaced by the condition lists.
        /// </summary>
        private bool HandleFindObjectPathValidation(DriverWebSocketHandler driverWebSocketHandler, AppWebSocketHandler appWebSocketHandler, ref JObject data)
        {
            string findObject = "findObject";
            string findObjects = "findObjects";
            string findObjectsLight = "findObjectsLight";

            string scenesHierarchy = "getAllLoadedScenesAndObjects";
            string commandName = data["commandName"].Value<string>();
            if (commandName != findObject && commandName != findObjects && commandName != findObjectsLight && commandName != scenesHierarchy)
            {
                return true;
            }
            if (!appWebSocketHandler.sdkVersion.IsVersionOlder("2.1.1") && !appWebSocketHandler.sdkVersion.IsMajorVersionOne())
            {
                return true;
            }
            string unityPath = data["path"].Value<string>();
            string cameraPath = data["cameraPath"].Value<string>();

            try
            {
                List<BoundCondition> objectConditions = new PathSelector(unityPath).BoundConditions;
                if (cameraPath.Equals("//") || cameraPath.Equals(""))
                {
                    cameraPath = "//*";
                }
                List<BoundCondition> cameraConditions = new PathSelector(cameraPath).BoundConditions;
                data.Remove("cameraBy");
                data.Remove("path");
                data.Remove("cameraPath");
                if (commandName == findObject)
                {
                    data["commandName"] = "gameFindObject";
                }
                else if (commandName == findObjects)
                {
                    data["commandName"] = "gameFindObjects";
                }
                else if (commandName == findObjectsLight)
                {
                    data["commandName"] = "gameFindObjectsLight";

                }
                else if (commandName == scenesHierarchy)
                {
                    data["commandName"] = "gameGetAllLoadedScenesAndObjects";
                }
                data.Add("objectConditions", JToken.FromObject(objectConditions));
                data.Add("cameraConditions", JToken.FromObject(cameraConditions));
                return true;
            }
            catch (Exception e)
            {
                Logger($"Path Selector exception: " + e.Message);

                CommandResponse cmdResponse = new CommandResponse
                {
                    messageId = data["messageId"].Value<string>(),
                    commandName = data["commandName"].Value<string>(),
                    driverId = data["driverId"].Value<string>(),
                    data = null,
                    isNotification = false,
                    error = new CommandError
                    {
                        type = "invalidPath",
                        message = e.Message,
                        trace = e.StackTrace
                    }
                };
                driverWebSocketHandler.Send(JsonConvert.SerializeObject(cmdResponse, JsonSerializerSettings));
                return false;
            }
        }

        /// <summary>
        /// Binary live-update frames are sent to each live-update driver of the same app that is
        /// not closing; the list is iterated directly without a copy.
        /// </summary>
        public void OnMessage(LiveUpdateAppWebSocketHandler appWsHandler, byte[] message)
        {
            foreach (LiveUpdateDriverWebSocketHandler handler in _webSockerHandlerLocal.GetLiveUpdateDriverHandlers(appWsHandler.AppDetails.Tags.AppId))
            {
                if (!handler.ClosedWasCalled)
                {
                    handler.Send(message);
                }
            }
        }

        public void OnMessage(LiveUpdateDriverWebSocketHandler driverWebSocketHandler, string message)
        {
            // If the driver's own app id has no live-update app, the first registered live-update
            // app id that contains "Old" is used instead; with neither, the driver is closed.
            LiveUpdateAppWebSocketHandler appWebSocketHandler = _webSockerHandlerLocal.GetLiveUpdateAppHandler(driverWebSocketHandler.DriverDetails.AppIdToWhichIsConnected)
                ?? _webSockerHandlerLocal.GetLiveUpdateAppHandler(_webSockerHandlerLocal.GetLiveUpdateAppWebSocketHandlersAppIds().FirstOrDefault(appId => appId.Contains("Old")));


            if (appWebSocketHandler != null && !appWebSocketHandler.ClosedWasCalled)
            {
                appWebSocketHandler.Send(message);
            }
            else
            {
                driverWebSocketHandler.Close(CloseStatusCodes.AppConnectionClosed, "The app closed the connection or unexpectedly disconnected.");
            }
        }

        /// <summary>
        /// Whatever the desktop client sends, the reply is always the serialized list of connected
        /// apps.
        /// </summary>
        public void OnMessage(DesktopWebSocketHandler desktopHandler, string message)
        {
            desktopHandler.Send(JsonConvert.SerializeObject(_webSockerHandlerLocal.GetConnectedApps()));
        }

        /// <summary>
        /// Returns false only when data is empty and the error type is "componentNotFound".
        /// Otherwise it returns true, and it raises the engine version event only when data is
        /// non-empty. For example, empty data with any other error type gives true and raises
        /// nothing.
        /// </summary>
        public static bool IsGameEngineProvided(JObject data)
        {
            string version = data["data"].Value<string>();
            if (string.IsNullOrEmpty(version) && string.Equals((data["error"].Value<JToken>())["type"].Value<string>(), "componentNotFound"))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(version))
            {
                EngineVersionConnectedHandler?.Invoke(version);
            }

            return true;
        }
        /// <summary>
        /// Shares the 300-second timestamp with InvokeDriverConnectionLimitExceeded, so a driver
        /// limit event within the last five minutes also suppresses this one.
        /// </summary>
        internal void InvokeMCPDriverConnectionLimitExceeded()
        {
            if ((DateTime.Now - _lastConditionMetTime).TotalSeconds >= 300)
            {
                MCPDriverConnectionLimitExceededHandler?.Invoke();
                _lastConditionMetTime = DateTime.Now;
            }
        }
    }
}
