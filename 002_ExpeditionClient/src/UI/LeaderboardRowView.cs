/*
 * Shows one leaderboard entry and reports clicks on it as that entry's character id. Awake wires
 * the button, sets auto-sized single-line text and runs a first layout pass. After that,
 * LateUpdate reflows the row whenever the identity layout's rect changes size. Render fills the
 * texts and icon and stores the id that Select later raises through Selected, while SetSelected
 * only recolors the background.
 */
using System;
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class LeaderboardRowView : MonoBehaviour
    {
        [SerializeField] private Button button;
        [SerializeField] private Image background;
        [SerializeField] private TextMeshProUGUI rank;
        [SerializeField] private TextMeshProUGUI characterName;
        [SerializeField] private TextMeshProUGUI summary;
        [SerializeField] private ResponsiveLinearLayoutGroup identityLayout;
        [SerializeField] private Image classIcon;

        private int characterId;
        /// <summary>
        /// Size of the identity layout at the last reflow, so LateUpdate reflows only after a
        /// change.
        /// </summary>
        private Vector2 lastIdentitySize;

        public event Action<int> Selected;
        public int CharacterId => characterId;
        public Button Button => button;
        public string RankText => rank != null ? rank.text : string.Empty;
        public string SummaryText => summary != null ? summary.text : string.Empty;

        private void Awake()
        {
            if (button != null)
            {
                button.onClick.AddListener(Select);
            }

            ConfigureText(characterName, 18f, 14f);
            ConfigureText(summary, 16f, 12f);
            RefreshLayout();
        }

        private void LateUpdate()
        {
            // The whole size is compared, so a height change also triggers a reflow, even though
            // only the width picks the mode.
            if (identityLayout != null && ((RectTransform)identityLayout.transform).rect.size != lastIdentitySize)
            {
                RefreshLayout();
            }
        }

        private void RefreshLayout()
        {
            if (identityLayout == null) return;
            RectTransform root = (RectTransform)identityLayout.transform;
            lastIdentitySize = root.rect.size;
            // A width of 400 gives a vertical stack with 3 spacing, and a width of 600 gives a
            // horizontal row with 12 spacing.
            bool stacked = lastIdentitySize.x < 480f;
            identityLayout.Vertical = stacked;
            identityLayout.spacing = stacked ? 3f : 12f;
            identityLayout.childForceExpandWidth = stacked;
            identityLayout.childForceExpandHeight = !stacked;
            // When stacked, the name is 27 high and the summary 18 high. Side by side, the name
            // takes the leftover width (flexible 1) and the summary is held at 240 with no flex.
            Size(characterName, stacked, 27f, -1f, 1f);
            Size(summary, stacked, 18f, 240f, 0f);
            if (summary != null)
            {
                summary.alignment = stacked ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.MidlineRight;
            }
            // Marks the layout for rebuild so the new settings take effect on the next layout
            // pass.
            LayoutRebuilder.MarkLayoutForRebuild(root);
        }

        private static void ConfigureText(TextMeshProUGUI text, float maximum, float minimum)
        {
            if (text == null) return;
            text.enableAutoSizing = true;
            text.fontSizeMax = maximum;
            text.fontSizeMin = minimum;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
        }

        /// <summary>
        /// Does nothing unless the text has a LayoutElement. When stacked, width is flexible and
        /// uncapped and height is fixed. Otherwise the given width is both preferred and maximum,
        /// and a negative width leaves the maximum at float.MaxValue.
        /// </summary>
        private static void Size(
            TextMeshProUGUI text,
            bool stacked,
            float height,
            float width,
            float flexible)
        {
            if (text == null) return;
            LayoutElement layout = text.GetComponent<LayoutElement>();
            if (layout == null) return;

            layout.minWidth = 0f;
            layout.preferredWidth = stacked ? -1f : width;
            layout.maxWidth = stacked || width < 0f ? float.MaxValue : width;
            layout.flexibleWidth = stacked ? 1f : flexible;
            // Min and max height mirror the preferred height, which pins the height in stacked
            // mode.
            layout.preferredHeight = layout.maxHeight = stacked ? height : -1f;
            layout.minHeight = layout.maxHeight;
            layout.flexibleHeight = stacked ? 0f : 1f;
        }

        private void OnDestroy()
        {
            if (button != null)
            {
                // Removes the listener added in Awake.
                button.onClick.RemoveListener(Select);
            }
        }

        public void Render(LeaderboardEntryData entry)
        {
            // A null entry clears every field and sets the id to 0, which Select treats as nothing
            // to report.
            characterId = entry != null ? entry.character_id : 0;
            if (classIcon != null)
            {
                classIcon.sprite = QuaveZoVisualCatalog.ClassIcon(entry?.class_key);
                // The icon is hidden when the catalog returns no sprite for the class key.
                classIcon.gameObject.SetActive(classIcon.sprite != null);
            }
            if (rank != null) rank.text = entry != null ? $"#{entry.rank}" : string.Empty;
            if (characterName != null) characterName.text = entry?.name ?? string.Empty;
            // {0} takes the level and {1} the gear score as formatted by
            // ItemPresentation.Gearscore.
            if (summary != null) summary.text = entry != null
                ? UiText.Get("leaderboard.row_summary", "Level {0}  |  GS {1}", entry.level, ItemPresentation.Gearscore(entry.gearscore))
                : string.Empty;
        }

        public void SetSelected(bool value)
        {
            if (background != null)
            {
                background.color = value
                    ? new Color(0.29f, 0.35f, 0.29f, 0.98f)
                    : new Color(0.11f, 0.19f, 0.22f, 0.96f);
            }
        }

        private void Select()
        {
            // Ids of zero or below never raise Selected, so clicks on an empty or cleared row do
            // nothing.
            if (characterId > 0)
            {
                Selected?.Invoke(characterId);
            }
        }
    }
}
