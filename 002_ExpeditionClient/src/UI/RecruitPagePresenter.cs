/*
 * Runs the recruit page. On entry it binds the view's create and back events. Create posts the
 * typed name and the chosen class once, under its own SceneRequestScope; a new character returns
 * the player to the roster, where it is listed, and a refusal shows the server's message. Back
 * returns to the roster unless a request is running.
 */
using System.Collections;
using Expedition.Client.Core;
using UnityEngine;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class RecruitPagePresenter : ReusablePagePresenter
    {
        [SerializeField] private FrontDoorCanvasView canvas;
        [SerializeField] private RecruitPageView page;

        private SceneFlowController flow;
        private bool requestInFlight;

        protected override void EnterPage()
        {
            if (canvas == null || page == null)
            {
                Debug.LogError("Recruit uGUI scene is missing its serialized canvas or page view.");
                return;
            }

            flow = SceneFlowController.Instance;
            canvas.SetRoute(GameRoute.Recruit);
            page.CreateRequested += Create;
            page.BackRequested += Back;
        }

        protected override void LeavePage()
        {
            requestInFlight = false;
            if (page == null) return;
            page.CreateRequested -= Create;
            page.BackRequested -= Back;
        }

        private void Create()
        {
            if (!requestInFlight) StartCoroutine(CreateRoutine());
        }

        private void Back()
        {
            if (!requestInFlight) flow.Navigate(GameRoute.Roster);
        }

        /// <summary>
        /// The name is trimmed and must not be empty before anything is sent; the server checks
        /// its other rules and the class.
        /// </summary>
        private IEnumerator CreateRoutine()
        {
            string name = page.CharacterName.Trim();
            if (name.Length == 0)
            {
                page.ShowMessage(UiText.Get("frontdoor.recruit_name_required", "Enter a name for your adventurer."));
                yield break;
            }

            requestInFlight = true;
            page.SetBusy(true);
            page.ShowMessage(string.Empty);
            SceneRequestScope scope = flow.BeginRequestScope();
            ApiResult<CharacterResponse> result = null;
            yield return flow.Api.Post<CharacterResponse>("/characters",
                new CreateCharacterRequest { name = name, class_key = page.ClassKey }, scope, value => result = value);
            requestInFlight = false;
            page.SetBusy(false);
            if (!scope.IsCurrent) yield break;

            if (result == null || !result.Succeeded || result.Value?.character == null || result.Value.character.id <= 0)
            {
                page.ShowMessage(result != null && result.Failure != null
                    ? result.Failure.Message
                    : UiText.Get("frontdoor.recruit_incomplete", "The adventurer could not be recruited. Please try again."));
                yield break;
            }

            flow.Navigate(GameRoute.Roster);
        }
    }
}
