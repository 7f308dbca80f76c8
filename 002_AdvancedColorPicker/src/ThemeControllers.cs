using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum ImageColorOptions
{
    Primary,
    Secondary
}

/// <summary>
/// Paints this object's image in the theme colour its option names.
/// </summary>
public class ImageThemeColorController : MonoBehaviour
{
    public ImageColorOptions ImageColorOption;

    public void ThemeChanged()
    {
        ThemeData theme = AltTesterDesktopController.Instance.ThemeData;
        GetComponent<Image>().color = ImageColorOption == ImageColorOptions.Primary ? theme.PrimaryColor : theme.SecondaryColor;
    }
}

/// <summary>
/// Paints this object's text in the theme's text colour, unless a script gave it a colour of its
/// own (CustomFontColor).
/// </summary>
public class TextThemeController : MonoBehaviour
{
    public bool CustomFontColor;

    public void ThemeChanged()
    {
        if (!CustomFontColor)
        {
            GetComponent<TMP_Text>().color = AltTesterDesktopController.Instance.ThemeData.TextColor;
        }
    }
}
