/*
 * Drives the roster screen. Render turns a character array into card views, and ShowState replaces
 * them with a message panel and an optional retry callback. Every player action leaves through a
 * public event and is not acted on here. Button listeners are added in OnEnable and removed in
 * OnDisable, and each enable starts with the delete overlay closed. Deletion takes two steps: a
 * card's delete request stores the character and opens the overlay, and DeleteConfirmed fires only
 * while the typed name matches exactly. LateUpdate reflows the grid when viewport width, view
 * height or UiText.Revision changes, and ApplyCardGrid records those values so an unchanged layout
 * is not recomputed every frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Expedition.Client.Core;

namespace Expedition.Client.UI
{
    /// <summary>Scrollable roster surface with recruit/delete actions.</summary>
    [DisallowMultipleComponent]
    public sealed class RosterPageView : MonoBehaviour
    {
        public event Action<CharacterData> CharacterSelected;
        public event Action<CharacterData> DeleteRequested;
        /// <summary>
        /// Carries the character and the text the player typed, and is raised only after that text
        /// has matched the name.
        /// </summary>
        public event Action<CharacterData, string> DeleteConfirmed;
        public event Action RecruitRequested;
        public event Action LogoutRequested;
        public event Action ExitRequested;
        public bool DeleteDialogOpen => deleteOverlay != null && deleteOverlay.activeSelf;
        /// <summary>
        /// The comparison is ordinal, so case and accents must match exactly: "aria" does not
        /// confirm "Aria". It is false whenever no deletion is pending.
        /// </summary>
        public bool CanConfirmDeletion => pendingDeletion != null &&
            deleteName != null && string.Equals(deleteName.text, pendingDeletion.name, StringComparison.Ordinal);
        public IReadOnlyList<RosterCardView> Cards => cards;
        public ScrollRect Scroll => scroll;
        public Button LogoutButton => logoutButton;
        public Button ExitButton => exitButton;

        [SerializeField] private ScrollRect scroll = null;
        [SerializeField] private RectTransform cardContent = null;
        [SerializeField] private GridLayoutGroup cardGrid = null;
        [SerializeField] private RosterCardView cardPrefab = null;
        [SerializeField] private GameObject statePanel = null;
        [SerializeField] private TextMeshProUGUI stateMessage = null;
        [SerializeField] private Button retryButton = null;
        [SerializeField] private Button recruitButton = null;
        [SerializeField] private Button logoutButton = null;
        [SerializeField] private Button exitButton = null;
        [SerializeField] private GameObject deleteOverlay = null;
        [SerializeField] private TextMeshProUGUI deletePrompt = null;
        [SerializeField] private TMP_InputField deleteName = null;
        [SerializeField] private TextMeshProUGUI deleteError = null;
        [SerializeField] private Button cancelDeleteButton = null;
        [SerializeField] private Button confirmDeleteButton = null;

        /// <summary>
        /// Cards currently under cardContent. ClearCards unsubscribes and destroys them before each
        /// rebuild.
        /// </summary>
        private readonly List<RosterCardView> cards = new List<RosterCardView>();
        private CharacterData pendingDeletion;
        /// <summary>
        /// Callback for the retry button. Only ShowState sets it, and Render clears it.
        /// </summary>
        private Action retry;
        /// <summary>
        /// The last measurements ApplyCardGrid laid out for. textRevision starts at -1 so the first
        /// LateUpdate always triggers a layout.
        /// </summary>
        private float lastWidth;
        private float lastHeight;
        private int textRevision = -1;
        /// <summary>
        /// Kept from Render so SetBusy can restore the recruit button without the roster.
        /// </summary>
        private bool recruitAllowed = true;

        private void OnEnable()
        {
            if (recruitButton != null) recruitButton.onClick.AddListener(Recruit);
            if (logoutButton != null) logoutButton.onClick.AddListener(Logout);
            if (exitButton != null) exitButton.onClick.AddListener(Exit);
            if (retryButton != null) retryButton.onClick.AddListener(Retry);
            if (cancelDeleteButton != null) cancelDeleteButton.onClick.AddListener(CloseDelete);
            if (confirmDeleteButton != null) confirmDeleteButton.onClick.AddListener(ConfirmDelete);
            if (deleteName != null) deleteName.onValueChanged.AddListener(RefreshDeleteConfirmation);
            // Discards any half-finished deletion each time the view is enabled and moves focus to
            // the recruit button.
            CloseDelete();
        }

        private void OnDisable()
        {
            if (recruitButton != null) recruitButton.onClick.RemoveListener(Recruit);
            if (logoutButton != null) logoutButton.onClick.RemoveListener(Logout);
            if (exitButton != null) exitButton.onClick.RemoveListener(Exit);
            if (retryButton != null) retryButton.onClick.RemoveListener(Retry);
            if (cancelDeleteButton != null) cancelDeleteButton.onClick.RemoveListener(CloseDelete);
            if (confirmDeleteButton != null) confirmDeleteButton.onClick.RemoveListener(ConfirmDelete);
            if (deleteName != null) deleteName.onValueChanged.RemoveListener(RefreshDeleteConfirmation);
        }

        private void LateUpdate()
        {
            float width = scroll != null && scroll.viewport != null ? scroll.viewport.rect.width : 0f;
            // A zero width makes ApplyCardGrid return early without storing it, so this check
            // keeps firing until the viewport has a size.
            if (!Mathf.Approximately(width, lastWidth) ||
                !Mathf.Approximately(((RectTransform)transform).rect.height, lastHeight) ||
                textRevision != UiText.Revision)
                ApplyCardGrid(width);
        }

        public void ShowState(string message, Action retryAction = null)
        {
            ClearCards();
            retry = retryAction;
            if (stateMessage != null) stateMessage.text = message ?? string.Empty;
            // A null or empty message hides the panel entirely. The retry button appears only when
            // a callback was given.
            if (statePanel != null) statePanel.SetActive(!string.IsNullOrEmpty(message));
            if (retryButton != null) retryButton.gameObject.SetActive(retryAction != null);
        }

        public void Render(CharacterData[] roster, int maxSlots, int selectedId)
        {
            ClearCards();
            retry = null;
            // A maxSlots of zero or less means no cap. With 4 characters and maxSlots 4,
            // recruiting is disabled; with 3 characters it stays enabled.
            recruitAllowed = maxSlots <= 0 || roster == null || roster.Length < maxSlots;
            if (recruitButton != null) recruitButton.interactable = recruitAllowed;
            if (roster != null)
                foreach (CharacterData character in roster)
                {
                    // Null entries and entries with a non-positive id are skipped, so they get no
                    // card and do not count against the empty state.
                    if (character == null || character.id <= 0 || cardPrefab == null || cardContent == null) continue;
                    RosterCardView card = Instantiate(cardPrefab, cardContent);
                    card.Render(character, selectedId == character.id);
                    card.Selected += SelectCharacter;
                    card.DeleteRequested += BeginDelete;
                    cards.Add(card);
                }
            // The empty message appears whenever no card was built, including when every entry was
            // skipped.
            if (statePanel != null) statePanel.SetActive(cards.Count == 0);
            if (stateMessage != null && cards.Count == 0)
                stateMessage.text = UiText.Get("frontdoor.roster_empty", "No adventurers have signed the ledger yet.");
            if (retryButton != null) retryButton.gameObject.SetActive(false);
            // Returns the list to the top, since 1 is the top position of a vertical ScrollRect.
            if (scroll != null) scroll.verticalNormalizedPosition = 1f;
            ApplyCardGrid(scroll != null && scroll.viewport != null ? scroll.viewport.rect.width : 0f);
            // Render must be called while this object is active, because StartCoroutine cannot
            // start on an inactive object.
            StartCoroutine(FocusFirstCard());
        }

        public void SetBusy(bool busy)
        {
            if (recruitButton != null) recruitButton.interactable = !busy && recruitAllowed;
            // Confirm needs both an idle view and a matching name. Cancel is blocked only while
            // busy.
            if (confirmDeleteButton != null)
                confirmDeleteButton.interactable = !busy && CanConfirmDeletion;
            if (cancelDeleteButton != null) cancelDeleteButton.interactable = !busy;
            foreach (RosterCardView card in cards)
                if (card != null) card.SetBusy(busy);
        }

        public void ShowDeleteError(string message)
        {
            if (deleteError != null) deleteError.text = message ?? string.Empty;
        }

        public void CloseDelete()
        {
            pendingDeletion = null;
            if (deleteOverlay != null) deleteOverlay.SetActive(false);
            // SetTextWithoutNotify clears the field without raising onValueChanged, so the button
            // state is refreshed explicitly two lines below.
            if (deleteName != null) deleteName.SetTextWithoutNotify(string.Empty);
            ShowDeleteError(string.Empty);
            RefreshDeleteConfirmation(string.Empty);
            if (EventSystem.current != null && recruitButton != null)
                EventSystem.current.SetSelectedGameObject(recruitButton.gameObject);
        }

        /// <summary>
        /// Handles a card's delete request. It opens the overlay for that character, clears earlier
        /// input, moves focus to the name field and then announces the request.
        /// </summary>
        private void BeginDelete(CharacterData character)
        {
            pendingDeletion = character;
            if (deleteOverlay != null) deleteOverlay.SetActive(true);
            if (deletePrompt != null)
                deletePrompt.text = UiText.Get("frontdoor.delete_confirmation",
                    "Delete {0}? This cannot be undone. Type the name exactly to continue.", character.name);
            if (deleteName != null) deleteName.SetTextWithoutNotify(string.Empty);
            ShowDeleteError(string.Empty);
            RefreshDeleteConfirmation(string.Empty);
            if (EventSystem.current != null && deleteName != null)
                EventSystem.current.SetSelectedGameObject(deleteName.gameObject);
            DeleteRequested?.Invoke(character);
        }

        private void ConfirmDelete()
        {
            // Checks the match again here instead of relying on the button state. The text passed
            // on is known to equal the character's name.
            if (CanConfirmDeletion) DeleteConfirmed?.Invoke(pendingDeletion, deleteName.text);
        }

        /// <summary>
        /// The value from onValueChanged is unused, because CanConfirmDeletion reads the field
        /// directly.
        /// </summary>
        private void RefreshDeleteConfirmation(string ignored)
        {
            if (confirmDeleteButton != null) confirmDeleteButton.interactable = CanConfirmDeletion;
        }
        private void SelectCharacter(CharacterData character) { CharacterSelected?.Invoke(character); }
        private void Recruit() { RecruitRequested?.Invoke(); }
        private void Logout() { LogoutRequested?.Invoke(); }
        private void Exit() { ExitRequested?.Invoke(); }
        private void Retry() { retry?.Invoke(); }

        private void ClearCards()
        {
            foreach (RosterCardView card in cards)
            {
                if (card == null) continue;
                card.Selected -= SelectCharacter;
                card.DeleteRequested -= BeginDelete;
                // Destroy takes effect at the end of the frame, so deactivating first removes the
                // card from view and from the grid layout at once.
                card.gameObject.SetActive(false);
                Destroy(card.gameObject);
            }
            cards.Clear();
        }

        private void ApplyCardGrid(float width)
        {
            if (cardGrid == null || width <= 0f) return;
            lastWidth = width;
            lastHeight = ((RectTransform)transform).rect.height;
            textRevision = UiText.Revision;
            // Usable width never drops below 240. For example, width 1000 with 40 of horizontal
            // padding leaves 960, giving 3 columns; width 700 leaves 660, giving 2; anything under
            // 580 gives 1.
            float usable = Mathf.Max(240f, width - cardGrid.padding.horizontal);
            int columns = usable >= 890f ? 3 : usable >= 580f ? 2 : 1;
            cardGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            // Columns are capped at the card count, so one or two cards are not spread across
            // empty columns. cellWidth below is still sized for the full column count.
            cardGrid.constraintCount = Mathf.Clamp(cards.Count, 1, columns);
            cardGrid.childAlignment = TextAnchor.UpperCenter;
            // Views shorter than 780 use compact cards with a base cell height of 450 instead of
            // 500.
            bool compact = ((RectTransform)transform).rect.height < 780f;
            float height = compact ? 450f : 500f;
            // With 960 usable, 3 columns and a spacing of 20, each cell is (960 - 40) / 3, about
            // 306.7 wide.
            float cellWidth = (usable - (columns - 1) * cardGrid.spacing.x) / columns;
            foreach (RosterCardView card in cards)
            {
                if (card == null) continue;
                card.SetCompact(compact);
                // Cell height grows to the tallest card's preferred height at this width, so every
                // cell shares one height and no card is clipped.
                height = Mathf.Max(height, card.PreferredHeight(cellWidth));
            }
            cardGrid.cellSize = new Vector2(cellWidth, height);
            // This only marks the content for rebuild; the reflow itself happens in the next
            // layout pass.
            LayoutRebuilder.MarkLayoutForRebuild(cardContent);
            FantasyControlFeedback.RevealAfterLayout(transform);
        }

        private IEnumerator FocusFirstCard()
        {
            // Waits one frame before choosing focus.
            yield return null;
            if (EventSystem.current == null) yield break;
            // Focuses the first Button found in the first card's children, or the recruit button
            // when the roster is empty.
            Button first = cards.Count > 0 ? cards[0].GetComponentInChildren<Button>() : recruitButton;
            if (first != null) EventSystem.current.SetSelectedGameObject(first.gameObject);
        }
    }
}
