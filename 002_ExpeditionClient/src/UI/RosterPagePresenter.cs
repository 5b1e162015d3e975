/*
 * Runs the roster page. On entry it binds the view's events and loads the account's characters,
 * then renders them with the session's selected character marked, or shows the failure with a
 * retry. At most one request runs at a time, each under its own SceneRequestScope, and a result
 * whose scope went stale writes nothing. Selecting a character hands it to the flow controller,
 * whose restore then navigates; a confirmed deletion sends the typed name for the server to check
 * and reloads the list; recruit, logout and exit go to the flow controller.
 */
using System.Collections;
using Expedition.Client.Core;
using UnityEngine;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class RosterPagePresenter : ReusablePagePresenter
    {
        [SerializeField] private FrontDoorCanvasView canvas;
        [SerializeField] private RosterPageView page;

        private SceneFlowController flow;
        /// <summary>
        /// Set from the start of a load or deletion until its result arrives. Selection, deletion
        /// and recruiting ignore the player while it is set.
        /// </summary>
        private bool requestInFlight;

        protected override void EnterPage()
        {
            if (canvas == null || page == null)
            {
                Debug.LogError("Roster uGUI scene is missing its serialized canvas or page view.");
                return;
            }

            flow = SceneFlowController.Instance;
            canvas.SetRoute(GameRoute.Roster);
            page.CharacterSelected += Select;
            page.DeleteConfirmed += Delete;
            page.RecruitRequested += Recruit;
            page.LogoutRequested += Logout;
            page.ExitRequested += Exit;
            StartCoroutine(LoadRoster());
        }

        protected override void LeavePage()
        {
            requestInFlight = false;
            if (page == null) return;
            page.CharacterSelected -= Select;
            page.DeleteConfirmed -= Delete;
            page.RecruitRequested -= Recruit;
            page.LogoutRequested -= Logout;
            page.ExitRequested -= Exit;
        }

        private void Select(CharacterData character)
        {
            if (!requestInFlight) flow.TrySelectCharacter(character);
        }

        private void Delete(CharacterData character, string confirmation)
        {
            if (!requestInFlight) StartCoroutine(DeleteRoutine(character, confirmation));
        }

        private void Recruit()
        {
            if (!requestInFlight) flow.Navigate(GameRoute.Recruit);
        }

        private void Logout() => flow.TryLogout();
        private void Exit() => flow.ExitGame();

        private IEnumerator LoadRoster()
        {
            requestInFlight = true;
            page.SetBusy(true);
            SceneRequestScope scope = flow.BeginRequestScope();
            ApiResult<CharactersResponse> result = null;
            yield return flow.Api.Get<CharactersResponse>("/characters", scope, value => result = value);
            // Busy state is cleared before the scope check, so a superseded load still releases
            // the page's controls.
            requestInFlight = false;
            page.SetBusy(false);
            if (!scope.IsCurrent) yield break;

            if (result == null || !result.Succeeded || result.Value == null)
            {
                page.ShowState(Failure(result), Retry);
                yield break;
            }

            page.Render(result.Value.characters, result.Value.max_slots, GameSession.Instance.SelectedCharacterId);
        }

        private void Retry()
        {
            if (!requestInFlight) StartCoroutine(LoadRoster());
        }

        /// <summary>
        /// The server checks the typed name again. A refusal stays in the open dialog; a deletion
        /// closes it and reloads the list.
        /// </summary>
        private IEnumerator DeleteRoutine(CharacterData character, string confirmation)
        {
            requestInFlight = true;
            page.SetBusy(true);
            page.ShowDeleteError(string.Empty);
            SceneRequestScope scope = flow.BeginRequestScope();
            ApiResult<DeleteCharacterResponse> result = null;
            yield return flow.Api.Delete<DeleteCharacterResponse>("/characters/" + character.id,
                new DeleteCharacterRequest { confirmation_name = confirmation }, scope, value => result = value);
            requestInFlight = false;
            page.SetBusy(false);
            if (!scope.IsCurrent) yield break;

            if (result == null || !result.Succeeded || result.Value == null || result.Value.deleted_character_id != character.id)
            {
                page.ShowDeleteError(Failure(result));
                yield break;
            }

            page.CloseDelete();
            yield return LoadRoster();
        }

        private static string Failure<T>(ApiResult<T> result) where T : class
        {
            return result != null && result.Failure != null
                ? result.Failure.Message
                : UiText.Get("shared.request_failed", "The tavern messenger lost the trail. Please try again.");
        }
    }
}
