/*
 * Renders the leaderboard page: mode buttons, a ranked list of rows, and an inspector panel for
 * one character's stats and equipment. It fetches nothing itself and raises ModeSelected and
 * CharacterSelected for the presenter to act on. The list area shows either rows or a single
 * message state with an optional retry callback. selectedCharacterId links the inspector to the
 * rows: BeginInspection and RenderPublicCharacter set it, ClearInspector resets it to 0, and each
 * change re-highlights the matching row. LateUpdate watches the page, stat grid and equipment
 * viewport sizes and reruns ApplyLayout, which switches between side-by-side and stacked panels
 * and resizes both grids.
 */
#nullable disable
using System;
using System.Collections.Generic;
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class LeaderboardPageView : MonoBehaviour
    {
        [SerializeField] private Button levelButton;
        [SerializeField] private Button gearscoreButton;
        [SerializeField] private ScrollRect listScroll;
        [SerializeField] private RectTransform listContent;
        [SerializeField] private LeaderboardRowView rowPrefab;
        [SerializeField] private GameObject listState;
        [SerializeField] private TextMeshProUGUI listMessage;
        [SerializeField] private Button retryButton;
        [SerializeField] private TextMeshProUGUI inspectorTitle;
        [SerializeField] private TextMeshProUGUI inspectorSummary;
        [SerializeField] private GameObject inspectorDetails;
        [SerializeField] private TextMeshProUGUI attack;
        [SerializeField] private TextMeshProUGUI defense;
        [SerializeField] private TextMeshProUGUI speed;
        [SerializeField] private TextMeshProUGUI critChance;
        [SerializeField] private TextMeshProUGUI critDamage;
        [SerializeField] private ItemCardView[] equipmentSlots;
        [SerializeField] private ScrollRect equipmentScroll;
        [SerializeField] private GridLayoutGroup equipmentGrid;
        [SerializeField] private GridLayoutGroup statGrid;
        [SerializeField] private LayoutElement statGridSize;
        [SerializeField] private RectTransform body;
        [SerializeField] private ResponsiveLinearLayoutGroup bodyLayout;
        [SerializeField] private LayoutElement listPanelSize;
        [SerializeField] private LayoutElement inspectorPanelSize;

        /// <summary>
        /// Every row here is subscribed to Selected, so any path that drops rows must unsubscribe
        /// them first, as ClearRows and OnDestroy do.
        /// </summary>
        private readonly List<LeaderboardRowView> rows = new List<LeaderboardRowView>();
        /// <summary>
        /// Set only through ShowListState; a null value also hides the retry button.
        /// </summary>
        private Action retry;
        /// <summary>
        /// The three sizes from the last ApplyLayout; LateUpdate compares against them so layout
        /// reruns only when something changed.
        /// </summary>
        private Vector2 lastSize;
        private float lastEquipmentWidth;
        private float lastStatWidth;
        /// <summary>
        /// 0 means no character is selected, and no row matches it because RenderEntries skips ids
        /// of 0 or less.
        /// </summary>
        private int selectedCharacterId;
        private string currentMode = "level";

        public event Action<string> ModeSelected;
        public event Action<int> CharacterSelected;

        /// <summary>
        /// The text getters return an empty string when their label is unassigned instead of
        /// throwing.
        /// </summary>
        public Button LevelButton => levelButton;
        public Button GearscoreButton => gearscoreButton;
        public ScrollRect ListScroll => listScroll;
        public ScrollRect EquipmentScroll => equipmentScroll;
        public IReadOnlyList<LeaderboardRowView> Rows => rows;
        public IReadOnlyList<ItemCardView> EquipmentCards => equipmentSlots;
        public int SelectedCharacterId => selectedCharacterId;
        public string CurrentMode => currentMode;
        public string InspectorTitle => inspectorTitle != null ? inspectorTitle.text : string.Empty;
        public string InspectorSummary => inspectorSummary != null ? inspectorSummary.text : string.Empty;
        public string AttackText => attack != null ? attack.text : string.Empty;
        public string DefenseText => defense != null ? defense.text : string.Empty;
        public string SpeedText => speed != null ? speed.text : string.Empty;
        public string CritChanceText => critChance != null ? critChance.text : string.Empty;
        public string CritDamageText => critDamage != null ? critDamage.text : string.Empty;

        /// <summary>
        /// The title shrinks to a 16-point minimum on one line and ends in an ellipsis rather than
        /// wrapping. Defaults and a first layout pass are applied before the presenter sends any
        /// data.
        /// </summary>
        private void Awake()
        {
            if (inspectorTitle != null)
            {
                inspectorTitle.enableAutoSizing = true;
                inspectorTitle.fontSizeMin = 16f;
                inspectorTitle.textWrappingMode = TextWrappingModes.NoWrap;
                inspectorTitle.overflowMode = TextOverflowModes.Ellipsis;
            }
            FantasyUiTheme.FitControlCaption(levelButton);
            FantasyUiTheme.FitControlCaption(gearscoreButton);
            if (levelButton != null) levelButton.onClick.AddListener(ChooseLevel);
            if (gearscoreButton != null) gearscoreButton.onClick.AddListener(ChooseGearscore);
            if (retryButton != null) retryButton.onClick.AddListener(Retry);
            SetMode("level");
            ClearInspector();
            ApplyLayout();
        }

        /// <summary>
        /// Removes every listener that Awake and RenderEntries added.
        /// </summary>
        private void OnDestroy()
        {
            if (levelButton != null) levelButton.onClick.RemoveListener(ChooseLevel);
            if (gearscoreButton != null) gearscoreButton.onClick.RemoveListener(ChooseGearscore);
            if (retryButton != null) retryButton.onClick.RemoveListener(Retry);
            foreach (LeaderboardRowView row in rows)
            {
                if (row != null) row.Selected -= SelectCharacter;
            }
        }

        private void LateUpdate()
        {
            // Child widths are checked as well as the page size. On the first pass they can still
            // read 0 and ApplyLayout falls back to estimates, and once they change, the next frame
            // reruns ApplyLayout with the real widths.
            Vector2 size = ((RectTransform)transform).rect.size;
            float equipmentWidth = equipmentScroll != null && equipmentScroll.viewport != null ? equipmentScroll.viewport.rect.width : 0f;
            float statWidth = statGrid != null ? statGrid.GetComponent<RectTransform>().rect.width : 0f;
            if (size != lastSize || !Mathf.Approximately(equipmentWidth, lastEquipmentWidth) ||
                !Mathf.Approximately(statWidth, lastStatWidth))
                ApplyLayout();
        }

        public void SetTooltip(HoverTooltipView value)
        {
            foreach (ItemCardView card in equipmentSlots ?? Array.Empty<ItemCardView>())
            {
                if (card != null) card.SetTooltip(value);
            }
        }

        public void SetMode(string mode)
        {
            currentMode = mode == "gearscore" ? "gearscore" : "level";
            SetModeButton(levelButton, currentMode == "level");
            SetModeButton(gearscoreButton, currentMode == "gearscore");
        }

        /// <summary>
        /// Always clears the rows first. A null or empty message hides the state panel, and the
        /// retry button appears only when an action is given.
        /// </summary>
        public void ShowListState(string message, Action retryAction = null)
        {
            ClearRows();
            retry = retryAction;
            if (listMessage != null) listMessage.text = message ?? string.Empty;
            if (listState != null) listState.SetActive(!string.IsNullOrEmpty(message));
            if (retryButton != null) retryButton.gameObject.SetActive(retryAction != null);
        }

        /// <summary>
        /// Entries that are null or have an id of 0 or less are skipped, and if every entry is
        /// skipped the empty message is shown just as for an empty array.
        /// </summary>
        public void RenderEntries(LeaderboardEntryData[] entries)
        {
            ClearRows();
            if (entries == null || entries.Length == 0)
            {
                ShowListState(UiText.Get("leaderboard.empty", "No ranked travellers yet.", null));
                return;
            }

            retry = null;
            if (listState != null) listState.SetActive(false);
            foreach (LeaderboardEntryData entry in entries)
            {
                if (entry == null || entry.character_id <= 0 || rowPrefab == null || listContent == null) continue;
                LeaderboardRowView row = Instantiate(rowPrefab, listContent);
                row.Render(entry);
                // New rows are highlighted against the current selection.
                row.SetSelected(entry.character_id == selectedCharacterId);
                row.Selected += SelectCharacter;
                rows.Add(row);
            }
            if (rows.Count == 0)
                ShowListState(UiText.Get("leaderboard.empty", "No ranked travellers yet.", null));
        }

        /// <summary>
        /// Resets the selection to 0 and hides the details.
        /// </summary>
        public void ClearInspector()
        {
            selectedCharacterId = 0;
            Set(inspectorTitle, UiText.Get("leaderboard.select", "Select a traveller", null));
            Set(inspectorSummary, UiText.Get("leaderboard.inspection_hint", "Equipment and public combat stats will appear here.", null));
            if (inspectorDetails != null) inspectorDetails.SetActive(false);
            foreach (ItemCardView card in equipmentSlots ?? Array.Empty<ItemCardView>())
            {
                if (card != null) card.SetSelected(false);
            }
            UpdateRowSelection();
        }

        /// <summary>
        /// The selection is set before any data arrives, so the clicked row highlights at once
        /// while the inspector shows loading text.
        /// </summary>
        public void BeginInspection(int characterId)
        {
            selectedCharacterId = characterId;
            Set(inspectorTitle, UiText.Get("leaderboard.inspection_loading", "Reading traveller...", null));
            Set(inspectorSummary, UiText.Get("leaderboard.public_stats_loading", "Loading public combat stats and equipment.", null));
            if (inspectorDetails != null) inspectorDetails.SetActive(false);
            UpdateRowSelection();
        }

        /// <summary>
        /// Leaves selectedCharacterId unchanged, so the failed row stays highlighted.
        /// </summary>
        public void ShowInspectorError(string message)
        {
            Set(inspectorTitle, UiText.Get("leaderboard.unavailable", "Traveller unavailable", null));
            Set(inspectorSummary, message);
            if (inspectorDetails != null) inspectorDetails.SetActive(false);
        }

        /// <summary>
        /// A blank class_label falls back to class_key. Missing stats or equipment are replaced
        /// with default-constructed objects, so the panel still fills every field.
        /// </summary>
        public void RenderPublicCharacter(PublicCharacterData character)
        {
            if (character == null) return;
            selectedCharacterId = character.character_id;
            Set(inspectorTitle, character.name);
            Set(inspectorSummary, UiText.Get("leaderboard.character_summary", "Level {0}  |  {1}  |  Gearscore {2}",
                character.level,
                string.IsNullOrWhiteSpace(character.class_label) ? character.class_key : character.class_label,
                ItemPresentation.Gearscore(character.gearscore)));

            ItemStatsData stats = character.stats ?? new ItemStatsData();
            Set(attack, ItemPresentation.Number(stats.atk));
            Set(defense, ItemPresentation.Number(stats.def));
            Set(speed, ItemPresentation.Number(stats.spd));
            Set(critChance, ItemPresentation.Percent(stats.crit));
            Set(critDamage, ItemPresentation.Percent(1.75f + stats.crit_damage));

            EquipmentData equipment = character.equipment ?? new EquipmentData();
            // Cards are paired by index with ItemPresentation.EquipmentSlots, and the loop stops
            // at the shorter array. For example, 8 cards and 6 slot names leave the last 2 cards
            // unrendered.
            for (int i = 0; i < (equipmentSlots ?? Array.Empty<ItemCardView>()).Length && i < ItemPresentation.EquipmentSlots.Length; i++)
            {
                ItemCardView card = equipmentSlots[i];
                if (card == null) continue;
                string slot = ItemPresentation.EquipmentSlots[i];
                InventoryItemData item = equipment.ForSlot(slot);
                // An item with a blank name is rendered as an empty slot by passing null.
                card.Render(item != null && !string.IsNullOrWhiteSpace(item.name) ? item : null, slot);
                card.SetSelected(false);
            }
            if (inspectorDetails != null) inspectorDetails.SetActive(true);
            // Scrolls the equipment list back to the top so each new character starts from its
            // first slot.
            if (equipmentScroll != null) equipmentScroll.verticalNormalizedPosition = 1f;
            UpdateRowSelection();
        }

        /// <summary>
        /// Each row is deactivated before Destroy because Destroy only takes effect at the end of
        /// the frame, and an inactive child already drops out of the list's layout.
        /// </summary>
        private void ClearRows()
        {
            foreach (LeaderboardRowView row in rows)
            {
                if (row == null) continue;
                row.Selected -= SelectCharacter;
                row.gameObject.SetActive(false);
                Destroy(row.gameObject);
            }
            rows.Clear();
            if (listScroll != null) listScroll.verticalNormalizedPosition = 1f;
        }

        private void SelectCharacter(int characterId) => CharacterSelected?.Invoke(characterId);

        private void UpdateRowSelection()
        {
            foreach (LeaderboardRowView row in rows)
            {
                if (row != null) row.SetSelected(row.CharacterId == selectedCharacterId);
            }
        }

        /// <summary>
        /// Widths under 850 stack the list above the inspector. In that case the list height is 27%
        /// of the page height, clamped to 150–190: for example, 400 high gives 108, which clamps to
        /// 150.
        /// </summary>
        private void ApplyLayout()
        {
            if (body == null || bodyLayout == null) return;

            lastSize = ((RectTransform)transform).rect.size;
            bool narrow = lastSize.x < 850f;

            bodyLayout.Vertical = narrow;
            bodyLayout.spacing = narrow ? 10f : 14f;
            bodyLayout.childForceExpandWidth = narrow;
            bodyLayout.childForceExpandHeight = !narrow;

            if (listPanelSize != null)
            {
                listPanelSize.minWidth = 0f;
                listPanelSize.maxWidth = float.MaxValue;
                listPanelSize.maxHeight = narrow ? Mathf.Clamp(lastSize.y * 0.27f, 150f, 190f) : float.MaxValue;
                listPanelSize.preferredWidth = -1f;
                listPanelSize.flexibleWidth = 1f;
                listPanelSize.preferredHeight = narrow ? Mathf.Clamp(lastSize.y * 0.27f, 150f, 190f) : -1f;
                listPanelSize.flexibleHeight = narrow ? 0f : 1f;
            }
            if (inspectorPanelSize != null)
            {
                inspectorPanelSize.minWidth = 0f;
                inspectorPanelSize.maxWidth = float.MaxValue;
                inspectorPanelSize.maxHeight = float.MaxValue;
                // Side by side, the inspector width is capped at 500: 1200 wide gives min(500,
                // 552) = 500, while 900 wide gives 414.
                inspectorPanelSize.preferredWidth = narrow ? -1f : Mathf.Min(500f, lastSize.x * 0.46f);
                inspectorPanelSize.flexibleWidth = narrow ? 1f : 0f;
                inspectorPanelSize.preferredHeight = -1f;
                inspectorPanelSize.flexibleHeight = 1f;
            }

            if (statGrid != null)
            {
                float width = statGrid.GetComponent<RectTransform>().rect.width;
                lastStatWidth = width;
                // A width of 0 or less means not measured yet, so an estimate from the page size
                // is used until LateUpdate sees the real width.
                if (width <= 0f) width = narrow ? lastSize.x - 50f : Mathf.Min(470f, lastSize.x * 0.46f - 28f);

                // The five stat cells use 3 columns only when the layout is narrow and at least
                // 540 wide, which gives 2 rows; otherwise they use 2 columns and 3 rows.
                int columns = narrow && width >= 540f ? 3 : 2;
                int rows = Mathf.CeilToInt(5f / columns);
                float cellHeight = narrow ? 42f : 48f;
                statGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                statGrid.constraintCount = columns;
                // Cell width shares the space left after padding and gaps: 470 wide, 20 padding,
                // 10 spacing and 2 columns give (470 − 20 − 10) / 2 = 220, never less than 105.
                statGrid.cellSize = new Vector2(
                    Mathf.Max(105f, (width - statGrid.padding.horizontal - ((columns - 1) * statGrid.spacing.x)) / columns),
                    cellHeight);
                if (statGridSize != null)
                {
                    // Height is pinned to exactly fit the rows: 3 rows of 48 plus 2 vertical gaps.
                    statGridSize.preferredHeight = statGridSize.minHeight = statGridSize.maxHeight =
                        rows * cellHeight + ((rows - 1) * statGrid.spacing.y);
                    statGridSize.flexibleHeight = 0f;
                    statGridSize.preferredWidth = statGridSize.minWidth = 0f;
                    statGridSize.flexibleWidth = 1f;
                    statGridSize.maxWidth = float.MaxValue;
                }
            }

            if (equipmentGrid != null)
            {
                float areaWidth = equipmentScroll != null && equipmentScroll.viewport != null ? equipmentScroll.viewport.rect.width : 0f;
                lastEquipmentWidth = areaWidth;
                if (areaWidth <= 0f) areaWidth = narrow ? lastSize.x - 50f : Mathf.Min(470f, lastSize.x * 0.46f - 28f);

                // Equipment drops to one column below 420 wide, with cells at least 140 wide and a
                // fixed height of 112.
                int columns = areaWidth < 420f ? 1 : 2;
                equipmentGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                equipmentGrid.constraintCount = columns;
                equipmentGrid.cellSize = new Vector2(
                    Mathf.Max(140f, (areaWidth - equipmentGrid.padding.horizontal - ((columns - 1) * equipmentGrid.spacing.x)) / columns), 112f);
            }

            // Marks the body for rebuild so the changed sizes take effect in the next layout pass.
            LayoutRebuilder.MarkLayoutForRebuild(body);
        }

        /// <summary>
        /// Only an Image target graphic is tinted, in one color for selected and another for
        /// unselected; other graphics are left unchanged.
        /// </summary>
        private static void SetModeButton(Button button, bool selected)
        {
            if (button == null) return;
            Image image = button.targetGraphic as Image;
            if (image != null)
                image.color = selected ? new Color(0.45f, 0.32f, 0.18f) : new Color(0.16f, 0.21f, 0.28f);
        }

        /// <summary>
        /// A null value is written as an empty string, and an unassigned label is skipped.
        /// </summary>
        private static void Set(TextMeshProUGUI label, string value)
        {
            if (label != null) label.text = value ?? string.Empty;
        }

        /// <summary>
        /// These only raise the event; the buttons change color when the presenter calls SetMode
        /// back.
        /// </summary>
        private void ChooseLevel() => ModeSelected?.Invoke("level");
        private void ChooseGearscore() => ModeSelected?.Invoke("gearscore");
        private void Retry() => retry?.Invoke();
    }
}
