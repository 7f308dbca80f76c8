using System;
using AltWebSocketSharp;
using UnityEngine;

/// <summary>
/// The desktop's top-level controller: theme, settings and the desktop's own driver. At start it
/// checks the terms and activates a stored licence key, whose answers raise the events the
/// connection screen waits for.
/// </summary>
public class AltTesterDesktopController : MonoBehaviour
{
    private const string TRACKING_INSTANCE_ID_PREF = "TrackingInstanceId";

    public static AltTesterDesktopController Instance { get; private set; }

    public ThemeData ThemeData = new ThemeData();
    public SettingsData SettingsData = new SettingsData();
    public AltDriverController AltDriverController = new AltDriverController();
    public bool NewsLoaded;

    protected void Awake()
    {
        Instance = this;
    }

    protected async void Start()
    {
        await TermsAndConditionsController.CheckTAC(true);
        var subscriptionController = new SubscriptionController();
        string licenseKey = subscriptionController.GetLicenseKey();
        if (!licenseKey.IsNullOrEmpty())
        {
            var answer = await subscriptionController.ActivateLicense(licenseKey, "");
            LogsUtils.Log(answer.Item1 ? LogType.Log : LogType.Error, answer.Item2);
        }
    }

    protected void OnDestroy()
    {
        AltDriverController.Stop(AltTesterDesktop.Operations.Runtime.ConnectionLostReason.AltTesterDesktopDestroyed);
    }

    public void OnConnect()
    {
        LogsUtils.Log(message: "Connected to " + AppHolderController.Instance.Name + ".");
    }

    /// <summary>
    /// Made once and kept in PlayerPrefs, so every run reports under the same id.
    /// </summary>
    public static string GetTrackingInstanceId()
    {
        string instanceId = PlayerPrefs.GetString(TRACKING_INSTANCE_ID_PREF);
        if (string.IsNullOrEmpty(instanceId))
        {
            instanceId = Guid.NewGuid().ToString();
            PlayerPrefs.SetString(TRACKING_INSTANCE_ID_PREF, instanceId);
        }
        return instanceId;
    }
}

/// <summary>
/// The colours of the current theme.
/// </summary>
public class ThemeData
{
    public Color PrimaryColor = new Color(0.18f, 0.45f, 0.85f);
    public Color SecondaryColor = new Color(0.25f, 0.25f, 0.28f);
    public Color ButtonColor = new Color(0.18f, 0.45f, 0.85f);
    public Color TextColor = new Color(0.9f, 0.9f, 0.9f);
    public Color DisableBackgroundColorLight = new Color(1f, 0.93f, 0.7f);
    public Color WarningColor = new Color(1f, 0.76f, 0.03f);
}

/// <summary>
/// Settings kept in PlayerPrefs; a change raises the event of what depends on it.
/// </summary>
public class SettingsData
{
    public string ServerCertificatePath
    {
        get => PlayerPrefs.GetString("ServerCertificatePath");
        set => change("ServerCertificatePath", value, UiEvents.Instance.OnServerCertificateChanged);
    }

    public string ServerCertificatePassword
    {
        get => PlayerPrefs.GetString("ServerCertificatePassword");
        set => change("ServerCertificatePassword", value, UiEvents.Instance.OnServerCertificateChanged);
    }

    /// <summary>
    /// The folder of the desktop's own files, the AI extension among them.
    /// </summary>
    public string AltTesterFilesPath
    {
        get => PlayerPrefs.GetString("AltTesterFilesPath", System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".alttester"));
        set => change("AltTesterFilesPath", value, UiEvents.Instance.OnAltTesterFilesPathChanged);
    }

    private static void change(string key, string value, Action raiseChanged)
    {
        if (PlayerPrefs.GetString(key) != value)
        {
            PlayerPrefs.SetString(key, value);
            raiseChanged();
        }
    }
}
