/*
 * Runs every screen change of the client from one persistent controller. Public requests such as
 * Navigate, TryLogout or TrySelectCharacter first pass the navigation guards and TryResolveRoute.
 * TransitionTo then runs LoadPage, which either reactivates a cached page scene or prepares
 * content and opens the scene additively through OpenPreparedScene, with overlay progress, cancel
 * and a retry prompt. At startup, BootstrapRoutine checks the service version and then restores
 * the account and roster. Selecting a character runs RestoreSelectedCharacterExpedition, which
 * replays a pending command or finds a running dungeon or expedition. Two counters and the
 * session's IdentityRevision let request scopes and loads notice that the page or identity changed
 * and drop their results. Requests made during a transition overwrite queuedRoute, which runs
 * next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Expedition.Client.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace Expedition.Client.Core
{
    /// <summary>
    /// Order -900 makes this Awake run before scripts on the default order, so the singleton and
    /// its components exist by the time those scripts run.
    /// </summary>
    [DefaultExecutionOrder(-900)]
    [DisallowMultipleComponent]
    public sealed class SceneFlowController : MonoBehaviour
    {
        /// <summary>
        /// Overlay fade durations in seconds. FadeOutSeconds covers the screen before the initial
        /// page load; FadeInSeconds reveals it after a load that does not skip the fade.
        /// </summary>
        private const float FadeOutSeconds = 0.14f;
        private const float FadeInSeconds = 0.16f;
        /// <summary>
        /// Set by the first controller to run Awake. Any later copy destroys itself, and OnDestroy
        /// clears this field only while it still points at this object.
        /// </summary>
        private static SceneFlowController instance;
        private GameSession session;
        private ExpeditionApiClient api;
        private SceneTransitionOverlay overlay;
        /// <summary>
        /// Keeps page scenes by scene name and identity revision, so LoadPage can reactivate an
        /// already loaded scene instead of opening it again.
        /// </summary>
        private readonly PageSceneCache pages = new PageSceneCache();
        private PageContentWarmup contentWarmup;
        /// <summary>
        /// Becomes true only when the entry warmup finishes without cancellation, so PrepareEntry
        /// runs to completion at most once.
        /// </summary>
        private bool entryContentPrepared;
        private GameRoute currentRoute;
        /// <summary>
        /// True from the start of TransitionTo until its finally block. While it is set, Navigate
        /// queues the route instead of starting a second load coroutine.
        /// </summary>
        private bool transitionInProgress;
        private bool bootStarted;
        private bool startupRestoreInProgress;
        private bool activityRestoreInProgress;
        private bool logoutInProgress;
        /// <summary>
        /// Incremented whenever a page becomes active, which makes every SceneRequestScope taken
        /// before that point stale.
        /// </summary>
        private int routeRevision = 1;
        /// <summary>
        /// Incremented by each BeginRequestScope and each page activation. Only the most recently
        /// begun scope therefore stays current.
        /// </summary>
        private int requestRevision = 1;
        /// <summary>
        /// The route that ReturnFromOptions goes back to. OpenOptions captures it.
        /// </summary>
        private GameRoute optionsReturnRoute = GameRoute.MainMenu;
        /// <summary>
        /// Holds only the latest route requested during a transition. A newer request overwrites
        /// it, so intermediate requests are dropped.
        /// </summary>
        private GameRoute? queuedRoute;
        /// <summary>
        /// Page content being prepared by the running load. The load commits it or disposes it
        /// before finishing, and CancelPageDownload or OnDestroy can cancel it while it is in
        /// flight.
        /// </summary>
        private ClientContent.Page loadingPage;
        /// <summary>
        /// Set by CancelPageDownload and reset at the start of each transition. The content
        /// preparation callbacks and the LoadPage loop both poll it.
        /// </summary>
        private bool cancelPageDownload;
        /// <summary>
        /// Cleared just before the prepared scene starts opening, so a cancel can no longer
        /// interrupt OpenPreparedScene. It is set again when a retry prompt appears.
        /// </summary>
        private bool canCancelPageDownload;

        public static SceneFlowController Instance
        {
            get
            {
                // Reads GameSession.Instance for whatever its getter does, then returns the field
                // that Awake fills. The result is still null if no controller has run Awake.
                _ = GameSession.Instance;
                return instance;
            }
        }

        public static bool IsSceneArchitectureEnabled
        {
            get
            {
                // The build counts as scene-based only when the Bootstrap route's scene can be
                // loaded. Otherwise Start skips the boot sequence and RetryStartupRestore refuses.
                return Application.CanStreamedLevelBeLoaded(GameRouteCatalog.SceneName(GameRoute.Bootstrap));
            }
        }

        public GameSession Session { get { return session; } }
        public ExpeditionApiClient Api { get { return api; } }
        public GameRoute CurrentRoute { get { return currentRoute; } }
        /// <summary>
        /// Stays false while a transition runs or the overlay is still visible, even after
        /// currentRoute has already changed.
        /// </summary>
        public bool IsPageReady { get { return !transitionInProgress && (overlay == null || !overlay.IsVisible); } }
        public string StartupError { get; private set; }

        public event Action<GameRoute> RouteChanged;
        /// <summary>
        /// Carries a non-empty message each time a request is refused. Reject swallows null and
        /// empty messages.
        /// </summary>
        public event Action<string> RouteRejected;
        /// <summary>
        /// Each subscriber may return a non-empty message to veto leaving the current page.
        /// CanLeavePage calls the subscribers in order and stops at the first veto.
        /// </summary>
        public event Func<string> NavigationGuard;
        /// <summary>
        /// Raised with the failure text each time a page preparation or scene open fails, before
        /// the retry prompt is shown.
        /// </summary>
        public event Action<string> NavigationFailed;
        /// <summary>
        /// Raised from RunStartupRestore's finally block, so it also fires when the restore stops
        /// early on an error or a stale scope.
        /// </summary>
        public event Action StartupRestoreFinished;

        private void Awake()
        {
            // A second controller destroys its own GameObject and returns before any setup, so the
            // api handlers are only ever subscribed once.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
            // Persists across scene loads, because pages are loaded additively and swapped while
            // this object stays alive.
            DontDestroyOnLoad(gameObject);
            session = GameSession.Instance;
            // Reuses an api client already on the GameObject and adds one only when none exists.
            // The overlay below follows the same rule.
            api = GetComponent<ExpeditionApiClient>();
            if (api == null)
            {
                api = gameObject.AddComponent<ExpeditionApiClient>();
            }

            overlay = GetComponent<SceneTransitionOverlay>();
            if (overlay == null)
            {
                overlay = gameObject.AddComponent<SceneTransitionOverlay>();
            }

            // The warmup component is always added fresh and receives this controller through
            // Initialize before anything uses it.
            contentWarmup = gameObject.AddComponent<PageContentWarmup>();
            contentWarmup.Initialize(this);
            // Both handlers are removed again in OnDestroy.
            api.AuthenticationExpired += HandleAuthenticationExpired;
            api.CompatibilityRejected += HandleCompatibilityRejected;

            Scene activeScene = SceneManager.GetActiveScene();
            GameRoute initialRoute;
            // When play starts directly in a route's scene, currentRoute starts as that route. Any
            // other scene leaves the field at its default.
            if (GameRouteCatalog.TryFromSceneName(activeScene.name, out initialRoute))
            {
                currentRoute = initialRoute;
            }
        }

        private void Start()
        {
            // bootStarted keeps the boot coroutine from being started twice.
            if (!IsSceneArchitectureEnabled || bootStarted)
            {
                return;
            }

            bootStarted = true;
            StartCoroutine(BootstrapRoutine());
        }

        private void OnDestroy()
        {
            // A page preparation still in flight is cancelled and disposed when the controller is
            // destroyed.
            if (loadingPage != null)
            {
                loadingPage.Cancel();
                loadingPage.Dispose();
            }

            if (api != null)
            {
                api.AuthenticationExpired -= HandleAuthenticationExpired;
                api.CompatibilityRejected -= HandleCompatibilityRejected;
            }

            if (instance == this)
            {
                instance = null;
            }
        }

        public SceneRequestScope BeginRequestScope()
        {
            // Every new scope makes all earlier scopes stale, even scopes for unrelated requests,
            // because IsRequestScopeCurrent requires an exact requestRevision match.
            requestRevision++;
            return new SceneRequestScope(this, routeRevision, requestRevision, session.IdentityRevision);
        }

        internal bool IsRequestScopeCurrent(int expectedRouteRevision, int expectedRequestRevision, int expectedIdentityRevision)
        {
            // A scope is current only if no page has activated, no later scope has begun and the
            // session's IdentityRevision is unchanged since the scope was taken.
            return expectedRouteRevision == routeRevision &&
                expectedRequestRevision == requestRevision &&
                expectedIdentityRevision == session.IdentityRevision;
        }

        public bool Navigate(GameRoute requestedRoute)
        {
            // Guards are consulted only when signed in, so page guards never veto navigation while
            // logged out.
            if (session.IsAuthenticated && !CanLeavePage())
            {
                return false;
            }

            GameRoute resolvedRoute;
            string rejection;
            // When resolution fails, the redirect route that TryResolveRoute suggests is not used.
            // The caller only sees false, and RouteRejected receives the message.
            if (!TryResolveRoute(requestedRoute, out resolvedRoute, out rejection))
            {
                Reject(rejection);
                return false;
            }

            // During a transition the route is queued and the running download is asked to cancel,
            // so the new route follows as soon as the current load ends. The method returns true
            // even though nothing has opened yet.
            if (transitionInProgress)
            {
                queuedRoute = resolvedRoute;
                CancelPageDownload();
                return true;
            }

            PageSceneCache.Page cached;
            // The transition is skipped only when the route is already current and its cached
            // scene for this identity is the active scene.
            if (currentRoute == resolvedRoute &&
                pages.TryGet(GameRouteCatalog.SceneName(resolvedRoute), session.IdentityRevision, out cached) &&
                SceneManager.GetActiveScene() == cached.Scene)
            {
                return true;
            }

            StartCoroutine(TransitionTo(resolvedRoute));
            return true;
        }

        public bool TryLogout()
        {
            if (session.IsAuthenticated && !CanLeavePage())
            {
                return false;
            }

            // Checks run in a fixed order: page guards, then activity or shop locks, then the
            // Results screen, then an already running logout.
            if (session.IsActivityLocked || session.PendingShopCommand != null)
            {
                Reject(UiText.Get("core.route.logout_active", "Finish or resolve the current activity before logging out."));
                return false;
            }

            if (currentRoute == GameRoute.Results)
            {
                Reject(UiText.Get("core.route.leave_results", "Return to town before leaving the expedition results."));
                return false;
            }

            // Because this check comes last, a repeated call during a logout still raises the
            // rejections above when they apply.
            if (logoutInProgress)
            {
                return false;
            }

            logoutInProgress = true;
            StartCoroutine(LogoutRoutine());
            return true;
        }

        public void ExitGame()
        {
            NativeSettings.Instance.Save();
            Application.Quit();
        }

        private IEnumerator LogoutRoutine()
        {
            ApiResult<ApiEnvelope> result = null;
            // A failed server logout only logs a warning. The local sign-out below happens
            // whatever the server answered.
            yield return api.Post<ApiEnvelope>("/auth/logout", null, null, delegate(ApiResult<ApiEnvelope> value) { result = value; });
            if (result != null && !result.Succeeded && result.Failure != null)
            {
                Debug.LogWarning("[FenvoVio] Backend logout failed: " + result.Failure.Message);
            }

            logoutInProgress = false;
            session.ClearAuthentication();
            // StartupError is cleared so the Login screen opens without a stale error.
            StartupError = null;
            Navigate(GameRoute.Login);
        }

        public bool TrySelectCharacter(CharacterData character)
        {
            // The session refuses the switch while an adventure is running, and the player gets
            // the rejection message.
            if (!session.TrySelectCharacter(character))
            {
                Reject(UiText.Get("core.route.switch_active", "Finish the current adventure before switching characters."));
                return false;
            }

            // Both restore flags are set before the coroutine starts. Its branches later clear or
            // keep them depending on what they find.
            session.SetExpeditionRestorePending(true);
            session.SetDungeonRestorePending(true);
            // Returns true as soon as the selection is accepted. Navigation happens later, from
            // the restore coroutine.
            StartCoroutine(RestoreSelectedCharacterExpedition());
            return true;
        }

        public bool ReturnToCharacterSelection()
        {
            // Pending commands are checked before the page guards, so an unconfirmed action always
            // blocks the character change.
            if (session.PendingSoloCommand != null || session.PendingShopCommand != null)
            {
                Reject(UiText.Get("core.route.switch_pending", "Confirm your last action with Retry before changing characters."));
                return false;
            }

            if (session.IsAuthenticated && !CanLeavePage())
            {
                return false;
            }

            // When not signed in, the player goes to Login instead of Roster, and the selected
            // character is left untouched.
            if (!session.IsAuthenticated)
            {
                return Navigate(GameRoute.Login);
            }

            session.ClearSelectedCharacter();
            return Navigate(GameRoute.Roster);
        }

        public void ApplyExpeditionSnapshot(ExpeditionSnapshot snapshot)
        {
            session.ApplyExpeditionSnapshot(snapshot);
            // A completed snapshot opens Results. Anything else, including a null snapshot,
            // requests Combat, which TryResolveRoute turns into Adventure unless the session is
            // combat-locked.
            Navigate(snapshot != null && snapshot.IsCompleted ? GameRoute.Results : GameRoute.Combat);
        }

        public bool ReturnToTownFromResults()
        {
            if (session.LastCompletedExpedition == null)
            {
                Reject(UiText.Get("core.route.no_result", "There is no expedition result to leave."));
                return false;
            }

            // The expedition is acknowledged before navigating. If Navigate then refuses, it stays
            // acknowledged.
            session.AcknowledgeCompletedExpedition();
            return Navigate(GameRoute.Town);
        }

        public void RetryActiveExpeditionRestore()
        {
            // With no character selected, there is nothing to restore, so the player is sent to
            // the Roster.
            if (session.SelectedCharacterId <= 0)
            {
                Navigate(GameRoute.Roster);
                return;
            }

            StartCoroutine(RestoreSelectedCharacterExpedition());
        }

        public bool RetryStartupRestore()
        {
            // Refuses while a transition or a startup restore is running. StartupError is cleared
            // only when a retry actually starts.
            if (!IsSceneArchitectureEnabled || transitionInProgress || startupRestoreInProgress)
            {
                return false;
            }

            StartupError = null;
            startupRestoreInProgress = true;
            StartCoroutine(RunStartupRestore());
            return true;
        }

        public bool OpenLogin()
        {
            // An update-required error stays on StartupError so the Login screen keeps showing it.
            if (!api.IsUpdateRequired)
            {
                StartupError = null;
            }

            return Navigate(GameRoute.Login);
        }

        public bool OpenOptions()
        {
            // Logged-out players always return to Login. Signed-in players return to the route
            // that was open when Options was requested.
            optionsReturnRoute = session.IsAuthenticated ? currentRoute : GameRoute.Login;
            return Navigate(GameRoute.Options);
        }

        public bool ReturnFromOptions()
        {
            return Navigate(session.IsAuthenticated ? optionsReturnRoute : GameRoute.Login);
        }

        private IEnumerator BootstrapRoutine()
        {
            // When the app starts outside the Bootstrap scene, the Bootstrap scene is loaded
            // first.
            if (SceneManager.GetActiveScene().name != GameRouteCatalog.SceneName(GameRoute.Bootstrap))
            {
                yield return TransitionTo(GameRoute.Bootstrap);
            }

            if (api.IsConfigured)
            {
                ApiResult<ServiceVersionResponse> version = null;
                yield return api.Get<ServiceVersionResponse>("/version", BeginRequestScope(), delegate(ApiResult<ServiceVersionResponse> result) { version = result; });
                // The update-required flag is checked before the version result itself. When it is
                // set, this routine stops without navigating anywhere.
                if (api.IsUpdateRequired)
                {
                    yield break;
                }

                if (version == null || !version.Succeeded)
                {
                    // Uses the server's failure message when there is one, otherwise a generic
                    // text, then opens Login with that error shown.
                    StartupError = version?.Failure?.Message ?? UiText.Get("core.version.failed", "The current service version could not be checked. Please try again.");
                    yield return TransitionTo(GameRoute.Login);
                    yield break;
                }
            }

            if (session.IsAuthenticated)
            {
                // The flag is set here just as RetryStartupRestore sets it, and
                // RunStartupRestore's finally block clears it.
                startupRestoreInProgress = true;
                yield return RunStartupRestore();
            }
            else
            {
                yield return TransitionTo(GameRoute.MainMenu);
            }
        }

        private IEnumerator RunStartupRestore()
        {
            try
            {
                // The finally block runs however the restore ends, so the in-progress flag and the
                // finished event always follow.
                yield return RestoreSessionAndRoute();
            }
            finally
            {
                startupRestoreInProgress = false;
                if (StartupRestoreFinished != null)
                {
                    StartupRestoreFinished();
                }
            }
        }

        private IEnumerator RestoreSessionAndRoute()
        {
            if (!session.IsAuthenticated)
            {
                Navigate(GameRoute.Login);
                yield break;
            }

            SceneRequestScope scope = BeginRequestScope();
            ApiResult<MeResponse> meResult = null;
            yield return api.Get<MeResponse>("/auth/me", scope, delegate(ApiResult<MeResponse> result) { meResult = result; });
            // If another scope began, a page activated or the identity changed while /auth/me was
            // in flight, the result is dropped without navigating or setting an error.
            if (!scope.IsCurrent)
            {
                yield break;
            }

            if (meResult == null || !meResult.Succeeded)
            {
                HandleStartupFailure(meResult != null ? meResult.Failure : null);
                yield break;
            }

            // The account is restored first, and the roster fetch follows under a fresh scope.
            session.RestoreAuthenticatedAccount(meResult.Value.account);
            yield return RestoreRosterAndRoute();
        }

        private IEnumerator RestoreRosterAndRoute()
        {
            SceneRequestScope scope = BeginRequestScope();
            ApiResult<CharactersResponse> rosterResult = null;
            yield return api.Get<CharactersResponse>("/characters", scope, delegate(ApiResult<CharactersResponse> result) { rosterResult = result; });
            if (!scope.IsCurrent)
            {
                yield break;
            }

            if (rosterResult == null || !rosterResult.Succeeded)
            {
                HandleStartupFailure(rosterResult != null ? rosterResult.Failure : null);
                yield break;
            }

            // A successful startup always lands on the Roster with no character selected, even if
            // one was selected before.
            session.ClearSelectedCharacter();
            Navigate(GameRoute.Roster);
        }

        private IEnumerator RestoreSelectedCharacterExpedition()
        {
            // A second restore request while one is running does nothing. The finally block clears
            // the flag so later requests can run.
            if (activityRestoreInProgress)
            {
                yield break;
            }

            activityRestoreInProgress = true;
            try
            {
                // An unconfirmed shop command takes priority: both restore flags are cleared and
                // the shop opens, where TryResolveRoute keeps the player until the command is
                // resolved.
                if (session.PendingShopCommand != null)
                {
                    session.SetExpeditionRestorePending(false);
                    session.SetDungeonRestorePending(false);
                    Navigate(GameRoute.Shop);
                    yield break;
                }

                if (session.PendingSoloCommand != null)
                {
                    yield return RestoreSoloCommand();
                    yield break;
                }

                yield return RestoreSelectedActivity();
            }
            finally
            {
                activityRestoreInProgress = false;
            }
        }

        private IEnumerator RestoreSoloCommand()
        {
            // A pending command that belongs to a different character is left in place, and the
            // routine ends without navigating.
            SoloCommandData command = session.PendingSoloCommand;
            if (command == null || command.character_id != session.SelectedCharacterId)
            {
                yield break;
            }

            // While the command is resent, only the expedition is marked as pending restore; the
            // dungeon is not.
            session.SetDungeonRestorePending(false);
            session.SetExpeditionRestorePending(true);
            SceneRequestScope scope = BeginRequestScope();
            ApiResult<ExpeditionResponse> result = null;
            string path = "/characters/" + command.character_id.ToString();
            // The stored command is resent with its original request_id. A boss_start kind posts
            // to daily-boss, and every other kind is sent as a combat action.
            if (command.kind == "boss_start")
            {
                yield return api.Post<ExpeditionResponse>(path + "/daily-boss", new DailyBossStartRequest { tier = command.tier, request_id = command.request_id }, scope, delegate(ApiResult<ExpeditionResponse> value) { result = value; });
            }
            else
            {
                yield return api.Post<ExpeditionResponse>(path + "/expedition/actions", new CombatActionRequest { action_id = command.action_id, revision = command.revision, run_id = command.run_id, request_id = command.request_id }, scope, delegate(ApiResult<ExpeditionResponse> value) { result = value; });
            }

            if (!scope.IsCurrent)
            {
                yield break;
            }

            // Success counts only when command.Matches accepts the returned expedition. The
            // pending command is then dropped, and the snapshot routes to Results or Combat.
            if (result != null && result.Succeeded && command.Matches(result.Value == null ? null : result.Value.expedition))
            {
                session.SetPendingSoloCommand(null);
                StartupError = null;
                ApplyExpeditionSnapshot(result.Value.expedition);
                yield break;
            }

            ApiFailure failure = result == null ? null : result.Failure;
            // A 4xx status means the server rejected the command, so it is dropped and the normal
            // activity restore decides the route. For example, 409 takes this path, while 500 or
            // no response does not.
            if (failure != null && failure.StatusCode >= 400L && failure.StatusCode < 500L)
            {
                session.SetPendingSoloCommand(null);
                yield return RestoreSelectedActivity();
                yield break;
            }

            // Every other outcome keeps the command pending and requests Combat with an error, so
            // the player can use Retry. This includes a 5xx, no response, or a success whose
            // snapshot does not match.
            StartupError = (failure == null ? null : failure.Message) ?? UiText.Get("core.combat.unconfirmed", "The combat outcome is not confirmed. Use Retry to check your last action.");
            Navigate(GameRoute.Combat);
        }

        private IEnumerator RestoreSelectedActivity()
        {
            int characterId = session.SelectedCharacterId;
            if (characterId <= 0)
            {
                Navigate(GameRoute.Roster);
                yield break;
            }

            // Both flags are set again here because this method is also reached from
            // RestoreSoloCommand after a rejected command.
            session.SetExpeditionRestorePending(true);
            session.SetDungeonRestorePending(true);
            SceneRequestScope scope = BeginRequestScope();
            ApiResult<DungeonResponse> dungeonResult = null;
            yield return api.Get<DungeonResponse>("/characters/" + characterId.ToString() + "/dungeon", scope, delegate(ApiResult<DungeonResponse> result) { dungeonResult = result; });
            if (!scope.IsCurrent)
            {
                yield break;
            }

            if (dungeonResult == null || !dungeonResult.Succeeded)
            {
                // If the dungeon fetch fails, Dungeons opens with the error. The expedition flag
                // is cleared, but the dungeon flag stays set.
                StartupError = dungeonResult != null && dungeonResult.Failure != null ? dungeonResult.Failure.Message : UiText.Get("core.foray.restore_failed", "Could not restore your dungeon party.");
                session.SetExpeditionRestorePending(false);
                Navigate(GameRoute.Dungeons);
                yield break;
            }

            session.ApplyDungeonSnapshot(dungeonResult.Value.dungeon);
            // An active dungeon takes precedence, and the expedition is never fetched.
            if (session.ActiveDungeon != null)
            {
                session.SetExpeditionRestorePending(false);
                StartupError = null;
                Navigate(GameRoute.Dungeons);
                yield break;
            }

            ApiResult<ExpeditionResponse> expeditionResult = null;
            // Reuses the same scope, so a page change or a new scope between the two requests
            // discards the second result.
            yield return api.Get<ExpeditionResponse>("/characters/" + characterId.ToString() + "/expedition", scope, delegate(ApiResult<ExpeditionResponse> result) { expeditionResult = result; });
            if (!scope.IsCurrent)
            {
                yield break;
            }

            if (expeditionResult != null && expeditionResult.Succeeded)
            {
                session.ApplyExpeditionSnapshot(expeditionResult.Value.expedition);
                // Routing order: an unacknowledged completed expedition opens Results, a running
                // one opens Combat, and otherwise Town opens.
                Navigate(session.LastCompletedExpedition != null ? GameRoute.Results : session.HasActiveExpedition ? GameRoute.Combat : GameRoute.Town);
                yield break;
            }

            ApiFailure failure = expeditionResult != null ? expeditionResult.Failure : null;
            // A NO_ACTIVE_EXPEDITION code, compared case-insensitively, is not an error. The
            // expedition state is cleared with a null snapshot and Town opens.
            if (failure != null && string.Equals(failure.Code, "NO_ACTIVE_EXPEDITION", StringComparison.OrdinalIgnoreCase))
            {
                session.ApplyExpeditionSnapshot(null);
                Navigate(GameRoute.Town);
                yield break;
            }

            // Any other failure keeps the expedition marked as pending restore and requests Combat
            // with the error message.
            StartupError = failure != null ? failure.Message : UiText.Get("core.adventure.restore_failed", "Could not restore the active adventure.");
            session.SetExpeditionRestorePending(true);
            Navigate(GameRoute.Combat);
        }

        private void HandleStartupFailure(ApiFailure failure)
        {
            // AUTH_REQUIRED produces neither an error nor navigation from here.
            if (failure != null && string.Equals(failure.Code, "AUTH_REQUIRED", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            StartupError = failure != null ? failure.Message : UiText.Get("core.session.restore_failed", "Could not restore the tavern session.");
            Navigate(GameRoute.Login);
        }

        private bool CanLeavePage()
        {
            // The invocation list is walked by hand because invoking a multicast Func directly
            // returns only the last subscriber's value, which would hide earlier vetoes.
            Delegate[] guards = NavigationGuard == null ? Array.Empty<Delegate>() : NavigationGuard.GetInvocationList();
            for (int index = 0; index < guards.Length; index++)
            {
                Func<string> guard = (Func<string>)guards[index];
                string rejection = guard();
                if (!string.IsNullOrEmpty(rejection))
                {
                    Reject(rejection);
                    return false;
                }
            }

            return true;
        }

        private bool TryResolveRoute(GameRoute requestedRoute, out GameRoute resolvedRoute, out string rejection)
        {
            // Inventory and Equipment are aliases for the Character route and are resolved before
            // every other rule.
            if (requestedRoute == GameRoute.Inventory || requestedRoute == GameRoute.Equipment)
            {
                requestedRoute = GameRoute.Character;
            }

            resolvedRoute = requestedRoute;
            rejection = null;
            if (!session.IsAuthenticated)
            {
                // While logged out, only front-end routes pass. Any other route becomes Login but
                // still counts as resolved rather than rejected.
                if (!GameRouteCatalog.IsFrontEnd(requestedRoute))
                {
                    resolvedRoute = GameRoute.Login;
                }
                return true;
            }

            // The locks are checked in order: shop, then combat, then dungeon. Options is exempt
            // from all three, and the first lock that applies wins.
            if (session.PendingShopCommand != null && requestedRoute != GameRoute.Shop && requestedRoute != GameRoute.Options)
            {
                resolvedRoute = GameRoute.Shop;
                rejection = UiText.Get("core.route.shop_pending", "Confirm your last shop action with Retry before leaving.");
                return false;
            }

            if (session.IsCombatLocked && requestedRoute != GameRoute.Combat && requestedRoute != GameRoute.Options)
            {
                resolvedRoute = GameRoute.Combat;
                rejection = UiText.Get("core.route.leave_combat", "Finish the current adventure before leaving combat.");
                return false;
            }

            if (session.IsDungeonLocked && requestedRoute != GameRoute.Dungeons && requestedRoute != GameRoute.Options)
            {
                resolvedRoute = GameRoute.Dungeons;
                rejection = UiText.Get("core.route.leave_foray", "Leave your dungeon party or return from its results before choosing another destination.");
                return false;
            }

            // On the Results screen only Results and Town are allowed. A refusal here leaves
            // resolvedRoute as the requested route.
            if (currentRoute == GameRoute.Results && requestedRoute != GameRoute.Results && requestedRoute != GameRoute.Town)
            {
                rejection = UiText.Get("core.route.return_town", "Return to town before choosing another destination.");
                return false;
            }

            if (requestedRoute == GameRoute.MainMenu)
            {
                // For example, with a character selected MainMenu resolves to Town; without one it
                // resolves to Roster.
                resolvedRoute = session.SelectedCharacterId > 0 ? GameRoute.Town : GameRoute.Roster;
                return true;
            }

            // Routes that need a character send players without one to the Roster instead of
            // refusing.
            if (GameRouteCatalog.RequiresCharacter(requestedRoute) && session.SelectedCharacterId <= 0)
            {
                resolvedRoute = GameRoute.Roster;
                return true;
            }

            if (requestedRoute == GameRoute.Results && session.LastCompletedExpedition == null)
            {
                resolvedRoute = GameRoute.Town;
                return true;
            }

            // Combat without a combat lock opens Adventure instead.
            if (requestedRoute == GameRoute.Combat && !session.IsCombatLocked)
            {
                resolvedRoute = GameRoute.Adventure;
                return true;
            }

            return true;
        }

        public bool CancelPageDownload()
        {
            // Cancelling is possible only during a transition and before the scene starts opening.
            if (!transitionInProgress || !canCancelPageDownload)
            {
                return false;
            }
            cancelPageDownload = true;
            if (loadingPage != null)
            {
                // Page preparation stops at once. The flag also reaches warmup callbacks and any
                // page acquired later in this load.
                loadingPage.Cancel();
            }
            return true;
        }

        private IEnumerator LoadPage(GameRoute targetRoute)
        {
            string sceneName = GameRouteCatalog.SceneName(targetRoute);
            // The identity is captured once. Any later change in session.IdentityRevision cancels
            // or aborts this load.
            int identity = session.IdentityRevision;
            GameRoute previousRoute = currentRoute;
            pages.DiscardStale(identity);
            // Registers the active scene with the cache, passing no content or unload action, and
            // keeps the returned page as previous so it can be suspended and hidden.
            PageSceneCache.Page previous = pages.Remember(SceneManager.GetActiveScene(), identity, null, null);
            PageSceneCache.Page cached;
            // On a cache hit, the revisions are bumped so old scopes drop out, the previous page
            // is hidden and the cached scene becomes active without any overlay or loading.
            if (pages.TryGet(sceneName, identity, out cached))
            {
                routeRevision++;
                requestRevision++;
                previous.Suspend();
                previous.Show(false);
                currentRoute = targetRoute;
                SceneManager.SetActiveScene(cached.Scene);
                cached.Content?.Commit();
                cached.Show(true);
                NotifyPageReady(previousRoute);
                yield break;
            }

            // The load is initial only when leaving Bootstrap. Only that first load covers the
            // screen and may run content preloading and the entry warmup; later loads just show a
            // preparing state.
            bool initial = currentRoute == GameRoute.Bootstrap;
            float preparingSince = Time.realtimeSinceStartup;
            if (overlay != null && initial)
            {
                yield return overlay.Cover(UiText.Get("shared.loading", "Loading..."), FadeOutSeconds);
            }
            else
            {
                overlay?.BeginPreparing();
            }
            yield return null;
            if (initial && ClientContent.PreloadsInstalledContent)
            {
                // The progress callback offers a cancel action. The second delegate stops
                // preloading on a cancel request or an identity change.
                yield return ClientContent.PrepareInstalledContent(
                    delegate(float progress) { overlay?.SetLoading(progress, ReturnFromContentDownload); },
                    delegate() { return cancelPageDownload || identity != session.IdentityRevision; });
            }
            bool succeeded = false;
            bool abort = false;
            // Each pass acquires fresh page content. The loop ends when the scene opens or the
            // load aborts, and a retry choice starts another pass.
            while (!succeeded && !abort)
            {
                loadingPage = ClientContent.AcquirePage(targetRoute);
                // A cancel that arrived before the page was acquired is applied to it at once.
                if (cancelPageDownload)
                {
                    loadingPage.Cancel();
                }

                IEnumerator preparation = loadingPage.Prepare(targetRoute, false);
                while (preparation.MoveNext())
                {
                    if (identity != session.IdentityRevision)
                    {
                        loadingPage.Cancel();
                    }
                    // Progress appears only when content is not preloaded, and for later loads
                    // only after 0.35 seconds. On the initial load the page fills the first
                    // quarter of the bar, so progress 0.8 shows as 0.2.
                    if (!ClientContent.PreloadsInstalledContent && (initial || Time.realtimeSinceStartup - preparingSince > 0.35f))
                    {
                        overlay?.SetLoading(initial ? loadingPage.Progress * 0.25f : loadingPage.Progress, ReturnFromContentDownload);
                    }
                    yield return preparation.Current;
                }

                string failure = loadingPage.Error;
                // The entry warmup runs only on the initial load of a real page, without
                // preloading, without a startup error, and until it has succeeded once.
                if (failure == null && !loadingPage.Cancelled && initial && !entryContentPrepared &&
                    !ClientContent.PreloadsInstalledContent && targetRoute != GameRoute.Bootstrap && string.IsNullOrEmpty(StartupError))
                {
                    overlay?.SetInitialArtwork(targetRoute);
                    IEnumerator entry = contentWarmup.PrepareEntry(targetRoute, delegate() { return cancelPageDownload || identity != session.IdentityRevision; });
                    while (entry.MoveNext())
                    {
                        // The warmup fills the remaining three quarters of the bar: EntryProgress
                        // 0.5 shows as 0.25 + 0.375 = 0.625.
                        overlay?.SetLoading(0.25f + 0.75f * contentWarmup.EntryProgress, ReturnFromContentDownload);
                        yield return entry.Current;
                    }
                    // A cancel during the warmup cancels the page. Otherwise the warmup is marked
                    // done and never runs again.
                    if (cancelPageDownload)
                    {
                        loadingPage.Cancel();
                    }
                    else
                    {
                        entryContentPrepared = true;
                    }
                }

                if (identity != session.IdentityRevision)
                {
                    loadingPage.Cancel();
                }
                // A cancelled page ends the load without showing the retry prompt.
                if (loadingPage.Cancelled)
                {
                    abort = true;
                    break;
                }
                if (failure == null)
                {
                    // The revisions are bumped before opening so scopes from the old page go
                    // stale. Cancelling is switched off from here on.
                    routeRevision++;
                    requestRevision++;
                    canCancelPageDownload = false;
                    if (initial || !ClientContent.PreloadsInstalledContent)
                    {
                        overlay?.SetOpening();
                    }
                    // OpenPreparedScene reports through the callback, where null means the scene
                    // opened and was cached.
                    yield return OpenPreparedScene(targetRoute, previous, identity, delegate(string result) { failure = result; });
                    succeeded = failure == null;
                    // A failure caused by an identity change aborts without the retry prompt.
                    if (!succeeded && identity != session.IdentityRevision)
                    {
                        abort = true;
                        break;
                    }
                }

                if (succeeded)
                {
                    break;
                }

                // The failed content is disposed, cancelling is re-enabled for the prompt, and
                // listeners are told about the failure.
                loadingPage.Dispose();
                canCancelPageDownload = true;
                NavigationFailed?.Invoke(failure);
                int choice = 0;
                if (overlay == null)
                {
                    abort = true;
                    break;
                }
                // The first action retries. The second sets choice 2 unless the current route is
                // Bootstrap and LeaveBrowserPlayer returns true; in that case choice stays 0 and
                // the wait continues.
                overlay.ShowDownloadFailure(
                    failure,
                    delegate() { choice = 1; },
                    delegate()
                    {
                        if (currentRoute != GameRoute.Bootstrap || !WebsiteSessionBridge.LeaveBrowserPlayer())
                        {
                            choice = 2;
                        }
                    });
                // The wait ends on a choice, a queued route or an identity change. Anything other
                // than a retry aborts the load.
                while (choice == 0 && !queuedRoute.HasValue && identity == session.IdentityRevision)
                {
                    yield return null;
                }
                abort = choice != 1;
            }

            // On failure or abort the route stays as it was, leftover content is disposed and the
            // overlay is revealed.
            if (!succeeded)
            {
                if (loadingPage != null)
                {
                    loadingPage.Dispose();
                    loadingPage = null;
                }
                if (overlay != null)
                {
                    yield return overlay.Reveal(FadeInSeconds);
                }
                yield break;
            }

            // The content was handed to the cache in OpenPreparedScene. Clearing the field keeps
            // TransitionTo's finally block from disposing it.
            loadingPage.Commit();
            loadingPage = null;
            pages.DiscardStale(identity);
            NotifyPageReady(previousRoute);
            if (overlay != null)
            {
                // The fade is skipped with 0 seconds on later loads when installed content is
                // preloaded.
                yield return overlay.Reveal(initial || !ClientContent.PreloadsInstalledContent ? FadeInSeconds : 0f);
            }
        }

        private void NotifyPageReady(GameRoute previousRoute)
        {
            // Listeners hear of the new route first, then the performance hook runs, then the
            // warmup receives both the new and previous routes.
            if (RouteChanged != null)
            {
                RouteChanged(currentRoute);
            }
            WebPlayerPerformance.PageReady(currentRoute);
            contentWarmup.PageReady(currentRoute, previousRoute);
        }

        private void ReturnFromContentDownload()
        {
            // On Bootstrap, cancel first tries LeaveBrowserPlayer and cancels only if that returns
            // false. Anywhere else it always cancels.
            if (currentRoute != GameRoute.Bootstrap || !WebsiteSessionBridge.LeaveBrowserPlayer())
            {
                CancelPageDownload();
            }
        }

        private IEnumerator OpenPreparedScene(GameRoute targetRoute, PageSceneCache.Page previous, int identity, Action<string> result)
        {
            string sceneName = GameRouteCatalog.SceneName(targetRoute);
            Scene opened = default(Scene);
            AsyncOperationHandle<SceneInstance> addressable = default(AsyncOperationHandle<SceneInstance>);
            string failure = null;
            // The previous page is suspended now, but hidden now only if it belongs to an older
            // identity. Otherwise it stays visible until the new scene arrives.
            previous.Suspend();
            if (previous.IdentityRevision != identity)
            {
                previous.Show(false);
            }

            UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded = delegate(Scene scene, LoadSceneMode mode)
            {
                // Reacts only to the additive load of the target scene. If the identity changed
                // meanwhile, the new scene's roots are deactivated and the route is left alone.
                if (mode != LoadSceneMode.Additive || scene.name != sceneName)
                {
                    return;
                }
                opened = scene;
                if (identity != session.IdentityRevision)
                {
                    foreach (GameObject root in scene.GetRootGameObjects())
                    {
                        root.SetActive(false);
                    }
                    return;
                }
                // The swap happens inside the load callback: the previous page is hidden, the
                // route is set and the new scene becomes active together.
                previous.Show(false);
                currentRoute = targetRoute;
                SceneManager.SetActiveScene(scene);
            };
            SceneManager.sceneLoaded += sceneLoaded;
            try
            {
                if (ClientContent.UsesAddressables)
                {
                    try
                    {
                        // Loads additively, activates on load with priority 100, and releases the
                        // scene when it unloads. A thrown exception becomes the failure text.
                        addressable = Addressables.LoadSceneAsync(ClientContent.SceneAddress(targetRoute), LoadSceneMode.Additive, true, 100, SceneReleaseMode.ReleaseSceneWhenSceneUnloaded);
                    }
                    catch (Exception exception)
                    {
                        failure = exception.Message;
                    }
                    // A default handle is invalid, so after an exception the wait loop is skipped.
                    while (addressable.IsValid() && !addressable.IsDone)
                    {
                        yield return null;
                    }
                    // A failed handle is released and reset, so the code below treats it as if no
                    // addressable scene was loaded.
                    if (addressable.IsValid() && addressable.Status != AsyncOperationStatus.Succeeded)
                    {
                        Addressables.Release(addressable);
                        addressable = default(AsyncOperationHandle<SceneInstance>);
                    }
                }
                else
                {
                    AsyncOperation operation = null;
                    try
                    {
                        operation = ClientContent.LoadEditorSceneAsync(sceneName, LoadSceneMode.Additive);
                    }
                    catch (Exception exception)
                    {
                        failure = exception.Message;
                    }
                    if (operation != null)
                    {
                        while (!operation.isDone)
                        {
                            yield return null;
                        }
                    }
                }
            }
            finally
            {
                // The handler is removed even when the load throws, so later unrelated loads never
                // trigger it.
                SceneManager.sceneLoaded -= sceneLoaded;
            }

            // Success needs a scene reported by sceneLoaded and an unchanged identity. The page is
            // cached with its content and, for addressables, an unload action.
            if (opened.IsValid() && identity == session.IdentityRevision)
            {
                pages.Remember(opened, identity, loadingPage, addressable.IsValid() ? delegate() { Addressables.UnloadSceneAsync(addressable, true); } : default(Action));
                result(null);
                yield break;
            }

            // Otherwise, whatever did load is unloaded through the same system that loaded it.
            if (addressable.IsValid())
            {
                Addressables.UnloadSceneAsync(addressable, true);
            }
            else if (opened.IsValid() && opened.isLoaded)
            {
                SceneManager.UnloadSceneAsync(opened);
            }
            // The previous page is shown again only if it belongs to the current identity. It is
            // hidden first and then shown.
            if (previous.IdentityRevision == session.IdentityRevision)
            {
                previous.Show(false);
                previous.Show(true);
            }
            // With no exception text, a generic message naming the scene is reported.
            result(failure ?? UiText.Get("core.scene.load_failed", "The {0} screen could not open. Please try again.", sceneName));
        }

        private IEnumerator TransitionTo(GameRoute targetRoute)
        {
            transitionInProgress = true;
            ClientContent.BeginNavigation();
            if (contentWarmup != null)
            {
                contentWarmup.NavigationStarted();
            }
            canCancelPageDownload = true;
            // Cancel state is reset for each transition, so a cancel from an earlier load cannot
            // affect this one.
            cancelPageDownload = false;
            try
            {
                yield return LoadPage(targetRoute);
            }
            finally
            {
                // Runs however LoadPage ends. Any page content that was not committed is disposed
                // here.
                if (loadingPage != null)
                {
                    loadingPage.Dispose();
                    loadingPage = null;
                }
                transitionInProgress = false;
                canCancelPageDownload = false;
                ClientContent.EndNavigation();
                if (overlay != null)
                {
                    overlay.Dismiss();
                }

                // A queued route runs next through Navigate, so guards and resolution apply to it
                // again. Without one, a route still left on Bootstrap after loading another page
                // moves on to MainMenu.
                if (queuedRoute.HasValue)
                {
                    GameRoute pending = queuedRoute.Value;
                    queuedRoute = null;
                    Navigate(pending);
                }
                else if (currentRoute == GameRoute.Bootstrap && targetRoute != GameRoute.Bootstrap)
                {
                    Navigate(GameRoute.MainMenu);
                }
            }
        }

        private void HandleCompatibilityRejected(ApiFailure failure)
        {
            // A compatibility rejection always signs out and shows the api client's compatibility
            // message on Login.
            session.ClearAuthentication();
            StartupError = api.CompatibilityMessage;
            Navigate(GameRoute.Login);
        }

        private void HandleAuthenticationExpired(ApiFailure failure)
        {
            // The handler is ignored when already signed out, so repeated expiry events navigate
            // only once.
            if (!session.IsAuthenticated)
            {
                return;
            }

            session.ClearAuthentication();
            // SESSION_REPLACED, compared case-insensitively, gets its own message. Other failures
            // show their own message, and a null failure shows a generic expiry text.
            StartupError = failure != null && string.Equals(failure.Code, "SESSION_REPLACED", StringComparison.OrdinalIgnoreCase)
                ? UiText.Get("core.session.replaced", "This account was logged in from another device. Please log in again.")
                : failure != null ? failure.Message : UiText.Get("core.session.expired", "Your session has expired.");
            Navigate(GameRoute.Login);
        }

        private void Reject(string message)
        {
            if (!string.IsNullOrEmpty(message) && RouteRejected != null)
            {
                RouteRejected(message);
            }
        }
    }
}
