/*
 * Builds in code the object trees the desktop scripts expect, chosen by scene name from the
 * sceneLoaded hook. Make, Text, Button and Input create named children so lookups by name find
 * them; buttons and inputs get a child text. Objects whose scripts take fields are made inactive,
 * given their fields and only then activated, so the fields are set on activation.
 */
using System.Collections;
using AltTesterDesktop;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Builds what the engine's scenes hold: the objects the scripts look up by name or take as
/// fields, with the scripts attached.
/// </summary>
public static class Scenes
{
    public static void Build(Scene scene, LoadSceneMode mode)
    {
        // Any other scene name builds nothing.
        if (scene.name == "NewMainScene")
        {
            BuildMainScene();
        }
        else if (scene.name == "QuitApplicationScene")
        {
            // Built inactive so that QuitText is assigned before the controller becomes active.
            var quitScreen = Make("QuitApplication", null, false).AddComponent<QuitApplicationController>();
            quitScreen.QuitText = Text("QuitText", quitScreen.transform);
            quitScreen.gameObject.SetActive(true);
            // The coroutine runs on the quit screen's own controller, which hosts it.
            quitScreen.StartCoroutine(PrintAndQuit(quitScreen));
        }
    }

    /// <summary>
    /// The screen's own Start fills QuitText on the next frame; then the host prints what it shows.
    /// </summary>
    private static IEnumerator PrintAndQuit(QuitApplicationController quitScreen)
    {
        yield return null;
        Debug.Log(quitScreen.QuitText.text);
        Application.Quit(1);
    }

    public static ConnectionController BuildMainScene()
    {
        Make("AltTesterDesktop").AddComponent<AltTesterDesktopController>();
        Transform canvas = Make("Canvas").transform;

        Transform panel = Make("ConnectionPanel", canvas).transform;
        var connectionPanel = panel.gameObject.AddComponent<CanvasPanelController>();
        Transform container = Make("Container", panel).transform;
        Transform server = Make("ServerInputFieldsHolder", container).transform;
        // TabMessage exists under both ServerInputFieldsHolder and DesktopInputFieldsHolder, so a
        // lookup must go through the right parent.
        Text("ErrorMessage", server);
        Text("TabMessage", server);
        Input("IP", Make("IP", server).transform);
        Input("Port", Make("Port", server).transform);
        Transform status = Make("Status", server).transform;
        TMP_InputField statusValue = Input("StatusValue", status);
        Text("SecureStatus", statusValue.transform);
        // The input's own text gets a TextThemeController, so it takes the theme text colour
        // unless CustomFontColor is set.
        statusValue.textComponent.gameObject.AddComponent<TextThemeController>();
        Button serverOff = Button("ServerOff", status);
        Button serverOn = Button("ServerOn", status);
        Transform secureMode = Make("SecureMode", server).transform;
        Button secureOff = Button("SecureModeOff", secureMode);
        Button secureOn = Button("SecureModeOn", secureMode);
        Transform desktop = Make("DesktopInputFieldsHolder", container).transform;
        Text("TabMessage", desktop);
        Text("Loading", desktop);
        Transform appList = Make("AppList", desktop).transform;
        // Each tab needs the Image that ImageThemeColorController paints; the option field is left
        // at its default, Primary.
        foreach (string tab in new[] { "LocalButton", "RemoteButton" })
        {
            GameObject tabButton = Button(tab, container).gameObject;
            tabButton.AddComponent<Image>();
            tabButton.AddComponent<ImageThemeColorController>();
        }

        Transform banner = Make("Banner", panel).transform;
        banner.gameObject.AddComponent<Image>();
        Text("BannerText", banner);
        Button("StartProButton", banner);
        Transform news = Make("BannerNews", panel).transform;
        Text("NewsText", news);
        Button newsClose = Button("CloseButton", news);
        // These are kept as locals because ConnectionController takes them as fields below.
        GameObject confirmTrial = Make("ConfirmTrialPanel", panel);
        Button continueButton = Button("ContinueButton", confirmTrial.transform);
        GameObject loadingCircle = Make("LoadingCircle", confirmTrial.transform);
        // Two objects are named CloseButton, under BannerNews and ConfirmTrialPanel; the trial one
        // becomes a field, the news one is reached only through its listener.
        Button closeButton = Button("CloseButton", confirmTrial.transform);
        Make("LockedFeature", panel).AddComponent<LockedFeatureController>();
        panel.gameObject.AddComponent<BlurText>();

        // The alert object and its panel are siblings under Canvas; only the alert object starts
        // inactive and is activated once its fields are set.
        var alert = Make("Alert", canvas, false).AddComponent<AlertMessageController>();
        alert.AlertMessagePanel = Make("AlertPanel", canvas).AddComponent<CanvasPanelController>();
        alert.AlertMessageContainer = Make("AlertContainer", alert.AlertMessagePanel.transform);
        alert.AlertMessageText = Text("AlertText", alert.AlertMessageContainer.transform);
        alert.gameObject.SetActive(true);

        var aiExtension = Make("AIExtension", canvas, false).AddComponent<ConfigureAIExtensionController>();
        aiExtension.ConfigureAIExtensionPanel = Make("AIExtensionPopup", canvas).AddComponent<CanvasPanelController>();
        aiExtension.PopupDescription = Text("Description", aiExtension.ConfigureAIExtensionPanel.transform);
        aiExtension.DownloadButton = Button("DownloadButton", aiExtension.ConfigureAIExtensionPanel.transform);
        aiExtension.DontShowAgainToggle = Make("DontShowAgain", aiExtension.ConfigureAIExtensionPanel.transform).AddComponent<Toggle>();
        aiExtension.DownloadButton.onClick.AddListener(aiExtension.DownloadButtonPressed);
        aiExtension.gameObject.SetActive(true);

        // The holder stays inactive, so the AppItem template under it is not active in the scene;
        // ConnectedAppsController gets it as AppItemPrefab.
        GameObject prefabs = Make("Prefabs", null, false);
        var appItem = Make("AppItem", prefabs.transform).AddComponent<AppHolderController>();
        appItem.NameText = Text("Name", appItem.transform);
        appItem.StatusText = Text("Status", appItem.transform);
        appItem.ConnectionButton = Button("ConnectButton", appItem.transform);

        // Both controllers share one inactive object, so every field and the ToggleGroup are in
        // place when it is activated at the end.
        GameObject screen = Make("ConnectionScreen", null, false);
        screen.AddComponent<ToggleGroup>();
        var apps = screen.AddComponent<ConnectedAppsController>();
        apps.AppItemPrefab = appItem.gameObject;
        apps.AppListContent = appList;
        var connection = screen.AddComponent<ConnectionController>();
        connection.ConnectionCanvasPanelController = connectionPanel;
        connection.ContinueButton = continueButton;
        connection.CloseButton = closeButton;
        connection.ConfirmTrialPanel = confirmTrial;
        connection.ContinueButtonLoadingCircle = loadingCircle;
        // The on and off buttons of each pair call the same switch method.
        serverOn.onClick.AddListener(connection.SwitchServerStatus);
        serverOff.onClick.AddListener(connection.SwitchServerStatus);
        secureOn.onClick.AddListener(connection.SwitchSecureModeStatus);
        secureOff.onClick.AddListener(connection.SwitchSecureModeStatus);
        newsClose.onClick.AddListener(connection.OnNewsClosed);
        screen.SetActive(true);
        // Build ignores the returned controller.
        return connection;
    }

    /// <summary>
    /// The active state is set before parenting; a null parent leaves the object at the scene root.
    /// </summary>
    private static GameObject Make(string name, Transform parent = null, bool active = true)
    {
        var gameObject = new GameObject(name);
        gameObject.SetActive(active);
        if (parent != null)
        {
            gameObject.transform.SetParent(parent);
        }
        return gameObject;
    }

    private static TMP_Text Text(string name, Transform parent)
    {
        return Make(name, parent).AddComponent<TextMeshProUGUI>();
    }

    private static Button Button(string name, Transform parent)
    {
        var button = Make(name, parent).AddComponent<Button>();
        Text("Text", button.transform);
        return button;
    }

    private static TMP_InputField Input(string name, Transform parent)
    {
        var input = Make(name, parent).AddComponent<TMP_InputField>();
        // The text sits under a child named Text Area and is set as textComponent, so code reading
        // input.textComponent gets it.
        input.textComponent = Text("Text", Make("Text Area", input.transform).transform);
        return input;
    }
}
