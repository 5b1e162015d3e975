/*
 * Drives the combat screen from the shared session: it renders the active expedition, turns an
 * ability click into one posted action, and re-renders whenever the session changes or the stage
 * finishes presenting. Each action is first stored in the session as a pending command with a
 * fresh request id, then posted within a request scope from the flow controller. A reply from a
 * scope that is no longer current is ignored. A failed or mismatched reply either shows a toast or
 * triggers a restore of the saved expedition. A reply that completes the run keeps the finished
 * fight on screen until the stage animations end, then navigates to results.
 */
using System.Collections;
using UnityEngine;
using Expedition.Client.Core;

namespace Expedition.Client.UI
{
    /// <summary>
    /// Coordinates combat presentation without owning combat rules.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CombatPagePresenter : ReusablePagePresenter
    {
        [SerializeField] GameShellView shell;
        [SerializeField] CombatPageView page;
        [SerializeField] HoverTooltipView tooltip;

        SceneFlowController flow;
        GameSession session;
        /// <summary>
        /// Blocks a second submission while a post is awaiting its reply and, together with a
        /// pending command, renders the page locked.
        /// </summary>
        bool requestInFlight;
        /// <summary>
        /// Set while a confirmed completed run waits for its animations to finish, so Refresh keeps
        /// showing that run instead of the restore view.
        /// </summary>
        bool finishing;

        protected override void EnterPage()
        {
            // Returning here leaves no handlers attached, so LeavePage has nothing to detach
            // except the session handler.
            if (shell == null || page == null)
            {
                Debug.LogError("Combat uGUI scene is missing its shell or page view.");
                return;
            }
            flow = SceneFlowController.Instance;
            session = GameSession.Instance;
            if (session.SelectedCharacterId <= 0)
            {
                flow.Navigate(GameRoute.Roster);
                return;
            }
            page.SetTooltip(tooltip);
            page.AbilitySelected += UseAbility;
            if (page.WorldStage != null) page.WorldStage.PresentationFinished += Refresh;
            if (page.RetryButton != null) page.RetryButton.onClick.AddListener(RetryRestore);
            session.StateChanged += Refresh;
            Refresh();
            // A restore left pending, or a command stored but never confirmed, is resolved on
            // entry instead of leaving the screen locked.
            if (session.IsExpeditionRestorePending || session.PendingSoloCommand != null)
                flow.RetryActiveExpeditionRestore();
        }

        protected override void LeavePage()
        {
            requestInFlight = false;
            finishing = false;
            if (page != null)
            {
                page.AbilitySelected -= UseAbility;
                if (page.WorldStage != null) page.WorldStage.PresentationFinished -= Refresh;
                if (page.RetryButton != null) page.RetryButton.onClick.RemoveListener(RetryRestore);
            }
            if (session != null) session.StateChanged -= Refresh;
            if (tooltip != null) tooltip.Hide();
        }

        void Refresh()
        {
            if (page == null || session == null) return;
            // A completed run is no longer the active expedition, so without this branch the
            // restore view would replace the final fight.
            if (finishing && session.LastCompletedExpedition != null)
            {
                page.Render(session.LastCompletedExpedition, session.SelectedCharacter, true);
                return;
            }
            if (session.IsExpeditionRestorePending || session.ActiveExpedition == null)
            {
                page.ShowRestoreState(
                    session.PendingSoloCommand != null
                        ? UiText.Get("combat.restore.saved_request", "Checking your last combat action")
                        : null,
                    flow.StartupError);
                return;
            }
            // The last argument locks the page while a reply is awaited or a command is still
            // unresolved.
            page.Render(session.ActiveExpedition, session.SelectedCharacter,
                requestInFlight || session.PendingSoloCommand != null);
        }

        void RetryRestore() { flow.RetryActiveExpeditionRestore(); }

        void UseAbility(AbilityData action, int revision)
        {
            if (requestInFlight || finishing || (page.WorldStage?.IsPresenting ?? false) ||
                session.PendingSoloCommand != null ||
                action == null || !action.available || string.IsNullOrEmpty(action.id))
                return;
            var snapshot = session.ActiveExpedition;
            // Drops clicks made on an outdated render. For example, a button drawn at revision 7
            // is ignored once the snapshot is at revision 8.
            if (snapshot == null || snapshot.revision != revision) return;
            StartCoroutine(PostAction(action.id, revision));
        }

        IEnumerator PostAction(string actionId, int revision)
        {
            var snapshot = session.ActiveExpedition;
            // Without a parseable run id the command cannot be matched to a reply, so the saved
            // state is reloaded instead of posting.
            if (snapshot == null || !System.Guid.TryParse(snapshot.run_id, out _))
            {
                session.SetExpeditionRestorePending(true);
                flow.RetryActiveExpeditionRestore();
                yield break;
            }
            var command = new SoloCommandData
            {
                kind = "action",
                action_id = actionId,
                revision = revision,
                character_id = session.SelectedCharacterId,
                run_id = snapshot.run_id,
                request_id = System.Guid.NewGuid().ToString("N")
            };
            requestInFlight = true;
            // The command is recorded before the post, so a restore after a lost reply can check
            // whether the action was applied.
            session.SetPendingSoloCommand(command);
            var scope = flow.BeginRequestScope();
            ApiResult<ExpeditionResponse> response = null;
            yield return flow.Api.Post<ExpeditionResponse>(
                $"/characters/{session.SelectedCharacterId}/expedition/actions",
                new CombatActionRequest
                {
                    action_id = actionId,
                    revision = revision,
                    run_id = command.run_id,
                    request_id = command.request_id
                }, scope, result => response = result);
            if (!scope.IsCurrent)
            {
                requestInFlight = false;
                yield break;
            }
            // A reply counts as success only when its expedition matches the command sent.
            if (response == null || !response.Succeeded || !command.Matches(response.Value?.expedition))
            {
                requestInFlight = false;
                var failure = response != null ? response.Failure : null;
                // Any 4xx status clears the pending command. A 4xx with STALE_COMBAT_STATE still
                // restores, and any other 4xx shows its message. A missing reply or a non-4xx
                // failure keeps the command and restores.
                bool deterministic = failure != null && failure.StatusCode >= 400 && failure.StatusCode < 500;
                if (deterministic) session.SetPendingSoloCommand(null);
                if (!deterministic ||
                    System.String.Equals(failure.Code, "STALE_COMBAT_STATE", System.StringComparison.Ordinal))
                {
                    session.SetExpeditionRestorePending(true);
                    flow.RetryActiveExpeditionRestore();
                }
                else
                {
                    shell.ShowToast(failure.Message);
                    Refresh();
                }
                yield break;
            }
            var confirmed = response.Value.expedition;
            // Set before applying the snapshot, so the Refresh raised by StateChanged renders the
            // completed run locked.
            finishing = confirmed.IsCompleted;
            session.SetPendingSoloCommand(null);
            session.ApplyExpeditionSnapshot(confirmed);
            requestInFlight = false;
            if (finishing)
            {
                // Waits frame by frame while the stage is presenting. The wait stops early if the
                // page is left, the scope is replaced, or another completed run takes over.
                while (scope.IsCurrent && isActiveAndEnabled &&
                       session.LastCompletedExpedition?.run_id == confirmed.run_id &&
                       (page.WorldStage?.IsPresenting ?? false))
                {
                    yield return null;
                }
                finishing = false;
                if (scope.IsCurrent && isActiveAndEnabled &&
                    session.LastCompletedExpedition?.run_id == confirmed.run_id)
                {
                    // Navigation happens only if this same completed run is still current after
                    // the wait.
                    flow.Navigate(GameRoute.Results);
                }
            }
            else if (page.WorldStage?.IsPresenting != true)
            {
                // While the stage is presenting, its PresentationFinished event performs this
                // refresh instead.
                Refresh();
            }
        }
    }
}
