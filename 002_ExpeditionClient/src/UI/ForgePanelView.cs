/*
 * Drives a forge screen that lists the player's equipped and carried items, shows a forge preview
 * for the chosen item, and reports upgrade attempts. RenderInventory builds the item cards, Open
 * resets the detail side, Render fills captions and stat rows from a preview for the same item,
 * and ShowRequest and ShowOutcome report request progress and results. The shared flags busy,
 * retry and HasUnresolvedAttempt gate every button and card through Controls, which also picks the
 * hint text and reruns ApplyLayout. ApplyLayout places the panels from the view's size and moves
 * the footer into the scrolling content when it cannot fit beside it. The anvil image shows a
 * model texture, an icon fallback or a leased artwork sprite, and a revision counter drops artwork
 * callbacks that arrive after the item has changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class ForgePanelView : MonoBehaviour
    {
        [SerializeField] private ItemCardView identity;
        [SerializeField] private TextMeshProUGUI heading;
        [SerializeField] private TextMeshProUGUI message;
        [SerializeField] private TextMeshProUGUI tier;
        [SerializeField] private TextMeshProUGUI statsHeading;
        [SerializeField] private TextMeshProUGUI chance;
        [SerializeField] private TextMeshProUGUI cost;
        [SerializeField] private TextMeshProUGUI outcome;
        [SerializeField] private TextMeshProUGUI hint;
        [SerializeField] private RectTransform statRows;
        [SerializeField] private ItemTextRowView rowPrefab;
        [SerializeField] private Button attemptButton;
        [SerializeField] private TextMeshProUGUI attemptLabel;
        [SerializeField] private Button retryButton;
        [SerializeField] private Button closeButton;
        [SerializeField] private ScrollRect scroll;
        [SerializeField] private RectTransform detailPanel;
        [SerializeField] private RectTransform equipmentShelf;
        [SerializeField] private RectTransform costPanel;
        [SerializeField] private RectTransform itemContent;
        [SerializeField] private ItemCardView itemPrefab;
        [SerializeField] private GameObject emptyItems;
        [SerializeField] private RawImage workshopArt;
        [SerializeField] private RawImage anvilItem;
        [SerializeField] private UnityEngine.UI.Image anvilFallback;
        /// <summary>
        /// Cards owned by this view: RenderInventory destroys and rebuilds them on each call, and
        /// Controls walks them to set their interactable and selected states.
        /// </summary>
        private readonly List<ItemCardView> itemCards = new List<ItemCardView>();
        /// <summary>
        /// Stat rows created by Add, in display order, and destroyed by ClearRows on every Open or
        /// Render.
        /// </summary>
        private readonly List<ItemTextRowView> rows = new List<ItemTextRowView>();
        /// <summary>
        /// UiText.Revision that the last layout was measured with. LateUpdate reruns ApplyLayout
        /// when it differs, so changed text gets its captions re-measured.
        /// </summary>
        private int textRevision = -1;
        /// <summary>
        /// Frame number at or after which LateUpdate scrolls the outcome caption into view. -1
        /// means no scroll is pending.
        /// </summary>
        private int revealOutcomeAfterFrame = -1;
        /// <summary>
        /// Artwork lease for the item on the anvil. ClearAnvil disposes it and sets it to null.
        /// </summary>
        private ItemQualityArtwork.Lease anvilArtwork;
        /// <summary>
        /// Incremented by every ClearAnvil. An artwork callback that captured an older value is
        /// ignored, so a slow load cannot overwrite a newer item.
        /// </summary>
        private int anvilArtworkRevision;
        /// <summary>
        /// Character id from the last RenderInventory call. When it changes, or when it is 0, the
        /// anvil is cleared.
        /// </summary>
        private int modelOwner;
        private Tween modelTween;
        /// <summary>
        /// Id of the item under inspection, or 0 when there is none. It marks the selected card,
        /// and ShowOutcome only treats a result for this id as a valid request.
        /// </summary>
        private int inspectedItemId;
        private bool busy;
        /// <summary>
        /// Pending retry action. While it is set, attempts and card selection are locked and the
        /// retry button can show.
        /// </summary>
        private Action retry;
        /// <summary>
        /// Size and canvas scale from the last layout pass, kept so LateUpdate can detect a change.
        /// </summary>
        private Vector2 lastSize;
        private float lastCanvasScale;

        public RawImage AnvilItem => anvilItem;

        public event Action<InventoryItemData> ItemSelected;
        public IReadOnlyList<ItemCardView> ItemCards => itemCards;
        public bool IsBusy => busy;
        /// <summary>
        /// Scale factor of the anvil image's canvas, or 1 when there is none. The 0.01 floor keeps
        /// the division in FitAnvilArtwork finite.
        /// </summary>
        private float ArtworkCanvasScale =>
            Mathf.Max(0.01f, anvilItem != null && anvilItem.canvas != null ? anvilItem.canvas.scaleFactor : 1f);

        public event Action AttemptRequested;
        public event Action CloseRequested;
        public ForgePreviewData Preview { get; private set; }
        public ForgeAttemptData Outcome { get; private set; }
        public bool HasUnresolvedAttempt { get; private set; }
        public Button AttemptButton => attemptButton;
        public Button RetryButton => retryButton;
        public Button CloseButton => closeButton;
        public ScrollRect Scroll => scroll;
        public string StatsCaption => statsHeading != null ? statsHeading.text : string.Empty;
        public string CostText => cost != null ? cost.text : string.Empty;
        public string ChanceText => chance != null ? chance.text : string.Empty;

        /// <summary>
        /// Hooks up the buttons and hides any "QualityArtwork" child template under the anvil
        /// image. Controls then sets the starting states: with no preview yet, the attempt button
        /// is disabled.
        /// </summary>
        private void Awake()
        {
            if (attemptButton != null) attemptButton.onClick.AddListener(Attempt);
            if (retryButton != null) retryButton.onClick.AddListener(Retry);
            if (closeButton != null) closeButton.onClick.AddListener(Close);
            Transform template = anvilItem != null ? anvilItem.transform.Find("QualityArtwork") : null;
            if (template != null) template.gameObject.SetActive(false);
            Controls();
        }

        /// <summary>
        /// Disposes the artwork lease and kills the tween before the button listeners are removed.
        /// </summary>
        private void OnDestroy()
        {
            ClearAnvil();
            if (attemptButton != null) attemptButton.onClick.RemoveListener(Attempt);
            if (retryButton != null) retryButton.onClick.RemoveListener(Retry);
            if (closeButton != null) closeButton.onClick.RemoveListener(Close);
        }

        private void LateUpdate()
        {
            // Re-lays out when the panel is resized, the UI text changes, or the canvas scale
            // changes, because all three affect measured sizes.
            if (((RectTransform)transform).rect.size != lastSize || textRevision != UiText.Revision
                || !Mathf.Approximately(lastCanvasScale, ArtworkCanvasScale)) ApplyLayout();
            // The reveal waits until the frame after ShowOutcome, so the layout rebuilt for the
            // new outcome text is in place first.
            if (revealOutcomeAfterFrame < 0 || Time.frameCount < revealOutcomeAfterFrame) return;
            // The pending reveal is consumed here, so any early return below drops it rather than
            // trying again.
            revealOutcomeAfterFrame = -1;
            // Scrolling only makes sense when the outcome caption is visible and sits inside the
            // scroll content, which is the case in compact layout.
            if (outcome == null || scroll == null || scroll.content == null || scroll.viewport == null
                || !outcome.gameObject.activeInHierarchy || !outcome.transform.IsChildOf(scroll.content)) return;
            // Forces a canvas update so the content and caption rectangles reflect the new text
            // before they are measured.
            Canvas.ForceUpdateCanvases();
            // Height by which the content exceeds the viewport. When the content fits, there is
            // nothing to scroll.
            float scrollable = scroll.content.rect.height - scroll.viewport.rect.height;
            if (scrollable <= 0f) return;
            // Computes the caption bounds in viewport space. The gap between the viewport top and
            // the caption top is converted to a normalized offset. Example: scrollable 400,
            // viewport yMax 300, caption top 100 gives 200 / 400 = 0.5 subtracted from the
            // position, which brings the caption's top up to the viewport's top. The result is
            // clamped to 0..1.
            Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(scroll.viewport, outcome.transform);
            scroll.StopMovement();
            scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition
                - (scroll.viewport.rect.yMax - bounds.max.y) / scrollable);
        }

        /// <summary>
        /// Positions every panel from the view's current size, then decides whether the footer
        /// docks to the bottom of the detail panel or is placed inside the scrolling content.
        /// </summary>
        private void ApplyLayout()
        {
            if (scroll == null || detailPanel == null || heading == null || hint == null) return;
            // The size and scale are recorded before the zero-size check, so a collapsed panel is
            // not laid out again until one of them changes.
            lastSize = ((RectTransform)transform).rect.size;
            lastCanvasScale = ArtworkCanvasScale;
            if (lastSize.x <= 0f || lastSize.y <= 0f) return;
            textRevision = UiText.Revision;
            // Example: at width 1000, the work area is 960 (clamped to 520..1520), the detail
            // panel is 355.2 wide, the shelf is 240 wide, left is 20 and detailRight is 980. The
            // work area is centred in the panel.
            float workArea = Mathf.Min(1520f, Mathf.Max(520f, lastSize.x - 40f));
            float detailWidth = Mathf.Min(460f, Mathf.Max(280f, workArea * 0.37f));
            float shelfWidth = Mathf.Min(300f, Mathf.Max(170f, workArea * 0.25f));
            float detailRight = (lastSize.x + workArea) * 0.5f, left = (lastSize.x - workArea) * 0.5f;
            // The top inset of 96 leaves room for the 88-unit title bar placed below.
            Position(detailPanel, detailRight - detailWidth, detailRight, 96f, 16f);
            Position(equipmentShelf, left, left + shelfWidth, 96f, Mathf.Max(180f, lastSize.y * 0.31f));
            // The cost panel fills a bottom band of height max(170, 29% of the height). Example:
            // at height 800 its top inset is 568, so the band runs from 16 to 232 above the
            // bottom.
            Position(costPanel, left, left + shelfWidth, lastSize.y - Mathf.Max(170f, lastSize.y * 0.29f), 16f);
            // The anvil board fills the gap between the shelf and the detail panel, with 12 units
            // of space on each side.
            if (anvilItem != null) Position((RectTransform)anvilItem.transform.parent,
                left + shelfWidth + 12f, detailRight - detailWidth - 12f,
                Mathf.Max(120f, lastSize.y * 0.20f), Mathf.Max(110f, lastSize.y * 0.22f));
            // Refits any loaded artwork sprite, because the board it must fit inside may have
            // changed size.
            FitAnvilArtwork(anvilArtwork?.Sprite);
            // The title bar spans the top 88 units and is inset by the same left margin on both
            // sides as the work area.
            var titleBar = (RectTransform)heading.transform.parent;
            titleBar.anchorMin = new Vector2(0f, 1f);
            titleBar.anchorMax = Vector2.one;
            titleBar.offsetMin = new Vector2(left, -88f); titleBar.offsetMax = new Vector2(-left, 0f);
            if (equipmentShelf != null) {
                // The shelf title is measured at the shelf width minus its 12-unit side margins,
                // and is at least 32 high. The item list's top edge is pushed below the title so
                // the two never overlap.
                TMP_Text title = equipmentShelf.Find("Title")?.GetComponent<TMP_Text>();
                float titleHeight = CaptionHeight(title, shelfWidth - 24f, 32f);
                if (title != null) { title.rectTransform.offsetMin = new Vector2(12f, -10f - titleHeight); title.rectTransform.offsetMax = new Vector2(-12f, -10f); }
                RectTransform items = equipmentShelf.Find("ItemsScroll") as RectTransform;
                if (items != null) items.offsetMax = new Vector2(items.offsetMax.x, -titleHeight - 16f);
            }
            // The hint's parent is the footer. Its VerticalLayoutGroup padding is subtracted from
            // the caption width and added into the footer height.
            var panel = (RectTransform)hint.transform.parent;
            VerticalLayoutGroup layout = panel.GetComponent<VerticalLayoutGroup>();
            float captionWidth = detailWidth - layout.padding.horizontal;
            // The captions are sized at the docked width first. Their minimum heights of 70 and 76
            // keep the footer from jumping as the text changes.
            SizeCaption(outcome, captionWidth, 70f); SizeCaption(hint, captionWidth, 76f);
            LayoutElement action = ((RectTransform)attemptButton.transform.parent).GetComponent<LayoutElement>();
            // The action area is made taller only when the retry button is visible. Retry set and
            // not busy is the same rule Controls uses for that button.
            if (action != null) action.preferredHeight = retry != null && !busy ? 134f : 84f;
            float required = FooterHeight(panel, layout);
            // Compact mode is used when the footer plus 104 units of space for the stats would not
            // fit in the detail panel's height.
            bool compact = scroll.content != null && required + 104f > detailPanel.rect.height;
            if (compact)
            {
                VerticalLayoutGroup contentLayout = scroll.content.GetComponent<VerticalLayoutGroup>();
                // Inside the scroll content, the captions are narrower: the viewport width and the
                // content's own padding also limit them, so the captions and the footer height are
                // measured again.
                float available = (scroll.viewport != null ? Mathf.Min(detailWidth, scroll.viewport.rect.width) : detailWidth)
                    - layout.padding.horizontal - (contentLayout != null ? contentLayout.padding.horizontal : 0);
                SizeCaption(outcome, available, 70f); SizeCaption(hint, available, 76f);
                required = FooterHeight(panel, layout);
            }
            RectTransform parent = compact ? scroll.content : detailPanel;
            // The footer is reparented only on a mode change. SetAsLastSibling keeps it after the
            // stat rows when it joins the content.
            if (panel.parent != parent)
            {
                panel.SetParent(parent, false);
                panel.SetAsLastSibling();
            }
            // The footer height is pinned to the measured value. When docked, ignoreLayout keeps
            // any layout group on the detail panel from moving it; in compact mode it takes part
            // in the content layout.
            LayoutElement footerLayout = panel.TryGetComponent(out LayoutElement existingLayoutElement) ? existingLayoutElement : panel.gameObject.AddComponent<LayoutElement>();
            footerLayout.ignoreLayout = !compact;
            footerLayout.minHeight = footerLayout.preferredHeight = footerLayout.maxHeight = required;
            footerLayout.flexibleHeight = 0f;
            RectTransform viewport = (RectTransform)scroll.transform;
            viewport.anchorMin = Vector2.zero; viewport.anchorMax = Vector2.one;
            // When docked, the scroll area's bottom is raised by the footer height plus 8, so the
            // stats never slide under the footer.
            viewport.offsetMin = new Vector2(0f, compact ? 4f : required + 8f); viewport.offsetMax = new Vector2(0f, -4f);
            if (!compact)
            {
                // The docked footer is anchored along the bottom edge, 4 units up, with exactly
                // the required height.
                panel.anchorMin = Vector2.zero; panel.anchorMax = new Vector2(1f, 0f);
                panel.pivot = new Vector2(0.5f, 0f);
                panel.offsetMin = new Vector2(0f, 4f); panel.offsetMax = new Vector2(0f, required + 4f);
            }
            LayoutRebuilder.MarkLayoutForRebuild(scroll.content);
            FantasyControlFeedback.RevealAfterLayout(transform);
            RawImageCrop.Apply(workshopArt);
        }

        /// <summary>
        /// Returns the text's preferred height at the given width with unlimited height, rounded up
        /// plus 4, and never below the minimum. A missing text yields the minimum. Example: 61.3
        /// becomes 66, and with a minimum of 70 the result is 70.
        /// </summary>
        private static float CaptionHeight(TMP_Text text, float width, float minimum)
        {
            return text == null ? minimum : Mathf.Max(minimum, Mathf.Ceil(
                text.GetPreferredValues(text.text, Mathf.Max(1f, width), float.PositiveInfinity).y) + 4f);
        }

        /// <summary>
        /// Sums the vertical padding, the preferred height of each active child and the spacing
        /// between them. Example: padding 20, children of 84, 70 and 76 with spacing 8 give 20 +
        /// 230 + 2 × 8 = 266.
        /// </summary>
        private static float FooterHeight(RectTransform footer, VerticalLayoutGroup layout)
        {
            float height = layout.padding.vertical;
            int visible = 0;
            foreach (RectTransform child in footer)
                if (child.gameObject.activeSelf) { height += LayoutUtility.GetPreferredHeight(child); visible++; }
            return height + Mathf.Max(0, visible - 1) * layout.spacing;
        }

        private static void SizeCaption(TMP_Text text, float width, float minimum)
        {
            // An inactive caption is skipped and keeps its previous sizes. FooterHeight likewise
            // counts only active children, so the two stay consistent.
            if (text == null || !text.gameObject.activeSelf) return;
            LayoutElement caption = text.TryGetComponent(out LayoutElement existingLayoutElement) ? existingLayoutElement : text.gameObject.AddComponent<LayoutElement>();
            // Setting min, preferred and max to one value fixes the caption height against
            // layout-group stretching.
            caption.minHeight = caption.preferredHeight = caption.maxHeight = CaptionHeight(text, width, minimum);
            caption.flexibleHeight = 0f;
        }

        /// <summary>
        /// Anchors the target to the parent's left edge and stretches it vertically. left and right
        /// are x offsets from that edge; top and bottom are insets from the parent's top and
        /// bottom.
        /// </summary>
        private static void Position(RectTransform target, float left, float right, float top, float bottom)
        {
            if (target == null) return;
            target.anchorMin = Vector2.zero; target.anchorMax = new Vector2(0f, 1f);
            target.offsetMin = new Vector2(left, bottom); target.offsetMax = new Vector2(right, -top);
        }

        /// <summary>
        /// Rebuilds the item shelf for a character. The anvil is cleared when the owner changes or
        /// there is no character, so one character's artwork never shows for another.
        /// </summary>
        public void RenderInventory(CharacterStateData state)
        {
            int owner = state?.character?.id ?? 0;
            if (owner != modelOwner || owner == 0) ClearAnvil();
            modelOwner = owner;
            if (itemContent == null || itemPrefab == null) return;
            foreach (ItemCardView card in itemCards)
                if (card != null)
                {
                    card.Selected -= SelectItem;
                    // Deactivated before Destroy so the old cards leave the layout at once rather
                    // than at the end of the frame.
                    card.gameObject.SetActive(false);
                    Destroy(card.gameObject);
                }
            itemCards.Clear();
            InventoryItemData[] values = state?.inventory?.items ?? Array.Empty<InventoryItemData>();
            EquipmentData equipment = state?.equipment ?? state?.character?.equipment;
            // Equipped slot items come first, then the inventory. Nulls and ids of 0 or less are
            // dropped, and a duplicate id keeps its first entry, so an equipped item appears once,
            // in slot order.
            IEnumerable<InventoryItemData> selectable = equipment == null
                ? Array.Empty<InventoryItemData>() : ItemPresentation.EquipmentSlots.Select(slot => equipment.ForSlot(slot));
            foreach (InventoryItemData item in selectable.Concat(values)
                .Where(item => item != null && item.id > 0).GroupBy(item => item.id).Select(group => group.First()))
            {
                ItemCardView card = Instantiate(itemPrefab, itemContent);
                LayoutElement cardSize = card.TryGetComponent(out LayoutElement existingLayoutElement) ? existingLayoutElement : card.gameObject.AddComponent<LayoutElement>();
                // Every card has a fixed height of 112 and does not flex.
                cardSize.minHeight = cardSize.preferredHeight = 112f;
                cardSize.flexibleHeight = 0f;
                card.Render(item);
                card.SetSelected(item.id == inspectedItemId);
                card.Selected += SelectItem;
                itemCards.Add(card);
            }
            // If the inspected item is no longer present, its artwork is cleared, but
            // inspectedItemId itself is kept.
            if (inspectedItemId > 0 && !itemCards.Any(card => card.Item.id == inspectedItemId)) ClearAnvil();
            if (emptyItems != null) emptyItems.SetActive(itemCards.Count == 0);
            Controls();
        }

        /// <summary>
        /// Selection is forwarded only under the same rule Controls uses to make cards
        /// interactable: not busy, no unresolved attempt and no pending retry.
        /// </summary>
        private void SelectItem(InventoryItemData item)
        {
            if (!busy && !HasUnresolvedAttempt && retry == null) ItemSelected?.Invoke(item);
        }

        /// <summary>
        /// Starts inspecting an item: clears the preview, outcome, retry and unresolved flag,
        /// blanks the captions and rows, and scrolls to the top. busy and the message text are left
        /// as they were.
        /// </summary>
        public void Open(InventoryItemData item)
        {
            inspectedItemId = item != null ? item.id : 0;
            if (heading != null) heading.text = UiText.Get("shared.route.forge", "Forge");
            Preview = null;
            Outcome = null;
            HasUnresolvedAttempt = false;
            retry = null;
            if (identity != null) identity.Render(item, "item");
            RenderAnvil(item);
            if (outcome != null) { outcome.text = string.Empty; outcome.gameObject.SetActive(false); }
            if (tier != null) tier.text = string.Empty;
            if (statsHeading != null) statsHeading.text = UiText.Get("forge.item_stats", "Item stats");
            if (chance != null) chance.text = string.Empty;
            if (cost != null) cost.text = string.Empty;
            ClearRows();
            if (scroll != null) scroll.verticalNormalizedPosition = 1f;
            Controls();
            ApplyLayout();
        }

        public void Render(InventoryItemData item, ForgePreviewData value)
        {
            inspectedItemId = item != null ? item.id : 0;
            // A preview is accepted only when it is complete and its item_id matches the item.
            // Otherwise Preview is null, and ShowRequest below also clears busy, the retry action
            // and the unresolved flag.
            Preview = item != null && value != null && value.IsComplete && value.item_id == item.id ? value : null;
            if (identity != null) identity.Render(item, "item");
            RenderAnvil(item);
            ClearRows();
            if (statsHeading != null) statsHeading.text = UiText.Get("forge.item_stats", "Item stats");
            if (Preview == null)
            {
                ShowRequest(UiText.Get("forge.preview_unavailable", "The Forge preview could not be read. Refresh before attempting an upgrade."), false);
                return;
            }
            if (heading != null) heading.text = UiText.Get("shared.route.forge", "Forge");
            // An eligible preview shows current-to-target values. An ineligible one shows current
            // values with the reason.
            if (statsHeading != null) statsHeading.text = value.eligible ? UiText.Get("forge.expected_stats", "Expected item stats on success") : UiText.Get("forge.current_stats", "Current item stats");
            if (tier != null) tier.text = value.eligible ? UiText.Get("forge.tier_upgrade", "{0} to {1}",
                Upgrade(value.current_upgrade), Upgrade(value.target_upgrade)) : UiText.Get("forge.tier_reason", "{0} · {1}",
                    Upgrade(value.current_upgrade), value.reason);
            if (chance != null) chance.text = value.eligible ? UiText.Get("forge.success_chance", "Success chance {0}", ItemPresentation.Percent(value.success_chance)) : UiText.Get("forge.maximum_tier", "Maximum tier reached");
            if (cost != null) cost.text = value.eligible ? Cost(value.cost, value) : UiText.Get("forge.no_further_upgrade", "No further upgrade is available.");
            // When the item is not eligible, the target is the current stats, so no row is toned
            // as an improvement.
            ItemStatsData target = value.eligible ? value.target_stats : value.current_stats;
            AddStat(UiText.Get("item.stat.attack", "Attack"), value.current_stats.atk, target.atk);
            AddStat(UiText.Get("item.stat.defense", "Defense"), value.current_stats.def, target.def);
            AddStat(UiText.Get("item.stat.hp", "HP"), value.current_stats.hp, target.hp);
            AddStat(UiText.Get("item.stat.speed", "Speed"), value.current_stats.spd, target.spd);
            // Crit chance and crit damage are formatted as percentages. AddStat skips any stat
            // that is zero in both columns.
            AddStat(UiText.Get("item.stat.crit_chance", "Crit Chance"), value.current_stats.crit, target.crit, true);
            AddStat(UiText.Get("item.stat.crit_damage", "Crit Damage"), value.current_stats.crit_damage, target.crit_damage, true);
            // Weapon lines appear only when the current weapon has damage. The affix lines also
            // require the displayed weapon to have an affix. The label, mechanic and description
            // come from the current weapon.
            if (value.current_weapon?.HasDamage == true)
            {
                ForgeWeaponData currentWeapon = value.current_weapon;
                ForgeWeaponData displayWeapon = value.eligible ? value.target_weapon : currentWeapon;
                if (displayWeapon != null) Add(value.eligible
                    ? UiText.Get("forge.damage_upgrade", "Base Damage  {0} to {1}", Range(currentWeapon), Range(displayWeapon))
                    : UiText.Get("forge.damage_current", "Base Damage  {0}", Range(currentWeapon)));
                if (currentWeapon.HasAffix && displayWeapon?.HasAffix == true)
                {
                    Add(currentWeapon.affix.label + " · " + ItemPresentation.Capitalize(currentWeapon.affix.specialization));
                    Add(value.eligible
                        ? UiText.Get("forge.affix_upgrade", "{0} to {1} {2}", ItemPresentation.Percent(currentWeapon.affix.strength),
                            ItemPresentation.Percent(displayWeapon.affix.strength), ItemPresentation.Capitalize(currentWeapon.affix.mechanic))
                        : UiText.Get("forge.affix_current", "{0} {1}", ItemPresentation.Percent(currentWeapon.affix.strength),
                            ItemPresentation.Capitalize(currentWeapon.affix.mechanic)));
                    Add(currentWeapon.affix.description);
                }
            }
            // The gearscore line is always added last, after any weapon lines.
            Add(value.eligible ? UiText.Get("forge.gearscore_upgrade", "Gearscore  {0} to {1}", ItemPresentation.Gearscore(value.current_gearscore),
                ItemPresentation.Gearscore(value.target_gearscore)) : UiText.Get("forge.gearscore_current", "Gearscore  {0}", ItemPresentation.Gearscore(value.current_gearscore)));
            Controls();
        }

        /// <summary>
        /// Sets the three gating flags and the message together, then Controls applies them. While
        /// inFlight is true, the retry button is hidden and the cards, close button and attempt
        /// button are disabled.
        /// </summary>
        public void ShowRequest(string text, bool inFlight, Action retryAction = null, bool unresolvedAttempt = false)
        {
            busy = inFlight;
            retry = retryAction;
            HasUnresolvedAttempt = unresolvedAttempt;
            if (message != null) message.text = text ?? string.Empty;
            Controls();
        }

        public void ShowOutcome(ForgeAttemptData result)
        {
            // Outcome is stored even when the result does not match the inspected item.
            Outcome = result;
            // A result counts as valid only for the inspected item, with a non-empty request id,
            // and when the confirmation presenter returns true. The key is built from the item id
            // and the request id, and the effect name depends on success.
            bool foundValidRequest = result != null && result.item_id == inspectedItemId
                && !string.IsNullOrEmpty(result.request_id)
                && FantasyUiConfirmation.Present(this, "forge:" + result.item_id + ":" + result.request_id,
                    result.succeeded ? "forge" : "defeat");
            if (foundValidRequest && anvilItem != null && (anvilItem.enabled || anvilFallback != null && anvilFallback.enabled))
            {
                // The previous punch is killed and the scale reset first, so repeated outcomes do
                // not stack scale changes. SetUpdate(true) runs the 4.5%, 0.35-second punch
                // independently of Time.timeScale.
                modelTween?.Kill(false);
                anvilItem.rectTransform.localScale = Vector3.one;
                modelTween = anvilItem.rectTransform.DOPunchScale(Vector3.one * 0.045f, 0.35f, 4, 0.3f).SetUpdate(true);
            }
            // The outcome text is shown for any non-null result. Only the punch and the
            // scroll-to-outcome depend on the result being valid.
            if (outcome == null || result == null) return;
            outcome.gameObject.SetActive(true);
            outcome.text = result.succeeded ? UiText.Get("forge.upgrade_succeeded", "Upgrade succeeded · {0}\nSpent {1}", Upgrade(result.new_upgrade), Cost(result.cost))
                : UiText.Get("forge.upgrade_failed", "Upgrade failed · Item remains {0}\nSpent {1}", Upgrade(result.new_upgrade), Cost(result.cost));
            outcome.color = result.succeeded ? new Color(0.47f, 0.9f, 0.56f) : new Color(0.96f, 0.52f, 0.47f);
            ApplyLayout();
            // The scroll is scheduled for the next frame, after this frame's layout changes have
            // been applied.
            if (foundValidRequest) revealOutcomeAfterFrame = Time.frameCount + 1;
        }

        private void OnDisable()
        {
            // A pending reveal is dropped and the artwork lease released. RenderAnvil refuses to
            // draw while the view is disabled.
            revealOutcomeAfterFrame = -1;
            ClearAnvil();
        }

        /// <summary>
        /// Clears the anvil, then shows the item's model texture, or falls back to the identity
        /// card's icon. Open and Render render the identity card first, so the icon is current.
        /// Example: a 512×256 texture gives an aspect ratio of 2.
        /// </summary>
        private void RenderAnvil(InventoryItemData item)
        {
            ClearAnvil();
            if (anvilItem == null || !isActiveAndEnabled || item == null || item.id <= 0) return;
            anvilItem.texture = QuaveZoVisualCatalog.ItemModel(item.prototype_key);
            anvilItem.enabled = anvilItem.texture != null;
            float aspect = 1f;
            if (anvilItem.texture != null) aspect = (float)anvilItem.texture.width / anvilItem.texture.height;
            else if (anvilFallback != null)
            {
                anvilFallback.sprite = identity != null ? identity.IconSprite : null;
                anvilFallback.enabled = anvilFallback.sprite != null;
                if (anvilFallback.enabled) aspect = anvilFallback.sprite.rect.width / anvilFallback.sprite.rect.height;
            }
            AspectRatioFitter fitter = anvilItem.GetComponent<AspectRatioFitter>();
            if (fitter != null) fitter.aspectRatio = aspect;
            // The revision is captured after ClearAnvil incremented it. A later clear makes this
            // callback stale.
            int revision = anvilArtworkRevision;
            Action<Sprite> complete = sprite =>
            {
                // Bails out if the component was destroyed (Unity null), is inactive, or has moved
                // on to another item, or if no sprite arrived.
                if (this == null || !isActiveAndEnabled || revision != anvilArtworkRevision || sprite == null) return;
                anvilItem.texture = sprite.texture;
                // Maps the sprite's sub-rectangle to UV space. Example: a 256×256 sprite at (256,
                // 0) in a 1024×512 texture gives (0.25, 0, 0.25, 0.5).
                anvilItem.uvRect = new Rect(
                    sprite.rect.x / sprite.texture.width, sprite.rect.y / sprite.texture.height,
                    sprite.rect.width / sprite.texture.width, sprite.rect.height / sprite.texture.height);
                anvilItem.enabled = true;
                if (anvilFallback != null) { anvilFallback.sprite = null; anvilFallback.enabled = false; }
                if (fitter != null) fitter.aspectRatio = sprite.rect.width / sprite.rect.height;
                FitAnvilArtwork(sprite);
            };
            anvilArtwork = QuaveZoVisualCatalog.AcquireEquipmentArtwork(item, complete);
            // When the lease already holds a sprite, it is applied immediately rather than waiting
            // for the callback.
            if (anvilArtwork?.Sprite != null) complete(anvilArtwork.Sprite);
        }

        /// <summary>
        /// The revision is incremented first so in-flight artwork callbacks are ignored. The image
        /// is then reset to a blank, hidden state with the aspect fitter re-enabled, since
        /// FitAnvilArtwork disables it.
        /// </summary>
        private void ClearAnvil()
        {
            anvilArtworkRevision++;
            anvilArtwork?.Dispose();
            anvilArtwork = null;
            modelTween?.Kill(false);
            modelTween = null;
            if (anvilFallback != null) { anvilFallback.sprite = null; anvilFallback.enabled = false; }
            if (anvilItem == null) return;
            AspectRatioFitter fitter = anvilItem.GetComponent<AspectRatioFitter>();
            if (fitter != null) fitter.enabled = true;
            anvilItem.rectTransform.localScale = Vector3.one;
            anvilItem.color = Color.white;
            anvilItem.uvRect = new Rect(0f, 0f, 1f, 1f);
            anvilItem.texture = null;
            anvilItem.enabled = false;
        }

        /// <summary>
        /// Sizes the artwork in canvas units from the sprite's pixel size and shrinks it uniformly
        /// to fit the board, never enlarging it. Example: an 800×400 sprite at scale 2 becomes
        /// 400×200; on a 300×300 board the factor is min(1, 0.75, 1.5) = 0.75, giving 300×150.
        /// </summary>
        private void FitAnvilArtwork(Sprite sprite)
        {
            if (sprite == null || anvilItem == null) return;
            RectTransform target = anvilItem.rectTransform;
            var board = target.parent as RectTransform;
            if (board == null || board.rect.width <= 0f || board.rect.height <= 0f) return;
            Vector2 size = sprite.rect.size / ArtworkCanvasScale;
            size *= Mathf.Min(1f, board.rect.width / size.x, board.rect.height / size.y);
            AspectRatioFitter fitter = anvilItem.GetComponent<AspectRatioFitter>();
            // The aspect fitter is turned off so it cannot override the explicit sizeDelta set
            // below.
            if (fitter != null) fitter.enabled = false;
            target.pivot = target.anchorMin = target.anchorMax = new Vector2(0.5f, 0.5f);
            target.anchoredPosition = Vector2.zero;
            target.sizeDelta = size;
        }

        private void Controls()
        {
            // An attempt needs a complete, eligible, affordable, modifiable preview and an idle
            // view with no unresolved attempt or pending retry.
            bool valid = Preview != null && Preview.IsComplete && Preview.eligible && Preview.affordable && Preview.can_modify
                && !busy && !HasUnresolvedAttempt && retry == null;
            if (attemptButton != null) attemptButton.interactable = valid;
            if (attemptLabel != null) attemptLabel.text = Preview != null && Preview.eligible
                ? UiText.Get("forge.attempt_upgrade", "Attempt {0}", Upgrade(Preview.target_upgrade))
                : UiText.Get("forge.upgrade_unavailable", "Upgrade unavailable");
            if (retryButton != null)
            {
                // The retry button shows only when a retry action exists and no request is in
                // flight.
                retryButton.gameObject.SetActive(!busy && retry != null);
                retryButton.interactable = !busy;
            }
            // Close is blocked while busy or unresolved, but a pending retry alone does not block
            // it.
            if (closeButton != null) closeButton.interactable = !busy && !HasUnresolvedAttempt;
            foreach (ItemCardView card in itemCards)
            {
                card.Button.interactable = !busy && !HasUnresolvedAttempt && retry == null;
                card.SetSelected(card.Item.id == inspectedItemId);
            }
            // The hint takes the first of these that applies: unconfirmed outcome, missing
            // preview, modification block, ineligibility, lack of gold, then the general attempt
            // note.
            if (hint != null) hint.text = HasUnresolvedAttempt
                ? UiText.Get("forge.outcome_unconfirmed", "Outcome unconfirmed · Retry checks the same attempt without spending twice.")
                : Preview == null ? UiText.Get("forge.preview_required", "Read a fresh preview before forging.")
                : !Preview.can_modify ? Preview.modification_block_reason : !Preview.eligible ? Preview.reason
                : !Preview.affordable ? UiText.Get("forge.not_enough_gold", "You need more Gold for this upgrade.")
                : UiText.Get("forge.attempt_hint", "An attempt consumes the listed cost on success or failure. Failure keeps your item and current upgrade.");
            // Re-lays out because the hint text and the retry button's visibility change the
            // footer height.
            ApplyLayout();
        }

        private void Attempt()
        {
            // Re-checks interactable so the event fires only under the conditions Controls
            // computed.
            if (attemptButton != null && attemptButton.interactable) AttemptRequested?.Invoke();
        }

        private void Retry()
        {
            if (!busy) retry?.Invoke();
        }

        private void Close()
        {
            if (!busy && !HasUnresolvedAttempt) CloseRequested?.Invoke();
        }

        /// <summary>
        /// 0 is shown as the localized "Base"; any other value is shown with a leading "+".
        /// </summary>
        private static string Upgrade(int value) => value != 0 ? "+" + value : UiText.Get("forge.base", "Base");
        private static string Range(ForgeWeaponData value) => ItemPresentation.Number(value.minimum) + "–" + ItemPresentation.Number(value.maximum);
        /// <summary>
        /// With a preview, the gold the player has is shown beside the cost. Without one, only the
        /// cost is shown.
        /// </summary>
        private static string Cost(ForgeCostData value, ForgePreviewData preview = null)
        {
            if (value == null) return string.Empty;
            return preview == null ? UiText.Get("forge.gold_cost", "{0} Gold", value.gold)
                : UiText.Get("forge.gold_available", "{0} Gold · Have {1}", value.gold, preview.gold_available);
        }

        /// <summary>
        /// Skips stats that are zero in both columns. The row gets tone 1 when the target exceeds
        /// the current value. It reads Preview.eligible, so Render calls it only after Preview is
        /// set.
        /// </summary>
        private void AddStat(string label, float current, float target, bool percentage = false)
        {
            if (current == 0f && target == 0f) return;
            Func<float, string> format = percentage ? ItemPresentation.Percent : ItemPresentation.Number;
            Add(Preview.eligible
                ? UiText.Get("forge.stat_upgrade", "{0}  {1} to {2}", label, format(current), format(target))
                : UiText.Get("forge.stat_current", "{0}  {1}", label, format(current)), target > current ? 1 : 0);
        }

        private void Add(string text, int tone = 0)
        {
            if (statRows == null || rowPrefab == null) return;
            // Each call appends a new row after the existing ones, so rows appear in the order
            // they are added.
            ItemTextRowView row = Instantiate(rowPrefab, statRows);
            rows.Add(row);
            row.Render(new ItemTextLine(text, tone));
        }

        private void ClearRows()
        {
            foreach (ItemTextRowView row in rows)
                if (row != null)
                {
                    // Deactivated before Destroy so the old rows vanish from the layout in this
                    // frame.
                    row.gameObject.SetActive(false);
                    Destroy(row.gameObject);
                }
            rows.Clear();
        }
    }
}
