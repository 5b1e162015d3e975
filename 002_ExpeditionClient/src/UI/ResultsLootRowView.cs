/*
 * Shows one produced item as a card with equip and sell buttons, and turns pointer and selection
 * activity on it into events for an owning panel to act on. Entering the row raises
 * InspectRequested and leaving raises InspectEnded, selecting the card raises InspectionActivated,
 * and a relay on each control reports selections through NotifySelection as ControlSelected.
 * Render sets the item and the button states, and SetInspectionBlocked disables the card and
 * silences every inspection event.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using ClientData = Expedition.Client.Core;

namespace Expedition.Client.UI
{
    /// <summary>
    /// Produced-item row. The card is the inspection trigger and hover preview;
    /// the actions and plain text never create divergent per-widget behavior.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ResultsLootRowView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Button ItemButton { get { return itemCard != null ? itemCard.Button : null; } }
        public Button EquipButton { get { return equipButton; } }
        public Button SellButton { get { return sellButton; } }
        public ClientData.InventoryItemData Item { get { return item; } }
        public event Action<ClientData.InventoryItemData> EquipRequested;
        public event Action<ClientData.InventoryItemData> SellRequested;
        public event Action<ClientData.InventoryItemData, ResultsLootRowView> InspectRequested;
        public event Action<ClientData.InventoryItemData, ResultsLootRowView> InspectionActivated;
        public event Action<ResultsLootRowView> InspectEnded;
        public event Action<ResultsLootRowView, Button> ControlSelected;

        [SerializeField] private ItemCardView itemCard;
        [SerializeField] private Button equipButton;
        [SerializeField] private Button sellButton;
        [SerializeField] private TextMeshProUGUI sellLabel;

        private ClientData.InventoryItemData item;
        private bool inspectionBlocked;
        private bool pointerPreviewSuppressed;

        private void Awake()
        {
            if (equipButton != null) equipButton.onClick.AddListener(Equip);
            if (sellButton != null) sellButton.onClick.AddListener(Sell);
            if (itemCard != null) itemCard.Selected += ActivateInspection;
            // Relays are attached when the row wakes and again on every Render, so each control is
            // configured with this row.
            EnsureSelectionRelays();
        }

        private void OnDestroy()
        {
            if (equipButton != null) equipButton.onClick.RemoveListener(Equip);
            if (sellButton != null) sellButton.onClick.RemoveListener(Sell);
            if (itemCard != null) itemCard.Selected -= ActivateInspection;
        }

        public void Render(ClientData.InventoryItemData value, bool busy)
        {
            item = value;
            if (itemCard != null) itemCard.Render(value, value != null ? value.slot : "item");
            if (sellLabel != null)
                sellLabel.text = UiText.Get("results.item.sell", "Sell | {0} Gold",
                    ItemPresentation.SellValue(value));
            // Equip and sell need an item with a positive id and no pending operation; the card's
            // own interactable state is set separately by ApplyInspectionState.
            if (equipButton != null) equipButton.interactable = value != null && value.id > 0 && !busy;
            if (sellButton != null) sellButton.interactable = value != null && value.id > 0 && !busy;
            ApplyInspectionState();
            EnsureSelectionRelays();
        }

        public void SetInspectionBlocked(bool value)
        {
            inspectionBlocked = value;
            ApplyInspectionState();
        }

        /// <summary>Panel owns the one-slot inspection state for every control in this row.</summary>
        public void NotifySelection(Button control)
        {
            // Ignores controls outside this row, inactive or non-interactable controls, rows
            // without an item, and any selection while inspection is blocked.
            if (inspectionBlocked || item == null || !isActiveAndEnabled || control == null ||
                (control != ItemButton && control != equipButton && control != sellButton) ||
                !control.IsActive() || !control.IsInteractable()) return;
            ControlSelected?.Invoke(this, control);
        }
        /// <summary>
        /// Stops hover previews on this row until the next pointer exit clears the flag.
        /// </summary>
        public void SuppressPointerPreviewUntilExit() { pointerPreviewSuppressed = true; }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!pointerPreviewSuppressed && !inspectionBlocked && isActiveAndEnabled && item != null)
                InspectRequested?.Invoke(item, this);
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            // Leaving always clears suppression, even while blocked, but reports the end of a
            // preview only when unblocked.
            pointerPreviewSuppressed = false;
            if (!inspectionBlocked) InspectEnded?.Invoke(this);
        }

        private void ActivateInspection(ClientData.InventoryItemData selected)
        {
            Button button = ItemButton;
            // ReferenceEquals counts a selection only for the exact item object this row rendered,
            // so an event carrying an earlier item is ignored.
            if (inspectionBlocked || !isActiveAndEnabled || selected == null ||
                !ReferenceEquals(selected, item) || button == null ||
                !button.IsActive() || !button.IsInteractable()) return;
            InspectionActivated?.Invoke(selected, this);
        }
        private void ApplyInspectionState()
        {
            // The card is clickable only while it shows an item and inspection is not blocked.
            if (ItemButton != null) ItemButton.interactable = item != null && !inspectionBlocked;
        }

        private void EnsureSelectionRelays()
        {
            ConfigureRelay(ItemButton);
            ConfigureRelay(equipButton);
            ConfigureRelay(sellButton);
        }

        /// <summary>
        /// Adds at most one ResultsLootSelectionRelay per control and configures it with this row
        /// and that control on every call.
        /// </summary>
        private void ConfigureRelay(Button control)
        {
            if (control == null) return;
            ResultsLootSelectionRelay relay = control.GetComponent<ResultsLootSelectionRelay>();
            if (relay == null) relay = control.gameObject.AddComponent<ResultsLootSelectionRelay>();
            relay.Configure(this, control);
        }
        private void Equip()
        {
            // The conditions are checked again at click time, because blocking or a new Render can
            // change state after the button was enabled.
            if (!inspectionBlocked && isActiveAndEnabled && item != null &&
                item.id > 0 && equipButton != null && equipButton.IsActive() && equipButton.IsInteractable())
                EquipRequested?.Invoke(item);
        }
        private void Sell()
        {
            // Same click-time checks as Equip, made against the sell button.
            if (!inspectionBlocked && isActiveAndEnabled && item != null &&
                item.id > 0 && sellButton != null && sellButton.IsActive() && sellButton.IsInteractable())
                SellRequested?.Invoke(item);
        }
    }
}
