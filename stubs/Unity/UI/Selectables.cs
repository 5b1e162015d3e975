// Stand-in for uGUI's selectables (Selectable, Button, Slider, Scrollbar) and ScrollRect. Not Unity's
// code: no input is read and no transition is drawn. Values are stored, events invoke their listeners,
// and tests press a button through the internal Button.Click and set a slider through its internal
// value setter.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        internal static ColorBlock Default => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
            selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            disabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    [Serializable]
    public struct Navigation
    {
        /// <summary>
        /// Unity's Navigation.Mode also has Horizontal and Vertical members, which this stub leaves
        /// out along with Automatic.
        /// </summary>
        [Flags]
        public enum Mode { None = 0, Explicit = 4 }

        // Unity's default mode, Automatic, has the value 3.
        internal const Mode Automatic = (Mode)3;

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour
    {
        public enum Transition { None = 0, ColorTint = 1 }

        [SerializeField] private Navigation m_Navigation = new Navigation { mode = Navigation.Automatic };
        [SerializeField] private Transition m_Transition = Transition.ColorTint;
        [SerializeField] private ColorBlock m_Colors = ColorBlock.Default;
        [SerializeField] private Graphic m_TargetGraphic;
        [SerializeField] private bool m_Interactable = true;

        public Navigation navigation { get => m_Navigation; set => m_Navigation = value; }
        public Transition transition { get => m_Transition; set => m_Transition = value; }
        public ColorBlock colors { get => m_Colors; set => m_Colors = value; }
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                // A selectable that stops being interactable loses the selection, as in Unity.
                var events = EventSystem.current;
                if (!value && events != null && events.currentSelectedGameObject == gameObject)
                    events.SetSelectedGameObject(null);
            }
        }

        public virtual bool IsInteractable() => m_Interactable && GroupsAllowInteraction();

        public virtual void Select()
        {
            var events = EventSystem.current;
            if (events == null) return;
            events.SetSelectedGameObject(gameObject);
        }

        // An enabled CanvasGroup with interactable off on this object or a parent blocks interaction.
        private bool GroupsAllowInteraction()
        {
            // Unlike Unity, this checks only the first CanvasGroup on each object and always walks
            // up to the root. Unity checks every CanvasGroup on an object and stops at a group
            // with ignoreParentGroups set.
            for (var t = transform; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.interactable) return false;
            }
            return true;
        }

        // What a pointer press does to a selectable: it takes the selection when it can.
        internal void StandInPointerSelect()
        {
            var events = EventSystem.current;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && events != null)
                events.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
            public ButtonClickedEvent() { }
        }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        // A left click on the button, as the event system delivers it: pointer down (the button takes
        // the selection), pointer up, then onClick, only while the button is active and interactable.
        // Returns whether onClick was invoked.
        internal bool Click()
        {
            if (!IsActive() || !IsInteractable()) return false;
            var data = StandInUIEvents.Pointer();
            StandInUIEvents.Execute<IPointerDownHandler>(gameObject, data, StandInUIEvents.PointerDownTrigger, (h, d) => h.OnPointerDown((PointerEventData)d));
            StandInPointerSelect();
            StandInUIEvents.Execute<IPointerUpHandler>(gameObject, data, StandInUIEvents.PointerUpTrigger, (h, d) => h.OnPointerUp((PointerEventData)d));
            if (!IsActive() || !IsInteractable()) return false;
            m_OnClick?.Invoke();
            return true;
        }
    }

    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
            public SliderEvent() { }
        }

        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private bool m_WholeNumbers;
        [SerializeField] private float m_Value;
        [SerializeField] private SliderEvent m_OnValueChanged = new SliderEvent();

        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, true); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, true); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value, true); } }
        public SliderEvent onValueChanged => m_OnValueChanged;

        // The internal setter is what dragging the handle does: it clamps and notifies.
        public virtual float value
        {
            get => m_Value;
            internal set => Set(value, true);
        }

        public virtual void SetValueWithoutNotify(float input) { Set(input, false); }

        private void Set(float input, bool notify)
        {
            float lo = Math.Min(m_MinValue, m_MaxValue), hi = Math.Max(m_MinValue, m_MaxValue);
            float next = Mathf.Clamp(input, lo, hi);
            if (m_WholeNumbers) next = (float)Math.Round(next);
            if (m_Value == next) return;
            m_Value = next;
            if (notify) m_OnValueChanged?.Invoke(next);
        }
    }

    /// <summary>
    /// This stub carries nothing beyond Selectable, while Unity's Scrollbar has value, size,
    /// numberOfSteps and onValueChanged.
    /// </summary>
    public class Scrollbar : Selectable { }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        [SerializeField] private RectTransform m_Content;
        [SerializeField] private RectTransform m_Viewport;
        [SerializeField] private Scrollbar m_VerticalScrollbar;
        [SerializeField] private bool m_Horizontal = true;
        [SerializeField] private bool m_Vertical = true;
        [SerializeField] private float verticalPosition = 1f;
        [NonSerialized] internal int stopMovementCount;

        /// <summary>
        /// These three setters are internal here, while Unity's are public.
        /// </summary>
        public RectTransform content { get => m_Content; internal set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; internal set => m_Viewport = value; }
        public Scrollbar verticalScrollbar { get => m_VerticalScrollbar; internal set => m_VerticalScrollbar = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }

        /// <summary>
        /// This only stores the value, so it reads back exactly what was set. Unity's getter
        /// derives it from the content and viewport bounds, and its setter moves the content.
        /// </summary>
        public float verticalNormalizedPosition
        {
            get => verticalPosition;
            set => verticalPosition = value;
        }

        /// <summary>
        /// This counts calls instead of zeroing the scroll velocity as Unity does.
        /// </summary>
        public virtual void StopMovement() { stopMovementCount++; }
    }
}
