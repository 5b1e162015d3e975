/*
 * Fills one reusable chip from a StatusData: a paper skin, ink-colored text, a label with stack
 * count, a number, an icon resolved through CombatConditionIcons with a serialized sprite as
 * fallback, and tooltip text. Every reference is optional, and a null status clears all text.
 */
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    /// <summary>Compact timed battle-state plaque.</summary>
    [DisallowMultipleComponent]
    public sealed class CombatStatusChipView : MonoBehaviour
    {
        // References wired on the reused prefab.
        [SerializeField] private TextMeshProUGUI label;
        [SerializeField] private TextMeshProUGUI duration;
        [SerializeField] private RawImage icon;
        [SerializeField] private Image fallbackIcon;
        [SerializeField] private Sprite statusIcon;
        [SerializeField] private HoverTooltipTrigger tooltip;

        public void Render(StatusData status, HoverTooltipView tooltipView)
        {
            CombatPresentationTheme.Paper(GetComponent<Image>());
            if (label != null) label.color = ParchmentUiTheme.Ink;
            if (duration != null) duration.color = ParchmentUiTheme.MutedInk;
            if (label != null)
                label.text = status != null
                    ? status.label + (status.stacks > 1 ? " ×" + status.stacks : string.Empty)
                    : string.Empty;
            if (duration != null)
            {
                // Shields show their capacity, and other kinds show the larger of remaining_turns
                // and remaining (0 and 2 give "2"); zero or negative leaves the text blank.
                int value = status == null ? 0
                    : status.kind == "shield" ? status.capacity
                    : Mathf.Max(status.remaining_turns, status.remaining);
                duration.text = value > 0 ? value.ToString() : string.Empty;
            }
            if (icon != null)
            {
                icon.texture = CombatConditionIcons.Resolve(status);
                icon.enabled = icon.texture != null;
            }
            if (fallbackIcon != null)
            {
                fallbackIcon.sprite = statusIcon;
                // The fallback sprite shows only when there is no RawImage or no resolved texture.
                fallbackIcon.gameObject.SetActive(icon == null || icon.texture == null);
            }
            // The view is rebound on every render, and a null status sets empty tooltip text.
            if (tooltip != null) { tooltip.SetView(tooltipView); tooltip.SetText(status != null ? status.description : string.Empty); }
        }
    }
}
