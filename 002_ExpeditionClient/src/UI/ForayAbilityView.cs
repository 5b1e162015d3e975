/*
 * Presents one dungeon combat ability as a clickable row. Render fills the icon, title,
 * description and cooldown from a DungeonAbility and applies the queued or suggested highlight.
 * SetCompact refreshes the hover tooltip and switches between the full row and a smaller one with
 * the description hidden; the first switch captures the regular padding, spacing, font size and
 * icon size so switching back can restore them. In the full row, LateUpdate measures the
 * description's wrapped height whenever its width changes and grows the row to fit. Render and
 * SetCompact both reset the stored width so that measurement runs again, and clicks raise Selected
 * with the current ability.
 */
using System;
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class ForayAbilityView : MonoBehaviour
    {
        [SerializeField] private Button button;
        [SerializeField] private Image frame;
        [SerializeField] private TownCardFrame border;
        [SerializeField] private Image fallbackIcon;
        [SerializeField] private Sprite attackIcon;
        [SerializeField] private Sprite utilityIcon;
        [SerializeField] private RawImage icon;
        [SerializeField] private TextMeshProUGUI title;
        [SerializeField] private TextMeshProUGUI description;
        [SerializeField] private TextMeshProUGUI cooldown;

        private DungeonAbility ability;
        /// <summary>
        /// True while the compact layout is applied; LateUpdate skips sizing then, and SetCompact
        /// uses it to avoid reapplying an unchanged mode.
        /// </summary>
        private bool compact;
        /// <summary>
        /// Null until the first mode change, so it also marks whether the regular layout values
        /// below have been captured.
        /// </summary>
        private RectOffset regularPadding;
        private float regularSpacing;
        private float regularFontSize;
        private float regularIconSize;
        /// <summary>
        /// Tooltip trigger and cooldown badge are created on first use and reused afterwards.
        /// </summary>
        private HoverTooltipTrigger detailTooltip;
        private CombatCooldownBadge cooldownBadge;

        public event Action<DungeonAbility> Selected;

        public Button Button { get { return button; } }
        /// <summary>
        /// Null when no ability has been rendered.
        /// </summary>
        public string AbilityId { get { return ability == null ? null : ability.id; } }
        public string Title { get { return title == null ? string.Empty : title.text; } }

        private void Awake()
        {
            if (button != null)
            {
                button.onClick.AddListener(Select);
            }
        }

        private void OnDestroy()
        {
            if (button != null)
            {
                button.onClick.RemoveListener(Select);
            }
        }

        /// <summary>
        /// Description width at the last measurement; resetting it to zero makes the next
        /// LateUpdate measure again.
        /// </summary>
        private float lastTextWidth;

        private void LateUpdate()
        {
            // The compact row hides the description, so there is no wrapped text to fit.
            if (compact || description == null)
            {
                return;
            }

            Rect rect = description.rectTransform.rect;
            float textWidth = rect.width;
            // Skips widths not laid out yet (zero or less) and changes under 0.1 units, so heights
            // are recomputed only when wrapping could differ.
            if (textWidth <= 0f || Mathf.Abs(textWidth - lastTextWidth) < 0.1f)
            {
                return;
            }

            lastTextWidth = textWidth;

            // Expects a LayoutElement on the description; its height is the text's preferred
            // height at the current width, rounded up.
            LayoutElement descriptionLayout = description.GetComponent<LayoutElement>();
            // Use minHeight = preferredHeight to force runtime wrapping correctly
            descriptionLayout.minHeight = descriptionLayout.preferredHeight = Mathf.Ceil(description.GetPreferredValues(description.text, textWidth, 0f).y);
            descriptionLayout.maxHeight = float.MaxValue;

            VerticalLayoutGroup layout = description.transform.parent.GetComponent<VerticalLayoutGroup>();
            // Sums description, title and one spacing, plus the cooldown height and a second
            // spacing only while the cooldown is visible; e.g. 60 + 22 + 4 + 18 + 4 = 108.
            float rows = descriptionLayout.preferredHeight +
                         LayoutUtility.GetPreferredHeight(title.rectTransform) +
                         layout.spacing +
                         (cooldown != null && cooldown.gameObject.activeSelf ? LayoutUtility.GetPreferredHeight(cooldown.rectTransform) + layout.spacing : 0f);
            HorizontalLayoutGroup row = GetComponent<HorizontalLayoutGroup>();
            LayoutElement root = GetComponent<LayoutElement>();
            // Adds vertical padding, e.g. 108 + 12 = 120; the 78 floor matches the full row height
            // that SetCompact sets.
            root.minHeight = root.preferredHeight = Mathf.Max(78f, rows + row.padding.vertical);
            root.maxHeight = float.MaxValue;
        }

        /// <summary>
        /// Tooltip text, view and anchor are updated on every call, even when the mode is
        /// unchanged, so calling after Render refreshes the tooltip.
        /// </summary>
        public void SetCompact(bool value, HoverTooltipView tooltipView, RectTransform tooltipAnchor = null)
        {
            if (detailTooltip == null)
            {
                detailTooltip = GetComponent<HoverTooltipTrigger>();
                if (detailTooltip == null) { detailTooltip = gameObject.AddComponent<HoverTooltipTrigger>(); }
            }
            // E.g. an ability with cooldown_remaining 2 yields three lines: label, description and
            // a ready-in line for 2 turns.
            string detail = ability == null ? string.Empty : ability.label + "\n" + ability.description;
            if (ability != null && ability.cooldown_remaining > 0)
            {
                detail += "\n" + UiText.Get("foray.ability.ready_tooltip", "Ready in {0} turn(s).", ability.cooldown_remaining);
            }
            detailTooltip.SetText(detail);
            detailTooltip.SetView(tooltipView);
            detailTooltip.SetPlacementAnchor(tooltipAnchor);
            // Same mode: only the cooldown badge is refreshed and the layout is left alone.
            if (compact == value)
            {
                UpdateCooldown();
                return;
            }

            HorizontalLayoutGroup row = GetComponent<HorizontalLayoutGroup>();
            LayoutElement iconLayout = icon.GetComponent<LayoutElement>();
            // Captured once, before the first change, while the row still holds its full-layout
            // values because compact starts false.
            if (regularPadding == null)
            {
                regularPadding = row.padding;
                regularSpacing = row.spacing;
                regularFontSize = title.fontSize;
                regularIconSize = iconLayout.preferredHeight;
            }
            compact = value;
            description.gameObject.SetActive(!value);
            row.padding = value ? new RectOffset(6, 6, 6, 6) : regularPadding;
            row.spacing = value ? 6f : regularSpacing;
            // The dungeon_guard ability gets a smaller compact title (14 instead of 16) and icon
            // (42 instead of 48).
            bool guard = ability != null && ability.id == "dungeon_guard";
            title.fontSize = value ? (guard ? 14f : 16f) : regularFontSize;
            LayoutElement titleLayout = title.GetComponent<LayoutElement>();
            // Title height is fixed at 22 in the full row rather than restored from captured
            // values.
            titleLayout.minHeight = titleLayout.preferredHeight = value ? 38f : 22f;
            titleLayout.maxHeight = float.MaxValue;
            float iconSize = value ? (guard ? 42f : 48f) : regularIconSize;
            iconLayout.minWidth = iconLayout.preferredWidth = iconLayout.maxWidth = iconSize;
            iconLayout.minHeight = iconLayout.preferredHeight = iconLayout.maxHeight = iconSize;
            LayoutElement root = GetComponent<LayoutElement>();
            // 64 compact, 78 full; LateUpdate may grow the full height afterwards.
            root.minHeight = root.preferredHeight = value ? 64f : 78f;
            root.maxHeight = float.MaxValue;
            root.flexibleWidth = value ? 1f : 0f;
            // Forces a fresh measurement once the full row and its description are shown again.
            lastTextWidth = 0f;
            UpdateCooldown();
        }

        public void Render(DungeonAbility value, bool selectable, bool queued, bool guardSuggested)
        {
            ability = value;
            lastTextWidth = 0f;
            if (title != null) { title.text = value == null ? string.Empty : value.label; }
            if (description != null) { description.text = value == null ? string.Empty : value.description; }
            // The cooldown label is shown only when cooldown_remaining is above zero.
            if (cooldown != null) { cooldown.text = value == null || value.cooldown_remaining <= 0 ? string.Empty : ReadyIn(value.cooldown_remaining); cooldown.gameObject.SetActive(!string.IsNullOrEmpty(cooldown.text)); }
            if (icon != null) { icon.texture = value == null || string.IsNullOrEmpty(value.icon) ? null : ClientContent.Load<Texture2D>(value.icon); }
            // The RawImage is disabled when no texture loaded, so the fallback sprite below can
            // show through.
            if (icon != null) { icon.enabled = icon.texture != null; }
            // Utility abilities use utilityIcon; any other category, or no ability, uses
            // attackIcon; shown only when no texture loaded.
            if (fallbackIcon != null) { fallbackIcon.sprite = value == null || value.category != "utility" ? attackIcon : utilityIcon; fallbackIcon.gameObject.SetActive(icon == null || icon.texture == null); }
            if (button != null) { button.interactable = selectable; }
            CombatPresentationTheme.Action(button, title, description, cooldown, queued || guardSuggested);
            UpdateCooldown();

            if (border != null)
            {
                // Match the weight and texture of inactive town card borders
                border.color = queued || guardSuggested ? CombatPresentationTheme.Brass : new Color32(100, 73, 43, 255);
                // Highlighted borders are brass and 3 thick, others 1.
                border.SetGeometry(6f, queued || guardSuggested ? 3f : 1f);
            }
        }

        /// <summary>
        /// Needs both the cooldown label and the description; the badge is added once and bound to
        /// the label and the description's parent.
        /// </summary>
        private void UpdateCooldown()
        {
            if (cooldown == null || description == null)
            {
                return;
            }
            if (cooldownBadge == null)
            {
                cooldownBadge = gameObject.AddComponent<CombatCooldownBadge>();
                cooldownBadge.Configure(cooldown, (RectTransform)description.transform.parent);
            }
            // No ability counts as zero turns with empty text.
            int turns = ability == null ? 0 : ability.cooldown_remaining;
            cooldownBadge.Present(turns, compact, turns > 0 ? ReadyIn(turns) : string.Empty);
        }

        /// <summary>
        /// Exactly one turn takes the singular text, any other count the plural.
        /// </summary>
        private static string ReadyIn(int turns) { return turns == 1
            ? UiText.Get("foray.ability.ready_one", "Ready in {0} turn", turns)
            : UiText.Get("foray.ability.ready_many", "Ready in {0} turns", turns); }

        /// <summary>
        /// Clicks are ignored when no ability is rendered or nothing listens.
        /// </summary>
        private void Select() { if (ability != null && Selected != null) { Selected(ability); } }
    }
}
