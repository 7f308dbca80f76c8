/*
 * Lists the apps connected to a server as UI items. GetAppConnectedToTheServer connects a driver
 * on a background thread and requests the list. Socket callbacks and thread results go into
 * altResponseQueue, which Update drains on the main thread before any Unity object is touched.
 * handleAppData rebuilds the items from JSON and puts the last connected app first. Unexpected
 * socket closes and failed connects keep retrying while local mode is off.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using AltTester.AltTesterSDK.Driver.Communication;
using AltWebSocketSharp;
using UnityEngine.Events;
using System;
using Newtonsoft.Json;
using System.IO;
using Nornenor.ZalviBex.Server;
using System.Threading;
using System.Linq;
using AltTester.AltTesterSDK.Driver;
using AltTester.AltTesterSDK.Driver.Logging;


public class ConnectedAppsController : MonoBehaviour
{
    public const string LOADING = "Loading...";
    public const string NO_APPS_FOUND = "No applications found";
    public const string NO_CONNECTION = "No connection to server. Make sure you have the correct connection data set.";
    public const string ERROR_RECEIVING_DATA = "Data received was in wrong format. Make sure you have the correct connection data set.";
    public GameObject AppItemPrefab;
    public Transform AppListContent;
    /// <summary>
    /// The background connect thread; any previous one is aborted before a new one starts.
    /// </summary>
    public Thread CurrentThread;

    /// <summary>
    /// Host and port are stored only after a successful Connect; the close handler reconnects with
    /// them.
    /// </summary>
    private int currentPort;
    private string currentHost;

    public int CurrentPort
    {
        get
        {
            return currentPort;
        }
        set
        {
            currentPort = value;
        }
    }
    public string CurrentHost
    {
        get
        {
            return currentHost;
        }
        set
        {
            currentHost = value;
        }
    }
    private List<AppHolderController> appItems;
    public List<AppHolderController> AppItems
    {
        get
        {
            return appItems;
        }
        set
        {
            appItems = value;
        }
    }
    private GetConnectedAppDriver getConnectedAppDriver;
    public TMP_Text Loading;
    [NonSerialized]
    public UnityAction OnConnectButtonClicked = null;
    private ToggleGroup toggleGroup;

    /// <summary>
    /// Holds work that must run on the main thread; Cycle in Update executes it.
    /// </summary>
    private AltResponseQueue altResponseQueue = new AltResponseQueue();

    public void Awake()
    {
        AppItems = new List<AppHolderController>();
        // Needs a scene object named "Loading" carrying a TMP_Text.
        Loading = GameObject.Find("Loading").GetComponent<TMP_Text>();
        Loading.gameObject.SetActive(true);
        toggleGroup = GetComponent<ToggleGroup>();
        InitConnectedAppDriver();
    }

    public void Update()
    {
        altResponseQueue.Cycle();
    }

    public void InitConnectedAppDriver()
    {
        DriverLogManager.StopLogging();
        getConnectedAppDriver = new GetConnectedAppDriver("/altws/connected-app");
        // Raised on the socket's thread, so parsing is deferred to the queue.
        getConnectedAppDriver.OnMessageData += ((object sender, string data) =>
        {
            altResponseQueue.ScheduleResponse(new SendResponse(() =>
            {
                handleAppData(data);
            })
            );
        });
        getConnectedAppDriver.OnCloseEvent += ((object sender, CloseEventArgs data) =>
        {
            // Only the receive-exception reason, or an empty reason with code 1001, counts as a
            // lost connection; every other close is ignored. Remote mode reconnects to the last
            // host and port, while local mode only shows NO_CONNECTION.
            if (data.Reason.Equals("An exception has occurred while receiving.") || (data.Reason.Equals("") && data.Code == 1001))
            {
                if (!ConnectionController.IsLocalActive)
                {
                    GetAppConnectedToTheServer(this.CurrentHost, this.CurrentPort, true);
                }
                else
                {
                    Setmessage(NO_CONNECTION);
                }
            }
        });
    }

    private void handleAppData(string data)
    {
        JsonTextReader reader = new JsonTextReader(new StringReader(data));
        JsonSerializer serializer = new JsonSerializer();
        try
        {
            string? latestConnectionAppId = AppHolderController.Instance?.AppId;
            // A null result becomes a JsonSerializationException, a JsonException, so it takes the
            // same catch. This happens before DestroyAppData, which leaves the old items in place.
            List<ConnectedAppTags>? appTagsList = serializer.Deserialize<List<ConnectedAppTags>>(reader) ?? throw new JsonSerializationException("No app list was received.");
            DestroyAppData();
            // Example: one older-version app gives a count of 1 and stays enabled; with two older
            // apps, both are disabled.
            int countOlderVersions = appTagsList.Count(appTag => appTag.OlderVersion);
            // The last connected app is created first so it sits at the top, then removed from the
            // list so the loop does not add it twice.
            if (appTagsList.Exists(appTag => appTag.AppId == latestConnectionAppId))
            {
                ConnectedAppTags? appTag = appTagsList.FirstOrDefault(appTag => appTag.AppId == latestConnectionAppId);
                if (appTag != null)
                {
                    createConnectedAppHolder(appTag, countOlderVersions >= 2 && appTag.OlderVersion);
                    appTagsList.Remove(appTag);
                }
            }
            foreach (ConnectedAppTags appTags in appTagsList)
            {
                createConnectedAppHolder(appTags, countOlderVersions >= 2 && appTags.OlderVersion);
            }
            if (AppItems.Count == 0)
            {
                Loading.text = NO_APPS_FOUND;
            }
        }
        catch (JsonException)
        {
            altResponseQueue.ScheduleResponse(new SendResponse(() =>
            {
                Loading.text = ERROR_RECEIVING_DATA;
            }));
            Debug.LogWarning("Data that was set was: " + data);
        }
    }

    public void DestroyAppData()
    {
        // The label is reset only when items existed, so an empty list keeps its current message,
        // such as NO_CONNECTION.
        if (AppItems.Count != 0)
        {
            Loading.text = LOADING;
            Loading.gameObject.SetActive(true);
        }
        foreach (AppHolderController appItem in AppItems)
        {
            // DestroyImmediate removes the old items before handleAppData instantiates new ones in
            // the same call.
            DestroyImmediate(appItem.gameObject);
        }
        AppItems.Clear();
    }

    public void Setmessage(string message)
    {
        altResponseQueue.ScheduleResponse(new SendResponse(() =>
        {
            if (!Loading.text.Equals(message))
            {
                Loading.text = message;
            }
        }));
    }

    public void GetAppConnectedToTheServer(string host, int port, bool changedTextToLoading = true)
    {
        // A live driver just resends the request; only a dead one gets a new thread.
        if (getConnectedAppDriver != null && getConnectedAppDriver.IsAlive)
        {
            getConnectedAppDriver.Send();
            return;
        }
        // The aborted thread's ThreadAbortException is caught below and only logged.
        CurrentThread?.Abort();
        ThreadStart start = delegate
        {
            CloseGetConnectedAppDriver();
            if (changedTextToLoading)
            {
                altResponseQueue.ScheduleResponse(new SendResponse(() =>
                {
                    Loading.text = LOADING;
                }));
            }

            try
            {
                // The secure flag comes from the local-server setting in local mode, otherwise
                // from the desktop-driver setting.
                bool isSecureConnection = false;
                if (ConnectionController.IsLocalActive)
                {
                    isSecureConnection = ConnectionController.IsLocalServerSecure;
                }
                else
                {
                    isSecureConnection = ConnectionController.IsDesktopDriverSecure;
                }
                getConnectedAppDriver.Connect(host, port, 5, "__default__", "unknown", "unknown", "unknown", "unknown", "unknown", isSecureConnection);
                CurrentHost = host;
                CurrentPort = port;
                getConnectedAppDriver.Send();
            }
            catch (ThreadAbortException)
            {
                Debug.Log("Thread Aborted");
            }
            catch (ConnectionException)
            {
                failedToConnectToServerToGetApps(host, port);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                failedToConnectToServerToGetApps(host, port);
            }
        };
        CurrentThread = new Thread(start);
        CurrentThread.Start();
    }

    /// <summary>
    /// Shows NO_CONNECTION and, in remote mode, retries at once without resetting the text to
    /// Loading. The message therefore stays up while attempts repeat until one connects.
    /// </summary>
    private void failedToConnectToServerToGetApps(string host, int port)
    {
        altResponseQueue.ScheduleResponse(new SendResponse(() =>
        {
            if (Loading.text != NO_CONNECTION)
            {
                Loading.text = NO_CONNECTION;
            }
            if (!ConnectionController.IsLocalActive)
            {
                GetAppConnectedToTheServer(host, port, false);
            }
        }));
    }

    public void CloseGetConnectedAppDriver()
    {
        if (getConnectedAppDriver != null && getConnectedAppDriver.IsAlive)
        {
            Debug.Log("Closing previous Driver Connected");
            // Close runs on its own thread so a slow socket shutdown does not block the caller. A
            // new driver takes its place at once, so the next request can't reuse the closing one.
            var closingDriver = getConnectedAppDriver;
            new Thread(() => closingDriver.Close()).Start();
            InitConnectedAppDriver();
        }
        // Queued even when no driver was alive, so the list always clears on the main thread.
        altResponseQueue.ScheduleResponse(new SendResponse(() =>
        {
            DestroyAppData();
        }));
    }

    private void createConnectedAppHolder(ConnectedAppTags appTags, bool disable)
    {
        // The loading label hides as soon as the first item exists.
        Loading.gameObject.SetActive(false);
        GameObject appHolder = Instantiate(this.AppItemPrefab, this.AppListContent);
        AppHolderController appHolderController = appHolder.GetComponent<AppHolderController>();
        appHolderController.Init(appTags, OnConnectButtonClicked, !disable, SubscriptionController.GetCapabilities().LicenseType);
        this.AppItems.Add(appHolderController);
    }

    public void SetAllAppInteractability(bool interactable)
    {
        foreach (AppHolderController appItem in this.AppItems)
        {
            appItem.SetConnectionButtonInteractability(interactable);
        }
        // Only the Instance item's button label switches between Connect and Connecting.
        AppHolderController.Instance.SetTextForConnectionButton(interactable ? "Connect" : "Connecting");
    }

    public void UpdateAppGameEngine(string appId, GameEngine gameEngine)
    {
        // Applied on the next Update, and every item with a matching AppId is updated.
        altResponseQueue.ScheduleResponse(new SendResponse(() =>
        {
            foreach (AppHolderController appItem in AppItems)
            {
                if (string.Equals(appItem.AppId, appId))
                {
                    appItem.GameEngine = gameEngine;
                    appItem.UpdateStatusText();
                }
            }
        }));
    }
}

/// <summary>
/// Shape of each element Newtonsoft deserializes by field name. OlderVersion drives the disable
/// rule, and AppId matches the last connected app.
/// </summary>
public class ConnectedAppTags
{
    public string Name;
    public string Platform;
    public string PlatformVersion;
    public string GameEngine;
    public string DeviceInstanceId;
    public string AppId;
    public bool OlderVersion;
    public bool IsInBackground;
}
