// Stand-in for the Unity engine API (UnityEngine.CanvasGroup, UnityEngine.UI, UnityEngine.EventSystems, TMPro, and the
// imported-but-unused UnityEngine.Networking and Michsky.UI.ModernUIPack), written for this
// project's scripts.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        /// <summary>A press reaches onClick only while the button is shown, enabled and interactable.</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (enabled && gameObject.activeInHierarchy && interactable)
            {
                onClick.Invoke();
            }
        }

        public class ButtonClickedEvent : UnityEvent
        {
        }
    }

    public class Toggle : Selectable
    {
        bool on;

        public ToggleEvent onValueChanged { get; } = new ToggleEvent();

        public ToggleGroup group { get; set; }

        public bool isOn
        {
            get => on;
            // group is never consulted here, so switching one toggle on leaves the others in its
            // group as they are. In Unity, the group switches them off.
            set
            {
                if (on != value)
                {
                    on = value;
                    onValueChanged.Invoke(value);
                }
            }
        }

        public class ToggleEvent : UnityEvent<bool>
        {
        }
    }

    public class ToggleGroup : Behaviour
    {
    }

    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Image : Graphic
    {
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem)
            : base(eventSystem)
        {
        }
    }

    public class EventSystem : Behaviour
    {
        public static EventSystem current { get; set; }
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public static class TMP_Settings
    {
        static readonly Lazy<TMP_FontAsset> font = new Lazy<TMP_FontAsset>(() => new TMP_FontAsset { name = "Default" });
        public static TMP_FontAsset defaultFontAsset => font.Value;
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";

        public TMP_FontAsset font { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        TMP_FontAsset fontAssetValue;

        public string text { get; set; } = "";
        public SubmitEvent onEndEdit { get; } = new SubmitEvent();

        public TMP_Text textComponent { get; set; }

        public TMP_FontAsset fontAsset
        {
            get => fontAssetValue;
            set
            {
                fontAssetValue = value;
                if (textComponent != null)
                {
                    textComponent.font = value;
                }
            }
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }
    }
}

namespace UnityEngine.Networking
{
    /// <summary>Imported by the scripts but not used.</summary>
    public class UnityWebRequest
    {
    }
}

namespace Michsky.UI.ModernUIPack
{
    /// <summary>Imported by the scripts but not used.</summary>
    public class ButtonManager
    {
    }
}
