/*
 * Drives the main game frame for one route. Entering the page wires the navigation buttons to
 * scene-flow calls and listens for rejected routes, failed navigation and session state changes;
 * leaving the page removes those same handlers. Each state change runs Refresh, which sets the
 * hero's health, an adventure status line, navigation and combat mode, input blocking and the
 * background art from the session and the route. Refresh then sets the location title and
 * subtitle. All text comes from UiText with English fallbacks.
 */
using Expedition.Client.Core;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class GameShellPresenter : ReusablePagePresenter
    {
        /// <summary>
        /// Route this frame is shown for; it selects the location title, the background, and which
        /// status and navigation rules apply.
        /// </summary>
        [SerializeField] private GameRoute route = GameRoute.Character;
        [SerializeField] private GameShellView shell;

        private SceneFlowController flow;
        private GameSession session;

        protected override void EnterPage()
        {
            // Without a view nothing is wired and flow stays unset, which LeavePage tolerates.
            if (shell == null) { Debug.LogError("The uGUI route is missing its serialized GameShellView."); return; }
            // The instances are cached so LeavePage unsubscribes from the same objects it
            // subscribed to.
            flow = SceneFlowController.Instance; session = GameSession.Instance;
            Listen(shell.TownButton, OpenTown, true); Listen(shell.CharacterButton, OpenCharacter, true);
            Listen(shell.LeaderboardButton, OpenLeaderboard, true); Listen(shell.AbilityBookButton, OpenAbilityBook, true); Listen(shell.TalentsButton, OpenTalents, true);
            Listen(shell.ForgeButton, OpenForge, true); Listen(shell.ShopButton, OpenShop, true); Listen(shell.LogoutButton, Logout, true);
            Listen(shell.OptionsButton, OpenOptions, true); Listen(shell.CharactersButton, OpenCharacters, true);
            // Refresh runs once now so the frame is correct before the first state change arrives.
            flow.RouteRejected += ShowToast; flow.NavigationFailed += ShowToast; session.StateChanged += Refresh; Refresh();
        }

        protected override void LeavePage()
        {
            // Each removal passes the same method on this presenter, which matches the listener
            // added on entry.
            if (shell != null)
            {
                Listen(shell.TownButton, OpenTown, false); Listen(shell.CharacterButton, OpenCharacter, false);
                Listen(shell.LeaderboardButton, OpenLeaderboard, false); Listen(shell.AbilityBookButton, OpenAbilityBook, false); Listen(shell.TalentsButton, OpenTalents, false);
                Listen(shell.ForgeButton, OpenForge, false); Listen(shell.ShopButton, OpenShop, false); Listen(shell.LogoutButton, Logout, false);
                Listen(shell.OptionsButton, OpenOptions, false); Listen(shell.CharactersButton, OpenCharacters, false);
            }
            if (flow != null) { flow.RouteRejected -= ShowToast; flow.NavigationFailed -= ShowToast; }
            if (session != null) session.StateChanged -= Refresh;
        }

        private void Refresh()
        {
            if (shell == null || session == null) return;
            var hero = session.SelectedCharacter;
            // Without a hero, health shows 0 of 1.
            var hp = hero != null ? hero.hp : 0;
            var maxHp = hero != null ? hero.max_hp : 1;
            // Health comes from the hero's entry in the active dungeon if there is one, otherwise
            // from the active expedition's player, otherwise from the hero record.
            var player = session.ActiveDungeon != null && hero != null ? session.ActiveDungeon.Player(hero.id) : null;
            if (player != null) { hp = player.hp; maxHp = player.max_hp; }
            else if (session.ActiveExpedition?.player != null) { hp = session.ActiveExpedition.player.hp; maxHp = session.ActiveExpedition.player.max_hp; }
            // Status priority: a pending dungeon restore; then the active dungeon's lobby,
            // completed or in-progress state; then a pending expedition restore; then an active
            // expedition; then a last completed expedition. Otherwise the status is empty.
            var adventureState = session.IsDungeonRestorePending ? UiText.Get("shared.restoring_dungeon", "Restoring dungeon...")
                                 : session.ActiveDungeon != null
                                     ? (session.ActiveDungeon.IsLobby ? UiText.Get("shared.gathering_party", "Gathering a party")
                                        : (session.ActiveDungeon.IsCompleted ? UiText.Get("shared.dungeon_complete", "Dungeon complete") : UiText.Get("shared.dungeon_in_progress", "Dungeon in progress")))
                                 : session.IsExpeditionRestorePending ? UiText.Get("shared.restoring_expedition", "Restoring expedition...")
                                 : session.HasActiveExpedition ? UiText.Get("shared.adventure_in_progress", "Adventure in progress")
                                 : session.LastCompletedExpedition != null ? UiText.Get("shared.adventure_complete", "Adventure Complete") : string.Empty;
            // Results owns its completion banner. Do not advertise a resolved encounter or
            // "return to town" as an active adventure in the character sidebar.
            if (route == GameRoute.Results || (route == GameRoute.Dungeons && session.ActiveDungeon?.IsCompleted == true)) adventureState = string.Empty;
            shell.SetHero(hero, hp, maxHp, adventureState);
            // Navigation is disabled on front-end routes, while an activity is locked,
            // after a completed expedition and on Results.
            shell.SetNavigation(session.IsAuthenticated && !GameRouteCatalog.IsFrontEnd(route) && !session.IsActivityLocked && session.LastCompletedExpedition == null &&
                                !(route == GameRoute.Results), route);
            // Combat mode is on for the combat route, and on the dungeon route only while the
            // dungeon phase is player_turn.
            shell.SetCombatMode(route == GameRoute.Combat || (route == GameRoute.Dungeons && session.ActiveDungeon?.phase == "player_turn"));
            // Input stays blocked while a shop command is pending.
            shell.SetInputBlocked(session.PendingShopCommand != null);
            // The art follows the active expedition, or the last completed one when none is
            // active.
            var currentBackdropExpedition = session.ActiveExpedition ?? session.LastCompletedExpedition;
            // A foray uses its own location art, chosen by dungeon key and zone key.
            var backdropZone = route == GameRoute.Dungeons ? session.ActiveDungeon?.zone_key : currentBackdropExpedition != null ? currentBackdropExpedition.zone_key : null;
            var bossBackground = currentBackdropExpedition != null ? currentBackdropExpedition.daily_boss?.assets?.background : null;
            // The dungeon route always uses foray art. Combat and results use the daily boss
            // background when one is named; every other case uses the route's background for the
            // zone.
            shell.SetBackdrop(route == GameRoute.Dungeons ? QuaveZoVisualCatalog.ForayBackground(session.ActiveDungeon?.dungeon_key, backdropZone)
                : (route == GameRoute.Combat || route == GameRoute.Results) && !string.IsNullOrWhiteSpace(bossBackground)
                    ? ClientContent.Load<Texture2D>(bossBackground)
                    : QuaveZoVisualCatalog.BackgroundFor(route, backdropZone));
            SetLocation();
        }

        /// <summary>
        /// Any route without its own case gets the default title and subtitle; Combat and Results
        /// share the Adventure title but have their own subtitles.
        /// </summary>
        private void SetLocation()
        {
            switch (route)
            {
                case GameRoute.Town: shell.SetLocation(UiText.Get("shared.route.town", "Town"), UiText.Get("shared.context.town", "The QuaveZo tavern")); break;
                case GameRoute.Character: shell.SetLocation(UiText.Get("shared.route.character", "Character"), UiText.Get("shared.context.character", "Your hero and worn gear")); break;
                case GameRoute.AbilityBook: shell.SetLocation(UiText.Get("shared.route.book", "Ability Book"), UiText.Get("shared.context.book", "Your abilities and equipment")); break;
                case GameRoute.Talents: shell.SetLocation(UiText.Get("shared.route.talents", "Talents"), UiText.Get("shared.context.talents", "Choose your specialization")); break;
                case GameRoute.Forge: shell.SetLocation(UiText.Get("shared.route.forge", "Forge"), UiText.Get("shared.context.forge", "The workshop")); break;
                case GameRoute.Shop: shell.SetLocation(UiText.Get("shared.route.shop", "Shop"), UiText.Get("shared.context.shop", "Equipment and saved rewards")); break;
                case GameRoute.Leaderboard: shell.SetLocation(UiText.Get("shared.route.leaderboard", "Leaderboard"), UiText.Get("shared.context.leaderboard", "The leading travellers")); break;
                case GameRoute.Adventure: shell.SetLocation(UiText.Get("shared.route.adventure", "Adventure"), UiText.Get("shared.context.adventure", "Choose a destination")); break;
                case GameRoute.Dungeons: shell.SetLocation(UiText.Get("shared.route.foray", "Foray"), UiText.Get("shared.context.foray", "Into the depths together")); break;
                case GameRoute.Combat: shell.SetLocation(UiText.Get("shared.route.adventure", "Adventure"), UiText.Get("shared.context.combat", "Battle in progress")); break;
                case GameRoute.Results: shell.SetLocation(UiText.Get("shared.route.adventure", "Adventure"), UiText.Get("shared.context.results", "Your expedition results")); break;
                case GameRoute.Roster: shell.SetLocation(UiText.Get("shared.route.roster", "Travellers"), UiText.Get("shared.context.roster", "Choose your hero")); break;
                case GameRoute.Recruit: shell.SetLocation(UiText.Get("shared.route.recruit", "Recruitment"), UiText.Get("shared.context.recruit", "A new story begins")); break;
                default: shell.SetLocation(UiText.Get("shared.route.default", "QuaveZo"), UiText.Get("shared.context.default", "A rather questionable tavern")); break;
            }
        }

        /// <summary>
        /// A missing button is skipped, so the view may leave any navigation button unassigned.
        /// </summary>
        private static void Listen(Button button, UnityAction action, bool add)
        {
            if (button == null) return;
            if (add) button.onClick.AddListener(action); else button.onClick.RemoveListener(action);
        }
        private void OpenTown() { flow.Navigate(GameRoute.Town); }
        private void OpenCharacter() { flow.Navigate(GameRoute.Character); }
        private void OpenLeaderboard() { flow.Navigate(GameRoute.Leaderboard); }
        private void OpenAbilityBook() { flow.Navigate(GameRoute.AbilityBook); }
        private void OpenTalents() { flow.Navigate(GameRoute.Talents); }
        private void OpenForge() { flow.Navigate(GameRoute.Forge); }
        private void OpenShop() { flow.Navigate(GameRoute.Shop); }
        // Options open as an overlay over the gameplay chrome; the full options route is
        // used when no overlay is available.
        private void OpenOptions() { if (!OptionsPagePresenter.OpenGameplayOverlay(shell)) flow.OpenOptions(); }
        private void OpenCharacters() { flow.ReturnToCharacterSelection(); }
        private void Logout() { flow.TryLogout(); }
        /// <summary>
        /// Relies on shell being set, which holds because EnterPage subscribes to the flow events
        /// only after checking the view.
        /// </summary>
        private void ShowToast(string message) { shell.ShowToast(message); }
    }
}
