/*
 * Relays pointer, selection and card-activation events from one reward card to its owning
 * ForayPageView. Hovering previews the reward, UI selection selects it, and activating the card
 * inspects it. Configure attaches the owner and card, moving the card's Selected subscription so
 * each relay keeps one handler at most. SuppressPreviewUntilExit can mute pointer previews until
 * the pointer next leaves. Disabling the component clears the card's highlight and ends any
 * preview.
 */
using Expedition.Client.Core;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class ForayRewardItemRelay : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        private ForayPageView owner;
        private ItemCardView card;
        private bool suppressPointerPreview;
        private bool pointerInside;

        /// <summary>
        /// Calling again with the same pair returns early, so Activate is never subscribed twice.
        /// Otherwise the old card's handler is removed before the new card is hooked, and a null
        /// card leaves no subscription.
        /// </summary>
        public void Configure(ForayPageView value, ItemCardView itemCard)
        {
            if (owner == value && card == itemCard)
            {
                return;
            }

            if (card != null)
            {
                card.Selected -= Activate;
            }

            owner = value;
            card = itemCard;
            if (card != null)
            {
                card.Selected += Activate;
            }
        }

        /// <summary>
        /// This only arms suppression while the pointer is inside. Called with the pointer outside,
        /// it clears the flag, so the next entry previews normally.
        /// </summary>
        public void SuppressPreviewUntilExit()
        {
            suppressPointerPreview = pointerInside;
        }

        private void OnDestroy()
        {
            if (card != null)
            {
                card.Selected -= Activate;
            }
        }

        /// <summary>
        /// Both pointer flags are reset so a later enable starts clean, with no stale suppression
        /// or inside state.
        /// </summary>
        private void OnDisable()
        {
            pointerInside = suppressPointerPreview = false;
            if (card != null)
            {
                card.SetSelected(false);
            }

            if (owner != null)
            {
                owner.EndRewardPreview(card);
            }
        }

        /// <summary>
        /// Entry is recorded even when previewing is suppressed, because SuppressPreviewUntilExit
        /// reads it.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            pointerInside = true;
            if (!suppressPointerPreview && isActiveAndEnabled && owner != null)
            {
                owner.PreviewRewardFromPointer(card, eventData);
            }
        }

        /// <summary>
        /// Leaving always lifts suppression, so the next entry previews again.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            pointerInside = false;
            suppressPointerPreview = false;
            if (owner != null)
            {
                owner.EndRewardPreview(card);
            }
        }

        public void OnSelect(BaseEventData eventData)
        {
            if (!isActiveAndEnabled || owner == null || card == null)
            {
                return;
            }

            card.SetSelected(true);
            owner.SelectReward(card);
        }

        public void OnDeselect(BaseEventData eventData)
        {
            if (card != null)
            {
                card.SetSelected(false);
            }
        }

        /// <summary>
        /// Handles the card's Selected event. The item must be the card's current item, so an event
        /// carrying a different item does not inspect this card.
        /// </summary>
        private void Activate(InventoryItemData item)
        {
            if (isActiveAndEnabled && owner != null && card != null && item != null && item == card.Item)
            {
                owner.InspectReward(card);
            }
        }
    }
}
