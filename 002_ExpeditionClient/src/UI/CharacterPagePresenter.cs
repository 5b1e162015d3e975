/*
 * Runs the character screen: it loads the selected character's state, renders equipment and
 * inventory, and sends equip, unequip, sell, ability-build and forge requests to the server
 * through coroutines. Only one request runs at a time, guarded by the shared requestInFlight flag,
 * and every coroutine drops its result once its request scope is no longer current. Successful
 * changes go into GameSession, whose StateChanged event drives Refresh and the page redraw. Build
 * saves and forge attempts keep their request object, and its request id, until the server gives a
 * definitive answer, so a retry resends the same id. NavigationBlockReason is registered as the
 * flow's guard and holds the player on the page while either is pending.
 */
namespace Expedition.Client.UI
{
    using System.Collections;
    using System.Linq;
    using Expedition.Client.Core;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    /// <summary>
    /// One presenter serves several routes (character, ability book, talents, forge); the
    /// serialized route picks which data LoadInitialPage fetches after the shared state load.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CharacterPagePresenter : ReusablePagePresenter, ICancelHandler
    {
        [SerializeField] private GameRoute route = GameRoute.Character;
        /// <summary>
        /// Kept from the first save attempt until a definitive answer or a draft edit, so retries
        /// reuse the same request_id; while set, NavigationBlockReason blocks leaving.
        /// </summary>
        private AbilityBookRequest pendingBuildRequest;
        [SerializeField] private GameShellView shell;
        [SerializeField] private CharacterPageView page;
        [SerializeField] private HoverTooltipView tooltip;
        [SerializeField] private GameObject confirmationOverlay;
        [SerializeField] private ModalDialogView confirmation;
        private SceneFlowController flow;
        private GameSession session;
        /// <summary>
        /// Last state instance passed to page.Render; Refresh compares by reference to skip
        /// redrawing an unchanged state.
        /// </summary>
        private CharacterStateData renderedState;
        /// <summary>
        /// Item currently shown in the forge panel; ReadForge replaces it with the fresh copy from
        /// the server after a refresh, or null if the item is gone.
        /// </summary>
        private InventoryItemData forgeItem;
        /// <summary>
        /// Holds the forge attempt, with its expected_upgrade and request_id, until the server
        /// answers; while set, forge item switching and navigation are refused.
        /// </summary>
        private ForgeAttemptRequest pendingForgeRequest;
        private InventoryItemData selectedItem;
        /// <summary>
        /// Captured when the confirmation dialog opens, so ConfirmSale sells the item that was
        /// shown even if the selection changes meanwhile.
        /// </summary>
        private InventoryItemData itemPendingSale;
        /// <summary>
        /// Single lock shared by every request coroutine; entry points check it before starting,
        /// and RenderSelection feeds it to the page so buttons reflect it.
        /// </summary>
        private bool requestInFlight;
        /// <summary>
        /// Subscribes or unsubscribes the ability book events with the same handler references, so
        /// LeavePage can remove exactly what EnterPage added.
        /// </summary>
        private void BindAbilityBook(bool bind)
        {
            if (page.AbilityBook == null) return;
            if (bind)
            {
                page.AbilityBook.SaveRequested += SaveAbilityBook;
                // Any draft edit drops the pending build request, so the next save sends a new
                // request_id and leaving the page is no longer blocked by the old save.
                page.AbilityBook.DraftChanged += ClearPendingBuild;
                page.AbilityBook.TalentsRequested += OpenTalents;
                return;
            }
            page.AbilityBook.SaveRequested -= SaveAbilityBook;
            page.AbilityBook.DraftChanged -= ClearPendingBuild;
            page.AbilityBook.TalentsRequested -= OpenTalents;
        }

        private void ClearPendingBuild() => pendingBuildRequest = null;

        private void OpenEquipment()
        {
            if (NavigationBlockReason() != null) return;
            flow.Navigate(GameRoute.Character);
        }

        private void OpenTalents()
        {
            if (NavigationBlockReason() != null) return;
            flow.Navigate(GameRoute.Talents);
        }

        /// <summary>
        /// Fetches the ability book for the selected character; on an invalid or failed response it
        /// shows the failure with a retry that restarts this coroutine.
        /// </summary>
        private IEnumerator LoadAbilityBook()
        {
            // Returns quietly when another request holds the lock, so the book stays unloaded
            // until the player uses a retry.
            if (requestInFlight || page.AbilityBook == null) yield break;
            if (session.SelectedCharacterId <= 0) yield break;
            requestInFlight = true;
            RenderSelection();
            page.AbilityBook.ShowRequest(UiText.Get(
                "book.loading",
                "Opening the Ability Book…"),
                true, null);
            // The id is read once before the request, so the response is checked against the
            // character it was requested for even if the selection changes.
            int characterId = session.SelectedCharacterId;
            var scope = flow.BeginRequestScope();
            try
            {
                ApiResult<AbilityBookResponse> result = null;
                yield return flow.Api.Get<AbilityBookResponse>(
                    $"/characters/{characterId}/ability-book", scope,
                    value => result = value);
                // A stale scope ends the coroutine before touching the book view; the finally
                // block still releases the lock.
                if (!scope.IsCurrent) yield break;
                if (!ValidBook(result, characterId))
                {
                    page.AbilityBook.ShowRequest(
                        Failure(result), false, () => StartCoroutine(LoadAbilityBook()));
                    yield break;
                }
                page.AbilityBook.Render(result.Value.book);
                page.AbilityBook.ShowRequest(null, false, null);
            }
            finally
            {
                requestInFlight = false;
                // The Unity null check skips redrawing when the presenter or page was destroyed
                // while the request was pending.
                if (this != null && page != null) RenderSelection();
            }
        }

        private void SaveAbilityBook()
        {
            if (!requestInFlight) StartCoroutine(SaveBuild());
        }

        /// <summary>
        /// Posts the edited build. The request object is created only when none is pending, so a
        /// retry after a network or server error sends the same request_id.
        /// </summary>
        private IEnumerator SaveBuild()
        {
            if (requestInFlight || page.AbilityBook == null) yield break;
            if (page.AbilityBook.Book == null) yield break;
            int characterId = session.SelectedCharacterId;
            // Book.Request builds the payload from the current draft; the new id is 32 hex digits,
            // the "N" Guid format.
            pendingBuildRequest ??= page.AbilityBook.Request(
                System.Guid.NewGuid().ToString("N"));
            requestInFlight = true;
            RenderSelection();
            page.AbilityBook.ShowRequest(UiText.Get(
                "book.saving", "Saving your path…"), true, null);
            var scope = flow.BeginRequestScope();
            try
            {
                ApiResult<AbilityBookResponse> result = null;
                yield return flow.Api.Post<AbilityBookResponse>(
                    $"/characters/{characterId}/ability-book", pendingBuildRequest, scope,
                    value => result = value);
                if (!scope.IsCurrent) yield break;
                if (!ValidBook(result, characterId))
                {
                    // Definitive means the server answered: a success whose book fails ValidBook,
                    // or a 4xx status. Example: 409 is definitive, so the pending request is
                    // dropped and retry reloads the book; 503 or no response keeps it, and retry
                    // resends the same id.
                    bool definitive = result != null && (result.Succeeded ||
                        (result.Failure != null && result.Failure.StatusCode >= 400 &&
                            result.Failure.StatusCode < 500));
                    if (definitive) pendingBuildRequest = null;
                    page.AbilityBook.ShowRequest(Failure(result),
                        false, definitive
                            ? () => StartCoroutine(LoadAbilityBook())
                            : () => StartCoroutine(SaveBuild()));
                    yield break;
                }
                // Read before Render, whose DraftChanged clears the pending request; it becomes
                // part of the confirmation key together with the character id.
                string savedRequestId = pendingBuildRequest.request_id;
                page.AbilityBook.Render(result.Value.book);
                page.AbilityBook.ShowRequest(null, false, null);
                FantasyUiConfirmation.Present(page.AbilityBook,
                    $"build:{characterId}:{savedRequestId}", "build_saved");
                shell.ShowToast(UiText.Get("book.save_confirmed",
                    "Build saved. Your next combat uses these choices."));
            }
            finally
            {
                requestInFlight = false;
                if (this != null && page != null) RenderSelection();
            }
        }

        /// <summary>
        /// A book counts only when the call succeeded, the book is complete and it belongs to the
        /// requested character, so a reply for another character is treated as a failure.
        /// </summary>
        private static bool ValidBook(ApiResult<AbilityBookResponse> result, int characterId) =>
            result != null && result.Succeeded && result.Value != null &&
                result.Value.book != null && result.Value.book.IsComplete &&
                result.Value.book.character_id == characterId;

        /// <summary>
        /// Wires the inspector's forge button and the forge panel events; it reads page.Inspector
        /// unchecked, so callers must check Inspector first.
        /// </summary>
        private void BindForge(bool bind)
        {
            Listen(page.Inspector.ForgeButton, OpenForge, bind);
            if (page.Forge == null) return;
            if (bind)
            {
                page.Forge.AttemptRequested += AttemptForge;
                page.Forge.CloseRequested += CloseForgePanel;
                page.Forge.ItemSelected += SelectForgeItem;
            }
            else
            {
                page.Forge.AttemptRequested -= AttemptForge;
                page.Forge.CloseRequested -= CloseForgePanel;
                page.Forge.ItemSelected -= SelectForgeItem;
            }
        }
        /// <summary>
        /// Stores the chosen item id in the session before navigating, because the forge route's
        /// LoadInitialPage reads InspectedForgeItemId to pick its item.
        /// </summary>
        private void OpenForge()
        {
            if (requestInFlight || selectedItem == null) return;
            session.InspectedForgeItemId = selectedItem.id;
            flow.Navigate(GameRoute.Forge);
        }
        /// <summary>
        /// Switching items is refused while a forge attempt awaits confirmation, so the pending
        /// attempt always matches forgeItem.
        /// </summary>
        private void SelectForgeItem(InventoryItemData item)
        {
            if (requestInFlight || pendingForgeRequest != null || item == null || page.Forge == null) return;
            forgeItem = item;
            session.InspectedForgeItemId = item.id;
            if (tooltip != null) tooltip.Hide(null);
            page.ShowForge(true);
            page.Forge.Open(item);
            StartCoroutine(LoadForge(false));
        }
        private void CloseForgePanel() => CloseForge();
        /// <summary>
        /// Returns false when navigation is blocked; otherwise returns the result of navigating
        /// back to the character route.
        /// </summary>
        private bool CloseForge()
        {
            if (NavigationBlockReason() != null) return false;
            return flow.Navigate(GameRoute.Character);
        }
        /// <summary>
        /// Takes the lock and reads the forge preview; refreshState first reloads the character
        /// state, which is needed after a forge attempt or a definitive failure.
        /// </summary>
        private IEnumerator LoadForge(bool refreshState)
        {
            if (requestInFlight || forgeItem == null) yield break;
            // A pending attempt must be confirmed with Forge's retry first; loading here would let
            // the preview change under it.
            if (pendingForgeRequest != null) yield break;
            requestInFlight = true;
            RenderSelection();
            page.Forge.ShowRequest(UiText.Get("forge.loading", "Reading the Forge ledger…"), true, null, false);
            var scope = flow.BeginRequestScope();
            try
            {
                yield return ReadForge(scope, refreshState);
            }
            finally
            {
                requestInFlight = false;
                if (this != null && page != null) RenderSelection();
            }
        }
        /// <summary>
        /// Does no locking itself; LoadForge and Forge both call it while holding the lock and pass
        /// their own scope.
        /// </summary>
        private IEnumerator ReadForge(SceneRequestScope scope, bool refreshState)
        {
            int characterId = session.SelectedCharacterId;
            if (refreshState)
            {
                ApiResult<CharacterStateResponse> state = null;
                yield return flow.Api.Get<CharacterStateResponse>(
                    $"/characters/{characterId}/state", scope, value => state = value);
                if (!scope.IsCurrent) yield break;
                // Reaching this failure after a successful attempt is why the message says the
                // outcome is saved; its retry runs LoadForge(true), which reloads state again.
                if (state == null || !state.Succeeded || state.Value == null || !ValidState(state.Value.state))
                {
                    page.Forge.ShowRequest(
                        UiText.Get("forge.inventory_refresh_failed", "The outcome is saved, but the inventory could not be refreshed. {0}", Failure(state)),
                        false, () => StartCoroutine(LoadForge(true)), false);
                    yield break;
                }
                session.ApplyCharacterState(state.Value.state);
                // The forge may have changed the item, so the copy is looked up again by id in the
                // new state; inventory and equipped slots are both searched.
                forgeItem = FindItem(state.Value.state, forgeItem.id);
                if (forgeItem == null)
                {
                    page.Forge.Open(null);
                    page.Forge.ShowRequest(UiText.Get("forge.item_unavailable", "This item is no longer in your equipment or inventory."), false, null, false);
                    yield break;
                }
            }
            ApiResult<ForgePreviewResponse> result = null;
            yield return flow.Api.Get<ForgePreviewResponse>(
                $"/characters/{characterId}/forge/{forgeItem.id}", scope, value => result = value);
            if (!scope.IsCurrent) yield break;
            // The preview must be complete and name both the requested character and the current
            // forge item; anything else shows the failure with a retry that refreshes state.
            if (result == null || !result.Succeeded || result.Value?.preview == null ||
                !result.Value.preview.IsComplete || result.Value.preview.character_id != characterId ||
                result.Value.preview.item_id != forgeItem.id)
            {
                page.Forge.ShowRequest(Failure(result), false,
                    () => StartCoroutine(LoadForge(true)), false);
                yield break;
            }
            page.Forge.Render(forgeItem, result.Value.preview);
            page.Forge.ShowRequest(null, false, null, false);
        }
        private void AttemptForge()
        {
            // The attempt button's interactable flag is checked too, so a keyboard or event-driven
            // request cannot bypass a disabled button.
            if (!requestInFlight && page.Forge.AttemptButton.interactable)
                StartCoroutine(Forge());
        }
        /// <summary>
        /// Sends one forge attempt. expected_upgrade comes from the preview the player saw, and the
        /// request is reused on retry so the server receives the same id again.
        /// </summary>
        private IEnumerator Forge()
        {
            if (requestInFlight || forgeItem == null) yield break;
            if (page.Forge.Preview == null) yield break;
            pendingForgeRequest ??= new ForgeAttemptRequest
            {
                expected_upgrade = page.Forge.Preview.current_upgrade,
                request_id = System.Guid.NewGuid().ToString("N")
            };
            requestInFlight = true;
            RenderSelection();
            page.Forge.ShowRequest(UiText.Get("forge.forging", "Forging your item…"), true, null, true);
            int characterId = session.SelectedCharacterId;
            var scope = flow.BeginRequestScope();
            try
            {
                ApiResult<ForgeAttemptResponse> result = null;
                yield return flow.Api.Post<ForgeAttemptResponse>(
                    $"/characters/{characterId}/forge/{forgeItem.id}", pendingForgeRequest, scope,
                    value => result = value);
                if (!scope.IsCurrent) yield break;
                if (result == null || !result.Succeeded || result.Value?.result == null ||
                    !result.Value.result.Matches(pendingForgeRequest, forgeItem.id))
                {
                    // Only a 4xx status counts as definitive here; a success that fails Matches,
                    // or no response, keeps the pending request and offers a retry of the same
                    // attempt.
                    bool definitive = result?.Failure != null &&
                        result.Failure.StatusCode >= 400 && result.Failure.StatusCode < 500;
                    if (definitive) pendingForgeRequest = null;
                    page.Forge.ShowRequest(Failure(result), false,
                        definitive ? () => StartCoroutine(LoadForge(true))
                            : () => StartCoroutine(Forge()), !definitive);
                    yield break;
                }
                // Cleared before the refresh, so a failed refresh no longer blocks navigation; the
                // outcome is shown first so it stays visible while the state reloads.
                pendingForgeRequest = null;
                page.Forge.ShowOutcome(result.Value.result);
                page.Forge.ShowRequest(UiText.Get("forge.refreshing", "Refreshing your item and balance…"), true, null, false);
                // ReadForge shares this scope and runs inside this try, so the lock is held until
                // the refreshed item and preview are shown.
                yield return ReadForge(scope, true);
            }
            finally
            {
                requestInFlight = false;
                if (this != null && page != null) RenderSelection();
            }
        }
        /// <summary>
        /// Requires the shell, page and inspector; if any is missing it logs and binds nothing, and
        /// LeavePage then only removes handlers that were never added.
        /// </summary>
        protected override void EnterPage()
        {
            if (shell == null || page == null || page.Inspector == null)
            {
                Debug.LogError("Character uGUI scene is missing its serialized shell or page view.");
                return;
            }
            flow = SceneFlowController.Instance;
            session = GameSession.Instance;
            // Without a chosen character there is nothing to load, so the player goes to the
            // roster before any event is bound.
            if (session.SelectedCharacterId <= 0)
            {
                flow.Navigate(GameRoute.Roster);
                return;
            }

            UguiCancelInput.Bind(this);
            page.SetTooltip(tooltip);
            page.ItemSelected += SelectItem;
            BindAbilityBook(true);
            BindForge(true);
            page.ConfigureRoute(route);
            flow.NavigationGuard += NavigationBlockReason;
            Listen(page.Inspector.EquipButton, EquipSelected, true);
            Listen(page.Inspector.UnequipButton, UnequipSelected, true);
            Listen(page.Inspector.SellButton, SellSelected, true);
            if (confirmation != null)
            {
                Listen(confirmation.ConfirmButton, ConfirmSale, true);
                Listen(confirmation.CancelButton, CancelSale, true);
            }
            if (confirmationOverlay != null) confirmationOverlay.SetActive(false);
            session.StateChanged += Refresh;
            // Renders any state the session already holds before the network load starts, so the
            // page is not empty while waiting.
            Refresh();
            StartCoroutine(LoadInitialPage());
        }
        /// <summary>
        /// Always loads the character state first; the route-specific load that follows relies on
        /// it, and the forge branch needs CharacterState to choose an item.
        /// </summary>
        private IEnumerator LoadInitialPage()
        {
            yield return LoadState();
            if (route == GameRoute.AbilityBook || route == GameRoute.Talents)
                yield return LoadAbilityBook();
            else if (route == GameRoute.Forge && session.CharacterState != null)
            {
                // Item choice order: the item stored by OpenForge, then the equipped weapon, then
                // the first forge card. A stored id that no longer exists falls through to the
                // weapon.
                var equipped = FindItem(session.CharacterState, session.InspectedForgeItemId)
                    ?? session.CharacterState.equipment?.weapon
                    ?? page.Forge.ItemCards.FirstOrDefault()?.Item;
                if (equipped != null) SelectForgeItem(equipped);
                else page.Forge.ShowRequest(UiText.Get(
                        "forge.choose_equipment",
                        "Choose a piece of equipment when one is available."),
                    false, null, false);
            }
            else if (route == GameRoute.Character && session.CharacterState != null &&
                    session.InspectedForgeItemId > 0)
                SelectItem(FindItem(session.CharacterState, session.InspectedForgeItemId));
        }

        /// <summary>
        /// Returns a message when leaving must be refused, or null when it is allowed; an
        /// unconfirmed forge attempt takes priority over an unconfirmed build save, then any
        /// running request.
        /// </summary>
        private string NavigationBlockReason()
        {
            if (pendingForgeRequest != null)
                return UiText.Get("forge.confirm_before_leaving",
                    "Confirm the Forge outcome with Retry before leaving the workshop.");
            if (pendingBuildRequest != null)
                return UiText.Get("book.confirm_before_leaving",
                    "Confirm the saved build with Retry before leaving.");
            return requestInFlight ? UiText.Get(
                "shared.wait_for_request",
                "Wait for your current action to finish.") : null;
        }
        /// <summary>
        /// LoadState, Equip, Unequip and Sell return on a stale scope before clearing
        /// requestInFlight, so leaving resets it here to stop it blocking the next entry.
        /// </summary>
        protected override void LeavePage()
        {
            requestInFlight = false;
            if (page != null)
            {
                page.ItemSelected -= SelectItem;
                BindAbilityBook(false);
                // BindForge reads page.Inspector.ForgeButton, so it runs only when the inspector
                // exists.
                if (page.Inspector != null) BindForge(false);
                if (page.Inspector != null)
                {
                    Listen(page.Inspector.EquipButton, EquipSelected, false);
                    Listen(page.Inspector.UnequipButton, UnequipSelected, false);
                    Listen(page.Inspector.SellButton, SellSelected, false);
                }
            }
            if (confirmation != null)
            {
                Listen(confirmation.ConfirmButton, ConfirmSale, false);
                Listen(confirmation.CancelButton, CancelSale, false);
            }
            if (session != null) session.StateChanged -= Refresh;
            if (flow != null) flow.NavigationGuard -= NavigationBlockReason;
            if (tooltip != null) tooltip.Hide(null);
        }
        /// <summary>
        /// Escape or back closes the innermost thing first: the forge panel, then the ability book
        /// when no request runs, then an open sale dialog; otherwise the event is left unused.
        /// </summary>
        public void OnCancel(BaseEventData eventData)
        {
            if (page != null && page.IsForgeOpen)
            {
                // The event is consumed even if CloseForge was refused, so a blocked forge exit
                // does not fall through to the other cases.
                CloseForge();
                eventData.Use();
                return;
            }
            if (page != null && page.IsAbilityBookOpen && !requestInFlight)
            {
                OpenEquipment();
                eventData.Use();
                return;
            }
            if (confirmationOverlay == null || !confirmationOverlay.activeSelf) return;
            CancelSale();
            eventData.Use();
        }

        /// <summary>
        /// Loads the full character state and puts it in the session, which raises StateChanged and
        /// so Refresh; the loading text shows only when no state is held yet.
        /// </summary>
        private IEnumerator LoadState()
        {
            if (requestInFlight || session.SelectedCharacterId <= 0) yield break;

            requestInFlight = true;
            RenderSelection();
            page.ShowRequestState(session.CharacterState == null
                ? UiText.Get("character.loading", "Reading the traveller ledger...") : null, null);
            var scope = flow.BeginRequestScope();
            ApiResult<CharacterStateResponse> result = null;
            yield return flow.Api.Get<CharacterStateResponse>(
                $"/characters/{session.SelectedCharacterId}/state", scope,
                value => result = value);
            if (!scope.IsCurrent) yield break;

            // The lock is released before the failure check, so the retry callback can start
            // LoadState again.
            requestInFlight = false;
            if (result == null || !result.Succeeded || result.Value == null ||
                    !ValidState(result.Value.state))
            {
                page.ShowRequestState(Failure(result), () => StartCoroutine(LoadState()));
                RenderSelection();
                yield break;
            }

            page.ShowRequestState(null, null);
            session.ApplyCharacterState(result.Value.state);
        }

        /// <summary>
        /// Redraws only for a new state instance. The selection is looked up again by id in the new
        /// state, so an item sold or consumed elsewhere becomes null (id 0 also yields null).
        /// </summary>
        private void Refresh()
        {
            if (page == null || session == null || session.CharacterState == null) return;
            var state = session.CharacterState;
            if (ReferenceEquals(state, renderedState)) return;
            renderedState = state;
            selectedItem = FindItem(state, selectedItem != null ? selectedItem.id : 0);
            page.Render(state, selectedItem, requestInFlight);
            RenderSelection();
        }

        private void SelectItem(InventoryItemData item)
        {
            selectedItem = item;
            RenderSelection();
        }

        /// <summary>
        /// Equipment comes from the loaded state, or from the roster entry before the first load
        /// finishes. Input is blocked exactly when NavigationBlockReason gives a reason.
        /// </summary>
        private void RenderSelection()
        {
            if (page == null || session == null) return;
            var equipment = session.CharacterState != null ? session.CharacterState.equipment
                : session.SelectedCharacter != null ? session.SelectedCharacter.equipment : null;
            page.RenderSelection(selectedItem, equipment, requestInFlight);
            shell.SetInputBlocked(NavigationBlockReason() != null);
        }

        private void EquipSelected()
        {
            if (selectedItem != null && !selectedItem.equipped && !requestInFlight)
                StartCoroutine(Equip(selectedItem));
        }

        private void UnequipSelected()
        {
            if (selectedItem != null && selectedItem.equipped && !requestInFlight)
                StartCoroutine(Unequip(selectedItem.slot));
        }

        /// <summary>
        /// Equips the item by inventory id; on success the selection clears and the state in the
        /// response is applied, or loaded again when it is missing or for another character.
        /// </summary>
        private IEnumerator Equip(InventoryItemData item)
        {
            if (item == null || item.id <= 0 || requestInFlight) yield break;
            requestInFlight = true;
            RenderSelection();

            var scope = flow.BeginRequestScope();
            ApiResult<CharacterResponse> result = null;
            yield return flow.Api.Post<CharacterResponse>(
                $"/characters/{session.SelectedCharacterId}/equip",
                new EquipItemRequest { inventory_id = item.id }, scope,
                value => result = value);
            if (!scope.IsCurrent) yield break;

            requestInFlight = false;
            if (result == null || !result.Succeeded || result.Value == null)
            {
                shell.ShowToast(Failure(result));
                RenderSelection();
                yield break;
            }

            selectedItem = null;
            if (ValidState(result.Value.state)) session.ApplyCharacterState(result.Value.state);
            else yield return LoadState();
            // The sound plays only when the response carried a valid state and the scope is still
            // current, not after a fallback reload.
            if (scope.IsCurrent && ValidState(result.Value.state))
                FantasyAudioPlayer.Play(this, "equip", null);
        }

        /// <summary>
        /// Unequips by slot; the slot name is normalized before sending, and the same success
        /// handling as Equip follows.
        /// </summary>
        private IEnumerator Unequip(string slot)
        {
            if (requestInFlight) yield break;
            requestInFlight = true;
            RenderSelection();

            var scope = flow.BeginRequestScope();
            ApiResult<CharacterResponse> result = null;
            yield return flow.Api.Post<CharacterResponse>(
                $"/characters/{session.SelectedCharacterId}/unequip",
                new UnequipItemRequest { slot = ItemPresentation.NormalizeSlot(slot) }, scope,
                value => result = value);
            if (!scope.IsCurrent) yield break;

            requestInFlight = false;
            if (result == null || !result.Succeeded || result.Value == null)
            {
                shell.ShowToast(Failure(result));
                RenderSelection();
                yield break;
            }

            selectedItem = null;
            if (ValidState(result.Value.state)) session.ApplyCharacterState(result.Value.state);
            else yield return LoadState();
            if (scope.IsCurrent && ValidState(result.Value.state))
                FantasyAudioPlayer.Play(this, "equip", null);
        }

        /// <summary>
        /// Equipped items cannot be sold. Items flagged for confirmation open the dialog, and focus
        /// moves to Cancel so a stray submit does not confirm the sale.
        /// </summary>
        private void SellSelected()
        {
            if (selectedItem == null || selectedItem.equipped || requestInFlight) return;
            if (!selectedItem.requires_sell_confirmation)
            {
                StartCoroutine(Sell(selectedItem));
                return;
            }
            if (confirmation == null || confirmationOverlay == null)
            {
                shell.ShowToast(UiText.Get(
                    "character.sell_dialog_unavailable",
                    "The item confirmation window could not be opened."));
                return;
            }
            itemPendingSale = selectedItem;
            confirmation.SetContent(
                UiText.Get("character.sell_title", "Sell {0}?", selectedItem.name),
                UiText.Get("character.sell_confirmation", "{0} items may be difficult to replace.\n\nSell for {1} Gold", ItemPresentation.Capitalize(selectedItem.rarity), ItemPresentation.SellValue(selectedItem)));
            confirmationOverlay.SetActive(true);
            if (EventSystem.current != null && confirmation.CancelButton != null)
                EventSystem.current.SetSelectedGameObject(
                    confirmation.CancelButton.gameObject);
        }

        /// <summary>
        /// The item is read before CancelSale clears itemPendingSale and hides the overlay; the
        /// sale then runs only if no request holds the lock.
        /// </summary>
        private void ConfirmSale()
        {
            var item = itemPendingSale;
            CancelSale();
            if (item != null && !requestInFlight) StartCoroutine(Sell(item));
        }

        /// <summary>
        /// Returns focus to the inspector's Sell button so keyboard or gamepad navigation continues
        /// from where the dialog opened.
        /// </summary>
        private void CancelSale()
        {
            itemPendingSale = null;
            if (confirmationOverlay != null) confirmationOverlay.SetActive(false);
            if (EventSystem.current != null && page != null && page.Inspector != null &&
                    page.Inspector.SellButton != null)
                EventSystem.current.SetSelectedGameObject(
                    page.Inspector.SellButton.gameObject);
        }

        /// <summary>
        /// Sells by inventory id with no body; the equipped and lock checks are repeated because
        /// ConfirmSale can run after the item's state changed.
        /// </summary>
        private IEnumerator Sell(InventoryItemData item)
        {
            if (item == null || item.id <= 0 || item.equipped || requestInFlight) yield break;
            requestInFlight = true;
            RenderSelection();

            var scope = flow.BeginRequestScope();
            ApiResult<SellItemResponse> result = null;
            yield return flow.Api.Post<SellItemResponse>(
                $"/characters/{session.SelectedCharacterId}/inventory/{item.id}/sell", null, scope,
                value => result = value);
            if (!scope.IsCurrent) yield break;

            requestInFlight = false;
            if (result == null || !result.Succeeded || result.Value == null)
            {
                shell.ShowToast(Failure(result));
                RenderSelection();
                yield break;
            }

            selectedItem = null;
            // The toast prefers the item from the server response for the price and falls back to
            // the local copy when the response omits it.
            shell.ShowToast(UiText.Get("character.sold", "{0} sold for {1} gold.", item.name, ItemPresentation.SellValue(result.Value.item ?? item)));
            if (ValidState(result.Value.state)) session.ApplyCharacterState(result.Value.state);
            else yield return LoadState();
            if (scope.IsCurrent && ValidState(result.Value.state))
                FantasyAudioPlayer.Play(this, "sell", null);
        }

        /// <summary>
        /// A state is usable only if it names the currently selected character; null state or
        /// character also fails, which triggers a reload or an error.
        /// </summary>
        private bool ValidState(CharacterStateData state)
        {
            return state != null && state.character != null &&
                state.character.id == session.SelectedCharacterId;
        }

        /// <summary>
        /// Searches inventory items first, then each equipment slot; equipment falls back to
        /// character.equipment when the state has none. Null state or id 0 or less gives null.
        /// </summary>
        private static InventoryItemData FindItem(CharacterStateData state, int id)
        {
            if (state == null || id <= 0) return null;
            var items = state.inventory != null ? state.inventory.items ?? new InventoryItemData[0]
                : new InventoryItemData[0];
            foreach (var item in items)
                if (item != null && item.id == id) return item;

            var equipment = state.equipment
                ?? (state.character != null ? state.character.equipment : null);
            if (equipment != null)
            {
                foreach (string slot in ItemPresentation.EquipmentSlots)
                {
                    var item = equipment.ForSlot(slot);
                    if (item != null && item.id == id) return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the server's failure message when there is one; a null result or a success without
        /// a failure gets the generic localized text.
        /// </summary>
        private static string Failure<T>(ApiResult<T> result) where T : class =>
            result != null && result.Failure != null
                ? result.Failure.Message
                : UiText.Get("shared.request_failed", "The tavern messenger lost the trail. Please try again.");

        /// <summary>
        /// Null buttons are skipped, so optional inspector or dialog buttons need no checks at call
        /// sites; removal needs the same delegate that was added.
        /// </summary>
        private static void Listen(Button button, UnityEngine.Events.UnityAction action, bool add)
        {
            if (button == null) return;
            if (add) button.onClick.AddListener(action);
            else button.onClick.RemoveListener(action);
        }
    }
}
