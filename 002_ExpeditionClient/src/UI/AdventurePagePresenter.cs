/*
 * Drives the adventure map page: loads the character's map from the server, renders it, and turns
 * page events into expedition starts, daily boss starts, town acknowledgement or a trip to the
 * shop. EnterPage subscribes the handlers and starts LoadMetadata and PollMap, and LeavePage
 * unsubscribes them and clears the in-flight flags. All coroutines share three flags (metadata,
 * start and acknowledgement), so only one of these server requests runs at a time. Refresh passes
 * the flags to the view as its busy state. Each request opens a request scope and stops without
 * touching state once that scope is no longer current.
 */
#nullable enable
using System;
using System.Collections;
using Expedition.Client.Core;
using UnityEngine;

namespace Expedition.Client.UI
{
    /// <summary>Restartable map page: cached geography first, then latest content, with server busy checks kept authoritative.</summary>
    [DisallowMultipleComponent]
    public sealed class AdventurePagePresenter : ReusablePagePresenter
    {
        [SerializeField]
        private GameShellView? shell;

        [SerializeField]
        private AdventurePageView? page;

        private SceneFlowController? flow;
        private GameSession? session;
        private AdventureZoneCatalog? zones;
        /// <summary>
        /// These three flags gate one another; every request checks all of them before it starts.
        /// </summary>
        private bool metadataInFlight;
        private bool startInFlight;
        private bool acknowledgementInFlight;

        protected override void EnterPage()
        {
            if (shell == null || page == null)
            {
                Debug.LogError("Adventure uGUI scene is missing its shell or page view.");
                return;
            }

            flow = SceneFlowController.Instance;
            session = GameSession.Instance;
            // A character must be selected; without one the page redirects before subscribing
            // anything.
            if (session.SelectedCharacterId <= 0)
            {
                flow.Navigate(GameRoute.Roster);
                return;
            }

            page.ZoneSelected += StartZone;
            page.BossRequested += StartBoss;
            page.BossShopRequested += OpenShop;
            page.TownAcknowledgementRequested += AcknowledgeTown;
            if (page.RetryButton != null) page.RetryButton.onClick.AddListener(RetryMetadata);
            session.StateChanged += Refresh;
            // A map kept from an earlier visit is shown at once while the fresh copy loads.
            if (zones == null) page.ShowLoading(true);
            else Refresh();
            StartCoroutine(LoadMetadata());
            StartCoroutine(PollMap());
        }

        protected override void LeavePage()
        {
            // Clearing the flags lets the next EnterPage start requests even if a coroutine from
            // this visit never resumed.
            metadataInFlight = false;
            startInFlight = false;
            acknowledgementInFlight = false;
            if (page != null)
            {
                page.ZoneSelected -= StartZone;
                page.BossRequested -= StartBoss;
                page.BossShopRequested -= OpenShop;
                page.TownAcknowledgementRequested -= AcknowledgeTown;
                if (page.RetryButton != null) page.RetryButton.onClick.RemoveListener(RetryMetadata);
            }
            if (session != null) session.StateChanged -= Refresh;
        }

        private void RetryMetadata()
        {
            // Ignored while any request is running, so repeated taps cannot stack reloads.
            if (!metadataInFlight && !startInFlight && !acknowledgementInFlight) StartCoroutine(LoadMetadata());
        }

        /// <summary>Reloads the map every 30 seconds, and sooner once it turns stale.</summary>
        private IEnumerator PollMap()
        {
            // Realtime clocks keep polling independent of Time.timeScale.
            double nextRefresh = Time.realtimeSinceStartupAsDouble + 30;
            // Starting true means a page already stale on entry waits for the initial load instead
            // of reloading twice.
            bool handledStale = true;
            while (true)
            {
                yield return new WaitForSecondsRealtime(1f);
                // Polling ends for good when the session logs out or loses its character;
                // EnterPage starts a fresh loop.
                if (!session!.IsAuthenticated || session.SelectedCharacterId <= 0) yield break;
                if (metadataInFlight || startInFlight || acknowledgementInFlight || session.IsCombatLocked) continue;
                // Reloads when 30 seconds have passed, or sooner when the page is stale and the
                // previous reload did not leave it stale.
                if (Time.realtimeSinceStartupAsDouble < nextRefresh && (!page!.IsStale || handledStale)) continue;
                nextRefresh = Time.realtimeSinceStartupAsDouble + 30;
                yield return LoadMetadata();
                // If the map is still stale after a reload, stale-driven reloads wait for the
                // 30-second deadline instead of firing every second.
                handledStale = page!.IsStale;
            }
        }

        private void AcknowledgeTown()
        {
            if (!metadataInFlight && !startInFlight && !acknowledgementInFlight && !session!.IsCombatLocked)
                StartCoroutine(AcknowledgeTownRequest());
        }

        private IEnumerator AcknowledgeTownRequest()
        {
            // Only a town-2 unlock that has not yet been acknowledged is sent.
            if (zones?.progression?.town2_unlocked != true || zones.progression.town2_acknowledged) yield break;
            acknowledgementInFlight = true;
            // Refreshes now so the view shows the busy state during the request.
            Refresh();
            SceneRequestScope scope = flow!.BeginRequestScope();
            ApiResult<MapProgressionResponse>? response = null;
            try
            {
                yield return flow.Api.Post<MapProgressionResponse>(
                    "/characters/" + session!.SelectedCharacterId + "/progression/acknowledge-town",
                    "{}", scope, value => response = value);
                // A superseded scope ends quietly, and the finally block still clears the flag.
                if (!scope.IsCurrent) yield break;
                if (response?.Succeeded == true && response.Value?.progression?.IsValid == true)
                {
                    // Replaces only the progression part of the cached map, and only when the
                    // server's copy is valid.
                    zones.progression = response.Value.progression;
                    page!.ApplyProgression(zones.progression);
                    shell!.ShowToast(UiText.Get("adventure.discovery.acknowledged",
                        "Map discovery acknowledged. Town #2 travel is not available."));
                }
                else shell!.ShowToast(response?.Failure?.Message ?? UiText.Get("adventure.request.retry",
                    "The request could not be completed. Try again."));
            }
            finally { acknowledgementInFlight = false; }
            Refresh();
        }

        private IEnumerator LoadMetadata()
        {
            if (metadataInFlight || startInFlight || acknowledgementInFlight) yield break;
            if (session!.IsCombatLocked) yield break;
            metadataInFlight = true;
            // The loading panel appears only when no map is cached.
            if (zones == null) page!.ShowLoading(true);
            SceneRequestScope scope = flow!.BeginRequestScope();
            ApiResult<AdventureZoneResponse>? response = null;
            try
            {
                yield return flow.Api.Get<AdventureZoneResponse>(
                    "/characters/" + session!.SelectedCharacterId + "/adventure-map",
                    scope, result => response = result);
                if (!scope.IsCurrent) yield break;
                // A failure or empty body keeps the previously cached map, so the page keeps
                // rendering it until a later reload succeeds.
                if (response?.Succeeded == true && response.Value != null) zones = response.Value.map;
            }
            finally { metadataInFlight = false; }
            // Runs after the flag is cleared, because Refresh skips rendering while metadata is
            // loading.
            Refresh();
        }

        private void Refresh()
        {
            // Rendering waits while metadata loads, so the view is not redrawn from a map that is
            // being replaced.
            if (page == null || session == null || metadataInFlight) return;
            CharacterData? character = session.SelectedCharacter;
            page.Render(zones, character?.name, character?.level ?? 0,
                startInFlight || acknowledgementInFlight || session.IsCombatLocked);
        }

        private void OpenShop()
        {
            if (!startInFlight && !acknowledgementInFlight) flow!.Navigate(GameRoute.Shop);
        }

        private void StartBoss()
        {
            if (!startInFlight) StartCoroutine(StartDailyBoss());
        }

        private IEnumerator StartDailyBoss()
        {
            DailyBossDestination? boss = zones?.daily_boss;
            // Needs a fresh map with encounter details, an available and unlocked boss, and a
            // character at or above its minimum level; this path checks the activity lock rather
            // than the combat lock.
            if (metadataInFlight || startInFlight || acknowledgementInFlight || session!.IsActivityLocked || page!.IsStale || boss?.HasEncounterDetails != true ||
                !boss.available || !boss.unlocked || session.SelectedCharacter == null || session.SelectedCharacter.level < boss.min_level) yield break;
            SoloCommandData command = new SoloCommandData
            {
                kind = "boss_start",
                tier = boss.tier,
                character_id = session.SelectedCharacterId,
                request_id = Guid.NewGuid().ToString("N")
            };
            startInFlight = true;
            // The pending command and restore flag are recorded before the request, so they are
            // already in place if the outcome is never known; only a matched success or a 4xx
            // clears the command.
            session.SetPendingSoloCommand(command);
            session.SetExpeditionRestorePending(true);
            Refresh();
            SceneRequestScope scope = flow!.BeginRequestScope();
            ApiResult<ExpeditionResponse>? response = null;
            yield return flow.Api.Post<ExpeditionResponse>("/characters/" + command.character_id + "/daily-boss",
                new DailyBossStartRequest { tier = command.tier, request_id = command.request_id }, scope, result => response = result);
            // Cleared before the scope check, so a superseded request does not leave the page
            // busy.
            startInFlight = false;
            if (!scope.IsCurrent) yield break;
            // Counts as success only when the returned expedition matches the command that was
            // sent.
            if (response?.Succeeded == true && command.Matches(response.Value?.expedition))
            {
                session.SetPendingSoloCommand(null);
                flow.ApplyExpeditionSnapshot(response.Value!.expedition!);
            }
            else
            {
                // With no response, status 0 or a 5xx the outcome is unknown, so the pending
                // command stays and the page moves to combat.
                ApiFailure? failure = response?.Failure;
                // A 4xx is a definite rejection: the pending state is dropped, an in-progress
                // conflict resumes that run, and anything else reloads the map.
                if (failure != null && failure.StatusCode >= 400 && failure.StatusCode < 500)
                {
                    session.SetPendingSoloCommand(null);
                    session.SetExpeditionRestorePending(false);
                    shell!.ShowToast(failure.Message);
                    if (failure.Code == "EXPEDITION_IN_PROGRESS" ||
                        failure.Code == "DUNGEON_IN_PROGRESS") flow.RetryActiveExpeditionRestore();
                    else yield return LoadMetadata();
                }
                else flow.Navigate(GameRoute.Combat);
            }
        }

        private void StartZone(string key)
        {
            if (!startInFlight) StartCoroutine(StartExpedition(key));
        }

        private IEnumerator StartExpedition(string key)
        {
            // Unlike StartBoss, a blocked start here tells the player why.
            if (startInFlight || metadataInFlight || acknowledgementInFlight || session!.IsCombatLocked)
            {
                shell!.ShowToast(UiText.Get("adventure.start.unfinished", "Finish the current adventure before starting another."));
                yield break;
            }
            if (session.SelectedCharacterId <= 0)
            {
                flow!.Navigate(GameRoute.Roster);
                yield break;
            }

            AdventureZoneDefinition? zone = zones?.ForKey(key);
            // Also rejects an incomplete or stale map, so a start is sent only for a zone the
            // current data shows as unlocked at the character's level.
            if (zones == null || !zones.IsComplete || page!.IsStale || zone == null || session.SelectedCharacter == null || !zone.IsUnlocked(session.SelectedCharacter.level))
            {
                shell!.ShowToast(UiText.Get("adventure.start.unavailable", "This destination is locked or its levels are unavailable."));
                yield break;
            }

            startInFlight = true;
            // Set before the request, so an interrupted start can still be restored.
            session.SetExpeditionRestorePending(true);
            Refresh();
            SceneRequestScope scope = flow!.BeginRequestScope();
            ApiResult<ExpeditionResponse>? response = null;
            yield return flow.Api.Post<ExpeditionResponse>(
                "/characters/" + session.SelectedCharacterId + "/expeditions",
                new StartExpeditionRequest { zone_key = key }, scope,
                result => response = result);
            startInFlight = false;
            if (!scope.IsCurrent) yield break;

            // No failure, status 0 or below, a 5xx, or an in-progress conflict sends an
            // authenticated session to combat with the restore flag still set. Any other failure
            // clears the flag and stays on the map.
            if (response == null || !response.Succeeded || response.Value == null || response.Value.expedition == null)
            {
                ApiFailure? failure = response?.Failure;
                // A timeout result is indeterminate.
                if ((failure == null || failure.StatusCode <= 0 || failure.StatusCode >= 500 ||
                     string.Equals(failure.Code, "EXPEDITION_IN_PROGRESS", StringComparison.Ordinal))
                    && session.IsAuthenticated)
                    flow.Navigate(GameRoute.Combat);
                else
                {
                    session.SetExpeditionRestorePending(false);
                    shell!.ShowToast(failure != null ? failure.Message : UiText.Get("adventure.request.failed", "The request could not be completed."));
                    Refresh();
                    // A ZONE_INACTIVE rejection triggers a map reload so zone states are read
                    // again.
                    if (failure?.Code == "ZONE_INACTIVE")
                        StartCoroutine(LoadMetadata());
                }
                yield break;
            }

            // On success the expedition goes to the flow controller; this method does not
            // navigate.
            flow.ApplyExpeditionSnapshot(response.Value.expedition);
        }
    }
}
