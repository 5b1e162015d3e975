/*
 * Runs the results page: on entry it requires a completed expedition result, otherwise redirects
 * to town, then wires page and dialog events and renders. Equip and sell requests run as
 * coroutines posting to the server, and requestInFlight blocks further actions and is passed to
 * Render while one is pending. A response whose request scope is no longer current is dropped; on
 * success the character state is applied, the loot item removed and the page redrawn. Items
 * flagged for confirmation open a modal overlay first, whose open state gates equip, sell and
 * return. LeavePage undoes what EnterPage subscribed.
 */
namespace Expedition.Client.UI
{
    using System.Collections;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;
    using Expedition.Client.Core;

    [DisallowMultipleComponent]
    public sealed class ResultsPagePresenter : ReusablePagePresenter, ICancelHandler
    {
        [SerializeField] private GameShellView shell;
        [SerializeField] private ResultsPageView page;
        [SerializeField] private GameObject confirmationOverlay;
        [SerializeField] private ModalDialogView confirmation;
        private SceneFlowController flow;
        private GameSession session;
        private InventoryItemData salePending;
        /// <summary>
        /// Id of the item whose confirmation is open, used by CancelSale to return focus to that
        /// row; zero means none.
        /// </summary>
        private int saleOriginId;
        /// <summary>
        /// Every user action checks this so at most one equip or sell request runs at a time.
        /// </summary>
        private bool requestInFlight;

        protected override void EnterPage()
        {
            if (shell == null || page == null) { Debug.LogError("Results uGUI scene is missing its shell or page view."); return; }
            flow = SceneFlowController.Instance; session=GameSession.Instance;
            // Redirects before binding anything; LeavePage still copes because removing handlers
            // that were never added does nothing.
            if (session.LastCompletedExpedition == null || session.LastCompletedExpedition.result == null) { flow.Navigate(GameRoute.Town); return; }
            page.EquipRequested += Equip; UguiCancelInput.Bind(this);
            page.SellRequested += Sell;
            if (page.ReturnButton!=null) page.ReturnButton.onClick.AddListener(ReturnToTown);
            if (confirmation!=null)
            {
                if(confirmation.ConfirmButton!=null) confirmation.ConfirmButton.onClick.AddListener(ConfirmSale);
                if(confirmation.CancelButton!=null) confirmation.CancelButton.onClick.AddListener(CancelSale);
            }
            // Starts hidden so SaleConfirmationOpen is false and no action is blocked on entry.
            if(confirmationOverlay!=null) confirmationOverlay.SetActive(false);
            session.StateChanged += Refresh; Refresh();
        }

        protected override void LeavePage()
        {
            // Reset so a reused presenter left mid-request does not keep blocking actions on its
            // next entry.
            requestInFlight=false;
            if(page!=null){page.EquipRequested -= Equip;page.SellRequested -= Sell;if(page.ReturnButton!=null) page.ReturnButton.onClick.RemoveListener(ReturnToTown);}
            if(confirmation!=null)
            {
                if(confirmation.ConfirmButton!=null) confirmation.ConfirmButton.onClick.RemoveListener(ConfirmSale);
                if(confirmation.CancelButton!=null) confirmation.CancelButton.onClick.RemoveListener(CancelSale);
            }
            if (session!=null) session.StateChanged -= Refresh;
        }
        public void OnCancel(BaseEventData eventData)
        {
            // Cancel closes an open sale confirmation first; only when none is open does it try to
            // close item inspection, consuming the event only when something closed.
            if(confirmationOverlay!=null && confirmationOverlay.activeSelf) { CancelSale(); eventData.Use(); return; }
            if(page!=null && page.CloseInspection()) eventData.Use();
        }

        private void Refresh()
        {
            if (page == null || session == null || session.LastCompletedExpedition == null) return;
            // Prefers the live character state's equipment, falls back to the selected
            // character's, and renders with null if neither exists.
            var equipment = session.CharacterState!=null?session.CharacterState.equipment:session.SelectedCharacter!=null?session.SelectedCharacter.equipment:null;
            page.Render(session.LastCompletedExpedition,equipment,requestInFlight);
        }

        private void ReturnToTown(){if(!requestInFlight&&!SaleConfirmationOpen)flow.ReturnToTownFromResults();}

        private void Equip(InventoryItemData item)
        {
            if (item!=null && item.id>0&&!requestInFlight&&!SaleConfirmationOpen)StartCoroutine(EquipLoot(item));
        }

        private IEnumerator EquipLoot(InventoryItemData item)
        {
            // Rendering with the flag set shows the busy state before the post starts.
            requestInFlight = true; Refresh(); var scope = flow.BeginRequestScope(); ApiResult<CharacterResponse> response = null;
            yield return flow.Api.Post<CharacterResponse>("/characters/" + session.SelectedCharacterId + "/equip",
                new EquipItemRequest { inventory_id = item.id }, scope, result => response = result);
            // The flag clears before the scope check, so even a superseded response unblocks the
            // page while its result is discarded.
            requestInFlight = false; if (!scope.IsCurrent) yield break;
            if (response == null || !response.Succeeded || response.Value == null) { shell.ShowToast(Failure(response)); Refresh(); yield break; }
            // A full state replaces session data; otherwise a returned character is applied only
            // when it matches the selected one.
            if (response.Value.state != null) session.ApplyCharacterState(response.Value.state);
            else if (response.Value.character != null && response.Value.character.id == session.SelectedCharacterId) session.TrySelectCharacter(response.Value.character);
            // The loot entry is removed whichever update branch ran.
            session.RemoveCompletedLootItem(item.id); Refresh();
        }
        private void Sell(InventoryItemData item)
        {
            if(item==null||item.id<=0||requestInFlight||SaleConfirmationOpen)return;
            if(!item.requires_sell_confirmation){StartCoroutine(SellLoot(item));return;}
            // A confirmable item is never sold without the dialog; the player only gets a notice.
            if(confirmation==null||confirmationOverlay==null){shell.ShowToast(UiText.Get("results.item.confirmation_unavailable","The item confirmation window could not be opened."));return;}
            salePending=item;saleOriginId=item.id;
            confirmation.SetContent(UiText.Get("results.item.confirm_sell","Sell {0}?",item.name),
                UiText.Get("results.item.sell_warning","{0} items may be difficult to replace.\n\nSell for {1} Gold",ItemPresentation.Capitalize(item.rarity),ItemPresentation.SellValue(item)));
            // Inspection is blocked, navigation confined and the overlay shown before Cancel is
            // selected, so a default submit dismisses instead of selling.
            page.SetInspectionBlocked(true);
            ConfigureSaleNavigation();
            confirmationOverlay.SetActive(true);
            if(UnityEngine.EventSystems.EventSystem.current!=null&&confirmation.CancelButton!=null)
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(confirmation.CancelButton.gameObject);
        }
        /// <summary>
        /// Takes the pending item before CancelSale clears it, so the dialog closes and focus
        /// returns to the row before the sale starts.
        /// </summary>
        private void ConfirmSale(){var item=salePending;CancelSale();if(item!=null&&!requestInFlight)StartCoroutine(SellLoot(item));}
        private void CancelSale()
        {
            salePending=null;if(confirmationOverlay!=null)confirmationOverlay.SetActive(false);
            // Example: cancelling a sale of item 42 focuses row 42, then saleOriginId becomes 0 so
            // a later call focuses nothing.
            page.SetInspectionBlocked(false);if(saleOriginId>0)page.FocusItem(saleOriginId,true);saleOriginId=0;
        }
        private bool SaleConfirmationOpen=>confirmationOverlay!=null&&confirmationOverlay.activeSelf;

        private IEnumerator SellLoot(InventoryItemData item)
        {
            requestInFlight=true;Refresh();var scope=flow.BeginRequestScope();ApiResult<SellItemResponse> response=null;
            yield return flow.Api.Post<SellItemResponse>("/characters/"+session.SelectedCharacterId+"/inventory/"+item.id+"/sell",null,scope,result=>response=result);
            requestInFlight=false;if(!scope.IsCurrent)yield break;
            if(response==null||!response.Succeeded||response.Value==null){shell.ShowToast(Failure(response));Refresh();yield break;}
            if(response.Value.state!=null)session.ApplyCharacterState(response.Value.state);
            else if(response.Value.character!=null&&response.Value.character.id==session.SelectedCharacterId)session.TrySelectCharacter(response.Value.character);
            session.RemoveCompletedLootItem(item.id);
            // The message takes the sell value from the server-returned item when present, else
            // from the local copy; the name always comes from the local copy.
            shell.ShowToast(UiText.Get("results.item.sold","{0} sold for {1} gold.",item.name,ItemPresentation.SellValue(response.Value.item??item)));Refresh();
        }

        private void ConfigureSaleNavigation()
        {
            // Each dialog button points every direction at the other, so keyboard or gamepad focus
            // stays inside the dialog.
            foreach(Button control in new[]{confirmation.ConfirmButton,confirmation.CancelButton})
            {
                if(control==null)continue;
                Button other=control==confirmation.ConfirmButton?confirmation.CancelButton:confirmation.ConfirmButton;
                control.navigation=new Navigation{mode=Navigation.Mode.Explicit,selectOnUp=other,selectOnDown=other,selectOnLeft=other,selectOnRight=other};
            }
        }
        /// <summary>
        /// Uses the server's failure message when one exists, otherwise generic localized text,
        /// also when no response arrived.
        /// </summary>
        private static string Failure<T>(ApiResult<T> response) where T : class
        { return response==null||response.Failure==null?UiText.Get("results.request.failed","The tavern messenger lost the trail. Please try again."):response.Failure.Message; }
    }
}
