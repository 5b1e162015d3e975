// Stand-in for uGUI's UnityEngine.EventSystems as the client uses it. Not Unity's code: no input is
// read and nothing is raycast; selection and handler dispatch are real, and tests drive pointer
// events through the internal StandInUIEvents helper.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
        protected virtual void OnEnable() { }
    }

    public abstract class AbstractEventData
    {
        internal bool used;
        public virtual void Use() { used = true; }
    }

    public class BaseEventData : AbstractEventData
    {
        internal readonly EventSystem eventSystem;
        public BaseEventData(EventSystem eventSystem) { this.eventSystem = eventSystem; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        internal PointerEventData(EventSystem eventSystem, Vector2 position, InputButton button = InputButton.Left)
            : base(eventSystem)
        {
            this.position = position;
            this.button = button;
        }

        /// <summary>
        /// Setters are internal in this stub, where Unity's PointerEventData lets any code set
        /// button, delta and position.
        /// </summary>
        public InputButton button { get; internal set; }
        public Vector2 delta { get; internal set; }
        public Vector2 position { get; internal set; }
    }

    public enum EventTriggerType { PointerEnter = 0, PointerExit = 1, Select = 9, Deselect = 10 }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerMoveHandler : IEventSystemHandler { void OnPointerMove(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }

    public class BaseInput : UIBehaviour
    {
        /// <summary>
        /// Fixed in this stub, unlike Unity's BaseInput, which returns the IME composition string
        /// from Input.
        /// </summary>
        public virtual string compositionString => "";
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        [NonSerialized] private BaseInput cachedInput;

        public BaseInput input
        {
            get
            {
                // Takes the first BaseInput on the object or adds one; Unity first returns
                // inputOverride when one is set, which this stub does not offer.
                if (cachedInput == null)
                    cachedInput = GetComponent<BaseInput>() ?? gameObject.AddComponent<BaseInput>();
                return cachedInput;
            }
        }
    }

    public class EventSystem : UIBehaviour
    {
        // Enabled event systems in enable order; the most recently enabled one is current.
        private static readonly List<EventSystem> enabledSystems = new List<EventSystem>();

        [SerializeField] private bool m_sendNavigationEvents = true;
        [NonSerialized] private GameObject selected;
        [NonSerialized] private bool selecting;

        public static EventSystem current
        {
            get
            {
                // Unlike this stub, Unity makes current the first of its enabled systems (new ones
                // are appended) unless code assigns current, which has no setter here.
                enabledSystems.RemoveAll(s => s == null);
                return enabledSystems.Count > 0 ? enabledSystems[enabledSystems.Count - 1] : null;
            }
        }

        public bool sendNavigationEvents { get => m_sendNavigationEvents; set => m_sendNavigationEvents = value; }

        public GameObject currentSelectedGameObject => selected;

        public BaseInputModule currentInputModule
        {
            get
            {
                var module = GetComponent<BaseInputModule>();
                // Looked up on each read in this stub; Unity returns the module the event system
                // activated during its own update, so there it stays null before one runs.
                return module != null && module.isActiveAndEnabled ? module : null;
            }
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (selecting)
            {
                Debug.LogError("Attempting to select " + (selected != null ? selected.name : "null") + " while already selecting an object.");
                return;
            }
            selecting = true;
            try
            {
                if (selected == this.selected) return;
                var data = new BaseEventData(this);
                var previous = this.selected;
                if (previous != null)
                    StandInUIEvents.Execute<IDeselectHandler>(previous, data, EventTriggerType.Deselect, (h, d) => h.OnDeselect(d));
                this.selected = selected;
                if (selected != null)
                    StandInUIEvents.Execute<ISelectHandler>(selected, data, EventTriggerType.Select, (h, d) => h.OnSelect(d));
            }
            finally { selecting = false; }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            enabledSystems.Remove(this);
            enabledSystems.Add(this);
        }

        private void OnDisable() { enabledSystems.Remove(this); }

        internal static void ResetStandIn() { enabledSystems.Clear(); }
    }

    public class EventTrigger : MonoBehaviour
    {
        [Serializable]
        public class TriggerEvent : UnityEvent<BaseEventData>
        {
            public TriggerEvent() { }
        }

        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerEnter;
            public TriggerEvent callback = new TriggerEvent();
        }

        [SerializeField] private List<Entry> m_Delegates;

        public List<Entry> triggers
        {
            get { return m_Delegates ??= new List<Entry>(); }
        }

        internal bool Run(EventTriggerType id, BaseEventData data)
        {
            bool any = false;
            if (m_Delegates == null) return false;
            foreach (var entry in m_Delegates.ToArray())
            {
                if (entry == null || entry.eventID != id || entry.callback == null) continue;
                entry.callback.Invoke(data);
                any = true;
            }
            return any;
        }
    }

    // Dispatch of UI events to handler components, as Unity's event system would send them. Tests
    // use it to make pointer events; Button, Selectable and EventSystem use it internally.
    internal static class StandInUIEvents
    {
        internal const EventTriggerType PointerDownTrigger = (EventTriggerType)2;
        internal const EventTriggerType PointerUpTrigger = (EventTriggerType)3;
        internal const EventTriggerType CancelTrigger = (EventTriggerType)16;

        internal static PointerEventData Pointer(Vector2 position = default, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
            => new PointerEventData(EventSystem.current, position, button);

        internal static bool PointerEnter(GameObject target, PointerEventData data = null)
            => Execute<IPointerEnterHandler>(target, data ?? Pointer(), EventTriggerType.PointerEnter, (h, d) => h.OnPointerEnter((PointerEventData)d));

        internal static bool PointerExit(GameObject target, PointerEventData data = null)
            => Execute<IPointerExitHandler>(target, data ?? Pointer(), EventTriggerType.PointerExit, (h, d) => h.OnPointerExit((PointerEventData)d));

        internal static bool PointerMove(GameObject target, PointerEventData data = null)
            => Execute<IPointerMoveHandler>(target, data ?? Pointer(), null, (h, d) => h.OnPointerMove((PointerEventData)d));

        // Down and up bubble to the first object in the parent chain that handles them, as in Unity.
        internal static GameObject PointerDown(GameObject target, PointerEventData data = null)
            => ExecuteHierarchy<IPointerDownHandler>(target, data ?? Pointer(), PointerDownTrigger, (h, d) => h.OnPointerDown((PointerEventData)d));

        internal static GameObject PointerUp(GameObject target, PointerEventData data = null)
            => ExecuteHierarchy<IPointerUpHandler>(target, data ?? Pointer(), PointerUpTrigger, (h, d) => h.OnPointerUp((PointerEventData)d));

        internal static bool Cancel(GameObject target, BaseEventData data = null)
            => Execute<ICancelHandler>(target, data ?? new BaseEventData(EventSystem.current), CancelTrigger, (h, d) => h.OnCancel(d));

        // Sends to every active, enabled component of the target that implements T (and to its
        // EventTriggers' entries for the trigger type); a handler's exception is logged.
        internal static bool Execute<T>(GameObject target, BaseEventData data, EventTriggerType? trigger, Action<T, BaseEventData> send) where T : class
        {
            if (target == null || !target.activeInHierarchy) return false;
            bool handled = false;
            foreach (var component in target.GetComponentsInChildren<Component>(true))
            {
                if (component == null || component.gameObject != target) continue;
                if (component is Behaviour behaviour && !behaviour.isActiveAndEnabled) continue;
                if (component is T handler)
                {
                    handled = true;
                    try { send(handler, data); }
                    catch (Exception e) { Debug.LogException(e); }
                }
                if (trigger.HasValue && component is EventTrigger eventTrigger)
                    handled |= eventTrigger.Run(trigger.Value, data);
            }
            return handled;
        }

        internal static GameObject ExecuteHierarchy<T>(GameObject target, BaseEventData data, EventTriggerType? trigger, Action<T, BaseEventData> send) where T : class
        {
            for (var t = target != null ? target.transform : null; t != null; t = t.parent)
                if (Execute(t.gameObject, data, trigger, send)) return t.gameObject;
            return null;
        }
    }
}
