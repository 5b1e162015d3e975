/*
 * Fills a card from either an adventure zone definition or the daily boss record, then sizes the
 * card to fit its content. Render and RenderBoss set the texts, the button state and the colors,
 * and both finish through RefreshLayout. Render also builds or reuses an enemy-portrait section
 * through RenderEnemies, which is created lazily. A width change only sets layoutPending, and
 * LateUpdate then runs RefreshLayout, which also postpones itself while Unity is rebuilding layout
 * or graphics. A click on the start button raises StartRequested with zoneKey; Render clears
 * zoneKey for a zone that fails its range check, so that click then does nothing.
 */
using System;
using System.Collections.Generic;
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class AdventureZoneCardView : MonoBehaviour
    {
        /// <summary>
        /// Key that StartRequested reports. SetIdentity replaces it and Render sets it to null for
        /// a zone without a valid range, so RequestStart then raises nothing.
        /// </summary>
        [SerializeField] private string zoneKey;
        [SerializeField] private RawImage artwork;
        [SerializeField] private TextMeshProUGUI title;
        [SerializeField] private TextMeshProUGUI description;
        [SerializeField] private TextMeshProUGUI encounters;
        [SerializeField] private TextMeshProUGUI levels;
        [SerializeField] private TextMeshProUGUI unlock;
        [SerializeField] private Button startButton;
        [SerializeField] private TextMeshProUGUI startLabel;
        [SerializeField] private ResponsiveLinearLayoutGroup layout;
        [SerializeField] private LayoutElement artSize;
        [SerializeField] private LayoutElement cardSize;
        /// <summary>
        /// When true, RefreshLayout hides the artwork even if it has a texture, and the card falls
        /// back to the 220 minimum height used for cards without artwork.
        /// </summary>
        [SerializeField] private bool backdropPresentation;
        /// <summary>
        /// Selects the darker text colors for the enemy heading and names, but it is read only when
        /// those objects are created, so changing it later leaves existing labels as they are.
        /// </summary>
        [SerializeField] private bool parchmentPresentation;
        /// <summary>
        /// Set when a refresh cannot run right away, either after a size change or during a
        /// rebuild, and consumed once in LateUpdate.
        /// </summary>
        private bool layoutPending;
        public Texture Background => artwork != null ? artwork.texture : null;
        public IReadOnlyList<string> EnemyKeys => enemyKeys;
        /// <summary>
        /// Returns only the first enemyKeys.Count images, the slots filled by the last
        /// RenderEnemies call; the pool can hold more hidden slots left from an earlier, longer
        /// list.
        /// </summary>
        public IReadOnlyList<RawImage> EnemyImages => enemyImages.GetRange(0, enemyKeys.Count);
        /// <summary>
        /// These three are null until the first non-empty enemy list builds the section, and are
        /// then kept for the card's lifetime.
        /// </summary>
        private RectTransform enemyPreview;
        private GridLayoutGroup enemyGrid;
        private LayoutElement enemyGridSize;
        private readonly List<string> enemyKeys = new();
        /// <summary>
        /// Pool of portraits that only grows. Each image's parent is the grid cell holding it and
        /// its name label, and the other methods reach that cell through transform.parent.
        /// </summary>
        private readonly List<RawImage> enemyImages = new();
        /// <summary>
        /// Resets every pooled slot, then fills slots in order with valid, unique entries and
        /// refits the grid at the end. A null or empty pool hides the whole section but keeps the
        /// built objects for reuse.
        /// </summary>
        private void RenderEnemies(AdventureEnemyPreview[] pool)
        {
            enemyKeys.Clear();
            foreach (var image in enemyImages) { image.texture = null; image.transform.parent.gameObject.SetActive(false); }
            if (pool == null || pool.Length == 0) { if (enemyPreview != null) enemyPreview.gameObject.SetActive(false); return; }
            if (enemyPreview == null)
            {
                // The section goes into the title's grandparent, the column whose
                // VerticalLayoutGroup FitDetailText measures, and sits directly after the
                // description.
                var parent = title.transform.parent.parent;
                enemyPreview = new GameObject("PossibleEnemies", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement)).GetComponent<RectTransform>();
                enemyPreview.SetParent(parent, false); enemyPreview.SetSiblingIndex(description.transform.GetSiblingIndex() + 1);
                // Zero minimum and preferred width with flexible width 1 lets the column set the
                // section's width instead of the portraits' content.
                var layout = enemyPreview.GetComponent<LayoutElement>(); layout.minWidth = layout.preferredWidth = 0f; layout.flexibleWidth = 1f;
                var vertical = enemyPreview.GetComponent<VerticalLayoutGroup>(); vertical.spacing = 6f; vertical.childControlWidth = vertical.childControlHeight = true; vertical.childForceExpandWidth = true; vertical.childForceExpandHeight = false;
                var heading = new GameObject("Heading", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI), typeof(LayoutElement));
                heading.transform.SetParent(enemyPreview, false);
                var headingLabel = heading.GetComponent<TextMeshProUGUI>(); headingLabel.font = title.font; headingLabel.fontSize = 17; headingLabel.fontStyle = FontStyles.Bold; headingLabel.text = UiText.Get("adventure.enemies.heading", "Possible enemies"); headingLabel.color = parchmentPresentation ? new Color(.27f,.15f,.055f) : FantasyUiTheme.Gold; headingLabel.raycastTarget = false; heading.GetComponent<LayoutElement>().preferredHeight = 26f;
                var portraits = new GameObject("Portraits", typeof(RectTransform), typeof(GridLayoutGroup), typeof(LayoutElement)); portraits.transform.SetParent(enemyPreview, false);
                enemyGrid = portraits.GetComponent<GridLayoutGroup>(); enemyGrid.spacing = new Vector2(6f,6f); enemyGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                enemyGridSize = portraits.GetComponent<LayoutElement>(); enemyGridSize.minWidth = enemyGridSize.preferredWidth = 0f; enemyGridSize.flexibleWidth = 1f;
            }
            // The heading text is set again on every render, so a changed UiText value also
            // reaches a section built earlier.
            enemyPreview.gameObject.SetActive(true); enemyPreview.Find("Heading").GetComponent<TextMeshProUGUI>().text = UiText.Get("adventure.enemies.heading", "Possible enemies");
            int count = 0; foreach (var entry in pool)
            {
                // Entries with a blank key or label, and keys already seen, are skipped without
                // taking a slot, so count can end up below pool.Length.
                if (entry == null || string.IsNullOrWhiteSpace(entry.key) || string.IsNullOrWhiteSpace(entry.label) || enemyKeys.Contains(entry.key)) continue;
                enemyKeys.Add(entry.key); int index = count++;
                RawImage image;
                // Reuses an existing slot when one is left; otherwise it builds a cell with the
                // portrait in the top 74 percent and an auto-sized name in the bottom quarter.
                if (index < enemyImages.Count) image = enemyImages[index];
                else
                {
                    var item = new GameObject("Enemy", typeof(RectTransform)); item.transform.SetParent(enemyGrid.transform, false);
                    var bitmap = new GameObject("Portrait", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage)); bitmap.transform.SetParent(item.transform, false);
                    image = bitmap.GetComponent<RawImage>(); image.rectTransform.anchorMin = new Vector2(0f,.26f); image.rectTransform.anchorMax = Vector2.one; image.rectTransform.offsetMin = image.rectTransform.offsetMax = Vector2.zero; image.raycastTarget = false; FantasyUiTheme.Decorate(image, FantasyFrameRole.Icon, false);
                    var label = new GameObject("Name", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI)); label.transform.SetParent(item.transform, false);
                    var text = label.GetComponent<TextMeshProUGUI>(); text.font = title.font; text.fontSize = text.fontSizeMax = 15; text.fontSizeMin = 12; text.enableAutoSizing = true; text.alignment = TextAlignmentOptions.Bottom; text.raycastTarget = false; text.color = parchmentPresentation ? new Color(.17f,.11f,.055f) : new Color(.91f,.86f,.73f); text.rectTransform.anchorMin = Vector2.zero; text.rectTransform.anchorMax = new Vector2(1f,.25f); text.rectTransform.offsetMin = text.rectTransform.offsetMax = Vector2.zero;
                    enemyImages.Add(image);
                }
                image.transform.parent.gameObject.SetActive(true);
                image.texture = QuaveZoVisualCatalog.MonsterPortrait(entry.key);
                RawImageCrop.Apply(image);
                // Finds the name as the cell's only TextMeshProUGUI; the true argument also
                // searches inactive children.
                image.transform.parent.GetComponentInChildren<TextMeshProUGUI>(true).text = entry.label;
            }
            FitEnemyGrid();
        }
        /// <summary>
        /// Chooses 1 to 3 columns from the grid's current width and pins its height to the rows
        /// needed. Example: width 430 gives floor(436/142) = 3 columns with cells (430-12)/3 ≈
        /// 139.3 wide, and 5 enemies give 2 rows, so height is 2*128+6 = 262.
        /// </summary>
        private void FitEnemyGrid()
        {
            // Returns when the section was never built, is hidden or has no width yet;
            // RefreshLayout calls it again once a real width exists.
            if (enemyGrid == null || !enemyPreview.gameObject.activeSelf) return;
            var rect = ((RectTransform)enemyGrid.transform).rect; if (rect.width <= 0f) return;
            int columns = Mathf.Clamp(Mathf.FloorToInt((rect.width + 6f) / 142f), 1, 3);
            enemyGrid.constraintCount = columns; enemyGrid.cellSize = new Vector2((rect.width - (columns - 1) * 6) / columns, 128f);
            int rows = Mathf.CeilToInt(enemyKeys.Count / (float)columns);
            enemyGridSize.preferredHeight = enemyGridSize.maxHeight = enemyGridSize.minHeight = rows * 128 + Mathf.Max(0, rows - 1) * 6;
        }
        public string ZoneKey => zoneKey;
        public Button StartButton => startButton;
        public string LevelsText => levels != null ? levels.text : string.Empty;
        public event Action<string> StartRequested;
        public string DescriptionText => description != null ? description.text : string.Empty;
        /// <summary>
        /// The listener is added in Awake and removed in OnDestroy, so it is registered once per
        /// component lifetime.
        /// </summary>
        private void Awake() { if (startButton != null) startButton.onClick.AddListener(RequestStart); }
        private void OnDestroy() { if (startButton != null) startButton.onClick.RemoveListener(RequestStart); }
        /// <summary>
        /// Sets the key, the texts and the background looked up by key, then relayouts. RenderBoss
        /// calls this and afterwards replaces the artwork.
        /// </summary>
        public void SetIdentity(string key, string heading, string copy)
        {
            zoneKey = key; if (title != null) title.text = heading; if (description != null) description.text = copy;
            if (artwork != null) artwork.texture = QuaveZoVisualCatalog.ZoneBackground(key);
            RefreshLayout();
        }
        /// <summary>
        /// A zone failing HasRange is shown as unavailable, with its key and texture cleared, and
        /// then passes through the shared steps below with loaded set to false.
        /// </summary>
        public void Render(AdventureZoneDefinition zone, int heroLevel, bool busy)
        {
            bool loaded = AdventureZoneDefinition.HasRange(zone);
            if (!loaded)
            {
                zoneKey = null;
                if (artwork != null) artwork.texture = null;
                if (title != null) title.text = UiText.Get("adventure.destination.unavailable", "Destination unavailable");
                if (description != null) description.text = UiText.Get("adventure.destination.refresh", "Refresh the map to inspect this destination.");
            }
            bool unlocked = loaded && zone.IsUnlocked(heroLevel);
            if (levels != null) levels.text = loaded ? UiText.Get("adventure.destination.levels", "Enemy levels {0}-{1}", zone.min_level, zone.max_level) : UiText.Get("adventure.levels.unavailable", "Levels unavailable");
            if (encounters != null) encounters.text = loaded ? UiText.Get("adventure.destination.encounters", "{0} encounters", zone.encounters) : string.Empty;
            // For a loaded zone that is not unlocked, a hero below min_level sees the level
            // requirement, and otherwise the zone is shown as rotating. Example: with min_level
            // 10, hero 8 gets "Requires level 10", while hero 12 on an inactive zone gets the
            // rotating text.
            if (unlock != null) unlock.text = loaded ? (unlocked ? UiText.Get("adventure.destination.available", "Active destination | Available") : heroLevel < zone.min_level ? UiText.Get("adventure.destination.requires_level", "Requires level {0}", zone.min_level) : UiText.Get("adventure.destination.rotating", "Rotating | Choose an active destination")) : UiText.Get("adventure.destination.load_levels", "Load destination levels to start.");
            if (startLabel != null) startLabel.text = loaded ? (unlocked ? UiText.Get("adventure.start.caption", "Start adventure") : heroLevel < zone.min_level ? UiText.Get("adventure.start.locked", "Locked | Level {0}", zone.min_level) : UiText.Get("adventure.state.rotating", "Rotating")) : UiText.Get("adventure.levels.unavailable", "Levels unavailable");
            if (startButton != null)
            {
                // busy disables the button and gives it the disabled colors, while the texts still
                // describe the zone.
                startButton.interactable = unlocked && !busy;
                var image = startButton.targetGraphic as Image;
                if (image != null) image.color = unlocked && !busy ? new Color32(232, 183, 101, 255) : new Color32(39, 58, 59, 255);
                if (startLabel != null) startLabel.color = unlocked && !busy ? new Color32(32, 24, 16, 255) : new Color32(209, 219, 211, 255);
            }
            // Passing null for an unloaded zone hides any enemies left over from the previous
            // render.
            RenderEnemies(loaded ? zone.possible_enemies : null);
            RefreshLayout();
        }
        /// <summary>
        /// Enemies are cleared first because the boss has no enemy list, and the fixed key
        /// __daily_boss__ is what StartRequested reports for this card.
        /// </summary>
        public void RenderBoss(DailyBossDestination boss, int heroLevel, bool busy)
        {
            var loaded = boss != null && boss.HasEncounterDetails; RenderEnemies(null);
            SetIdentity("__daily_boss__", loaded ? boss.label : UiText.Get("dailyboss.heading", "Daily Boss"), loaded ? boss.theme : UiText.Get("dailyboss.information.unavailable", "Boss information unavailable."));
            // Replaces the background chosen by SetIdentity with the boss asset loaded through
            // ClientContent, or clears it when details or the asset path are missing.
            if (artwork != null) artwork.texture = loaded && !string.IsNullOrWhiteSpace(boss.assets?.background) ? ClientContent.Load<Texture2D>(boss.assets.background) : null;
            if (levels != null) levels.text = loaded ? UiText.Get("dailyboss.destination.levels", "Tier {0} | Enemy level {1}", boss.tier, boss.boss_level) : UiText.Get("adventure.levels.unavailable", "Levels unavailable");
            if (encounters != null) encounters.text = loaded ? UiText.Get("dailyboss.heading", "Daily Boss") : string.Empty;
            // Entry needs loaded details, availability, unlock status and the level threshold all
            // at once; if any of them fails, the unlock line shows block_reason.
            var enabled = loaded && boss.available && boss.unlocked && heroLevel >= boss.min_level;
            if (unlock != null) unlock.text = loaded ? (enabled ? UiText.Get("dailyboss.destination.available", "Today's encounter | Available") : boss.block_reason) : UiText.Get("dailyboss.destination.refresh", "Refresh the map to inspect this encounter.");
            // The caption depends only on loaded and claimed, while whether the button works is
            // still decided by enabled.
            if (startLabel != null) startLabel.text = !loaded ? UiText.Get("adventure.state.unavailable", "Unavailable") : boss.claimed ? UiText.Get("dailyboss.reward.earned", "Reward earned") : UiText.Get("dailyboss.start.caption", "Enter Daily Boss");
            // The colors follow the final interactable value, so busy and a blocked boss look the
            // same.
            if (startButton != null) { startButton.interactable = enabled && !busy; var image = startButton.targetGraphic as Image; if (image != null) image.color = startButton.interactable ? new Color32(232,183,101,255) : new Color32(39,58,59,255); if (startLabel != null) startLabel.color = startButton.interactable ? new Color32(32,24,16,255) : new Color32(209,219,211,255); }
            RefreshLayout();
        }
        private void RequestStart()
        {
            if (!string.IsNullOrEmpty(zoneKey)) StartRequested?.Invoke(zoneKey);
        }
        private void OnEnable()
        {
            // Runs only in play mode, so enabling the card in the editor leaves its layout values
            // unchanged.
            if (Application.isPlaying) RefreshLayout();
        }
        /// <summary>
        /// Size changes can arrive during a layout pass, so this only sets the flag and LateUpdate
        /// does the work.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            if (Application.isPlaying) layoutPending = true;
        }
        private void LateUpdate()
        {
            if (!layoutPending) return;
            layoutPending = false;
            RefreshLayout();
        }
        /// <summary>
        /// Pins the heading row and each detail label to the height their text needs at the current
        /// width, with floors of 35, 44 for the description and 28 for the others. It then returns
        /// the preferred height of the column that contains them.
        /// </summary>
        private float FitDetailText()
        {
            // Returns 0 without a title row, which leaves contentHeight to the artwork and
            // padding.
            if (title == null || title.transform.parent == null) return 0f;
            var heading = title.transform.parent.GetComponent<LayoutElement>();
            if (heading != null)
                heading.preferredHeight = heading.minHeight = heading.maxHeight = Mathf.Max(35f,
                    PreferredHeight(title), PreferredHeight(encounters));
            foreach (var label in new[] { description, levels, unlock })
            {
                var layout = label != null ? label.GetComponent<LayoutElement>() : null;
                if (layout != null)
                    layout.preferredHeight = layout.minHeight = layout.maxHeight =
                        Mathf.Max(label == description ? 44 : 28, PreferredHeight(label));
            }
            var group = title.transform.parent.parent.GetComponent<VerticalLayoutGroup>();
            return group != null ? LayoutUtility.GetPreferredHeight((RectTransform)group.transform) : 0f;
        }
        /// <summary>
        /// Measures the text wrapped at the label's current width and rounds up. It returns 0 for a
        /// missing label or a width not yet laid out, so the floors in FitDetailText take over.
        /// </summary>
        private static float PreferredHeight(TextMeshProUGUI label)
        {
            if (label == null || label.rectTransform.rect.width <= 0f) return 0f;
            return Mathf.Ceil(label.GetPreferredValues(label.text, label.rectTransform.rect.width, 0f).y);
        }
        /// <summary>
        /// Picks a stacked or side-by-side layout from the card width and sizes the artwork, the
        /// grid and the texts. It then fixes the card height to the larger of a minimum and the
        /// measured content.
        /// </summary>
        private void RefreshLayout()
        {
            if (CanvasUpdateRegistry.IsRebuildingLayout() || CanvasUpdateRegistry.IsRebuildingGraphics())
            {
                // Never call LayoutRebuilder from inside layout callbacks. Preserve
                // the requested refresh and let Unity continue its current rebuild.
                layoutPending = true;
                return;
            }
            float width = ((RectTransform)transform).rect.width;
            // A width of zero or less means the card has not been laid out yet, so nothing is
            // sized; a later size change sets the pending flag again.
            if (width <= 0f) return;
            // Below 630 the art sits above the details; at 630 and wider it sits beside them at
            // 190 wide, or 250 from 810 upward.
            bool stacked = width < 630f;
            bool artworkVisible = !backdropPresentation && artwork != null && artwork.texture != null;
            if (artwork != null) artwork.gameObject.SetActive(artworkVisible);
            if (layout != null)
            {
                layout.Vertical = stacked;
                layout.childForceExpandWidth = stacked;
                layout.childForceExpandHeight = false;
            }
            if (artSize != null)
            {
                // -1 leaves the preferred width unset, so stacked art follows the group's forced
                // width expansion.
                artSize.preferredWidth = stacked ? -1f : width < 810f ? 190f : 250f;
                artSize.minHeight = 0f;
                artSize.preferredHeight = 120f; artSize.maxWidth = stacked ? float.MaxValue : artSize.preferredWidth; artSize.maxHeight = artSize.preferredHeight;
            }
            FitEnemyGrid();
            float detailHeight = FitDetailText();
            float minimum = !artworkVisible ? 220f : stacked ? 360f : 240f;
            // Stacked art adds its height and the spacing above the details, while side by side
            // only the taller of the two counts. Example: stacked with art, padding 20, spacing 10
            // and details 300 give 20+120+10+300 = 450, above the 360 minimum.
            float contentHeight = layout != null
                ? layout.padding.vertical + (stacked && artworkVisible ? artSize.preferredHeight + layout.spacing + detailHeight : Mathf.Max(detailHeight, artworkVisible ? artSize.preferredHeight : 0f))
                : detailHeight;
            if (cardSize != null)
            {
                cardSize.minHeight = cardSize.preferredHeight = Mathf.Max(minimum, contentHeight);
                cardSize.maxHeight = cardSize.preferredHeight; cardSize.flexibleHeight = 0f;
            }
            // Crops are reapplied on every refresh, to the artwork and only to enemy slots that
            // are currently shown.
            if (artwork != null) RawImageCrop.Apply(artwork);
            foreach (var image in enemyImages)
                if (image.transform.parent.gameObject.activeSelf) RawImageCrop.Apply(image);
        }
    }
}
