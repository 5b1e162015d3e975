/*
 * On entry, sends the player to the roster when no character is selected. Otherwise it hooks the
 * two card buttons to navigation and sets their art. On leave, it removes the same handlers, so
 * that re-entering the page does not stack duplicate listeners.
 */
using Expedition.Client.Core;
using UnityEngine;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class TownPagePresenter : ReusablePagePresenter
    {
        [SerializeField] private TownPageView town;

        private SceneFlowController flow;

        protected override void EnterPage()
        {
            if (town == null)
            {
                Debug.LogError("Town uGUI scene is missing its serialized page view.");
                return;
            }

            // flow is stored here because the click handlers use it later, which means clicks
            // depend on EnterPage having run first.
            flow = SceneFlowController.Instance;
            // An id of zero or less counts as no character. The redirect returns before any
            // listener is added, so LeavePage then finds nothing of its own to remove.
            if (GameSession.Instance.SelectedCharacterId <= 0)
            {
                flow.Navigate(GameRoute.Roster);
                return;
            }

            town.ForayButton.onClick.AddListener(OpenForay);
            town.AdventureButton.onClick.AddListener(OpenAdventure);
            town.SetArt(
                QuaveZoVisualCatalog.BackgroundFor(GameRoute.Dungeons, null),
                QuaveZoVisualCatalog.AdventurePreview());
        }

        protected override void LeavePage()
        {
            if (town == null)
            {
                return;
            }

            town.ForayButton.onClick.RemoveListener(OpenForay);
            town.AdventureButton.onClick.RemoveListener(OpenAdventure);
        }

        private void OpenForay()
        {
            flow.Navigate(GameRoute.Dungeons);
        }

        private void OpenAdventure()
        {
            flow.Navigate(GameRoute.Adventure);
        }
    }
}
