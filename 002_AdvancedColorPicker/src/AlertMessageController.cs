/*
 * Shows a short text alert next to the mouse pointer and hides it again after a delay. Awake
 * caches the RectTransforms of the alert container and of its parent, then hides the panel.
 * ShowAlert sets the text and shows the panel. It then sizes the container from the message length
 * and moves it to the offset mouse position, converted into the parent's local space. Finally it
 * starts a coroutine that hides the panel once the delay has passed.
 */
using Michsky.UI.ModernUIPack;
using UnityEngine;
using UnityEngine.UI;

public class AlertMessageController : MonoBehaviour
{
    public CanvasPanelController AlertMessagePanel;
    public GameObject AlertMessageContainer;
    public TMPro.TMP_Text AlertMessageText;
    public float DefaultDisplayTime = 1f;

    private RectTransform parentPanelRect;
    private RectTransform alertContainerRect;

    protected void Awake()
    {
        this.parentPanelRect = AlertMessageContainer.transform.parent.GetComponent<RectTransform>();
        this.alertContainerRect = AlertMessageContainer.GetComponent<RectTransform>();
        AlertMessagePanel.Hide();
    }

    public void ShowTextCopiedAlert()
    {
        ShowAlert("Copied!");
    }

    /// <summary>
    /// A displayTime of zero or less makes the coroutine fall back to DefaultDisplayTime.
    /// </summary>
    public void ShowAlert(string message, float displayTime = 0)
    {
        // Change text
        AlertMessageText.text = message;

        // Show alert
        AlertMessagePanel.Show();

        // Show alert at mouse position
        float marginTop = Screen.height * 0.02f;
        // The margins are fractions of the screen size, so the offset grows with the resolution:
        // on a 1920×1080 screen the alert sits 57.6 px right of and 21.6 px above the pointer.
        float marginLeft = Screen.width * 0.03f;

        alertContainerRect.sizeDelta = getAlertSizeBasedOnTextLength(message);

        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            parentPanelRect,
            Input.mousePosition + new Vector3(marginLeft, marginTop, 0),
            null,
            out var localPosition
        );

        alertContainerRect.localPosition = localPosition;

        // Start coroutine to hide alert
        StartCoroutine(hideAlertAfterDelay(displayTime));
    }

    System.Collections.IEnumerator hideAlertAfterDelay(float delay)
    {
        yield return new WaitForSeconds((delay > 0) ? delay : DefaultDisplayTime);
        AlertMessagePanel.Hide();
    }

    Vector2 getAlertSizeBasedOnTextLength(string message)
    {
        var messageSize = message.Length;
        // The width is ten units per character, clamped to 50–250. "Copied!" (7 characters) gives
        // 70×20. A 31-character message gives 310, clamped to 250, and a height of 40.
        var proportion = Mathf.Clamp(messageSize * 10, 50, 250);

        if (messageSize <= 30)
        {
            return new Vector2(proportion, 20);
        }
        else
        {
            return new Vector2(proportion, 40);
        }
    }
}
