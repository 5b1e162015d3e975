/*
 * The character routes (Character, AbilityBook, Talents, Forge) as their scenes build them, with
 * the game shell alongside, reached from a stored session through the roster: the backpack loaded,
 * an item equipped, unequipped and sold (with and without the confirmation dialog), a build saved,
 * an item forged; then the rules those jobs rest on.
 */
using System;
using System.Collections.Generic;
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
    public sealed class CharacterTests
    {
        private static CharacterPageView Open(ClientRun run, GameRoute route, string name, Action<Character> prepare = null)
        {
            // Registers the roster and town presenters so that the boot, the roster selection and
            // the arrival in town can each show a page before the character route is reached.
            Pages.Register<RosterPagePresenter>(GameRoute.Roster);
            Pages.Register<TownPagePresenter>(GameRoute.Town);
            // All four character routes share one presenter type, each registered with BuildScene
            // and the shell presenter type.
            foreach (GameRoute characterRoute in new[] { GameRoute.Character, GameRoute.AbilityBook, GameRoute.Talents, GameRoute.Forge })
                Pages.Register<CharacterPagePresenter>(characterRoute, BuildScene, typeof(GameShellPresenter));
            string token = ClientRun.SignIn(name);
            int id = ClientRun.CreateCharacter(token, "Aria");
            // The change runs on the stored character under the store's lock and before Boot, so
            // the client's first load already sees it; the unequip test uses this to open with an
            // item already worn.
            if (prepare != null) lock (run.Store.Sync) prepare(run.Store.Characters[id]);
            run.Boot(token);
            run.SelectFirstCharacter();
            // Navigate is only called once the town page is reached, so the character route is
            // entered from town as a player would.
            run.Until(() => run.At(GameRoute.Town));
            run.Flow.Navigate(route);
            CharacterPageView page = null;
            // The condition sets page as a side effect; because && short-circuits, the lookup runs
            // only once the route is reached, and the wait ends only when backpack or forge cards
            // show that the page's data has loaded.
            run.Until(() => run.At(route) && (page = Pages.Find<CharacterPageView>()) != null && page.InventoryCards.Count + page.Forge.ItemCards.Count > 0);
            return page;
        }

        /// <summary>
        /// What the scenes lay out by hand: five equipment cards in slot order, the shell's
        /// header sections with layout elements, the forge footer as a laid-out group, and the
        /// talent tree's two branches.
        /// </summary>
        private static void BuildScene(CharacterPagePresenter presenter)
        {
            var page = Pages.Get<CharacterPageView>(presenter, "page");
            var slot = Pages.Get<ItemCardView>(page, "inventorySlotPrefab");
            // One copy of the slot prefab is made for each entry of EquipmentSlots, in that order,
            // and written into the private field; the tests rely on this order, reading the weapon
            // from card 0 and the Leather Cap from card 2.
            Assign(page, "equipmentSlots", ItemPresentation.EquipmentSlots.Select(name => UnityEngine.Object.Instantiate(slot, page.transform)).ToArray());
            // The inspector gets a vertical layout group on its own object.
            page.Inspector.gameObject.AddComponent<VerticalLayoutGroup>();
            Pages.ShellHeader(presenter);
            ForgePanelView forge = page.Forge;
            // The forge's outcome, hint and two buttons are moved under a new "Footer" group
            // inside the detail panel, and that group then gets a vertical layout.
            Group(Pages.Get<RectTransform>(forge, "detailPanel"), "Footer", new[] { "outcome", "hint", "attemptButton", "retryButton" }.Select(field => Pages.Get<Component>(forge, field)).ToArray())
                .gameObject.AddComponent<VerticalLayoutGroup>();
            AbilityBookView book = page.AbilityBook;
            // The book surface gets a RawImage on its own object.
            Pages.Get<RectTransform>(book, "bookSurface").gameObject.AddComponent<RawImage>();
            RectTransform detailContent = Pages.Get<ScrollRect>(book, "detailScroll").content;
            // The heading labels and the detail icon each get their own group under the detail
            // scroll's content.
            Group(detailContent, "BookHeading", Pages.Get<RectTransform>(book, "talentHeadingLabels"));
            Group(detailContent, "Portrait", Pages.Get<RawImage>(book, "detailIcon"));
            RectTransform tree = Pages.Get<RectTransform>(book, "treeSurface");
            // The two branches are empty groups under the tree surface, passed with no children.
            RectTransform[] branches = { Group(tree, "Primary"), Group(tree, "Secondary") };
            Assign(book, "talentBranches", branches);
            // The label array matches the branch count, and every entry is null, as new arrays of
            // a reference type start out.
            Assign(book, "branchLabels", new TextMeshProUGUI[branches.Length]);
        }

        /// <summary>
        /// Builds a RectTransform object under the parent and moves each given component's
        /// transform into it.
        /// </summary>
        private static RectTransform Group(Transform parent, string name, params Component[] children)
        {
            var group = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            // With false, the group and its children keep their local position and scale instead
            // of their world placement, so they sit within the parent's layout.
            group.SetParent(parent, false);
            foreach (Component child in children) child.transform.SetParent(group, false);
            return group;
        }

        /// <summary>
        /// The field is looked up on the object's runtime type among non-public instance fields; if
        /// the name is not found, GetField returns null and SetValue throws.
        /// </summary>
        private static void Assign(object owner, string field, object value) =>
            owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(owner, value);

        /// <summary>
        /// Searches the backpack cards and then the equipment cards for the first item with that
        /// name; empty slots are passed over by the null check, and First throws when nothing
        /// matches.
        /// </summary>
        private static ItemCardView Card(CharacterPageView page, string name) =>
            page.InventoryCards.Concat(page.EquipmentCards).First(card => card.Item != null && card.Item.name == name);

        [Fact]
        public void LoadShowsTheBackpackAndEmptySlots()
        {
            using var run = new ClientRun();
            CharacterPageView page = Open(run, GameRoute.Character, "loader");
            // The fresh character's five items appear in this order, and the capacity label below
            // reads "5 / 20".
            Assert.Equal(new[] { "Iron Longsword", "Leather Cap", "Padded Vest", "Traveller's Leggings", "Moonstone Charm" }, page.InventoryCards.Select(card => card.Item.name));
            Assert.All(page.EquipmentCards, card => Assert.Null(card.Item));
            Assert.Equal("5 / 20", Pages.Get<TextMeshProUGUI>(page, "inventoryCapacity").text);
        }

        [Fact]
        public void EquippingMovesTheItemIntoItsSlot()
        {
            using var run = new ClientRun();
            CharacterPageView page = Open(run, GameRoute.Character, "equipper");
            Pages.Click(Card(page, "Iron Longsword").Button);
            Pages.Click(page.Inspector.EquipButton);
            // The equip request runs asynchronously, so the test waits until the weapon card holds
            // an item before checking the badge, the backpack count and the store.
            run.Until(() => page.EquipmentCards[0].Item != null);
            Assert.Equal("Iron Longsword", page.EquipmentCards[0].Item.name);
            Assert.True(Pages.Get<GameObject>(page.EquipmentCards[0], "equippedBadge").activeSelf);
            Assert.Equal(4, page.InventoryCards.Count);
            // The store, read under its lock, keys the worn item by "weapon", so the server side
            // agrees with the page.
            lock (run.Store.Sync) Assert.Equal("Iron Longsword", run.Store.Characters.Values.Single().Equipment["weapon"].Name);
        }

        [Fact]
        public void UnequippingReturnsTheItemToTheBackpack()
        {
            using var run = new ClientRun();
            // Backpack[1] is the Leather Cap, going by the load order checked in
            // LoadShowsTheBackpackAndEmptySlots, so the page opens with the cap in equipment card
            // 2.
            CharacterPageView page = Open(run, GameRoute.Character, "unequipper", character => character.Equip(character.Backpack[1]));
            Pages.Click(Card(page, "Leather Cap").Button);
            Pages.Click(page.Inspector.UnequipButton);
            run.Until(() => page.EquipmentCards[2].Item == null);
            Assert.Contains("Leather Cap", page.InventoryCards.Select(card => card.Item.name));
            // Once the cap comes off, the stored character wears nothing.
            lock (run.Store.Sync) Assert.Empty(run.Store.Characters.Values.Single().Equipment);
        }

        [Fact]
        public void SellingACommonItemAddsItsGold()
        {
            using var run = new ClientRun();
            CharacterPageView page = Open(run, GameRoute.Character, "seller");
            Pages.Click(Card(page, "Leather Cap").Button);
            Pages.Click(page.Inspector.SellButton);
            run.Until(() => page.InventoryCards.Count == 4);
            // The client session and the server store must show the same gold after the sale.
            Assert.Equal(30, run.Session.CharacterState.character.currency.GoldAmount);
            lock (run.Store.Sync) Assert.Equal(30, run.Store.Characters.Values.Single().Gold);
        }

        [Fact]
        public void SellingARareItemWaitsForConfirmation()
        {
            using var run = new ClientRun();
            CharacterPageView page = Open(run, GameRoute.Character, "confirmer");
            var presenter = Pages.Find<CharacterPagePresenter>();
            GameObject overlay = Pages.Get<GameObject>(presenter, "confirmationOverlay");
            ModalDialogView dialog = Pages.Get<ModalDialogView>(presenter, "confirmation");
            Pages.Click(Card(page, "Moonstone Charm").Button);
            Pages.Click(page.Inspector.SellButton);
            // The first sell press opens the overlay and does not sell: the count check below
            // proves that no request has been sent yet.
            Assert.True(overlay.activeSelf);
            Pages.Click(dialog.CancelButton);
            Assert.False(overlay.activeSelf);
            // After the cancel, a second press opens the dialog again, and this time Confirm sends
            // the sale.
            Pages.Click(page.Inspector.SellButton);
            Pages.Click(dialog.ConfirmButton);
            run.Until(() => page.InventoryCards.Count == 4);
            // Exactly one sell request reaches the server, so the cancelled press sent nothing.
            Assert.Equal(1, run.Requests.Count(request => request.Contains("/sell")));
            lock (run.Store.Sync) Assert.Equal(25 + 60, run.Store.Characters.Values.Single().Gold);
        }

        [Fact]
        public void SavingTheBookAndTalentsAppliesTheBuild()
        {
            using var run = new ClientRun();
            AbilityBookView book = Open(run, GameRoute.AbilityBook, "reader").AbilityBook;
            // Waits until the book has loaded and is idle, since the page buttons act on the
            // loaded book.
            run.Until(() => book.Book != null && !book.IsBusy);
            Pages.Click(book.NextPage);
            Pages.Click(book.AbilityCards.Single(card => card.Entry.id == "warrior_shield_breaker").SelectButton);
            Pages.Click(book.DetailAction);
            Pages.Click(book.SaveButton);
            // Each save raises the book's revision by one, so the first save is awaited at
            // revision 2 and the talent save at revision 3.
            run.Until(() => book.Book.revision == 2 && !book.IsBusy);
            Pages.Click(Pages.Find<GameShellView>().TalentsButton);
            run.Until(() => run.At(GameRoute.Talents));
            // The view is looked up again after the route change rather than reusing the earlier
            // reference.
            book = Pages.Find<AbilityBookView>();
            run.Until(() => book.Book != null && !book.IsBusy && book.IsTalentPresentation);
            Pages.Click(book.DetailAction);
            Pages.Click(book.SaveButton);
            run.Until(() => book.Book.revision == 3);
            lock (run.Store.Sync)
            {
                AbilityBuild build = run.Store.Module<AbilityBookState>().Build(run.Store.Characters.Values.Single());
                // The saved list keeps the two entries that were already equipped and adds the
                // shield breaker last.
                Assert.Equal(new[] { "warrior_shield_slam", "warrior_iron_bulwark", "warrior_shield_breaker" }, build.Equipped);
                Assert.Equal(new[] { "thorns_bramble_hide" }, build.Talents);
            }
        }

        [Fact]
        public void AStaleBookSaveIsRefusedAndTheRetryReloadsIt()
        {
            using var run = new ClientRun();
            AbilityBookView book = Open(run, GameRoute.AbilityBook, "stale").AbilityBook;
            run.Until(() => book.Book != null && !book.IsBusy);
            // Another device saves first.
            ClientRun.Call("POST", "/characters/" + book.Book.character_id + "/ability-book",
                new { specialization = "berserker", equipped = new string[0], talents = new string[0], expected_revision = 1, request_id = "elsewhere" }, ClientRun.SignIn("stale"));
            // The page still holds revision 1, which the direct call has already used, so this
            // save is sent against a revision that is no longer current.
            Pages.Click(book.NextPage);
            Pages.Click(book.DetailAction);
            Pages.Click(book.SaveButton);
            // The refusal ends the busy state and shows a message starting "Your build was
            // changed".
            run.Until(() => !book.IsBusy && Pages.Get<TextMeshProUGUI>(book, "message").text.StartsWith("Your build was changed"));
            Pages.Click(Pages.Get<Button>(book, "retryButton"));
            // The retry reloads the server's book: revision 2 carries the other save's berserker
            // specialization, and HasChanges is false because the local edit was dropped.
            run.Until(() => book.Book.revision == 2 && !book.IsBusy);
            Assert.Equal("berserker", book.Book.specialization);
            Assert.False(book.HasChanges);
        }

        [Fact]
        public void ForgingFromTheInspectorRaisesTheUpgradeAndHoldsThePageUntilConfirmed()
        {
            using var run = new ClientRun();
            CharacterPageView page = Open(run, GameRoute.Character, "smith");
            Pages.Click(Card(page, "Leather Cap").Button);
            // The inspector's forge button moves to the Forge route with the item chosen.
            Pages.Click(page.Inspector.ForgeButton);
            run.Until(() => run.At(GameRoute.Forge));
            ForgePanelView forge = Pages.Find<CharacterPageView>().Forge;
            run.Until(() => forge.Preview != null && !forge.IsBusy);
            Pages.Click(forge.AttemptButton);
            // Right after the attempt, navigation is refused, and the flow records a rejection
            // asking for the forge outcome to be confirmed.
            Assert.False(run.Flow.Navigate(GameRoute.Town));
            Assert.StartsWith("Confirm the Forge outcome", run.Rejections.Last());
            run.Until(() => forge.Preview != null && !forge.IsBusy);
            Assert.True(forge.Outcome.succeeded);
            Assert.Equal(1, forge.Preview.current_upgrade);
            lock (run.Store.Sync)
            {
                Character character = run.Store.Characters.Values.Single();
                Assert.Equal(15, character.Gold);
                // The server's copy of the item shows the same upgrade level the preview reports.
                Assert.Equal(1, character.FindItem(forge.Preview.item_id).UpgradeLevel);
            }
            // Closing the forge panel is what returns the page to the Character route.
            Pages.Click(forge.CloseButton);
            run.Until(() => run.At(GameRoute.Character));
        }

        /// <summary>The stand-in's book for a level-5 warrior with three ranks spent, as the client reads it.</summary>
        private static AbilityBookData Book()
        {
            // The book is built by the server's own state and endpoint code, then serialized with
            // System.Text.Json using the Api.Json options and read back through JsonUtility, so
            // the client type is filled as it would be from a response.
            var character = new Character { Id = 7, ClassKey = "warrior", Level = 5 };
            AbilityBuild build = new AbilityBookState().Build(character);
            // Adds two ranks of bramble hide and one of stout heart, the three ranks the unchanged
            // book must account for.
            build.Talents.AddRange(new[] { "thorns_bramble_hide", "thorns_bramble_hide", "thorns_stout_heart" });
            return JsonUtility.FromJson<AbilityBookData>(System.Text.Json.JsonSerializer.Serialize(AbilityBookEndpoints.Book(character, build), Api.Json));
        }

        [Fact]
        public void AnAbilityBookIsCompleteOnlyWhenItsPartsAgree()
        {
            Assert.True(Book().IsComplete);
            AbilityBookData blocked = Book();
            blocked.can_modify = false;
            blocked.modification_block_reason = "Finish your expedition first.";
            // A book that cannot be modified is still complete when it gives a reason; only the
            // lock without a reason, in the list below, breaks it.
            Assert.True(blocked.IsComplete);
            var breaks = new Dictionary<string, Action<AbilityBookData>>
            {
                ["another content version"] = book => book.content_version = 3,
                ["points left over"] = book => book.points_remaining++,
                ["one path"] = book => book.specializations = book.specializations.Take(1).ToArray(),
                ["a path of another class"] = book => book.specialization = "fire",
                ["a rank the talents lack"] = book => book.talent_choices[1].rank = 3,
                ["an equipped flag the list lacks"] = book => book.abilities.First(ability => ability.id == "warrior_reckoning").equipped = true,
                ["a basic ability equipped"] = book => Equip(book, "warrior_slash"),
                ["three attacks in two slots"] = book => { Equip(book, "warrior_shield_breaker"); Equip(book, "warrior_blood_cut"); },
                ["locked without a reason"] = book => book.can_modify = false,
            };
            // Each break is applied to a fresh book, so every case changes one thing from a
            // complete book, and its name becomes the message of a failing assertion.
            foreach (var (name, change) in breaks)
            {
                AbilityBookData book = Book();
                change(book);
                Assert.False(book.IsComplete, name);
            }
        }

        /// <summary>
        /// Updates both the equipped list and the ability's own flag, so the two agree and only the
        /// rule the case targets is broken.
        /// </summary>
        private static void Equip(AbilityBookData book, string id)
        {
            book.equipped = book.equipped.Append(id).ToArray();
            book.abilities.First(ability => ability.id == id).equipped = true;
        }

        /// <summary>
        /// Each case is a space-separated list of talent ids, one entry per rank, plus an optional
        /// legacy talent; for example, two bramble hide ranks and one barbed plate fail, but the
        /// same list with a stout heart rank added passes.
        /// </summary>
        [Theory]
        [InlineData("thorns_bramble_hide thorns_bramble_hide thorns_bramble_hide", null, true)]
        [InlineData("thorns_bramble_hide thorns_bramble_hide thorns_bramble_hide thorns_bramble_hide", null, false)]
        [InlineData("warrior_slash", null, false)]
        [InlineData("thorns_bramble_hide thorns_bramble_hide thorns_barbed_plate", null, false)]
        [InlineData("thorns_bramble_hide thorns_bramble_hide thorns_stout_heart thorns_barbed_plate", null, true)]
        [InlineData("berserker_bloodlust berserker_bloodlust berserker_bloodlust thorns_barbed_plate", null, false)]
        [InlineData("thorns_bramble_hide thorns_bramble_hide thorns_bramble_hide thorns_stout_heart thorns_stout_heart thorns_unbroken", null, false)]
        [InlineData("thorns_barbed_plate", "thorns_barbed_plate", true)]
        [InlineData("thorns_barbed_plate thorns_barbed_plate", "thorns_barbed_plate", false)]
        public void TalentRanksKeepTheirLimitsAndTheRowAboveGates(string ranks, string legacy, bool expected)
        {
            AbilityBookData book = Book();
            // With no legacy talent the list is empty rather than null.
            book.legacy_talents = legacy == null ? new string[0] : new[] { legacy };
            // Checks the given ranks against the loaded book, whose legacy list was set just
            // above.
            Assert.Equal(expected, book.MeetsTalentRequirements(ranks.Split(' ')));
        }

        /// <summary>
        /// The eligible preview offers upgrade 3 to 4 at a 0.9 chance for 40 gold, with gearscore
        /// going from 10 to 11; the capped one sits at 10 of 10 with no target, chance, cost or
        /// gearscore, and gives a reason.
        /// </summary>
        private static ForgePreviewData Preview(bool eligible) => new ForgePreviewData
        {
            character_id = 1, item_id = 2, eligible = eligible, can_modify = true, maximum_upgrade = 10,
            current_upgrade = eligible ? 3 : 10, target_upgrade = eligible ? 4 : 0, success_chance = eligible ? 0.9f : 0f,
            reason = eligible ? null : "+10 is the forge's limit.", cost = new ForgeCostData { gold = eligible ? 40 : 0 },
            current_stats = new ItemStatsData { def = 2 }, target_stats = new ItemStatsData { def = 2.2f }, stat_change = new ItemStatsData(),
            current_gearscore = 10, target_gearscore = eligible ? 11 : 0,
        };

        [Fact]
        public void AForgePreviewOffersExactlyTheNextUpgradeOrNoneAtTheCap()
        {
            Assert.True(Preview(true).IsComplete);
            Assert.True(Preview(false).IsComplete);
            var breaks = new (string Name, bool Eligible, Action<ForgePreviewData> Change)[]
            {
                ("skips a level", true, preview => preview.target_upgrade = 5),
                ("no chance", true, preview => preview.success_chance = 0),
                ("free", true, preview => preview.cost.gold = 0),
                ("no gearscore gain", true, preview => preview.target_gearscore = 10),
                ("gains weapon damage", true, preview => preview.target_weapon = new ForgeWeaponData { minimum = 4, maximum = 7, power = 5.5f }),
                ("past the cap", true, preview => { preview.current_upgrade = 10; preview.target_upgrade = 11; }),
                ("locked without a reason", true, preview => preview.can_modify = false),
                ("below the cap", false, preview => preview.current_upgrade = 9),
                ("a chance at the cap", false, preview => preview.success_chance = 0.3f),
                ("a cost at the cap", false, preview => preview.cost.gold = 10),
                ("no reason at the cap", false, preview => preview.reason = null),
            };
            // Each tuple is unpacked into its name, which preview to start from, and the change to
            // apply.
            foreach (var (name, eligible, change) in breaks)
            {
                ForgePreviewData preview = Preview(eligible);
                change(preview);
                Assert.False(preview.IsComplete, name);
            }
        }

        [Theory]
        [InlineData(true, 4, "request", 2, 3, true)]
        [InlineData(false, 3, "request", 2, 3, true)]
        [InlineData(true, 3, "request", 2, 3, false)]
        [InlineData(false, 4, "request", 2, 3, false)]
        [InlineData(true, 4, "another", 2, 3, false)]
        [InlineData(true, 4, "request", 5, 3, false)]
        [InlineData(true, 5, "request", 2, 4, false)]
        public void AForgeResultMatchesOnlyItsOwnAttempt(bool succeeded, int newUpgrade, string requestId, int itemId, int currentUpgrade, bool expected)
        {
            var result = new ForgeAttemptData
            {
                item_id = itemId, request_id = requestId, succeeded = succeeded, current_upgrade = currentUpgrade, new_upgrade = newUpgrade,
                cost = new ForgeCostData { gold = 40 }, stats = new ItemStatsData { def = 2.2f }, gearscore = 11,
            };
            // Every row is checked against the same attempt: item 2, id "request", expected
            // upgrade 3; a success must report 4 and a failure 3, while another id, another item
            // or a current upgrade other than 3 fails.
            Assert.Equal(expected, result.Matches(new ForgeAttemptRequest { expected_upgrade = 3, request_id = "request" }, 2));
        }

        [Fact]
        public void ComparisonTonesFollowTheSignOfEachDifference()
        {
            var worn = new InventoryItemData { id = 1, slot = "weapon", atk = 9.5f, crit = 0.08f, gearscore = 20, weapon_damage = new DamageRangeData { minimum = 4, maximum = 7 } };
            var candidate = new InventoryItemData { id = 2, slot = "Weapon", atk = 12, crit = 0.05f, gearscore = 20.0005f, weapon_damage = new DamageRangeData { minimum = 5, maximum = 7 } };
            // Only real differences yield lines, each tone following the sign: minimum damage 5
            // against 4 gives +1, attack 12 against 9.5 gives +2.5, and crit 0.05 against 0.08
            // gives -3%; the equal maximum and the 0.0005 gearscore gap give none.
            Assert.Equal(new[] { ("+1 Minimum Base Damage", 1), ("+2.5 Attack", 1), ("-3% Crit Chance", -1) },
                ItemPresentation.Deltas(candidate, worn).Select(line => (line.Text, line.Tone)));
            // An item compared with itself gives no lines at all.
            Assert.Empty(ItemPresentation.Deltas(worn, worn));
        }

        [Theory]
        [InlineData("WEAPON", 1)]
        [InlineData("Armor", 3)]
        [InlineData("helmet", 0)]
        [InlineData("boots", 0)]
        public void EquipmentIsLookedUpBySlotName(string slot, int expected)
        {
            // The cases show that slot names match regardless of case, that "Armor" finds the
            // chestplate, and that the helmet row reads 0 through its item's default id.
            var equipment = new EquipmentData { weapon = new InventoryItemData { id = 1 }, chestplate = new InventoryItemData { id = 3 }, helmet = new InventoryItemData() };
            // The ?. and ?? turn a null result into 0 as well, so the boots row, with no item set,
            // also reads 0.
            Assert.Equal(expected, equipment.ForSlot(slot)?.id ?? 0);
        }
    }
}
