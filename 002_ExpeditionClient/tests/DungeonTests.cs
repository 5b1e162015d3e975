/*
 * The Dungeons page as its scene builds it (the foray page alongside the game shell), reached
 * through the roster: browsing, creating and joining a lobby, readying and starting, acting until
 * the fight completes, leaving, and acknowledging back to Town; then the rules those rest on.
 * Other heroes act on the server directly, as other players would.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Expedition.Client.Core;
using Expedition.Client.UI;
using FenvoVio.GameServer.Endpoints;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Expedition.Client.Tests
{
    /// <summary>
    /// Each test starts its own ClientRun, registers only the scenes its path needs, sets up
    /// accounts, characters and lobbies on the server first, and then drives the page by clicks.
    /// Tests without a ClientRun check the snapshot and ability rules on hand-built data.
    /// </summary>
    public sealed class DungeonTests
    {
        // The scene's hand-made parts the views look up by component or name: layout on the shell's
        // header sections, formation zones holding a Heading and their content, the encounter row,
        // the results image, the ability row; without a world stage, the actor cards' rows.
        private static void BuildScene(ForayPagePresenter presenter, bool worldStage)
        {
            // The shell header comes first, since the page's own parts are then rearranged inside
            // the presenter's hierarchy.
            Pages.ShellHeader(presenter);
            var page = Pages.Get<ForayPageView>(presenter, "page");
            // The encounter row and the results panel only need the component their views look up,
            // so one is added to each and nothing is moved.
            Pages.Get<RectTransform>(page, "encounterProgress").gameObject.AddComponent<LayoutElement>();
            Pages.Get<GameObject>(page, "resultsPanel").AddComponent<Image>();
            // Both formation zones get the same shape: a vertical group, a Heading child, and the
            // side's content moved in under the heading, so party and enemy layouts can be driven
            // the same way.
            foreach (string side in new[] { "party", "enemies" })
            {
                var zone = Pages.Get<LayoutElement>(page, side + "Size");
                zone.gameObject.AddComponent<VerticalLayoutGroup>();
                new GameObject("Heading", typeof(RectTransform), typeof(LayoutElement)).transform.SetParent(zone.transform, false);
                var content = Pages.Get<RectTransform>(page, side + "Content");
                content.SetParent(zone.transform, false);
                content.gameObject.AddComponent<VerticalLayoutGroup>();
            }
            // The ability prefab is shaped whether or not a stage is used, because the ability row
            // shows in both modes; only the actor prefab depends on the stage.
            var ability = Pages.Get<ForayAbilityView>(page, "abilityPrefab");
            Row(ability, new[] { "icon" }, "Copy", "title", "description", "cooldown");
            if (worldStage) return;
            // The view's private worldStage field is read and then set to null by reflection,
            // after its object is deactivated. With the field null, page.WorldStage is null, so
            // Act clicks actor cards instead of stage targets, and the actor prefab below gets its
            // card rows.
            FieldInfo stage = typeof(ForayPageView).GetField("worldStage", BindingFlags.Instance | BindingFlags.NonPublic);
            ((Component)stage.GetValue(page)).gameObject.SetActive(false);
            stage.SetValue(page, null);
            var actor = Pages.Get<ForayActorView>(page, "actorPrefab");
            Row(actor, new[] { "portrait", "healthFill" }, null, "nameLabel", "levelLabel", "healthLabel");
        }

        // A row prefab: a horizontal group with an element, its slotted parts each in a holder with
        // an element, and its labels (in a vertical column when one is named).
        private static void Row(Component row, string[] slotted, string column, params string[] labels)
        {
            // The row's own group and element come first, so the holder and slots created below
            // sit inside a laid-out row.
            row.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.gameObject.AddComponent<LayoutElement>();
            Transform holder = row.transform;
            // With a column name, labels go into a new vertical child named after it; without one,
            // the holder stays the row itself and labels sit beside the slots.
            if (column != null) (holder = new GameObject(column, typeof(RectTransform), typeof(VerticalLayoutGroup)).transform).SetParent(row.transform, false);
            foreach (string name in slotted.Concat(labels))
            {
                // Every part starts with the label holder as its parent; only the slotted names
                // are switched to a fresh holder of their own, made just for that part.
                Transform part = Pages.Get<Component>(row, name).transform, parent = holder;
                // For the actor row, portrait and healthFill each get a portraitSlot or
                // healthFillSlot holder on the row, while the three labels go to the row directly,
                // because no column is named.
                if (slotted.Contains(name)) (parent = new GameObject(name + "Slot", typeof(RectTransform), typeof(LayoutElement)).transform).SetParent(row.transform, false);
                part.SetParent(parent, false);
                part.gameObject.AddComponent<LayoutElement>();
            }
        }

        // Boots on the stored session, selects the only character through the roster and opens
        // Dungeons (a character already in a dungeon is restored into it).
        private static ForayPageView Open(ClientRun run, string token, bool worldStage = true)
        {
            // Roster and Town get no builder because only their presenters are needed to pass
            // through to Dungeons; the third argument hangs the shell presenter next to the foray
            // page in that scene.
            Pages.Register<RosterPagePresenter>(GameRoute.Roster);
            Pages.Register<TownPagePresenter>(GameRoute.Town);
            Pages.Register<ForayPagePresenter>(GameRoute.Dungeons, presenter => BuildScene(presenter, worldStage), typeof(GameShellPresenter));
            run.Boot(token);
            run.SelectFirstCharacter();
            // Both landings are accepted. The explicit Navigate then makes Dungeons the route
            // either way, and the second wait holds until that page reports ready.
            run.Until(() => run.At(GameRoute.Town) || run.At(GameRoute.Dungeons));
            run.Flow.Navigate(GameRoute.Dungeons);
            run.Until(() => run.At(GameRoute.Dungeons));
            return Pages.Find<ForayPageView>();
        }

        // A dungeon command on the server (the first lobby is 1).
        private static JsonElement Command(string token, int character, string path, int revision = 0, bool ready = false, string action = null, string target = null) =>
            ClientRun.Call("POST", "/dungeon-lobbies" + path, new { character_id = character, revision, dungeon_key = "whispering_crypt", ready, action_id = action, target_id = target }, token);

        /// <summary>
        /// Every command reply carries the dungeon's revision, and each later command must send the
        /// latest one; the stale-command test shows an older value being refused.
        /// </summary>
        private static int Revision(JsonElement reply) => reply.GetProperty("dungeon").GetProperty("revision").GetInt32();

        // A fresh mage's solo win: the rat, the boss's shield, then the boss.
        private static readonly (string, string)[] Victory = { ("mage_ice_lance", "e1_1"), ("mage_firebolt", "boss_shield"), ("mage_ice_lance", "boss"), ("mage_firebolt", "boss") };

        private static int StartAlone(string token, int hero)
        {
            // An empty path posts to the lobby collection itself, which creates a lobby hosted by
            // this hero. Its revision then feeds the ready, and the ready's revision feeds the
            // start, so each step carries the value the one before it returned.
            int revision = Revision(Command(token, hero, ""));
            revision = Revision(Command(token, hero, "/1/ready", revision, true));
            return Revision(Command(token, hero, "/1/start", revision));
        }

        /// <summary>
        /// Cards are read from a named content transform of the page, such as catalogContent,
        /// partiesContent or lobbyMembers, so each list is checked apart from the others.
        /// </summary>
        private static ForayBoardCardView[] Cards(ForayPageView page, string content) =>
            Pages.Get<RectTransform>(page, content).GetComponentsInChildren<ForayBoardCardView>();

        /// <summary>
        /// First throws when the ability is not on the page, so a missing ability fails the test at
        /// the click rather than later.
        /// </summary>
        private static Button Ability(ForayPageView page, string id) => page.AbilityCards.First(card => card.AbilityId == id).Button;

        // Waits until no read of the page is under way and the stage has shown the last answer.
        private static void Settle(ClientRun run, ForayPageView page) =>
            run.Until(() => !Pages.Get<bool>(Pages.Find<ForayPagePresenter>(), "dungeonRequestInFlight") && page.WorldStage?.IsPresenting != true, 20);

        // Clicks the target (on the stage or an actor card) and the ability; waits out the answer.
        private static void Act(ClientRun run, ForayPageView page, string ability, string target)
        {
            // Settling first makes the clicks land on the page's latest state, not on a stage
            // still playing an earlier answer.
            Settle(run, page);
            // The revision is captured before the clicks, so the wait below ends only on a
            // snapshot newer than the one the action was chosen on.
            int revision = run.Session.ActiveDungeon.revision;
            // On the stage, an actor's own target button is tried first and an equipment part's
            // button second, which is how a part such as boss_shield is hit. Without a stage, the
            // actor card whose ActorId matches is clicked; the target is clicked before the
            // ability.
            Pages.Click(page.WorldStage != null ? page.WorldStage.TargetButton(target) ?? page.WorldStage.EquipmentTargetButton(target)
                : page.GetComponentsInChildren<ForayActorView>().First(card => card.ActorId == target).Button);
            Pages.Click(Ability(page, ability));
            run.Until(() => run.Session.ActiveDungeon?.revision > revision);
            Settle(run, page);
        }

        /// <summary>
        /// Another account's warrior opens a lobby first, so the browser has exactly one open party
        /// to list beside the destinations.
        /// </summary>
        [Fact]
        public void BrowsingListsTheDestinationsAndOpenLobbies()
        {
            using var run = new ClientRun();
            string otherToken = ClientRun.SignIn("other");
            Command(otherToken, ClientRun.CreateCharacter(otherToken, "Bram"), "");
            string token = ClientRun.SignIn("browser");
            ClientRun.CreateCharacter(token, "Aria", "mage");
            ForayPageView page = Open(run, token);
            // The wait on the catalog's length makes sure the page's read has finished before any
            // card is inspected.
            run.Until(() => page.Catalog?.Length == 2);
            var destinations = Cards(page, "catalogContent");
            Assert.Equal(new[] { "The Whispering Crypt", "The Drowned Hollow" }, destinations.Select(card => card.Title));
            // The second dungeon asks for level 5.
            Assert.Equal(new[] { true, false }, destinations.Select(card => card.ActionButton.interactable));
            // Assert.Single fails if the other account's lobby is missing or listed twice.
            var lobby = Assert.Single(Cards(page, "partiesContent"));
            Assert.Equal("The Whispering Crypt | Level 3", lobby.Title);
            Assert.True(lobby.ActionButton.interactable);
        }

        [Fact]
        public void CreatingALobbyMakesTheCharacterItsHost()
        {
            using var run = new ClientRun();
            string token = ClientRun.SignIn("creator");
            int hero = ClientRun.CreateCharacter(token, "Aria", "mage");
            ForayPageView page = Open(run, token);
            run.Until(() => page.Catalog?.Length == 2);
            // Clicking the first destination's action creates a lobby through the client rather
            // than on the server.
            Pages.Click(Cards(page, "catalogContent")[0].ActionButton);
            run.Until(() => page.Phase == "lobby");
            Assert.Equal("Aria | Host", Assert.Single(Cards(page, "lobbyMembers")).Title);
            Assert.True(Pages.Get<Button>(page, "startButton").gameObject.activeSelf);
            // The store lives in this process beside the server's request handling, so it is read
            // under its Sync lock to keep the check from overlapping a write.
            lock (run.Store.Sync) Assert.True(DungeonEndpoints.InDungeon(run.Store, hero));
        }

        [Fact]
        public void JoiningAnOpenLobbyAddsTheCharacter()
        {
            using var run = new ClientRun();
            string otherToken = ClientRun.SignIn("other");
            Command(otherToken, ClientRun.CreateCharacter(otherToken, "Bram"), "");
            string token = ClientRun.SignIn("joiner");
            ClientRun.CreateCharacter(token, "Aria", "mage");
            ForayPageView page = Open(run, token);
            // The wait checks both the browser phase and a single party card, so the join click
            // never lands on a list still loading.
            run.Until(() => page.Phase == "browser" && Cards(page, "partiesContent").Length == 1);
            Pages.Click(Cards(page, "partiesContent")[0].ActionButton);
            run.Until(() => page.Phase == "lobby");
            Assert.Equal(new[] { "Bram | Host", "Aria" }, Cards(page, "lobbyMembers").Select(card => card.Title));
            // Only the host starts the run.
            Assert.False(Pages.Get<Button>(page, "startButton").gameObject.activeSelf);
        }

        [Fact]
        public void ReadyingAndStartingOpensTheFight()
        {
            using var run = new ClientRun();
            string token = ClientRun.SignIn("starter");
            int hero = ClientRun.CreateCharacter(token, "Aria", "mage");
            // The lobby is created on the server before the boot, so the page opens straight into
            // the lobby phase without a browse.
            Command(token, hero, "");
            ForayPageView page = Open(run, token);
            run.Until(() => page.Phase == "lobby");
            Button start = Pages.Get<Button>(page, "startButton");
            // Start stays disabled until the host is ready; the ready click below is what enables
            // it.
            Assert.False(start.interactable);
            Pages.Click(Pages.Get<Button>(page, "readyButton"));
            run.Until(() => start.interactable);
            Pages.Click(start);
            run.Until(() => page.Phase == "combat");
            // The fresh mage's three abilities come first, in this order, and the dungeon's own
            // guard ability last.
            Assert.Equal(new[] { "mage_firebolt", "mage_ice_lance", "mage_frost_ward", "dungeon_guard" }, page.AbilityCards.Select(card => card.AbilityId));
            Assert.Equal(2, page.WorldStage.ActorCount);
            // Player actors are named "p" followed by the character id, so this checks that the
            // first turn is the hero's.
            Assert.Equal("p" + hero, run.Session.ActiveDungeon.turn_actor_id);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AnActionHitsTheTargetAndTheEnemiesAnswer(bool worldStage)
        {
            using var run = new ClientRun();
            string token = ClientRun.SignIn("actor");
            int hero = ClientRun.CreateCharacter(token, "Aria", "mage");
            // The fight is started entirely on the server, so the page is first seen already in
            // combat.
            StartAlone(token, hero);
            ForayPageView page = Open(run, token, worldStage);
            run.Until(() => page.Phase == "combat");
            // At a clock rate of 20 the player's clock runs twenty times faster, so the stage's
            // presentation and the enemies' turn pass within the waits.
            StandInPlayer.ClockRate = 20;
            Act(run, page, "mage_firebolt", "e1_1");
            DungeonSnapshot dungeon = run.Session.ActiveDungeon;
            // The rat drops to 4 health, and a label somewhere on the page, on the stage or on an
            // actor card, must start with that figure. The hero's lost health and round 2 show
            // that the enemies took their turn after the action.
            Assert.Equal(4, dungeon.Actor("e1_1").hp);
            Assert.Contains(page.GetComponentsInChildren<TextMeshProUGUI>(), label => label.text.StartsWith("4 / 20"));
            Assert.True(dungeon.Player(hero).hp < dungeon.Player(hero).max_hp);
            Assert.Equal(2, dungeon.round);
        }

        [Fact]
        public void TheFightCompletesWithItsRewards()
        {
            using var run = new ClientRun();
            string token = ClientRun.SignIn("victor");
            int hero = ClientRun.CreateCharacter(token, "Aria", "mage");
            StartAlone(token, hero);
            ForayPageView page = Open(run, token);
            run.Until(() => page.Phase == "combat");
            StandInPlayer.ClockRate = 20;
            // The four Victory actions are played through the page, each settled before the next,
            // so each click is made against the latest revision.
            foreach (var (action, target) in Victory) Act(run, page, action, target);
            run.Until(() => page.Phase == "results");
            Assert.Equal("Foray Complete", Pages.Get<TextMeshProUGUI>(page, "resultsTitle").text);
            // The rewardGold label must read +40 exactly, and the reward list must hold a single
            // card.
            Assert.Equal("+40", Pages.Get<TextMeshProUGUI>(page, "rewardGold").text);
            Assert.Single(page.RewardCards);
        }

        [Fact]
        public void AcknowledgingTheResultReturnsToTown()
        {
            using var run = new ClientRun();
            string token = ClientRun.SignIn("returner");
            int hero = ClientRun.CreateCharacter(token, "Aria", "mage");
            // The whole fight is played on the server, each action carrying the revision the
            // previous reply returned, so the page first sees the dungeon already completed.
            int revision = StartAlone(token, hero);
            foreach (var (action, target) in Victory)
                revision = Revision(Command(token, hero, "/1/actions", revision, action: action, target: target));
            ForayPageView page = Open(run, token);
            run.Until(() => page.Phase == "results");
            // Only returnButton is clicked; the route change to Town, the cleared dungeon and the
            // reread character follow from that one click.
            Pages.Click(Pages.Get<Button>(page, "returnButton"));
            run.Until(() => run.At(GameRoute.Town));
            Assert.Null(run.Session.ActiveDungeon);
            // The character is read again, with the run's experience.
            Assert.Equal(60, run.Session.SelectedCharacter.xp);
            lock (run.Store.Sync) Assert.False(DungeonEndpoints.InDungeon(run.Store, hero));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LeavingTheLobbyBrowsesAgainAndLeavingTheFightReturnsToTown(bool fighting)
        {
            using var run = new ClientRun();
            string token = ClientRun.SignIn("leaver");
            int hero = ClientRun.CreateCharacter(token, "Aria", "mage");
            // With fighting, the solo run is started; without it, only a lobby is created, so the
            // page opens in combat or in the lobby.
            if (fighting) StartAlone(token, hero); else Command(token, hero, "");
            ForayPageView page = Open(run, token);
            run.Until(() => page.Phase == (fighting ? "combat" : "lobby"));
            if (fighting)
            {
                // Leaving combat takes two clicks: the leave button, then the confirmation.
                Pages.Click(Pages.Get<Button>(page, "leaveCombatButton"));
                Pages.Click(Pages.Get<Button>(page, "confirmLeaveButton"));
                run.Until(() => run.At(GameRoute.Town));
            }
            else
            {
                Pages.Click(Pages.Get<Button>(page, "leaveLobbyButton"));
                // The catalog is checked too, since the browser phase can show before its read has
                // come back.
                run.Until(() => page.Phase == "browser" && page.Catalog != null);
            }
            // After either way out, the client no longer holds the dungeon and the server no
            // longer counts the hero as inside one.
            Assert.Null(run.Session.ActiveDungeon);
            lock (run.Store.Sync) Assert.False(DungeonEndpoints.InDungeon(run.Store, hero));
        }

        [Fact]
        public void NormalizeKeepsOnlyALiveSession()
        {
            // The rows say that a snapshot is kept only with a nonzero id and revision and a phase
            // of lobby, player_turn or completed. An enemy_turn phase or a null phase drops it.
            foreach (var (id, revision, phase, kept) in new[] { (1, 1, "lobby", true), (1, 1, "player_turn", true), (1, 1, "completed", true),
                (0, 1, "lobby", false), (1, 0, "player_turn", false), (1, 1, "enemy_turn", false), (1, 1, (string)null, false) })
            {
                var snapshot = new DungeonSnapshot { id = id, revision = revision, phase = phase };
                // Assert.Same demands the very instance passed in, not an equal copy.
                Assert.Same(kept ? snapshot : null, DungeonSnapshot.Normalize(snapshot));
            }
            Assert.Null(DungeonSnapshot.Normalize(null));
        }

        [Fact]
        public void AbilitiesAcceptOnlyTheTargetsTheirRulesAllow()
        {
            var dungeon = new DungeonSnapshot
            {
                actors = new[]
                {
                    new DungeonActor { id = "p1", team = "player", hp = 50 }, new DungeonActor { id = "p2", team = "player", hp = 50 },
                    new DungeonActor { id = "p3", team = "player", hp = 0 }, new DungeonActor { id = "p4", team = "player", hp = 50, departed = true },
                    new DungeonActor { id = "e1", team = "enemy", hp = 20, parts = new[] { new DungeonPart { id = "armor", hp = 5 } } },
                    new DungeonActor { id = "boss", team = "enemy", hp = 40, is_boss = true, parts = new[]
                    {
                        new DungeonPart { id = "shield", hp = 10 }, new DungeonPart { id = "crown", hp = 0 }, new DungeonPart { id = "helm", hp = 5, broken = true },
                    } },
                },
            };
            // The empty string and an unknown id are included so the test can show that no rule
            // accepts them.
            string[] ids = { "p1", "p2", "p3", "p4", "e1", "armor", "boss", "shield", "crown", "helm", "", "nobody" };
            DungeonActor caster = dungeon.Actor("p1");
            var strike = new DungeonAbility { target = "enemy" };
            var guard = new DungeonAbility { target = "self" };
            // Only a boss's intact parts are targets, and only for enemy abilities; the ally rule
            // wins over "self".
            foreach (var (ability, accepted) in new[]
            {
                (strike, "e1 boss shield"), (guard, "p1"),
                (new DungeonAbility { target = "ally", can_target_ally = true }, "p1 p2"),
                (new DungeonAbility { target = "self", can_target_ally = true }, "p1 p2"),
            })
                Assert.Equal(accepted, string.Join(" ", ids.Where(id => ability.AcceptsTargetId(dungeon, caster, id))));
            // A self ability asked to aim at an enemy is redirected to the caster, so e1 resolves
            // to p1.
            Assert.Equal("p1", guard.ResolveTargetId(dungeon, caster, "e1"));
            // An enemy ability aimed at a fallen player resolves to null rather than to some other
            // target.
            Assert.Null(strike.ResolveTargetId(dungeon, caster, "p3"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AnActionChosenOutOfTurnIsQueuedThenSentOnTheTurnOrDroppedWhenItsTargetFalls(bool targetFalls)
        {
            using var run = new ClientRun();
            string hostToken = ClientRun.SignIn("host");
            int host = ClientRun.CreateCharacter(hostToken, "Bram");
            string token = ClientRun.SignIn("guest");
            int guest = ClientRun.CreateCharacter(token, "Aria", "mage");
            // The warrior hosts; the mage joins; both ready; the host starts. Every call threads
            // the revision from the previous reply, and that revision stays current because the
            // client below only queues its choice locally.
            Command(hostToken, host, "");
            int revision = Revision(Command(token, guest, "/1/join"));
            revision = Revision(Command(token, guest, "/1/ready", revision, true));
            revision = Revision(Command(hostToken, host, "/1/ready", revision, true));
            revision = Revision(Command(hostToken, host, "/1/start", revision));
            ForayPageView page = Open(run, token);
            run.Until(() => page.Phase == "combat");
            Settle(run, page);
            // Bram acts first, so the choice is held for her turn; choosing it again cancels it.
            Pages.Click(Ability(page, "mage_firebolt"));
            Assert.Equal("QUEUED: Firebolt -> Crypt Rat", page.QueueText);
            Pages.Click(Ability(page, "mage_firebolt"));
            Assert.Equal("No ability queued", page.QueueText);
            Pages.Click(Ability(page, "mage_firebolt"));
            // A few frames pass so an action request sent by mistake would show up in the recorded
            // requests.
            run.Frames(3);
            Assert.DoesNotContain(run.Requests, request => request.EndsWith("/actions"));
            // After a slash the rat is Aria's; a shield slam fells it and the boss encounter opens on
            // Bram's turn, so the held choice has lost its target.
            StandInPlayer.ClockRate = 20;
            // The host acts with the revision kept from the start, which the client has not
            // changed.
            Command(hostToken, host, "/1/actions", revision, action: targetFalls ? "warrior_shield_slam" : "warrior_slash", target: "e1_1");
            // Both cases must reach the second encounter with an empty queue. With the slash, that
            // happens once the held choice is sent and resolved; with the slam, it happens once
            // the queue is dropped.
            run.Until(() => run.Session.ActiveDungeon.encounter_index == 2 && page.QueueText == "No ability queued", 20);
            run.Frames(3);
            // A slash leaves exactly one action request, the queued one sent on the mage's turn; a
            // slam leaves none.
            Assert.Equal(targetFalls ? 0 : 1, run.Requests.Count(request => request.EndsWith("/actions")));
            if (targetFalls)
                Assert.Equal("The queued ability is no longer valid. Choose a new action.", Pages.Get<TextMeshProUGUI>(Pages.Find<GameShellView>(), "toastMessage").text);
            else
                Assert.Contains(run.Session.ActiveDungeon.events, entry => entry.text == "Aria uses Firebolt on Crypt Rat.");
        }

        [Fact]
        public void AStaleCommandShowsTheErrorAndReloadsTheDungeon()
        {
            using var run = new ClientRun();
            string token = ClientRun.SignIn("stale");
            int hero = ClientRun.CreateCharacter(token, "Aria", "mage");
            string otherToken = ClientRun.SignIn("other");
            int other = ClientRun.CreateCharacter(otherToken, "Bram");
            Command(token, hero, "");
            ForayPageView page = Open(run, token);
            run.Until(() => page.Phase == "lobby");
            // Bram joins after the page last read the lobby, so its ready click carries an old revision.
            Command(otherToken, other, "/1/join");
            Pages.Click(Pages.Get<Button>(page, "readyButton"));
            TextMeshProUGUI error = Pages.Get<TextMeshProUGUI>(page, "error");
            // The wait needs both members shown and no command pending, so the error is read only
            // after the refused ready and the reload have both finished.
            run.Until(() => run.Session.ActiveDungeon.members.Length == 2 && !run.Session.IsDungeonCommandPending);
            Assert.Equal("The dungeon has moved on since then. Showing the latest state.", error.text);
            // The first member's ready flag is still false, which shows the refused click had no
            // effect on the server.
            Assert.False(run.Session.ActiveDungeon.members[0].ready);
            // The second click carries the reloaded revision, and it both succeeds and hides the
            // error label.
            Pages.Click(Pages.Get<Button>(page, "readyButton"));
            run.Until(() => run.Session.ActiveDungeon.members[0].ready);
            Assert.False(error.gameObject.activeSelf);
        }
    }
}
