/*
 * Builds the inventory screen's item cards and the inspector panel that shows one item in detail.
 * ItemCardView renders an item or an empty slot into labels, an icon and coloured frames, and
 * sizes itself in one of three layouts: horizontal by default, a stacked inventory tile, or an
 * icon-only thumbnail. It swaps in higher-quality artwork through a lease that is released and
 * re-requested as the card is re-rendered, enabled or disabled. ItemInspectorView reuses a card
 * for the item's identity, fills stat and comparison rows from ItemTextLine values, and sets which
 * actions are shown and clickable. Its PreferredHeight measures that rendered content, so it
 * should run after Render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Expedition.Client.Core;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Expedition.Client.UI
{
    /// <summary>
    /// Card for one item or empty equipment slot; Selected fires on a click with the item, which is
    /// null when the card shows an empty slot.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ItemCardView : MonoBehaviour
    {
        [SerializeField] private Button button;
        [SerializeField] private Image frame;
        [SerializeField] private Image surface;
        [SerializeField] private Image icon;
        /// <summary>
        /// The lease for the current artwork request; at most one is held, and RequestArtwork does
        /// nothing while it is set.
        /// </summary>
        private ItemQualityArtwork.Lease artworkLease;
        /// <summary>
        /// Incremented on every release so artwork callbacks from an earlier request can tell they
        /// are stale and do nothing.
        /// </summary>
        private int artworkRevision;
        [SerializeField] private TextMeshProUGUI itemName;
        [SerializeField] private TextMeshProUGUI rarity;
        [SerializeField] private TextMeshProUGUI metadata;
        [SerializeField] private GameObject equippedBadge;
        [SerializeField] private Sprite weaponIcon;
        [SerializeField] private Sprite armourIcon;
        [SerializeField] private Sprite trinketIcon;
        [SerializeField] private Sprite fallbackIcon;
        [SerializeField] private HoverTooltipTrigger tooltip;
        [SerializeField] private bool includeStats;
        private InventoryItemData item;
        private bool selected;
        /// <summary>
        /// Once set by SetInventoryLayout or SetThumbnailLayout, nothing here sets it back, so the
        /// horizontal layout and its resize tracking stop for good.
        /// </summary>
        private bool inventoryLayout;
        private Vector2 lastSize;
        public event Action<InventoryItemData> Selected;
        public InventoryItemData Item { get { return item; } }
        public Sprite IconSprite { get { return icon != null ? icon.sprite : null; } }
        public Button Button { get { return button; } }
        public string DisplayName { get { return itemName != null ? itemName.text : string.Empty; } }
        private void Awake() { if (button != null) button.onClick.AddListener(Select); HideLegacyQualityArtwork(); }
        private void OnEnable() { RequestArtwork(); }
        /// <summary>
        /// Drops the leased artwork and puts the plain catalog or slot icon back, so a disabled
        /// card does not keep showing the leased sprite.
        /// </summary>
        private void OnDisable() { ReleaseArtwork(); if (icon != null && item != null) icon.sprite = QuaveZoVisualCatalog.EquipmentIcon(item) ?? IconFor(ItemPresentation.NormalizeSlot(item.slot)); }
        private void OnDestroy() { ReleaseArtwork(); if (button != null) button.onClick.RemoveListener(Select); }
        /// <summary>
        /// Reapplies the horizontal layout only when the card's rect size has changed since the
        /// last pass, because label heights depend on width.
        /// </summary>
        private void LateUpdate() { if (!inventoryLayout && lastSize != ((RectTransform)transform).rect.size) ApplyHorizontalLayout(); }
        /// <summary>
        /// Old artwork is released before the item changes, so a pending callback for the previous
        /// item is discarded by the revision check. The plain icon is set first and leased artwork
        /// is requested last, after the item is in place.
        /// </summary>
        public void Render(InventoryItemData value, string emptySlot = null)
        {
            ReleaseArtwork();
            HideLegacyQualityArtwork();
            item = value;
            string slot = ItemPresentation.NormalizeSlot(value != null ? value.slot : emptySlot);
            if (itemName != null) itemName.text = value != null ? value.name : UiText.Get("item.empty_equipment", "No {0} equipped", ItemPresentation.Capitalize(slot));
            if (rarity != null) { rarity.text = value != null ? ItemPresentation.Capitalize(value.rarity) : string.Empty; rarity.gameObject.SetActive(value != null); }
            // With includeStats the stat summary goes on a second metadata line, which makes the
            // card taller in PreferredHeight.
            if (metadata != null) metadata.text = value != null ? ItemPresentation.Capitalize(slot) + " | " + ItemPresentation.Level(value) + (includeStats ? "\n" + ItemPresentation.Summary(value) : string.Empty) : UiText.Get("item.empty_slot", "{0} slot", ItemPresentation.Capitalize(slot));
            if (icon != null) { icon.sprite = QuaveZoVisualCatalog.EquipmentIcon(value) ?? IconFor(slot); icon.preserveAspect = true; icon.color = Color.white; }
            if (equippedBadge != null) equippedBadge.SetActive(value != null && value.equipped);
            if (tooltip != null) tooltip.SetText(value != null ? value.name + " | " + ItemPresentation.Level(value) + "\n" + ItemPresentation.Summary(value) : string.Empty);
            ApplyColors(); if (!inventoryLayout) ApplyHorizontalLayout();
            RequestArtwork();
        }
        public void SetSelected(bool value) { selected = value; ApplyColors(); }
        public void SetTooltip(HoverTooltipView view) { if (tooltip != null) tooltip.SetView(view); }
        private float NameHeight(float width, float fontSize)
        {
            return TextHeight(itemName, width, fontSize);
        }
        /// <summary>
        /// Measures wrapped text height and changes the label to match: auto-sizing goes off, the
        /// given font size is applied, and wrapping and overflow are set. The result is rounded up
        /// and never below 20; width is clamped to at least 1. Empty or missing labels measure 0.
        /// </summary>
        private static float TextHeight(TextMeshProUGUI label, float width, float fontSize)
        {
            if (label == null || string.IsNullOrEmpty(label.text)) return 0f;
            label.enableAutoSizing = false; label.fontSize = fontSize; label.textWrappingMode = TextWrappingModes.Normal; label.overflowMode = TextOverflowModes.Overflow;
            return Mathf.Max(20f, Mathf.Ceil(label.GetPreferredValues(label.text, Mathf.Max(1f, width), 0f).y));
        }
        /// <summary>
        /// Under 240 wide the compact sizes are used. Example: width 200 gives a name at font 15
        /// over 184; icon column 32; rarity and metadata wrap over 200-32-24=144. If the name is
        /// 20, rarity 20 and metadata 40, bottom = max(32, 64) = 64 and the height is max(96,
        /// 20+64+20) = 104. It must track ApplyHorizontalLayout's arithmetic.
        /// </summary>
        public float PreferredHeight(float width)
        {
            bool compact = width < 240f;
            float nameHeight = NameHeight(width - 16f, compact ? 15f : 17f);
            float middle = compact ? 32f : 44f;
            float rarityHeight = item != null ? TextHeight(rarity, width - middle - 24f, compact ? 13f : 14f) : 0f;
            float metadataHeight = item != null ? TextHeight(metadata, width - middle - 24f, compact ? 13f : 14f) : 0f;
            float bottom = Mathf.Max(middle, rarityHeight + 4f + metadataHeight);
            return Mathf.Max(compact ? 96f : 108f, nameHeight + bottom + 20f);
        }
        /// <summary>
        /// Matches SetInventoryLayout: the 64 icon sits 8 from the top, and the name starts at 78.
        /// A 20-high name gives 106, raised to the 108 minimum.
        /// </summary>
        public float InventoryPreferredHeight(float width) { return Mathf.Max(108f, 86f + NameHeight(width - 16f, 14f)); }
        /// <summary>
        /// Stacked tile: the icon is centred at the top and only the name shows below it; rarity,
        /// metadata and the equipped badge are hidden.
        /// </summary>
        public void SetInventoryLayout(float width)
        {
            inventoryLayout = true;
            if (rarity != null) rarity.gameObject.SetActive(false);
            if (metadata != null) metadata.gameObject.SetActive(false);
            if (equippedBadge != null) equippedBadge.SetActive(false);
            if (itemName != null)
            {
                itemName.gameObject.SetActive(true);
                float nameH = NameHeight(width - 16f, 14f);
                PlaceHorizontalText(itemName, 8f, 8f, 78f, nameH);
            }
            if (icon != null)
            {
                RectTransform iconRect = icon.rectTransform;
                iconRect.pivot = iconRect.anchorMin = iconRect.anchorMax = new Vector2(.5f, 1f);
                iconRect.anchoredPosition = new Vector2(0f, -8f);
                iconRect.sizeDelta = new Vector2(64f, 64f);
            }
        }
        /// <summary>
        /// Icon-only square: the LayoutElement is pinned to size for min, preferred and max height,
        /// and the icon stretches to fill the card with a 6-unit inset.
        /// </summary>
        public void SetThumbnailLayout(float size)
        {
            inventoryLayout = true;
            LayoutElement layout = GetComponent<LayoutElement>();
            if (layout != null) { layout.minHeight = layout.preferredHeight = layout.maxHeight = size; }
            if (rarity != null) rarity.gameObject.SetActive(false);
            if (metadata != null) metadata.gameObject.SetActive(false);
            if (equippedBadge != null) equippedBadge.SetActive(false);
            if (itemName != null) itemName.gameObject.SetActive(false);
            if (icon != null)
            {
                RectTransform iconRect = icon.rectTransform;
                iconRect.anchorMin = Vector2.zero;
                iconRect.anchorMax = Vector2.one;
                iconRect.offsetMin = new Vector2(6f, 6f);
                iconRect.offsetMax = new Vector2(-6f, -6f);
            }
        }
        /// <summary>
        /// Places the name across the top, then the square icon below it on the left, with rarity
        /// and metadata stacked to its right. top is 12 plus the name height while the name starts
        /// at 8, leaving a 4-unit gap. Recording lastSize first keeps LateUpdate from running this
        /// again until the size changes.
        /// </summary>
        private void ApplyHorizontalLayout()
        {
            lastSize = ((RectTransform)transform).rect.size;
            bool compact = lastSize.x < 240f;
            float nameHeight = NameHeight(lastSize.x - 16f, compact ? 15f : 17f);
            float top = 12f + nameHeight;
            float middle = compact ? 32f : 44f;
            float textWidth = lastSize.x - middle - 24f;
            float rarityHeight = item != null ? TextHeight(rarity, textWidth, compact ? 13f : 14f) : 0f;
            float metadataHeight = item != null ? TextHeight(metadata, textWidth, compact ? 13f : 14f) : 0f;
            float preferred = PreferredHeight(lastSize.x);
            LayoutElement layout = GetComponent<LayoutElement>();
            // Min and preferred height are both set, so the parent layout cannot shrink the card
            // below its measured content.
            if (layout != null) { layout.minHeight = layout.preferredHeight = preferred; layout.maxHeight = float.MaxValue;
            }
            if (itemName != null) { itemName.gameObject.SetActive(true); PlaceHorizontalText(itemName, 8f, 8f, 8f, nameHeight); }
            if (icon != null)
            {
                RectTransform iconRect = icon.rectTransform;
                iconRect.pivot = iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 1f);
                iconRect.anchoredPosition = new Vector2(8f, -top);
                iconRect.sizeDelta = new Vector2(middle, middle);
            }
            if (rarity != null) PlaceHorizontalText(rarity, middle + 16f, 8f, top, rarityHeight);
            if (metadata != null) { metadata.gameObject.SetActive(item != null); PlaceHorizontalText(metadata, middle + 16f, 8f, top + rarityHeight + 4f, metadataHeight); }
            if (equippedBadge != null) equippedBadge.SetActive(item != null && item.equipped);
        }
        /// <summary>
        /// Anchors the label to the top edge, stretched horizontally with the given margins, and
        /// gives it a fixed height measured from the top.
        /// </summary>
        private static void PlaceHorizontalText(TextMeshProUGUI text, float left, float right, float top, float height)
        {
            RectTransform rect = text.rectTransform;
            rect.anchorMin = new Vector2(0f, 1f); rect.anchorMax = new Vector2(1f, 1f); rect.pivot = new Vector2(.5f, 1f);
            rect.offsetMin = new Vector2(left, -top - height); rect.offsetMax = new Vector2(-right, -top);
            text.alignment = TextAlignmentOptions.TopLeft;
        }
        /// <summary>
        /// Expects a slot already passed through NormalizeSlot; the three armour slots share one
        /// icon and any other value gets the fallback.
        /// </summary>
        private Sprite IconFor(string slot) { switch (slot) { case "weapon": return weaponIcon; case "trinket": return trinketIcon; case "helmet": case "chestplate": case "leggings": return armourIcon; default: return fallbackIcon; } }
        /// <summary>
        /// Turns off a child named "QualityArtwork" under the icon, if there is one; leased artwork
        /// is drawn straight into the icon instead.
        /// </summary>
        private void HideLegacyQualityArtwork()
        {
            Transform legacy = icon != null ? icon.transform.Find("QualityArtwork") : null;
            if (legacy != null) legacy.gameObject.SetActive(false);
        }
        /// <summary>
        /// Captures the revision, item and rarity at request time. The callback ignores a sprite
        /// once the card is destroyed or inactive, the lease has been released, or the item or its
        /// rarity has changed. If the lease already holds a sprite it is applied at once instead of
        /// waiting for a callback.
        /// </summary>
        private void RequestArtwork()
        {
            if (!isActiveAndEnabled || icon == null || item == null || artworkLease != null) return;
            int revision = artworkRevision; InventoryItemData expected = item; string expectedRarity = item.rarity;
            Action<Sprite> bind = sprite =>
            {
                // this == null uses Unity's destroyed-object check, since the callback can outlive
                // the component.
                if (this == null || !isActiveAndEnabled || artworkRevision != revision || !ReferenceEquals(item, expected) || item.rarity != expectedRarity || sprite == null) return;
                icon.sprite = sprite;
            };
            artworkLease = QuaveZoVisualCatalog.AcquireEquipmentArtwork(item, bind);
            if (artworkLease?.Sprite != null) bind(artworkLease.Sprite);
        }
        private void ReleaseArtwork() { artworkRevision++; artworkLease?.Dispose(); artworkLease = null; }
        private void ApplyColors()
        {
            if (itemName != null) itemName.color = item != null ? ItemPresentation.RarityColor(item.rarity) : new Color(.73f, .79f, .78f);
            // Selection colour overrides rarity for the frame; for the surface the order is
            // selected, then equipped, then the default colour.
            if (frame != null) frame.color = selected ? new Color(.91764706f, .7254902f, .34901962f) : item != null ? ItemPresentation.RarityBorderColor(item.rarity) : new Color(.36078432f, .43529412f, .4392157f);
            if (surface != null) surface.color = selected ? new Color(.21176471f, .3137255f, .3019608f) : item != null && item.equipped ? new Color(.14117648f, .24313726f, .24313726f) : new Color(.11372549f, .2f, .21960784f);
        }
        private void Select() { Selected?.Invoke(item); }
    }
    /// <summary>
    /// Detail panel: identity card, stat rows, comparison with the item equipped in the same slot,
    /// and equip, unequip, sell and forge buttons exposed for other code to wire up.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ItemInspectorView : MonoBehaviour
    {
        [SerializeField] private ItemCardView identity;
        [SerializeField] private RectTransform stats;
        [SerializeField] private RectTransform comparisonStats;
        [SerializeField] private ItemTextRowView textRowPrefab;
        [SerializeField] private TextMeshProUGUI comparisonTitle;
        [SerializeField] private TextMeshProUGUI description;
        [SerializeField] private TextMeshProUGUI equipped;
        [SerializeField] private Button equipButton;
        [SerializeField] private Button unequipButton;
        [SerializeField] private Button sellButton;
        [SerializeField] private TextMeshProUGUI sellLabel;
        [SerializeField] private HoverTooltipTrigger sellTooltip;
        [SerializeField] private Button forgeButton;
        public Button ForgeButton { get { return forgeButton; } }
        public Button EquipButton { get { return equipButton; } }
        public Button UnequipButton { get { return unequipButton; } }
        public Button SellButton { get { return sellButton; } }
        public string SellText { get { return sellLabel != null ? sellLabel.text : string.Empty; } }
        public RectTransform Stats { get { return stats; } }
        public RectTransform ComparisonStats { get { return comparisonStats; } }
        private void Awake()
        {
            // Moves the forge button into the equip button's parent, so it sits in that action row
            // and Render hides it with the row when nothing is selected.
            if (forgeButton != null && equipButton != null) forgeButton.transform.SetParent(equipButton.transform.parent, false);
        }
        /// <summary>
        /// Measures the rendered content and also writes the measured row height into the stats
        /// parent's LayoutElement. The stats and comparison columns share the width: 500 gives
        /// outer 476 and, with spacing 12, panels (476-12)/2 = 232. The row height is the taller
        /// column. Children counted for spacing start at 2, the identity card and the row host, and
        /// grow by one each for a visible description and equipped label.
        /// </summary>
        public float PreferredHeight(float width)
        {
            if (identity == null || !identity.gameObject.activeSelf) return 96f;
            RectTransform root = (RectTransform)identity.transform.parent;
            HorizontalLayoutGroup groups = stats.parent.GetComponent<HorizontalLayoutGroup>();
            float outer = Mathf.Max(100f, width - 24f); float panelWidth = (outer - (groups != null ? groups.spacing : 12f)) / 2f;
            float statsH = RowsHeight(stats, panelWidth);
            float comparisonH = TextHeight(comparisonTitle, panelWidth) + 4f + RowsHeight(comparisonStats, panelWidth);
            VerticalLayoutGroup layout = root.GetComponent<VerticalLayoutGroup>(); float rows = Mathf.Max(statsH, comparisonH);
            LayoutElement rowHost = stats.parent.GetComponent<LayoutElement>(); if (rowHost != null) { rowHost.minHeight = rowHost.preferredHeight = rows; rowHost.maxHeight = float.MaxValue; }
            float total = identity.PreferredHeight(outer) + rows + TextHeight(description, outer); int children = 2;
            if (description != null && description.gameObject.activeSelf) children++;
            if (equipped != null && equipped.gameObject.activeSelf) { total += TextHeight(equipped, outer); children++; }
            return total + (children - 1) * layout.spacing + 24f + 10f + 50f;
        }
        /// <summary>
        /// Unlike the card's version this leaves the label untouched and returns 0 for inactive
        /// labels, so hidden description or equipped text adds no height.
        /// </summary>
        private static float TextHeight(TextMeshProUGUI label, float width)
        {
            return label == null || !label.gameObject.activeSelf || string.IsNullOrEmpty(label.text) ? 0f : Mathf.Max(20f, label.GetPreferredValues(label.text, width, 0f).y);
        }
        /// <summary>
        /// Each active row counts at least 22 high, with 2 between rows; inactive rows are skipped.
        /// </summary>
        private static float RowsHeight(RectTransform rows, float width)
        {
            float total = 0f; int count = 0;
            foreach (Transform child in rows) if (child.gameObject.activeSelf) { var text = child.GetComponentInChildren<TextMeshProUGUI>(); total += Mathf.Max(22f, TextHeight(text, width) + 2f); count++; }
            return total + Mathf.Max(0, count - 1) * 2f;
        }
        /// <summary>
        /// Rebuilds the panel from scratch for the given item, or shows a prompt when item is null.
        /// While busy is true every action stays visible as its state requires but cannot be
        /// clicked.
        /// </summary>
        public void Render(InventoryItemData item, EquipmentData equipment, bool busy)
        {
            Clear(stats); Clear(comparisonStats);
            if (equipButton != null) equipButton.transform.parent.gameObject.SetActive(item != null);
            if (identity != null) { identity.gameObject.SetActive(item != null); if (item != null) identity.Render(item, "item"); }
            if (item == null)
            {
                if (comparisonTitle != null) comparisonTitle.text = string.Empty;
                if (description != null) { description.text = UiText.Get("item.select_to_inspect", "Select an item to see its stats and comparison."); description.gameObject.SetActive(true); }
                if (equipped != null) equipped.gameObject.SetActive(false);
                ShowAction(equipButton, false, false); ShowAction(unequipButton, false, false); ShowAction(sellButton, false, false); ShowAction(forgeButton, false, false);
                return;
            }
            if (description != null) { description.text = ItemPresentation.FlavorText(item); description.gameObject.SetActive(!string.IsNullOrWhiteSpace(description.text)); }
            if (equipped != null) { equipped.text = UiText.Get("item.equipped", "Equipped"); equipped.gameObject.SetActive(item.equipped); }
            foreach (var line in ItemPresentation.Stats(item, true)) AddRow(stats, line);
            // If the inspected item is the one already equipped in its slot, the comparison is
            // dropped and the title left empty.
            InventoryItemData current = equipment != null ? equipment.ForSlot(item.slot) : null; bool same = current != null && current.id == item.id; if (same) current = null;
            if (comparisonTitle != null) comparisonTitle.text = same ? string.Empty : current == null ? UiText.Get("item.empty_equipment", "No {0} equipped", ItemPresentation.Capitalize(ItemPresentation.NormalizeSlot(item.slot))) : UiText.Get("item.compared_with", "Compared with {0}", current.name);
            List<ItemTextLine> deltas = ItemPresentation.Deltas(item, current); foreach (var line in deltas) AddRow(comparisonStats, line);
            // The "No stat changes" row appears only when comparing against a different equipped
            // item that yields no deltas.
            if (current != null && deltas.Count == 0) AddRow(comparisonStats, new ItemTextLine(UiText.Get("item.no_stat_changes", "No stat changes"), 0));
            // Sell is always shown but enabled only when not busy and not equipped; the sell
            // tooltip below explains the equipped case.
            ShowAction(equipButton, !item.equipped, !busy); ShowAction(unequipButton, item.equipped, !busy); ShowAction(sellButton, true, !busy && !item.equipped); ShowAction(forgeButton, true, !busy);
            if (sellLabel != null) sellLabel.text = UiText.Get("item.sell_price", "Sell · {0} Gold", ItemPresentation.SellValue(item));
            if (sellTooltip != null) sellTooltip.SetText(item.equipped ? UiText.Get("item.unequip_before_sell", "Unequip this item before selling it.") : UiText.Get("item.sell_archive_hint", "Move this item to the sold-items archive."));
        }
        public void SetTooltip(HoverTooltipView view)
        {
            if (identity != null) identity.SetTooltip(view);
            if (sellTooltip != null) sellTooltip.SetView(view);
        }
        /// <summary>
        /// Spawns a row from the prefab under the given column; nothing happens without a parent or
        /// prefab.
        /// </summary>
        private void AddRow(RectTransform parent, ItemTextLine line)
        {
            if (parent == null || textRowPrefab == null) return;
            ItemTextRowView row = Instantiate(textRowPrefab, parent);
            row.Render(line); row.SetCompact();
        }
        private static void ShowAction(Button button, bool visible, bool enabled) { if (button == null) return; button.gameObject.SetActive(visible); button.interactable = enabled; }
        /// <summary>
        /// Children are deactivated as well as destroyed because Destroy takes effect at the end of
        /// the frame; without this, layout and RowsHeight would still count the old rows.
        /// </summary>
        private static void Clear(RectTransform content) { if (content == null) return; for (int i = content.childCount - 1; i >= 0; i--) { GameObject child = content.GetChild(i).gameObject; child.SetActive(false); Destroy(child); } }
    }
    /// <summary>
    /// One line of stat text with a tone number passed to ItemTextRowView; tone defaults to 0.
    /// </summary>
    public struct ItemTextLine { public readonly string Text; public readonly int Tone; public ItemTextLine(string text, int tone = 0) { Text = text; Tone = tone; } }
}
