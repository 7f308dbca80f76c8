/*
 * Checks whether a local MCP server package is installed and current, then shows a panel that
 * offers to download or update it. The subscription-status and files-path events both run
 * verifyMCPServer. It fetches the configuration, replaces the installer, and sets the message,
 * toggle and button. It then opens the panel unless the stored preference is 2; Show adds a
 * licence check. The download button starts a coroutine that polls the async install frame by
 * frame, then either re-enables the button or rewrites the message as up to date. Closing the
 * panel stores the toggle choice in PlayerPrefs.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Nornenor.ZalviBex.Server;
using Tracking;

public class ConfigureAIExtensionController : MonoBehaviour
{
    private static readonly string DOCS_URL = "https://docs.example/desktop/latest/pages/ai-extension.html";

    public Button DownloadButton;
    public Toggle DontShowAgainToggle;
    public TMP_Text PopupDescription;

    public CanvasPanelController ConfigureAIExtensionPanel;
    /// <summary>
    /// Replaced on every verification, and the download coroutine uses the last instance created,
    /// so a download needs a verification to have finished first.
    /// </summary>
    private MCPServerInstaller mcpServerInstaller;

    private const string MESSAGE_TAB_INDENT = "    ";
    private const string DEFAULT_MCP_SERVER_PATH = "~/.alttester/ai-extension";
    /// <summary>
    /// PlayerPrefs.GetInt returns 0 for a key that was never set, and 0 is treated the same as 1:
    /// the panel may still open.
    /// </summary>
    private const string DONT_SHOW_AGAIN_PREF_KEY = "DontShowAIExtensionPopupAgain";

    // Don't show = 2
    // Show/Not Now = 1
    protected void Awake()
    {
        // Paired with the removals in OnDestroy, so the shared event source stops calling a
        // destroyed controller.
        UiEvents.Instance.SubscriptionStatusChanged += VerifyMCPServer;
        UiEvents.Instance.AltTesterFilesPathChanged += VerifyMCPServerAfterFilePath;
    }

    public void Show()
    {
        LicenseType licence = SubscriptionController.GetCapabilities().LicenseType;
        // Other licence types leave the panel hidden even when verification asks to show it.
        if (licence == LicenseType.TRIAL || licence == LicenseType.PREMIUM)
        {
            ConfigureAIExtensionPanel.Show();
            UiEvents.Instance.OnThemeChanged();
        }
    }

    /// <summary>
    /// Event handlers can't await, so async void is used here; anything verifyMCPServer throws,
    /// such as a null configuration, never reaches the raiser of the event.
    /// </summary>
    public async void VerifyMCPServer(LicenseType _)
    {
        await verifyMCPServer();
    }

    public async void VerifyMCPServerAfterFilePath()
    {
        Debug.Log("AltTester files path changed, re-verifying MCP Server...");
        await verifyMCPServer();
    }

    public void Hide()
    {
        ConfigureAIExtensionPanel.Hide();
    }

    public void OnDestroy()
    {
        StopAllCoroutines();
        UiEvents.Instance.SubscriptionStatusChanged -= VerifyMCPServer;
        UiEvents.Instance.AltTesterFilesPathChanged -= VerifyMCPServerAfterFilePath;
    }

    public void DownloadButtonPressed()
    {
        StartCoroutine(downloadButtonPressedCoroutine());
    }

    public void LaterButtonPressed()
    {
        closePopup();
    }

    public void CloseButtonPressed()
    {
        closePopup();
    }

    private void closePopup()
    {
        // On gives 2, which stops later verifications from opening the panel automatically. Off
        // gives 1, so the next verification can open it again.
        if (DontShowAgainToggle.isOn)
        {
            Tracker.Instance.AddTracker(TrackerCategory.MCP, new Details("action=mcp_dont_show_again_toggled"));
            PlayerPrefs.SetInt(DONT_SHOW_AGAIN_PREF_KEY, 2);
        }
        else
        {
            Tracker.Instance.AddTracker(TrackerCategory.MCP, new Details("action=mcp_not_now"));
            PlayerPrefs.SetInt(DONT_SHOW_AGAIN_PREF_KEY, 1);
        }

        Hide();
    }

    /// <summary>
    /// Picks one of three messages in order: not installed, outdated, current. When not downloaded,
    /// isServerLatestVersion is never consulted. Each message wraps the path in a copy: link and
    /// includes the documentation link.
    /// </summary>
    private string getPopUpMessage(bool isServerDownloaded, bool isServerLatestVersion, string latestVersion, string mcpServerPath)
    {
        if (!isServerDownloaded)
        {
            return "Boost your productivity with the <b>AI Extension</b> - write test scripts faster, right from your favorite IDE, using your choice of LLM.\n\n" +
                "<b>Setup steps:</b> \n" +
                $"{MESSAGE_TAB_INDENT}1. Download the AI Extension – Click below to install it. \n" +
                $"{MESSAGE_TAB_INDENT}2. Configure – Follow our <u><b><link=\"{DOCS_URL}\">documentation</link></b></u> for setup instructions. \n\n" +
                "The extension will be installed at:\n" +
                $"<link=copy:{mcpServerPath}><b>{mcpServerPath}</b> <font=\"Font Awesome 5 Free-Solid-900 SDF\">\uF0C5</font></link>";
        }

        if (!isServerLatestVersion)
        {
            return $"A new version of the <b>AI Extension ({latestVersion})</b> is available. \n\n" +
                "Once downloaded, the extension will be installed at:\n" +
                $"<link=copy:{mcpServerPath}><b>{mcpServerPath}</b> <font=\"Font Awesome 5 Free-Solid-900 SDF\">\uF0C5</font></link>\n\n" +
                $"See our <u><b><link=\"{DOCS_URL}\">documentation</link></b></u> for setup instructions.\n\n" +
                "<b>Important:</b> Please make sure the AltTesterMCP file is not opened or used by any other application before updating.";
        }

        return $"The <b>AI Extension ({latestVersion})</b> is already installed at:\n" +
            $"<link=copy:{mcpServerPath}><b>{mcpServerPath}</b> <font=\"Font Awesome 5 Free-Solid-900 SDF\">\uF0C5</font></link> \n\n" +
            $"Next, configure it to start writing scripts faster from your favorite IDE. See our <u><b><link=\"{DOCS_URL}\">documentation</link></b></u> for setup steps.";
    }

    private async System.Threading.Tasks.Task verifyMCPServer()
    {
        MCPServerConfiguration mcpServerConfiguration = await MCPServerConfiguration.FetchConfigurationAsync()
            ?? throw new InvalidOperationException("Failed to get AltTester® MCP configuration");

        Debug.Log($"MCP Configuration received. Version: {mcpServerConfiguration.Version}");

        mcpServerInstaller = new MCPServerInstaller(mcpServerConfiguration);

        bool isServerDownloaded = mcpServerInstaller.IsServerDownloaded();
        // Short-circuits, so the version is only checked for an installed server. A missing server
        // always yields false and false, which means the install message.
        bool isServerLatestVersion = isServerDownloaded && mcpServerInstaller.IsServerLatestVersion();
        string? mcpServerPath = mcpServerInstaller.GetMCPServerPath();
        // A null path from the installer falls back to the default home-relative path in the
        // message.
        string popupMessage = getPopUpMessage(isServerDownloaded, isServerLatestVersion, mcpServerConfiguration.Version, mcpServerPath ?? DEFAULT_MCP_SERVER_PATH);
        PopupDescription.text = popupMessage;

        // The toggle mirrors the stored value, so closing again without touching it writes the
        // same choice back.
        int dontShowAgain = PlayerPrefs.GetInt(DONT_SHOW_AGAIN_PREF_KEY);
        if (dontShowAgain == 2)
        {
            DontShowAgainToggle.isOn = true;
        }
        else
        {
            DontShowAgainToggle.isOn = false;
        }


        // Example: not downloaded with a stored 2 sets the text and button but keeps the panel
        // hidden; with 0 or 1 it calls Show.
        if (!isServerDownloaded)
        {
            DownloadButton.GetComponentInChildren<TMP_Text>().text = "Download";
            DownloadButton.interactable = true;
            if (dontShowAgain != 2)
            {
                Show();
            }
            return;
        }

        if (!isServerLatestVersion)
        {
            DownloadButton.GetComponentInChildren<TMP_Text>().text = "Update";
            DownloadButton.interactable = true;
            if (dontShowAgain != 2)
            {
                Show();
            }
            return;
        }

        // Up to date: the panel is hidden and the button disabled whatever the stored preference
        // is.
        DownloadButton.interactable = false;
        Hide();
    }

    private System.Collections.IEnumerator downloadButtonPressedCoroutine()
    {
        // Disabling first stops a second press from starting a parallel download. The captured
        // label is restored afterwards and also names the tracked action, e.g. "..._Update".
        DownloadButton.interactable = false;
        TMP_Text buttonText = DownloadButton.GetComponentInChildren<TMP_Text>();
        string originalText = buttonText?.text ?? "Download";
        if (buttonText != null)
        {
            buttonText.text = "Downloading...";
        }

        Tracker.Instance.AddTracker(TrackerCategory.MCP, new Details($"action=mcp_download_button_pressed_{originalText}"));

        var downloadTask = downloadMCPServerAsync();
        // Yielding each frame lets the coroutine resume on Unity's main thread, so the UI updates
        // below happen there.
        while (!downloadTask.IsCompleted)
        {
            yield return null;
        }

        // A download that throws leaves a faulted task, whose Result is not read: it fails like a
        // false one, and the label is restored and the error logged below.
        if (downloadTask.IsFaulted || !downloadTask.Result)
        {
            DownloadButton.interactable = true;
        }
        else
        {
            // On success the message is rebuilt as current, with the installed version or an empty
            // string. The button stays disabled, and the preference resets to 1.
            PopupDescription.text = getPopUpMessage(true, true, mcpServerInstaller.GetMCPServerVersion() ?? string.Empty,
                mcpServerInstaller.GetMCPServerPath() ?? DEFAULT_MCP_SERVER_PATH);
            DontShowAgainToggle.isOn = false;
            PlayerPrefs.SetInt(DONT_SHOW_AGAIN_PREF_KEY, 1);
        }
        if (buttonText != null)
        {
            buttonText.text = originalText;
        }

        // Exception is only non-null for a faulted task, so it is logged after the label has been
        // restored.
        if (downloadTask.Exception != null)
        {
            Debug.LogError($"AltTester® MCP Server download failed: {downloadTask.Exception.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// Returns true only for a non-empty success message. A non-empty error is logged and returns
    /// false; both empty gives false silently. Exceptions are logged and rethrown, so the task
    /// faults.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> downloadMCPServerAsync()
    {
        try
        {
            (string success, string error) = await mcpServerInstaller.DownloadAndInstallAsync();
            if (!string.IsNullOrEmpty(success))
            {
                Debug.Log(success);
                return true;
            }
            else if (!string.IsNullOrEmpty(error))
            {
                Debug.LogError(error);
            }
            return false;
        }
        catch (Exception ex)
        {
            Debug.LogError($"Failed to download AltTester® MCP Server: {ex.Message}");
            throw;
        }
    }
}
