/*
 * The roster and recruit pages as their scenes build them, reached from a stored session: the
 * account's characters listed, one selected into Town, one deleted by its typed name, and a new
 * one recruited and listed.
 */
using System.Linq;
using Expedition.Client.Core;
using Expedition.Client.UI;
using TMPro;
using UnityEngine.UI;
using Xunit;

namespace Expedition.Client.Tests
{
    public sealed class RosterTests
    {
        private static RosterPageView OpenRoster(ClientRun run, string token, int cards = 1)
        {
            Pages.Register<RosterPagePresenter>(GameRoute.Roster);
            Pages.Register<RecruitPagePresenter>(GameRoute.Recruit);
            Pages.Register<TownPagePresenter>(GameRoute.Town);
            run.Boot(token);
            RosterPageView page = Pages.Find<RosterPageView>();
            // An empty roster is loaded once its empty message shows.
            run.Until(() => cards > 0 ? page.Cards.Count >= cards : Pages.Get<TextMeshProUGUI>(page, "stateMessage").text.StartsWith("No adventurers"));
            return page;
        }

        [Fact]
        public void TheRosterListsTheAccountsCharacters()
        {
            using var run = new ClientRun();
            string token = ClientRun.SignIn("lister");
            ClientRun.CreateCharacter(token, "Aria", "mage");
            ClientRun.CreateCharacter(token, "Bram", "rogue");
            RosterPageView page = OpenRoster(run, token, 2);
            Assert.Equal(new[] { "Aria", "Bram" }, page.Cards.Select(card => card.Character.name));
            Assert.True(Pages.Get<Button>(page, "recruitButton").interactable);
        }

        [Fact]
        public void SelectingACharacterRestoresItsActivityAndOpensTown()
        {
            using var run = new ClientRun();
            string token = ClientRun.SignIn("selector");
            int id = ClientRun.CreateCharacter(token, "Aria");
            RosterPageView page = OpenRoster(run, token);
            Pages.Click(page.Cards[0].Button);
            run.Until(() => run.At(GameRoute.Town));
            Assert.Equal(id, run.Session.SelectedCharacterId);
            Assert.False(run.Session.IsActivityLocked);
        }

        [Fact]
        public void DeletingNeedsTheExactName()
        {
            using var run = new ClientRun();
            string token = ClientRun.SignIn("deleter");
            ClientRun.CreateCharacter(token, "Aria");
            int kept = ClientRun.CreateCharacter(token, "Bram");
            RosterPageView page = OpenRoster(run, token, 2);
            Pages.Click(page.Cards[0].DeleteButton);
            Assert.True(page.DeleteDialogOpen);
            TMP_InputField name = Pages.Get<TMP_InputField>(page, "deleteName");
            Button confirm = Pages.Get<Button>(page, "confirmDeleteButton");
            name.text = "aria";
            Assert.False(confirm.Click());
            name.text = "Aria";
            Pages.Click(confirm);
            run.Until(() => page.Cards.Count == 1);
            Assert.Equal(kept, page.Cards[0].Character.id);
            Assert.False(page.DeleteDialogOpen);
            lock (run.Store.Sync) Assert.Equal(new[] { "Bram" }, run.Store.Characters.Values.Select(character => character.Name));
        }

        [Fact]
        public void RecruitingListsTheNewCharacter()
        {
            using var run = new ClientRun();
            RosterPageView roster = OpenRoster(run, ClientRun.SignIn("recruiter"), 0);
            Pages.Click(Pages.Get<Button>(roster, "recruitButton"));
            run.Until(() => run.At(GameRoute.Recruit));
            RecruitPageView recruit = Pages.Find<RecruitPageView>();
            Pages.Click(Pages.Get<Button>(recruit, "createButton"));
            Assert.Equal("Enter a name for your adventurer.", recruit.Message);
            Pages.Get<TMP_InputField>(recruit, "nameField").text = "Quill";
            Pages.Click(Pages.Get<Button>(recruit, "mageButton"));
            Pages.Click(Pages.Get<Button>(recruit, "createButton"));
            run.Until(() => run.At(GameRoute.Roster) && roster.Cards.Count == 1);
            Assert.Equal("Quill", roster.Cards[0].Character.name);
            Assert.Equal("mage", roster.Cards[0].Character.class_key);
        }
    }
}
