using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using Nornenor.ZalviBex.Server;
using Xunit;

public class ServerTests : IDisposable
{
    private readonly List<Client> _clients = new List<Client>();
    private readonly List<AltServer> _servers = new List<AltServer>();
    private readonly List<string> _log = new List<string>();
    private int _port;

    private AltServer StartServer(LicenseType license = LicenseType.PREMIUM, GameEngine engine = GameEngine.ALL, int apps = 5, int drivers = 5, string[] tags = null, int mcp = 5, bool secure = false, string cert = null)
    {
        _port = Client.FreePort();
        var server = new AltServer("127.0.0.1", _port, m => { lock (_log) _log.Add(m); }, license, engine, apps, drivers, tags, mcp, secure, cert, cert == null ? null : "secret");
        server.Start();
        _servers.Add(server);
        return server;
    }

    private Client Connect(string pathAndQuery, string scheme = "ws")
    {
        var client = new Client($"{scheme}://127.0.0.1:{_port}{pathAndQuery}");
        _clients.Add(client);
        return client;
    }

    /// <summary>An app that answers the engine probe as Unity.</summary>
    private Client App(string query)
    {
        Client app = Connect("/altws/app?" + query);
        app.AnswerProbe("getObjectComponentProperty", "2022.3.1f1");
        return app;
    }

    private bool Logged(string text)
    {
        lock (_log)
        {
            return _log.Any(m => m.Contains(text));
        }
    }

    public void Dispose()
    {
        foreach (Client client in _clients)
        {
            client.Ws.Close();
        }
        _servers.ForEach(s => s.Stop());
    }

    private static bool Listening(int port)
    {
        try
        {
            using (var tcp = new TcpClient())
            {
                tcp.Connect("127.0.0.1", port);
                return true;
            }
        }
        catch (SocketException)
        {
            return false;
        }
    }

    [Fact]
    public void StartListensStopFreesPortAndNoneLicenceRefuses()
    {
        AltServer server = StartServer();
        Assert.True(Listening(_port));
        Assert.Equal($"ws://localhost:{_port}/altws/app", server.GetAppUri().ToString());
        Assert.Equal($"ws://localhost:{_port}/altws", server.GetDriverUri().ToString());
        Assert.Equal($"ws://localhost:{_port}/altws/connected-app", server.GetDesktopUri().ToString());
        server.Stop();
        Assert.False(Listening(_port));

        int port = Client.FreePort();
        var none = new AltServer("127.0.0.1", port, m => { lock (_log) _log.Add(m); }, LicenseType.NONE);
        Assert.ThrowsAny<Exception>(() => none.Start());
        Assert.False(Listening(port));
        Assert.True(Logged("License type is NONE"));
    }

    [Fact]
    public void SecureModeNeedsTagAndCertificateElseFallsBackToWs()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string pfx = Path.Combine(dir, "cert.pfx");
        Openssl($"req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -keyout {dir}/key.pem -out {dir}/cert.pem");
        Openssl($"pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -inkey {dir}/key.pem -in {dir}/cert.pem -out {pfx} -passout pass:secret");

        AltServer secure = StartServer(tags: new[] { "SECURE_SERVER" }, secure: true, cert: pfx);
        Assert.True(secure.IsSecure);
        Assert.Equal("wss", secure.GetAppUri().Scheme);
        Client app = Connect("/altws/app?appName=G&appId=s1", "wss");
        Assert.Equal("s1", (string)app.WaitFor("appId")["data"]);

        Assert.False(StartServer(secure: true, cert: pfx).IsSecure);
        Assert.True(Logged("License does not support secure connections"));
        Assert.False(StartServer(tags: new[] { "SECURE_SERVER" }, secure: true).IsSecure);
        Assert.True(Logged("No certificate path provided"));
        Connect("/altws/app?appName=G&appId=s2").WaitFor("appId");
        Directory.Delete(dir, true);
    }

    private static void Openssl(string arguments)
    {
        var process = Process.Start(new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true });
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    [Fact]
    public void AppsAreRegisteredOrRefusedByIdLimitCapabilityAndPlatform()
    {
        AltServer server = StartServer(apps: 3, tags: new[] { "NONGPL" });
        Assert.Equal("a1", (string)App("appName=G&platform=Android&appId=a1").WaitFor("appId")["data"]);
        string generated = (string)App("appName=G&platform=Android").WaitFor("appId")["data"];
        Assert.False(string.IsNullOrEmpty(generated) || generated == "unknown");
        Assert.Contains(generated, server.WebSockerHandlerLocal.GetAppWebSocketHandlersAppIds());

        Connect("/altws/app?appName=G&appId=a1").WaitClosed(CloseStatusCodes.InvalidAppName, "Another app with the name G is connected.");
        Connect("/altws/app?appName=G&appId=a3&capabilityTags=NONGPL^XR").WaitClosed(CloseStatusCodes.UnsupportedSDK, "doesn't support this SDK");
        Connect("/altws/app?appName=G&appId=a4&platform=Switch").WaitClosed(CloseStatusCodes.UnsupportedPlatform, "doesn't support this platform");
        App("appName=G&appId=a5&capabilityTags=NONGPL");
        Connect("/altws/app?appName=G&appId=a6").WaitClosed(CloseStatusCodes.MaxNoOfConnectionsExceeded, "max. 3 apps");
        Assert.Equal(3, server.AppHandlersCount);
    }

    [Fact]
    public void EngineProbeSetsEngineOrClosesUnsupported()
    {
        var sdkTypes = new List<string>();
        var platforms = new List<string>();
        AltServer.TypeOfSDKConnected onSdk = t => { lock (sdkTypes) sdkTypes.Add(t); };
        AltServer.TypeOfSDKConnectedHandler += onSdk;
        try
        {
            AltServer server = StartServer(engine: GameEngine.UNREAL);
            server.OnPlatformConnected += (id, platform, engine) => { lock (platforms) platforms.Add(id + platform + engine); };

            Client unity = Connect("/altws/app?appName=G&appId=u1");
            unity.AnswerProbe("getObjectComponentProperty", "2022.3.1f1");
            unity.WaitClosed(CloseStatusCodes.UnsupportedGameEngine, "connect Unity apps");

            Client unreal = Connect("/altws/app?appName=G&platform=Windows&appId=e1");
            unreal.AnswerProbe("getObjectComponentProperty", null);
            unreal.AnswerProbe("callComponentMethodForObject", "5.3.2");
            Client.Until(() => platforms.Contains("e1WindowsUNREAL"));
            Assert.Equal(GameEngine.UNREAL, server.WebSockerHandlerLocal.GetAppHandler("e1").AppDetails.GameEngine);
            Assert.Equal(new[] { "UnitySDK", "UnrealSDK" }, sdkTypes);

            Client none = Connect("/altws/app?appName=G&appId=n1");
            none.AnswerProbe("getObjectComponentProperty", null);
            none.AnswerProbe("callComponentMethodForObject", null);
            none.WaitClosed(CloseStatusCodes.UnsupportedGameEngine, "Unsupported game engine");
        }
        finally
        {
            AltServer.TypeOfSDKConnectedHandler -= onSdk;
        }
    }

    [Fact]
    public void DriversJoinMatchingAppsWithinLimits()
    {
        StartServer(drivers: 2, mcp: 0);
        Client app = App("appName=MyGame&appId=a1");
        Client driver = Connect("/altws?appName=game&driverType=SDK");
        driver.WaitFor("driverRegistered");
        Assert.False(string.IsNullOrEmpty((string)app.WaitFor("DriverConnectedNotification")["driverId"]));

        Connect("/altws?appName=game&driverType=SDK").WaitClosed(CloseStatusCodes.NoAppConnected, "No app connected that has the given tags.");
        Connect("/altws?appName=other&driverType=SDK").WaitClosed(CloseStatusCodes.NoAppConnected);
        Connect("/altws?appName=game&driverType=MCP_agent").WaitClosed(CloseStatusCodes.MaxNoOfMCPDriversExceeded, "max. 0 MCP drivers");
        Connect("/altws?appName=game&driverType=Desktop").WaitFor("driverRegistered");
        Connect("/altws?appName=game&driverType=Desktop").WaitClosed(CloseStatusCodes.MaxNoOfConnectionsDriversExceeded, "max. 2 drivers");

        FieldInfo openFlag = typeof(DriverWebSocketHandler).GetField("isOpenUsed", BindingFlags.NonPublic | BindingFlags.Static);
        openFlag.SetValue(null, true);
        try
        {
            Connect("/altws?appName=game&driverType=Desktop").WaitClosed(CloseStatusCodes.MultipleDriverTryingToConnect, "Another driver is trying to connect.");
        }
        finally
        {
            openFlag.SetValue(null, false);
        }
    }
}
