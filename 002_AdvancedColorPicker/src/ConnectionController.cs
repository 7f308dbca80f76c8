/*
 * Runs the connection page. On the local tab it hosts an AltServer on a background thread; on the
 * remote tab it looks up connected apps on a host and port the user types. In both cases the
 * chosen app is connected to on a second worker thread. The worker threads report most results
 * through connectionStatus, the altServerStatusChanged and secureModeStatusChanged flags and
 * shared message strings. Update on the main thread then consumes these, refreshes the page and
 * runs callbacks queued in altResponseQueue. The local server starts only once terms are accepted,
 * the license check is done, a license is added and the local tab is active, and each handler that
 * makes one of these true calls startAltServer. News and subscription banners share one FIFO
 * queue, drained by a single coroutine that types each text out before starting the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Nornenor.ZalviBex.Server;
using AltTesterDesktop.Networking;
using AltTesterDesktop.Operations.Runtime;
using Newtonsoft.Json.Linq;
using TMPro;
using Tracking;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using HttpResponseMessage = System.Net.Http.HttpResponseMessage;
using FormUrlEncodedContent = System.Net.Http.FormUrlEncodedContent;
using KeyValuePair = System.Collections.Generic.KeyValuePair<string, string>;
using AltTester.AltTesterSDK.Driver;
using FormatException = AltTester.AltTesterSDK.Driver.FormatException;

public class ConnectionController : MonoBehaviour
{
    /// <summary>
    /// Set to true only inside the server thread after Server.Start returns, and set back to false
    /// on every stop or failed start. It is also read under altServerStartLock, so a second start
    /// cannot build another server.
    /// </summary>
    public static bool AltServerIsOn = false;

    /// <summary>
    /// Port used for driver connections and remote app lookups. validatePort changes it only when
    /// the port field holds a number from 1 to 65535, so an invalid entry keeps the previous port.
    /// The local server parses the field itself instead of using this value.
    /// </summary>
    private int currentAltServerPort = 13000;

    public TMP_Text MessageText;
    public TMP_Text DesktopMessageText;
    public TMP_Text AltServerErrorMessageText;
    /// <summary>
    /// Written by the server thread and copied into AltServerErrorMessageText by Update whenever
    /// altServerStatusChanged is set.
    /// </summary>
    private string altServerConnectionError = "";
    private string localTabMessage = "Keep this app open and the built-in server on while running your tests";
    private string remoteTabMessage = "Connect AltTester® Desktop to your app using an AltTester® Server running outside of the AltTester® Desktop.";
    public TextMeshProUGUI StartProButtonText;
    public Button StartProButton;
    public Button ContinueButton;
    public TextMeshProUGUI ContinueButtonText;
    public Button CloseButton;
    private TMP_InputField hostInputField;
    private TMP_InputField portInputField;
    private Tracker tracker;
    /// <summary>
    /// Persisted as a "True"/"False" string under "isLocalActive" by ChangeActiveTabColor, and
    /// parsed back in Awake.
    /// </summary>
    public static bool IsLocalActive;
    private ImageThemeColorController localTabThemeController;
    private ImageThemeColorController remoteTabThemeController;
    /// <summary>
    /// These three strings are prepared off the main thread and copied to the message texts in
    /// Update. The remote-tab variant keeps the plain prompt without the license line that a local
    /// server start appends.
    /// </summary>
    private string altServerMessageText;
    private string altDesktopMessageText;
    private string altDesktopMessageTextRemoteTab;
    private Nornenor.ZalviBex.Server.LicenseType licenseType;
    private Nornenor.ZalviBex.Server.GameEngine gameEngine;
    public CanvasPanelController ConnectionCanvasPanelController;
    /// <summary>
    /// Static, so every reader of IsLocalServerSecure sees the server from the most recent start.
    /// It stays assigned after Stop, so callers also check AltServerIsOn.
    /// </summary>
    public static AltServer Server;
    public bool ShowLostConnectionMessage;
    public GameObject ContinueButtonLoadingCircle;
    public GameObject ConfirmTrialPanel;
    public GameObject BannerNews { get; private set; }
    public GameObject ProBanner { get; private set; }
    public TMP_Text ProBannerText { get; private set; }
    public List<GameObject> ProBannerButtons { get; private set; }
    public TMP_Text BannerNewsText { get; private set; }
    public GameObject BannerNewsCloseButton { get; private set; }
    /// <summary>
    /// Together with tacAccepted, licenseAdded and IsLocalActive, these form the gate at the top of
    /// startAltServer. Each is set by its own UiEvents handler.
    /// </summary>
    private bool licenseCheckDone = false;
    private bool tacAccepted = false;
    private bool licenseAdded = false;
    ConnectedAppsController connectedAppsController;
    /// <summary>
    /// High-water marks for connection counts: a usage event is tracked only when a count exceeds
    /// the highest seen so far. Server restarts in this class never reset them.
    /// </summary>
    private int maxNoOfApps = 0;
    private int maxNoOfDrivers = 0;
    /// <summary>
    /// Reset after each Server.Start, so the secure or not_secure status is tracked once per server
    /// start, on the first platform connection.
    /// </summary>
    private bool serverTrackingFlagInvoked = false;
    private string errorMessage;
    /// <summary>
    /// Lets the connecting thread schedule work that runs when Update calls Cycle, which keeps UI
    /// changes such as re-enabling the app buttons on the main thread.
    /// </summary>
    private AltResponseQueue altResponseQueue = new AltResponseQueue();
    private Thread altDriverConnectingThread;
    private Thread altServerThread;
    /// <summary>
    /// Static, so it serializes server starts across all threads and instances. This makes the
    /// AltServerIsOn check and the server creation a single step.
    /// </summary>
    private static readonly object altServerStartLock = new object();
    /// <summary>
    /// Kept so the same delegates can be removed from AltServer's static events, both at the next
    /// server start and in OnDestroy.
    /// </summary>
    private AltServer.EngineVersionConnected engineVersionConnectedHandler;
    private AltServer.TypeOfSDKConnected typeOfSDKConnectedHandler;
    /// <summary>
    /// Change flags set from any thread and cleared in Update once the matching UI has been
    /// refreshed.
    /// </summary>
    private bool connectionStatusChanged;
    private bool altServerStatusChanged;
    private bool secureModeStatusChanged;
    private Status connectionStatusValue;
    /// <summary>
    /// Every assignment, even of the same value, raises connectionStatusChanged, so Update
    /// re-applies the UI for that status on the next frame.
    /// </summary>
    private Status connectionStatus
    {
        get { return connectionStatusValue; }
        set { connectionStatusValue = value; connectionStatusChanged = true; }
    }
    /// <summary>
    /// Maps placeholders "link1", "link2" and so on to the link targets found in the latest news
    /// message. HandleNewMessage clears and refills it on each message.
    /// </summary>
    public static Dictionary<string, string> LinkDictionary = new Dictionary<string, string>();
    public static readonly string ALTTESTER_CART_URL = "https://shop.example/cart/";
    private static readonly string CONTACT_US_LINK = "https://shop.example/contact-us/";
    private Button localTabButton;
    private Button remoteTabButton;
    private GameObject ipInputFields, statusInputFields, serverStatusOn, serverStatusOff, secureModeStatusContainer, secureModeStatusOn, secureModeStatusOff;
    /// <summary>
    /// Secure mode for the remote tab's driver. SwitchSecureModeStatus toggles it,
    /// setLastRemoteConnectionData loads it from "remoteSecureMode", and it is saved only after a
    /// successful remote connection.
    /// </summary>
    private static bool desktopDriverSecureMode = false;
    private TMP_Text bannerText;
    private TMP_InputField statusInputField;
    private TMP_Text statusSecureMode;
    private TextThemeController statusTextThemeController;
    private Button serverOnButton;
    private const string SECURE_MODE_ON_TOOLTIP_MESSAGE = "Secure mode is active - all communication is encrypted via SSL/TLS.";
    private const string SECURE_MODE_OFF_TOOLTIP_MESSAGE = "Secure mode is disabled - communication is not encrypted.";
    private const string PORT_VALIDATION_ERROR = "Port must be a number between 1 and 65535";
    private const string RENEW_TEXT = "Keep using AltTester® Pro";
    private const string START_FREE_TRIAL = "Start AltTester® Pro Free Trial";
    private const string NEWSNUMBERPREF = "NEWSNUMBER";
    /// <summary>
    /// Written to PlayerPrefs under NEWSNUMBER when the news banner is closed.
    /// </summary>
    public int NewNumber { get; private set; }
    /// <summary>
    /// Shared by news and subscription requests. isProcessingQueue is true while
    /// processBannerQueueCoroutine runs, so only one coroutine drains the queue at a time.
    /// </summary>
    private Queue<BannerRequest> bannerQueue = new Queue<BannerRequest>();
    private bool isProcessingQueue = false;
    /// <summary>
    /// StatusCode 0 marks a news request that carries text. Any other code marks a subscription
    /// banner with no text, so new BannerRequest(212) goes to displaySubscriptionBannerCoroutine.
    /// </summary>
    private readonly struct BannerRequest
    {
        public string UpdatedText { get; }
        public int StatusCode { get; }

        public BannerRequest(string updatedText)
        {
            UpdatedText = updatedText;
            StatusCode = 0;
        }

        public BannerRequest(int statusCode)
        {
            StatusCode = statusCode;
            UpdatedText = string.Empty;
        }
    }

    /// <summary>
    /// Values the connecting thread writes into connectionStatus; onChangeStatus maps each one to a
    /// UI state.
    /// </summary>
    private enum Status
    {
        NotActive = 0,
        Connecting = 1,
        Aborted = 2,
        Failed = 3,
        Connected = 4,
        Retry = 5,
    }

    /// <summary>
    /// Reports false while no server exists, so callers can read it before the first start.
    /// </summary>
    public static bool IsLocalServerSecure => (Server != null) && Server.IsSecure;
    public static bool IsDesktopDriverSecure => desktopDriverSecureMode;

    protected async void Awake()
    {
        // The stored value is only ever "True" or "False" from bool.ToString, which bool.Parse
        // accepts case-insensitively. The default "true" opens the local tab on first run.
        IsLocalActive = bool.Parse(PlayerPrefs.GetString("isLocalActive", "true"));
        ConnectionCanvasPanelController.Show();
        UiEvents.Instance.OnConnectionPageDisplayed(true);

        // GameObject.Find only finds active objects, so these lookups must run before the same
        // objects are hidden below. A failed lookup ends in a NullReferenceException on
        // GetComponent.
        AltServerErrorMessageText = GameObject.Find("Container/ServerInputFieldsHolder/ErrorMessage").GetComponent<TMP_Text>();
        AltServerErrorMessageText.text = "";

        MessageText = GameObject.Find("Container/ServerInputFieldsHolder/TabMessage").GetComponent<TMP_Text>();
        DesktopMessageText = GameObject.Find("Container/DesktopInputFieldsHolder/TabMessage").GetComponent<TMP_Text>();

        connectionStatusChanged = false;
        altServerStatusChanged = false;
        secureModeStatusChanged = false;

        portInputField = GameObject.Find("Port/Port").GetComponent<TMP_InputField>();
        hostInputField = GameObject.Find("IP/IP").GetComponent<TMP_InputField>();
        StartProButton = GameObject.Find("StartProButton").GetComponent<Button>();
        StartProButtonText = StartProButton.GetComponentInChildren<TextMeshProUGUI>();
        StartProButton.onClick.AddListener(OnClickTryProButton);

        // ContinueButton and ConfirmTrialPanel come from serialized fields rather than Find. The
        // panel is hidden until OnClickTryProButton shows it.
        ContinueButton.onClick.AddListener(OnClickContinueButton);
        ContinueButtonText = ContinueButton.GetComponentInChildren<TextMeshProUGUI>();
        ConfirmTrialPanel.SetActive(false);

        ipInputFields = GameObject.Find("Container/ServerInputFieldsHolder/IP");
        statusInputFields = GameObject.Find("Container/ServerInputFieldsHolder/Status");
        statusInputField = GameObject.Find("Container/ServerInputFieldsHolder/Status/StatusValue").GetComponent<TMP_InputField>();
        statusSecureMode = GameObject.Find("Container/ServerInputFieldsHolder/Status/StatusValue/SecureStatus").GetComponent<TMP_Text>();
        statusTextThemeController = GameObject.Find("Container/ServerInputFieldsHolder/Status/StatusValue/Text Area/Text").GetComponent<TextThemeController>();
        serverStatusOff = GameObject.Find("Container/ServerInputFieldsHolder/Status/ServerOff");
        serverStatusOn = GameObject.Find("Container/ServerInputFieldsHolder/Status/ServerOn");
        secureModeStatusContainer = GameObject.Find("Container/ServerInputFieldsHolder/SecureMode");
        secureModeStatusOff = GameObject.Find("Container/ServerInputFieldsHolder/SecureMode/SecureModeOff");
        secureModeStatusOn = GameObject.Find("Container/ServerInputFieldsHolder/SecureMode/SecureModeOn");

        serverOnButton = serverStatusOn.GetComponent<Button>();
        // The banner's buttons and text are collected while the banner is still active. Both
        // banners are then hidden until a queued request displays them.
        ProBanner = GameObject.Find("Banner");
        ProBannerButtons = new List<GameObject>(ProBanner.GetComponentsInChildren<Button>().Select(b => b.gameObject));
        ProBannerText = ProBanner.GetComponentInChildren<TMP_Text>();
        BannerNews = GameObject.Find("BannerNews");
        BannerNewsCloseButton = BannerNews.GetComponentInChildren<Button>().gameObject;
        bannerText = ProBanner.GetComponentInChildren<TMP_Text>();
        BannerNewsText = BannerNews.GetComponentInChildren<TMP_Text>();
        BannerNews.SetActive(false);
        ProBanner.SetActive(false);

        // Every subscription made here is removed in OnDestroy, so a destroyed controller receives
        // no more events.
        UiEvents.Instance.ConnectionLost += onDisconnect;

        MessageText.text = "Your app instrumented with AltTester® SDK should be running and connected to AltTester® Server.";
        altDesktopMessageText = "Start your app instrumented with AltTester® SDK and make sure it's connected to AltTester® Server to see it in the list.";
        altDesktopMessageTextRemoteTab = altDesktopMessageText;
        DesktopMessageText.text = altDesktopMessageText;

        UiEvents.Instance.SubscriptionStatusChanged += setLicenseStatus;
        UiEvents.Instance.ServerCertificateChanged += restartAltServer;
        UiEvents.Instance.TermsAndConditionsAccepted += termsAndConditionChangedStatus;
        UiEvents.Instance.LicenseAdded += licenseAddedEvent;

        connectedAppsController = GetComponent<ConnectedAppsController>();
        // The connected-apps list calls back into ConnectionButtonPressed, so its connect button
        // starts or aborts a connection here.
        connectedAppsController.OnConnectButtonClicked = ConnectionButtonPressed;
        isProcessingQueue = false;
        // All setup runs before this await, so Start and Update find their fields assigned even
        // while the SDK version request is still pending.
        await SubscriptionController.GetSupportedSdkVersions();
    }

    /// <summary>
    /// Removes the handlers in the same set Awake and startAltServer added. A running server is
    /// stopped so it does not outlive the page.
    /// </summary>
    protected void OnDestroy()
    {
        UiEvents.Instance.ConnectionLost -= onDisconnect;
        UiEvents.Instance.ServerCertificateChanged -= restartAltServer;
        AltServer.EngineVersionConnectedHandler -= engineVersionConnectedHandler;
        AltServer.TypeOfSDKConnectedHandler -= typeOfSDKConnectedHandler;
        UiEvents.Instance.SubscriptionStatusChanged -= setLicenseStatus;
        UiEvents.Instance.TermsAndConditionsAccepted -= termsAndConditionChangedStatus;
        UiEvents.Instance.LicenseAdded -= licenseAddedEvent;
        if (Server != null)
        {
            Server.Stop();
            AltServerIsOn = false;
        }
        // Pending banner requests are discarded along with the coroutines.
        if (isProcessingQueue)
        {
            StopAllCoroutines();
            bannerQueue.Clear();
        }
    }

    /// <summary>
    /// Runs after Awake, so the input fields and connectedAppsController found there are available.
    /// Opening the stored tab here also starts the local server or the remote lookup.
    /// </summary>
    protected void Start()
    {
        tracker = Tracker.Instance;
        hostInputField.onEndEdit.AddListener(OnHostChanged);
        portInputField.onEndEdit.AddListener(OnPortChanged);

        var localTabButtonObj = GameObject.Find("LocalButton");
        var remoteTabButtonObj = GameObject.Find("RemoteButton");

        localTabThemeController = localTabButtonObj.GetComponent<ImageThemeColorController>();
        remoteTabThemeController = remoteTabButtonObj.GetComponent<ImageThemeColorController>();

        localTabButton = localTabButtonObj.GetComponent<Button>();
        localTabButton.onClick.AddListener(ShowLocalTab);
        remoteTabButton = remoteTabButtonObj.GetComponent<Button>();
        remoteTabButton.onClick.AddListener(ShowRemoteTab);
        if (IsLocalActive)
        {
            ShowLocalTab();
        }
        else
        {
            ShowRemoteTab();
        }
    }

    /// <summary>
    /// Posts the license key, instance id and product id to the news endpoint. Only a status code
    /// of 210 counts as success; any other code logs the response body. licenseAddedEvent calls
    /// this at once and then every 3600 seconds.
    /// </summary>
    public async void GetLatestNews()
    {
        var subscriptionController = new SubscriptionController();

        string licenseKey = subscriptionController.GetLicenseKey()!;
        string productId = subscriptionController.GetProductId()!;
        string licenseInstanceId = subscriptionController.GetLicenseInstanceId()!;

        var content = new FormUrlEncodedContent(new KeyValuePair[] {
                new KeyValuePair("apiKey", licenseKey),
                new KeyValuePair("instance", licenseInstanceId),
                new KeyValuePair("productId", productId)
            });

        var response = await NetworkController.Post(NetworkController.GET_LATEST_NEWS_URL, content, 1, 50000);

        var responseContent = await response.Content.ReadAsStringAsync();
        bool success = ((int)response.StatusCode) == 210;
        if (!success)
        {
            Debug.LogError("Failed to get the latest news. Error message: " + responseContent);
        }
        else
        {
            HandleNewMessage(responseContent);
        }
    }

    /// <summary>
    /// Rewrites every link target in the news message to a short placeholder and records the
    /// mapping in LinkDictionary. For example, "&lt;link=A&gt;Docs&lt;/link&gt; and
    /// &lt;link=B&gt;Shop&lt;/link&gt;" becomes "&lt;link=link1&gt;Docs&lt;/link&gt; and
    /// &lt;link=link2&gt;Shop&lt;/link&gt;" with link1 mapped to A and link2 to B.
    /// </summary>
    public void HandleNewMessage(string message)
    {
        // A message without a "message" key yields null, and Regex.Matches throws on null input.
        string messageContent = JObject.Parse(message)["message"]?.ToString();
        string pattern = @"<link=([^>]+)>";
        MatchCollection matches = Regex.Matches(messageContent, pattern);

        LinkDictionary.Clear();

        int linkCounter = 1;
        string updatedText = messageContent;
        foreach (Match match in matches)
        {
            string hashedText = string.Format("link{0}", linkCounter);
            string originalLink = match.Groups[1].Value;
            LinkDictionary[hashedText] = originalLink;
            // string.Replace swaps every occurrence of the target text in the whole message, not
            // just the one inside this tag.
            updatedText = updatedText.Replace(match.Groups[1].Value, hashedText);
            linkCounter++;
        }
        // A message whose rewritten text equals what the news banner already shows is dropped, so
        // hourly polling does not replay the same news.
        if (string.Equals(BannerNewsText.text, updatedText))
        {
            Debug.Log("No new news available.");
            return;
        }

        bannerQueue.Enqueue(new BannerRequest(updatedText));

        // When a drain is already running, its while loop picks up this request, so no second
        // coroutine is started.
        if (!isProcessingQueue)
        {
            AltTesterDesktopController.Instance.StartCoroutine(processBannerQueueCoroutine());
        }
    }

    /// <summary>
    /// The close button stays hidden until typing finishes, because typeText activates it only at
    /// the end. NewsLoaded and the status event are raised before typing starts.
    /// </summary>
    private IEnumerator displayBannerWithNewsCoroutine(string updatedText)
    {
        BannerNewsCloseButton.SetActive(false);
        BannerNews.SetActive(true);
        AltTesterDesktopController.Instance.NewsLoaded = true;
        UiEvents.Instance.OnNewsStatusUpdated();
        yield return typeText(updatedText, BannerNewsText, new List<GameObject> { BannerNewsCloseButton });
    }

    /// <summary>
    /// Each request is awaited to the end of its typing before the next is dequeued. Requests
    /// enqueued meanwhile are still handled, because the loop re-checks Count.
    /// </summary>
    private IEnumerator processBannerQueueCoroutine()
    {
        isProcessingQueue = true;

        while (bannerQueue.Count > 0)
        {
            BannerRequest request = bannerQueue.Dequeue();

            if (request.StatusCode == 0)
            {
                yield return displayBannerWithNewsCoroutine(request.UpdatedText);
            }
            else
            {
                yield return displaySubscriptionBannerCoroutine(request.StatusCode);
            }
        }

        isProcessingQueue = false;
    }

    /// <summary>
    /// Reveals the visible characters of fullText over totalTime seconds and emits markup tags
    /// whole, so formatting stays valid at every step. The given objects are hidden until the text
    /// is complete. For example, 40 visible characters with totalTime 4 show 10 characters after 1
    /// second and 30 after 3 seconds.
    /// </summary>
    private IEnumerator typeText(string fullText, TMP_Text textField, List<GameObject> gameObjectsToActivate, float totalTime = 4f)
    {
        setActiveStateForGameObjects(gameObjectsToActivate, false);

        // clear any preexisting text
        textField.text = "";

        // strip markup for visible character count
        string strippedText = Regex.Replace(fullText, "<.*?>", string.Empty);
        // Only characters outside tags count toward the typing speed. For example, "<b>Hi</b>"
        // counts 2 characters.
        int totalVisibleChars = strippedText.Length;

        if (totalVisibleChars <= 0)
        {
            // If there's no visible text at all, just show and exit
            textField.text = fullText;
            setActiveStateForGameObjects(gameObjectsToActivate, true);
            yield break;
        }

        float startTime = Time.time;
        int visibleCharsTyped = 0;

        // keep running until we've typed out all visible characters
        while (visibleCharsTyped < totalVisibleChars)
        {
            // how far along (0..1) are we in the allotted typing time?
            float fraction = (Time.time - startTime) / totalTime;
            // how many characters *should* be typed by now?
            int targetCount = Mathf.FloorToInt(totalVisibleChars * fraction);
            // Once the elapsed time passes totalTime the fraction exceeds 1, and the clamp caps
            // the target at the full count so the loop can end.
            targetCount = Mathf.Clamp(targetCount, 0, totalVisibleChars);

            // Because of the floor, several frames in a row can share one target. Those frames
            // just wait.
            if (targetCount <= visibleCharsTyped)
            {
                // no new chars to add; wait a frame
                yield return null;
                continue;
            }

            int charsSoFar = 0;
            string builtText = "";

            // parse the text into tokens: tags vs. normal chars
            string[] tokens = Regex.Split(fullText, "(<.*?>)");

            // The partial text is rebuilt from the start every frame, and closing tags after the
            // cut-off are still appended, so the markup stays balanced.
            foreach (var token in tokens)
            {
                if (string.IsNullOrEmpty(token))
                    continue; // skip empty

                // if this is a markup tag (e.g. <b>, </color>), append fully
                if (token.StartsWith("<") && token.EndsWith(">"))
                {
                    builtText += token;
                }
                else
                {
                    // otherwise it's normal text to reveal incrementally
                    foreach (char c in token)
                    {
                        if (charsSoFar < targetCount)
                        {
                            builtText += c;
                            charsSoFar++;
                        }
                    }
                }
            }

            // assign the new partial text for this frame
            textField.text = builtText;
            // The loop ends once charsSoFar reaches totalVisibleChars.
            visibleCharsTyped = charsSoFar;

            yield return null;
        }

        // The exact original text is assigned at the end, replacing the token-rebuilt copy. Only
        // then are the held-back objects activated.
        textField.text = fullText;
        setActiveStateForGameObjects(gameObjectsToActivate, true);
    }

    private static void setActiveStateForGameObjects(List<GameObject> gameObjectsToActivate, bool activate)
    {
        foreach (GameObject obj in gameObjectsToActivate)
        {
            obj.SetActive(activate);
        }
    }
    /// <summary>
    /// Saves NewNumber and clears NewsLoaded. The status event then lets listeners react to the
    /// closed banner.
    /// </summary>
    public void OnNewsClosed()
    {
        PlayerPrefs.SetInt(NEWSNUMBERPREF, this.NewNumber);
        AltTesterDesktopController.Instance.NewsLoaded = false;
        UiEvents.Instance.OnNewsStatusUpdated();
    }

    protected void Update()
    {
        // Runs the callbacks the connecting thread scheduled, here on the main thread.
        altResponseQueue.Cycle();
        if (connectionStatusChanged)
        {
            // Cleared before the status is read, so a status set by the connecting thread after
            // this read is still picked up on the next frame.
            connectionStatusChanged = false;
            onChangeStatus(connectionStatus);
        }
        // The strings were written by the server thread; they are copied to the texts before
        // setServerStatus redraws the running state.
        if (altServerStatusChanged)
        {
            AltServerErrorMessageText.text = altServerConnectionError;
            MessageText.text = altServerMessageText;
            DesktopMessageText.text = altDesktopMessageText;
            altServerStatusChanged = false;
            setServerStatus();
        }
        if (secureModeStatusChanged)
        {
            setSecureModeStatus();
            secureModeStatusChanged = false;
        }
    }

    /// <summary>
    /// Disabling the active tab's button stops it from reopening its own tab. The remote lookup
    /// driver is closed before switching to the local server's data.
    /// </summary>
    public void ShowLocalTab()
    {
        secureModeStatusContainer.SetActive(false);
        localTabButton.enabled = false;
        remoteTabButton.enabled = true;
        connectedAppsController.CloseGetConnectedAppDriver();
        AltServerErrorMessageText.text = "";
        IsLocalActive = true;
        ChangeActiveTabColor();
        setLastLocalConnectionData();
        hostInputField.interactable = false;
        ipInputFields.SetActive(false);
        statusInputFields.SetActive(true);
        // Without accepted terms the server is only marked off. startAltServer checks its own
        // gates as well.
        if (!TermsAndConditionsController.TermsAndConditionsAccepted)
        {
            AltServerIsOn = false;
        }
        else
        {
            startAltServer();
        }
        // Redraws the status right away. The server thread raises altServerStatusChanged again
        // once the start succeeds or fails.
        setServerStatus();
    }

    /// <summary>
    /// Stops the local server first, then loads the saved remote host, port and secure mode. It
    /// then asks that remote server for its connected apps.
    /// </summary>
    public void ShowRemoteTab()
    {
        secureModeStatusContainer.SetActive(true);
        localTabButton.enabled = true;
        remoteTabButton.enabled = false;
        connectedAppsController.CloseGetConnectedAppDriver();
        stopAltServerThread();
        MessageText.text = remoteTabMessage;
        altServerMessageText = remoteTabMessage;
        DesktopMessageText.text = altDesktopMessageTextRemoteTab;
        AltServerErrorMessageText.text = "";
        IsLocalActive = false;
        setLastRemoteConnectionData();
        hostInputField.interactable = true;
        ipInputFields.SetActive(true);
        statusInputFields.SetActive(false);
        ChangeActiveTabColor();
        connectedAppsController.GetAppConnectedToTheServer(hostInputField.text, currentAltServerPort, true);
        setSecureModeStatus();
    }

    /// <summary>
    /// Restarts the app lookup against the new host. The port stays whatever currentAltServerPort
    /// holds.
    /// </summary>
    public void OnHostChanged(string host)
    {
        connectedAppsController.CloseGetConnectedAppDriver();
        connectedAppsController.GetAppConnectedToTheServer(host, currentAltServerPort, true);
    }

    /// <summary>
    /// validatePort runs first, so the remote lookup uses the new port when it is valid. On the
    /// local tab the server is restarted, and startAltServer parses the field again.
    /// </summary>
    public void OnPortChanged(string port)
    {
        validatePort(port);
        connectedAppsController.CloseGetConnectedAppDriver();
        if (!IsLocalActive)
        {
            connectedAppsController.GetAppConnectedToTheServer(hostInputField.text, currentAltServerPort, true);
            return;
        }
        stopAltServerThread();
        startAltServer();
        altServerStatusChanged = true;
    }

    /// <summary>
    /// Persists the active tab and swaps the Primary and Secondary colors of the two tab images.
    /// The theme controllers must then be told to repaint.
    /// </summary>
    public void ChangeActiveTabColor()
    {
        PlayerPrefs.SetString("isLocalActive", IsLocalActive.ToString(CultureInfo.InvariantCulture));
        localTabThemeController.ImageColorOption = IsLocalActive ? ImageColorOptions.Primary : ImageColorOptions.Secondary;
        remoteTabThemeController.ImageColorOption = IsLocalActive ? ImageColorOptions.Secondary : ImageColorOptions.Primary;

        localTabThemeController.ThemeChanged();
        remoteTabThemeController.ThemeChanged();
    }

    /// <summary>
    /// Works as a toggle: while a connection attempt is running it aborts that thread, otherwise it
    /// connects to the app held in AppHolderController.Instance.
    /// </summary>
    public void ConnectionButtonPressed()
    {
        if (connectionStatus == Status.Connecting)
        {
            if (altDriverConnectingThread != null && altDriverConnectingThread.IsAlive)
            {
                altDriverConnectingThread.Abort();
                connectionStatus = Status.Aborted;
            }
        }
        else
        {
            ShowLostConnectionMessage = false;
            connectionStatus = Status.Connecting;
            connect(AppHolderController.Instance);
        }
    }

    /// <summary>
    /// Parses the port field, not the argument. Values outside 1 to 65535 or non-numbers leave
    /// currentAltServerPort unchanged and show the error text, which a valid port clears.
    /// </summary>
    private void validatePort(string port)
    {
        try
        {
            int outPort = int.Parse(portInputField.text);
            if (outPort < 1 || outPort > 65535)
            {
                // This is the driver's FormatException, because of the alias at the top of the
                // file. The general catch below handles it together with int.Parse failures.
                throw new FormatException(PORT_VALIDATION_ERROR);
            }
            showMessage("");
            if (currentAltServerPort.Equals(port))
            {
                return;
            }
            currentAltServerPort = outPort;
        }
        catch (Exception ex)
        {
            // errorMessage is shared with the Failed connection status, so the last port error can
            // also show after a failed connect.
            errorMessage = ex.Message;
            showMessage(errorMessage);
        }
    }

    /// <summary>
    /// Toggles the local server. The flag makes Update redraw the status even before the server
    /// thread reports back.
    /// </summary>
    public void SwitchServerStatus()
    {
        Debug.Log("SwitchServerStatus");
        if (AltServerIsOn)
        {
            stopAltServerThread();
        }
        else
        {
            startAltServer();
        }
        altServerStatusChanged = true;
    }

    /// <summary>
    /// Flips secure mode for the remote driver and re-runs the app lookup with it. The value
    /// reaches PlayerPrefs only after a successful remote connection.
    /// </summary>
    public void SwitchSecureModeStatus()
    {
        desktopDriverSecureMode = !desktopDriverSecureMode;
        secureModeStatusChanged = true;
        connectedAppsController.CloseGetConnectedAppDriver();
        connectedAppsController.GetAppConnectedToTheServer(hostInputField.text, currentAltServerPort, true);
    }

    /// <summary>
    /// Used when the certificate changes and when the license status changes while the server runs,
    /// so the new certificate or capabilities take effect.
    /// </summary>
    private void restartAltServer()
    {
        Debug.Log("Restarting AltTester® Server");
        stopAltServerThread();
        startAltServer();
    }

    /// <summary>
    /// Does nothing if no server thread was ever started. It stops the server before aborting the
    /// thread, but it does not raise altServerStatusChanged; callers that need a redraw set it.
    /// </summary>
    private void stopAltServerThread()
    {
        if (altServerThread == null)
        {
            return;
        }
        if (Server != null)
        {
            Server.Stop();
            AltServerIsOn = false;
        }
        altServerThread.Abort();
    }

    /// <summary>
    /// Called only from Update, so all UI changes happen on the main thread. Retry has no case, so
    /// that status leaves the page unchanged.
    /// </summary>
    private void onChangeStatus(Status status)
    {
        switch (status)
        {
            case Status.NotActive:
                setCommonSettings(true, ShowLostConnectionMessage ? "Connection with your game was lost. Please check your game." : "", "Inspect App");
                break;

            case Status.Connecting:
                setCommonSettings(false, ShowLostConnectionMessage ? "Connection with your game was lost. Please check your game." : "Connecting...", "Stop connection", false);
                break;

            case Status.Aborted:
                setCommonSettings(true, "Aborted", "Inspect App");
                break;

            case Status.Failed:
                setCommonSettings(true, errorMessage, "Inspect App");
                break;

            // On success the connection data for the active tab is saved. The page is then hidden
            // and the game engine of the selected app is announced.
            case Status.Connected:
                setCommonSettings(false, "", "Inspect App");
                serverOnButton.interactable = true;
                AltTesterDesktopController.Instance.OnConnect();
                if (ConnectionController.IsLocalActive)
                {
                    saveLastLocalConnectionData();
                }
                else
                {
                    saveLastRemoteConnectionData();
                }

                ConnectionCanvasPanelController.Hide();
                UiEvents.Instance.OnConnectionPageDisplayed(false);
                UiEvents.Instance.OnGameEngineReceived(AppHolderController.Instance.GameEngine);
                tracker.AddTracker(TrackerCategory.CONNECTION, new Details("status=connected"));
                break;
        }
    }

    /// <summary>
    /// With dependOfIsLocalActive true, the host field is editable only on the remote tab. With it
    /// false, the host field follows isButtonInteractable; Connecting passes false, which locks the
    /// host while a connection attempt runs. The label written here is the same StartProButtonText
    /// that the subscription banner uses.
    /// </summary>
    private void setCommonSettings(bool isButtonInteractable, string message, string connectButtonText, bool dependOfIsLocalActive = true)
    {
        serverOnButton.interactable = isButtonInteractable;
        hostInputField.interactable = dependOfIsLocalActive ? !IsLocalActive : isButtonInteractable;
        portInputField.interactable = isButtonInteractable;
        localTabButton.interactable = isButtonInteractable;
        remoteTabButton.interactable = isButtonInteractable;
        showMessage(message);
        StartProButtonText.text = connectButtonText;
    }

    /// <summary>
    /// Lost connections (server aborted, game in background, other) show the lost-connection
    /// message on the next NotActive refresh. User disconnects and a destroyed desktop do not. Any
    /// other reason throws before the tracking and page display below.
    /// </summary>
    private void onDisconnect(ConnectionLostReason reason)
    {
        switch (reason)
        {
            case ConnectionLostReason.AltServerAborted:
            case ConnectionLostReason.GameInBackground:
            case ConnectionLostReason.Other:
                connectionStatus = Status.NotActive;
                ShowLostConnectionMessage = true;
                break;
            case ConnectionLostReason.UserDisconnect:
            case ConnectionLostReason.AltTesterDesktopDestroyed:
                connectionStatus = Status.NotActive;
                MessageText.enabled = true;
                break;
            default:
                throw new Exception("Invalid ConnectionLostReason " + reason);
        }
        tracker.AddTracker(TrackerCategory.CONNECTION, new Details("status=disconnected", $"details={reason}"));
        ConnectionCanvasPanelController.Show();
        UiEvents.Instance.OnConnectionPageDisplayed(true);
    }

    /// <summary>
    /// App buttons are locked for the whole attempt and unlocked through altResponseQueue in the
    /// finally block, however the thread ends.
    /// </summary>
    private void connect(AppHolderController appSelected)
    {
        connectedAppsController.SetAllAppInteractability(false);
        ThreadStart altDriverConnectingThreadRef = delegate
        {
            try
            {
                tracker.AddTracker(TrackerCategory.CONNECTION, new Details("server_type=" + (IsLocalActive ? "local" : "remote")));
                tracker.SendTracker();
                // The host is read once, so edits made while connecting do not affect this
                // attempt.
                var altServerHost = hostInputField.text;
                bool retry = false;

                // Success sets retry false and the status Connected, which ends the loop. A
                // ConnectionTimeoutException sets retry and tries again with no limit, until
                // another exception or an abort ends the attempt.
                while (connectionStatus != Status.Connected || retry)
                {
                    try
                    {
                        // Local connections follow the running server's certificate state, remote
                        // ones the user's secure-mode toggle.
                        bool secureMode = false;
                        if (IsLocalActive)
                        {
                            secureMode = IsLocalServerSecure;
                        }
                        else
                        {
                            secureMode = IsDesktopDriverSecure;
                        }
                        AltTesterDesktopController.Instance.AltDriverController.Connect(altServerHost, currentAltServerPort, appSelected.Name, appSelected.AppId, secureMode);
                        retry = false;
                        connectionStatus = Status.Connected;
                        connectedAppsController.GetAppConnectedToTheServer(altServerHost, currentAltServerPort, true);
                    }
                    catch (ConnectionTimeoutException)
                    {
                        retry = true;
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // Raised when ConnectionButtonPressed aborts the thread while it is connecting.
                errorMessage = "Connection aborted.";
                connectionStatus = Status.Aborted;
            }
            catch (Exception e) when (e is SocketException || e is ConnectionException)
            {
                // The server's reason "No app connected that has the given tags." is turned into a
                // friendlier prompt to pick another app.
                errorMessage = e.Message.TrimEnd('.').Equals("No app connected that has the given tags") ? "App is no longer available, please connect to another app" : e.Message;
                connectionStatus = Status.Failed;
            }
            catch (System.FormatException)
            {
                errorMessage = "The connection timed out. Make sure the AltServer Port matches the instrumented game's port.";
                connectionStatus = Status.Failed;
            }
            catch (Exception e)
            {
                tracker.AddTracker(TrackerCategory.CONNECTION, new Details("status=failed", "details=" + e.Message));

                errorMessage = e.Message.Contains("Exception of type 'AltTester.AltTesterSDK.Driver.CommandResponseTimeoutException' was thrown.") ? "Could not communicate with the app, check if the app is running" : e.Message;
                Debug.LogException(e);
                connectionStatus = Status.Failed;
            }
            finally
            {
                // Only failed or aborted attempts stop the driver. The logged and tracked message
                // passes through hashErrorMessage so it carries no app name.
                if (connectionStatus == Status.Failed || connectionStatus == Status.Aborted)
                {
                    AltTesterDesktopController.Instance.AltDriverController.Stop(ConnectionLostReason.Other);
                    string hashedMessage = hashErrorMessage(errorMessage);
                    Debug.LogError(hashedMessage);
                    tracker.AddTracker(TrackerCategory.CONNECTION, new Details("status=failed", "details=" + hashedMessage));
                }
                // Scheduled rather than called directly, so the buttons are re-enabled on the main
                // thread in Update.
                altResponseQueue.ScheduleResponse(new SendResponse(delegate
                {
                    connectedAppsController.SetAllAppInteractability(true);
                }));
            }
        };
        altDriverConnectingThread = new Thread(altDriverConnectingThreadRef);
        altDriverConnectingThread.Start();
    }

    /// <summary>
    /// Messages containing "app connected." have the text between the first and last single quote,
    /// quotes included, replaced by its hash code. For example, "No 'MyGame' app connected."
    /// becomes "No '&lt;hash of 'MyGame'&gt;' app connected.". Other messages pass through
    /// unchanged.
    /// </summary>
    private string hashErrorMessage(string errorMessage)
    {
        if (!errorMessage.Contains("app connected."))
        {
            return errorMessage;
        }
        int indexOfFirstQuote = errorMessage.IndexOf("'");
        int indexOfLastQuote = errorMessage.LastIndexOf("'");
        return string.Format("No '{0}' app connected.", errorMessage.Substring(indexOfFirstQuote, indexOfLastQuote - indexOfFirstQuote + 1).GetHashCode());
    }

    /// <summary>
    /// Stores the flag that gates startAltServer, then starts or stops the server to match.
    /// </summary>
    private void termsAndConditionChangedStatus(bool tacAccepted)
    {
        this.tacAccepted = tacAccepted;
        if (tacAccepted)
        {
            startAltServer();
        }
        else
        {
            stopAltServerThread();
        }
    }
    /// <summary>
    /// Adding a license starts news polling, at once and then hourly, and tries to start the
    /// server. Removing one cancels polling, stops the server and resets the banners as for
    /// FREEMIUM.
    /// </summary>
    private void licenseAddedEvent(bool added)
    {
        licenseAdded = added;
        altServerStatusChanged = true;
        if (licenseAdded)
        {
            InvokeRepeating(nameof(GetLatestNews), 0f, 3600f);
            startAltServer();
        }
        else
        {
            CancelInvoke(nameof(GetLatestNews));
            stopAltServerThread();
            handleConnectionButtons(Nornenor.ZalviBex.Server.LicenseType.FREEMIUM);
        }
    }
    /// <summary>
    /// All four gates must hold. Since each handler that sets one of them calls this method again,
    /// the server starts as soon as the last gate opens.
    /// </summary>
    private void startAltServer()
    {
        if (!tacAccepted || !IsLocalActive || !licenseCheckDone || !licenseAdded)
        {
            return;
        }
        ThreadStart altServerThreadRef = delegate
        {
            try
            {
                // The port is parsed from the field here, not taken from currentAltServerPort. A
                // bad entry therefore ends in the catch blocks below.
                int outPort = int.Parse(portInputField.text);
                if (outPort < 1 || outPort > 65535)
                {
                    throw new FormatException(PORT_VALIDATION_ERROR);
                }
                string certificatePath = AltTesterDesktopController.Instance.SettingsData.ServerCertificatePath;
                string certificatePassword = AltTesterDesktopController.Instance.SettingsData.ServerCertificatePassword;
                // A valid certificate is the only thing that turns secure mode on. Without a
                // certificate path the server runs unencrypted; a set one that fails the check
                // stops the start with its reason.
                bool secureMode = CertificateValidator.IsCertificateValid(certificatePath, certificatePassword, out string invalidCertificateErrorMessage);
                // If a server is already running, the worker does nothing, and a second start
                // waits here for the first, so calling this twice does not create a second server.
                lock (altServerStartLock)
                if (!AltServerIsOn)
                {
                    if (!secureMode && !string.IsNullOrEmpty(certificatePath))
                    {
                        throw new FormatException(invalidCertificateErrorMessage);
                    }
                    // The license type, engine, app and driver limits and capability tags of the
                    // new server all come from the current subscription capabilities.
                    LicenseCapabilities licenseCapabilities = SubscriptionController.GetCapabilities();
                    if (secureMode)
                    {
                        Server = new AltServer("0.0.0.0", outPort, Debug.Log, licenseCapabilities.LicenseType, licenseCapabilities.GameEngine,
                                               licenseCapabilities.NoOfAppConnection, licenseCapabilities.NoOfDriverConnection, licenseCapabilities.CapabilityTags, licenseCapabilities.NoOfMCPDriverConnection,
                                               secureMode, certificatePath, certificatePassword);
                    }
                    else
                    {
                        Server = new AltServer("0.0.0.0", outPort, Debug.Log, licenseCapabilities.LicenseType, licenseCapabilities.GameEngine,
                                               licenseCapabilities.NoOfAppConnection, licenseCapabilities.NoOfDriverConnection, licenseCapabilities.CapabilityTags, licenseCapabilities.NoOfMCPDriverConnection,
                                               false, null, null);
                    }
                    Debug.Log("Server started and licenseActivation is: " + licenseType.GetLicenseName());
                    // These handlers attach to the new instance, so a restart does not stack them.
                    // They only compare counts against the high-water marks.
                    Server.DriverConnectedHandler += delegate (int count)
                    {
                        if (maxNoOfDrivers < count)
                        {
                            maxNoOfDrivers = count;
                            tracker.AddTracker(TrackerCategory.NUMBER_OF_CONNECTIONS, new Details($"usage={count}", "action=driver_connected", $"details={licenseType.GetLicenseName()}"));
                        }
                    };

                    Server.AppConnectedHandler += delegate (int count)
                    {
                        if (maxNoOfApps < count)
                        {
                            maxNoOfApps = count;
                            tracker.AddTracker(TrackerCategory.NUMBER_OF_CONNECTIONS, new Details($"usage={count}", "action=app_connected", $"details={licenseType.GetLicenseName()}"));
                        }
                    };

                    Server.ConnectionLimitExceededHandler += delegate
                    {
                        tracker.AddTracker(TrackerCategory.NUMBER_OF_CONNECTIONS, new Details("action=number_of_apps_exceeded"));
                    };

                    Server.DriverConnectionLimitExceededHandler += delegate
                    {
                        tracker.AddTracker(TrackerCategory.NUMBER_OF_CONNECTIONS, new Details("action=number_of_drivers_exceeded"));
                    };

                    Server.CommandTrackingHandler += delegate (Dictionary<string, int> commands)
                    {
                        foreach (KeyValuePair<string, int> keyValuePair in commands)
                        {
                            tracker.AddTracker(TrackerCategory.COMMANDS, new Details("command=" + keyValuePair.Key, $"usage={keyValuePair.Value}"));
                        }
                    };

                    Server.OnPlatformConnected += delegate (string appId, string platform, string gameEngine)
                    {
                        // Compares case-insensitively, so "unity" maps to UNITY and "Unreal" to
                        // UNREAL; any other string becomes UNKNOWN.
                        GameEngine gameEngineEnum = gameEngine.Equals("UNREAL", StringComparison.OrdinalIgnoreCase) ? GameEngine.UNREAL : gameEngine.Equals("UNITY", StringComparison.OrdinalIgnoreCase) ? GameEngine.UNITY : GameEngine.UNKNOWN;
                        connectedAppsController.UpdateAppGameEngine(appId, gameEngineEnum);
                        tracker.AddTracker(TrackerCategory.CONNECTION, new Details("platform=" + platform, "gameEngine=" + gameEngine));
                        if (!serverTrackingFlagInvoked)
                        {
                            Debug.LogWarning("Server tracking flag invoked for the first time.");
                            serverTrackingFlagInvoked = true;
                            // secureMode is the value computed for this start, captured by the
                            // delegate.
                            tracker.AddTracker(TrackerCategory.CONNECTION, new Details("status=" + (secureMode ? "secure" : "not_secure")));
                        }
                    };

                    // These handlers attach to static events, so each server start first removes
                    // the ones the last start added.
                    AltServer.EngineVersionConnectedHandler -= engineVersionConnectedHandler;
                    AltServer.TypeOfSDKConnectedHandler -= typeOfSDKConnectedHandler;
                    AltServer.EngineVersionConnectedHandler += engineVersionConnectedHandler = delegate (string engineVersion)
                    {
                        engineVersion = engineVersion.Replace("\"", "");
                        tracker.AddTracker(TrackerCategory.ENGINE_VERSIONS, new Details("status=" + engineVersion));
                    };

                    AltServer.TypeOfSDKConnectedHandler += typeOfSDKConnectedHandler = delegate (string engineType)
                    {
                        tracker.AddTracker(TrackerCategory.SDK_TYPES, new Details("status=" + engineType));
                    };

                    // If Start throws, the general catch stops the server and reports the port as
                    // possibly taken. AltServerIsOn then stays false.
                    Server.Start();
                    serverTrackingFlagInvoked = false;
                    AltServerIsOn = true;
                    altServerConnectionError = "";
                    altServerMessageText = localTabMessage + " on 127.0.0.1:" + outPort;
                    altServerStatusChanged = true;
                    var licenseName = licenseType.GetLicenseName();
                    // The desktop message adds the app limit from the capabilities. It also adds a
                    // TMP link that shows up as an underlined, bold contact line.
                    altDesktopMessageText = "Start your app instrumented with AltTester® SDK and make sure it's connected to AltTester® Server to see it in the list." +
                                            "\n\nYour " + licenseName + " subscription allows you to connect max. " + SubscriptionController.GetCapabilities().NoOfAppConnection + " apps / games at the same time." +
                                            "\n<u><b><link=\"" + CONTACT_US_LINK + "\">Contact us for more connections</link></b></u>";
                    // Loads the app list from the server just started, through the loopback
                    // address.
                    connectedAppsController.GetAppConnectedToTheServer("127.0.0.1", outPort, true);
                }
            }
            catch (ThreadAbortException)
            {
                Debug.Log("AltTester® Server starting aborted.");
                commonExceptionSettings("AltTester® Server starting aborted.");
            }
            catch (FormatException ex)
            {
                commonExceptionSettings("AltTester® Server couldn't be started. " + ex.Message);
            }
            catch (Exception e) when (e is OverflowException || e is System.FormatException)
            {
                commonExceptionSettings(PORT_VALIDATION_ERROR);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                // This cleanup runs only if a Server instance exists, and the shown reason assumes
                // another process holds the port.
                if (Server != null)
                {
                    Server.Stop();
                    connectedAppsController.CloseGetConnectedAppDriver();
                    AltServerIsOn = false;
                    altServerMessageText = localTabMessage;
                    altServerConnectionError = "AltTester® Server couldn't be started. Please check if another process is listening on port " + portInputField.text;
                    altServerStatusChanged = true;
                    connectedAppsController.Setmessage("No connection to server. Make sure you have the correct connection data set.");
                }
            }
        };
        altServerThread = new Thread(altServerThreadRef);
        altServerThread.Start();
        // Raised right away, so Update redraws the status while the thread runs. The thread raises
        // it again with its outcome.
        altServerStatusChanged = true;
    }

    /// <summary>
    /// Shared by the failed-start paths: it keeps the reason, resets the tab message and marks the
    /// server off for the next Update.
    /// </summary>
    private void commonExceptionSettings(string errorMessage)
    {
        altServerConnectionError = errorMessage;
        altServerMessageText = localTabMessage;
        altServerStatusChanged = true;
        AltServerIsOn = false;
    }

    private void showMessage(string message)
    {
        AltServerErrorMessageText.text = message;
    }

    /// <summary>
    /// The local tab always uses the loopback host and the last successfully used local port,
    /// defaulting to "13000". validatePort then copies that port into currentAltServerPort.
    /// </summary>
    private void setLastLocalConnectionData()
    {
        hostInputField.text = "127.0.0.1";
        portInputField.text = PlayerPrefs.GetString("localPort", "13000");
        validatePort(portInputField.text);
    }

    /// <summary>
    /// The remote host defaults to "localhost" and the port to "13000". Secure mode is stored as 1
    /// or 0.
    /// </summary>
    private void setLastRemoteConnectionData()
    {
        hostInputField.text = PlayerPrefs.GetString("remoteHost", "localhost");
        portInputField.text = PlayerPrefs.GetString("remotePort","13000");
        desktopDriverSecureMode = PlayerPrefs.GetInt("remoteSecureMode", 0) == 1;
        validatePort(portInputField.text);
    }

    /// <summary>
    /// Called only after a successful remote connection, so a failed attempt does not overwrite the
    /// saved data.
    /// </summary>
    private void saveLastRemoteConnectionData()
    {
        PlayerPrefs.SetString("remoteHost", hostInputField.text);
        PlayerPrefs.SetString("remotePort", currentAltServerPort.ToString());
        PlayerPrefs.SetInt("remoteSecureMode", IsDesktopDriverSecure ? 1 : 0);
    }

    /// <summary>
    /// Saves the field's text as typed; the remote path saves the validated port number.
    /// </summary>
    private void saveLastLocalConnectionData()
    {
        PlayerPrefs.SetString("localPort", portInputField.text);
    }

    /// <summary>
    /// Marks the license check as done, which opens one of startAltServer's gates. A running server
    /// is restarted so it picks up the new license capabilities.
    /// </summary>
    private void setLicenseStatus(LicenseType licenseType)
    {
        licenseCheckDone = true;
        this.licenseType = licenseType;
        handleConnectionButtons(licenseType);
        if (AltServerIsOn)
        {
            restartAltServer();
        }
        else
        {
            startAltServer();
        }
    }

    /// <summary>
    /// Shows exactly one of the two secure-mode indicators for the remote driver.
    /// </summary>
    private void setSecureModeStatus()
    {
        secureModeStatusOff.SetActive(!IsDesktopDriverSecure);
        secureModeStatusOn.SetActive(IsDesktopDriverSecure);
    }

    /// <summary>
    /// Shows exactly one of the on and off objects. While running, it adds a lock or warning glyph
    /// whose link carries the matching tooltip text after "alert:". The status text and color
    /// switch between "running" and "not running".
    /// </summary>
    private void setServerStatus()
    {
        serverStatusOff.SetActive(!AltServerIsOn);
        serverStatusOn.SetActive(AltServerIsOn);

        if (AltServerIsOn)
        {
            bool isSecureMode = (Server != null) && Server.IsSecure;
            statusSecureMode.text = isSecureMode
                ? $"<link=alert:{SECURE_MODE_ON_TOOLTIP_MESSAGE}><font=\"Font Awesome 5 Free-Solid-900 SDF\">\uF023</font></link>"
                : $"<link=alert:{SECURE_MODE_OFF_TOOLTIP_MESSAGE}><font=\"Font Awesome 5 Free-Solid-900 SDF\">\uF071</font></link>";
        }
        else
        {
            statusSecureMode.text = string.Empty;
        }

        statusInputField.text = AltServerIsOn ? "running" : "not running";
        statusInputField.textComponent.color = AltServerIsOn ? AltTesterDesktopController.Instance.ThemeData.ButtonColor : AltTesterDesktopController.Instance.ThemeData.TextColor;
        statusTextThemeController.CustomFontColor = AltServerIsOn;
        statusTextThemeController.ThemeChanged();
    }

    /// <summary>
    /// FREEMIUM stops banner processing and hides both banners. PREMIUM with a license key asks the
    /// server about a trial and queues the resulting banner; every other case hides the pro banner.
    /// </summary>
    private async void handleConnectionButtons(Nornenor.ZalviBex.Server.LicenseType licenseType)
    {
        switch (licenseType)
        {
            case Nornenor.ZalviBex.Server.LicenseType.FREEMIUM:
                if (isProcessingQueue)
                {
                    StopAllCoroutines();
                    bannerQueue.Clear();
                    isProcessingQueue = false ;
                }
                if (BannerNews.activeSelf)
                {
                    BannerNews.SetActive(false);
                    BannerNewsText.text = "";
                }
                ProBanner.SetActive(false);
                break;
            case Nornenor.ZalviBex.Server.LicenseType.PREMIUM:
                var controller = new SubscriptionController();
                // Without a license key no trial check is made and the pro banner stays hidden.
                if (controller.GetLicenseKey() == "")
                {
                    ProBanner.SetActive(false);
                    break;
                }
                else
                {
                    int statusCode = await controller.WasThereTrial();
                    changeFreeTrialBanner(statusCode);
                }
                break;
            default:
                ProBanner.SetActive(false);
                break;
        }
    }

    private void changeFreeTrialBanner(int statusCode)
    {
        // The capabilities are checked again because this may run after an await, when the license
        // could already be FREEMIUM.
        if (SubscriptionController.GetCapabilities().LicenseType == LicenseType.FREEMIUM)
        {
            return;
        }
        loadCircle(false);
        bannerQueue.Enqueue(new BannerRequest(statusCode));
        if (!isProcessingQueue)
        {
            AltTesterDesktopController.Instance.StartCoroutine(processBannerQueueCoroutine());
        }
    }
    /// <summary>
    /// Status 210 sets the free-trial label and 212 the renew label. Any other code hides the
    /// banner, but its existing text is still retyped, with its buttons held back for 1 second.
    /// </summary>
    private IEnumerator displaySubscriptionBannerCoroutine(int statusCode)
    {
        ProBanner.SetActive(true);
        switch (statusCode)
        {
            case 210:
                StartProButtonText.text = START_FREE_TRIAL;
                break;
            case 212:
                StartProButtonText.text = RENEW_TEXT;
                break;
            default:
                ProBanner.SetActive(false);
                break;
        }
        yield return typeText(ProBannerText.text, ProBannerText, ProBannerButtons, 1f);
    }
    /// <summary>
    /// The action depends only on the button's current label, which this banner and
    /// setCommonSettings both write. The free-trial label is tracked and opens the confirm panel,
    /// the renew label opens the cart page, and any other label opens the confirm panel.
    /// </summary>
    public void OnClickTryProButton()
    {
        if (StartProButtonText.text.Equals(START_FREE_TRIAL))
        {
            tracker.AddTracker(TrackerCategory.FREE_TRIAL, new Details("status=started"));
        }
        if (StartProButtonText.text.Equals(RENEW_TEXT))
        {
            Application.OpenURL(ALTTESTER_CART_URL);
        }
        else
        {
            changeVisibilityConfirmPanel(true);
        }
    }

    /// <summary>
    /// Hiding also moves the panel to 5000,5000, well away from the view, while showing puts it
    /// back at the origin.
    /// </summary>
    private void changeVisibilityConfirmPanel(bool isVisible)
    {
        ConfirmTrialPanel.transform.position = isVisible ? new Vector3(0, 0) : new Vector3(5000, 5000);
        ConfirmTrialPanel.SetActive(isVisible);
    }

    /// <summary>
    /// A 210 response activates the new license, closes the panel and returns early. A 212 response
    /// falls through to the cleanup with no error. Any other code, or an exception, re-evaluates
    /// the banners and reports the problem before the cleanup hides the panel and the pro banner.
    /// </summary>
    public async void OnClickContinueButton()
    {
        loadCircle(true);
        try
        {
            SubscriptionController controller = new SubscriptionController();
            HttpResponseMessage response = await controller.StartFreeTrial();
            if (((int)response.StatusCode) == 210)
            {
                var licenseType = SubscriptionController.GetCapabilities().LicenseType;
                UiEvents.Instance.OnLicenseActivated(licenseType);
                loadCircle(false);
                changeVisibilityConfirmPanel(false);
                tracker.AddTracker(TrackerCategory.FREE_TRIAL, new Details("status=confirmed"));
                return;
            }
            if (((int)response.StatusCode) != 212)
            {
                handleConnectionButtons(SubscriptionController.GetCapabilities().LicenseType);
                AltServerErrorMessageText.text = "Problem with the server, please try again later. If the problems still persist please contact us.";
            }
        }
        catch (Exception exception)
        {
            handleConnectionButtons(SubscriptionController.GetCapabilities().LicenseType);
            LogsUtils.Log(LogType.Error, exception.Message, "");
        }
        loadCircle(false);
        changeVisibilityConfirmPanel(false);
        ProBanner.SetActive(false);
    }

    /// <summary>
    /// While loading, the spinner replaces the button text, and both the continue and close buttons
    /// are locked so the request cannot be repeated or abandoned.
    /// </summary>
    private void loadCircle(bool enabled)
    {
        ContinueButtonLoadingCircle.SetActive(enabled);
        ContinueButtonText.enabled = !enabled;
        ContinueButton.interactable = !enabled;
        CloseButton.interactable = !enabled;
    }
}
