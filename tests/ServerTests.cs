/*
 * Integration tests that start a real AltServer on a free loopback port and drive it through
 * WebSocket clients acting as apps, drivers and a desktop view. StartServer and Connect record
 * every server and client they create so Dispose can close the clients and then stop the servers,
 * and every server log line goes into one shared list that Logged searches. Most tests register an
 * app first, usually through App, which answers the engine probe as Unity, and then connect
 * drivers whose appName matches it. Tests wait through Client.WaitFor, WaitClosed and Until
 * instead of sleeping, and check the close codes and reasons the server sends when it refuses a
 * connection.
 */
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
    /// <summary>
    /// The server calls the log callback from its own threads, so every read and write of this list
    /// is done under a lock on it.
    /// </summary>
    private readonly List<string> _log = new List<string>();
    /// <summary>
    /// Port of the most recently started server; Connect always targets it, so a client connects to
    /// whichever server StartServer created last.
    /// </summary>
    private int _port;

    /// <summary>
    /// A certificate password of "secret" is passed only when cert is given, matching the password
    /// the Openssl helper puts on the generated PFX.
    /// </summary>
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

    /// <summary>
    /// Substring match over all log lines so far, so a test can check one phrase of a longer
    /// message.
    /// </summary>
    private bool Logged(string text)
    {
        lock (_log)
        {
            return _log.Any(m => m.Contains(text));
        }
    }

    /// <summary>
    /// Clients are closed before their servers are stopped.
    /// </summary>
    public void Dispose()
    {
        foreach (Client client in _clients)
        {
            client.Ws.Close();
        }
        _servers.ForEach(s => s.Stop());
    }

    /// <summary>
    /// A TCP connect succeeds only if something accepts on the port; a refused connection raises
    /// SocketException and counts as not listening.
    /// </summary>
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
        // The URIs use localhost even though the server is bound to 127.0.0.1.
        Assert.Equal($"ws://localhost:{_port}/altws/app", server.GetAppUri().ToString());
        Assert.Equal($"ws://localhost:{_port}/altws", server.GetDriverUri().ToString());
        Assert.Equal($"ws://localhost:{_port}/altws/connected-app", server.GetDesktopUri().ToString());
        server.Stop();
        Assert.False(Listening(_port));

        int port = Client.FreePort();
        // Start throws for this server, so it is never added to _servers and Dispose does not stop
        // it.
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
        // Bundles the self-signed certificate and its key into a PFX protected by "secret", the
        // password StartServer passes with a certificate.
        Openssl($"pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -inkey {dir}/key.pem -in {dir}/cert.pem -out {pfx} -passout pass:secret");

        AltServer secure = StartServer(tags: new[] { "SECURE_SERVER" }, secure: true, cert: pfx);
        Assert.True(secure.IsSecure);
        Assert.Equal("wss", secure.GetAppUri().Scheme);
        Client app = Connect("/altws/app?appName=G&appId=s1", "wss");
        Assert.Equal("s1", (string)app.WaitFor("appId")["data"]);

        // Without the SECURE_SERVER tag the server still starts, but on plain ws, and logs why.
        Assert.False(StartServer(secure: true, cert: pfx).IsSecure);
        Assert.True(Logged("License does not support secure connections"));
        Assert.False(StartServer(tags: new[] { "SECURE_SERVER" }, secure: true).IsSecure);
        Assert.True(Logged("No certificate path provided"));
        // Goes over ws to the server from the line above, because _port now points at that
        // fallback server.
        Connect("/altws/app?appName=G&appId=s2").WaitFor("appId");
        Directory.Delete(dir, true);
    }

    private static void Openssl(string arguments)
    {
        // Standard error is read to the end before WaitForExit so the process cannot stall on a
        // full error pipe.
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
        // Without an appId the server generates one; the test expects it to be neither empty nor
        // "unknown" and to be registered.
        string generated = (string)App("appName=G&platform=Android").WaitFor("appId")["data"];
        Assert.False(string.IsNullOrEmpty(generated) || generated == "unknown");
        Assert.Contains(generated, server.WebSockerHandlerLocal.GetAppWebSocketHandlersAppIds());

        // These refusals happen before any engine probe, so the clients do not answer one.
        Connect("/altws/app?appName=G&appId=a1").WaitClosed(CloseStatusCodes.InvalidAppName, "Another app with the name G is connected.");
        // The server only carries the NONGPL tag, so an app that also asks for XR is refused.
        Connect("/altws/app?appName=G&appId=a3&capabilityTags=NONGPL^XR").WaitClosed(CloseStatusCodes.UnsupportedSDK, "doesn't support this SDK");
        Connect("/altws/app?appName=G&appId=a4&platform=Switch").WaitClosed(CloseStatusCodes.UnsupportedPlatform, "doesn't support this platform");
        App("appName=G&appId=a5&capabilityTags=NONGPL");
        // Three apps are registered by now (a1, the generated id and a5), so a6 exceeds the limit
        // of 3.
        Connect("/altws/app?appName=G&appId=a6").WaitClosed(CloseStatusCodes.MaxNoOfConnectionsExceeded, "max. 3 apps");
        Assert.Equal(3, server.AppHandlersCount);
    }

    [Fact]
    public void EngineProbeSetsEngineOrClosesUnsupported()
    {
        var sdkTypes = new List<string>();
        var platforms = new List<string>();
        AltServer.TypeOfSDKConnected onSdk = t => { lock (sdkTypes) sdkTypes.Add(t); };
        // The handler is static, so it is removed in finally to keep it from firing in later
        // tests.
        AltServer.TypeOfSDKConnectedHandler += onSdk;
        try
        {
            AltServer server = StartServer(engine: GameEngine.UNREAL);
            server.OnPlatformConnected += (id, platform, engine) => { lock (platforms) platforms.Add(id + platform + engine); };

            Client unity = Connect("/altws/app?appName=G&appId=u1");
            unity.AnswerProbe("getObjectComponentProperty", "2022.3.1f1");
            // The app answered the first probe with a version and so counts as Unity, which an
            // UNREAL-only server refuses; it still adds UnitySDK to sdkTypes.
            unity.WaitClosed(CloseStatusCodes.UnsupportedGameEngine, "connect Unity apps");

            Client unreal = Connect("/altws/app?appName=G&platform=Windows&appId=e1");
            // A null answer to the first probe makes the server try the second one, whose version
            // answer marks the app as Unreal.
            unreal.AnswerProbe("getObjectComponentProperty", null);
            unreal.AnswerProbe("callComponentMethodForObject", "5.3.2");
            Client.Until(() => platforms.Contains("e1WindowsUNREAL"));
            Assert.Equal(GameEngine.UNREAL, server.WebSockerHandlerLocal.GetAppHandler("e1").AppDetails.GameEngine);
            Assert.Equal(new[] { "UnitySDK", "UnrealSDK" }, sdkTypes);

            Client none = Connect("/altws/app?appName=G&appId=n1");
            none.AnswerProbe("getObjectComponentProperty", null);
            none.AnswerProbe("callComponentMethodForObject", null);
            // Null answers to both probes leave no engine, and the app is closed.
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
        // The app is told about each driver that joins, with the driver's id.
        Assert.False(string.IsNullOrEmpty((string)app.WaitFor("DriverConnectedNotification")["driverId"]));

        // The test expects appName=game to match the app named MyGame, yet a second SDK driver to
        // be refused with NoAppConnected while the first one is attached.
        Connect("/altws?appName=game&driverType=SDK").WaitClosed(CloseStatusCodes.NoAppConnected, "No app connected that has the given tags.");
        Connect("/altws?appName=other&driverType=SDK").WaitClosed(CloseStatusCodes.NoAppConnected);
        Connect("/altws?appName=game&driverType=MCP_agent").WaitClosed(CloseStatusCodes.MaxNoOfMCPDriversExceeded, "max. 0 MCP drivers");
        Connect("/altws?appName=game&driverType=Desktop").WaitFor("driverRegistered");
        // The SDK and Desktop drivers already fill the limit of 2.
        Connect("/altws?appName=game&driverType=Desktop").WaitClosed(CloseStatusCodes.MaxNoOfConnectionsDriversExceeded, "max. 2 drivers");

        // isOpenUsed is a private static flag, set through reflection to fake another driver in
        // the middle of connecting; it is reset in finally because a static value would carry over
        // into later tests.
        FieldInfo openFlag = typeof(DriverWebSocketHandler).GetField("isOpenUsed", BindingFlags.NonPublic | BindingFlags.Static);
        openFlag.SetValue(null, true);
        try
        {
            // Two drivers are already connected, so the test expects this flag check to win over
            // the driver limit.
            Connect("/altws?appName=game&driverType=Desktop").WaitClosed(CloseStatusCodes.MultipleDriverTryingToConnect, "Another driver is trying to connect.");
        }
        finally
        {
            openFlag.SetValue(null, false);
        }
    }

    [Fact]
    public void CommandsAnswersAndNotificationsAreRelayed()
    {
        StartServer();
        Client app = App("appName=G&appId=a1");
        Client desktop = Connect("/altws/connected-app");
        Client driver = Connect("/altws?appName=G&driverType=SDK");
        Client other = Connect("/altws?appName=G&driverType=Desktop");
        other.WaitFor("driverRegistered");
        driver.Send(new { messageId = "m1", commandName = "getServerVersion" });
        JObject command = app.WaitFor("getServerVersion");
        // The server adds the sending driver's id to a command before passing it to the app.
        Assert.False(string.IsNullOrEmpty((string)command["driverId"]));
        // An answer carrying a driverId goes only to that driver, so the other driver must not get
        // it.
        app.Send(new { messageId = "m1", driverId = (string)command["driverId"], commandName = "getServerVersion", isNotification = false, data = "2.2.0" });
        // A notification with no messageId or driverId goes to every driver of the app.
        app.Send(new { messageId = (string)null, driverId = (string)null, commandName = "applicationPausedNotification", isNotification = true, data = true });
        driver.WaitFor("applicationPausedNotification");
        other.WaitFor("applicationPausedNotification");
        Assert.Equal("2.2.0", (string)driver.WaitFor("getServerVersion")["data"]);
        Assert.Empty(other.Received("getServerVersion"));
        // The desktop view is expected to show the app as in the background after the paused
        // notification with data true.
        Client.Until(() => desktop.Has(t => t.Contains("\"IsInBackground\":true")));
    }

    [Fact]
    public void FindCommandsAreRewrittenOrAnsweredWithInvalidPath()
    {
        StartServer();
        Client app = App("appName=G&appId=a1");
        Client driver = Connect("/altws?appName=G&driverType=SDK");
        driver.WaitFor("driverRegistered");
        driver.Send(new { messageId = "m1", commandName = "getServerVersion" });
        // Completes a getServerVersion round trip, with the version as a JSON string, before any
        // find command is sent.
        app.Send(new { messageId = "m1", driverId = (string)app.WaitFor("getServerVersion")["driverId"], commandName = "getServerVersion", isNotification = false, data = "\"2.2.0\"" });
        driver.WaitFor("getServerVersion");

        driver.Send(new { messageId = "m2", commandName = "findObject", path = "//Canvas/Button[@tag=UI]", cameraPath = "//" });
        JObject find = app.WaitFor("gameFindObject");
        Assert.Null(find["path"]);
        // The path is expected to be split into two conditions, one for Canvas and one for Button,
        // and removed from the command.
        Assert.Equal(2, find["objectConditions"].Count());
        Assert.Equal("Descendant", (string)find["cameraConditions"][0]["Bound"]);

        driver.Send(new { messageId = "m3", commandName = "findObjects", path = "//Button[", cameraPath = "" });
        // getCurrentScene follows the broken findObjects, so once the app has it the earlier
        // command has been handled and the empty check below is not racing it.
        driver.Send(new { messageId = "m4", commandName = "getCurrentScene" });
        app.WaitFor("getCurrentScene");
        JObject error = driver.WaitFor("findObjects");
        Assert.Equal("invalidPath", (string)error["error"]["type"]);
        Assert.Empty(app.Received("gameFindObjects"));
    }

    [Fact]
    public void ClosingNotifiesFreesAndUnregisters()
    {
        AltServer server = StartServer();
        var tracked = new List<Dictionary<string, int>>();
        // The dictionary is copied so each snapshot keeps the counts as they were when the
        // callback ran.
        server.CommandTrackingHandler += commands => { lock (tracked) tracked.Add(new Dictionary<string, int>(commands)); };
        Client app = App("appName=G&appId=a1");
        Client driver = Connect("/altws?appName=G&driverType=SDK");
        driver.WaitFor("driverRegistered");
        driver.Send(new { messageId = "m1", commandName = "tap" });
        app.WaitFor("tap");
        driver.Ws.Close();
        // The disconnect notification must name the same driver id that the connect notification
        // gave.
        Assert.Equal((string)app.WaitFor("DriverConnectedNotification")["driverId"], (string)app.WaitFor("DriverDisconnectedNotification")["driverId"]);
        // Tracked command keys join the command name and the driver type, as in tap_SDK.
        Client.Until(() => tracked.Any(c => c.ContainsKey("tap_SDK")) && server.DriverConnectedCount == 0);

        Client next = Connect("/altws?appName=G&driverType=SDK");
        next.WaitFor("driverRegistered");
        app.Ws.Close();
        Client.Until(() => server.AppHandlersCount == 0);
        next.Send(new { messageId = "m2", commandName = "tap" });
        // With no app left, the driver's next command makes the server close it.
        next.WaitClosed(CloseStatusCodes.AppConnectionClosed, "The app closed the connection");
    }

    [Fact]
    public void LiveUpdateRelaysFramesAndLimitsNonPremium()
    {
        AltServer server = StartServer(LicenseType.FREEMIUM);
        Client app = Connect("/altws/live-update/app?appName=G&appId=a1");
        // Live-update apps are listed under a prefixed id, here Olda1, not the raw appId.
        Client.Until(() => server.WebSockerHandlerLocal.GetLiveUpdateAppWebSocketHandlersAppIds().Contains("Olda1"));
        Client driver = Connect("/altws/live-update?appName=G&driverType=Desktop");
        driver.WaitFor("driverRegistered");
        // Binary frames from the app are relayed unchanged to the driver, and text from the driver
        // goes back to the app.
        app.Ws.Send(new byte[] { 1, 2, 3 });
        Client.Until(() => driver.Binaries.Count == 1);
        Assert.Equal(new byte[] { 1, 2, 3 }, driver.Binaries[0]);
        driver.Ws.Send("Start");
        Client.Until(() => app.Has(t => t == "Start"));

        // With a FREEMIUM license a second live-update app and a second live-update driver are
        // both refused.
        Connect("/altws/live-update/app?appName=G&appId=a2").WaitClosed(CloseStatusCodes.MultipleApps, "Multiple apps detected.");
        Connect("/altws/live-update?appName=G&driverType=Desktop").WaitClosed(CloseStatusCodes.MultipleDrivers, "Multiple drivers detected.");
    }

    [Fact]
    public void DesktopGetsAndIsPushedTheAppList()
    {
        StartServer();
        Client app = App("appName=G&appId=a1");
        Client desktop = Connect("/altws/connected-app");
        desktop.WaitFor("driverRegistered");
        app.WaitFor("activateNotification");
        desktop.Ws.Send("list");
        // Counts as listed when the desktop has any text that is a JSON array of exactly count
        // entries.
        Func<int, bool> listed = count => desktop.Has(t => t.StartsWith("[") && JArray.Parse(t).Count == count);
        Client.Until(() => listed(1));
        Client second = App("appName=H&appId=a2");
        Client.Until(() => listed(2));
        Connect("/altws/live-update/app?appName=L&appId=a3");
        // Live-update apps also show up in the desktop list, with the prefixed id and OlderVersion
        // set to true.
        Client.Until(() => desktop.Has(t => t.Contains("\"AppId\":\"Olda3\"") && t.Contains("\"OlderVersion\":true")));
        // The texts are cleared under lock so the check below sees only lists pushed after the
        // second app closes.
        lock (desktop.Texts) desktop.Texts.Clear();
        second.Ws.Close();
        Client.Until(() => desktop.Has(t => t.StartsWith("[") && !t.Contains("a2\"")));
    }
}
