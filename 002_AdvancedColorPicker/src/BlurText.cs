/*
 * Blurs input-field text for FREEMIUM licences. Font assets are cached in static fields shared by
 * all instances; Start subscribes to subscription changes, then applies the current licence type
 * at once, and each change swaps the font of the TMP_InputField components under this object.
 */
using TMPro;
using UnityEngine;

public class BlurText : MonoBehaviour
{
    private static TMP_FontAsset blurFontAsset;
    private static TMP_FontAsset defaultFontAsset;

    void Start()
    {
        if (blurFontAsset == null)
        {
            blurFontAsset = Resources.Load("Fonts/Font_Blur", typeof(TMP_FontAsset)) as TMP_FontAsset;
        }
        if (defaultFontAsset == null)
        {
            defaultFontAsset = TMP_Settings.defaultFontAsset;
        }

        UiEvents.Instance.SubscriptionStatusChanged += onSubscriptionStatusChanged;
        Nornenor.ZalviBex.Server.LicenseType type = SubscriptionController.GetCapabilities().LicenseType;
        onSubscriptionStatusChanged(type);
    }

    protected void OnDestroy()
    {
        UiEvents.Instance.SubscriptionStatusChanged -= onSubscriptionStatusChanged;
    }

    private void onSubscriptionStatusChanged(Nornenor.ZalviBex.Server.LicenseType licenseType)
    {
        foreach (TMP_InputField field in base.gameObject.GetComponentsInChildren<TMP_InputField>())
        {
             // Any licence type other than FREEMIUM gets the default font back.
             field.fontAsset = licenseType == Nornenor.ZalviBex.Server.LicenseType.FREEMIUM ? blurFontAsset : defaultFontAsset;
        }
    }
}
