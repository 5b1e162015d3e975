/*
 * Routes the input module's Cancel action to one panel at a time. Bound components join a static
 * scope list in registration order, and only the newest active scope handles Cancel. handledFrame
 * caps handling at once per frame across all instances. Binding is repeated every Update, so a
 * replaced EventSystem or cancel action is picked up. An expanded TMP dropdown inside the owner is
 * closed before the handler runs.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class UguiCancelInput : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances; a later entry counts as the topmost panel.
        /// </summary>
        private static readonly List<UguiCancelInput> scopes = new List<UguiCancelInput>();
        private static int handledFrame = -1;
        private MonoBehaviour owner;
        private ICancelHandler handler;
        private InputAction action;

        /// <summary>Routes the UI input module's Cancel action to the owner's ICancelHandler.</summary>
        public static void Bind(MonoBehaviour owner)
        {
            // Reuses an existing component so repeated binding never adds duplicates.
            var input = owner.GetComponent<UguiCancelInput>(); if (input == null) input = owner.gameObject.AddComponent<UguiCancelInput>();
            input.owner = owner; input.handler = owner as ICancelHandler;
            input.Register(); input.BindAction();
        }

        /// <summary>
        /// Runs at load and clears static state that would otherwise survive when domain reload is
        /// disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetScopes()
        {
            foreach (var scope in scopes) if (scope != null) scope.UnbindAction();
            scopes.Clear(); handledFrame = -1;
        }

        private void OnEnable() { Register(); BindAction(); }

        private void OnDisable()
        {
            // A re-enabled panel rejoins at the end of the list and so becomes topmost.
            scopes.Remove(this);
            UnbindAction();
        }

        private void Update() { Register(); BindAction(); }

        private void Register()
        {
            // Registers only owners that implement ICancelHandler.
            if (owner != null && handler != null && !scopes.Contains(this)) scopes.Add(this);
        }

        private void BindAction()
        {
            var eventSystem = EventSystem.current;
            var input = eventSystem != null ? eventSystem.GetComponent<InputSystemUIInputModule>() : null;
            var next = input != null && input.cancel != null ? input.cancel.action : null;
            // Skipping an unchanged action prevents subscribing Cancel twice.
            if (next == action) return;
            UnbindAction(); action = next; if (action != null) action.performed += Cancel;
        }

        private void UnbindAction()
        {
            if (action != null) action.performed -= Cancel; action = null;
        }

        private void Cancel(InputAction.CallbackContext context)
        {
            var eventSystem = EventSystem.current;
            if (owner == null || !owner.isActiveAndEnabled || handler == null || eventSystem == null ||
                !eventSystem.sendNavigationEvents || handledFrame == Time.frameCount) return;
            // Walks from the newest entry. The first live scope decides: if it is not this one,
            // another panel is on top.
            for (var i = scopes.Count - 1; i >= 0; i--)
            {
                var scope = scopes[i]; if (scope == null || scope.owner == null || !scope.owner.isActiveAndEnabled) continue;
                if (scope != this) return; break;
            }
            // An open dropdown uses up the cancel, so the panel stays open.
            foreach (var dropdown in owner.GetComponentsInChildren<TMP_Dropdown>())
                if (dropdown.IsExpanded) { handledFrame = Time.frameCount; dropdown.Hide(); return; }
            var selected = eventSystem.currentSelectedGameObject;
            // The input module already sends Cancel to the selected object, so calling the handler
            // here as well would run it twice.
            if (selected != null && selected.GetComponent<ICancelHandler>() == handler) return;
            handledFrame = Time.frameCount;
            handler.OnCancel(new BaseEventData(eventSystem));
        }
    }
}
