/*
 * Handles clicks on a locked feature by showing the pro banner of the first ConnectionController
 * found and flashing it a light disabled colour; a coroutine then sets the banner to the warning
 * colour 0.2 seconds later.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class LockedFeatureController : MonoBehaviour, IPointerClickHandler
{
    public void OnPointerClick(PointerEventData eventData)
    {
        GameObject probanner = FindObjectOfType<ConnectionController>().ProBanner;
        probanner.SetActive(true);
        probanner.GetComponent<Image>().color = AltTesterDesktopController.Instance.ThemeData.DisableBackgroundColorLight;
        StartCoroutine(resetColor());
    }

    private System.Collections.IEnumerator resetColor()
    {
        yield return new WaitForSeconds(0.2f);
        FindObjectOfType<ConnectionController>().ProBanner.GetComponent<Image>().color = AltTesterDesktopController.Instance.ThemeData.WarningColor;

    }
}
