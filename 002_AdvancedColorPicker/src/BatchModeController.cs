/*
 * Decides at launch between a GUI run and a headless server run. A headless run must pass a chain
 * of checks before it starts a server on a background thread. Start reads the command-line flags
 * into fields, sends startup tracking, looks for another running instance and asks a remote
 * endpoint whether this version is supported. A GUI run only chooses a scene. A batch run then
 * picks a license, checks terms acceptance and the port, activates the license, refuses freemium
 * capabilities and starts the server. Most failed checks log a reason and quit with code 1. Timers
 * then recheck the subscription, flush tracking and recheck the terms, and a validated license is
 * deactivated on quit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Nornenor.ZalviBex.Server;
using AltTesterDesktop;
using AltTesterDesktop.Networking;
using AltWebSocketSharp;
using OPS.LicenceMe.Helper;
using Tracking;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;
using LogType = UnityEngine.LogType;

public class BatchModeController : MonoBehaviour
{
    /// <summary>
    /// Filled in by getCommandLineArguments; each stays empty when its flag is absent or is the
    /// last argument.
    /// </summary>
    string localPort = "", license = "", certificatePath = "", certificatePassword = "";
    private bool removeActivation;
    private bool batchmode;
    /// <summary>
    /// Set only by -license with a following value; keys found later in storage do not change it.
    /// </summary>
    private bool isLicensePresent;
    private bool tacAccepted;
    private bool getVersion;
    public AltServer Server;
    /// <summary>
    /// Highest app count seen so far; a tracking event is sent only when a new count is higher.
    /// </summary>
    private int maxNoOfApps;
    private int maxNoOfDrivers;
    private Tracker tracker;
    /// <summary>
    /// Becomes true only after every batch-mode license check has passed; OnApplicationQuit
    /// deactivates the license only then.
    /// </summary>
    private bool isValidationSuccessful;

    /// <summary>
    /// Because Start is async void, it hands control back to the engine at the first await, and the
    /// remaining steps run as each awaited call completes.
    /// </summary>
    protected async void Start()
    {
        bool isTrial = false;
        // Subscribed before any other check, in both modes, so that a later terms change can end
        // the run; OnDestroy removes the handler.
        UiEvents.Instance.TermsAndConditionsAccepted += termsAndConditionChangedStatus;
        // This must come first, because every later branch reads batchmode, license, localPort and
        // the other flag fields.
        getCommandLineArguments();
        var isDesktopOpen = checkForDesktopOpenInstance(Process.GetCurrentProcess(), Process.GetProcesses());
        var batchModeString = batchmode ? "batchmode" : "GUI";
        this.tracker = Tracker.Instance;
        this.tracker.Config(AltTesterDesktopController.GetTrackingInstanceId());
        this.tracker.AddTracker(TrackerCategory.DESKTOP,
            new Details(new[]
            {
                "details=" + batchModeString
            }));
        this.tracker.AddTracker(TrackerCategory.VERSION,
            new Details(new[]
            {
                "details=" + Application.version
            }));
        this.tracker.SendTracker();

        // The version check runs before the modes split, so both paths can act on it. Item1 true
        // means stop, and Item2 holds the reason.
        var isUnsupportedVersion = await isDesktopVersionUnsupported();
        if (!batchmode)
        {
            try
            {
                if (isDesktopOpen)
                {
                    QuitApplicationController.QUIT_APPLICATION_TEXT =
                        QuitApplicationController.MULTIPLE_DESKTOP_OPEN_DETECTED;
                    SceneManager.LoadScene("QuitApplicationScene");
                    return;
                }

                if (isUnsupportedVersion.Item1)
                {
                    // Only the exact offline text returned by isDesktopVersionUnsupported selects
                    // the no-internet message; every other reason selects the unsupported-version
                    // message.
                    if (isUnsupportedVersion.Item2.Equals("No internet connection."))
                    {
                        QuitApplicationController.QUIT_APPLICATION_TEXT =
                            QuitApplicationController.NO_INTERNET_CONNECTION;
                    }
                    else
                    {
                        QuitApplicationController.QUIT_APPLICATION_TEXT =
                            QuitApplicationController.UNSUPPORTED_DESKTOP_VERSION;
                    }

                    SceneManager.LoadScene("QuitApplicationScene");
                    return;
                }

                SceneManager.LoadScene("NewMainScene");
            }
            catch (Exception e)
            {
                LogsUtils.Log(type: LogType.Error, message: e.Message);
                Application.Quit(1);
            }

            return;
        }

        // Everything from here on is the batch path: the GUI branch above always returns.
        getInfo();
        await checkIfWeNeedToSendTracking();

        // With -version the run logs the version and quits with code 1 before any instance,
        // license or server work.
        if (getVersion)
        {
            LogsUtils.Log(message: $"AltTester(R) Desktop version: {Application.version}");
            Application.Quit(1);
            return;
        }
        
        if (isDesktopOpen)
        {
            LogsUtils.Log(message: "Another instance of AltTester(R) Desktop is already running. Closing this instance.");
            Application.Quit(1);
            return;
        }

        if (isUnsupportedVersion.Item1)
        {
            LogsUtils.Log(message: "Unsupported AltTester(R) Desktop version. Please update the application to the latest version.");
            Application.Quit(1);
            return;
        }

        await NetworkController.CheckForInternetConnection(true);

        var subscriptionController = new SubscriptionController();
        showAsciiLogo();
        // Caps the main loop at five frames per second for the headless run.
        Application.targetFrameRate = 5;

        // -removeActivation only deactivates: it exits with 0 on success and 1 on failure, and no
        // server starts.
        if (removeActivation)
        {
            var isDeactivationSuccessfull = await subscriptionController.DeactivateLicense(true, true);
            Application.Quit(isDeactivationSuccessfull.Item1 ? 0 : 1);
            LogsUtils.Log(message: isDeactivationSuccessfull.Item2);

            return;
        }

        if (!license.IsNullOrEmpty() && !isLicensePresent)
        {
            LogsUtils.Log(message: "License key added after -license is invalid, please add -license argument followed by a valid license");
            Application.Quit(1);
            return;
        }

        // Without a command-line license, a stored trial key is preferred and marks the run as a
        // trial. Otherwise the stored license key is used, and if neither exists the run ends.
        if (license.IsNullOrEmpty() || !isLicensePresent)
        {
            this.license = subscriptionController.GetTrialKey();
            if (!this.license.IsNullOrEmpty())
            {
                isTrial = true;
            }
            else
            {
                this.license = subscriptionController.GetLicenseKey();
                if (this.license.IsNullOrEmpty())
                {
                    LogsUtils.Log(message: "No license key found, please add -license argument followed by a valid license");
                    Application.Quit(1);
                    return;
                }
            }
        }

        // If terms are not yet accepted, -termsAndConditionsAccepted accepts them on this run: it
        // sends an "accepted_bm" tracking event and saves the acceptance parameters. Without the
        // flag the run ends.
        await TermsAndConditionsController.CheckTAC(false);
        if (!TermsAndConditionsController.TermsAndConditionsAccepted)
        {
            if (tacAccepted)
            {
                tracker.AddTracker(TrackerCategory.T_AND_C,
                    new Details(new[]
                    {
                        "details=accepted_bm"
                    }));
                tracker.SendTracker();
                TermsAndConditionsController.SaveTACParamsToRegistry();
            }
            else
            {
                LogsUtils.Log(message: "You have not accepted our Terms and Conditions: https://vendor.example/terms-and-conditions/. Please add -termsAndConditionsAccepted argument to continue");
                Application.Quit(1);
                return;
            }
        }

        // The port is checked only after the license and terms steps, so a bad -port is reported
        // once those have passed.
        var isPortValid = portValidation(this.localPort, out int port);
        if (!isPortValid)
        {
            Application.Quit(1);
            return;
        }

        // Trial runs activate with the trial flag and with activatebatchmode false; licensed runs
        // activate in batch mode.
        Tuple<bool, string> activateLicenseResponse =
            await subscriptionController.ActivateLicense(license, "", activatebatchmode: !isTrial, isTrial);
        if (!activateLicenseResponse.Item1)
        {
            // A trial key refused with exactly this message falls back to the stored license key:
            // the trial data is cleared and that key is activated in batch mode. Any other failure
            // quits with the message from activationErrorMessage.
            if (isTrial && activateLicenseResponse.Item2.Equals("This license key cannot be activated. Check your account for more information regarding your subscription and remaining activations"))
            {
                isTrial = false;
                subscriptionController.RemoveTrialPlayerPrefData();
                license = subscriptionController.GetLicenseKey();
                activateLicenseResponse = await subscriptionController.ActivateLicense(license, "", activatebatchmode: !isTrial);
                if (!activateLicenseResponse.Item1)
                {
                    LogsUtils.Log(type: LogType.Error, message: activationErrorMessage(activateLicenseResponse.Item2));
                    Application.Quit(1);
                    return;
                }
            }
            else
            {
                LogsUtils.Log(type: LogType.Error, message: activationErrorMessage(activateLicenseResponse.Item2));
                Application.Quit(1);
                return;
            }
        }

        // After a trial activation succeeds, the stored license key is activated as well. If that
        // fails, the trial key is deactivated before quitting.
        if (isTrial)
        {
            license = subscriptionController.GetLicenseKey();
            activateLicenseResponse = await subscriptionController.ActivateLicense(license, "");
            if (!activateLicenseResponse.Item1)
            {
                LogsUtils.Log(type: LogType.Error, message: activationErrorMessage(activateLicenseResponse.Item2));
                await subscriptionController.DeactivateTrialKey(subscriptionController.GetTrialKey());
                Application.Quit(1);
                return;
            }
        }

        // A freemium license may continue only when WasThereTrial returns 211; any other result
        // deactivates the license and ends the run.
        if (SubscriptionController.GetCapabilities().LicenseType == LicenseType.FREEMIUM)
        {
            if (await subscriptionController.WasThereTrial() != 211)
            {
                LogsUtils.Log(type: LogType.Error, message: "Use a Pro or Enterprise license to run the server in batchmode");
                await subscriptionController.DeactivateLicense(true, true);
                Application.Quit(1);
                return;
            }
        }

        isValidationSuccessful = true;

        // A key of 40 characters or fewer only triggers a warning, and startup continues.
        if (license.Length <= 40)
        {
            LogsUtils.Log(LogType.Warning,
                message:
                "Your current version of LicenseKey is outdated. Please log into your account to update your license before the end of 2024");
        }

        // Supported SDK versions are fetched before the server starts.
        await SubscriptionController.GetSupportedSdkVersions();
        startAltServerInBatchMode(port);
        // Timers begin once the server thread is launched: subscription recheck every 300 s,
        // tracking flush every 120 s, terms recheck every 86,400 s (60 × 60 × 24). The methods are
        // looked up by name, so renaming them needs nameof to stay in step.
        InvokeRepeating(nameof(recheckSubscription), 300f, 300f);
        InvokeRepeating(nameof(sendTrackerPeriodically), 120f, 120f);
        InvokeRepeating(nameof(checkTAC), 1f * 60f * 60f * 24f, 1f * 60f * 60f * 24f);
    }

    private void getInfo()
    {
        LogsUtils.Log(message: "CPU Info:");
        LogsUtils.Log(message: "Processor Name: " + SystemInfo.processorType);
        LogsUtils.Log(message: "Processor Frequency: " + SystemInfo.processorFrequency.ToString() + " MHz");
        LogsUtils.Log(message: "Number of Cores: " + SystemInfo.processorCount.ToString());

        LogsUtils.Log(message: "RAM Info:");
        LogsUtils.Log(message: "Total RAM: " + SystemInfo.systemMemorySize.ToString() + " MB");

        LogsUtils.Log(message: "GPU Info:");
        LogsUtils.Log(message: "GPU Name: " + SystemInfo.graphicsDeviceName);
        LogsUtils.Log(message: "GPU VRAM: " + SystemInfo.graphicsMemorySize.ToString() + " MB");
    }

    protected void OnDestroy()
    {
        UiEvents.Instance.TermsAndConditionsAccepted -= termsAndConditionChangedStatus;
    }

    /// <summary>
    /// Run once a day by the timer set up in Start; the result of the check is not read here.
    /// </summary>
    async void checkTAC()
    {
        await TermsAndConditionsController.CheckTAC(true);
    }

    /// <summary>
    /// Handler for UiEvents.TermsAndConditionsAccepted in either mode: false ends the process with
    /// code 1, and true is ignored.
    /// </summary>
    private void termsAndConditionChangedStatus(bool tacAccepted)
    {
        if (!tacAccepted)
        {
            LogsUtils.Log(type: LogType.Error, message: "The Terms and Conditions have been updated. Please accept them again using the following parameter: -termsAndConditionsAccepted.");
            Application.Quit(1);
        }
    }

    /// <summary>
    /// Fetches the versions page. Only when the response succeeds and its body contains the marker
    /// text does it switch tracking on through UiEvents and flush the tracker; otherwise nothing
    /// happens.
    /// </summary>
    private async Task checkIfWeNeedToSendTracking()
    {
        var response = await NetworkController.Get($"{NetworkController.ALTTESTERDOTCOM}/alttester-desktop-versions");
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadAsStringAsync();
            if (result.Contains("AltDesktopTracking:true"))
            {
                UiEvents.Instance.OnTrackingStatusChanged(true);
                tracker.SendTracker();
            }
        }
    }

    /// <summary>
    /// Blocks for at most 10,000 ms while deactivation runs. GUI runs, and batch runs that never
    /// passed validation, skip it.
    /// </summary>
    public void OnApplicationQuit()
    {
        if (batchmode && isValidationSuccessful)
        {
            new SubscriptionController().DeactivateLicense().Wait(10000);
        }
    }

    /// <summary>
    /// Every 300 s this recheck runs a local connectivity probe, then a remote one. If both pass
    /// and the license check fails, the license is reactivated in batch mode: failure quits, and
    /// success restarts the server if it had been stopped. If the license check passes, nothing
    /// changes. If either probe fails, the server is stopped and cleared.
    /// </summary>
    private async void recheckSubscription()
    {
        var internetAvailable = false;
        var licenceController = new SubscriptionController();

        var isInternetAvailable = InternetHelper.CheckForInternetConnection();
        if (isInternetAvailable)
        {
            internetAvailable = await NetworkController.CheckForInternetConnection();
            if (internetAvailable)
            {
                var checkLicenseResponse = await licenceController.CheckLicense();
                if (!checkLicenseResponse.Item1)
                {
                    var activateResponse = await licenceController.ActivateLicense(license, "", activatebatchmode: true);
                    if (!activateResponse.Item1)
                    {
                        LogsUtils.Log(type: LogType.Error, message: "Failed to check your license, please verify your subscription");
                        Application.Quit(1);
                    }
                    else if (Server == null)
                    {
                        // localPort already passed portValidation in Start, so this parse
                        // succeeds.
                        startAltServerInBatchMode(int.Parse(localPort));
                    }
                }
            }
            else
            {
                LogsUtils.Log(type: LogType.Error, message: "There was a problem with the server, if the problem persists, please contact us.");
            }
        }
        else
        {
            LogsUtils.Log(type: LogType.Error, message: "No internet connection available, please check your network.");
        }

        // internetAvailable stays false when the local probe fails, so a failure of either probe
        // reaches this block.
        if (!isInternetAvailable || !internetAvailable)
        {
            if (Server != null)
            {
                Server.Stop();
                Server = null;
            }
        }
    }

    /// <summary>
    /// Returns false with port set to 13000 for an empty argument, a non-number or a value outside
    /// 1–65535. For example, "70000" parses but throws in the range check and lands in the same
    /// catch, while "8080" returns true with port 8080.
    /// </summary>
    private bool portValidation(string portArgument, out int port)
    {
        if (portArgument.IsNullOrEmpty())
        {
            LogsUtils.Log(type: LogType.Error, message: "\"-port\" argument and a valid value for the port is required for starting AltTester(R) Server");
            port = 13000;
            return false;
        }

        try
        {
            port = int.Parse(portArgument);
            if (port is < 1 or > 65535)
            {
                throw new Exception();
            }
        }
        catch (Exception)
        {
            LogsUtils.Log(type: LogType.Error, message: "Port must be a number between 1 and 65535");
            port = 13000;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Flags without a value are matched on every argument. Flags that take a value read the next
    /// argument, but the loop does not skip that argument, so it is matched as a flag too. The i +
    /// 1 check ends the loop at the last argument, so a trailing -port or -license keeps its empty
    /// value. A repeated flag keeps the last value.
    /// </summary>
    private void getCommandLineArguments()
    {
        string[] args = Environment.GetCommandLineArgs();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] is "-batchmode" or "--batchmode")
            {
                batchmode = true;
            }

            if (args[i] == "-removeActivation")
            {
                removeActivation = true;
            }

            if (args[i] == "-termsAndConditionsAccepted")
            {
                tacAccepted = true;
            }

            if (args[i] == "-version")
            {
                getVersion = true;
            }

            if (i + 1 >= args.Length)
                break;

            if (args[i] == "-port")
            {
                localPort = args[i + 1];
            }

            if (args[i] == "-license")
            {
                license = args[i + 1];
                isLicensePresent = true;
            }

            if (args[i] == "-certificatePath")
            {
                certificatePath = args[i + 1];
            }

            if (args[i] == "-certificatePassword")
            {
                certificatePassword = args[i + 1];
            }


        }
    }

    /// <summary>
    /// Replaces the rich-text seat-limit message, link markup included, with a plain console line
    /// carrying the same link; any other message is returned unchanged.
    /// </summary>
    private string activationErrorMessage(string activateLicenseMessage)
    {
        return activateLicenseMessage.Equals("This license key cannot be activated. Your subscription does not have any available seats. <u><b><link=\"https://vendor.example/cart/\">You can buy more from here</link></b></u>") ? 
            "This license key cannot be activated. Your subscription does not have any available seats. You can buy more from here: https://vendor.example/cart/" : activateLicenseMessage;
    }
    
    /// <summary>
    /// Reads the capabilities on the calling thread, then builds and starts the server on a new
    /// thread. Server is assigned from that thread, so it can still be null right after this method
    /// returns.
    /// </summary>
    private void startAltServerInBatchMode(int port)
    {
        var capabilities = SubscriptionController.GetCapabilities();
        var licenseType = capabilities.LicenseType;
        var gameEngine = capabilities.GameEngine;
        int noOfAppConnections = capabilities.NoOfAppConnection;
        int noOfDriverConnections = capabilities.NoOfDriverConnection;
        
        // Secure mode is chosen only when the certificate checks out. Without -certificatePath the
        // server runs unsecured; a given certificate that fails the check ends the run with its reason.
        var secureMode = CertificateValidator.IsCertificateValid(certificatePath, certificatePassword,
            out var certificateValidationError);
        if (!secureMode && !certificatePath.IsNullOrEmpty())
        {
            LogsUtils.Log(type: LogType.Error, message: "AltTester(R) Server couldn't be started. " + certificateValidationError);
            Application.Quit(1);
            return;
        }
        
        var thread = new Thread(() =>
        {
            try
            {
                if (secureMode)
                {
                    Server = new AltServer("0.0.0.0", port, Debug.Log, licenseType, gameEngine, noOfAppConnections, noOfDriverConnections, capabilities.CapabilityTags, isSecure: true, certificatePath: certificatePath, certificatePassword:certificatePassword);
                }
                else
                {
                    Server = new AltServer("0.0.0.0", port, Debug.Log, licenseType, gameEngine, noOfAppConnections, noOfDriverConnections, capabilities.CapabilityTags, isSecure: secureMode);
                }
                
                // A peak count is only raised, never lowered, so app counts of 1, 2, 1, 3 send
                // tracking at 1, 2 and 3 only.
                this.Server.DriverConnectedHandler += (int count) =>
                {
                    if (this.maxNoOfDrivers < count)
                    {
                        this.maxNoOfDrivers = count;
                        this.tracker.AddTracker(TrackerCategory.NUMBER_OF_CONNECTIONS,
                            new Details(new[]
                            {
                                $"usage={count}",
                                "action=driver_connected"
                            }));
                        this.tracker.SendTracker();
                    }
                };
                
                this.Server.AppConnectedHandler += (int count) =>
                {
                    if (this.maxNoOfApps < count)
                    {
                        this.maxNoOfApps = count;
                        this.tracker.AddTracker(TrackerCategory.NUMBER_OF_CONNECTIONS,
                            new Details(new[]
                            {
                                $"usage={count}",
                                "action=app_connected"
                            }));
                        this.tracker.SendTracker();
                    }
                };
                
                this.Server.ConnectionLimitExceededHandler += () =>
                {
                    this.tracker.AddTracker(TrackerCategory.NUMBER_OF_CONNECTIONS,
                        new Details(new[]
                        {
                            "action=number_of_apps_exceeded"
                        }));
                    this.tracker.SendTracker();
                };
                
                this.Server.DriverConnectionLimitExceededHandler += () =>
                {
                    this.tracker.AddTracker(TrackerCategory.NUMBER_OF_CONNECTIONS,
                        new Details(new[]
                        {
                            "action=number_of_drivers_exceeded"
                        }));
                    this.tracker.SendTracker();
                };
                
                // Adds one tracker entry per command with its usage count, then flushes all of
                // them in a single send.
                this.Server.CommandTrackingHandler += (commands) =>
                {
                    foreach (var keyValue in commands)
                    {
                        this.tracker.AddTracker(TrackerCategory.COMMANDS,
                            new Details(new[]
                            {
                                "command=" + keyValue.Key,
                                $"usage={keyValue.Value}"
                            }));
                    }

                    this.tracker.SendTracker();
                };
                
                this.Server.OnPlatformConnected += (appId, platform, g) =>
                {
                    this.tracker.AddTracker(TrackerCategory.CONNECTION,
                        new Details(new[]
                        {
                            "platform=" + platform,
                            "gameEngine=" + g
                        }));
                    this.tracker.SendTracker();
                };
                
                // All handlers are attached before Start, so events from the first connections are
                // already tracked.
                Server.Start();
                LogsUtils.Log(message: $"AltTester(R) Server is running on port {port}.");
            }
            catch (ThreadAbortException)
            {
                LogsUtils.Log(message: "AltTester(R) Server starting aborted.");
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        });

        thread.Start();
    }
    
    /// <summary>
    /// Returns true when more than one matching process is found, and also when the current process
    /// name matches none of the names expected on its platform. On any other platform it returns
    /// false. allProcesses is used only on Linux.
    /// </summary>
    private bool checkForDesktopOpenInstance(Process currentProcess, Process[] allProcesses)
    {
        string targetProcessName = currentProcess.ProcessName;

        switch (Application.platform)
        {
            case RuntimePlatform.WindowsPlayer:

                string editorProcessName = "AltTesterDesktop";
                string editorProcessName2 = "AltTester(R) Desktop";

                Process[] editorProcesses = Process.GetProcessesByName(editorProcessName);
                Process[] editorProcesses2 = Process.GetProcessesByName(editorProcessName2);

                // For example, two processes named "AltTesterDesktop" plus none under the second
                // name make 2, and the result is true.
                int totalEditorProcesses = editorProcesses.Length + editorProcesses2.Length;

                return totalEditorProcesses > 1 || !targetProcessName.Equals(editorProcessName) &&
                                                   !targetProcessName.Equals(editorProcessName2);
            case RuntimePlatform.OSXPlayer:
                string playerProcessName = "AltTester(R) Desktop";
                string playerProcessName2 = "AltTester Desktop";
                string playerProcessName3 = "AltTesterDesktop";

                Process[] playerProcesses = Process.GetProcessesByName(playerProcessName);
                Process[] playerProcesses2 = Process.GetProcessesByName(playerProcessName2);
                Process[] playerProcesses3 = Process.GetProcessesByName(playerProcessName3);

                int totalPlayerProcesses = playerProcesses.Length + playerProcesses2.Length + playerProcesses3.Length;

                return totalPlayerProcesses > 1 || !targetProcessName.Equals(playerProcessName) &&
                                                   !targetProcessName.Equals(playerProcessName2) &&
                                                   !targetProcessName.Equals(playerProcessName3);
            case RuntimePlatform.LinuxPlayer:
                string linuxProcessName = "AltTesterDesktop.x86_64";
                string linuxProcessName2 = "AltTester(R) Desktop.x86_64";

                // On Linux the name is cut after the last '/' and trimmed to the length of the
                // first expected name (23 characters). That trimmed name is compared after the
                // process count below.
                string[] parts = targetProcessName.Split(new[] { '/' }, StringSplitOptions.None);
                string extractedPart = parts[parts.Length - 1];
                targetProcessName = extractedPart.Substring(0, linuxProcessName.Length);

                int linuxAppRunning = 0;
                // A process counts when its name contains either expected name, and the method
                // returns true as soon as a second one is seen.
                foreach (Process process in allProcesses)
                {
                    if (process.ProcessName.Contains(linuxProcessName) ||
                        process.ProcessName.Contains(linuxProcessName2))
                    {
                        linuxAppRunning++;
                        if (linuxAppRunning > 1)
                        {
                            return true;
                        }
                    }
                }

                return !targetProcessName.Equals(linuxProcessName) &&
                       !targetProcessName.Equals(linuxProcessName2);
            default:
                return false;
        }
    }

    /// <summary>
    /// Item1 true tells the caller to stop, and Item2 gives the reason. Being offline, status 211,
    /// or a 212 body carrying the request-error text count as unsupported. 210, any other 212 body,
    /// 408 and every other status let startup continue, some of them after logging an error.
    /// </summary>
    private async Task<Tuple<bool, string>> isDesktopVersionUnsupported()
    {
        var internetAvailable = await NetworkController.CheckForInternetConnection(false);
        if (!internetAvailable)
        {
            return new Tuple<bool, string>(true, "No internet connection.");
        }

        var desktopVersion = Application.version;
        var formContent = new FormUrlEncodedContent(new[]
        {
            new KeyValuePair<string, string>("desktopVersion", desktopVersion)
        });

        var versionResponse =
            await NetworkController.Post($"{NetworkController.LICENSE_MIDDLEWARE_URL}/check-version", formContent, 3,
                50000);
        switch ((int)versionResponse.StatusCode)
        {
            case 210:
                return new Tuple<bool, string>(false, string.Empty);
            case 211:
                return new Tuple<bool, string>(true, "Unsupported Version");
            case 212:
            {
                string result = await versionResponse.Content.ReadAsStringAsync();
                if (result.Contains("An error occurred while sending the request. Please try again."))
                {
                    LogsUtils.Log(type: LogType.Error, message: "An error occurred while sending the version check request.");
                    return new Tuple<bool, string>(true, "An error occurred while sending the request.");
                }

                return new Tuple<bool, string>(false, string.Empty);
            }
            case 408:
                LogsUtils.Log(type: LogType.Error, message: "The version check request took too long.");

                return new Tuple<bool, string>(false, string.Empty);
            default:
                LogsUtils.Log(type: LogType.Error,
                    message: $"The version check request ended with status code {(int)versionResponse.StatusCode}.");

                return new Tuple<bool, string>(false, string.Empty);
        }
    }

    /// <summary>
    /// Flushes whatever tracking has been queued; run every 120 s by the timer set up in Start.
    /// </summary>
    private void sendTrackerPeriodically()
    {
        this.tracker.SendTracker();
    }

    /// <summary>
    /// Writes a fixed text banner to the log during batch startup.
    /// </summary>
    private static void showAsciiLogo()
    {
        Debug.Log(@"
@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@%@@@@@@%%@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@%@@@@@@@@@@@@@%@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@%%%%%%%@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@(((@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@&(((((((((((((((((@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@@@@@@@/((((((((((((((((((((((((((((*@@@@@@@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@@@@@@@/*******(((((((((((((((,,,,,,,@@@@@@@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@@@@@@@/*************(((,,,,,,,,,,,,,@@@@@@@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@@@@@@@/**************,,,,,,,,,,,,,,,@@@@@@@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@@@@@@@/**************,,,,,,,,,,,,,,,@@@@@@@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@@@@@@@/**************,,,,,,,,,,,,,,,@@@@@@@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@**********,,,,,,,,,,,@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@#****,,,,,@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@,,%@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@(((,,/((&@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@((((((((,,/((((((((@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@@@@@@@((((((((((((((,,/((((((((((((((@@@@@@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@%(((((((((((((((((((,,/(((((((((((((((((((@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@((((((((((((((((((((((///,,*///((((((((((((((((((((((@@@@@@@@@@@@@
@@@@@@@@((((((((((((((((((((((((((/////,,*/////(((((((((((((((((((((((((@@@@@@@@
@@@@@**(((((((((((((((((((((((((((,///////////,(((((((((((((((((((((((((((,*@@@@
@@@@@@*****/((((((((((((((((((((((((((,,,,,((((((((((((((((((((((((((,,,,,,@@@@@
@@@@@@@@@@******(((((((((((((((((((((((((((((((((((((((((((((((((,,,,,/@@@@@@@@@
@@@@@@@@@@@@@@(*****((((((((((((((((((((((((((((((((((((((((/,,,,,@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@*****/(((((((((((((((((((((((((((((((,,,,,,@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@@@@@******(((((((((((((((((((((((,,,,,,@@@@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@@@@@@@@@******((((((((((((((*,,,,,#@@@@@@@@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@&*****/(((((,,,,,,@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@****,,,,,@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@,@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@@
");
    }
}
