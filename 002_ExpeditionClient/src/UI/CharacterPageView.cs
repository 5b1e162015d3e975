/*
 * Displays a hero's portrait, stats, equipped slots and backpack, and keeps an inspector in step
 * with the chosen item. Render rebuilds the whole page from a state snapshot, while
 * RenderSelection only updates highlights and the inspector. ApplyLayout then works out every size
 * from the page viewport width and switches between side-by-side and stacked arrangements.
 * LateUpdate watches the sizes that ApplyLayout cached and lays out the page again when any of
 * them changes. The ability book and forge panels replace the scrolling page, and a request-error
 * overlay with an optional retry callback shows only when neither panel is open.
 */
using System;
using System.Collections.Generic;
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    /// Renders the character's stats, equipment and inventory; item selection is
    /// forwarded to listeners and shown in the item inspector.
    [DisallowMultipleComponent]
    public sealed class CharacterPageView : MonoBehaviour
    {
        [SerializeField] private RawImage portrait;
        [SerializeField] private TextMeshProUGUI heroName;
        [SerializeField] private TextMeshProUGUI levelClass;
        [SerializeField] private TextMeshProUGUI gearscore;
        [SerializeField] private TextMeshProUGUI attack;
        [SerializeField] private TextMeshProUGUI defense;
        [SerializeField] private TextMeshProUGUI speed;
        [SerializeField] private TextMeshProUGUI crit;
        [SerializeField] private TextMeshProUGUI critDamage;
        [SerializeField] private HoverTooltipTrigger defenseTooltip;
        [SerializeField] private HoverTooltipTrigger critDamageTooltip;
        [SerializeField] private ItemCardView[] equipmentSlots;
        [SerializeField] private ItemCardView inventorySlotPrefab;
        [SerializeField] private RectTransform inventoryContent;
        [SerializeField] private GridLayoutGroup inventoryGrid;
        [SerializeField] private TextMeshProUGUI inventoryCapacity;
        [SerializeField] private GameObject inventoryEmpty;
        [SerializeField] private ItemInspectorView inspector;
        [SerializeField] private ScrollRect pageScroll;
        [SerializeField] private ScrollRect inventoryScroll;
        [SerializeField] private ScrollRect inspectorScroll;
        [SerializeField] private RectTransform primaryRow;
        [SerializeField] private ResponsiveLinearLayoutGroup primaryLayout;
        [SerializeField] private LayoutElement primarySize;
        [SerializeField] private LayoutElement dollSize;
        [SerializeField] private LayoutElement statsSize;
        [SerializeField] private GridLayoutGroup statGrid;
        [SerializeField] private RectTransform lowerRow;
        [SerializeField] private ResponsiveLinearLayoutGroup lowerLayout;
        [SerializeField] private LayoutElement lowerSize;
        [SerializeField] private LayoutElement shelfSize;
        [SerializeField] private LayoutElement inspectorSize;
        [SerializeField] private GameObject requestState;
        [SerializeField] private TextMeshProUGUI requestMessage;
        [SerializeField] private Button retryButton;
        [SerializeField] private AbilityBookView abilityBook;
        [SerializeField] private ForgePanelView forge;
        /// <summary>
        /// Kept so that inventory cards created later by RenderInventory get the same tooltip view
        /// that SetTooltip gave to the existing cards.
        /// </summary>
        private HoverTooltipView tooltip;
        /// <summary>
        /// Callback stored by ShowRequestState and run by the retry button; it is null when the
        /// error offers no retry.
        /// </summary>
        private Action retry;
        /// <summary>
        /// Sizes cached by ApplyLayout and UpdateInventoryGrid; LateUpdate compares the current
        /// sizes with these to decide whether to lay out again.
        /// </summary>
        private Vector2 lastSize;
        private float lastInventoryWidth;
        private float lastInventoryHeight;
        private float lastViewportWidth;
        /// <summary>
        /// Found lazily by ApplyInventoryHeader under the header's "Title" child; its last laid-out
        /// text is kept so that a text change triggers a new layout.
        /// </summary>
        private TextMeshProUGUI inventoryHeading;
        private string lastInventoryHeading;
        /// <summary>
        /// True while Render is writing content, so that resize callbacks fired meanwhile don't run
        /// ApplyLayout before the single pass at the end of Render.
        /// </summary>
        private bool rendering;
        public ForgePanelView Forge => forge;
        public bool IsForgeOpen => forge != null && forge.gameObject.activeSelf;

        public event Action<InventoryItemData> ItemSelected;

        public ItemInspectorView Inspector => inspector;
        public InventoryItemData InspectedItem { get; private set; }
        public AbilityBookView AbilityBook => abilityBook;
        public bool IsAbilityBookOpen => abilityBook != null && abilityBook.gameObject.activeSelf;

        /// <summary>
        /// Talent presentation is set before the panel is shown, so the book opens in the right
        /// mode. Any other route calls ShowAbilityBook(false), which also closes the forge and
        /// restores the page.
        /// </summary>
        public void ConfigureRoute(GameRoute route)
        {
            abilityBook?.SetTalentPresentation(route == GameRoute.Talents);
            if (route == GameRoute.AbilityBook || route == GameRoute.Talents)
            {
                ShowAbilityBook(true);
            }
            else if (route == GameRoute.Forge)
            {
                ShowForge(true);
            }
            else
            {
                ShowAbilityBook(false);
            }
        }

        /// <summary>
        /// The forge and the book are exclusive: opening either one turns the other off. When a
        /// panel is hidden, the error overlay comes back only if a message is still pending in
        /// requestMessage.
        /// </summary>
        public void ShowAbilityBook(bool visible)
        {
            if (forge != null) forge.gameObject.SetActive(false);
            if (abilityBook != null) abilityBook.gameObject.SetActive(visible);
            if (pageScroll != null) pageScroll.gameObject.SetActive(!visible);
            if (requestState != null) requestState.SetActive(
                !visible && requestMessage != null && !string.IsNullOrEmpty(requestMessage.text));
            ApplyLayout();
        }

        public void ShowForge(bool visible)
        {
            if (abilityBook != null) abilityBook.gameObject.SetActive(false);
            if (forge != null) forge.gameObject.SetActive(visible);
            if (pageScroll != null) pageScroll.gameObject.SetActive(!visible);
            if (requestState != null) requestState.SetActive(
                !visible && requestMessage != null && !string.IsNullOrEmpty(requestMessage.text));
            ApplyLayout();
        }
        public ScrollRect InventoryScroll => inventoryScroll;
        public ScrollRect InspectorScroll => inspectorScroll;
        public IReadOnlyList<ItemCardView> InventoryCards => inventoryCards;
        public IReadOnlyList<ItemCardView> EquipmentCards => equipmentSlots;

        /// <summary>
        /// Holds only the runtime-instantiated backpack cards; the equipment cards are serialized
        /// in equipmentSlots and never destroyed here.
        /// </summary>
        private readonly List<ItemCardView> inventoryCards = new List<ItemCardView>();

        /// <summary>
        /// Equipment cards are subscribed once for this component's lifetime and unsubscribed in
        /// OnDestroy. Inventory cards are subscribed per render in RenderInventory.
        /// </summary>
        private void Awake()
        {
            if (retryButton != null) retryButton.onClick.AddListener(Retry);
            foreach (var card in equipmentSlots ?? Array.Empty<ItemCardView>())
                if (card != null) card.Selected += SelectItem;
            if (requestState != null) requestState.SetActive(false);
            ApplyLayout();
        }

        private void OnDestroy()
        {
            if (retryButton != null) retryButton.onClick.RemoveListener(Retry);
            foreach (var card in equipmentSlots ?? Array.Empty<ItemCardView>())
                if (card != null) card.Selected -= SelectItem;
        }

        /// <summary>
        /// Skipped in edit mode and during Render; the LateUpdate size check catches anything
        /// missed here.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            if (!Application.isPlaying) return;
            if (!rendering) ApplyLayout();
        }

        private void LateUpdate()
        {
            // LateUpdate sees UI resizes without relying on a serialized event.
            Vector2 size = ((RectTransform)transform).rect.size;
            float inventoryWidth = inventoryContent != null ? inventoryContent.rect.width : 0;
            float inventoryHeight = inventoryScroll != null && inventoryScroll.viewport != null
                ? inventoryScroll.viewport.rect.height : 0;
            float viewportWidth = pageScroll != null && pageScroll.viewport != null
                ? pageScroll.viewport.rect.width : size.x;
            // Any change in page size, inventory content width, inventory viewport height, page
            // viewport width or heading text starts a full layout. The float sizes are compared
            // approximately so that rounding noise doesn't trigger one every frame.
            if (size != lastSize
                || !Mathf.Approximately(inventoryWidth, lastInventoryWidth)
                || !Mathf.Approximately(inventoryHeight, lastInventoryHeight)
                || !Mathf.Approximately(viewportWidth, lastViewportWidth)
                || (inventoryHeading != null && inventoryHeading.text != lastInventoryHeading))
                ApplyLayout();
            // The page scrolls only when its content is more than one unit taller than the
            // viewport. This is checked every frame because the content height settles after
            // layout rebuilds.
            if (pageScroll != null && pageScroll.content != null && pageScroll.viewport != null)
                pageScroll.vertical = pageScroll.content.rect.height > pageScroll.viewport.rect.height + 1;
            // Applied every frame, so the inspector never scrolls on its own even if something
            // turns its ScrollRect back on.
            DisableInnerScroll(inspectorScroll);
        }

        private static void DisableInnerScroll(ScrollRect scroll)
        {
            if (scroll == null) return;
            scroll.enabled = false;
            scroll.vertical = scroll.horizontal = false;
            scroll.StopMovement();
            if (scroll.verticalScrollbar != null) scroll.verticalScrollbar.gameObject.SetActive(false);
        }

        /// <summary>
        /// Passes one tooltip view to both stat tooltips, the inspector and every card that exists
        /// now; cards created later receive it from the tooltip field.
        /// </summary>
        public void SetTooltip(HoverTooltipView value)
        {
            tooltip = value;
            if (defenseTooltip != null) defenseTooltip.SetView(value);
            if (critDamageTooltip != null) critDamageTooltip.SetView(value);
            if (inspector != null) inspector.SetTooltip(value);
            foreach (var card in equipmentSlots ?? Array.Empty<ItemCardView>())
                if (card != null) card.SetTooltip(value);
            foreach (var card in inventoryCards) card.SetTooltip(value);
        }

        /// <summary>
        /// A missing state or character clears InspectedItem and leaves every view as it was. The
        /// forge renders its inventory before the page content, and it does so even though the rest
        /// of the page is laid out afterwards.
        /// </summary>
        public void Render(CharacterStateData state, InventoryItemData selected, bool busy)
        {
            if (state == null || state.character == null)
            {
                InspectedItem = null;
                return;
            }
            InspectedItem = selected;
            if (forge != null) forge.RenderInventory(state);

            rendering = true;
            var c = state.character;
            // Equipment from the state takes precedence over the character's own; an empty
            // EquipmentData keeps the slot lookups below free of null checks.
            var equipment = state.equipment ?? c.equipment ?? new EquipmentData();
            if (portrait != null)
            {
                portrait.texture = QuaveZoVisualCatalog.ClassPortrait(c.class_key);
                var weapon = equipment.ForSlot("weapon");
                // With no weapon slot filled, the portrait rig is bound to "unarmed" with a null
                // rarity.
                HeldWeaponRig.Bind(portrait, c.class_key,
                    weapon == null ? "unarmed" : weapon.prototype_key,
                    weapon != null ? weapon.rarity : null, true);
            }
            if (portrait != null && portrait.texture != null)
            {
                var ratio = portrait.GetComponent<AspectRatioFitter>();
                // Matches the fitter to the portrait texture's own width and height ratio so that
                // class portraits of different sizes are not stretched.
                if (ratio != null) ratio.aspectRatio = (float)portrait.texture.width / portrait.texture.height;
            }
            Set(heroName, c.name);
            Set(levelClass, UiText.Get("shared.hero_level_class", "Level {0} | {1}",
                c.level, string.IsNullOrEmpty(c.class_label) ? c.class_key : c.class_label));
            Set(gearscore, UiText.Get("item.gearscore", "Gearscore {0}", ItemPresentation.Gearscore(c.gearscore)));
            Set(attack, ItemPresentation.Number(c.atk));
            Set(defense, ItemPresentation.Number(c.def));
            Set(speed, ItemPresentation.Number(c.spd));
            Set(crit, ItemPresentation.Percent(c.crit));
            // A positive crit_multiplier is shown as given. Otherwise the value is derived from a
            // 1.75 base, so a crit_damage of 0.25 gives 2.0, which the tooltip below then presents
            // as both the total and the bonus.
            var displayedCritDamage = c.crit_multiplier > 0 ? c.crit_multiplier : 1.75f + c.crit_damage;
            Set(critDamage, ItemPresentation.Percent(displayedCritDamage));
            if (defenseTooltip != null) defenseTooltip.SetText(UiText.Get(
                "character.defense_tooltip",
                "About {0} damage reduction against a level {1} attacker. Defense / (Defense + 10 + 2.5 × effective level), capped at 75%. Effective level = max(1, your level + 0.02 × level gap × |level gap|), where level gap is attacker level minus your level.",
                ItemPresentation.Percent(c.defense_mitigation), Mathf.Max(1, c.level)));
            if (critDamageTooltip != null) critDamageTooltip.SetText(UiText.Get(
                "character.crit_damage_tooltip", "Critical hits deal {0} damage (base 175% + {1} bonus).",
                ItemPresentation.Percent(displayedCritDamage), ItemPresentation.Percent(c.crit_damage)));

            // Slot card i is paired with ItemPresentation.EquipmentSlots[i] by position, and the
            // loop stops at whichever array is shorter. The serialized order of equipmentSlots
            // must therefore match that slot list.
            for (var i = 0; i < (equipmentSlots?.Length ?? 0) && i < ItemPresentation.EquipmentSlots.Length; i++)
            {
                var card = equipmentSlots[i];
                if (card == null) continue;
                var item = equipment.ForSlot(ItemPresentation.EquipmentSlots[i]);
                card.Render(item, ItemPresentation.EquipmentSlots[i]);
                card.SetSelected(selected != null && item != null && selected.id == item.id);
            }
            RenderInventory(state.inventory, selected);
            if (inspector != null) inspector.Render(selected, equipment, busy);
            // The flag is cleared before the final ApplyLayout so that later resize callbacks work
            // again.
            rendering = false;
            ApplyLayout();
        }

        /// <summary>
        /// Highlights are matched by item id rather than by reference, so a selection taken from an
        /// older snapshot still marks the right card. Nothing is rebuilt here; only highlights, the
        /// inspector and the layout change.
        /// </summary>
        public void RenderSelection(InventoryItemData selected, EquipmentData equipment, bool busy)
        {
            InspectedItem = selected;
            foreach (var card in inventoryCards)
                card.SetSelected(selected != null && card.Item != null && card.Item.id == selected.id);
            foreach (var card in equipmentSlots ?? Array.Empty<ItemCardView>())
                if (card != null) card.SetSelected(selected != null && card.Item != null && card.Item.id == selected.id);
            if (inspector != null) inspector.Render(selected, equipment, busy);
            ApplyLayout();
        }

        /// <summary>
        /// The overlay shows only for a non-empty message and only while neither the ability book
        /// nor the forge is open. The message is still stored, so ShowAbilityBook and ShowForge can
        /// bring it back when the panel closes. Passing null or an empty message hides the overlay.
        /// </summary>
        public void ShowRequestState(string message, Action retryAction = null)
        {
            retry = retryAction;
            if (requestMessage != null) requestMessage.text = message ?? string.Empty;
            if (requestState != null) requestState.SetActive(!IsAbilityBookOpen && !IsForgeOpen
                && !string.IsNullOrEmpty(message));
            if (retryButton != null) retryButton.gameObject.SetActive(retryAction != null);
        }

        /// <summary>
        /// Every old card is unsubscribed and deactivated before it is destroyed. Because Destroy
        /// takes effect at the end of the frame, deactivation takes the card out of the grid layout
        /// at once.
        /// </summary>
        private void RenderInventory(CharacterInventoryData inventory, InventoryItemData selected)
        {
            foreach (var card in inventoryCards)
            {
                card.Selected -= SelectItem;
                card.gameObject.SetActive(false);
                Destroy(card.gameObject);
            }
            inventoryCards.Clear();
            var items = inventory == null ? Array.Empty<InventoryItemData>() : inventory.items ?? Array.Empty<InventoryItemData>();
            foreach (var item in items)
            {
                // Equipped items are skipped because they appear in the equipment slots, and null
                // entries are ignored as well.
                if (item == null || item.equipped || inventorySlotPrefab == null || inventoryContent == null) continue;
                var card = Instantiate(inventorySlotPrefab, inventoryContent);
                card.Render(item, null);
                card.SetSelected(selected != null && selected.id == item.id);
                card.SetTooltip(tooltip);
                card.Selected += SelectItem;
                inventoryCards.Add(card);
            }
            // A missing or non-positive capacity falls back to 20. A negative used_slots falls
            // back to the number of cards built, so three unequipped items with no server counts
            // read "3 / 20".
            var capacity = inventory != null && inventory.capacity > 0 ? inventory.capacity : 20;
            var used = inventory != null && inventory.used_slots >= 0 ? inventory.used_slots : inventoryCards.Count;
            Set(inventoryCapacity, used + " / " + capacity);
            if (inventoryEmpty != null) inventoryEmpty.SetActive(inventoryCards.Count == 0);
        }

        /// <summary>
        /// Works out every size from the page viewport width minus 44. For example, a width of 1000
        /// gives available 956 and a side column of 382.4, which is 40% clamped to 280–560. The
        /// page is narrow when available is below 720, or when the inspected item's preferred
        /// height at that side width plus 162 exceeds the viewport height minus 24. Returns early
        /// while the viewport has no usable width, before any element has a size.
        /// </summary>
        private void ApplyLayout()
        {
            if (primarySize == null || lowerSize == null || pageScroll == null) return;
            lastSize = ((RectTransform)transform).rect.size;
            lastViewportWidth = pageScroll.viewport != null ? pageScroll.viewport.rect.width : lastSize.x;
            var available = Mathf.Max(0f, lastViewportWidth - 44f);
            if (available <= 0) return;

            var viewportHeight = pageScroll.viewport.rect.height - 24f;
            var wideSideWidth = Mathf.Clamp(available * 0.4f, 280f, 560f);
            var narrow = available < 720f || InspectedItem != null && inspector != null
                && inspector.PreferredHeight(wideSideWidth) + 162f > viewportHeight;
            // Only when narrow with an item inspected does the lower layout turn horizontal,
            // placing the shelf at a fixed width beside the inspector. Otherwise the shelf and
            // inspector stack vertically.
            var stackedInspector = narrow && InspectedItem != null;
            if (primaryLayout != null)
            {
                primaryLayout.Vertical = narrow;
                primaryLayout.childForceExpandHeight = false;
            }
            if (lowerLayout != null)
            {
                lowerLayout.Vertical = !stackedInspector;
                lowerLayout.childForceExpandHeight = false;
            }

            var sideWidth = narrow ? available : Mathf.Clamp(available * 0.4f, 280f, 560f);
            var dollWidth = narrow ? available : available - sideWidth - 12;
            // Equipment cards take 30% of the doll width minus 40, clamped to 128–220. A doll
            // width of 500 gives (460 × 0.3) = 138.
            var equipmentCardWidth = Mathf.Clamp((dollWidth - 40) * 0.30f, 128f, 220f);
            var dollHeight = LayoutEquipment(equipmentCardWidth);
            // Three stat columns need a doll width of at least 620; with only two columns the stat
            // block is taller (248 instead of 180).
            var statColumns = dollWidth >= 620 ? 3 : 2;
            var statHeight = statColumns == 3 ? 180f : 248f;
            var characterHeight = dollHeight + statHeight + 12;
            var shelfWidth = Mathf.Clamp(available * 0.25f, 150f, 190f);
            // Beside the shelf, the inspector gets what remains after the shelf and a 16 gap. For
            // example, 956 available gives a shelf of 190 (25% clamped to 150–190) and an
            // inspector of 750.
            var actionWidth = stackedInspector ? available - shelfWidth - 16 : sideWidth;
            var inspectorHeight = InspectedItem != null && inspector != null
                ? inspector.PreferredHeight(actionWidth) : 96f;
            // In the stacked-inspector case the shelf matches the inspector height. Otherwise it
            // fills the viewport left over after the inspector and a 16 gap, clamped to 146–320.
            var shelfHeight = stackedInspector ? inspectorHeight : Mathf.Clamp(viewportHeight - inspectorHeight - 16f, 146f, 320f);
            var lowerHeight = stackedInspector ? inspectorHeight : shelfHeight + 16 + inspectorHeight;
            // When narrow, the character block and lower block stack with a 12 gap, so their
            // heights add. When wide, they sit side by side and the taller one sets the height.
            var pageHeight = narrow ? characterHeight + lowerHeight + 12f : Mathf.Max(characterHeight, lowerHeight);
            primarySize.preferredHeight = pageHeight;
            // Min, preferred and max are pinned to one value so that the layout group can neither
            // shrink nor grow this row.
            primarySize.minHeight = primarySize.maxHeight = primarySize.preferredHeight;
            primarySize.flexibleHeight = 0;
            // A preferred width of -1 leaves the width unset, so when narrow the lower block takes
            // its width from flexibleWidth instead.
            lowerSize.preferredWidth = narrow ? -1f : sideWidth;
            lowerSize.flexibleWidth = narrow ? 1f : 0f;
            lowerSize.minWidth = 0;
            lowerSize.maxWidth = float.MaxValue;
            lowerSize.preferredHeight = lowerHeight;
            lowerSize.minHeight = lowerSize.maxHeight = lowerSize.preferredHeight;
            lowerSize.flexibleHeight = 0;

            pageScroll.vertical = primarySize.preferredHeight + 24 > pageScroll.viewport.rect.height;

            var heroColumn = primaryRow != null ? primaryRow.Find("HeroColumn") : null;
            if (heroColumn != null && lowerRow != null)
            {
                // When narrow, lowerRow is moved to the front of its siblings; otherwise the hero
                // column is moved to the front of its own.
                if (narrow) lowerRow.SetAsFirstSibling(); else heroColumn.SetAsFirstSibling();
            }
            if (heroColumn != null) SetSize(heroColumn.GetComponent<LayoutElement>(), -1, characterHeight, 1);
            SetSize(dollSize, -1, dollHeight, 1);
            SetSize(statsSize, -1, statHeight, 1);
            SetSize(shelfSize, stackedInspector ? shelfWidth : -1, shelfHeight, stackedInspector ? 0 : 1);
            if (stackedInspector && shelfSize != null) shelfSize.maxWidth = shelfWidth;
            SetSize(inspectorSize, -1, inspectorHeight, 1);
            var columnWidth = dollWidth;
            var portraitFrame = portrait != null ? portrait.transform.parent.GetComponent<LayoutElement>() : null;
            if (portraitFrame != null)
            {
                // The portrait takes the width left after two equipment columns and 52 units,
                // clamped to 125–168, at a 125:156 shape. A doll width of 500 with 138 cards gives
                // 172, clamped to 168, so the height is 209.664.
                var portraitWidth = Mathf.Clamp(columnWidth - 2 * equipmentCardWidth - 36 - 16, 125f, 168f);
                var portraitHeight = portraitWidth * 156f / 125f;
                portraitFrame.minWidth = portraitFrame.preferredWidth = portraitFrame.maxWidth = portraitWidth;
                portraitFrame.minHeight = portraitFrame.preferredHeight = portraitFrame.maxHeight = portraitHeight;
            }
            if (statGrid != null)
            {
                statGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                statGrid.constraintCount = statColumns;
                // Cells share the doll width minus 28 and the column gaps but never drop below 100
                // wide. For example, 700 with three columns and a spacing of 8 gives (700 − 28 −
                // 16) / 3 ≈ 218.7.
                statGrid.cellSize = new Vector2(Mathf.Max(100f, (dollWidth - 28f - (statColumns - 1) * statGrid.spacing.x) / statColumns), 64f);
            }
            // Runs after the sizes are set and marks both rows for rebuild last, so the next
            // layout pass uses all the new values.
            ApplyInventoryHeader();
            UpdateInventoryGrid(narrow);
            if (primaryRow != null) LayoutRebuilder.MarkLayoutForRebuild(primaryRow);
            if (lowerRow != null) LayoutRebuilder.MarkLayoutForRebuild(lowerRow);
        }

        /// <summary>
        /// Positions the inventory heading and capacity label by hand, which is why the header's
        /// layout group is switched off. It returns until the header has a positive width, so it is
        /// retried on later layouts.
        /// </summary>
        private void ApplyInventoryHeader()
        {
            if (inventoryCapacity == null) return;
            var header = inventoryCapacity.transform.parent as RectTransform;
            if (header == null || header.rect.width <= 0) return;
            if (inventoryHeading == null)
                inventoryHeading = header.Find("Title")?.GetComponent<TextMeshProUGUI>();
            var element = header.GetComponent<LayoutElement>();
            if (inventoryHeading == null || element == null) return;

            // The header group otherwise passes the panel width to both labels.
            var group = header.GetComponent<HorizontalLayoutGroup>();
            if (group != null) group.enabled = false;
            var width = header.rect.width;
            // The capacity label is given its measured text width plus 4, never more than the
            // header itself.
            var capacityWidth = Mathf.Min(width,
                Mathf.Ceil(inventoryCapacity.GetPreferredValues(inventoryCapacity.text).x) + 4);
            // When the heading and capacity don't fit on one line with an 8 gap, the capacity
            // moves below a full-width heading. For example, in a 300-wide header, a 260 heading
            // plus 55 for the capacity plus 8 gives 323, so the labels stack.
            var side = inventoryHeading.GetPreferredValues(inventoryHeading.text).x + capacityWidth + 8 > width;
            var headingWidth = side ? width : Mathf.Max(1, width - capacityWidth - 8);
            var headingHeight = Mathf.Max(
                30, Mathf.Ceil(inventoryHeading.GetPreferredValues(inventoryHeading.text, headingWidth, float.PositiveInfinity).y));
            var valueHeight = Mathf.Max(24,
                Mathf.Ceil(inventoryCapacity.GetPreferredValues(inventoryCapacity.text, capacityWidth, float.PositiveInfinity).y));
            // A stacked header is the heading plus 4 plus the value height; a single-line header
            // uses the taller label. In both cases the header is at least 34 high.
            var height = Mathf.Max(34, side ? headingHeight + 4 + valueHeight : Mathf.Max(headingHeight, valueHeight));
            element.preferredHeight = element.maxHeight = height;
            element.minHeight = height;
            element.flexibleHeight = 0;
            inventoryHeading.rectTransform.SetInsetAndSizeFromParentEdge(
                RectTransform.Edge.Left, 0, headingWidth);
            inventoryHeading.rectTransform.SetInsetAndSizeFromParentEdge(
                RectTransform.Edge.Top, 0, headingHeight);
            inventoryCapacity.rectTransform.SetInsetAndSizeFromParentEdge(
                RectTransform.Edge.Left, width - capacityWidth, capacityWidth);
            // Stacked, the capacity sits 4 below the heading; on one line it is centred vertically
            // in the header height.
            inventoryCapacity.rectTransform.SetInsetAndSizeFromParentEdge(
                RectTransform.Edge.Top, side ? headingHeight + 4 : (height - valueHeight) * 0.5f, valueHeight);
            lastInventoryHeading = inventoryHeading.text;
        }

        /// <summary>
        /// Fixes every equipment card's row at the given width, sizes each card to its preferred
        /// height, and sums the card heights per parent row. The tallest row, with its spacing,
        /// padding and 24 extra, gives the doll height, which is never below 336. For example,
        /// three 100-high cards with a spacing of 8 and padding of 10 give 300 + 16 + 10 + 24 =
        /// 350.
        /// </summary>
        private float LayoutEquipment(float width)
        {
            var rowHeight = new Dictionary<Transform, float>();
            var visibleRows = new Dictionary<Transform, int>();
            foreach (var card in equipmentSlots ?? Array.Empty<ItemCardView>())
            {
                if (card == null) continue;
                var row = card.transform.parent;
                var rowSize = row.GetComponent<LayoutElement>();
                if (rowSize != null)
                {
                    rowSize.minWidth = 0;
                    rowSize.preferredWidth = rowSize.maxWidth = width;
                    rowSize.flexibleWidth = 0;
                }
                var height = card.PreferredHeight(width);
                var cardSize = card.GetComponent<LayoutElement>();
                if (cardSize != null) cardSize.minHeight = cardSize.preferredHeight = height;
                // Rows are keyed by parent transform, so cards sharing a column add up. Null cards
                // are skipped and never counted as visible.
                if (!rowHeight.ContainsKey(row)) { rowHeight[row] = 0; visibleRows[row] = 0; }
                rowHeight[row] += height;
                visibleRows[row]++;
            }
            var equipmentHeight = 336f;
            foreach (var pair in rowHeight)
            {
                var group = pair.Key.GetComponent<VerticalLayoutGroup>();
                var gaps = group != null ? group.spacing * Mathf.Max(0, visibleRows[pair.Key] - 1) + group.padding.vertical : 0;
                equipmentHeight = Mathf.Max(equipmentHeight, pair.Value + gaps + 24);
            }
            return equipmentHeight;
        }

        /// <summary>
        /// The narrow flag is accepted but the grid is sized only from the content width and the
        /// card count. The widths and heights read here are cached for the LateUpdate change check.
        /// </summary>
        private void UpdateInventoryGrid(bool narrow)
        {
            if (inventoryGrid == null || inventoryContent == null) return;
            const float minCardWidth = 144f;
            const float spacing = 8f;
            var available = Mathf.Max(1f, inventoryContent.rect.width - inventoryGrid.padding.horizontal);
            var viewportHeight = inventoryScroll != null && inventoryScroll.viewport != null
                ? Mathf.Max(1f, inventoryScroll.viewport.rect.height) : 254f;
            lastInventoryWidth = inventoryContent.rect.width;
            lastInventoryHeight = viewportHeight;
            var count = inventoryCards.Count;
            // Fits as many 144-wide cards with 8 gaps as the width allows, but never more columns
            // than cards and never fewer than one. An available width of 460 gives floor(468 /
            // 152) = 3 columns of (460 − 16) / 3 = 148.
            var columns = Mathf.Max(1, Mathf.Min(count, Mathf.FloorToInt((available + spacing) / (minCardWidth + spacing))));
            var cellWidth = Mathf.Max(1f, (available - (columns - 1) * spacing) / columns);
            var rowHeight = 108f;
            // Every row uses the tallest card's preferred height at this cell width, with a floor
            // of 108, so a long item name raises all rows equally.
            foreach (var card in inventoryCards)
                rowHeight = Mathf.Max(rowHeight, card.InventoryPreferredHeight(cellWidth));

            inventoryGrid.spacing = new Vector2(spacing, spacing);
            inventoryGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            inventoryGrid.constraintCount = columns;
            inventoryGrid.cellSize = new Vector2(cellWidth, rowHeight);
            // TMP preferred widths must not restore the earlier wide card pitch after
            // GridLayoutGroup repositions cards in a narrower panel.
            foreach (var card in inventoryCards) card.SetInventoryLayout(cellWidth);
            // With no cards there are zero rows, and the content is only as tall as its vertical
            // padding.
            var rows = Mathf.CeilToInt(count / (float)columns);
            var preferredHeight = rows > 0
                ? rows * rowHeight + (rows - 1) * spacing + inventoryGrid.padding.vertical
                : inventoryGrid.padding.vertical;
            inventoryContent.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, preferredHeight);
            if (inventoryScroll != null)
            {
                inventoryScroll.horizontal = false;
                inventoryScroll.vertical = preferredHeight > viewportHeight;
                // The inventory ScrollRect is enabled only when the content overflows, so a short
                // backpack doesn't take drag input.
                inventoryScroll.enabled = inventoryScroll.vertical;
                if (inventoryScroll.verticalScrollbar != null)
                {
                    inventoryScroll.verticalScrollbar.gameObject.SetActive(inventoryScroll.vertical);
                    // Reserve the active rail; never hide cells behind the bar.
                    var rail = (RectTransform)inventoryScroll.verticalScrollbar.transform;
                    var offset = inventoryScroll.viewport.offsetMax;
                    // The viewport's right edge is pulled in by the rail width plus 4 while
                    // scrolling, and reset to zero otherwise.
                    offset.x = inventoryScroll.vertical ? -rail.rect.width - 4 : 0;
                    inventoryScroll.viewport.offsetMax = offset;
                }
            }
        }

        /// <summary>
        /// Clears every min, max and flexible height before applying a size, so values left by
        /// earlier layouts can't pin the element. A width of -1 leaves the preferred width unset.
        /// </summary>
        private static void SetSize(LayoutElement element, float width, float height, float flexibleWidth)
        {
            if (element == null) return;
            element.preferredWidth = width;
            element.preferredHeight = height;
            element.flexibleWidth = flexibleWidth;
            element.minWidth = 0;
            element.minHeight = 0;
            element.maxWidth = float.MaxValue;
            element.maxHeight = float.MaxValue;
            element.flexibleHeight = 0;
        }

        /// <summary>
        /// Both equipment and inventory cards route through here, so listeners receive the selected
        /// item without knowing which kind of card was clicked.
        /// </summary>
        private void SelectItem(InventoryItemData item)
        {
            ItemSelected?.Invoke(item);
        }

        private void Retry()
        {
            retry?.Invoke();
        }

        /// <summary>
        /// A null text becomes an empty label, and labels that are not assigned are ignored.
        /// </summary>
        private static void Set(TextMeshProUGUI label, string text)
        {
            if (label != null) label.text = text ?? string.Empty;
        }
    }
}
