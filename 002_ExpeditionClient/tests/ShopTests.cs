/*
 * The shop and leaderboard pages as their scenes build them, beside the game shell, for a
 * character selected on the roster: the class's offers listed, one bought, a saved Daily Boss
 * reward collected, the rankings in both modes and a traveller inspected (or missing); then the
 * rules they rest on: a complete catalog, a well-formed command, a purchase result that answers
 * its request, and a pending command resent after a restart until it is confirmed or rejected.
 */
using System;
using System.Linq;
using System.Reflection;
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
    public sealed class ShopTests
    {
        /// <summary>Boots with the token, selects the account's first character on the roster and opens the route.</summary>
        private static void Enter(ClientRun run, string token, GameRoute route)
        {
            Pages.Register<RosterPagePresenter>(GameRoute.Roster);
            Pages.Register<TownPagePresenter>(GameRoute.Town);
            Pages.Register<ShopPagePresenter>(GameRoute.Shop, BuildShop, typeof(GameShellPresenter));
            Pages.Register<LeaderboardPagePresenter>(GameRoute.Leaderboard, BuildLeaderboard, typeof(GameShellPresenter));
            run.Boot(token);
            run.SelectFirstCharacter();
            run.Until(() => run.At(GameRoute.Town));
            run.Flow.Navigate(route);
            run.Until(() => run.At(route));
        }

        /// <summary>The shop's button prefab carries its label, as the scene's does.</summary>
        private static void BuildShop(ShopPagePresenter presenter)
        {
            Pages.ShellHeader(presenter);
            Button prefab = Pages.Get<Button>(Pages.Get<ShopPageView>(presenter, "page"), "buttonPrefab");
            new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(prefab.transform, false);
        }

        /// <summary>The inspector holds one equipment card per slot, as the scene lays them out.</summary>
        private static void BuildLeaderboard(LeaderboardPagePresenter presenter)
        {
            Pages.ShellHeader(presenter);
            LeaderboardPageView page = Pages.Get<LeaderboardPageView>(presenter, "page");
            typeof(LeaderboardPageView).GetField("equipmentSlots", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(page, ItemPresentation.EquipmentSlots.Select(slot => Pages.Build<ItemCardView>(page.transform, slot)).ToArray());
        }

        private static ShopPageView OpenShop(ClientRun run, string token)
        {
            Enter(run, token, GameRoute.Shop);
            ShopPageView page = Pages.Find<ShopPageView>();
            run.Until(() => page.Shop != null && !page.IsBusy);
            return page;
        }

        private static string Toast() => Pages.Get<TextMeshProUGUI>(Pages.Find<GameShellView>(), "toastMessage").text;

        private static Character Stored(ClientRun run, int id) { lock (run.Store.Sync) return run.Store.Characters[id]; }

        private static string[] Backpack(ClientRun run, int id) { lock (run.Store.Sync) return Stored(run, id).Backpack.Select(item => item.Name).ToArray(); }

        /// <summary>Leaves a won Daily Boss reward waiting for the character, as a finished boss run does.</summary>
        private static PendingBossReward SaveBossReward(ClientRun run, int id)
        {
            lock (run.Store.Sync)
            {
                Character character = Stored(run, id);
                var reward = new PendingBossReward
                {
                    RunId = Guid.NewGuid().ToString(), Day = DailyBoss.Day(DateTime.UtcNow), Tier = 1,
                    Item = run.Store.CreateItem(AdventureContent.BossSetPiece(character.ClassKey, "helmet", 1)),
                };
                run.Store.Module<AdventureState>().For(character).PendingRewards.Add(reward);
                return reward;
            }
        }

        private static ShopCatalogData Catalog(string token, int id) =>
            JsonUtility.FromJson<ShopResponse>(ClientRun.Call("GET", "/characters/" + id + "/shop", null, token).GetRawText()).shop;

        [Fact]
        public void TheShopListsTheClassOffers()
        {
            using var run = new ClientRun();
            string token = ClientRun.SignIn("browser");
            ClientRun.CreateCharacter(token, "Aria", "mage");
            ShopPageView page = OpenShop(run, token);
            Assert.Equal(5, page.OfferButtons.Count);
            Assert.All(page.Shop.offers, offer => Assert.Equal("mage", offer.class_key));
            Assert.Equal("wayfarer_adept_weapon", page.SelectedOffer.key);
            Assert.Equal("Wayfarer Adept Staff\nTier 1 | Weapon | 20 Gold\nAvailable", page.OfferButtons[0].GetComponentInChildren<TextMeshProUGUI>().text);
            Assert.True(page.PurchaseButton.interactable);
        }

        [Fact]
        public void BuyingSpendsTheGoldAndAddsTheItem()
        {
            using var run = new ClientRun();
            string token = ClientRun.SignIn("buyer");
            int id = ClientRun.CreateCharacter(token, "Bram");
            ShopPageView page = OpenShop(run, token);
            Pages.Click(page.PurchaseButton);
            run.Until(() => Toast().EndsWith("added to your inventory.") && !page.IsBusy);
            Assert.Equal(5, Stored(run, id).Gold);
            Assert.Contains("Wayfarer Vanguard Longsword", Backpack(run, id));
            Assert.Null(run.Session.PendingShopCommand);
            // The reloaded catalog holds the new balance: 5 gold buys nothing more.
            Assert.Equal(5, page.SelectedOffer.currency_available);
            Assert.False(page.PurchaseButton.interactable);
        }

        [Fact]
        public void CollectingASavedBossRewardDeliversItOnce()
        {
            using var run = new ClientRun();
            string token = ClientRun.SignIn("collector");
            int id = ClientRun.CreateCharacter(token, "Cato", "rogue");
            PendingBossReward reward = SaveBossReward(run, id);
            ShopPageView page = OpenShop(run, token);
            Assert.Single(page.RewardButtons);
            Pages.Click(page.RewardButtons[0]);
            run.Until(() => Toast() == "Saved Daily Boss reward collected." && !page.IsBusy);
            Assert.Empty(page.RewardButtons);
            Assert.Single(Backpack(run, id), reward.Item.Name);
            Assert.Contains("POST " + ClientRun.Api + "/characters/" + id + "/daily-boss/rewards/" + reward.RunId, run.Requests);
        }

        /// <summary>Aria leads by level, Bram by gear; the selected Dara trails both.</summary>
        private static LeaderboardPageView OpenLeaderboard(ClientRun run, out int aria, out int bram)
        {
            string rival = ClientRun.SignIn("rival");
            aria = ClientRun.CreateCharacter(rival, "Aria", "mage");
            bram = ClientRun.CreateCharacter(rival, "Bram");
            lock (run.Store.Sync)
            {
                Stored(run, aria).Level = 5;
                Stored(run, bram).Equipment["helmet"] = run.Store.CreateItem(AdventureContent.BossSetPiece("warrior", "helmet", 2));
            }
            string token = ClientRun.SignIn("ranker");
            ClientRun.CreateCharacter(token, "Dara", "rogue");
            Enter(run, token, GameRoute.Leaderboard);
            LeaderboardPageView page = Pages.Find<LeaderboardPageView>();
            run.Until(() => page.Rows.Count == 3);
            return page;
        }

        [Fact]
        public void TheLeaderboardRanksByLevelOrGear()
        {
            using var run = new ClientRun();
            LeaderboardPageView page = OpenLeaderboard(run, out int aria, out int bram);
            Assert.Equal("level", page.CurrentMode);
            Assert.Equal(aria, page.Rows[0].CharacterId);
            Assert.Equal("#1", page.Rows[0].RankText);
            Assert.StartsWith("Level 5  |  GS ", page.Rows[0].SummaryText);
            Pages.Click(page.GearscoreButton);
            run.Until(() => page.CurrentMode == "gearscore" && page.Rows.Count == 3 && page.Rows[0].CharacterId == bram);
            Assert.Contains("GET " + ClientRun.Api + "/leaderboards?mode=gearscore", run.Requests);
            Assert.Equal(aria, page.Rows[1].CharacterId);

            // A row inspected before the other mode's rankings arrive takes the request scope; the
            // list then offers a retry rather than keeping the old mode's rows.
            Pages.Click(page.LevelButton);
            Pages.Click(page.Rows[0].Button);
            run.Until(() => page.InspectorTitle == "Bram" && page.Rows.Count == 0);
            Pages.Click(Pages.Get<Button>(page, "retryButton"));
            run.Until(() => page.Rows.Count == 3 && page.Rows[0].CharacterId == aria);
        }

        [Fact]
        public void InspectingARowShowsTheTravellerOrWhyNot()
        {
            using var run = new ClientRun();
            LeaderboardPageView page = OpenLeaderboard(run, out int aria, out int bram);
            Pages.Click(page.Rows.Single(row => row.CharacterId == bram).Button);
            run.Until(() => page.InspectorTitle == "Bram");
            Assert.StartsWith("Level 1  |  Warrior", page.InspectorSummary);
            Assert.Equal(bram, page.SelectedCharacterId);
            Assert.Equal("Eclipse Bulwark Helm", page.EquipmentCards[2].DisplayName);
            Assert.Equal("No Weapon equipped", page.EquipmentCards[0].DisplayName);
            // A traveller deleted since the list loaded answers 404, shown in the inspector and a toast.
            lock (run.Store.Sync) run.Store.DeleteCharacter(Stored(run, aria));
            Pages.Click(page.Rows.Single(row => row.CharacterId == aria).Button);
            run.Until(() => page.InspectorTitle == "Traveller unavailable");
            Assert.Equal("That traveller could not be found.", page.InspectorSummary);
            Assert.Equal("That traveller could not be found.", Toast());
        }

        [Fact]
        public void ACatalogIsCompleteOnlyWhenEveryPartIs()
        {
            using var run = new ClientRun();
            string token = ClientRun.SignIn("auditor");
            int id = ClientRun.CreateCharacter(token, "Aria");
            var cases = new (string Change, Action<ShopCatalogData> Apply, bool Complete)[]
            {
                ("as served", catalog => { }, true),
                ("no offers", catalog => catalog.offers = new ShopOfferData[0], true),
                ("no materials", catalog => catalog.materials = null, true),
                ("no character", catalog => catalog.character_id = 0, false),
                ("a repeated category", catalog => catalog.categories[1].key = catalog.categories[0].key, false),
                ("an unlisted category", catalog => catalog.offers[0].category = "bazaar", false),
                ("a repeated offer", catalog => catalog.offers[1].key = catalog.offers[0].key, false),
                ("a short quote", catalog => catalog.offers[0].quote_revision = catalog.offers[0].quote_revision.Substring(1), false),
                ("a set of another tier", catalog => catalog.offers[0].set.tier = 2, false),
                ("a set of another class", catalog => catalog.offers[0].class_key = "mage", false),
                ("a set without bonuses", catalog => catalog.offers[0].set.bonuses = new SetBonusData[0], false),
                ("a free offer", catalog => catalog.offers[0].cost.amount = 0, false),
                ("buyable but unaffordable", catalog => catalog.offers[0].affordable = false, false),
            };
            foreach (var (change, apply, complete) in cases)
            {
                ShopCatalogData catalog = Catalog(token, id);
                apply(catalog);
                Assert.True(complete == catalog.IsComplete, change);
            }
        }

        [Fact]
        public void ACommandIsValidOnlyWhenWellFormed()
        {
            string request = Guid.NewGuid().ToString("N"), quote = new string('a', 64);
            var cases = new (ShopCommandData Command, bool Valid)[]
            {
                (new ShopCommandData { kind = "purchase", character_id = 1, request_id = request, offer_key = "o", quote_revision = quote }, true),
                (new ShopCommandData { kind = "purchase", character_id = 1, request_id = request, offer_key = " ", quote_revision = quote }, false),
                (new ShopCommandData { kind = "purchase", character_id = 1, request_id = request, offer_key = "o", quote_revision = quote + "a" }, false),
                (new ShopCommandData { kind = "purchase", character_id = 0, request_id = request, offer_key = "o", quote_revision = quote }, false),
                (new ShopCommandData { kind = "purchase", character_id = 1, request_id = "r-1", offer_key = "o", quote_revision = quote }, false),
                (new ShopCommandData { kind = "collect", character_id = 1, request_id = request, run_id = Guid.NewGuid().ToString() }, true),
                (new ShopCommandData { kind = "collect", character_id = 1, request_id = request, run_id = "run-1" }, false),
                (new ShopCommandData { kind = "refund", character_id = 1, request_id = request, offer_key = "o", quote_revision = quote }, false),
            };
            foreach (var (command, valid) in cases) Assert.True(valid == command.IsValid, JsonUtility.ToJson(command));
        }

        [Fact]
        public void APurchaseResultMatchesOnlyItsOwnRequest()
        {
            var request = new ShopPurchaseRequest { offer_key = "o", quote_revision = new string('a', 64), request_id = "r" };
            var set = new SetInfoData { key = "s", label = "Set", class_key = "warrior", tier = 1, bonuses = new[] { new SetBonusData { pieces = 2, description = "+3 defense" } } };
            Func<string, string, int, SetInfoData, ShopPurchaseResultData> result = (requestId, offerKey, itemId, setInfo) =>
                new ShopPurchaseResultData { request_id = requestId, offer_key = offerKey, item = new InventoryItemData { id = itemId, set_info = setInfo } };
            Assert.True(result("r", "o", 7, set).Matches(request));
            Assert.False(result("r", "o", 7, set).Matches(null));
            Assert.False(result("other", "o", 7, set).Matches(request));
            Assert.False(result("r", "other", 7, set).Matches(request));
            Assert.False(result("r", "o", 0, set).Matches(request));
            Assert.False(result("r", "o", 7, new SetInfoData { key = "s", label = "Set", class_key = "warrior", tier = 1 }).Matches(request));
            Assert.False(new ShopPurchaseResultData { request_id = "r", offer_key = "o" }.Matches(request));
        }

        /// <summary>
        /// A command saved before the game closed is resent with its request_id when the character
        /// is selected again: a purchase or collection the server already took answers the same
        /// outcome and is applied once; a stale quote is rejected and dropped. Either way the
        /// selection then restores into Town.
        /// </summary>
        [Theory]
        [InlineData("purchase", true)]
        [InlineData("collect", true)]
        [InlineData("purchase", false)]
        public void APendingCommandIsResentAfterARestart(string kind, bool taken)
        {
            using var run = new ClientRun();
            string token = ClientRun.SignIn("returner");
            int id = ClientRun.CreateCharacter(token, "Aria");
            var command = new ShopCommandData { kind = kind, character_id = id, request_id = Guid.NewGuid().ToString("N") };
            string path, item;
            if (kind == "purchase")
            {
                command.offer_key = "wayfarer_vanguard_helmet";
                command.quote_revision = taken ? Catalog(token, id).offers[0].quote_revision : new string('0', 64);
                path = "/characters/" + id + "/shop";
                item = "Wayfarer Vanguard Helm";
                if (taken) ClientRun.Call("POST", path, new { command.offer_key, command.quote_revision, command.request_id }, token);
            }
            else
            {
                PendingBossReward reward = SaveBossReward(run, id);
                command.run_id = reward.RunId;
                path = "/characters/" + id + "/daily-boss/rewards/" + reward.RunId;
                item = reward.Item.Name;
                ClientRun.Call("POST", path, new { command.request_id }, token);
            }
            string key = GameSession.ShopCommandPreferenceKey(id, ClientRun.Api);
            PlayerPrefs.SetString(key, JsonUtility.ToJson(command));
            Enter(run, token, GameRoute.Town);
            Assert.Contains("POST " + ClientRun.Api + path, run.Requests);
            Assert.Null(run.Session.PendingShopCommand);
            Assert.False(PlayerPrefs.HasKey(key));
            Assert.Equal(taken ? 1 : 0, Backpack(run, id).Count(name => name == item));
            Assert.Equal(kind == "purchase" && taken ? 13 : 25, Stored(run, id).Gold);
        }
    }
}
