using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Nornenor.ZalviBex.Server;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The desktop's jobs that ask the back end, against its stand-in on loopback.
/// </summary>
public class BackEndJobTests
{
    /// <summary>
    /// Every row must end with exit code 1 and the expected text. A missing -license,
    /// -termsAndConditionsAccepted or -port, a port of 70000 outside 1 to 65535, and a refused key
    /// each give their own message. A minimum version of 9.0.0 gives the unsupported-version
    /// message even with an empty command line.
    /// </summary>
    [Theory]
    [InlineData("-batchmode -port 13000 -license KEY -termsAndConditionsAccepted", "2.0.0", true, "This license key cannot be activated: the license server refused it.")]
    [InlineData("-batchmode -port 13000", "2.0.0", true, "No license key found, please add -license argument")]
    [InlineData("-batchmode -port 13000 -license KEY", "2.0.0", true, "Please add -termsAndConditionsAccepted argument to continue")]
    [InlineData("-batchmode -license KEY -termsAndConditionsAccepted", "2.0.0", true, "\"-port\" argument and a valid value for the port is required")]
    [InlineData("-batchmode -port 70000 -license KEY -termsAndConditionsAccepted", "2.0.0", true, "Port must be a number between 1 and 65535")]
    [InlineData("-batchmode -removeActivation", "2.0.0", true, "the license server refused it")]
    [InlineData("-batchmode -port 13000 -license KEY -termsAndConditionsAccepted", "9.0.0", true, "Unsupported AltTester(R) Desktop version")]
    [InlineData("", "9.0.0", true, AltTesterDesktop.QuitApplicationController.UNSUPPORTED_DESKTOP_VERSION)]
    [InlineData("", "2.0.0", false, AltTesterDesktop.QuitApplicationController.NO_INTERNET_CONNECTION)]
    public void HostStartChecksVersionArgumentsTermsAndLicenceAndEndsWithOne(string arguments, string minimumVersion, bool backEndUp, string expected)
    {
        var backEnd = Desk.BackEnd(out string data);
        File.WriteAllText(Path.Combine(data, "min-desktop-version.txt"), minimumVersion);
        if (!backEndUp)
        {
            backEnd.Stop();
        }
        // With backEndUp false the run is also pointed at Desk.DeadBackEnd, so it meets no server
        // and must report no internet connection.
        var (exitCode, output) = Desk.Host(backEndUp ? backEnd.BaseAddress : Desk.DeadBackEnd, arguments);
        backEnd.Stop();
        Assert.Contains(expected, output);
        Assert.Equal(1, exitCode);
    }

    [Fact]
    public void TermsCountOnlyForTheBackEndsVersionAndAWithdrawalEndsABatchmodeRun()
    {
        var backEnd = Desk.BackEnd(out string data);
        File.WriteAllText(Path.Combine(data, "min-desktop-version.txt"), "0.0.0");
        // A batchmode run with the flag stores the acceptance; the next run needs it no more.
        string prefsFile = Desk.PrefsFile();
        Desk.Host(backEnd.BaseAddress, "-batchmode -port 13000 -license KEY -termsAndConditionsAccepted", prefsFile);
        // Both runs share prefsFile, so the second sees what the first stored; reaching the
        // licence refusal shows that the terms check passed.
        string output = Desk.Host(backEnd.BaseAddress, "-batchmode -port 13000 -license KEY", prefsFile).output;
        Assert.DoesNotContain("-termsAndConditionsAccepted argument", output);
        Assert.Contains("the license server refused it", output);

        Desk.Reset(backEnd.BaseAddress);
        // With a stored accepted version of 1, CheckTAC leaves the terms unaccepted until
        // SaveTACParamsToRegistry stores the current version.
        PlayerPrefs.SetString("TermsAndConditionsAcceptedVersion", "1");
        Task.Run(() => TermsAndConditionsController.CheckTAC(false)).Wait();
        Assert.False(TermsAndConditionsController.TermsAndConditionsAccepted);
        TermsAndConditionsController.SaveTACParamsToRegistry();
        Task.Run(() => TermsAndConditionsController.CheckTAC(false)).Wait();
        Assert.True(TermsAndConditionsController.TermsAndConditionsAccepted);

        // One frame lets the new BatchModeController start before the back end's terms version
        // rises to 3; the next check must then quit with exit code 1 and log the update.
        new GameObject("BatchModeController").AddComponent<BatchModeController>();
        Engine.RunFrames(1);
        File.WriteAllText(Path.Combine(data, "terms-version.txt"), "3");
        Task.Run(() => TermsAndConditionsController.CheckTAC(true)).Wait();
        Assert.True(Engine.HasQuit);
        Assert.Equal(1, Engine.ExitCode);
        Assert.True(Desk.Logged("The Terms and Conditions have been updated."));
        // The window start's first request is answered before the reset drops its continuation.
        Thread.Sleep(500);
        Engine.Reset();
        backEnd.Stop();
    }

    [Fact]
    public void NewsAreTypedIntoTheBannerWithShortLinksAndNotQueuedTwice()
    {
        var backEnd = Desk.BackEnd(out string data);
        ConnectionController connection = Desk.Scene(backEnd.BaseAddress);
        connection.GetLatestNews();
        string typed = "New release out: read the <link=link1>release notes</link> and the <link=link2>changelog</link>.";
        Desk.Until(() => connection.BannerNewsText.text == typed && connection.BannerNewsCloseButton.activeSelf);
        Assert.True(connection.BannerNews.activeSelf);
        Assert.Equal("\"https://docs.example/desktop/news\"", ConnectionController.LinkDictionary["link1"]);
        // Feeding the same news back as a JSON message must only log that nothing is new, so one
        // item is not queued twice.
        connection.HandleNewMessage(Newtonsoft.Json.JsonConvert.SerializeObject(new { message = File.ReadAllText(Path.Combine(data, "news.txt")).Trim() }));
        Assert.True(Desk.Logged("No new news available."));
        backEnd.Stop();
    }

    [Fact]
    public void TrialBannerHidesOnTheMiddlewaresRefusalStartTrialReportsItAndRenewOpensTheCart()
    {
        var backEnd = Desk.BackEnd(out string data);
        ConnectionController connection = Desk.Scene(backEnd.BaseAddress, ("LicenseKey", "KEY"));
        // The banner is forced on first, so its hiding can only come from the PREMIUM licence
        // reported through Desk.License.
        connection.ProBanner.SetActive(true);
        Desk.License(LicenseType.PREMIUM);
        Desk.Until(() => !connection.ProBanner.activeSelf);

        connection.OnClickContinueButton();
        Desk.Until(() => connection.AltServerErrorMessageText.text.StartsWith("Problem with the server, please try again later."));

        // With the label set to the renewal wording, the click must open the cart, which is
        // checked through the logged Opening URL line.
        connection.StartProButtonText.text = "Keep using AltTester® Pro";
        connection.StartProButton.onClick.Invoke();
        Assert.True(Desk.Logged("Opening URL: " + ConnectionController.ALTTESTER_CART_URL));
        backEnd.Stop();
    }

    [Fact]
    public void AIExtensionIsOfferedDownloadedInstalledAndDontShowAgainIsKept()
    {
        var backEnd = Desk.BackEnd(out string data);
        string files = Path.Combine(data, "desktop-files");
        Desk.Scene(backEnd.BaseAddress, ("AltTesterFilesPath", files), ("LicenseCapabilities", "{\"LicenseType\":\"PREMIUM\"}"));
        var popup = Object.FindObjectOfType<ConfigureAIExtensionController>();
        var buttonText = popup.DownloadButton.GetComponentInChildren<TMP_Text>();
        popup.VerifyMCPServer(LicenseType.PREMIUM);
        Desk.Until(() => buttonText.text == "Download" && Desk.Shown("AIExtensionPopup"));

        // After the install, the popup reports the extension installed and disables Download;
        // version.txt and README.md are checked under files/ai-extension.
        popup.DownloadButtonPressed();
        Desk.Until(() => popup.PopupDescription.text.Contains("is already installed"));
        Assert.False(popup.DownloadButton.interactable);
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(files, "ai-extension", "version.txt")));
        Assert.True(File.Exists(Path.Combine(files, "ai-extension", "README.md")));

        popup.DontShowAgainToggle.isOn = true;
        popup.LaterButtonPressed();
        // The back end now offers 1.1.0 over the installed 1.0.0, so the label becomes Update. The
        // kept Don't show again setting stops the popup from opening.
        File.WriteAllText(Path.Combine(data, "ai-extension", "version.txt"), "1.1.0");
        popup.VerifyMCPServer(LicenseType.PREMIUM);
        Desk.Until(() => buttonText.text == "Update");
        Assert.True(popup.DontShowAgainToggle.isOn);
        Assert.False(Desk.Shown("AIExtensionPopup"));

        // An install that throws, here into a files folder that is a file, gives the button back.
        AltTesterDesktopController.Instance.SettingsData.AltTesterFilesPath = Path.Combine(data, "news.txt");
        Desk.Until(() => buttonText.text == "Download");
        popup.DownloadButtonPressed();
        Desk.Until(() => Desk.Logged("MCP Server download failed"));
        Assert.Equal("Download", buttonText.text);
        Assert.True(popup.DownloadButton.interactable);
        backEnd.Stop();
    }

    [Fact]
    public void TrackedStartEventsReachTheBackEndOnlyOnceTheVersionsPageTurnsTrackingOn()
    {
        var backEnd = Desk.BackEnd(out string data);
        string page = Path.Combine(data, "versions-page.txt"), log = Path.Combine(data, "tracking.log");
        // With tracking off in the versions page the run must leave no tracking.log. With it back
        // on, the batchmode start must arrive as a DESKTOP event.
        File.WriteAllText(page, File.ReadAllText(page).Replace("AltDesktopTracking:true", "AltDesktopTracking:false"));
        Desk.Host(backEnd.BaseAddress, "-batchmode -port 13000 -license KEY -termsAndConditionsAccepted");
        Assert.False(File.Exists(log));

        File.WriteAllText(page, File.ReadAllText(page).Replace("AltDesktopTracking:false", "AltDesktopTracking:true"));
        Desk.Host(backEnd.BaseAddress, "-batchmode -port 13000 -license KEY -termsAndConditionsAccepted");
        string tracked = File.ReadAllText(log);
        Assert.Contains("\"category\":\"DESKTOP\"", tracked);
        Assert.Contains("\"details\":\"batchmode\"", tracked);
        backEnd.Stop();
    }
}
