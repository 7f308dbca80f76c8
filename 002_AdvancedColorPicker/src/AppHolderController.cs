using System;
using Nornenor.ZalviBex.Server;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// One item of the app list. Its connect button selects the app (Instance) and runs the action the
/// list hands it.
/// </summary>
public class AppHolderController : MonoBehaviour
{
    public static AppHolderController Instance;

    public TMP_Text NameText;
    public TMP_Text StatusText;
    public Button ConnectionButton;

    public string AppId { get; private set; }
    public string Name { get; private set; }
    public GameEngine GameEngine { get; set; }
    private ConnectedAppTags tags;
    private TMP_Text connectionButtonText;
    private bool interactableInList;

    public void Init(ConnectedAppTags tags, UnityAction onConnect, bool interactable, LicenseType licenseType)
    {
        this.tags = tags;
        AppId = tags.AppId;
        Name = tags.Name;
        GameEngine = Enum.TryParse(tags.GameEngine, true, out GameEngine gameEngine) ? gameEngine : GameEngine.UNKNOWN;
        connectionButtonText = ConnectionButton.GetComponentInChildren<TMP_Text>();
        NameText.text = string.Format("{0} ({1}, {2})", tags.Name, tags.Platform, tags.AppId);
        ConnectionButton.onClick.AddListener(() =>
        {
            Instance = this;
            onConnect?.Invoke();
        });
        interactableInList = interactable;
        SetConnectionButtonInteractability(interactable);
        UpdateStatusText();
    }

    /// <summary>
    /// While the list is locked the selected item stays pressable, so a second press aborts its
    /// connection; an item the list created disabled stays disabled when the list is unlocked.
    /// </summary>
    public void SetConnectionButtonInteractability(bool interactable)
    {
        ConnectionButton.interactable = interactableInList && (interactable || Instance == this);
    }

    public void SetTextForConnectionButton(string text)
    {
        connectionButtonText.text = text;
    }

    public void UpdateStatusText()
    {
        if (tags.OlderVersion)
        {
            StatusText.text = "Older SDK version";
        }
        else
        {
            StatusText.text = (GameEngine == GameEngine.UNKNOWN ? "Checking engine" : GameEngine.ToString()) + (tags.IsInBackground ? ", in background" : "");
        }
    }
}
