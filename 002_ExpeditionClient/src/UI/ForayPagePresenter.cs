/*
 * Drives the dungeon party screen: it polls the server for the character's current dungeon, or for
 * the dungeon catalog and the open lobbies when there is none, and renders the result through the
 * page view. Player input events from the view become guarded POST commands that all pass through
 * Mutate, and each command's returned snapshot is applied to GameSession. The two in-flight flags
 * and dungeonNeedsRestore serialize polling against commands, and a failed command blocks further
 * commands until the server state is reloaded. In combat, an ability chosen out of turn is held as
 * a one-step queue that is sent one frame after the player's turn becomes ready.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Expedition.Client.Core;
using UnityEngine;

namespace Expedition.Client.UI
{
    /// <summary>
    /// uGUI presenter for the scene-local turn-based Forays board: lobby browsing,
    /// party readiness, combat actions and the return to town. GameSession holds
    /// the current dungeon snapshot.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ForayPagePresenter : ReusablePagePresenter, UnityEngine.EventSystems.ICancelHandler
    {
        /// <summary>
        /// Both serialized views are required; EnterPage aborts before subscribing to anything when
        /// either is unassigned.
        /// </summary>
        [SerializeField] private GameShellView shell;
        [SerializeField] private ForayPageView page;

        private SceneFlowController flow;
        private GameSession session;
        /// <summary>
        /// Dungeon definitions are fetched once, on the first poll that finds no active dungeon,
        /// and then kept for the page's lifetime; it stays null until a fetch succeeds.
        /// </summary>
        private DungeonDefinition[] catalog;
        /// <summary>
        /// Open lobbies, refreshed on every poll that finds no active dungeon; JoinLobby looks the
        /// requested id up here.
        /// </summary>
        private DungeonSnapshot[] lobbies;
        /// <summary>
        /// Set for the whole length of a poll or a command; PollDungeons exits at once while it is
        /// set.
        /// </summary>
        private bool dungeonRequestInFlight;
        /// <summary>
        /// Set for the whole length of Mutate; it blocks polling and immediate sends, and is part
        /// of the render key.
        /// </summary>
        private bool actionRequestInFlight;
        /// <summary>
        /// While true, commands are refused and the poll uses the character's dungeon endpoint
        /// instead of the sync endpoint.
        /// </summary>
        private bool dungeonNeedsRestore;
        /// <summary>
        /// Current combat target; EnsureTarget replaces it with the first selectable enemy when it
        /// becomes invalid.
        /// </summary>
        private string selectedTargetId;
        /// <summary>
        /// Queued ability id and target; null means nothing is queued. ClearQueue resets both
        /// together with queuedSessionId.
        /// </summary>
        private string queuedActionId;
        private string queuedTargetId;
        /// <summary>Session the queued action/target belongs to.</summary>
        private int queuedSessionId;
        /// <summary>Set while a ready queued action waits one frame before it is sent.</summary>
        private bool queuedDispatchPending;
        /// <summary>
        /// Id of the dungeon the selection and queue were built for; 0 when browsing. A change of
        /// dungeon id clears both.
        /// </summary>
        private int presentationSessionId;
        private string error;
        /// <summary>
        /// Last render key, so that a non-forced refresh with unchanged state skips rendering.
        /// </summary>
        private string lastRenderKey;
        /// <summary>True while the world stage is still presenting hits and effects.</summary>
        private bool IsPresenting => page.WorldStage?.IsPresenting == true;

        protected override void EnterPage()
        {
            // Without both views nothing is subscribed and no coroutine starts.
            if (shell == null || page == null)
            {
                Debug.LogError("Foray uGUI scene is missing its serialized shell or page view.");
                return;
            }
            flow = SceneFlowController.Instance;
            session = GameSession.Instance;
            // A value of 0 or less means no character is selected, so the player is sent to the
            // roster instead.
            if (session.SelectedCharacterId <= 0)
            {
                flow.Navigate(GameRoute.Roster);
                return;
            }
            // A command may still be unconfirmed from an earlier visit; in that case the first
            // poll reloads through the character endpoint instead of syncing.
            dungeonNeedsRestore = session.IsDungeonCommandPending;
            page.RefreshRequested += RefreshBoard;
            page.RetryRequested += RetryRestore;
            page.CreateRequested += CreateLobby;
            page.JoinRequested += JoinLobby;
            page.ReadyRequested += SetReady;
            page.StartRequested += StartDungeon;
            page.LeaveLobbyRequested += LeaveLobby;
            page.LeaveCombatRequested += LeaveCombat;
            page.ReturnRequested += ReturnToTown;
            UguiCancelInput.Bind(this);
            page.TargetSelected += SelectTarget;
            page.AbilitySelected += SelectOrQueueAbility;
            if (page.WorldStage != null)
            {
                // When the world stage finishes playing hits, a forced refresh runs, which can
                // release a queued action that waited for the presentation.
                page.WorldStage.PresentationFinished += OnPresentationFinished;
            }

            session.StateChanged += Refresh;
            // The first render runs before any data arrives, with catalog and lobbies still null;
            // the immediate poll and the repeating loop then fill them.
            Refresh();
            StartCoroutine(PollDungeons());
            StartCoroutine(PollingLoop());
        }

        protected override void LeavePage()
        {
            // Clears the request flags and the queue, so the next EnterPage starts with no request
            // treated as in flight and nothing queued.
            dungeonRequestInFlight = actionRequestInFlight = false;
            queuedDispatchPending = false;
            queuedActionId = queuedTargetId = null;
            if (page != null)
            {
                page.RefreshRequested -= RefreshBoard;
                page.RetryRequested -= RetryRestore;
                page.CreateRequested -= CreateLobby;
                page.JoinRequested -= JoinLobby;
                page.ReadyRequested -= SetReady;
                page.StartRequested -= StartDungeon;
                page.LeaveLobbyRequested -= LeaveLobby;
                page.LeaveCombatRequested -= LeaveCombat;
                page.ReturnRequested -= ReturnToTown;
                page.TargetSelected -= SelectTarget;
                page.AbilitySelected -= SelectOrQueueAbility;
                if (page.WorldStage != null)
                {
                    page.WorldStage.PresentationFinished -= OnPresentationFinished;
                }
            }
            // The session outlives the page, so this handler must be removed, or Refresh would
            // keep running for a page that has left.
            if (session != null) session.StateChanged -= Refresh;
        }

        public void OnCancel(UnityEngine.EventSystems.BaseEventData eventData)
        {
            // Cancel only closes the reward inspection; the event is consumed only when something
            // was actually closed, so other cancel handling still works otherwise.
            if (page != null && page.CloseRewardInspection())
            {
                eventData.Use();
            }
        }

        private void Update()
        {
            if (page != null && session != null)
            {
                // Runs every frame, so turn state in the view advances between polls without a
                // full render.
                page.UpdateTurn(session.ActiveDungeon, session.SelectedCharacterId);
            }
        }

        private IEnumerator PollingLoop()
        {
            while (true)
            {
                // Polls every 2 seconds during a dungeon and every 5 seconds while browsing. Real
                // time is used, so a changed Time.timeScale does not slow the polling.
                yield return new WaitForSecondsRealtime(session.ActiveDungeon == null ? 5f : 2f);
                if (!actionRequestInFlight && !dungeonRequestInFlight
                    && !session.IsDungeonRestorePending && !session.IsExpeditionRestorePending)
                {
                    // Yielding the nested coroutine makes the loop wait for the whole poll, so two
                    // loop iterations never overlap.
                    yield return PollDungeons();
                }
            }
        }

        private IEnumerator PollDungeons()
        {
            // Guarded again here because EnterPage and RefreshBoard start this coroutine directly
            // as well as through the loop.
            if (dungeonRequestInFlight || actionRequestInFlight
                || session.IsDungeonRestorePending || session.IsExpeditionRestorePending) yield break;
            dungeonRequestInFlight = true;
            // After every awaited request the scope is checked; once it is no longer current, the
            // coroutine stops without touching session or view state.
            SceneRequestScope scope = flow.BeginRequestScope();
            try
            {
                ApiResult<DungeonResponse> result = null;
                DungeonSnapshot current = session.ActiveDungeon;
                // Sync is used only for an active, unfinished dungeon when no restore is needed; a
                // completed run, no dungeon, or a pending restore all read the character's dungeon
                // instead.
                if (current != null && !current.IsCompleted && !dungeonNeedsRestore)
                {
                    yield return flow.Api.Post<DungeonResponse>(
                        "/dungeon-lobbies/" + current.id + "/sync",
                        new DungeonRequest { character_id = session.SelectedCharacterId },
                        scope,
                        value => result = value);
                }
                else
                {
                    yield return flow.Api.Get<DungeonResponse>(
                        "/characters/" + session.SelectedCharacterId + "/dungeon",
                        scope,
                        value => result = value);
                }
                if (!scope.IsCurrent) yield break;
                // When the sync target no longer exists on the server, the character's current
                // dungeon is fetched instead, so for example a lobby that was disbanded falls back
                // to browsing or to a new dungeon.
                if (result != null && !result.Succeeded && result.Failure != null
                    && result.Failure.Code == "DUNGEON_NOT_FOUND")
                {
                    yield return flow.Api.Get<DungeonResponse>(
                        "/characters/" + session.SelectedCharacterId + "/dungeon",
                        scope,
                        value => result = value);
                    if (!scope.IsCurrent) yield break;
                }
                if (result == null || !result.Succeeded || result.Value == null)
                {
                    SetError(Failure(result));
                    yield break;
                }
                // The command-pending mark is cleared only when this poll was the restore, because
                // a normal poll must not clear the mark of a command that is still running.
                bool wasRestoring = dungeonNeedsRestore;
                dungeonNeedsRestore = false;
                session.ApplyDungeonSnapshot(result.Value.dungeon);
                if (wasRestoring) session.SetDungeonCommandPending(false);
                SetError(null);
                // The catalog and the lobby list are only needed for browsing, so they are skipped
                // while a dungeon is active.
                if (session.ActiveDungeon == null)
                {
                    if (catalog == null)
                    {
                        ApiResult<DungeonsResponse> definitions = null;
                        yield return flow.Api.Get<DungeonsResponse>(
                            "/dungeons",
                            scope,
                            value => definitions = value);
                        if (!scope.IsCurrent) yield break;
                        if (definitions == null || !definitions.Succeeded || definitions.Value == null)
                        {
                            SetError(Failure(definitions));
                            yield break;
                        }
                        // A missing array becomes empty, which also marks the catalog as loaded,
                        // so it is not requested again.
                        catalog = definitions.Value.dungeons ?? Array.Empty<DungeonDefinition>();
                    }
                    ApiResult<DungeonLobbiesResponse> board = null;
                    yield return flow.Api.Get<DungeonLobbiesResponse>(
                        "/dungeon-lobbies",
                        scope,
                        value => board = value);
                    if (!scope.IsCurrent) yield break;
                    if (board == null || !board.Succeeded || board.Value == null)
                    {
                        SetError(Failure(board));
                        yield break;
                    }
                    lobbies = board.Value.lobbies ?? Array.Empty<DungeonSnapshot>();
                }
                // Cleared before rendering so that TryDispatchQueued, called from RefreshView, is
                // not blocked by this poll's own flag; the finally block clears it again on every
                // exit path.
                dungeonRequestInFlight = false;
                RefreshView(true);
            }
            finally { dungeonRequestInFlight = false; }
        }

        private IEnumerator Mutate(string path, DungeonRequest payload, bool returnToTown = false)
        {
            // Only one command at a time, and none while the state is unconfirmed after a failed
            // command; a dropped call sends nothing and shows nothing.
            if (actionRequestInFlight || dungeonNeedsRestore) yield break;
            actionRequestInFlight = true;
            // The pending mark is set before any request, so a page entered after an interruption
            // knows it has to restore.
            session.SetDungeonCommandPending(true);
            // The second argument is true only in active combat: there is a dungeon, it is not a
            // lobby and it is not completed.
            page.SetBusy(true,
                session.ActiveDungeon?.IsLobby == false && session.ActiveDungeon.IsCompleted == false);
            while (dungeonRequestInFlight) yield return null;
            dungeonRequestInFlight = true;
            SceneRequestScope scope = flow.BeginRequestScope();
            try
            {
                ApiResult<DungeonResponse> response = null;
                yield return flow.Api.Post<DungeonResponse>(path, payload, scope,
                    value => response = value);
                if (!scope.IsCurrent) yield break;
                if (response != null && response.Succeeded && response.Value != null)
                {
                    session.ApplyDungeonSnapshot(response.Value.dungeon);
                    session.SetDungeonCommandPending(false);
                    SetError(null);
                    if (returnToTown)
                    {
                        // After leaving combat or acknowledging the result, the character is
                        // fetched again so the town shows its current data. Navigation to town
                        // happens even when that fetch fails.
                        ApiResult<CharacterResponse> character = null;
                        yield return flow.Api.Get<CharacterResponse>(
                            "/characters/" + session.SelectedCharacterId,
                            scope,
                            value => character = value);
                        if (!scope.IsCurrent) yield break;
                        if (character != null && character.Succeeded && character.Value != null)
                        {
                            session.TrySelectCharacter(character.Value.character);
                        }
                        flow.Navigate(GameRoute.Town);
                    }
                }
                else
                {
                    SetError(Failure(response));
                    // The command response was lost or rejected. Block further
                    // commands and reload the current state from the server; the
                    // block is lifted only once that state has been applied.
                    dungeonNeedsRestore = true;
                    // The reload uses the character endpoint, which still answers if the dungeon
                    // itself is gone. If it fails, dungeonNeedsRestore stays true and the next
                    // successful poll lifts the block.
                    ApiResult<DungeonResponse> restored = null;
                    yield return flow.Api.Get<DungeonResponse>(
                        "/characters/" + session.SelectedCharacterId + "/dungeon",
                        scope,
                        value => restored = value);
                    if (!scope.IsCurrent) yield break;
                    if (restored != null && restored.Succeeded && restored.Value != null)
                    {
                        session.ApplyDungeonSnapshot(restored.Value.dungeon);
                        dungeonNeedsRestore = false;
                        session.SetDungeonCommandPending(false);
                    }
                }
            }
            finally
            {
                dungeonRequestInFlight = false;
                actionRequestInFlight = false;
                // The render happens in finally, so busy state and errors are drawn after success,
                // failure or an early exit, but only if the scope is still current.
                if (scope.IsCurrent) RefreshView(true);
            }
        }

        /// <summary>
        /// Session state changes render without force, so a change that leaves the render key the
        /// same costs nothing.
        /// </summary>
        private void Refresh() { RefreshView(false); }

        /// <summary>
        /// Forced because the end of a presentation changes no part of the render key, yet it can
        /// now allow a queued action to be sent.
        /// </summary>
        private void OnPresentationFinished() { RefreshView(true); }

        private void RefreshView(bool force)
        {
            if (page == null || session == null || flow == null) return;
            DungeonSnapshot dungeon = session.ActiveDungeon;
            // Either restore pending in the session counts as restoring; this hides queued
            // dispatch and is passed to the view.
            bool restoring = session.IsDungeonRestorePending || session.IsExpeditionRestorePending;
            // The key joins every input that affects the render. For example, state revision 12
            // with dungeon 7 at revision 4, nothing restoring or in flight, nothing queued, target
            // e1 and UiText revision 3 gives "12:7:4:False:False:False:::e1:3". Null strings add
            // nothing between the separators.
            string key = session.StateRevision + ":" + (dungeon != null ? dungeon.id + ":" + dungeon.revision : "browse")
                + ":" + restoring + ":" + dungeonNeedsRestore + ":" + actionRequestInFlight
                + ":" + queuedActionId + ":" + queuedTargetId + ":" + selectedTargetId + ":" + UiText.Revision;
            if (!force && key == lastRenderKey) return;
            lastRenderKey = key;

            // Entering a different dungeon, or leaving one, discards the target and the queue that
            // belonged to the previous one.
            if (dungeon == null || dungeon.id != presentationSessionId)
            {
                presentationSessionId = dungeon?.id ?? 0;
                selectedTargetId = null;
                ClearQueue();
            }
            // Queued actions exist only in active combat. In combat the queue is checked against
            // the new snapshot and a target is ensured before rendering.
            if (dungeon == null || dungeon.IsLobby || dungeon.IsCompleted) ClearQueue();
            else
            {
                DungeonActor currentActor = dungeon.Player(session.SelectedCharacterId);
                ValidateQueue(dungeon, currentActor);
                EnsureTarget(dungeon);
            }

            page.Render(catalog, lobbies, dungeon, session.SelectedCharacter,
                session.SelectedCharacterId, restoring, actionRequestInFlight, dungeonNeedsRestore,
                flow.StartupError, selectedTargetId, queuedActionId, queuedTargetId);
            // The error is set after Render so that the stored message is shown again on top of
            // whatever Render drew.
            page.SetError(error);

            // Dispatch is tried after every render in active combat, so a queued action is
            // released as soon as any refresh finds the player's turn ready.
            if (!restoring && dungeon != null && dungeon.IsLobby == false && dungeon.IsCompleted == false)
            {
                TryDispatchQueued(dungeon, dungeon.Player(session.SelectedCharacterId));
            }
        }

        private void EnsureTarget(DungeonSnapshot dungeon)
        {
            // An existing selection is kept if it is still selectable, allies included when the
            // dungeon allows ally targeting.
            if (dungeon.IsSelectableTarget(selectedTargetId, dungeon.AllowsAllyTargeting)) return;
            selectedTargetId = null;
            // Otherwise the first enemy in actor order that is selectable without ally targeting
            // is chosen; if there is none, the selection stays null.
            foreach (DungeonActor candidate in dungeon.actors ?? Array.Empty<DungeonActor>())
            {
                if (candidate?.team == "enemy" && dungeon.IsSelectableTarget(candidate.id, false))
                {
                    selectedTargetId = candidate.id;
                    return;
                }
            }
        }

        private void SelectTarget(string actorId)
        {
            DungeonSnapshot dungeon = session.ActiveDungeon;
            // Targets that cannot be selected are ignored without a render.
            if (dungeon == null || !dungeon.IsSelectableTarget(actorId, dungeon.AllowsAllyTargeting)) return;
            selectedTargetId = actorId;
            DungeonActor local = dungeon.Player(session.SelectedCharacterId);
            // The queued target follows the new selection only if the queued action accepts it;
            // otherwise the queue keeps its old target while the highlighted selection changes.
            if (!string.IsNullOrEmpty(queuedActionId))
            {
                foreach (DungeonAbility action in dungeon.actions ?? Array.Empty<DungeonAbility>())
                {
                    if (action != null && action.id == queuedActionId
                        && action.AcceptsTargetId(dungeon, local, actorId))
                    {
                        queuedTargetId = actorId;
                        break;
                    }
                }
            }
            RefreshView(true);
        }

        private void SelectOrQueueAbility(DungeonAbility selected)
        {
            DungeonSnapshot dungeon = session.ActiveDungeon;
            // Nothing is done outside active combat, for a null ability, or while a failed command
            // is unconfirmed.
            if (dungeon == null || dungeon.IsLobby || dungeon.IsCompleted || selected == null || dungeonNeedsRestore) return;
            DungeonActor local = dungeon.Player(session.SelectedCharacterId);
            // A missing or dead player can neither act nor queue.
            if (local == null || local.hp <= 0) return;
            DungeonAbility action = null;
            // The selected ability is looked up again in the current snapshot, so cooldown and
            // availability come from the latest server data and not from the object the view
            // passed.
            foreach (DungeonAbility candidate in dungeon.actions ?? Array.Empty<DungeonAbility>())
            {
                if (candidate != null && candidate.id == selected.id)
                {
                    action = candidate;
                    break;
                }
            }
            if (action == null || action.cooldown_remaining > 0) return;
            // The ability chooses its own target from the current selection. If it yields none,
            // the click does nothing, not even queueing.
            string targetId = action.ResolveTargetId(dungeon, local, selectedTargetId);
            if (string.IsNullOrEmpty(targetId)) return;

            // Sent immediately only when it is the player's turn, the ability is available, no
            // request is running and the stage is not presenting; any of these failing makes the
            // click a queue entry instead.
            if (dungeon.turn_actor_id == local.id && action.available && !actionRequestInFlight
                && !dungeonRequestInFlight && !IsPresenting)
            {
                // Clearing first keeps an earlier queued intent from being sent again after this
                // direct action.
                ClearQueue();
                DungeonRequest payload = Payload(dungeon);
                payload.action_id = action.id;
                payload.target_id = targetId;
                StartCoroutine(Mutate(Path(dungeon, "actions"), payload));
                return;
            }

            // Re-selecting the same queued action/target cancels it. Selecting a
            // different action or target replaces the single-step queue.
            if (queuedSessionId == dungeon.id && queuedActionId == action.id && queuedTargetId == targetId)
            {
                // Example: with strike queued on e1, choosing strike on e1 again empties the
                // queue, while strike on e2 or another ability on e1 replaces it.
                ClearQueue();
            }
            else
            {
                queuedSessionId = dungeon.id;
                queuedActionId = action.id;
                queuedTargetId = targetId;
            }
            RefreshView(true);
        }

        /// <summary>Revalidates the current-session queue against the latest render.
        /// An invalid queue is discarded and the player is told with a toast. A queue
        /// whose actor has zero HP is discarded, not sent.</summary>
        private void ValidateQueue(DungeonSnapshot dungeon, DungeonActor local)
        {
            if (string.IsNullOrEmpty(queuedActionId)) return;
            // A queue from another dungeon, or one whose actor is missing or dead, is invalid
            // before the ability is even looked up.
            bool invalid = dungeon == null || dungeon.id != queuedSessionId || local == null || local.hp <= 0;
            DungeonAbility action = null;
            if (!invalid)
            {
                foreach (DungeonAbility candidate in dungeon.actions ?? Array.Empty<DungeonAbility>())
                {
                    if (candidate != null && candidate.id == queuedActionId)
                    {
                        action = candidate;
                        break;
                    }
                }
                invalid = action == null || action.cooldown_remaining > 0;
            }
            // At this point action is set, because invalid is false only when the lookup found it.
            if (!invalid) invalid = !action.AcceptsTargetId(dungeon, local, queuedTargetId);
            if (!invalid) return;
            ClearQueue();
            shell.ShowToast(UiText.Get("foray.queue.invalid",
                "The queued ability is no longer valid. Choose a new action.", Array.Empty<object>()));
        }

        /// <summary>When it is the local player's turn and nothing is in flight or
        /// presenting, schedules the queued action for the next frame. No request is
        /// sent within the same refresh.</summary>
        private void TryDispatchQueued(DungeonSnapshot dungeon, DungeonActor local)
        {
            // Every condition that would make the send fail or overlap a request stops it here.
            // queuedDispatchPending keeps repeated refreshes in one frame from scheduling a second
            // send.
            if (local == null || local.hp <= 0 || dungeon.turn_actor_id != local.id || actionRequestInFlight
                || dungeonRequestInFlight || dungeonNeedsRestore || IsPresenting
                || queuedDispatchPending || string.IsNullOrEmpty(queuedActionId)) return;
            DungeonAbility action = null;
            foreach (DungeonAbility candidate in dungeon.actions ?? Array.Empty<DungeonAbility>())
            {
                if (candidate != null && candidate.id == queuedActionId)
                {
                    action = candidate;
                    break;
                }
            }
            // Availability is checked only here, at send time, because an ability may be
            // unavailable while it is queued and become usable on the player's turn.
            if (action == null || !action.available)
            {
                ClearQueue();
                shell.ShowToast(UiText.Get("foray.queue.unavailable",
                    "The queued ability is no longer available. Choose a new action.", Array.Empty<object>()));
                // This render calls TryDispatchQueued again, but the queue is now empty, so it
                // returns at once.
                RefreshView(true);
                return;
            }
            queuedDispatchPending = true;
            // The dungeon id, revision, actor, action and target are captured, so the next frame
            // can tell whether anything changed in the meantime.
            StartCoroutine(DispatchQueuedNextFrame(
                dungeon.id, dungeon.revision, local.id, action.id, queuedTargetId));
        }

        /// <summary>Waits one frame before consuming a ready queued action. All guards
        /// are re-evaluated against the then-current snapshot: any drift — a turn
        /// revision, a new presentation, target loss, or a command that became
        /// impossible — keeps or discards the intent without a request.</summary>
        private IEnumerator DispatchQueuedNextFrame(
            int sessionId, int revision, string actorId, string actionId, string targetId)
        {
            // Waiting a frame lets any snapshot or presentation that starts in the same frame show
            // up before the check.
            yield return null;
            // Cleared before the checks, so any later refresh can schedule a send again, including
            // the one this coroutine may trigger.
            queuedDispatchPending = false;
            DungeonSnapshot dungeon = session != null ? session.ActiveDungeon : null;
            // Any difference from the captured values, or any busy condition, cancels this send.
            // The queue itself is left alone here.
            if (dungeon == null || dungeon.id != sessionId || dungeon.revision != revision
                || actionRequestInFlight || dungeonRequestInFlight || dungeonNeedsRestore
                || IsPresenting || queuedActionId != actionId || queuedTargetId != targetId
                || dungeon.turn_actor_id != actorId)
            {
                // State advanced or presentation restarted during the frame. Re-run
                // the same readiness evaluation at the new boundary; the intent
                // survives until a later refresh disposes of it.
                if (dungeon != null && !actionRequestInFlight && !dungeonRequestInFlight
                    && !dungeonNeedsRestore && !IsPresenting && !string.IsNullOrEmpty(queuedActionId))
                {
                    RefreshView(true);
                }
                yield break;
            }
            // Re-checks cooldown, target and actor against the current snapshot; an invalid queue
            // is cleared with a toast and the method stops on the next line.
            ValidateQueue(dungeon, dungeon.Player(session.SelectedCharacterId));
            if (queuedActionId != actionId) yield break;
            // The queue is cleared before sending, so a refresh while the command runs cannot send
            // it a second time.
            ClearQueue();
            DungeonRequest payload = Payload(dungeon);
            payload.action_id = actionId;
            payload.target_id = targetId;
            StartCoroutine(Mutate(Path(dungeon, "actions"), payload));
        }

        private void ClearQueue()
        {
            queuedActionId = queuedTargetId = null;
            queuedSessionId = 0;
            // The view's queue display is reset to its empty label, which is why the page has to
            // be checked for null here.
            if (page != null) page.SetQueue(UiText.Get("foray.queue.empty", "No ability queued", Array.Empty<object>()), false);
        }

        private void RefreshBoard()
        {
            // Manual refresh is ignored while a request runs, because PollDungeons would exit at
            // once anyway.
            if (!dungeonRequestInFlight && !actionRequestInFlight) StartCoroutine(PollDungeons());
        }

        private void RetryRestore()
        {
            flow.RetryActiveExpeditionRestore();
        }

        private void CreateLobby(string key)
        {
            // A lobby can only be created while browsing, and only for a dungeon found in the
            // loaded catalog.
            if (session.ActiveDungeon != null || string.IsNullOrEmpty(key)) return;
            DungeonDefinition definition = null;
            foreach (DungeonDefinition candidate in catalog ?? Array.Empty<DungeonDefinition>())
            {
                if (candidate != null && candidate.key == key)
                {
                    definition = candidate;
                    break;
                }
            }
            // The minimum level is checked here too; a character below it sends nothing.
            if (definition == null || session.SelectedCharacter == null
                || session.SelectedCharacter.level < definition.min_level) return;
            StartCoroutine(Mutate("/dungeon-lobbies", new DungeonRequest
            {
                character_id = session.SelectedCharacterId,
                dungeon_key = key
            }));
        }

        private void JoinLobby(int lobbyId)
        {
            if (session.ActiveDungeon != null) return;
            DungeonSnapshot lobby = null;
            foreach (DungeonSnapshot candidate in lobbies ?? Array.Empty<DungeonSnapshot>())
            {
                if (candidate != null && candidate.id == lobbyId)
                {
                    lobby = candidate;
                    break;
                }
            }
            // A lobby with three members counts as full. When members is null, the size check is
            // skipped.
            if (lobby == null || session.SelectedCharacter == null
                || session.SelectedCharacter.level < lobby.min_level
                || (lobby.members != null && lobby.members.Length >= 3)) return;
            StartCoroutine(Mutate("/dungeon-lobbies/" + lobbyId + "/join", new DungeonRequest
            {
                character_id = session.SelectedCharacterId
            }));
        }

        private void SetReady(bool ready)
        {
            DungeonSnapshot dungeon = session.ActiveDungeon;
            if (dungeon == null || !dungeon.IsLobby) return;
            DungeonMember self = Member(dungeon, session.SelectedCharacterId);
            // Nothing is sent when the member is missing or already in the requested ready state.
            if (self == null || self.ready == ready) return;
            StartCoroutine(Mutate(Path(dungeon, "ready"), Payload(dungeon, ready)));
        }

        private void StartDungeon()
        {
            DungeonSnapshot dungeon = session.ActiveDungeon;
            // Only the host may start the run, and only with one to three members who are all
            // ready.
            if (dungeon == null || !dungeon.IsLobby || dungeon.host_character_id != session.SelectedCharacterId) return;
            DungeonMember[] members = dungeon.members ?? Array.Empty<DungeonMember>();
            if (members.Length == 0 || members.Length > 3) return;
            foreach (DungeonMember member in members) if (member == null || !member.ready) return;
            StartCoroutine(Mutate(Path(dungeon, "start"), Payload(dungeon)));
        }

        private void LeaveLobby()
        {
            DungeonSnapshot dungeon = session.ActiveDungeon;
            if (dungeon != null && dungeon.IsLobby)
                StartCoroutine(Mutate(Path(dungeon, "leave"), Payload(dungeon)));
        }

        private void LeaveCombat()
        {
            DungeonSnapshot dungeon = session.ActiveDungeon;
            if (dungeon != null && !dungeon.IsLobby && !dungeon.IsCompleted)
                StartCoroutine(Mutate(Path(dungeon, "leave"), Payload(dungeon), true));
        }

        private void ReturnToTown()
        {
            DungeonSnapshot dungeon = session.ActiveDungeon;
            // A completed run is acknowledged before returning to town; this is the only way out
            // of the result screen on this page.
            if (dungeon != null && dungeon.IsCompleted)
                StartCoroutine(Mutate(Path(dungeon, "acknowledge"), Payload(dungeon), true));
        }

        private void SetError(string message)
        {
            error = message;
            // The message is stored, so RefreshView can draw it again after a render.
            if (page != null) page.SetError(message);
        }

        private DungeonRequest Payload(DungeonSnapshot dungeon, bool ready = false)
        {
            // Every lobby and combat command carries the revision of the snapshot the player acted
            // on; ready is false unless SetReady passes it.
            return new DungeonRequest
            {
                character_id = session.SelectedCharacterId,
                revision = dungeon.revision,
                ready = ready
            };
        }

        private static DungeonMember Member(DungeonSnapshot dungeon, int characterId)
        {
            // Linear search that skips null entries; it returns null when the character is not a
            // member.
            foreach (DungeonMember member in dungeon.members ?? Array.Empty<DungeonMember>())
                if (member != null && member.character_id == characterId) return member;
            return null;
        }

        private static string Path(DungeonSnapshot dungeon, string action)
        {
            // For dungeon 42 and action "ready" this builds "/dungeon-lobbies/42/ready".
            return "/dungeon-lobbies/" + dungeon.id + "/" + action;
        }

        private static string Failure<T>(ApiResult<T> result) where T : class
        {
            // A missing result or a result without failure details shows the generic localized
            // message; otherwise the message from the failure is shown.
            return result == null || result.Failure == null
                ? UiText.Get("foray.request.failed", "The request could not be completed.", Array.Empty<object>())
                : result.Failure.Message;
        }
    }
}
