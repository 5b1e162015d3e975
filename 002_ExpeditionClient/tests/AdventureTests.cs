/*
 * Town, the adventure map, combat and results as their scenes build them, reached through the
 * roster: the town cards, the map and its boss shop, starts, a fight acted through the stage's
 * animations to Results, loot equipped or sold, the return to Town, the town acknowledgement; then
 * the rules and error paths they rest on.
 */
using System;
using System.Linq;
using System.Threading;
using Expedition.Client.Core;
using Expedition.Client.UI;
using FenvoVio.GameServer;
using FenvoVio.GameServer.Endpoints;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Expedition.Client.Tests
{
    /// <summary>
    /// Each test opens its own ClientRun in a using declaration, so that run is disposed when the
    /// test ends; the static helpers above the facts build scene parts, navigate between routes and
    /// drive combat for them.
    /// </summary>
    public sealed class AdventureTests
    {
        /// <summary>
        /// Returns the owner's existing T or adds one, so calling it twice on the same part still
        /// leaves a single component of that type.
        /// </summary>
        private static T Ensure<T>(Component owner) where T : Component => owner.GetComponent<T>() ?? owner.gameObject.AddComponent<T>();

        /// <summary>
        /// Every call makes a new child carrying a RectTransform and a T, even when a child of the
        /// same name exists, and returns that T.
        /// </summary>
        private static T Part<T>(Component owner, string name) where T : Component
        {
            var part = new GameObject(name, typeof(RectTransform), typeof(T));
            // Passing false keeps local values rather than world position, so the new part sits at
            // the parent's origin.
            part.transform.SetParent(owner.transform, false);
            return part.GetComponent<T>();
        }

        /// <summary>Puts a part inside a panel of its own, as the scene nests it.</summary>
        private static RectTransform Nest(Component part)
        {
            // The panel is named after the part; nesting twice, as BuildCombat does for zone,
            // wraps zone in zonePanel and that in zonePanelPanel, and the outer panel is returned.
            var panel = (RectTransform)new GameObject(part.name + "Panel", typeof(RectTransform)).transform;
            // The panel must join the old parent before the part moves, because afterwards
            // part.transform.parent would already be the panel.
            panel.SetParent(part.transform.parent, false);
            part.transform.SetParent(panel, false);
            return panel;
        }

        // What the scenes hold and the views read: the shell sections' layout elements, each
        // button's graphic and caption, panels around some parts.
        private static void Build(MonoBehaviour presenter)
        {
            Pages.ShellHeader(presenter);
            // The true flag also includes buttons on inactive objects, across every root object of
            // the presenter's scene.
            foreach (Button button in presenter.gameObject.scene.GetRootGameObjects().SelectMany(root => root.GetComponentsInChildren<Button>(true)))
            {
                // A button without a target graphic gets a new Image child as its graphic; one
                // that already has a graphic is left alone.
                if (button.targetGraphic == null) button.targetGraphic = Part<Image>(button, "Graphic");
                // A Label child is added only when no TextMeshProUGUI exists anywhere beneath the
                // button, inactive children included.
                if (button.GetComponentInChildren<TextMeshProUGUI>(true) == null) Part<TextMeshProUGUI>(button, "Label");
            }
        }

        private static void BuildAdventure(AdventurePagePresenter presenter)
        {
            Build(presenter);
            // After the common build, each of these three adventure texts is wrapped in its own
            // panel.
            foreach (string text in new[] { "levelContext", "fragmentSummary", "bossTokens" }) Nest(Pages.Get<TextMeshProUGUI>(Pages.Get<AdventurePageView>(presenter, "page"), text));
        }

        private static void BuildCombat(CombatPagePresenter presenter)
        {
            Build(presenter);
            CombatPageView page = Pages.Get<CombatPageView>(presenter, "page");
            // The zone text gets two panels; the five parts on the next line get one each.
            Nest(Nest(Pages.Get<TextMeshProUGUI>(page, "zone")));
            foreach (string part in new[] { "bossStrategy", "playerPortrait", "monsterPortrait", "playerHpFill", "monsterHpFill" }) Nest(Pages.Get<Component>(page, part));
            // Progress and encounter gain a LayoutElement only if they lack one.
            foreach (string part in new[] { "progress", "encounter" }) Ensure<LayoutElement>(Pages.Get<Component>(page, part));
            // Each action list is wrapped in a panel, and a new Heading child with a LayoutElement
            // is added to the panel, not to the list.
            foreach (string actions in new[] { "attackActions", "utilityActions" }) Part<LayoutElement>(Nest(Pages.Get<RectTransform>(page, actions)), "Heading");
            CombatAbilityView ability = Pages.Get<CombatAbilityView>(page, "abilityPrefab");
            // Parts of the ability prefab are prepared the same way, so every ability made from it
            // carries them.
            Ensure<HorizontalLayoutGroup>(ability);
            Nest(Pages.Get<TextMeshProUGUI>(ability, "description"));
            // abilityName is nested first and its returned panel takes the LayoutElement,
            // alongside the ability root, its icon and its cooldown.
            foreach (Component part in new Component[] { ability, Pages.Get<RawImage>(ability, "icon"), Pages.Get<TextMeshProUGUI>(ability, "cooldown"), Nest(Pages.Get<TextMeshProUGUI>(ability, "abilityName")) })
                Ensure<LayoutElement>(part);
        }

        /// <summary>Boots with a new account's stored session and selects its new warrior into Town.</summary>
        private static int OpenTown(ClientRun run, string name)
        {
            // The account and its character exist on the server before the pages are registered
            // and the client boots, so the first roster load can list the character.
            string token = ClientRun.SignIn(name);
            int id = ClientRun.CreateCharacter(token, name);
            // The roster page needs no builder; the four game routes get theirs together with
            // GameShellPresenter.
            Pages.Register<RosterPagePresenter>(GameRoute.Roster);
            Pages.Register<TownPagePresenter>(GameRoute.Town, Build, typeof(GameShellPresenter));
            Pages.Register<AdventurePagePresenter>(GameRoute.Adventure, BuildAdventure, typeof(GameShellPresenter));
            Pages.Register<CombatPagePresenter>(GameRoute.Combat, BuildCombat, typeof(GameShellPresenter));
            Pages.Register<ResultsPagePresenter>(GameRoute.Results, Build, typeof(GameShellPresenter));
            // The id returned is the one from CreateCharacter, which tests use to read the
            // server's record through Store.Characters.
            run.Boot(token);
            run.SelectFirstCharacter();
            run.Until(() => run.At(GameRoute.Town));
            return id;
        }

        private static AdventurePageView OpenMap(ClientRun run)
        {
            Pages.Click(Pages.Find<TownPageView>().AdventureButton);
            run.Until(() => run.At(GameRoute.Adventure));
            AdventurePageView map = Pages.Get<AdventurePageView>(Pages.Find<AdventurePagePresenter>(), "page");
            // Waiting on both a fresh page and at least one node keeps later lookups from reading
            // an empty or outdated map.
            run.Until(() => !map.IsStale && map.Nodes.Count > 0);
            return map;
        }

        private static CombatPageView StartWoods(ClientRun run)
        {
            AdventurePageView map = OpenMap(run);
            // Single throws unless exactly one node has the woods key; selecting the node comes
            // before its hover start button is clicked.
            Pages.Click(map.Nodes.Single(node => node.ZoneKey == "whispering_woods").Button);
            Pages.Click(map.HoverStartButton);
            run.Until(() => run.At(GameRoute.Combat));
            // The clock rate is set to 12 only once Combat is open, so everything up to this point
            // runs before the change.
            StandInPlayer.ClockRate = 12;
            return Pages.Get<CombatPageView>(Pages.Find<CombatPagePresenter>(), "page");
        }

        /// <summary>
        /// The first interactable ability button under the attack actions, or null when none is
        /// interactable; Act waits on that.
        /// </summary>
        private static Button Attack(CombatPageView combat) =>
            combat.AttackActions.GetComponentsInChildren<CombatAbilityView>().Select(view => view.Button).FirstOrDefault(button => button.interactable);

        /// <summary>Clicks an attack once the stage is idle and waits until the answer has been shown;
        /// true when it ended the run and Combat left for Results only after the stage's animations.</summary>
        private static bool Act(ClientRun run, CombatPageView combat)
        {
            // The revision is recorded before the click, so the wait below can tell the answer
            // apart from the state already shown.
            run.Until(() => !combat.WorldStage.IsPresenting && Attack(combat) != null);
            int revision = run.Session.ActiveExpedition.revision;
            bool shown = false, early = false;
            Pages.Click(Attack(combat));
            run.Until(() =>
            {
                bool leaving = !run.At(GameRoute.Combat);
                // shown records that the completed run was known while the stage was still
                // animating inside Combat; early records that Combat was left while it still
                // animated.
                shown |= !leaving && run.Session.LastCompletedExpedition != null && combat.WorldStage.IsPresenting;
                early |= leaving && combat.WorldStage.IsPresenting;
                // A null ActiveExpedition makes the lifted comparison false, so in that case only
                // reaching Results ends the wait.
                return run.At(GameRoute.Results) || run.Session.ActiveExpedition?.revision > revision && !combat.WorldStage.IsPresenting;
            });
            // Both flags are checked together: the result had to appear during an animation in
            // Combat, and Combat must never have been left mid-animation.
            return shown && !early;
        }

        private static ResultsPageView Fight(ClientRun run, CombatPageView combat)
        {
            bool finished = false;
            // At most eight actions; finished keeps only the last Act result, so the assertion
            // holds only if the action that reached Results finished properly.
            for (int turn = 0; turn < 8 && !run.At(GameRoute.Results); turn++) finished = Act(run, combat);
            Assert.True(finished && run.At(GameRoute.Results));
            return Pages.Get<ResultsPageView>(Pages.Find<ResultsPagePresenter>(), "page");
        }

        /// <summary>
        /// Reads the server's adventure record for the character id through the store's
        /// AdventureState module; every caller here holds Store.Sync around it.
        /// </summary>
        private static AdventureRecord Record(ClientRun run, int id) => run.Store.Module<AdventureState>().For(run.Store.Characters[id]);

        private static T With<T>(T value, Action<T> change)
        {
            // The change is applied in place and the same object is returned, so a case can be
            // built and altered in one expression; a null change leaves it untouched.
            change?.Invoke(value);
            return value;
        }

        /// <summary>
        /// Rows currently under the results loot list; an equipped or sold row disappears from it.
        /// </summary>
        private static ResultsLootRowView[] Loot(ResultsPageView results) => results.LootList.GetComponentsInChildren<ResultsLootRowView>();

        [Fact]
        public void TheTownsForayCardOpensTheDungeons()
        {
            // Its adventure card opens the map in every test below.
            using var run = new ClientRun();
            OpenTown(run, "Aria");
            // The foray card leads to the Dungeons route, unlike the adventure card used by
            // OpenMap.
            Pages.Click(Pages.Find<TownPageView>().ForayButton);
            run.Until(() => run.At(GameRoute.Dungeons));
        }

        [Fact]
        public void TheMapShowsTheZonesAndItsBossOpensTheShop()
        {
            using var run = new ClientRun();
            OpenTown(run, "Aria");
            AdventurePageView map = OpenMap(run);
            // The zones must arrive in this exact order, since nodes are compared position by
            // position.
            Assert.Equal(new[] { "whispering_woods", "ember_crags", "cinder_barrows", "frostpeak_pass", "glacier_hollow" }, map.Nodes.Select(node => node.ZoneKey));
            // The caption begins with the zone name, then a size-12 line with the level range 1–5
            // and the Active state.
            Assert.StartsWith("Whispering Woods\n<size=12>1–5 · Active", map.Nodes[0].Caption);
            // An illustrated atlas hides the generated continent; the generated map comes back whole.
            AdventureContinentView continent = Pages.Get<AdventureWorldMapView>(map, "worldMap").Continent;
            AdventureMapPresentationData generated = continent.Composition;
            // The composition is copied by a JSON round trip, so setting illustrated_atlas on the
            // copy leaves the generated data unchanged for the second Render.
            continent.Render(With(JsonUtility.FromJson<AdventureMapPresentationData>(JsonUtility.ToJson(generated)), atlas => atlas.illustrated_atlas = true), true);
            continent.Render(generated, true);
            // Two continent graphics, one water graphic and one territory graphic per region must
            // remain after the generated map is rendered again over the atlas.
            Assert.Equal(2, continent.GetComponentsInChildren<AdventureContinentGraphic>().Length);
            Assert.Single(continent.GetComponentsInChildren<AdventureTerrainWaterGraphic>());
            Assert.Equal(generated.regions.Length, continent.GetComponentsInChildren<AdventureTerritoryGraphic>().Length);
            // The boss node is selected before its hover shop button is clicked.
            Pages.Click(map.BossButton);
            Pages.Click(map.HoverShopButton);
            run.Until(() => run.At(GameRoute.Shop));
        }

        [Fact]
        public void StartingTheActiveZoneOpensCombatAndAnActionAdvancesTheFight()
        {
            using var run = new ClientRun();
            int id = OpenTown(run, "Aria");
            CombatPageView combat = StartWoods(run);
            Assert.Equal("Whispering Woods", combat.ZoneText);
            Act(run, combat);
            ExpeditionSnapshot snapshot = run.Session.ActiveExpedition;
            // Starting from revision 1, one action brings the run to revision 2 with two
            // used-action and damage pairs.
            Assert.Equal(2, snapshot.revision);
            Assert.Equal(new[] { "action_used", "damage", "action_used", "damage" }, snapshot.events.Select(value => value.type));
            Assert.True(snapshot.monster.hp < snapshot.monster.max_hp && snapshot.player.hp < snapshot.player.max_hp);
            // The client's run id and monster HP must equal the server record's, read under the
            // store lock so the record cannot change between reads.
            lock (run.Store.Sync) Assert.Equal((Record(run, id).Active.Id, Record(run, id).Active.Monster.Hp), (snapshot.run_id, snapshot.monster.hp));
            // No solo command is left pending once the answer has been applied.
            Assert.Null(run.Session.PendingSoloCommand);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AWinOpensResultsWhoseLootIsEquippedOrSoldBeforeTheReturnToTown(bool sell)
        {
            using var run = new ClientRun();
            int id = OpenTown(run, "Aria");
            ResultsPageView results = Fight(run, StartWoods(run));
            // The woods fight is won with exactly four action requests.
            Assert.Equal(4, run.Requests.Count(request => request.EndsWith("/expedition/actions")));
            Assert.Equal("Adventure Complete", results.TitleText);
            // Single also asserts that a win drops exactly one loot row.
            InventoryItemData loot = Loot(results).Single().Item;
            Assert.Equal("Leather Cap", loot.name);
            Character character = run.Store.Characters[id];
            long gold;
            // Gold is read under the lock before the click so the change can be compared
            // afterwards.
            lock (run.Store.Sync) gold = character.Gold;
            Pages.Click(sell ? Loot(results)[0].SellButton : Loot(results)[0].EquipButton);
            // The row disappearing marks the answer as applied, so the server state can be
            // checked.
            run.Until(() => Loot(results).Length == 0);
            lock (run.Store.Sync)
            {
                // Equipping puts the cap in the helmet slot while selling keeps it out; either way
                // it leaves the backpack, and only selling adds sell_value to gold.
                Assert.Equal(!sell, character.Equipment.TryGetValue("helmet", out Item cap) && cap.Id == loot.id);
                Assert.DoesNotContain(loot.id, character.Backpack.Select(item => item.Id));
                Assert.Equal(sell ? gold + loot.sell_value : gold, character.Gold);
            }
            Pages.Click(results.ReturnButton);
            run.Until(() => run.At(GameRoute.Town));
            // Returning to Town clears the completed expedition the Results page showed.
            Assert.Null(run.Session.LastCompletedExpedition);
        }

        [Fact]
        public void TheDailyBossStartsFromTheMap()
        {
            using var run = new ClientRun();
            int id = OpenTown(run, "Aria");
            AdventurePageView map = OpenMap(run);
            Pages.Click(map.BossButton);
            Pages.Click(map.HoverStartButton);
            run.Until(() => run.At(GameRoute.Combat));
            // A boss started from the map opens at tier 1 as a daily_boss activity.
            Assert.Equal(("daily_boss", 1), (run.Session.ActiveExpedition.activity_kind, run.Session.ActiveExpedition.daily_boss.tier));
            Assert.Null(run.Session.PendingSoloCommand);
            lock (run.Store.Sync) Assert.Equal(Record(run, id).Active.Id, run.Session.ActiveExpedition.run_id);
        }

        [Fact]
        public void AcknowledgingTheNextTownIsSavedOnTheServer()
        {
            using var run = new ClientRun();
            int id = OpenTown(run, "Aria");
            lock (run.Store.Sync)
                foreach (string bracket in new[] { "greenwood_frontier", "ashen_hills", "frozen_north" }) Record(run, id).Fragments[bracket] = DateTime.UtcNow;
            AdventurePageView map = OpenMap(run);
            Pages.Click(Pages.Get<Button>(map, "townButton"));
            // The client's catalogue flag is awaited first, then the server record is checked
            // under the lock.
            run.Until(() => map.Catalog.progression.town2_acknowledged);
            lock (run.Store.Sync) Assert.True(Record(run, id).TownAcknowledged);
        }

        [Fact]
        public void ADefeatEndsInResultsWithoutLoot()
        {
            using var run = new ClientRun();
            int id = OpenTown(run, "Aria");
            CombatPageView combat = StartWoods(run);
            // Only the server record's player HP is lowered, under the lock, after combat has
            // opened and before the fight is driven.
            lock (run.Store.Sync) Record(run, id).Active.Player.Hp = 1;
            ResultsPageView results = Fight(run, combat);
            Assert.Equal("Adventure Failed", results.TitleText);
            Assert.Empty(Loot(results));
            // A defeat records no fragment on the server.
            lock (run.Store.Sync) Assert.Empty(Record(run, id).Fragments);
        }

        [Fact]
        public void AStaleActionRestoresTheServersRun()
        {
            using var run = new ClientRun();
            int id = OpenTown(run, "Aria");
            CombatPageView combat = StartWoods(run);
            // Another device acts first, so the client's action carries an old revision.
            lock (run.Store.Sync) Record(run, id).Active.Act(Record(run, id).Active.Abilities[0]);
            Act(run, combat);
            // The last request is a GET of the character's expedition, so the refused action led
            // the client to fetch the server's run.
            Assert.Equal("GET " + ClientRun.Api + "/characters/" + id + "/expedition", run.Requests.Last());
            // The revision stays at the server's 2 rather than 3, so the client's stale action was
            // not applied on top.
            Assert.Equal(2, run.Session.ActiveExpedition.revision);
            Assert.Null(run.Session.PendingSoloCommand);
        }

        [Fact]
        public void ASavedActionIsReplayedAfterARestartAndAppliedOnce()
        {
            using var run = new ClientRun();
            int id = OpenTown(run, "Aria");
            CombatPageView combat = StartWoods(run);
            run.Until(() => Attack(combat) != null);
            Pages.Click(Attack(combat));
            // The wait ends once the action request has been sent, not when its answer arrives.
            run.Until(() => run.Requests.Last().EndsWith("/expedition/actions"));
            // The game stops before it reads the answer, which the server has already applied.
            Assert.True(SpinWait.SpinUntil(() => { lock (run.Store.Sync) return Record(run, id).Active.Revision == 2; }, 5000));
            // The second boot passes no token, unlike OpenTown, and must still reach Combat with a
            // run loaded.
            run.Boot();
            run.SelectFirstCharacter();
            run.Until(() => run.At(GameRoute.Combat) && run.Session.ActiveExpedition != null);
            // Two action requests in total, the original and its replay, while the revision stays
            // 2 on both sides, so the action was applied only once.
            Assert.Equal(2, run.Requests.Count(request => request.EndsWith("/expedition/actions")));
            Assert.Equal(2, run.Session.ActiveExpedition.revision);
            lock (run.Store.Sync) Assert.Equal(2, Record(run, id).Active.Revision);
            Assert.Null(run.Session.PendingSoloCommand);
        }

        [Fact]
        public void TheMapCatalogueIsCompleteOnlyWhenEveryPartChecksOut()
        {
            using var run = new ClientRun();
            string token = ClientRun.SignIn("Aria");
            string json = ClientRun.Call("GET", "/characters/" + ClientRun.CreateCharacter(token, "Aria") + "/adventure-map", null, token).GetProperty("map").GetRawText();
            // Returns the first ashen_hills zone whose active flag matches, the currently active
            // one or a resting one.
            AdventureZoneDefinition Hills(AdventureZoneCatalog map, bool active) => map.zones.First(zone => zone.bracket_key == "ashen_hills" && zone.active == active);
            // Each case changes a fresh parse of the same JSON, and only the unchanged one must
            // pass IsComplete; in the no-active case both calls find the same zone, because its
            // target is resolved before the right side clears can_enter.
            var cases = new (string rule, Action<AdventureZoneCatalog> change)[]
            {
                ("as the server sends it", map => { }),
                ("a zone rotating at the server time", map => map.zones[0].rotates_at = map.server_time),
                ("two active zones in a bracket", map => Hills(map, false).active = true),
                ("no active zone in a bracket", map => Hills(map, true).active = Hills(map, true).can_enter = false),
                ("an enterable zone that is not active", map => Hills(map, false).can_enter = true),
                ("a level range upside down", map => map.zones[0].max_level = 0),
                ("boosted runs other than daily plus banked", map => map.zones[0].bonus.boosted_remaining++),
                ("an available boss without its reward", map => map.daily_boss.reward = null),
                ("the progression of another map", map => map.progression.map_key = "elsewhere"),
            };
            foreach (var (rule, change) in cases)
                Assert.True(With(JsonUtility.FromJson<AdventureZoneCatalog>(json), change).IsComplete == (rule == "as the server sends it"), rule);
        }

        [Fact]
        public void SoloCommandsNeedTheirFieldsAndMatchOnlyTheirAnswer()
        {
            // The run id is a hyphenated GUID and the request id the same GUID in 32-digit N
            // format.
            string runId = Guid.NewGuid().ToString(), request = Guid.NewGuid().ToString("N");
            SoloCommandData Action(Action<SoloCommandData> change = null) =>
                With(new SoloCommandData { kind = "action", character_id = 3, request_id = request, run_id = runId, revision = 4, action_id = "warrior_slash" }, change);
            var boss = new SoloCommandData { kind = "boss_start", character_id = 3, request_id = request, tier = 2 };
            Assert.True(Action().IsValid && boss.IsValid);
            // Each invalid command changes one field: a zero character, non-GUID request or run
            // ids, revision 0, a blank action, an unknown kind, or action fields under boss_start.
            foreach (SoloCommandData invalid in new[] { Action(c => c.character_id = 0), Action(c => c.request_id = "r-1"), Action(c => c.run_id = "run"),
                Action(c => c.revision = 0), Action(c => c.action_id = " "), Action(c => c.kind = "move"), Action(c => c.kind = "boss_start") })
                Assert.False(invalid.IsValid);
            ExpeditionSnapshot Answer(int revision, string kind = "expedition", int tier = 0, string id = null) =>
                new ExpeditionSnapshot { run_id = id ?? runId, revision = revision, activity_kind = kind, daily_boss = tier > 0 ? new DailyBossData { tier = tier } : null };
            // An action matches the answer for its own run at the next revision, here 4 to 5.
            Assert.True(Action().Matches(Answer(5)));
            // The same revision, another run id, or no answer at all do not match.
            Assert.False(Action().Matches(Answer(4)) || Action().Matches(Answer(5, id: Guid.NewGuid().ToString())) || Action().Matches(null));
            // A boss start matches any run id, as long as the kind is daily_boss and the tier is
            // the same.
            Assert.True(boss.Matches(Answer(1, "daily_boss", 2, Guid.NewGuid().ToString())));
            // A wrong tier, a wrong kind, or a run id that is not a GUID all fail to match.
            Assert.False(boss.Matches(Answer(1, "daily_boss", 1)) || boss.Matches(Answer(1, "expedition", 2)) || boss.Matches(Answer(1, "daily_boss", 2, "boss-run")));
        }

        [Fact]
        public void TheFeedbackCursorReportsEachEventOnceForItsEncounter()
        {
            var cursor = new CombatFeedbackCursor();
            // Each cue is rendered as kind@actor, joined by spaces, for comparison as one string.
            string Cues(int revision, int encounter, string monster, params (int id, string type)[] events) => string.Join(" ", cursor.ObserveSolo(new ExpeditionSnapshot
            {
                run_id = "run", revision = revision, encounter_index = encounter, encounter_count = 2, monster = new CombatantData { key = monster },
                events = events.Select(value => new CombatEventData { id = value.id, type = value.type, actor = "monster" }).ToArray(),
            }).Select(cue => cue.Kind + "@" + cue.ActorId));
            // The first snapshot of a run is the baseline: what it already holds is not replayed.
            Assert.Equal("", Cues(1, 1, "wolf", (1, "encounter_started")));
            // Events after the baseline's id 1 are cued except critical; actors read monster,
            // encounter number and monster key.
            Assert.Equal("action_used@monster:1:wolf damage@monster:1:wolf", Cues(2, 1, "wolf", (1, "encounter_started"), (2, "action_used"), (3, "damage"), (4, "critical")));
            // Repeating revision 2 yields nothing, even with a new event id.
            Assert.Equal("", Cues(2, 1, "wolf", (5, "damage")));
            // Across the encounter change, damage and defeated stay with wolf at encounter 1,
            // encounter_started has an empty actor, and later events go to boar at 2.
            Assert.Equal("damage@monster:1:wolf defeated@monster:1:wolf encounter_started@ action_used@monster:2:boar",
                Cues(3, 2, "boar", (5, "damage"), (6, "defeated"), (7, "encounter_started"), (8, "action_used")));
            // A monster change that no encounter_started explains is consumed without cues.
            Assert.Equal("", Cues(4, 2, "imp", (9, "damage")));
            // Event 9 was consumed at revision 4 and is not repeated; only event 10 is cued
            // against imp.
            Assert.Equal("damage@monster:2:imp", Cues(5, 2, "imp", (9, "damage"), (10, "damage")));
        }

        [Fact]
        public void CombatEventsReadAsSentences()
        {
            // A monster event dealing 7 damage, with the Forest Wolf name unless a case overrides
            // a field.
            CombatEventData Event(string type, Action<CombatEventData> change = null) =>
                With(new CombatEventData { type = type, actor = "monster", monster_name = "Forest Wolf", amount = 7 }, change);
            var cases = new (CombatEventData value, string sentence)[]
            {
                (Event("action_used"), "Forest Wolf used an ability."),
                (Event("damage", value => value.actor_label = "Grey Wolf"), "Grey Wolf dealt 7 damage."),
                (Event("dot_damage", value => value.dot = "bleed"), "bleed deals 7 damage."),
                (Event("status_applied", value => value.status = new StatusData { label = "Sundered" }), "Sundered takes hold."),
                (Event("status_expired", value => { value.action_id = "event_horizon"; value.target = "player"; value.status_id = "monster:eclipse_mark"; value.label = "Eclipse Mark"; }), "Event Horizon consumes your Eclipse Mark."),
                (Event("defeated", value => value.target = "player"), "You are defeated."),
                (Event("boss_telegraph", value => value.actor_label = "Eclipse Warden"), "Eclipse Warden prepares a dangerous attack."),
                (null, ""),
            };
            // Each case is formatted separately, and a null event must give an empty sentence.
            foreach (var (value, sentence) in cases) Assert.Equal(sentence, CombatEventPresentation.Format(value));
        }
    }
}
