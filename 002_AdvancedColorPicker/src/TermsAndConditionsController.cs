using System.Threading.Tasks;
using AltTesterDesktop.Networking;
using UnityEngine;

/// <summary>
/// The terms count as accepted while the version accepted last, kept in PlayerPrefs, is the one
/// the back end reports now.
/// </summary>
public static class TermsAndConditionsController
{
    private const string ACCEPTED_VERSION_PREF = "TermsAndConditionsAcceptedVersion";
    private static string latestVersion = "";

    public static bool TermsAndConditionsAccepted { get; private set; }

    /// <summary>
    /// When the back end can't be asked, the status stays as it was and no event is raised.
    /// </summary>
    public static async Task CheckTAC(bool raiseEvent)
    {
        var response = await NetworkController.Get(NetworkController.LICENSE_MIDDLEWARE_URL + "/terms-version");
        if (!response.IsSuccessStatusCode)
        {
            return;
        }
        latestVersion = (await response.Content.ReadAsStringAsync()).Trim();
        TermsAndConditionsAccepted = PlayerPrefs.GetString(ACCEPTED_VERSION_PREF) == latestVersion;
        if (raiseEvent)
        {
            UiEvents.Instance.OnTermsAndConditionsAccepted(TermsAndConditionsAccepted);
        }
    }

    public static void SaveTACParamsToRegistry()
    {
        PlayerPrefs.SetString(ACCEPTED_VERSION_PREF, latestVersion);
        PlayerPrefs.Save();
        TermsAndConditionsAccepted = true;
        UiEvents.Instance.OnTermsAndConditionsAccepted(true);
    }
}
