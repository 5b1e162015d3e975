/*
 * Shows one battle-log row. Render replaces the label with the formatted sentence for an event,
 * and Text reads it back, returning empty when no label is assigned.
 */
using Expedition.Client.Core;
using TMPro;
using UnityEngine;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class CombatEventRowView : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI text;

        public string Text => text != null ? text.text : string.Empty;

        public void Render(CombatEventData combatEvent)
        {
            if (text != null) text.text = CombatEventPresentation.Format(combatEvent);
        }
    }
}
