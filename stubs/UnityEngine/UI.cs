// Stand-in for the Unity engine (not the engine): UnityEvents, the EventSystem, the uGUI components and
// TextMeshPro as plain state. Nothing is drawn and nothing is laid out; the engine's renderer is not rebuilt.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        /// <summary>Nothing is laid out here, so there is nothing to bring up to date.</summary>
        public static void ForceUpdateCanvases() { }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Listeners added at run time; Instantiate does not copy them.</summary>
    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (var call in _calls.ToArray()) call(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void Invoke(T0 arg0) { foreach (var call in _calls.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>UI components bring a RectTransform with them.</summary>
    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        private void OnEnable() => current = this;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public float fillAmount = 1f;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f),
        };
    }

    public class Selectable : UIBehaviour
    {
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public bool interactable = true;
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        /// <summary>Stand-in only: a player's click, which, as in the engine, an inactive or
        /// non-interactable button ignores.</summary>
        public void Click()
        {
            if (isActiveAndEnabled && interactable) onClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        public float value;
    }

    public class ScrollRect : UIBehaviour
    {
        public float verticalNormalizedPosition = 1f;
    }

    public class LayoutElement : UIBehaviour
    {
        public float minWidth = -1f, preferredWidth = -1f, preferredHeight = -1f, flexibleWidth = -1f;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset();
        public float spacing;
        public bool childControlWidth = true, childControlHeight = true, childForceExpandWidth = true, childForceExpandHeight = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
}

namespace TMPro
{
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextAlignmentOptions { TopLeft, Center }
    public enum FontStyles { Normal, Bold }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextOverflowModes overflowMode;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;

        /// <summary>A plain estimate, since nothing is rendered: a character is half the font size wide, a
        /// line 1.2 times the font size high, and lines wrap at width.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float charWidth = fontSize * 0.5f, widest = 0f;
            int lines = 0;
            foreach (var line in (text ?? "").Split('\n'))
            {
                float w = line.Length * charWidth;
                widest = Mathf.Max(widest, width > 0f ? Mathf.Min(w, width) : w);
                lines += width > 0f ? Mathf.Max(1, Mathf.CeilToInt(w / width)) : 1;
            }
            return new Vector2(widest, lines * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class SubmitEvent : UnityEvent<string> { }
        public string text = "";
        public SubmitEvent onSubmit = new SubmitEvent();
        public bool isFocused { get; private set; }
        public void ActivateInputField() => isFocused = true;
    }
}
