/*
 * Runs the shop page for the selected character. On entry it wires the page events and buttons,
 * then reads the shop, the pending boss rewards and the character state one after another. It
 * renders them only when all three succeed and match that character. A purchase or collection is
 * stored in the session as a pending command before it is posted. That command is resumed on the
 * next entry or through Retry until it is confirmed or definitely rejected. One requestInFlight
 * flag allows a single loading or command coroutine at a time, and each coroutine clears it in a
 * finally block before refreshing the busy state.
 */
using System;
using System.Collections;
using Expedition.Client.Core;
using UnityEngine;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class ShopPagePresenter : ReusablePagePresenter
    {
        [SerializeField] private GameShellView shell;
        [SerializeField] private ShopPageView page;
        private SceneFlowController flow;
        private GameSession session;
        /// <summary>
        /// True while Load or ProcessCommand is running; every entry point checks it, so only one
        /// request coroutine runs per presenter.
        /// </summary>
        private bool requestInFlight;
        /// <summary>
        /// Set on entry when the session already held a pending command; once that command
        /// resolves, control passes to RetryActiveExpeditionRestore instead of reloading the
        /// catalog.
        /// </summary>
        private bool restoringSavedCommand;
        /// <summary>
        /// After the first full render, later loads pass no loading message, so the current content
        /// stays visible.
        /// </summary>
        private bool hasCatalog;

        protected override void EnterPage()
        {
            if (shell == null || page == null) { Debug.LogError("Shop scene is missing its shell or page view."); return; }
            flow = SceneFlowController.Instance;
            session = GameSession.Instance;
            // With no selected character (id zero or below), it navigates to the roster before
            // subscribing anything; the removals in LeavePage then have nothing to remove.
            if (session.SelectedCharacterId <= 0) { flow.Navigate(GameRoute.Roster); return; }
            page.PurchaseRequested += Purchase;
            page.CollectionRequested += Collect;
            if (page.RefreshButton != null) page.RefreshButton.onClick.AddListener(RefreshCatalog);
            if (page.RetryButton != null) page.RetryButton.onClick.AddListener(Retry);
            session.StateChanged += Refresh;
            // A saved command takes priority because Load refuses to run while one exists.
            restoringSavedCommand = session.PendingShopCommand != null;
            if (restoringSavedCommand) StartCoroutine(ProcessCommand());
            else StartCoroutine(Load());
        }

        protected override void LeavePage()
        {
            // Reset here so a later visit is not refused by a request that never reached its
            // finally block.
            requestInFlight = false;
            if (page != null)
            {
                page.PurchaseRequested -= Purchase;
                page.CollectionRequested -= Collect;
                if (page.RefreshButton != null) page.RefreshButton.onClick.RemoveListener(RefreshCatalog);
                if (page.RetryButton != null) page.RetryButton.onClick.RemoveListener(Retry);
            }
            if (session != null) session.StateChanged -= Refresh;
        }

        private void Refresh()
        {
            // The second argument tells the view whether a saved command is still awaiting
            // confirmation.
            if (page != null && session != null) page.SetBusy(requestInFlight, session.PendingShopCommand != null);
        }

        private void RefreshCatalog()
        {
            // A manual refresh is ignored while busy or while a command is unconfirmed.
            if (!requestInFlight && session.PendingShopCommand == null) StartCoroutine(Load());
        }

        private void Retry()
        {
            if (requestInFlight) return;
            if (session.PendingShopCommand != null) StartCoroutine(ProcessCommand());
            else StartCoroutine(Load());
        }

        private IEnumerator Load()
        {
            if (requestInFlight || session.PendingShopCommand != null) yield break;
            requestInFlight = true;
            page.ShowRequest(hasCatalog ? null : UiText.Get("shop.loading", "Reading the shop ledger…"), true, false);
            // Every await is followed by a scope.IsCurrent check, and results from a scope that is
            // no longer current are dropped without rendering.
            var scope = flow.BeginRequestScope();
            try
            {
                yield return ReadData(scope);
            }
            finally
            {
                requestInFlight = false;
                Refresh();
            }
        }

        private IEnumerator ReadData(SceneRequestScope scope)
        {
            // Read once, so all three responses are checked against the same id even if the
            // selection changes during the requests.
            var characterId = session.SelectedCharacterId;
            ApiResult<ShopResponse> shop = null;
            yield return flow.Api.Get<ShopResponse>("/characters/" + characterId + "/shop", scope, value => shop = value);
            if (!scope.IsCurrent) yield break;
            // Any failed, incomplete or mismatched shop response clears the page, shows the error
            // and skips the remaining reads.
            if (shop?.Succeeded != true || shop.Value?.shop?.IsComplete != true || shop.Value.shop.character_id != characterId)
            {
                page.Render(null, null, null);
                page.ShowRequest(Failure(shop), false, true);
                yield break;
            }

            ApiResult<DailyBossResponse> boss = null;
            yield return flow.Api.Get<DailyBossResponse>("/characters/" + characterId + "/daily-boss", scope, value => boss = value);
            if (!scope.IsCurrent) yield break;
            // The rewards list only has to be non-null, so an empty array passes.
            if (boss?.Succeeded != true || boss.Value?.daily_boss?.character_id != characterId || boss.Value.daily_boss.pending_rewards == null)
            {
                page.Render(null, null, null);
                page.ShowRequest(Failure(boss), false, true);
                yield break;
            }

            ApiResult<CharacterStateResponse> state = null;
            yield return flow.Api.Get<CharacterStateResponse>("/characters/" + characterId + "/state", scope, value => state = value);
            if (!scope.IsCurrent) yield break;
            if (state?.Succeeded != true || state.Value?.state?.character?.id != characterId)
            {
                page.Render(null, null, null);
                page.ShowRequest(Failure(state), false, true);
                yield break;
            }

            // The session is updated before rendering, and only after all three reads have passed
            // their checks.
            session.ApplyCharacterState(state.Value.state);
            page.Render(shop.Value.shop, boss.Value.daily_boss.pending_rewards, state.Value.state.character.active_sets);
            hasCatalog = true;
            page.ShowRequest(null, false, false);
        }

        private void Purchase()
        {
            var offer = page.SelectedOffer;
            // Refused while busy, while another command is unconfirmed, while activity is locked,
            // or when the selected offer is missing or not buyable.
            if (requestInFlight || session.PendingShopCommand != null || session.IsActivityLocked || offer == null || !offer.can_buy) return;
            // Saved before any network call with a new request_id (32 hex digits from the "N"
            // format); Retry posts this same request_id again rather than creating a new one.
            session.SetPendingShopCommand(new ShopCommandData
            {
                kind = "purchase",
                character_id = session.SelectedCharacterId,
                offer_key = offer.key,
                quote_revision = offer.quote_revision,
                request_id = Guid.NewGuid().ToString("N")
            });
            StartCoroutine(ProcessCommand());
        }

        private void Collect(PendingBossRewardData reward)
        {
            // The reward must be complete and collectable, and the same busy, pending and lock
            // guards apply.
            if (requestInFlight || session.PendingShopCommand != null || session.IsActivityLocked || reward?.IsComplete != true || !reward.can_collect) return;
            session.SetPendingShopCommand(new ShopCommandData
            {
                kind = "collect",
                character_id = session.SelectedCharacterId,
                run_id = reward.run_id,
                request_id = Guid.NewGuid().ToString("N")
            });
            StartCoroutine(ProcessCommand());
        }

        private IEnumerator ProcessCommand()
        {
            // The command comes from the session rather than a parameter, so new actions, Retry
            // and restore on entry all share this path.
            var command = session.PendingShopCommand;
            if (requestInFlight || command == null) yield break;
            // A command saved for another character stays in the session untouched, and nothing is
            // sent.
            if (command.character_id != session.SelectedCharacterId) yield break;
            requestInFlight = true;
            page.ShowRequest(UiText.Get("shop.confirming_saved_request", "Confirming your last shop action…"), true, false, true);
            var scope = flow.BeginRequestScope();
            var path = "/characters/" + command.character_id;
            ApiFailure failure = null;
            var accepted = false;
            var outcome = string.Empty;
            try
            {
                // Any kind other than "purchase" is treated as a boss reward collection.
                if (command.kind == "purchase")
                {
                    var request = new ShopPurchaseRequest
                    {
                        offer_key = command.offer_key,
                        quote_revision = command.quote_revision,
                        request_id = command.request_id
                    };
                    ApiResult<ShopPurchaseResponse> response = null;
                    yield return flow.Api.Post<ShopPurchaseResponse>(path + "/shop", request, scope, value => response = value);
                    if (!scope.IsCurrent) yield break;
                    // Success alone is not enough; the returned result must also match the sent
                    // request through Matches.
                    accepted = response?.Succeeded == true && response.Value?.result?.Matches(request) == true;
                    failure = response?.Failure;
                    if (accepted) outcome = UiText.Get("shop.item_added", "{0} added to your inventory.", response.Value.result.item.name);
                }
                else
                {
                    ApiResult<BossCollectionResponse> response = null;
                    yield return flow.Api.Post<BossCollectionResponse>(path + "/daily-boss/rewards/" + command.run_id, new BossCollectionRequest { request_id = command.request_id }, scope, value => response = value);
                    if (!scope.IsCurrent) yield break;
                    var result = response?.Value?.result;
                    // The response must echo the request_id and run_id, and every loot item must
                    // have a positive id and complete set info; a single null item leaves the
                    // whole outcome unconfirmed.
                    accepted = response?.Succeeded == true && result != null && result.request_id == command.request_id &&
                        result.run_id == command.run_id && result.loot != null &&
                        Array.TrueForAll(result.loot, item => item != null && item.id > 0 && item.set_info?.IsComplete == true);
                    failure = response?.Failure;
                    if (accepted) outcome = UiText.Get("shop.reward_collected", "Saved Daily Boss reward collected.");
                }

                if (!accepted)
                {
                    // Only a 4xx status counts as a definite rejection and clears the command. For
                    // example, 409 clears it while 503, a missing response or a mismatched success
                    // body keep it so Retry can post it again.
                    var rejected = failure != null && failure.StatusCode >= 400 && failure.StatusCode < 500;
                    if (rejected) session.SetPendingShopCommand(null);
                    page.ShowRequest(failure?.Message ?? UiText.Get("shop.outcome_unconfirmed", "The outcome is not confirmed. Use Retry to check your last action."), false, true, !rejected);
                    // When a restored command is rejected, control goes back to the expedition
                    // restore.
                    if (rejected && restoringSavedCommand)
                    {
                        restoringSavedCommand = false;
                        flow.RetryActiveExpeditionRestore();
                    }
                    yield break;
                }
                // Cleared only once acceptance is confirmed, so an interrupted action is never
                // lost.
                session.SetPendingShopCommand(null);
                shell.ShowToast(outcome);
                // A restored command ends here without reloading the shop catalog.
                if (restoringSavedCommand)
                {
                    restoringSavedCommand = false;
                    flow.RetryActiveExpeditionRestore();
                    yield break;
                }
                page.ShowRequest(UiText.Get("shop.refreshing", "Refreshing equipment and tokens…"), true, false);
                // The reload reuses the command's scope, so it is dropped together with the
                // command if that scope stops being current.
                yield return ReadData(scope);
            }
            finally
            {
                requestInFlight = false;
                Refresh();
            }
        }

        /// <summary>
        /// Returns the server's failure message when there is one, otherwise a generic localized
        /// prompt to retry.
        /// </summary>
        private static string Failure<T>(ApiResult<T> result) where T : class
        {
            return result?.Failure?.Message ?? UiText.Get("shop.unavailable", "Shop information is unavailable. Retry to refresh it.");
        }
    }
}
