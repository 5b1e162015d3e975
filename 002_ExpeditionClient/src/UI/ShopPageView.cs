/*
 * Shows a shop catalog as category and offer buttons, a detail panel for the selected offer, a
 * boss-token wallet and a list of saved boss rewards. Render rebuilds everything from fresh data,
 * and RenderOffers and RefreshSelection redraw the narrower parts as the player clicks. Purchases
 * and collections are not carried out here: PurchaseRequested and CollectionRequested are raised,
 * and the caller reports progress back through ShowRequest or SetBusy. The busy and unresolved
 * flags gate every button. Each LateUpdate re-measures button and text heights and decides whether
 * the two columns sit side by side or stack.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class ShopPageView : MonoBehaviour
    {
        [SerializeField] private RectTransform categories;
        [SerializeField] private RectTransform offers;
        [SerializeField] private RectTransform savedRewards;
        [SerializeField] private ResponsiveLinearLayoutGroup columns;
        [SerializeField] private TextMeshProUGUI details;
        [SerializeField] private TextMeshProUGUI wallet;
        [SerializeField] private TextMeshProUGUI message;
        [SerializeField] private TextMeshProUGUI empty;
        [SerializeField] private RawImage icon;
        [SerializeField] private RectTransform iconFrame;
        [SerializeField] private Button buttonPrefab;
        [SerializeField] private Button purchaseButton;
        [SerializeField] private Button refreshButton;
        [SerializeField] private Button retryButton;

        /// <summary>
        /// These lists hold the buttons in creation order. SetBusy and RefreshSelection find a
        /// button by repeating the same filter over the data, so the order must match the filtered
        /// catalog or reward order.
        /// </summary>
        private readonly List<Button> offerButtons = new List<Button>();
        private readonly List<Button> categoryButtons = new List<Button>();
        private readonly List<Button> rewardButtons = new List<Button>();
        /// <summary>
        /// Holds only a complete catalog. Render stores null for an incomplete one, and every
        /// reader treats null as "nothing to show".
        /// </summary>
        private Expedition.Client.Core.ShopCatalogData shop;
        private Expedition.Client.Core.PendingBossRewardData[] pending;
        private Expedition.Client.Core.SetInfoData[] equippedSets;
        private string category;
        /// <summary>
        /// The selection is kept as a key, not an object reference, so it carries over when Render
        /// brings in a new catalog with the same offer keys.
        /// </summary>
        private string selectedKey;
        /// <summary>
        /// busy blocks all input. unresolved blocks everything except the retry button; see
        /// SetBusy.
        /// </summary>
        private bool busy;
        private bool unresolved;
        /// <summary>
        /// The -1 starting values never match a real width or text revision, so the first
        /// LayoutColumns call always counts as a change.
        /// </summary>
        private float lastColumnWidth = -1f;
        private int columnTextRevision = -1;
        private LayoutElement offerColumnSize;
        private LayoutElement detailColumnSize;
        private TextMeshProUGUI offerHeading;
        private ItemQualityArtwork.Lease offerArtwork;
        /// <summary>
        /// Raised by every ClearIcon. An artwork callback captures the value it saw and does
        /// nothing if the counter has moved on since then.
        /// </summary>
        private int offerArtworkRevision;

        public Expedition.Client.Core.ShopCatalogData Shop => shop;
        /// <summary>
        /// The offer is looked up again on every read. It is null when there is no catalog or when
        /// the stored key matches no offer.
        /// </summary>
        public Expedition.Client.Core.ShopOfferData SelectedOffer => shop?.offers == null
            ? null : Array.Find(shop.offers, value => value.key == selectedKey);
        public IReadOnlyList<Button> OfferButtons => offerButtons;
        public IReadOnlyList<Button> RewardButtons => rewardButtons;
        public Button PurchaseButton => purchaseButton;
        public Button RefreshButton => refreshButton;
        public Button RetryButton => retryButton;
        public bool IsBusy => busy;
        public bool IsUnresolved => unresolved;
        public string DetailsText => details == null ? string.Empty : details.text;
        public event Action PurchaseRequested;
        public event Action<Expedition.Client.Core.PendingBossRewardData> CollectionRequested;

        private void Awake()
        {
            if (purchaseButton != null) purchaseButton.onClick.AddListener(Purchase);
            // The column LayoutElements found here are required by LayoutColumns, which does
            // nothing if either one is missing. The optional "Title" child is only used for height
            // measuring in LateUpdate.
            if (offers != null && offers.parent != null)
            {
                offerColumnSize = offers.parent.GetComponent<LayoutElement>();
                var title = offers.parent.Find("Title");
                if (title != null) offerHeading = title.GetComponent<TextMeshProUGUI>();
            }
            if (details != null) detailColumnSize = details.transform.parent.GetComponent<LayoutElement>();
        }

        /// <summary>
        /// OnDisable released the icon, so enabling the view draws the selection again and reloads
        /// its artwork.
        /// </summary>
        private void OnEnable() { RefreshSelection(); }
        private void OnDisable() { ClearIcon(); }
        private void OnDestroy()
        {
            ClearIcon();
            if (purchaseButton != null) purchaseButton.onClick.RemoveListener(Purchase);
        }

        private void Purchase()
        {
            // The same conditions as the button's interactable state are checked again at click
            // time. The event carries no data; the listener reads SelectedOffer.
            if (!busy && !unresolved && shop?.IsComplete == true && SelectedOffer?.can_buy == true)
                PurchaseRequested?.Invoke();
        }

        public void Render(
            Expedition.Client.Core.ShopCatalogData catalog,
            Expedition.Client.Core.PendingBossRewardData[] rewards,
            Expedition.Client.Core.SetInfoData[] activeSets)
        {
            // An incomplete catalog is treated exactly like a null one. The lists are emptied and
            // RefreshSelection shows the "select an offer" placeholder.
            shop = catalog?.IsComplete == true ? catalog : null;
            pending = rewards ?? Array.Empty<Expedition.Client.Core.PendingBossRewardData>();
            equippedSets = activeSets;
            if (shop == null)
            {
                Clear(categories); Clear(offers); Clear(savedRewards);
                offerButtons.Clear(); rewardButtons.Clear(); categoryButtons.Clear();
                RefreshSelection();
                return;
            }
            // Keeps the current category if the new catalog still has it. Otherwise falls back to
            // the first category, or to null when there are none.
            if (Array.Find(shop.categories, value => value.key == category) == null)
                category = shop.categories.Length > 0 ? shop.categories[0].key : null;

            Clear(categories);
            categoryButtons.Clear();
            foreach (Expedition.Client.Core.ShopCategoryData definition in shop.categories)
            {
                // 42 is only a starting height. LateUpdate later resizes the button to fit its
                // wrapped label, never going below 42.
                var button = CreateButton(categories, definition.label, 42);
                button.onClick.AddListener(() => SelectCategory(definition.key));
                categoryButtons.Add(button);
            }
            RenderOffers();

            Clear(savedRewards);
            rewardButtons.Clear();
            foreach (Expedition.Client.Core.PendingBossRewardData reward in pending)
            {
                // Incomplete rewards get no button, so rewardButtons indices can differ from
                // pending indices. SetBusy skips the same entries to stay aligned.
                if (reward?.IsComplete != true) continue;
                var definition = CreateButton(savedRewards, UiText.Get(
                    "shop.saved_reward",
                    "Collect {0}\nTier {1} | {2} | {3}{4}",
                    reward.item.name, reward.tier, ItemPresentation.Capitalize(reward.item.slot), reward.day,
                    reward.can_collect
                        ? string.Empty
                        : UiText.Get("shop.collection_blocked", "\nFree a bag slot and finish the current activity.")),
                    96);
                // Busy state and can_collect are checked again when the button is clicked, not
                // when it was created.
                definition.onClick.AddListener(() => { if (!busy && !unresolved && reward.can_collect) CollectionRequested?.Invoke(reward); });
                rewardButtons.Add(definition);
            }
            if (savedRewards != null) savedRewards.gameObject.SetActive(rewardButtons.Count > 0);
            // Applies the current busy and unresolved state to the buttons just created.
            SetBusy(busy, unresolved);
        }

        private void SelectCategory(string key)
        {
            // Unknown keys are ignored. Clearing selectedKey lets RenderOffers pick the first
            // offer of the new category.
            if (busy || unresolved || shop == null ||
                Array.Find(shop.categories, value => value.key == key) == null)
                return;
            category = key;
            selectedKey = null;
            RenderOffers();
        }

        private void RenderOffers()
        {
            Clear(offers);
            offerButtons.Clear();
            // Example: offer "a" is selected in one category and the player switches to another.
            // The key no longer matches the category, so the first offer in the new category is
            // chosen, or null if it has none.
            if (SelectedOffer == null || SelectedOffer.category != category)
                selectedKey = Array.Find(shop.offers, value => value.category == category)?.key;
            foreach (Expedition.Client.Core.ShopOfferData offer in shop.offers)
            {
                if (offer.category != category) continue;
                var button = CreateButton(offers, UiText.Get(
                    "shop.offer_card",
                    "{0}\nTier {1} | {2} | {3} {4}\n{5}",
                    offer.label, offer.tier, ItemPresentation.Capitalize(offer.slot),
                    offer.cost.amount, CurrencyLabel(offer.cost),
                    offer.can_buy ? UiText.Get("shop.available", "Available") : offer.block_reason), 104);
                button.onClick.AddListener(() => SelectOffer(offer.key));
                offerButtons.Add(button);
            }
            if (empty != null)
            {
                empty.gameObject.SetActive(offerButtons.Count == 0);
                empty.text = UiText.Get("shop.no_offers", "No offers are available in this category.");
            }
            // RefreshSelection colours the new buttons and sets the purchase button. SetBusy then
            // applies the lock state to the new offer buttons.
            RefreshSelection();
            SetBusy(busy, unresolved);
        }

        public void SelectOffer(string key)
        {
            // Only offers in the current category can be selected, which keeps selectedKey
            // matching one of the visible buttons.
            if (busy || unresolved || shop?.IsComplete != true ||
                Array.Find(shop.offers, value => value.key == key && value.category == category) == null)
                return;
            selectedKey = key;
            RefreshSelection();
        }

        private void RefreshSelection()
        {
            var offer = SelectedOffer;
            // ClearIcon disposes the previous lease and raises the revision, so a late callback
            // for the previously selected offer cannot overwrite this one.
            ClearIcon();
            if (icon != null)
            {
                // ReSharper disable Unity.PerformanceCode
                icon.texture = string.IsNullOrWhiteSpace(offer?.icon)
                    ? null : Resources.Load<Texture2D>(offer.icon);
                (iconFrame != null ? iconFrame.gameObject : icon.gameObject)
                    .SetActive(icon.texture != null);
                int revision = offerArtworkRevision;
                Action<Sprite> setIcon = sprite =>
                {
                    if (this == null || !isActiveAndEnabled || revision != offerArtworkRevision || sprite == null)
                        return;
                    // Converts the sprite's pixel rect into a 0–1 uvRect so only that region of
                    // the atlas texture is drawn. Example: a 64×64 sprite at (64,0) in a 256×128
                    // texture gives uvRect (0.25, 0, 0.25, 0.5).
                    icon.texture = sprite.texture;
                    icon.uvRect = new Rect(sprite.rect.x / sprite.texture.width,
                        sprite.rect.y / sprite.texture.height,
                        sprite.rect.width / sprite.texture.width,
                        sprite.rect.height / sprite.texture.height);
                    (iconFrame != null ? iconFrame.gameObject : icon.gameObject).SetActive(true);
                };
                offerArtwork = QuaveZoVisualCatalog.AcquireEquipmentArtwork(
                    offer == null ? null : new Expedition.Client.Core.InventoryItemData
                    {
                        prototype_key = offer.prototype_key,
                        rarity = offer.rarity
                    }, setIcon);
                // If the lease already has a sprite, it is applied now instead of waiting for the
                // callback.
                if (offerArtwork?.Sprite != null) setIcon(offerArtwork.Sprite);
                // ReSharper restore Unity.PerformanceCode
            }
            if (details != null)
            {
                // A matching equipped set, same key and specialization, replaces offer.set, so the
                // bonus text reflects what the player is wearing. Otherwise the offer's own set is
                // shown.
                var preview = equippedSets == null || offer == null ? null
                    : Array.Find(equippedSets, value => value?.key == offer.set.key &&
                        value.specialization == offer.set.specialization);
                details.text = offer == null
                    ? UiText.Get("shop.select_offer", "Select an offer to inspect it.")
                    : UiText.Get(
                        "shop.offer_details",
                        "{0}\n{1} | Level {2} | {3}\nRequires level {4}\n\n{5}\n\nCost: {6} {7}\nOwned: {8}\n{9}",
                        offer.label, ItemPresentation.Capitalize(offer.rarity), offer.item_level,
                        ItemPresentation.Capitalize(offer.slot), offer.min_level,
                        DailyBossPresentation.SetBonuses(preview ?? offer.set),
                        offer.cost.amount, CurrencyLabel(offer.cost), offer.currency_available,
                        offer.can_buy ? UiText.Get("shop.available", "Available") : offer.block_reason);
            }
            if (wallet != null)
            {
                var tokens = new System.Text.StringBuilder(UiText.Get("shop.boss_tokens", "Boss Tokens"));
                // Only boss tokens are listed. With no catalog the wallet shows just the heading.
                foreach (Expedition.Client.Core.TokenBalanceData material in shop?.materials ?? Array.Empty<Expedition.Client.Core.TokenBalanceData>())
                {
                    if (material?.IsBossToken != true) continue;
                    tokens.Append('\n').Append(ItemPresentation.Capitalize(material.key))
                        .Append(": ").Append(material.amount);
                }
                wallet.text = tokens.ToString();
            }
            // shown counts offers with the same category filter that RenderOffers used, so the
            // shown-th button belongs to this offer. The selected one gets the warm colour and the
            // rest the dark one.
            int shown = 0;
            foreach (Expedition.Client.Core.ShopOfferData definition in shop?.offers ?? Array.Empty<Expedition.Client.Core.ShopOfferData>())
            {
                if (definition.category != category) continue;
                if (shown < offerButtons.Count && offerButtons[shown].targetGraphic != null)
                    offerButtons[shown].targetGraphic.color = definition.key == selectedKey
                        ? new Color(.42f, .29f, .13f) : new Color(.09f, .17f, .20f);
                shown++;
            }
            if (purchaseButton != null) purchaseButton.interactable = !busy && !unresolved && offer?.can_buy == true;
        }

        private void ClearIcon()
        {
            // Raising the revision makes any pending setIcon callback return without changing the
            // icon.
            offerArtworkRevision++;
            offerArtwork?.Dispose();
            offerArtwork = null;
            if (icon == null)
                return;
            icon.texture = null;
            // Resets to the full texture because setIcon may have narrowed uvRect to an atlas
            // region.
            icon.uvRect = new Rect(0, 0, 1, 1);
        }

        /// <summary>
        /// Called with the current flags after every rebuild, and by the caller through
        /// ShowRequest. Calling it alone only changes interactable states, never content.
        /// </summary>
        public void SetBusy(bool value, bool outcomeUnresolved)
        {
            busy = value;
            unresolved = outcomeUnresolved;
            foreach (Button button in offerButtons) button.interactable = !busy && !unresolved;
            foreach (Button button in categoryButtons) button.interactable = !busy && !unresolved;
            int index = 0;
            foreach (Expedition.Client.Core.PendingBossRewardData reward in pending ?? Array.Empty<Expedition.Client.Core.PendingBossRewardData>())
            {
                if (reward?.IsComplete == true && index < rewardButtons.Count)
                    rewardButtons[index++].interactable = !busy && !unresolved && reward.can_collect;
            }
            if (refreshButton != null) refreshButton.interactable = !busy && !unresolved;
            // Retry stays enabled while only unresolved is set, so the player can still try to
            // settle an unresolved outcome.
            if (retryButton != null) retryButton.interactable = !busy;
            if (purchaseButton != null) purchaseButton.interactable = !busy && !unresolved && SelectedOffer?.can_buy == true;
        }

        public void ShowRequest(string text, bool value, bool retry = false, bool outcomeUnresolved = false)
        {
            // A null text clears the message. The retry button is shown only when retry is true.
            if (message != null) message.text = text ?? string.Empty;
            if (retryButton != null) retryButton.gameObject.SetActive(retry);
            SetBusy(value, outcomeUnresolved);
        }

        /// <summary>
        /// The button fills the row width (flexible width 1, preferred width -1, which
        /// LayoutElement treats as unset) and is pinned to the given height until LateUpdate
        /// measures its label.
        /// </summary>
        private Button CreateButton(RectTransform parent, string label, float height)
        {
            Button button = Instantiate(buttonPrefab, parent);
            var text = button.GetComponentInChildren<TextMeshProUGUI>();
            if (text != null)
            {
                text.text = label;
                text.fontSize = 16;
                text.textWrappingMode = TextWrappingModes.Normal;
                text.alignment = TextAlignmentOptions.Left;
            }
            var layout = button.GetComponent<LayoutElement>();
            if (layout != null)
            {
                layout.minWidth = 0f;
                layout.preferredWidth = -1f;
                layout.maxWidth = float.MaxValue;
                layout.flexibleWidth = 1f;
                layout.preferredHeight = layout.maxHeight = layout.minHeight = height;
                layout.flexibleHeight = 0f;
            }
            return button;
        }

        /// <summary>
        /// Uses the cost's own label when present, otherwise the capitalized currency key.
        /// </summary>
        private static string CurrencyLabel(Expedition.Client.Core.ShopCostData cost) =>
            string.IsNullOrWhiteSpace(cost.label) ? ItemPresentation.Capitalize(cost.currency_key) : cost.label;

        private static void Clear(RectTransform parent)
        {
            if (parent == null) return;
            for (int index = parent.childCount - 1; index >= 0; index--)
            {
                // Destroy happens only at the end of the frame, so the child is deactivated first
                // to take it out of layout and view right away.
                parent.GetChild(index).gameObject.SetActive(false);
                Destroy(parent.GetChild(index).gameObject);
            }
        }
        private void LateUpdate()
        {
            LayoutColumns();
            // Button and text flex-height sizing are recalculated independently on
            // every platform and DPI. Measurements are scoped to this page rather
            // than using a global LayoutRebuilder.ForceRebuild method.
            // ReSharper disable once Unity.LoopOptimization
            foreach (Button button in GetComponentsInChildren<Button>())
            {
                // These three fixed controls keep their designed heights.
                if (button == purchaseButton || button == retryButton || button == refreshButton) continue;
                var text = button.GetComponentInChildren<TextMeshProUGUI>();
                var layout = button.GetComponent<LayoutElement>();
                // Example: a label 50 units tall at the current width gives 68 (50 + 18 padding),
                // and short labels still get at least 42. Zero-width text is skipped because it
                // has not been laid out yet.
                if (text != null && layout != null && text.rectTransform.rect.width > 0)
                    layout.minHeight = layout.preferredHeight = layout.maxHeight =
                        Mathf.Max(42, Mathf.Ceil(text.GetPreferredValues(text.text, text.rectTransform.rect.width, 0).y + 18));
            }
            // Text blocks get their measured height plus 6. Inactive or zero-width ones keep their
            // previous size.
            foreach (TextMeshProUGUI textComponent in new[] { details, wallet, message, empty, offerHeading })
            {
                if (textComponent == null || !textComponent.gameObject.activeInHierarchy) continue;
                if (textComponent.rectTransform.rect.width <= 0) continue;
                var layout = textComponent.GetComponent<LayoutElement>();
                if (layout != null)
                    layout.minHeight = layout.preferredHeight =
                        Mathf.Ceil(textComponent.GetPreferredValues(textComponent.text,
                            textComponent.rectTransform.rect.width, 0).y + 6);
            }
        }

        /// <summary>
        /// Measure from the available page width rather than the generic window
        /// breakpoint.  This keeps shop and detail editorial panels together until
        /// a truly mobile width, whether the viewport is scaled for DPI or not.
        /// </summary>
        private void LayoutColumns()
        {
            if (columns == null || offerColumnSize == null || detailColumnSize == null) return;
            var rootRect = columns.transform.parent as RectTransform;
            var rootLayout = rootRect != null ? rootRect.GetComponent<LayoutGroup>() : null;
            // The width comes from the columns' parent minus that parent's padding, or from the
            // columns' own rect when there is no parent.
            float available = rootRect != null
                ? rootRect.rect.width - (rootLayout != null ? rootLayout.padding.horizontal : 0)
                : ((RectTransform)columns.transform).rect.width;
            // 760 is the offer column minimum (320) plus the detail minimum (440), so the columns
            // stack exactly when both minimums plus spacing no longer fit. Example with spacing
            // 20: width 1000 stays side by side, with an offer column of clamp(380, 320, 440) =
            // 380 and a detail column of 1000 − 380 − 20 = 600; width 700 stacks both at full
            // width.
            var vertical = available < 760f + columns.spacing;
            var changed = !Mathf.Approximately(available, lastColumnWidth) ||
                          columns.Vertical != vertical || columnTextRevision != UiText.Revision;
            lastColumnWidth = available;
            columnTextRevision = UiText.Revision;
            columns.Vertical = vertical;
            columns.childForceExpandWidth = vertical;
            offerColumnSize.minWidth = vertical ? 0f : 320f;
            offerColumnSize.preferredWidth = vertical ? 0f : Mathf.Clamp(available * .38f, 320f, 440f);
            offerColumnSize.flexibleWidth = vertical ? 1f : 0f;
            detailColumnSize.minWidth = vertical ? 0f : 440f;
            detailColumnSize.preferredWidth = vertical ? 0f : available - offerColumnSize.preferredWidth - columns.spacing;
            detailColumnSize.flexibleWidth = 1f;
            // These sizes are set every frame, but RevealAfterLayout runs only when the width, the
            // orientation or the UiText revision has changed.
            if (changed) FantasyControlFeedback.RevealAfterLayout(transform);
        }
    }
}
