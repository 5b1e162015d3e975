/*
 * Shows an ability book and a talent tree that edit one draft: the primary path, the equipped
 * loadout and the talent ranks, all copied from the last AbilityBookData passed to Render. Button
 * handlers change the draft only while CanEdit holds. They then rebuild or repaint the cards, the
 * control bar and the detail sheet, and raise DraftChanged. The owner listens for SaveRequested,
 * builds the payload with Request, and reports progress through ShowRequest, whose busy flag and
 * retry action lock editing. Layout is recomputed in LateUpdate whenever the root or the scroll
 * viewport changes size, and BuildCards runs before layout because card counts and rows drive the
 * sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    /// <summary>
    /// One view that holds two presentations of the same draft. pageIndex 0 is the basics page and
    /// pageIndex k, from 1 to the path count, is path k-1, so the book has one more page than there
    /// are paths.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class AbilityBookView : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI points, message, heading, footerHint;
        [SerializeField] private Button basicButton, saveButton, resetButton, retryButton;
        [SerializeField] private Button[] specializationButtons;
        [SerializeField] private ScrollRect scroll;
        [SerializeField] private RectTransform spread, bookSurface, treeSurface;
        [SerializeField] private GameObject talentBackdrop;
        [SerializeField] private Image footerBackground;
        [SerializeField] private RectTransform abilitiesContent;
        [SerializeField] private GridLayoutGroup abilityGrid;
        [SerializeField] private AbilityBookEntryView abilityPrefab;
        /// <summary>
        /// talentBranches and branchLabels are paired by index with book.specializations; paths
        /// beyond the shorter array get no branch.
        /// </summary>
        [SerializeField] private RectTransform[] talentBranches;
        [SerializeField] private TextMeshProUGUI[] branchLabels;
        [SerializeField] private TalentChoiceView talentPrefab;
        [SerializeField] private Button previousPage, nextPage;
        [SerializeField] private TextMeshProUGUI pageNumber;
        /// <summary>
        /// turnSheet is only visible during a page turn, and detailPane is moved between parents
        /// when the presentation changes.
        /// </summary>
        [SerializeField] private RectTransform turnSheet, detailPane, talentHeadingLabels;
        [SerializeField] private ScrollRect detailScroll;
        [SerializeField] private RawImage detailIcon;
        [SerializeField] private TextMeshProUGUI detailTitle, detailState, detailDescription, detailSynergy, detailSource, detailActionLabel;
        [SerializeField] private Button detailAction, detailRemove;
        [SerializeField] private RectTransform detailActions;

        /// <summary>
        /// SaveRequested fires only while the save button is interactable; DraftChanged fires after
        /// every draft edit or reset; TalentsRequested asks the owner to switch to the talent
        /// presentation.
        /// </summary>
        public event System.Action SaveRequested, DraftChanged, TalentsRequested;
        public Button SaveButton => saveButton;
        public Button DetailAction => detailAction;
        public Button RemovePointButton => detailRemove;
        [SerializeField] private Button choosePath;
        [SerializeField] private TextMeshProUGUI choosePathLabel;
        public Button ChoosePathButton => choosePath;
        public Button PreviousPage => previousPage;
        public Button NextPage => nextPage;
        public IReadOnlyList<AbilityBookEntryView> AbilityCards => abilityCards;
        public IReadOnlyList<TalentChoiceView> TalentCards => talentCards;
        public ScrollRect Scroll => scroll;
        public ScrollRect DetailScroll => detailScroll;
        public string Specialization => specialization;
        public Button BasicButton => basicButton;
        /// <summary>
        /// True only in book mode on page 0, where basic abilities are listed instead of a path's
        /// abilities.
        /// </summary>
        public bool IsBasicSection => !talentPresentation && pageIndex == 0;
        /// <summary>
        /// Maps the page to its path: page 2 reads specializations[1]. Returns null on the basics
        /// page, without data, or past the last path.
        /// </summary>
        public string BrowsedSpecialization => book == null || pageIndex <= 0 || pageIndex > book.specializations.Length ? null : book.specializations[pageIndex - 1].key;
        public string InspectedTalent => inspectedTalent;
        public AbilityBookData Book => book;
        public bool IsTalentPresentation => talentPresentation;
        public bool IsBusy => busy;

        /// <summary>
        /// Equipped order matters, so a reordered but otherwise equal loadout counts as a change.
        /// Talents are compared after sorting, so only how many copies of each key there are (its
        /// rank) matters. Example: draft [b, a, a] against saved [a, b, a] is unchanged, while [a,
        /// b] against [a, a, b] differs.
        /// </summary>
        public bool HasChanges => book != null &&
                                  (specialization != book.specialization ||
                                   !equipped.SequenceEqual(book.equipped) ||
                                   !talents.OrderBy(key => key).SequenceEqual(book.talents.OrderBy(key => key)));

        /// <summary>
        /// Hold only the cards of the current page, or of the whole tree in talent mode; BuildCards
        /// replaces them and ReleaseCards empties them.
        /// </summary>
        private List<AbilityBookEntryView> abilityCards = new List<AbilityBookEntryView>();
        private List<TalentChoiceView> talentCards = new List<TalentChoiceView>();
        /// <summary>
        /// The draft loadout of ability ids, seeded from book.equipped. EditInspected toggles ids,
        /// so each id appears at most once.
        /// </summary>
        private readonly List<string> equipped = new List<string>();
        /// <summary>
        /// The draft talent ranks: each occurrence of a key is one invested point, so a talent at
        /// rank 3 appears three times.
        /// </summary>
        private readonly List<string> talents = new List<string>();
        /// <summary>
        /// Keeps the exact delegates added in Awake so OnDestroy can remove the same instances.
        /// </summary>
        private readonly List<UnityEngine.Events.UnityAction> specListeners = new List<UnityEngine.Events.UnityAction>();
        private AbilityBookData book;
        private string specialization, inspectedTalent, inspectedAbility;
        /// <summary>
        /// focusDetailAfterFrame is -1 while no deferred focus is pending. Otherwise it holds the
        /// frame from which LateUpdate may move focus to the detail scrollbar.
        /// </summary>
        private int pageIndex, focusDetailAfterFrame = -1;
        private bool talentPresentation, busy;
        /// <summary>
        /// Captured the first time a presentation is applied, so switching modes restores the
        /// authored footer colour instead of compounding the alpha change.
        /// </summary>
        private Color? bookFooterColor;
        /// <summary>
        /// Sizes stored by ApplyLayout; LateUpdate compares against them to detect a resize.
        /// </summary>
        private Vector2 lastSize, lastViewportSize;
        /// <summary>
        /// Non-null while a failed request can be retried; its presence alone blocks editing
        /// through CanEdit.
        /// </summary>
        private Action retry;
        private Tween turning;
        private GameObject lastBookSelection;
        /// <summary>
        /// Editing needs loaded data that allows changes, no request in flight and no pending
        /// retry.
        /// </summary>
        private bool CanEdit => book != null && book.can_modify && !busy && retry == null;

        private void Awake()
        {
            // Control captions are fitted once here. The two paging labels are then forced onto
            // one line.
            foreach (Button control in new[] { saveButton, resetButton, previousPage, nextPage, detailAction, detailRemove, choosePath })
                FantasyUiTheme.FitControlCaption(control);
            foreach (Button page in new[] { previousPage, nextPage })
            {
                // Paging labels are found by the child name Label; a button without one is
                // skipped.
                var label = page == null ? null : page.transform.Find("Label")?.GetComponent<TMP_Text>();
                if (label == null) continue;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                // Raises the width adjustment to at least 10 without lowering a larger authored
                // value.
                label.characterWidthAdjustment = Mathf.Max(label.characterWidthAdjustment, 10);
            }
            if (saveButton) saveButton.onClick.AddListener(Save);
            if (resetButton) resetButton.onClick.AddListener(ResetDraft);
            if (retryButton) retryButton.onClick.AddListener(Retry);
            if (basicButton) basicButton.onClick.AddListener(BrowseBasics);
            if (previousPage) previousPage.onClick.AddListener(Previous);
            if (nextPage) nextPage.onClick.AddListener(Next);
            if (detailAction) detailAction.onClick.AddListener(EditInspected);
            if (detailRemove) detailRemove.onClick.AddListener(RemoveInspectedPoint);
            if (choosePath) choosePath.onClick.AddListener(ChooseInspectedPath);
            // Each path button browses to page index + 1 because page 0 is the basics page. The
            // index is copied into capture so each closure keeps its own value instead of the
            // final loop value.
            for (var index = 0; index < (specializationButtons ?? Array.Empty<Button>()).Length; index += 1)
            {
                var capture = index;
                UnityEngine.Events.UnityAction listener = () => Browse(capture + 1);
                specListeners.Add(listener);
                if (specializationButtons[index]) specializationButtons[index].onClick.AddListener(listener);
            }
            // The sheet stays hidden until TurnPage shows it.
            if (turnSheet) turnSheet.gameObject.SetActive(false);
            // Applies the serialized default mode so surfaces, heading and detail layout agree
            // before any data arrives.
            SetTalentPresentation(talentPresentation);
            RenderControls();
        }

        private void OnDestroy()
        {
            if (saveButton) saveButton.onClick.RemoveListener(Save);
            if (resetButton) resetButton.onClick.RemoveListener(ResetDraft);
            if (retryButton) retryButton.onClick.RemoveListener(Retry);
            // Kills any running page-turn tween before the object goes away.
            StopPageTurn();
            if (basicButton) basicButton.onClick.RemoveListener(BrowseBasics);
            if (previousPage) previousPage.onClick.RemoveListener(Previous);
            if (nextPage) nextPage.onClick.RemoveListener(Next);
            if (detailAction) detailAction.onClick.RemoveListener(EditInspected);
            if (detailRemove) detailRemove.onClick.RemoveListener(RemoveInspectedPoint);
            if (choosePath) choosePath.onClick.RemoveListener(ChooseInspectedPath);
            // Walks specListeners rather than the button array, so only indices that received a
            // listener in Awake are visited.
            for (var index = 0; index < specListeners.Count; index += 1)
                if (specializationButtons[index]) specializationButtons[index].onClick.RemoveListener(specListeners[index]);
            // Unsubscribes and destroys any remaining cards.
            ReleaseCards();
        }

        private void LateUpdate()
        {
            // Layout is recomputed only when the root rect or the scroll viewport differs from the
            // sizes ApplyLayout last stored.
            if (((RectTransform)transform).rect.size != lastSize || (scroll != null && scroll.viewport != null && scroll.viewport.rect.size != lastViewportSize)) ApplyLayout();
            RevealBookSelection();
            // The deferred focus runs once its target frame arrives, and it is cleared before
            // acting so it never repeats.
            if (focusDetailAfterFrame < 0 || Time.frameCount < focusDetailAfterFrame) return;
            focusDetailAfterFrame = -1;
            var inspected = InspectedControl();
            var current = EventSystem.current;
            var detailScrollbar = detailScroll != null ? detailScroll.verticalScrollbar : null;
            // Focus moves to the detail scrollbar only if the player is still on the inspected
            // card and the scrollbar is active and interactable; any other selection made in
            // between is left alone.
            if (inspected != null && current != null && current.currentSelectedGameObject == inspected.gameObject &&
                detailScrollbar != null && detailScrollbar.IsActive() && detailScrollbar.IsInteractable())
                detailScrollbar.Select();
        }

        /// <summary>
        /// Checks interactable again, so a click delivered while saving is disabled cannot raise
        /// SaveRequested.
        /// </summary>
        private void Save() { if (saveButton != null && saveButton.interactable) SaveRequested?.Invoke(); }
        private void Retry() { retry?.Invoke(); }

        private void OnDisable()
        {
            // Clears the pending focus and the remembered selection so the reveal check runs again
            // after re-enabling; also stops the page turn and this object's audio.
            focusDetailAfterFrame = -1;
            lastBookSelection = null;
            StopPageTurn();
            GetComponent<FantasyAudioPlayer>()?.Stop();
        }

        private void RevealBookSelection()
        {
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            // Acts only when the selection changes, so the player can still scroll freely while a
            // card stays selected.
            if (selected == lastBookSelection) return;
            lastBookSelection = selected;
            // Only selections inside the scroll content are brought into view.
            if (selected == null || scroll == null || !selected.transform.IsChildOf(scroll.content)) return;

            // Forces pending canvas layout so the bounds below use current positions.
            Canvas.ForceUpdateCanvases();
            // hiddenDistance is how far the content can scroll; at zero or below everything fits
            // and nothing moves.
            var hiddenDistance = scroll.content.rect.height - scroll.viewport.rect.height;
            if (hiddenDistance <= 0) return;
            var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(scroll.viewport, selected.transform);
            var viewport = scroll.viewport.rect;
            // correction is the shift that brings the selection fully into view: positive when it
            // sticks out below the viewport, negative when it sticks out above.
            var correction = bounds.min.y < viewport.yMin ? viewport.yMin - bounds.min.y
                : bounds.max.y > viewport.yMax ? viewport.yMax - bounds.max.y : 0f;
            if (correction == 0) return;
            scroll.StopMovement();
            // Converts pixels to normalized position, where 1 is the top. Example: content 1000
            // high and viewport 400 leave 600 hidden; a card 60 below the viewport gives
            // correction 60, so the position drops by 0.1 and the list scrolls down.
            scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition - correction / hiddenDistance);
        }
        /// <summary>
        /// Previous and Next step by one page; Browse ignores an index outside the first and last
        /// pages.
        /// </summary>
        private void BrowseBasics() { Browse(0); }
        private void Previous() { Browse(pageIndex - 1); }
        private void Next() { Browse(pageIndex + 1); }

        public void SetTalentPresentation(bool value)
        {
            // Cancels deferred focus and any page turn because the cards they refer to are rebuilt
            // below.
            focusDetailAfterFrame = -1;
            StopPageTurn();
            talentPresentation = value;
            if (bookSurface != null) bookSurface.gameObject.SetActive(!value);
            if (treeSurface != null) treeSurface.gameObject.SetActive(value);
            if (talentBackdrop != null) talentBackdrop.SetActive(value);
            if (footerBackground != null)
            {
                // Stores the authored colour only once, on the first call.
                bookFooterColor ??= footerBackground.color;
                var footerColor = bookFooterColor.Value;
                // Talent mode uses the stored colour at 0.65 alpha; book mode restores it
                // unchanged.
                if (value) footerColor.a = 0.65f;
                footerBackground.color = footerColor;
            }
            if (detailPane != null)
            {
                // The detail pane sits under the root in talent mode and under the spread in book
                // mode. It is moved only when its parent differs, and SetParent with false keeps
                // its local layout values.
                var owner = value ? transform : spread;
                if (owner != null && detailPane.parent != owner)
                {
                    detailPane.SetParent(owner, false);
                    // Placing the pane directly after the scroll view makes it draw above the
                    // tree.
                    if (value && scroll != null) detailPane.SetSiblingIndex(scroll.transform.GetSiblingIndex() + 1);
                }
            }
            ArrangeDetailHeading(value);
            // The heading names the active presentation through localized text with fallbacks.
            if (heading != null) heading.text = value ? UiText.Get("shared.route.talents", "Talents") : UiText.Get("shared.route.book", "Ability Book");
            // Rebuilds the cards for the new mode; RenderControls then refreshes counts, tabs and
            // paging and repaints the detail sheet.
            BuildCards();
            RenderControls();
        }

        /// <summary>
        /// The detail portrait belongs to its talent's reading order. Choice-card presentation
        /// hands the heading labels to a talent-only column without disturbing the ability
        /// reader, which keeps the same labels beneath the portrait.
        /// </summary>
        private void ArrangeDetailHeading(bool talentMode)
        {
            // All four objects are needed. The book heading is the parent of the label column, and
            // the detail content is the parent of the book heading.
            if (talentHeadingLabels == null || detailIcon == null || detailTitle == null || detailState == null) return;
            var bookHeading = talentHeadingLabels.parent;
            var detailContent = bookHeading.parent;
            var portrait = detailIcon.transform.parent;
            if (talentMode)
            {
                // Talent mode puts the portrait first in the heading row, moves title and state
                // into the label column, and moves the synergy text to the end of its parent.
                bookHeading.gameObject.SetActive(true);
                portrait.SetParent(bookHeading, false);
                portrait.SetAsFirstSibling();
                detailTitle.transform.SetParent(talentHeadingLabels, false);
                detailState.transform.SetParent(talentHeadingLabels, false);
                if (detailSynergy != null) detailSynergy.transform.SetAsLastSibling();
            }
            else
            {
                // Book mode restores title, portrait and state as the first three children of the
                // detail content, moves the source text to the end, and hides the heading row.
                detailTitle.transform.SetParent(detailContent, false);
                portrait.SetParent(detailContent, false);
                detailState.transform.SetParent(detailContent, false);
                detailTitle.transform.SetSiblingIndex(0);
                portrait.SetSiblingIndex(1);
                detailState.transform.SetSiblingIndex(2);
                if (detailSource != null) detailSource.transform.SetAsLastSibling();
                bookHeading.gameObject.SetActive(false);
            }
        }

        public void Render(AbilityBookData value)
        {
            focusDetailAfterFrame = -1;
            StopPageTurn();
            // Incomplete data counts as no data: every control clears and editing stays off.
            book = value != null && value.IsComplete ? value : null;
            // Always reopens on the basics page with nothing inspected; BuildCards, reached
            // through ResetDraft, then picks the first card.
            pageIndex = 0;
            inspectedAbility = null;
            inspectedTalent = null;
            ResetDraft();
            // Returns the list to its top.
            if (scroll != null) scroll.verticalNormalizedPosition = 1f;
        }

        public void ShowRequest(string text, bool inFlight, Action retryAction = null)
        {
            // inFlight marks a request in progress. A non-null retryAction keeps editing locked
            // until a later call passes none.
            busy = inFlight;
            retry = retryAction;
            // Null text clears the message.
            if (message != null) message.text = text ?? string.Empty;
            RenderControls();
            // Cards and detail are repainted because their interactable states depend on CanEdit.
            RenderCards();
            RenderDetail();
        }

        public AbilityBookRequest Request(string requestId)
        {
            // Returns null without data. The arrays are copies, so later draft edits do not change
            // a request already handed off; the saved revision goes with it as expected_revision.
            return book == null ? null : new AbilityBookRequest
            {
                specialization = specialization,
                equipped = equipped.ToArray(),
                talents = talents.ToArray(),
                expected_revision = book.revision,
                request_id = requestId
            };
        }

        private void ResetDraft()
        {
            // Discards draft edits by copying the saved path, loadout and ranks back. With no data
            // the draft is empty and specialization is null.
            specialization = book != null ? book.specialization : null;
            equipped.Clear();
            talents.Clear();
            if (book != null)
            {
                equipped.AddRange(book.equipped);
                talents.AddRange(book.talents);
            }
            // Rebuilds so card states and the inspected item match the restored draft before
            // DraftChanged is raised.
            BuildCards();
            RenderControls();
            DraftChanged?.Invoke();
        }
        public void Browse(int index)
        {
            // Valid indices run from 0 to the path count inclusive. The current page is ignored,
            // so no page turn plays.
            if (book == null || index < 0 || index > book.specializations.Length || index == pageIndex) return;
            pageIndex = index;
            // Clearing the inspected ability lets BuildCards pick the new page's first card.
            inspectedAbility = null;
            BuildCards();
            RenderControls();
            // The turn animation plays only in book mode, only with a sheet assigned, and only
            // while this component is active and enabled.
            if (!talentPresentation && turnSheet != null && isActiveAndEnabled) TurnPage();
        }

        private void TurnPage()
        {
            StopPageTurn();
            // Stops this object's player before the page sound starts.
            GetComponent<FantasyAudioPlayer>()?.Stop();
            FantasyAudioPlayer.Play(this, "book_page");
            // The sheet starts folded to zero width.
            turnSheet.localScale = new Vector3(0f, 1f, 1f);
            turnSheet.gameObject.SetActive(true);
            // Tweens progress from 0 to 1 over 0.24 seconds; SetUpdate(true) makes it ignore time
            // scale. The x scale follows sin(progress·π), so the sheet opens to full width at the
            // midpoint and folds back to zero. Example: progress 0.25 gives scale about 0.71.
            turning = DOTween.To(() => 0f, progress =>
                    turnSheet.localScale = new Vector3(Mathf.Sin(progress * Mathf.PI), 1f, 1f), 1f, 0.24f)
                .SetUpdate(true).SetEase(Ease.Linear)
                .OnComplete(StopPageTurn);
        }

        private void StopPageTurn()
        {
            // Kill(false) ends the tween without firing OnComplete. The method is also the
            // completion handler, so it runs after a natural finish too.
            turning?.Kill(false);
            turning = null;
            if (turnSheet != null)
            {
                // Resets the sheet to full scale and hides it whether or not a tween was running.
                turnSheet.localScale = Vector3.one;
                turnSheet.gameObject.SetActive(false);
            }
        }

        public void SelectSpecialization(int index)
        {
            // index is a position in book.specializations, so a negative index, including -1 from
            // a failed lookup, is ignored.
            if (!CanEdit || index < 0 || index >= book.specializations.Length) return;
            var selected = book.specializations[index];
            // Choosing the current primary path does nothing and raises no event.
            if (selected.key == specialization) return;
            specialization = selected.key;
            // Jumps to that path's page (index + 1) without playing a page turn.
            pageIndex = index + 1;
            BuildCards();
            RenderControls();
            DraftChanged?.Invoke();
        }

        private void ChooseInspectedPath()
        {
            // In book mode the button only asks the owner to open the talent presentation.
            if (!talentPresentation)
            {
                TalentsRequested?.Invoke();
                return;
            }
            var talent = book?.talent_choices.FirstOrDefault(entry => entry.key == inspectedTalent);
            // In talent mode it makes the inspected talent's path primary, through the same checks
            // as a direct selection.
            if (talent != null)
                SelectSpecialization(Array.FindIndex(book.specializations,
                    entry => entry.key == talent.specialization));
        }

        /// <summary>
        /// Equips or unequips only the inspected page. A full slot blocks the equip action
        /// without moving another card; the player must remove an existing page explicitly.
        /// </summary>
        private void EditInspected()
        {
            if (!CanEdit) return;
            if (talentPresentation)
            {
                // One call adds exactly one rank; CanInvest checks points, rank cap and row rules
                // with that rank included.
                var talent = book.talent_choices.FirstOrDefault(entry => entry.key == inspectedTalent);
                if (talent == null || !CanInvest(talent)) return;
                talents.Add(talent.key);
            }
            else
            {
                var entry = book.abilities.FirstOrDefault(value => value.id == inspectedAbility);
                // Basic and locked abilities are never equipped or removed here.
                if (entry == null || entry.basic || !entry.unlocked) return;

                // Unequipping is always allowed and frees a slot in that category.
                if (equipped.Contains(entry.id)) equipped.Remove(entry.id);
                else
                {
                    // Anything whose category is not "attack" is counted against the utility
                    // slots.
                    var slots = entry.category == "attack" ? book.ability_slots.attack : book.ability_slots.utility;
                    // Counts equipped abilities of the same category by looking each id up in
                    // book.abilities. Example: with 2 attack slots and two attack abilities
                    // equipped, a third is refused and nothing is swapped out.
                    if (equipped.Count(id => book.abilities.First(ability => ability.id == id).category == entry.category) >= slots)
                        return;
                    equipped.Add(entry.id);
                }
            }

            // Views are repainted before DraftChanged so listeners see a state that matches the
            // screen.
            RenderCards();
            RenderControls();
            RenderDetail();
            DraftChanged?.Invoke();
        }

        private bool CanInvest(TalentChoiceData value)
        {
            // Three limits: total ranks below points_earned, this key's rank below max_rank, and
            // the book's requirement check passing on the draft plus one more copy of the key.
            // Example: 5 points earned and 5 ranks held means no further rank.
            return CanEdit && talents.Count < book.points_earned
                && talents.Count(other => other == value.key) < value.max_rank
                && book.MeetsTalentRequirements(talents.Concat(new[] { value.key }));
        }
        private bool CanRemove(TalentChoiceData value)
        {
            // Only held talents can lose a rank, and only while editing is allowed.
            if (!CanEdit || !talents.Contains(value.key)) return false;
            var remaining = new List<string>(talents);
            // List.Remove drops only the first copy, so this tests removing one rank; it is
            // refused if the remaining ranks would break another talent's requirement.
            remaining.Remove(value.key);
            return book.MeetsTalentRequirements(remaining);
        }

        private void RemoveInspectedPoint()
        {
            var value = book?.talent_choices.FirstOrDefault(entry => entry.key == inspectedTalent);
            // Removing points exists only in talent mode.
            if (!talentPresentation || value == null || !CanRemove(value)) return;
            talents.Remove(value.key);
            RenderCards();
            RenderControls();
            RenderDetail();
            DraftChanged?.Invoke();
        }

        private int PreviousRowPoints(TalentChoiceData value)
        {
            // Counts ranks, not distinct talents, in the row directly above within the same path.
            // Example: for a row-2 talent, ranks [x, x, y] where x and y are row-1 talents of that
            // path give 3.
            return talents.Count(key => book.talent_choices.Any(other => other.key == key && other.specialization == value.specialization && other.row == value.row - 1));
        }

        private bool RowAvailable(TalentChoiceData value)
        {
            // Row 0 is always open. A legacy talent that is still held stays open whatever the row
            // above holds. Otherwise the row above must reach required_previous_points.
            return value.row == 0 || (book.legacy_talents.Contains(value.key) && talents.Contains(value.key)) || PreviousRowPoints(value) >= value.required_previous_points;
        }

        private void InspectAbility(AbilityBookEntryData value)
        {
            // Card selection handler: repaints cards for the selection marker, then the detail
            // sheet, then restarts its reading position.
            inspectedAbility = value.id;
            RenderCards();
            RenderDetail();
            BeginDetailReading();
        }

        private void InspectTalent(TalentChoiceData value)
        {
            // Same sequence as InspectAbility, for the talent tree.
            inspectedTalent = value.key;
            RenderCards();
            RenderDetail();
            BeginDetailReading();
        }

        /// <summary>
        /// Retargeting a card changes the meaning of the Detail sheet without moving this
        /// fixed panel. The deferred focus lets the pointer activation event finish, after
        /// which the selected page or talent begins from the top of its own text.
        /// </summary>
        private void BeginDetailReading()
        {
            if (detailScroll == null) return;
            detailScroll.StopMovement();
            detailScroll.verticalNormalizedPosition = 1f;
            // Waiting two frames lets the click's own selection handling finish before LateUpdate
            // checks it.
            focusDetailAfterFrame = Time.frameCount + 2;
        }

        /// <summary>
        /// Looks up the card control for the inspected ability or talent without relying on
        /// cached references across rebuilds or page changes.
        /// </summary>
        private Selectable InspectedControl()
        {
            if (talentPresentation)
            {
                var talentView = talentCards.FirstOrDefault(value => value.Talent.key == inspectedTalent);
                // Returns null when no card matches, such as before the first build or after a
                // rebuild on an empty page.
                return talentView != null ? talentView.Button : null;
            }

            var abilityView = abilityCards.FirstOrDefault(value => value.Entry.id == inspectedAbility);
            return abilityView != null ? abilityView.SelectButton : null;
        }

        private void ConfigureDetailNavigation()
        {
            var scrollbar = detailScroll != null ? detailScroll.verticalScrollbar : null;
            if (scrollbar == null) return;
            var inspected = InspectedControl();
            // Right from the scrollbar goes to the first action that is active and interactable,
            // in the order main action, remove point, choose path. With none it falls back to the
            // inspected card.
            var primary = detailAction != null && detailAction.IsActive() && detailAction.IsInteractable() ? detailAction
                : detailRemove != null && detailRemove.IsActive() && detailRemove.IsInteractable() ? detailRemove
                : choosePath != null && choosePath.IsActive() && choosePath.IsInteractable() ? choosePath : inspected;
            // Explicit mode means the scrollbar reaches only these two targets sideways.
            scrollbar.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnLeft = inspected, selectOnRight = primary };
        }

        private void BuildCards()
        {
            // Old cards are always released first, so each build reflects only the current mode
            // and page.
            ReleaseCards();
            // Without data only the detail sheet is cleared; no layout runs.
            if (book == null) { RenderDetail(); return; }
            if (!talentPresentation)
            {
                // The basics page lists basic abilities; a path page lists that path's non-basic
                // abilities.
                foreach (var entry in book.abilities.Where(entry => IsBasicSection ? entry.basic : !entry.basic && entry.specialization == BrowsedSpecialization))
                {
                    var card = Instantiate(abilityPrefab, abilitiesContent);
                    card.Selected += InspectAbility;
                    abilityCards.Add(card);
                    card.Render(entry, equipped.Contains(entry.id), true);
                }
                // Keeps the inspected ability if it is on this page, otherwise falls back to the
                // first card, or null on an empty page.
                if (inspectedAbility == null || abilityCards.All(card => card.Entry.id != inspectedAbility))
                    inspectedAbility = abilityCards.FirstOrDefault()?.Entry.id;
            }
            else
            {
                for (var index = 0; index < book.specializations.Length && index < talentBranches.Length; index += 1)
                {
                    var branch = talentBranches[index];
                    if (branchLabels[index] != null)
                    {
                        branchLabels[index].text = book.specializations[index].label;
                        // Labels use the same path colour as the tree connectors.
                        branchLabels[index].color = TalentTreeGraphic.PathColor(book.specializations[index].key);
                    }
                    var values = book.talent_choices.Where(entry => entry.specialization == book.specializations[index].key).ToArray();
                    // The deepest row in this path; 0 for an empty path.
                    var maxRow = values.Length == 0 ? 0 : values.Max(value => value.row);
                    // Here row indexes the path's talents, one card per talent, not a tree row.
                    for (var row = 0; row < values.Length; row += 1)
                    {
                        var card = Instantiate(talentPrefab, branch);
                        card.Selected += InspectTalent;
                        talentCards.Add(card);
                        // The rank shown is the number of copies of the key in the draft.
                        card.Render(values[row], talents.Count(key => key == values[row].key), true, RowAvailable(values[row]));
                        var rect = (RectTransform)card.transform;
                        var sameRow = values.Where(value => value.row == values[row].row).ToArray();
                        // Horizontal anchor within the branch: a lone card centres at 0.5 and
                        // three or more spread evenly from 0.13 to 0.87. Example: three cards in
                        // one row land at 0.13, 0.50 and 0.87.
                        var horizontal = sameRow.Length == 1 ? 0.5f : Mathf.Lerp(0.13f, 0.87f, (float)Array.IndexOf(sameRow, values[row]) / (sameRow.Length - 1));
                        // Two cards in a row are placed at 0.30 and 0.70 instead of the wider
                        // spread.
                        if (sameRow.Length == 2) horizontal = Array.IndexOf(sameRow, values[row]) == 0 ? 0.30f : 0.70f;
                        // The vertical anchor runs from 0.72 for row 0 to 0.12 for the deepest
                        // row, and Max(1, maxRow) avoids dividing by zero. Example: maxRow 2 puts
                        // row 1 at 0.42. ApplyLayout later recomputes the vertical anchor from
                        // measured heights.
                        var position = new Vector2(horizontal, Mathf.Lerp(0.72f, 0.12f, (float)values[row].row / Mathf.Max(1, maxRow)));
                        rect.anchorMax = position;
                        rect.anchorMin = position;
                        rect.pivot = new Vector2(0.5f, 0.5f);
                        // With equal anchors and a centred pivot, the card centre sits exactly on
                        // the anchor point.
                        rect.anchoredPosition = Vector2.zero;
                    }
                    var graphic = branch.GetComponent<TalentTreeGraphic>();
                    if (graphic != null)
                    {
                        // Connectors use the path colour at 0.55 alpha and link only this path's
                        // cards.
                        var connectorColor = TalentTreeGraphic.PathColor(book.specializations[index].key);
                        connectorColor.a = 0.55f;
                        graphic.color = connectorColor;
                        graphic.SetNodes(talentCards.Where(card => card.Talent.specialization == book.specializations[index].key).Select(card => (RectTransform)card.transform));
                    }
                }
                // Keeps a still-valid inspected talent; otherwise it picks the primary path's
                // first talent, or null if there is none.
                if (inspectedTalent == null || book.talent_choices.All(entry => entry.key != inspectedTalent))
                    inspectedTalent = book.talent_choices.FirstOrDefault(entry => entry.specialization == specialization)?.key;
            }
            // Repaints states, fills the detail sheet, then lays everything out for the new card
            // set.
            RenderCards();
            RenderDetail();
            ApplyLayout();
        }

        private void ReleaseCards()
        {
            // Unsubscribes so a destroyed card cannot call back. Deactivating first matters
            // because Destroy only takes effect at the end of the frame, and an inactive card
            // stops affecting layout and selection at once. Null entries are skipped.
            foreach (var card in abilityCards.Where(card => card != null)) { card.Selected -= InspectAbility; card.gameObject.SetActive(false); Destroy(card.gameObject); }
            foreach (var card in talentCards.Where(card => card != null)) { card.Selected -= InspectTalent; card.gameObject.SetActive(false); Destroy(card.gameObject); }
            abilityCards.Clear();
            talentCards.Clear();
        }

        private void RenderCards()
        {
            foreach (var card in abilityCards)
            {
                // Re-renders each card with its current equipped state and selection marker.
                card.Render(card.Entry, equipped.Contains(card.Entry.id), true);
                card.SetSelected(card.Entry.id == inspectedAbility);
            }
            foreach (var card in talentCards)
            {
                // Talent cards get the current rank, row availability and focus marker.
                card.Render(card.Talent, talents.Count(key => key == card.Talent.key), true, RowAvailable(card.Talent));
                card.SetFocused(card.Talent.key == inspectedTalent);
            }

            // Branch status is refreshed in both modes; it only touches the branch objects.
            for (var branchIndex = 0; book != null && branchIndex < book.specializations.Length && branchIndex < talentBranches.Length; branchIndex += 1)
            {
                var spec = book.specializations[branchIndex];
                // spent counts every rank in the draft that belongs to this path.
                var spent = talents.Count(key => book.talent_choices.Any(value => value.key == key && value.specialization == spec.key));
                var membership = talentBranches[branchIndex].Find("Membership")?.GetComponent<TMP_Text>();
                if (membership != null)
                    membership.text = specialization == spec.key
                        ? UiText.Get("talents.primary_points", "Primary · {0} points", spent)
                        : UiText.Get("talents.secondary_points", "{0} points", spent);
                LayoutBranchStatus(talentBranches[branchIndex]);
                // DefaultIfEmpty makes a path with no talents yield row 0, so it gets no gates.
                var maxRow = book.talent_choices.Where(value => value.specialization == spec.key).Select(value => value.row).DefaultIfEmpty().Max();
                // Gates below the deepest row, up to Gate7, are hidden.
                for (var hiddenGate = maxRow + 1; hiddenGate <= 7; hiddenGate += 1)
                    talentBranches[branchIndex].Find("Gate" + hiddenGate)?.gameObject.SetActive(false);
                // One gate per row from row 1, created if missing. Each shows the points in the
                // row above against the required_previous_points of the first talent found in that
                // row.
                for (var row = 1; row <= maxRow; row += 1)
                {
                    var gate = EnsureRowGate(talentBranches[branchIndex], row);
                    var required = book.talent_choices.FirstOrDefault(value => value.specialization == spec.key && value.row == row);
                    if (gate == null || required == null) continue;
                    var text = gate.GetComponentInChildren<TMP_Text>();
                    var available = PreviousRowPoints(required);
                    text.text = available + " / " + required.required_previous_points;
                    // The count uses the path colour once met and a fixed grey until then.
                    // Example: 2 of 3 points reads 2 / 3 in grey.
                    text.color = available >= required.required_previous_points ? TalentTreeGraphic.PathColor(spec.key) : (Color)new Color32(0xAC, 0xB7, 0xBB, 255);
                }
                // Marks the connector graphic for redraw so it follows the new card states.
                talentBranches[branchIndex].GetComponent<TalentTreeGraphic>()?.SetVerticesDirty();
            }
        }

        private void RenderControls()
        {
            // Talent mode: remaining points are earned minus ranks held, with singular text when
            // exactly one remains, followed by the next point level or, when next_point_level is 0
            // or less, a note that all points are earned. Example: 5 earned and 4 held read 1
            // point available · 4 / 5 invested.
            if (points != null)
                points.text = book == null ? string.Empty
                    : talentPresentation
                        ? ((book.points_earned - talents.Count == 1
                            ? UiText.Get("talents.one_point_available", "{0} point available · {1} / {2} invested", book.points_earned - talents.Count, talents.Count, book.points_earned)
                            : UiText.Get("talents.points_available", "{0} points available · {1} / {2} invested", book.points_earned - talents.Count, talents.Count, book.points_earned))
                           + (book.next_point_level > 0
                               ? UiText.Get("talents.next_point", " · Next point at Level {0}", book.next_point_level)
                               : UiText.Get("talents.all_points_earned", " · All points earned")))
                    : IsBasicSection
                        ? UiText.Get("book.basic_counts", "{0} basic attacks · {1} basic utilities",
                            book.abilities.Count(value => value.basic && value.category == "attack"),
                            book.abilities.Count(value => value.basic && value.category == "utility"))
                    : UiText.Get("book.loadout_slots", "Loadout · Attack slots {0} / {1} · Utility slots {2} / {3}",
                        equipped.Count(id => book.abilities.First(entry => entry.id == id).category == "attack"), book.ability_slots.attack,
                        equipped.Count(id => book.abilities.First(entry => entry.id == id).category == "utility"), book.ability_slots.utility);
            // The basics tab shows only in book mode with data, is disabled while already on
            // basics, and is highlighted as the current section.
            if (basicButton != null) { basicButton.gameObject.SetActive(!talentPresentation && book != null); basicButton.interactable = book != null && pageIndex != 0; PaintSection(basicButton, pageIndex == 0); }
            for (var index = 0; index < (specializationButtons ?? Array.Empty<Button>()).Length; index += 1)
            {
                var button = specializationButtons[index];
                if (button == null) continue;
                // Path tabs show only in book mode and only for paths that exist; the current
                // path's tab is disabled and highlighted.
                var valid = !talentPresentation && book != null && index < book.specializations.Length;
                button.gameObject.SetActive(valid);
                if (!valid) continue;
                button.GetComponentInChildren<TextMeshProUGUI>().text = book.specializations[index].label;
                button.interactable = index + 1 != pageIndex;
                PaintSection(button, index + 1 == pageIndex);
            }
            // Paging stops at the basics page and at the last path.
            if (previousPage) previousPage.interactable = book != null && pageIndex > 0;
            if (nextPage) nextPage.interactable = book != null && pageIndex < book.specializations.Length;
            // Shows the page number counting from 1, with the basics page included in the total.
            // Example: 3 paths on pageIndex 1 reads 2 / 4.
            if (pageNumber != null) pageNumber.text = book != null ? (pageIndex + 1) + " / " + (book.specializations.Length + 1) : string.Empty;
            // Save and reset need an editable state and a real difference from the saved data.
            if (saveButton != null) saveButton.interactable = CanEdit && HasChanges;
            if (resetButton != null) resetButton.interactable = CanEdit && HasChanges;
            // Retry appears only after a request has ended with a retry action.
            if (retryButton != null) retryButton.gameObject.SetActive(!busy && retry != null);
            // Footer priority: the block reason when changes are not allowed, then the respec cost
            // while unsaved changes exist, then a saved message for the current mode.
            if (footerHint != null)
                footerHint.text = book == null ? string.Empty
                    : !book.can_modify ? book.modification_block_reason
                    : HasChanges ? UiText.Get("book.unsaved_respec", "Unsaved choices · Respec {0} Gold", book.respec_cost)
                    : talentPresentation ? UiText.Get("talents.mix_paths", "Build saved · You can spend points in either path")
                    : UiText.Get("book.saved_basics", "Build saved · Class basics are always available");
            // The points text may have changed length, so the header height is recalculated before
            // the detail is repainted.
            LayoutStatusHeader();
            RenderDetail();
        }

        private void RenderDetail()
        {
            // All actions start disabled and the path button hidden; each branch below enables
            // only what applies, so an early return leaves them off.
            if (detailAction != null) detailAction.interactable = false;
            if (detailRemove != null) { detailRemove.gameObject.SetActive(talentPresentation && book != null); detailRemove.interactable = false; }
            if (choosePath != null) choosePath.gameObject.SetActive(false);
            if (book == null)
            {
                // Without data the portrait and every text field are cleared.
                if (detailIcon != null) { detailIcon.texture = null; detailIcon.transform.parent.gameObject.SetActive(false); }
                Set(detailTitle, ""); Set(detailState, ""); Set(detailDescription, ""); Set(detailSynergy, ""); Set(detailSource, "");
                return;
            }

            if (talentPresentation)
            {
                var value = book.talent_choices.FirstOrDefault(entry => entry.key == inspectedTalent);
                if (value == null)
                {
                    // With no inspected talent the portrait hides and the remaining text keeps its
                    // last content.
                    if (detailIcon != null) { detailIcon.texture = null; detailIcon.transform.parent.gameObject.SetActive(false); }
                    return;
                }
                var branch = book.specializations.First(entry => entry.key == value.specialization);
                // The inspected talent's current rank in the draft.
                var count = talents.Count(key => key == value.key);
                if (detailIcon != null)
                {
                    // The talent illustration comes with its own source rectangle for uvRect; the
                    // portrait hides when no texture is returned.
                    detailIcon.texture = QuaveZoVisualCatalog.TalentIllustration(value.key, out var illustrationSource);
                    detailIcon.uvRect = illustrationSource;
                    detailIcon.transform.parent.gameObject.SetActive(detailIcon.texture != null);
                }
                Set(detailTitle, value.label);
                Set(detailState, UiText.Get("talents.rank", "Rank {0}/{1}", count, value.max_rank));
                Set(detailDescription, value.description);
                // Row 0 needs no earlier points; other rows state the requirement and what the
                // draft has spent in the row above.
                var requirementText = value.row == 0
                    ? UiText.Get("talents.first_row", "No earlier points needed.")
                    : UiText.Get("talents.row_requirement", "Spend {0} points in the row above on the {1} path. You've spent {2} there.", value.required_previous_points, branch.label, PreviousRowPoints(value));
                // The legacy note is added only while the talent is still held.
                if (book.legacy_talents.Contains(value.key) && count > 0)
                    requirementText += '\n' + UiText.Get("talents.legacy_retained", "You kept this rank from an older build. If you remove it, meet the current requirement to add it again.");
                Set(detailSource, UiText.Get("talents.unlock_heading", "<b>Unlock</b>\n{0}", requirementText));
                // The synergy text tells whether this path's bonus is active as primary or would
                // apply if it were made primary.
                Set(detailSynergy, value.specialization == specialization
                    ? UiText.Get("talents.primary_passive", "<b>Primary bonus · {0}</b>\n{1}", branch.label, branch.description)
                    : UiText.Get("talents.optional_passive", "<b>If {0} is primary</b>\n{1}", branch.label, branch.description));
                if (detailAction != null) detailAction.interactable = CanInvest(value);
                if (detailRemove != null)
                {
                    detailRemove.interactable = CanRemove(value);
                    var label = detailRemove.GetComponentInChildren<TMP_Text>();
                    if (label != null) label.text = UiText.Get("talents.remove_point", "Remove point");
                }
                // Label priority: fully ranked, then blocked by the row above, then invest.
                Set(detailActionLabel, count >= value.max_rank ? UiText.Get("talents.fully_learned", "Fully learned") : !RowAvailable(value) ? UiText.Get("talents.requires_row", "Earlier row required") : UiText.Get("talents.invest_one", "Invest one point"));
                if (choosePath != null)
                {
                    // Choose path shows only for talents outside the primary path and is enabled
                    // only while editing is allowed.
                    choosePath.gameObject.SetActive(value.specialization != specialization);
                    choosePath.interactable = CanEdit;
                }
                Set(choosePathLabel, UiText.Get("talents.make_primary", "Make {0} primary", branch.label));
            }
            else
            {
                var entry = book.abilities.FirstOrDefault(value => value.id == inspectedAbility);
                if (entry == null)
                {
                    if (detailIcon != null) { detailIcon.texture = null; detailIcon.transform.parent.gameObject.SetActive(false); }
                    // An empty path page shows a placeholder and the path's name, with every
                    // action left off.
                    Set(detailTitle, UiText.Get("book.no_abilities", "No abilities defined")); Set(detailState, book.specializations.FirstOrDefault(value => value.key == BrowsedSpecialization)?.label); Set(detailDescription, UiText.Get("book.no_abilities_description", "These pages have no abilities to display.")); Set(detailSynergy, ""); Set(detailSource, ""); Set(detailActionLabel, UiText.Get("book.unavailable", "Unavailable"));
                    return;
                }
                var isEquipped = equipped.Contains(entry.id);
                var page = book.specializations.FirstOrDefault(value => value.key == entry.specialization);
                // Ability icons use the full texture, so any illustration crop from talent mode is
                // reset.
                if (detailIcon != null) { detailIcon.transform.parent.gameObject.SetActive(true); detailIcon.texture = ClientContent.Load<Texture2D>(entry.icon); detailIcon.uvRect = new Rect(0f, 0f, 1f, 1f); }
                Set(detailTitle, entry.label);
                // Basic abilities read as always available; others show the path name and
                // equipped, unlocked or locked.
                Set(detailState, ItemPresentation.Capitalize(entry.category) + " · " + (entry.basic ? UiText.Get("book.basic_available", "Basic · Always available") : page.label + " · " + (isEquipped ? UiText.Get("book.equipped", "Equipped") : entry.unlocked ? UiText.Get("book.unlocked", "Unlocked") : UiText.Get("book.locked", "Locked"))));
                Set(detailDescription, entry.description);
                Set(detailSynergy, UiText.Get("book.independent_talents", "Usable with either talent path."));
                Set(detailSource, AbilityBookEntryView.Source(entry) + (entry.cooldown > 0 ? UiText.Get("book.cooldown_turns", "\nCooldown: {0} turns", entry.cooldown) : string.Empty));
                var slots = entry.category == "attack" ? book.ability_slots.attack : book.ability_slots.utility;
                // An equipped ability can always be unequipped; an unequipped one needs a free
                // slot in its category.
                var hasOpenSlot = equipped.Count(id => book.abilities.First(value => value.id == id).category == entry.category) < slots;
                if (detailAction != null) detailAction.interactable = CanEdit && !entry.basic && entry.unlocked && (isEquipped || hasOpenSlot);
                Set(detailActionLabel, entry.basic ? UiText.Get("book.always_available", "Always available") : !entry.unlocked ? UiText.Get("book.locked", "Locked") : isEquipped ? UiText.Get("book.unequip", "Unequip ability") : UiText.Get("book.equip", "Equip ability"));
            }
            // In book mode an existing portrait hides when the spread is under 400 high; talent
            // mode always shows it.
            if (detailIcon != null && detailIcon.texture != null)
                detailIcon.transform.parent.gameObject.SetActive(talentPresentation || spread == null || spread.rect.height >= 400f);
            // Runs after all action states are set, since sizing reads which path button is active
            // and navigation reads interactability.
            LayoutDetailActions();
            ConfigureDetailNavigation();
        }

        /// <summary>
        /// The scrollable readable text occupies the remaining height of the sheet, while its
        /// pinned actions, and the optional path row, match the wrapped height of the widest
        /// caption.
        /// </summary>
        private void LayoutDetailActions()
        {
            if (detailPane == null) return;
            var paneWidth = detailPane.rect.width;
            // In talent mode the action and remove buttons share a row, each (width − 6) / 2; in
            // book mode the action spans the pane. Example: a 300-wide pane gives 147 each.
            var actionWidth = talentPresentation ? (paneWidth - 6f) * 0.5f : paneWidth;
            // The action row takes the taller of its two captions.
            var primaryHeight = Mathf.Max(CaptionHeight(detailAction, actionWidth), talentPresentation ? CaptionHeight(detailRemove, actionWidth) : 0f);
            var primaryElement = detailAction != null ? detailAction.transform.parent.GetComponent<LayoutElement>() : null;
            if (primaryElement != null) primaryElement.minHeight = primaryElement.preferredHeight = primaryHeight;

            var changePath = choosePath != null && choosePath.gameObject.activeSelf;
            var changeHeight = changePath ? CaptionHeight(choosePath, paneWidth) : 0f;
            var changeElement = choosePath != null ? choosePath.GetComponent<LayoutElement>() : null;
            // The path row is never shorter than 42, even when its button is hidden.
            if (changeElement != null) changeElement.minHeight = changeElement.preferredHeight = Mathf.Max(42f, changeHeight);
            // actionTop is the height reserved below the readable text: the action row plus the
            // path row and 20 spacing, or 10 spacing alone. Example: a 42 action row and a 48 path
            // row give 110.
            var actionTop = primaryHeight + (changePath ? changeHeight + 20f : 10f);
            if (detailScroll != null)
                ((RectTransform)detailScroll.transform).offsetMin = new Vector2(0f, actionTop);
            var actionRect = detailActions != null ? detailActions : detailPane != null ? detailPane.Find("Actions") as RectTransform : null;
            // Sets the action area's top offset to actionTop − 6 relative to its anchors.
            if (actionRect != null) actionRect.offsetMax = new Vector2(0f, actionTop - 6f);
        }

        private static float CaptionHeight(Button button, float width)
        {
            var label = button != null ? button.GetComponentInChildren<TMP_Text>() : null;
            // 42 is both the fallback and the minimum height.
            if (label == null || width <= 0) return 42f;
            // offsetMin.x is the left inset and offsetMax.x is negative for a right inset, so the
            // subtraction removes both. Example: insets 8 and −8 turn 147 into 131.
            width -= label.rectTransform.offsetMin.x - label.rectTransform.offsetMax.x;
            var autoSize = label.enableAutoSizing;
            var size = label.fontSize;
            try
            {
                // Measures with auto-size off at fontSizeMin, at a width of at least 20 and
                // unbounded height, then adds 4.
                label.enableAutoSizing = false;
                label.fontSize = label.fontSizeMin;
                return Mathf.Max(42f, Mathf.Ceil(label.GetPreferredValues(label.text, Mathf.Max(20f, width), float.PositiveInfinity).y) + 4f);
            }
            finally
            {
                // The finally block restores the font size and auto-size even if measuring throws.
                label.fontSize = size;
                label.enableAutoSizing = autoSize;
            }
        }

        /// <summary>
        /// The top row owns the global points text. This reserves a wrapping height for that
        /// text instead of giving the tree all remaining space and letting TextMeshPro shrink
        /// the readable copy.
        /// </summary>
        private void LayoutStatusHeader()
        {
            if (points == null || scroll == null) return;
            var row = points.transform.parent as RectTransform;
            var stack = row != null ? row.GetComponent<VerticalLayoutGroup>() : null;
            var pointsElement = points.GetComponent<LayoutElement>();
            if (stack == null || pointsElement == null || row.rect.width <= 0) return;
            // The points text gets at least 24 of height, measured at the row's width plus 2.
            pointsElement.minHeight = pointsElement.preferredHeight = Mathf.Max(24f, Mathf.Ceil(points.GetPreferredValues(points.text, row.rect.width, float.PositiveInfinity).y) + 2f);
            // Recomputes the stack's preferred height with the new element height.
            stack.CalculateLayoutInputVertical();
            // The header row extends down from its top offset by at least 72, and the tree's top
            // is placed 4 below the row's bottom.
            row.offsetMin = new Vector2(row.offsetMin.x, row.offsetMax.y - Mathf.Max(72f, stack.preferredHeight));
            var tree = (RectTransform)scroll.transform;
            tree.offsetMax = new Vector2(tree.offsetMax.x, row.offsetMin.y - 4f);
            // Queues a rebuild so the row's children take the new height.
            LayoutRebuilder.MarkLayoutForRebuild(row);
        }

        /// <summary>
        /// Places the branch membership text in a wrapping band below the branch heading and
        /// returns the height it reserves above the talent cards.
        /// </summary>
        private static float LayoutBranchStatus(RectTransform branch)
        {
            var membership = branch != null ? branch.Find("Membership")?.GetComponent<TMP_Text>() : null;
            // Returns 54, the 36 heading band plus the 18 minimum, when the label is missing or
            // the branch has no width yet.
            if (membership == null || branch.rect.width <= 0) return 54f;
            var height = Mathf.Max(18f, Mathf.Ceil(membership.GetPreferredValues(membership.text, branch.rect.width, float.PositiveInfinity).y) + 2f);
            // The text sits just below the 36 heading band. Example: a label measuring 18 becomes
            // 20 high, spans offsets −36 to −56, and 56 is returned.
            membership.rectTransform.offsetMin = new Vector2(0f, -36f - height);
            membership.rectTransform.offsetMax = new Vector2(0f, -36f);
            return 36f + height;
        }

        /// <summary>
        /// Gate labels are cloned from the branch's first gate on demand, so a branch deeper
        /// than the authored scene still gets one label per row.
        /// </summary>
        private static Transform EnsureRowGate(RectTransform branch, int row)
        {
            var gate = branch.Find("Gate" + row);
            // An existing gate for the row is reused.
            if (gate != null) return gate;
            var prototype = branch.Find("Gate1");
            // Returns null when the branch has no Gate1 to copy.
            if (prototype == null) return null;
            gate = Instantiate(prototype.gameObject, branch).transform;
            // The copy is renamed so later lookups by row find it.
            gate.name = "Gate" + row;
            return gate;
        }

        private void ApplyLayout()
        {
            // Resetting lastBookSelection lets RevealBookSelection check the current selection
            // against the new geometry.
            lastBookSelection = null;
            // The root size is stored before the early return, so a missing spread does not
            // trigger layout on every frame.
            lastSize = ((RectTransform)transform).rect.size;
            if (spread == null || scroll == null || scroll.viewport == null) return;
            LayoutStatusHeader();
            lastViewportSize = scroll.viewport.rect.size;
            // Layout never works below 520 wide.
            var width = Mathf.Max(520f, lastViewportSize.x);
            // Compact means narrower than 1000 or a viewport shorter than 500.
            var compact = width < 1000f || lastViewportSize.y < 500f;
            // tiers is the deepest row plus one, or 3 when no talent cards exist.
            var tiers = talentCards.Count > 0 ? talentCards.Max(card => card.Talent.row) + 1 : 3;
            var tree = (RectTransform)scroll.transform;
            // Top inset for compact branches: 20.5% of the root height, less the tree's bottom
            // offset, plus 8, and never below 8.
            var viewportTopInset = Mathf.Max(8f, lastSize.y * 0.205f - tree.offsetMin.y + 8f);
            // Base content height is 520 for wide talent mode and 300 otherwise, or the viewport
            // height when larger.
            var viewportHeight = Mathf.Max(talentPresentation && !compact ? 520 : 300, lastViewportSize.y);
            if (talentPresentation && talentBranches != null && talentBranches.Length > 0)
            {
                // Every wrapping branch label gets its own lane above the first node, so the
                // label cannot overlap that path's node while another branch needs more height.
                var branchHeaderHeight = talentBranches.Max(LayoutBranchStatus);
                // Compact: headers, inset, a 24 margin, 64 per tier and 14 between tiers. Example:
                // header 54, inset 40 and 3 tiers give 338. Wide: branches span 0.16 to 0.90 of
                // the content, so the need is divided by 0.74; header 54 and 3 tiers give (54 + 8
                // + 240) / 0.74 ≈ 408.
                var branchNeeded = compact
                    ? branchHeaderHeight + viewportTopInset + 24f + tiers * 64f + (tiers - 1) * 14f
                    : (branchHeaderHeight + 8f + tiers * 80) / (0.9f - 0.16f);
                viewportHeight = Mathf.Max(viewportHeight, branchNeeded);
                foreach (var branch in talentBranches)
                {
                    // Compact branches fill the content with small insets; wide branches use the
                    // 0.16 to 0.90 band with no offsets.
                    branch.anchorMin = new Vector2(branch.anchorMin.x, compact ? 0f : 0.16f);
                    branch.anchorMax = new Vector2(branch.anchorMax.x, compact ? 1f : 0.90f);
                    branch.offsetMin = new Vector2(0f, compact ? viewportTopInset : 0f);
                    branch.offsetMax = new Vector2(0f, compact ? -8f : 0f);
                }
            }
            // Content and spread both take the computed height; the content's width delta is 0, so
            // it keeps its anchored width.
            scroll.content.sizeDelta = new Vector2(0f, viewportHeight);
            spread.sizeDelta = new Vector2(width, viewportHeight);
            if (bookSurface != null) bookSurface.GetComponent<RawImage>().uvRect = new Rect(0f, 0f, 1f, 1f);
            // The tab band scales with the content height.
            if (basicButton != null) ConfigureSectionTabs((RectTransform)basicButton.transform.parent, viewportHeight);

            if (detailPane != null)
            {
                if (talentPresentation)
                {
                    // Talent mode fixes the pane to a right-hand band. The insets only raise its
                    // bottom or lower its top, using the tree's offsets and the root height, with
                    // a 4 margin.
                    detailPane.anchorMin = new Vector2(0.685f, 0.205f);
                    detailPane.anchorMax = new Vector2(0.890f, 0.885f);
                    var detailTopInset = Mathf.Max(0f, tree.offsetMin.y + 4f - lastSize.y * detailPane.anchorMin.y);
                    var detailBottomInset = Mathf.Min(0f, lastSize.y * (1f - detailPane.anchorMax.y) + tree.offsetMax.y - 4f);
                    detailPane.offsetMin = new Vector2(0f, detailTopInset);
                    detailPane.offsetMax = new Vector2(0f, detailBottomInset);
                }
                else
                {
                    detailPane.anchorMin = new Vector2(0.565f, 0.200f);
                    // Book mode anchors the pane on the right page and lets it reach higher when
                    // the content is under 400.
                    detailPane.anchorMax = new Vector2(0.865f, viewportHeight < 400f ? 0.89f : 0.81f);
                    var detailViewportHeight = Mathf.Max(1f, lastViewportSize.y);
                    // The top inset grows with the part of the content that exceeds the viewport,
                    // so the pane's bottom edge is raised by that amount.
                    var detailTopInset = Mathf.Max(0f, viewportHeight - detailViewportHeight + 12f - viewportHeight * 0.20f);
                    detailPane.offsetMin = new Vector2(0f, detailTopInset);
                    detailPane.offsetMax = Vector2.zero;
                }
            }
            if (detailIcon != null)
            {
                // The portrait is 44 in compact talent mode or a short book and 58 otherwise.
                var illustrationSize = (talentPresentation ? compact : viewportHeight < 400f) ? 44 : 58;
                detailIcon.rectTransform.sizeDelta = new Vector2(illustrationSize, illustrationSize);
                var illustrationElement = detailIcon.transform.parent.GetComponent<LayoutElement>();
                if (illustrationElement != null)
                {
                    illustrationElement.minHeight = illustrationElement.preferredHeight = illustrationSize;
                    // Talent mode fixes the portrait's width beside the label column; -1 leaves
                    // the width to layout.
                    illustrationElement.minWidth = illustrationElement.preferredWidth = talentPresentation && talentHeadingLabels != null ? illustrationSize : -1;
                }
                // The portrait shows only with a texture, and in book mode only when the content
                // is at least 400 high.
                detailIcon.transform.parent.gameObject.SetActive(detailIcon.texture != null && (talentPresentation || viewportHeight >= 400f));
            }

            if (abilityGrid != null)
            {
                // The grid switches to two columns when narrow or short.
                var compactAbilityGrid = width < 900f || viewportHeight < 500f;
                var columns = compactAbilityGrid ? 2 : 1;
                // visibleRows is at least 2 or 4, or enough rows to hold every card.
                var visibleRows = Mathf.Max(compactAbilityGrid ? 2 : 4, Mathf.CeilToInt((float)abilityCards.Count / columns));
                abilityGrid.spacing = new Vector2(8f, 6f);
                // Cells take 31% of the width per column and about half the content height per
                // row, clamped to 56–105. Example: width 1200, height 600 and 6 cards in one
                // column give 372 wide and (294 − 30) / 6 = 44, clamped to 56.
                abilityGrid.cellSize = new Vector2((width * 0.31f - (columns - 1) * 8) / columns,
                    Mathf.Clamp((viewportHeight * 0.49f - (visibleRows - 1) * 6) / visibleRows, 56f, 105f));
                foreach (var card in abilityCards)
                    card.ApplyPresentationSize(abilityGrid.cellSize.y, compactAbilityGrid);
                abilityGrid.constraintCount = columns;
            }
            foreach (var card in talentCards)
            {
                // Compact cards are 64 high. Otherwise 18% of the height, scaled down past 3
                // tiers, is clamped to 90–112, or 70–90 for deeper trees. Example: height 520 and
                // 3 tiers give 93.6.
                var cardHeight = compact ? 64f : Mathf.Clamp(viewportHeight * 0.18f * Mathf.Min(1f, 3f / tiers), tiers > 3 ? 70f : 90f, tiers > 3 ? 90f : 112f);
                var branch = (RectTransform)card.transform.parent;
                var rowCards = book.talent_choices.Where(value => value.specialization == card.Talent.specialization && value.row == card.Talent.row).ToArray();
                ((RectTransform)card.transform).sizeDelta = new Vector2(Mathf.Clamp(branch.rect.width / rowCards.Length * 0.9f, 36f, 120f), cardHeight);
                var anchored = (RectTransform)card.transform;
                var headerHeight = LayoutBranchStatus(branch);
                var usableHeight = Mathf.Max(1f, branch.rect.height);
                // The top tier sits just below the branch header; in wide mode it is also capped
                // at 0.72.
                var topTier = compact
                    ? 1f - (headerHeight + 8f + cardHeight * 0.5f) / usableHeight
                    : Mathf.Min(0.72f, 1f - (headerHeight + 8f + cardHeight * (1f - anchored.pivot.y) - 4f) / usableHeight);
                var bottomTier = compact ? (8f + cardHeight * 0.5f) / usableHeight : 0.12f;
                // Rows are spaced evenly from the top tier to the bottom tier, and Max(1, tiers −
                // 1) avoids division by zero. Example: top 0.7, bottom 0.12 and 3 tiers put row 1
                // at 0.41.
                anchored.anchorMin = anchored.anchorMax = new Vector2(anchored.anchorMin.x, Mathf.Lerp(topTier, bottomTier, (float)card.Talent.row / Mathf.Max(1, tiers - 1)));
                card.ApplyPresentationSize(cardHeight, !compact);
            }
            foreach (var branch in talentBranches ?? Array.Empty<RectTransform>())
            {
                LayoutBranchStatus(branch);
                var graphic = branch.GetComponent<TalentTreeGraphic>();
                if (graphic == null) continue;
                graphic.SetVerticesDirty();
                // Gates follow the graphic's row positions and show only in compact mode or when
                // the content is at least 400 high.
                for (var row = 1; row < tiers; row += 1)
                {
                    var gate = branch.Find("Gate" + row) as RectTransform;
                    if (gate == null) continue;
                    gate.gameObject.SetActive(compact || viewportHeight >= 400f);
                    gate.anchoredPosition = graphic.GatePosition(row);
                }
            }
            // Action heights depend on the pane width set above.
            LayoutDetailActions();
            // Queues a content rebuild so grid and branch children take the new sizes.
            LayoutRebuilder.MarkLayoutForRebuild(scroll.content);
        }

        /// <summary>
        /// Places the section tab band along the top of the book page and lets each tab's
        /// caption wrap and shrink to fit instead of overlapping its neighbours.
        /// </summary>
        public static void ConfigureSectionTabs(RectTransform tabs, float height)
        {
            // Both anchors share y 0.87, so the band's height comes only from offsetMin: at least
            // 36 or 7% of the height. Example: height 600 gives 42.
            tabs.anchorMin = new Vector2(0.155f, 0.87f);
            tabs.anchorMax = new Vector2(0.465f, 0.87f);
            tabs.offsetMin = new Vector2(0f, -Mathf.Max(36f, height * 0.07f));
            tabs.offsetMax = Vector2.zero;
            // Tab captions use compact padding and a 16–12 point auto-size range.
            foreach (var button in tabs.GetComponentsInChildren<Button>(true))
            {
                // Tabs without a Label child are skipped.
                var label = button.transform.Find("Label")?.GetComponent<TMP_Text>();
                if (label == null) continue;
                var rect = label.rectTransform;
                // 2 of padding on every side leaves the caption almost the full tab.
                rect.offsetMin = new Vector2(2f, 2f);
                rect.offsetMax = new Vector2(-2f, -2f);
                label.fontSize = label.fontSizeMax = 16f;
                label.fontSizeMin = 12f;
                label.enableAutoSizing = true;
                label.textWrappingMode = TextWrappingModes.Normal;
            }
        }
        /// <summary>
        /// Null-safe setter; null text becomes empty.
        /// </summary>
        private static void Set(TextMeshProUGUI label, string text) { if (label != null) label.text = text ?? string.Empty; }
        private static void PaintSection(Button button, bool current)
        {
            // The current section gets a fixed highlight colour and a bold caption; the others use
            // the theme's leather colour and normal weight.
            if (button.targetGraphic != null) button.targetGraphic.color = current ? (Color)new Color32(65, 77, 68, 255) : FantasyUiTheme.ButtonLeather;
            var label = button.GetComponentInChildren<TMP_Text>();
            if (label != null) label.fontStyle = current ? FontStyles.Bold : FontStyles.Normal;
        }
    }
}
