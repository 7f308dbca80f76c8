/*
 * Talks to the licence middleware through form-encoded POSTs and mirrors each result in
 * PlayerPrefs. Each request goes through post, which pairs a flat argument list into form fields,
 * and each answer body goes through readMessage to get the text handed back. ActivateLicense
 * stores the key, instance id, product id and serialised capabilities, which GetCapabilities and
 * later requests read back. DeactivateLicense deletes the instance id and capabilities. Both raise
 * UiEvents so the UI follows the licence state.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using AltTesterDesktop.Networking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nornenor.ZalviBex.Server;
using UnityEngine;

/// <summary>
/// The licence client. It asks the licence middleware, where status 210 means success, and keeps
/// the keys, the instance id and the capabilities of the last activation in PlayerPrefs.
/// </summary>
public class SubscriptionController
{
    /// <summary>
    /// These are PlayerPrefs keys read and written across the methods, so renaming one leaves
    /// values already stored under the old key unread.
    /// </summary>
    private const string LICENSE_KEY = "LicenseKey";
    private const string TRIAL_KEY = "TrialKey";
    private const string PRODUCT_ID = "ProductId";
    private const string INSTANCE_ID = "LicenseInstanceId";
    private const string CAPABILITIES = "LicenseCapabilities";

    public string GetLicenseKey() => PlayerPrefs.GetString(LICENSE_KEY);
    public string GetTrialKey() => PlayerPrefs.GetString(TRIAL_KEY);
    public string GetProductId() => PlayerPrefs.GetString(PRODUCT_ID);
    public string GetLicenseInstanceId() => PlayerPrefs.GetString(INSTANCE_ID);

    public void RemoveTrialPlayerPrefData()
    {
        PlayerPrefs.DeleteKey(TRIAL_KEY);
    }

    /// <summary>
    /// The capabilities stored by the last successful activation; with none stored, the defaults,
    /// whose licence type is NONE.
    /// </summary>
    public static LicenseCapabilities GetCapabilities()
    {
        string stored = PlayerPrefs.GetString(CAPABILITIES);
        // PlayerPrefs gives an empty string for a missing key, so this check also covers a machine
        // that never activated.
        return string.IsNullOrEmpty(stored) ? new LicenseCapabilities() : JsonConvert.DeserializeObject<LicenseCapabilities>(stored);
    }

    public async Task<Tuple<bool, string>> ActivateLicense(string licenseKey, string instanceName, bool activatebatchmode = false, bool isTrial = false)
    {
        // The stored instance id is sent along, so a reactivation repeats the id from the last
        // answer; after DeactivateLicense deleted it, an empty string is sent. The bools go as
        // "True" or "False".
        var response = await post("activate", "licenseKey", licenseKey, "instanceName", instanceName, "instanceId", GetLicenseInstanceId(),
            "batchmode", activatebatchmode.ToString(), "isTrial", isTrial.ToString());
        string text = await response.Content.ReadAsStringAsync();
        // Any status but 210 counts as failure here, even 200; the body is still read for the
        // message.
        if ((int)response.StatusCode != 210)
        {
            return new Tuple<bool, string>(false, readMessage(text));
        }
        JObject answer = JObject.Parse(text);
        // A trial activation stores the key in the trial slot and leaves the licence key as it
        // was, which DeactivateLicense and CheckLicense keep sending.
        PlayerPrefs.SetString(isTrial ? TRIAL_KEY : LICENSE_KEY, licenseKey);
        // A missing instanceId or productId in the answer overwrites the stored value with an
        // empty string.
        PlayerPrefs.SetString(INSTANCE_ID, answer["instanceId"]?.ToString() ?? "");
        PlayerPrefs.SetString(PRODUCT_ID, answer["productId"]?.ToString() ?? "");
        var capabilities = answer["capabilities"].ToObject<LicenseCapabilities>();
        // Only the capabilities are re-serialised and stored, so GetCapabilities can read them
        // back without the rest of the answer.
        PlayerPrefs.SetString(CAPABILITIES, JsonConvert.SerializeObject(capabilities));
        // Listeners see the new licence type before LicenseAdded fires.
        UiEvents.Instance.OnSubscriptionStatusChanged(capabilities.LicenseType);
        UiEvents.Instance.OnLicenseAdded(true);
        return new Tuple<bool, string>(true, readMessage(text));
    }

    public async Task<Tuple<bool, string>> DeactivateLicense(bool removeLicenseKey = false, bool isBatchmode = false)
    {
        // Always sends the licence key, not the trial key; DeactivateTrialKey covers trials.
        var response = await post("deactivate", "licenseKey", GetLicenseKey(), "instanceId", GetLicenseInstanceId(), "batchmode", isBatchmode.ToString());
        string message = readMessage(await response.Content.ReadAsStringAsync());
        if ((int)response.StatusCode != 210)
        {
            return new Tuple<bool, string>(false, message);
        }
        // On success GetCapabilities falls back to defaults and the next activation sends an empty
        // instance id; the licence key stays unless removeLicenseKey is set.
        PlayerPrefs.DeleteKey(INSTANCE_ID);
        PlayerPrefs.DeleteKey(CAPABILITIES);
        if (removeLicenseKey)
        {
            PlayerPrefs.DeleteKey(LICENSE_KEY);
        }
        UiEvents.Instance.OnSubscriptionStatusChanged(LicenseType.NONE);
        UiEvents.Instance.OnLicenseAdded(false);
        return new Tuple<bool, string>(true, message);
    }

    public async Task<Tuple<bool, string>> DeactivateTrialKey(string trialKey)
    {
        // On success only the trial key is removed; the shared instance id stays stored.
        var response = await post("deactivate", "licenseKey", trialKey, "instanceId", GetLicenseInstanceId());
        bool success = (int)response.StatusCode == 210;
        if (success)
        {
            RemoveTrialPlayerPrefData();
        }
        return new Tuple<bool, string>(success, readMessage(await response.Content.ReadAsStringAsync()));
    }

    public async Task<Tuple<bool, string>> CheckLicense()
    {
        var response = await post("check-license", "licenseKey", GetLicenseKey(), "instanceId", GetLicenseInstanceId());
        return new Tuple<bool, string>((int)response.StatusCode == 210, readMessage(await response.Content.ReadAsStringAsync()));
    }

    /// <summary>
    /// The middleware's status code for this key's trial.
    /// </summary>
    public async Task<int> WasThereTrial()
    {
        var response = await post("trial-status", "licenseKey", GetLicenseKey());
        // The raw status is returned, not mapped to success or failure.
        return (int)response.StatusCode;
    }

    public Task<HttpResponseMessage> StartFreeTrial()
    {
        // The raw response is returned; unlike activation, nothing is stored and no event is
        // raised.
        return post("start-trial", "licenseKey", GetLicenseKey(), "instanceId", GetLicenseInstanceId());
    }

    public static async Task<string[]> GetSupportedSdkVersions()
    {
        var response = await NetworkController.Get(NetworkController.LICENSE_MIDDLEWARE_URL + "/supported-sdk-versions");
        // This check uses IsSuccessStatusCode, so any 2xx, 210 included, passes; other codes give
        // an empty array.
        if (!response.IsSuccessStatusCode)
        {
            return new string[] { };
        }
        return JsonConvert.DeserializeObject<string[]>(await response.Content.ReadAsStringAsync());
    }

    private static Task<HttpResponseMessage> post(string endpoint, params string[] fieldsAndValues)
    {
        var fields = new List<KeyValuePair<string, string>>();
        // The list must hold name, value pairs, since i + 1 is read each step; post("x", "a", "1",
        // "b", "2") sends a=1 and b=2.
        for (int i = 0; i < fieldsAndValues.Length; i += 2)
        {
            fields.Add(new KeyValuePair<string, string>(fieldsAndValues[i], fieldsAndValues[i + 1]));
        }
        return NetworkController.Post(NetworkController.LICENSE_MIDDLEWARE_URL + "/" + endpoint, new FormUrlEncodedContent(fields), 3, 50000);
    }

    /// <summary>
    /// The middleware answers JSON with a "message"; any other body is the message itself.
    /// </summary>
    private static string readMessage(string text)
    {
        try
        {
            // {"message":"ok"} gives ok; {"a":1} has no message, so the whole text comes back;
            // plain text fails to parse and is returned as it is.
            return JObject.Parse(text)["message"]?.ToString() ?? text;
        }
        catch (JsonException)
        {
            return text;
        }
    }
}
