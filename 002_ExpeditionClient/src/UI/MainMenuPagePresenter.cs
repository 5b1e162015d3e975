/*
 * Connects the main menu view to scene navigation. On entering the page it sets the canvas route
 * to the main menu and subscribes to the view's play, options and exit events, forwarding them to
 * the scene flow controller as opening sign-in, opening options or exiting.
 */
using UnityEngine;
using Expedition.Client.Core;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class MainMenuPagePresenter : ReusablePagePresenter
    {
        [SerializeField] private FrontDoorCanvasView canvas;
        [SerializeField] private MainMenuPageView page;
        /// <summary>
        /// Taken from SceneFlowController.Instance when the page is entered; the handlers use this
        /// stored reference.
        /// </summary>
        private SceneFlowController flow;

        protected override void EnterPage()
        {
            // Without both serialized references it logs and subscribes nothing, so the menu
            // buttons raise events no one handles.
            if (canvas == null || page == null)
            {
                Debug.LogError("MainMenu uGUI scene is missing its serialized canvas or page view.");
                return;
            }

            flow = SceneFlowController.Instance;
            canvas.SetRoute(GameRoute.MainMenu);
            page.PlayRequested += OpenLogin;
            page.OptionsRequested += OpenOptions;
            page.ExitRequested += Exit;
        }

        protected override void LeavePage()
        {
            // Removes the same handlers EnterPage added, so each enter needs a matching leave to
            // avoid doubled handlers.
            if (page == null) return;
            page.PlayRequested -= OpenLogin;
            page.OptionsRequested -= OpenOptions;
            page.ExitRequested -= Exit;
        }

        private void OpenLogin() => flow.OpenLogin();
        private void OpenOptions() => flow.OpenOptions();
        private void Exit() => flow.ExitGame();
    }
}
