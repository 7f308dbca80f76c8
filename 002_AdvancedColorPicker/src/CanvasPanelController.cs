using UnityEngine;

/// <summary>
/// Shows or hides a panel through its canvas group, so its objects stay active and can still be
/// looked up and updated while it is hidden.
/// </summary>
public class CanvasPanelController : MonoBehaviour
{
    public void Show()
    {
        setVisible(true);
    }

    public void Hide()
    {
        setVisible(false);
    }

    private void setVisible(bool visible)
    {
        CanvasGroup group = GetComponent<CanvasGroup>() ?? gameObject.AddComponent<CanvasGroup>();
        group.alpha = visible ? 1 : 0;
        group.interactable = visible;
        group.blocksRaycasts = visible;
    }
}
