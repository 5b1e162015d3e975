/*
 * Renders one combat ability as a clickable row and reports clicks together with the snapshot
 * revision it was drawn from. Render fills the name, description, icon, cooldown and tooltip from
 * an AbilityData. SetCompact switches between a tall row that shows the description and a short
 * row where the description is hidden and the cooldown moves into a badge. In regular mode
 * LateUpdate sizes the row to fit the wrapped description, and any change to the text or mode
 * resets lastTextWidth so that pass runs again. CombatActionLayout decides from the page size
 * whether rows should be compact and lays out the action container to match.
 */
using System;
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class CombatAbilityView : MonoBehaviour
    {
        [SerializeField] private Button button;
        [SerializeField] private RawImage icon;
        [SerializeField] private Image fallbackIcon;
        [SerializeField] private Sprite attackIcon;
        [SerializeField] private Sprite utilityIcon;
        [SerializeField] private TextMeshProUGUI abilityName;
        [SerializeField] private TextMeshProUGUI description;
        [SerializeField] private TextMeshProUGUI cooldown;
        [SerializeField] private HoverTooltipTrigger tooltip;

        /// <summary>
        /// Ability and revision from the latest Render. Click sends these, not whatever is current
        /// elsewhere.
        /// </summary>
        private AbilityData ability;
        private int revision;
        /// <summary>
        /// Width the text heights were last computed for. A value of -1 marks them stale, so the
        /// next LateUpdate recomputes.
        /// </summary>
        private float lastTextWidth = -1f;
        public Button Button => button;
        public string AbilityName => abilityName != null ? abilityName.text : string.Empty;
        public event Action<AbilityData, int> Selected;

        private void Awake()
        {
            if (button != null) button.onClick.AddListener(Click);
        }

        private void OnDestroy()
        {
            if (button != null) button.onClick.RemoveListener(Click);
        }

        private void LateUpdate()
        {
            // Compact rows hide the description and use fixed heights from SetCompact, so nothing
            // is measured here.
            if (compact || description == null || abilityName == null) return;
            float width = description.rectTransform.rect.width;
            // Skips zero width before the first layout pass and changes under half a pixel, so
            // heights are rebuilt only when wrapping can change.
            if (width <= 0f || Mathf.Abs(width - lastTextWidth) < .5f) return;
            LayoutElement textLayout = description.GetComponent<LayoutElement>();
            LayoutElement rootLayout = GetComponent<LayoutElement>();
            HorizontalLayoutGroup rootGroup = GetComponent<HorizontalLayoutGroup>();
            VerticalLayoutGroup content = description.transform.parent.GetComponent<VerticalLayoutGroup>();
            if (textLayout == null || rootLayout == null || rootGroup == null || content == null) return;
            // Width is recorded only after every layout component is found, so if one is missing
            // the pass retries next frame.
            lastTextWidth = width;
            // Measures the description wrapped at the current width. For example, 310 px wide text
            // needing three lines of about 20 px gives 60, rounded up so the last line isn't
            // clipped.
            textLayout.minHeight = textLayout.preferredHeight = Mathf.Ceil(description.GetPreferredValues(description.text, width, 0f).y);
            textLayout.maxHeight = float.MaxValue;
            // Content height is the title block plus the description plus one spacing gap and the
            // column's vertical padding. The row then takes the taller of that and the icon, plus
            // its own padding.
            float contentHeight = LayoutUtility.GetPreferredHeight((RectTransform)abilityName.transform.parent) + textLayout.preferredHeight + content.spacing + content.padding.vertical;
            float iconHeight = icon != null ? LayoutUtility.GetPreferredHeight(icon.rectTransform) : 0f;
            rootLayout.minHeight = rootLayout.preferredHeight = Mathf.Max(contentHeight, iconHeight) + rootGroup.padding.vertical;
            rootLayout.maxHeight = float.MaxValue;
        }

        public void SetCompact(bool value)
        {
            // The same mode again only refreshes the badge. Because compact starts false, a first
            // call with false returns here before anything is cached.
            if (compact == value) { UpdateCooldown(); return; }
            HorizontalLayoutGroup layout = GetComponent<HorizontalLayoutGroup>();
            LayoutElement iconLayout = icon.GetComponent<LayoutElement>();
            // Regular padding, spacing, font size and icon size are captured once, on the first
            // switch, so they can be restored when leaving compact mode.
            if (regularPadding == null)
            {
                regularPadding = layout.padding;
                regularSpacing = layout.spacing;
                regularFontSize = abilityName.fontSize;
                regularIconSize = iconLayout.preferredHeight;
            }
            compact = value;
            description.gameObject.SetActive(!value);
            layout.padding = value ? new RectOffset(6, 6, 6, 6) : regularPadding;
            layout.spacing = value ? 6f : regularSpacing;
            abilityName.fontSize = value ? 16f : regularFontSize;
            float size = value ? 48f : regularIconSize;
            // Min, preferred and max are all set, so the icon is a fixed 48 px square in compact
            // mode.
            iconLayout.preferredWidth = iconLayout.maxWidth = size; iconLayout.minWidth = size;
            iconLayout.preferredHeight = iconLayout.maxHeight = size; iconLayout.minHeight = size;
            LayoutElement content = abilityName.transform.parent.GetComponent<LayoutElement>();
            content.preferredHeight = content.minHeight = value ? 40f : 22f;
            content.maxHeight = float.MaxValue;
            LayoutElement root = GetComponent<LayoutElement>();
            // In compact mode the badge may raise this height afterwards, inside UpdateCooldown.
            root.preferredHeight = root.minHeight = value ? 64f : 78f;
            root.maxHeight = float.MaxValue;
            root.flexibleWidth = value ? 1f : 0f;
            // Forces LateUpdate to re-measure the description once it is visible again.
            lastTextWidth = -1f;
            UpdateCooldown();
        }

        /// <summary>
        /// busy disables the button whether or not the ability is available. tooltipAnchor is
        /// handed to the tooltip as its placement anchor and may be null.
        /// </summary>
        public void Render(AbilityData value, int snapshotRevision, bool busy, HoverTooltipView tooltipView, RectTransform tooltipAnchor = null)
        {
            lastTextWidth = -1f;
            ability = value;
            revision = snapshotRevision;
            if (abilityName != null) abilityName.text = value != null ? value.label : string.Empty;
            if (description != null) description.text = value != null ? value.description : string.Empty;
            if (cooldown != null)
            {
                int turns = value != null ? value.cooldown_remaining : 0;
                cooldown.text = turns > 0 ? turns.ToString() : string.Empty;
                cooldown.gameObject.SetActive(turns > 0);
            }
            // The loaded texture is shown when found. Otherwise the raw image is disabled and the
            // category sprite stands in: the utility sprite for "utility" and the attack sprite
            // for anything else.
            if (icon != null) icon.texture = value != null && !string.IsNullOrEmpty(value.icon) ? ClientContent.Load<Texture2D>(value.icon) : null;
            if (icon != null) icon.enabled = icon.texture != null;
            if (fallbackIcon != null)
            {
                fallbackIcon.sprite = value != null && value.category == "utility" ? utilityIcon : attackIcon;
                fallbackIcon.gameObject.SetActive(icon == null || icon.texture == null);
            }
            if (button != null) button.interactable = value != null && value.available && !busy;
            CombatPresentationTheme.Action(button, abilityName, description, cooldown, false);
            UpdateCooldown();
            if (tooltip != null)
            {
                tooltip.SetView(tooltipView);
                tooltip.SetPlacementAnchor(tooltipAnchor);
                int turns = value != null ? value.cooldown_remaining : 0;
                // The tooltip is the label followed by one of three texts. With cooldown_remaining
                // 2 it reads "Ready in 2 turns." plus the description. With 0 and available it is
                // just the description. Otherwise it is "Unavailable this turn." plus the
                // description. A null ability gives turns 0 and the unavailable text with an empty
                // description.
                tooltip.SetText((value != null ? value.label + "\n" : string.Empty) +
                    (turns > 0 ? (turns == 1
                        ? UiText.Get("combat.ability.ready_one", "Ready in {0} turn.\n{1}", turns, value.description)
                        : UiText.Get("combat.ability.ready_many", "Ready in {0} turns.\n{1}", turns, value.description))
                        : value != null && value.available ? value.description : UiText.Get("combat.ability.unavailable", "Unavailable this turn. {0}", value != null ? value.description : string.Empty)));
            }
        }

        private bool compact;
        private RectOffset regularPadding;
        private float regularSpacing, regularFontSize, regularIconSize;

        private CombatCooldownBadge cooldownBadge;

        /// <summary>
        /// The badge is added to this object on first use and hooked to the cooldown label and the
        /// description's parent column. Configure ignores later calls, so the setup runs once.
        /// Without both labels nothing happens.
        /// </summary>
        private void UpdateCooldown()
        {
            if (cooldown == null || description == null) return;
            if (cooldownBadge == null)
            {
                cooldownBadge = gameObject.AddComponent<CombatCooldownBadge>();
                cooldownBadge.Configure(cooldown, (RectTransform)description.transform.parent);
            }
            int turns = ability != null ? ability.cooldown_remaining : 0;
            cooldownBadge.Present(turns, compact, turns > 0 ? turns.ToString() : string.Empty);
        }

        private void Click()
        {
            // Availability is checked again at click time, so an enabled button cannot select an
            // ability that has since become unavailable.
            if (ability != null && ability.available) Selected?.Invoke(ability, revision);
        }
    }

    /// <summary>
    /// Chooses and applies the layout of the container that holds the ability rows.
    /// </summary>
    internal static class CombatActionLayout
    {
        /// <summary>
        /// Compact mode needs a short but wide page. 1280×720 qualifies. 800×600 does not, being
        /// under 850 wide. 1920×1080 does not, being over 800 tall.
        /// </summary>
        public static bool IsCompact(RectTransform page) => page != null && page.rect.height <= 800f && page.rect.width >= 850f;

        public static void Arrange(RectTransform actions, bool compact)
        {
            if (actions == null) return;
            ResponsiveLinearLayoutGroup layout = actions.GetComponent<ResponsiveLinearLayoutGroup>();
            // The first call swaps any VerticalLayoutGroup for a ResponsiveLinearLayoutGroup,
            // keeping its spacing and padding, or 6 and zero padding if none existed. Later calls
            // reuse it.
            if (layout == null)
            {
                VerticalLayoutGroup old = actions.GetComponent<VerticalLayoutGroup>();
                float spacing = old != null ? old.spacing : 6f; RectOffset padding = old != null ? old.padding : new RectOffset();
                // Destroyed immediately rather than at the end of the frame, so the old group is
                // gone before the new one is added in this same call.
                if (old != null) UnityEngine.Object.DestroyImmediate(old);
                layout = actions.gameObject.AddComponent<ResponsiveLinearLayoutGroup>();
                layout.spacing = spacing; layout.padding = padding; layout.childControlWidth = layout.childControlHeight = true; layout.childForceExpandWidth = true; layout.childForceExpandHeight = false; layout.childAlignment = TextAnchor.UpperLeft;
            }
            layout.Vertical = !compact;
            // Counts children active by their own flag. In compact mode the parent's flexible
            // width becomes that count, at least 1, so with three buttons the action area gets
            // three shares of spare width.
            int buttonCount = 0; foreach (Transform child in actions) if (child.gameObject.activeSelf) buttonCount++;
            LayoutElement element = actions.parent.GetComponent<LayoutElement>();
            if (element != null) element.flexibleWidth = compact ? Mathf.Max(1, buttonCount) : 1f;
        }
    }
}
