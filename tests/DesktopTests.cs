/*
 * Drives the connection screen and the small widgets as a user would: pressing buttons, editing
 * fields and then running frames with Desk.Until until the scene shows the expected state. Each
 * test starts with Desk.Scene or Desk.Reset, which clear the engine, the log and the PlayerPrefs
 * file, so no test relies on what another left behind. The assembly turns off parallel test runs
 * because the engine, UiEvents and ConnectionController statics are shared. Back-end answers come
 * either from a loopback back-end server serving copied data files or from Desk.DeadBackEnd, whose
 * port was free when it was picked. Apps and remote servers are raw Client sockets, an in-process
 * AltServer or the WebSocketSharp fake below.
 */
using System.Linq;
using System.Net.Sockets;
using AltTesterDesktop.Operations.Runtime;
using Nornenor.ZalviBex.Server;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The connection screen and the desktop's small widgets, run as the host example joins them.
/// </summary>
public class DesktopTests
{
    /// <summary>
    /// Path prefix of the server tab's holder. StatusValue is the field whose text every test reads
    /// as "running" or "not running".
    /// </summary>
    private const string Holder = "Container/ServerInputFieldsHolder/";
    private const string StatusValue = Holder + "Status/StatusValue";

    /// <summary>
    /// One test covers three start paths, because each needs its own reset: a window start against
    /// a live back end, a separate host process in batch mode, and a window start against the dead
    /// back end.
    /// </summary>
    [Fact]
    public void WindowStartShowsTheConnectionScreenOrWithTheBackEndDownTheQuitScreenAndBatchmodeVersionExitsWithOne()
    {
        var backEnd = Desk.BackEnd(out string data);
        // Sets a minimum of 0.0.0 in the copied data, which the desktop's 2.3.0 is not below, so
        // the window start reaches the main scene rather than a quit screen.
        System.IO.File.WriteAllText(System.IO.Path.Combine(data, "min-desktop-version.txt"), "0.0.0");
        Desk.Reset(backEnd.BaseAddress);
        new GameObject("BatchModeController").AddComponent<BatchModeController>();
        Desk.Until(() => SceneManager.GetActiveScene().name == "NewMainScene" && Object.FindObjectOfType<ConnectionController>() != null);
        Engine.RunFrames(3);
        Assert.Null(GameObject.Find("BatchModeController"));
        Assert.StartsWith("Your app instrumented", Desk.Text(Holder + "TabMessage"));
        Assert.StartsWith("Start your app instrumented", Desk.Text("Container/DesktopInputFieldsHolder/TabMessage"));
        Assert.Equal("not running", Desk.Find<TMP_InputField>(StatusValue).text);

        // Runs outside this process through mono. Its output joins stdout and stderr, so the
        // version line may appear in either.
        var (exitCode, output) = Desk.Host(backEnd.BaseAddress, "-batchmode -version");
        backEnd.Stop();
        Assert.Equal(1, exitCode);
        Assert.Contains("Desktop version: 2.3.0", output);

        // With no back end answering, the same start ends in the quit screen with exit code 1.
        Desk.Reset(Desk.DeadBackEnd);
        new GameObject("BatchModeController").AddComponent<BatchModeController>();
        Desk.Until(() => Engine.HasQuit);
        Assert.Equal(AltTesterDesktop.QuitApplicationController.NO_INTERNET_CONNECTION, Object.FindObjectOfType<AltTesterDesktop.QuitApplicationController>().QuitText.text);
        Assert.Equal(1, Engine.ExitCode);
    }

    [Fact]
    public void LocalTabRunsTheServerBehindTermsAndLicenceAndFollowsThePortField()
    {
        int port = Client.FreePort(), newPort = Client.FreePort();
        ConnectionController connection = Desk.Scene(Desk.DeadBackEnd, ("localPort", port.ToString()));
        var status = Desk.Find<TMP_InputField>(StatusValue);
        // Accepting the terms alone does not start the server. It stays off until a licence
        // arrives, as the next lines show.
        TermsAndConditionsController.SaveTACParamsToRegistry();
        Engine.RunFrames(3);
        Assert.False(ConnectionController.AltServerIsOn);
        Desk.License(LicenseType.PREMIUM);
        Desk.Until(() => status.text == "running");
        Assert.Contains("127.0.0.1:" + port, Desk.Text(Holder + "TabMessage"));

        // Stands as an app that joins the local server. The app list picks it up by the appName in
        // the query.
        var app = new Client($"ws://127.0.0.1:{port}/altws/app?appName=Racer&platform=Linux&appId=r1");
        var apps = connection.GetComponent<ConnectedAppsController>();
        Desk.Until(() => apps.AppItems.Count == 1 && apps.AppItems[0].Name == "Racer");

        var portField = Desk.Find<TMP_InputField>("Port/Port");
        portField.text = newPort.ToString();
        // onEndEdit restarts the server on the new port. Afterwards the old port refuses TCP
        // connections and the new one accepts them.
        portField.onEndEdit.Invoke(portField.text);
        Desk.Until(() => ConnectionController.AltServerIsOn && Desk.Text(Holder + "TabMessage").Contains(":" + newPort));
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
        new TcpClient("127.0.0.1", newPort).Close();

        // 70000 is above 65535. It is rejected with a message, and the running server is stopped,
        // not left on the old port.
        portField.text = "70000";
        portField.onEndEdit.Invoke(portField.text);
        Desk.Until(() => Desk.Text(Holder + "ErrorMessage").Contains("Port must be a number between 1 and 65535") && status.text == "not running");

        portField.text = newPort.ToString();
        // ServerOff is the button shown while the server is off. Pressing it starts the server
        // again on the valid port put back in the field.
        Desk.Find<Button>(Holder + "Status/ServerOff").onClick.Invoke();
        Desk.Until(() => status.text == "running");
        // A set certificate that fails the check keeps the server off with its reason.
        var settings = AltTesterDesktopController.Instance.SettingsData;
        settings.ServerCertificatePath = "/no/such/certificate.pfx";
        Desk.Until(() => Desk.Text(Holder + "ErrorMessage").Contains("Certificate file not found") && status.text == "not running");
        // Clearing the path brings the server back without a press, so changes to the settings are
        // watched and not only read on start.
        settings.ServerCertificatePath = "";
        Desk.Until(() => status.text == "running");
        Desk.Find<Button>(Holder + "Status/ServerOn").onClick.Invoke();
        Desk.Until(() => status.text == "not running");
        app.Ws.Close();
    }

    [Fact]
    public void RemoteTabListsTheAppsOfAnotherServerAndFollowsHostPortAndSecureMode()
    {
        int port = Client.FreePort();
        var server = new AltServer("127.0.0.1", port, licenseType: LicenseType.PREMIUM, gameEngine: GameEngine.ALL, maxNoOfConnections: 5);
        server.Start();
        var app = new Client($"ws://127.0.0.1:{port}/altws/app?appName=Remote&appId=m1");
        // The prefs hold remote port 1 and no host, so the first remote fetch fails and Loading
        // shows NO_CONNECTION.
        ConnectionController connection = Desk.Scene(Desk.DeadBackEnd, ("remotePort", "1"));
        var apps = connection.GetComponent<ConnectedAppsController>();
        // Press goes through OnPointerClick, so the tab switch only happens if the button is
        // interactable and shown.
        Desk.Press(Desk.Find<Button>("RemoteButton"));
        var loading = Desk.Find<TMP_Text>("Loading");
        Desk.Until(() => loading.text == ConnectedAppsController.NO_CONNECTION);

        var hostField = Desk.Find<TMP_InputField>("IP/IP");
        var portField = Desk.Find<TMP_InputField>("Port/Port");
        hostField.text = "127.0.0.1";
        portField.text = port.ToString();
        // Ending the edit refetches the list from the host and port now in the fields.
        portField.onEndEdit.Invoke(portField.text);
        Desk.Until(() => apps.AppItems.Count == 1 && apps.AppItems[0].Name == "Remote");

        Assert.False(GameObject.Find(Holder + "SecureMode/SecureModeOn") != null);
        // Turning secure mode on makes the list fetch use a secure connection. The plain AltServer
        // then yields no apps, and the On button replaces the Off one.
        Desk.Find<Button>(Holder + "SecureMode/SecureModeOff").onClick.Invoke();
        Desk.Until(() => GameObject.Find(Holder + "SecureMode/SecureModeOn") != null && apps.AppItems.Count == 0);
        Assert.Null(GameObject.Find(Holder + "SecureMode/SecureModeOff"));
        Desk.Find<Button>(Holder + "SecureMode/SecureModeOn").onClick.Invoke();
        Desk.Until(() => apps.AppItems.Count == 1);

        // Inspect App on the remote app hides the connection panel once the driver connection is
        // made.
        apps.AppItems[0].ConnectionButton.onClick.Invoke();
        Desk.Until(() => !Desk.Shown("ConnectionPanel"));

        // The next start reads the settings file again: the remote tab, with the host and port
        // of the last connection, lists the app once more.
        Engine.Reset();
        apps = Scenes.BuildMainScene().GetComponent<ConnectedAppsController>();
        Desk.Until(() => apps.AppItems.Count == 1);
        Assert.False(ConnectionController.IsLocalActive);
        Assert.Equal("127.0.0.1", Desk.Find<TMP_InputField>("IP/IP").text);
        Assert.Equal(port.ToString(), Desk.Find<TMP_InputField>("Port/Port").text);
        // The scene is reset before the server stops, so the scene's open connections end on a
        // reset engine.
        Engine.Reset();
        server.Stop();
    }

    [Fact]
    public void InspectAppConnectsToTheSelectedAppAndReportsAGoneApp()
    {
        var backEnd = Desk.BackEnd(out string data);
        int port = Client.FreePort();
        // Presetting the accepted terms version replaces the SaveTACParamsToRegistry call that the
        // local-tab test makes.
        ConnectionController connection = Desk.Scene(backEnd.BaseAddress, ("localPort", port.ToString()), ("TermsAndConditionsAcceptedVersion", "2"));
        // With tracking on, an app connection is reported to the back end, which writes
        // app_connected to tracking.log in its data folder.
        UiEvents.Instance.OnTrackingStatusChanged(true);
        Desk.License(LicenseType.PREMIUM);
        Desk.Until(() => ConnectionController.AltServerIsOn);
        var app = new Client($"ws://127.0.0.1:{port}/altws/app?appName=Racer&appId=r1");
        var apps = connection.GetComponent<ConnectedAppsController>();
        Desk.Until(() => apps.AppItems.Count == 1);
        AppHolderController item = apps.AppItems[0];

        item.ConnectionButton.onClick.Invoke();
        Desk.Until(() => !Desk.Shown("ConnectionPanel"));
        // The app sees the desktop's driver join before the tracking entry is checked.
        app.WaitFor("DriverConnectedNotification");
        string trackingLog = System.IO.Path.Combine(data, "tracking.log");
        Desk.Until(() => System.IO.File.Exists(trackingLog) && System.IO.File.ReadAllText(trackingLog).Contains("app_connected"));

        // A user disconnect brings the connection panel back while the app item is still listed.
        AltTesterDesktopController.Instance.AltDriverController.Stop(ConnectionLostReason.UserDisconnect);
        Desk.Until(() => Desk.Shown("ConnectionPanel"));
        // The app leaves; its item is pressed before the list is rebuilt on the next frame.
        app.Ws.Close();
        // Client.Until polls without running frames, so the server has dropped the app but the
        // list still holds the old item.
        Client.Until(() => ConnectionController.Server.AppHandlersCount == 0);
        item.ConnectionButton.onClick.Invoke();
        Desk.Until(() => Desk.Text(Holder + "ErrorMessage") == "App is no longer available, please connect to another app");
        Engine.Reset();
        backEnd.Stop();
    }

    /// <summary>
    /// Serves only the connected-app list path. Each session greets with a driverRegistered
    /// notification and answers every message with the current Reply.
    /// </summary>
    private class FakeListServer : WebSocketSharp.Server.WebSocketBehavior
    {
        /// <summary>
        /// Static, so every session and every later fetch in the test sees the changed reply.
        /// </summary>
        public static string Reply = "[]";

        protected override void OnOpen() => Send("{\"commandName\":\"driverRegistered\",\"isNotification\":true}");

        protected override void OnMessage(WebSocketSharp.MessageEventArgs e) => Send(Reply);
    }

    /// <summary>
    /// The list server has no driver endpoint, so an Inspect App on its apps does not complete.
    /// </summary>
    [Fact]
    public void AppListLocksWhileConnectingAbortsOnASecondPressPutsTheSelectedAppFirstKeepsOlderVersionsDisabledAndReportsBadData()
    {
        int port = Client.FreePort();
        var fake = new WebSocketSharp.Server.WebSocketServer(System.Net.IPAddress.Loopback, port, false);
        fake.AddWebSocketService<FakeListServer>("/altws/connected-app");
        FakeListServer.Reply = "[{\"Name\":\"Old1\",\"AppId\":\"Oldo1\",\"OlderVersion\":true},{\"Name\":\"New\",\"AppId\":\"n1\"}]";
        fake.Start();
        // isLocalActive False opens the remote tab, which reads its host and port from the prefs
        // and fetches at once.
        ConnectionController connection = Desk.Scene(Desk.DeadBackEnd, ("isLocalActive", "False"), ("remoteHost", "127.0.0.1"), ("remotePort", port.ToString()));
        var apps = connection.GetComponent<ConnectedAppsController>();
        Desk.Until(() => apps.AppItems.Count == 2);
        Assert.All(apps.AppItems, item => Assert.True(item.ConnectionButton.interactable));

        AppHolderController selected = apps.AppItems.Single(item => item.AppId == "n1"), other = apps.AppItems.Single(item => item.AppId == "Oldo1");
        var selectedText = selected.ConnectionButton.GetComponentInChildren<TMP_Text>();
        // Pressing an app's button starts Inspect App and locks the list, so the other app's
        // button is disabled.
        Desk.Press(selected.ConnectionButton);
        Desk.Until(() => selectedText.text == "Connecting");
        Assert.False(other.ConnectionButton.interactable);
        // A user's pause, so that the connecting thread is under way when it is aborted.
        Engine.RunUntil(() => false, 0.5);
        // A second press on the connecting app aborts it. The error reads Aborted and the list is
        // unlocked again.
        Desk.Press(selected.ConnectionButton);
        Desk.Until(() => Desk.Text(Holder + "ErrorMessage") == "Aborted" && other.ConnectionButton.interactable);
        Assert.Equal("Connect", selectedText.text);

        FakeListServer.Reply = FakeListServer.Reply.Replace("]", ",{\"Name\":\"Old2\",\"AppId\":\"Oldo2\",\"OlderVersion\":true}]");
        // Refetches the list. The app last selected, n1, is listed first and the rest follow in
        // reply order, giving n1, Oldo1, Oldo2.
        apps.GetAppConnectedToTheServer("127.0.0.1", port);
        Desk.Until(() => apps.AppItems.Count == 3);
        Assert.Equal(new[] { "n1", "Oldo1", "Oldo2" }, apps.AppItems.Select(item => item.AppId));
        // After the rebuild only n1 is enabled, because both older-version items are disabled.
        Assert.Equal(new[] { true, false, false }, apps.AppItems.Select(item => item.ConnectionButton.interactable));
        // After an aborted Inspect App the list is unlocked, but the older versions stay disabled.
        Button first = apps.AppItems[0].ConnectionButton;
        var firstText = first.GetComponentInChildren<TMP_Text>();
        Desk.Press(first);
        Desk.Until(() => firstText.text == "Connecting");
        Engine.RunUntil(() => false, 0.5);
        Desk.Press(first);
        Desk.Until(() => firstText.text == "Connect");
        Assert.Equal(new[] { true, false, false }, apps.AppItems.Select(item => item.ConnectionButton.interactable));

        // A JSON object instead of an array makes the fetch report ERROR_RECEIVING_DATA in
        // Loading.
        FakeListServer.Reply = "{\"Name\":\"NotAList\"}";
        apps.GetAppConnectedToTheServer("127.0.0.1", port);
        Desk.Until(() => apps.Loading.text == ConnectedAppsController.ERROR_RECEIVING_DATA);
        Engine.Reset();
        fake.Stop();
    }

    [Fact]
    public void CopiedAlertShowsBesideTheMouseAndHidesAfterTheDisplayTime()
    {
        Desk.Scene(Desk.DeadBackEnd);
        Object.FindObjectOfType<AlertMessageController>().ShowTextCopiedAlert();
        var container = GameObject.Find("AlertContainer").GetComponent<RectTransform>();
        Assert.Equal("Copied!", Desk.Text("AlertContainer/AlertText"));
        // Size and position are set at once by ShowTextCopiedAlert, with no frames run in between.
        Assert.Equal(new Vector2(70, 20), container.sizeDelta);
        Assert.Equal(57.6f, container.localPosition.x, 3);
        Assert.Equal(21.6f, container.localPosition.y, 3);
        // Still shown after 0.8 s, then hidden within one more second, which brackets the display
        // time.
        Engine.RunUntil(() => false, 0.8);
        Assert.True(Desk.Shown("AlertPanel"));
        Desk.Until(() => !Desk.Shown("AlertPanel"), 1);
    }

    [Fact]
    public void BlurTextBlursInputFieldsOnTheCommunityLicenceAndFollowsChanges()
    {
        // A FREEMIUM licence in the prefs gives input fields the Font_Blur font from the first
        // frames.
        Desk.Scene(Desk.DeadBackEnd, ("LicenseCapabilities", "{\"LicenseType\":\"FREEMIUM\"}"));
        var portField = Desk.Find<TMP_InputField>("Port/Port");
        Assert.Equal("Font_Blur", portField.fontAsset.name);
        UiEvents.Instance.OnSubscriptionStatusChanged(LicenseType.PREMIUM);
        // No frames run after the event, so the font swap happens in the event handler itself.
        Assert.Same(TMP_Settings.defaultFontAsset, portField.fontAsset);
    }

    [Fact]
    public void LockedFeatureClickShowsTheProBannerThenTurnsItToTheWarningColour()
    {
        ConnectionController connection = Desk.Scene(Desk.DeadBackEnd);
        var theme = AltTesterDesktopController.Instance.ThemeData;
        // A click on a locked feature shows the pro banner, first in DisableBackgroundColorLight,
        // then within a second in WarningColor.
        Object.FindObjectOfType<LockedFeatureController>().OnPointerClick(new PointerEventData(EventSystem.current));
        Assert.True(connection.ProBanner.activeSelf);
        Assert.Equal(theme.DisableBackgroundColorLight, connection.ProBanner.GetComponent<Image>().color);
        Desk.Until(() => connection.ProBanner.GetComponent<Image>().color == theme.WarningColor, 1);
    }
}
