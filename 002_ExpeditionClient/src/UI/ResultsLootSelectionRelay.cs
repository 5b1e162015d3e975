/*
 * Relays a uGUI select event on a button to exactly one target: a ResultsLootRowView through
 * NotifySelection, or a plain callback, whichever Configure overload ran last.
 */
namespace Expedition.Client.UI
{
    using System;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    [DisallowMultipleComponent]
    public sealed class ResultsLootSelectionRelay : MonoBehaviour, ISelectHandler
    {
        private ResultsLootRowView owner;
        private Button control;
        private Action<Button> selected;

        public void Configure(ResultsLootRowView row, Button button)
        {
            owner = row;
            control = button;
            // Cleared so a relay reconfigured for a row stops calling a callback set earlier.
            selected = null;
        }

        public void Configure(Button button, Action<Button> onSelected)
        {
            owner = null;
            control = button;
            selected = onSelected;
        }

        public void OnSelect(BaseEventData eventData)
        {
            if (owner != null) owner.NotifySelection(control);
            else selected?.Invoke(control);
        }
    }
}
