/*
 * Runs the leaderboard page by turning the view's mode and row events into server requests and
 * sending the results back into the view. On entry it checks that a character is selected,
 * subscribes to the view, and loads rankings for the current mode. Each load opens a request scope
 * from the flow controller and drops its result if that scope is no longer current. This keeps an
 * older response from overwriting a newer mode switch or row click. Failed list loads offer a
 * retry that reloads the same mode, and failed detail loads show an inspector error plus a toast.
 */
#nullable disable
using System.Collections;
using Expedition.Client.Core;
using UnityEngine;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class LeaderboardPagePresenter : ReusablePagePresenter
    {
        [SerializeField] private GameShellView shell;
        [SerializeField] private LeaderboardPageView page;
        [SerializeField] private HoverTooltipView tooltip;

        private SceneFlowController flow;
        /// <summary>
        /// Always holds "level" or "gearscore" after the first load, and the retry callback reads
        /// it to reload that mode.
        /// </summary>
        private string mode = "level";
        /// <summary>
        /// Becomes true after the first successful render and never resets here, so later reloads
        /// leave the old rows on screen instead of the loading message until new entries arrive.
        /// </summary>
        private bool hasEntries;
        /// <summary>
        /// Counts list loads so only the latest one updates the rankings, even when a row click has
        /// since opened a newer request scope.
        /// </summary>
        private int listRequest;

        protected override void EnterPage()
        {
            // Returning here skips every subscription; LeavePage guards on a null page so leaving
            // still works.
            if (shell == null || page == null)
            {
                Debug.LogError("Leaderboard uGUI scene is missing its serialized shell or page view.");
                return;
            }

            flow = SceneFlowController.Instance;
            // An id of 0 or less counts as no selected character, so the player is sent to the
            // roster instead.
            if (GameSession.Instance.SelectedCharacterId <= 0)
            {
                flow.Navigate(GameRoute.Roster);
                return;
            }

            page.SetTooltip(tooltip);
            page.ModeSelected += SelectMode;
            page.CharacterSelected += SelectCharacter;
            StartCoroutine(LoadLeaderboard(mode));
        }

        protected override void LeavePage()
        {
            if (tooltip != null) tooltip.Hide(null);
            listRequest++;
            if (page == null) return;
            page.ModeSelected -= SelectMode;
            page.CharacterSelected -= SelectCharacter;
        }

        private void SelectMode(string selectedMode) => StartCoroutine(LoadLeaderboard(selectedMode));

        private void SelectCharacter(int characterId)
        {
            if (characterId <= 0) return;
            StartCoroutine(LoadPublicCharacter(characterId));
        }

        private IEnumerator LoadLeaderboard(string selectedMode)
        {
            // Any value other than exactly "gearscore" falls back to "level", so the query string
            // only ever carries one of those two modes.
            mode = selectedMode == "gearscore" ? "gearscore" : "level";
            page.SetMode(mode);
            page.ClearInspector();
            if (!hasEntries) page.ShowListState(UiText.Get("leaderboard.loading", "Loading rankings...", null));

            int request = ++listRequest;
            SceneRequestScope scope = flow.BeginRequestScope();
            ApiResult<LeaderboardResponse> result = null;
            yield return flow.Api.Get<LeaderboardResponse>("/leaderboards?mode=" + mode,
                scope, (value) => result = value);
            // A newer list load means this response is stale, so it is discarded without
            // touching the view.
            if (request != listRequest) yield break;

            if (result == null || !result.Succeeded || result.Value == null)
            {
                // The retry lambda reads the field when clicked; that is the mode just normalized,
                // unless another load has changed it since.
                page.ShowListState(Failure(result), () => StartCoroutine(LoadLeaderboard(mode)));
                yield break;
            }

            page.RenderEntries(result.Value.entries);
            hasEntries = true;
        }

        private IEnumerator LoadPublicCharacter(int characterId)
        {
            page.BeginInspection(characterId);
            SceneRequestScope scope = flow.BeginRequestScope();
            ApiResult<PublicCharacterResponse> result = null;
            yield return flow.Api.Get<PublicCharacterResponse>("/leaderboards/characters/" + characterId,
                scope, (value) => result = value);
            if (!scope.IsCurrent) yield break;

            // A successful response for a different character id is treated as a failure, so the
            // inspector never shows someone other than the clicked row.
            if (result == null || !result.Succeeded || result.Value == null ||
                result.Value.character == null || result.Value.character.character_id != characterId)
            {
                // A request that succeeded but held the wrong data gets the mismatch text; a
                // failed request gets the server's failure message.
                string failure = result != null && result.Succeeded
                    ? UiText.Get("leaderboard.response_mismatch", "The selected traveller could not be loaded. Please try again.", null)
                    : Failure(result);
                page.ShowInspectorError(failure);
                shell.ShowToast(failure);
                yield break;
            }

            page.RenderPublicCharacter(result.Value.character);
        }

        /// <summary>
        /// Prefers the message carried in the failure and uses the shared generic text when the
        /// result or its failure is null.
        /// </summary>
        private static string Failure<T>(ApiResult<T> result) where T : class
        {
            return result != null && result.Failure != null
                ? result.Failure.Message
                : UiText.Get("shared.request_failed", "The tavern messenger lost the trail. Please try again.", null);
        }
    }
}
