/*
 * Turns game-state snapshots into one page that shows exactly one of five panels: restore,
 * browser, lobby, combat or results. Button clicks are raised as events for the owner to handle;
 * the page never changes game state itself. Render picks the phase, keeps or clears reward
 * inspection, draws that panel, applies busy gating through SetBusy, rebuilds layout, then settles
 * keyboard focus on the results loot. When a finished combat is still animating on the world
 * stage, Render stores a closure and a coroutine replays it once the animation ends. LateUpdate
 * re-applies layout whenever the page or formation sizes change.
 */
using System;
using System.Collections;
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
    /// Only one instance is allowed per GameObject, because the component holds page-wide state:
    /// the phase last rendered, the pending final render and the reward focus bookkeeping.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ForayPageView : MonoBehaviour
    {
        /// <summary>
        /// This prefab is instantiated on demand by EnsureRewardComparison under the shell's
        /// TooltipLayer. The live instance is kept in rewardComparison.
        /// </summary>
        [SerializeField] ResultsComparisonView rewardComparisonPrefab;

        /// <summary>
        /// Stays null until results are rendered inside a GameShellView with the prefab and layer
        /// present, and is reset to null only by DisposeRewardComparison.
        /// </summary>
        ResultsComparisonView rewardComparison;
        /// <summary>
        /// Holds the loot cards in the order they were rendered. A card's index is the fallback
        /// focus position when its item id no longer exists after a re-render.
        /// </summary>
        readonly List<ItemCardView> rewardCards = new List<ItemCardView>();
        /// <summary>
        /// The equipment that each previewed or inspected item is compared against. It is replaced
        /// on every results render and nulled by ClearRewardInspection.
        /// </summary>
        EquipmentData rewardEquipment;
        /// <summary>
        /// True while the page is busy or results are not available. SetRewardInputBlocked mirrors
        /// it onto the comparison view and every card button.
        /// </summary>
        bool rewardInputBlocked;
        /// <summary>
        /// Set only for the duration of FocusReward's own SetSelectedGameObject call. SelectReward
        /// and SelectRewardReturn return early while it is set, so a programmatic selection does
        /// not reopen a preview or scroll a second time.
        /// </summary>
        bool suppressRewardSelection;
        /// <summary>
        /// Written by RenderRewardItems and consumed by CompleteRewardRender after the layout
        /// rebuild. This lets focus and reveal act on final positions rather than on the old
        /// layout.
        /// </summary>
        bool rewardFocusPending;
        bool rewardRevealPending;
        /// <summary>
        /// Set together with dismissedRewardPointer by DismissRewardPointerPreview. While it is
        /// set, pointer previews are ignored until the mouse actually moves away from the recorded
        /// position.
        /// </summary>
        bool rewardPointerDismissed;
        Vector2 dismissedRewardPointer;
        /// <summary>
        /// The card whose pinned inspection was opened. RestoreRewardFocus returns focus to this
        /// id, or to this index when the id is gone, after the comparison view raises Closed.
        /// </summary>
        int rewardOriginId;
        int rewardOriginIndex;
        /// <summary>
        /// The focus target carried across a re-render that destroyed the focused card.
        /// CompleteRewardRender uses it through FindReward, with the index as a fallback.
        /// </summary>
        int rewardFocusId;
        int rewardFocusIndex;
        /// <summary>
        /// The item id whose next selection must not open a preview. It is 0 when there is none,
        /// and 0 never matches, because inspectable cards need an id greater than 0.
        /// </summary>
        int dismissedRewardSelectionId;
        /// <summary>
        /// A reused buffer for GetWorldCorners in RewardControlVisible and RevealRewardControl, so
        /// measuring does not allocate a new array on each call.
        /// </summary>
        readonly Vector3[] rewardCorners = new Vector3[4];
        /// <summary>
        /// Shown only on victory when at least one id is unlocked. The count comes from
        /// abilities_unlocked, and the names only from ability_unlocks entries whose id is in that
        /// list and whose label is not blank. For example, ids [4, 7] with a label only for 4 give
        /// a count of 2 and one name line.
        /// </summary>
        void RenderAbilityUnlocks(ExpeditionResultData result, bool victory)
        {
            if (abilityUnlocks == null) return;
            var ids = result?.abilities_unlocked;
            bool show = victory && (ids?.Length ?? 0) > 0;
            abilityUnlocks.gameObject.SetActive(show);
            // Clears the text whenever the block is hidden, so a later victory never shows a stale
            // list.
            if (!show) { Set(abilityUnlocks, string.Empty); return; }
            // ids is non-null here because show requires a length greater than 0.
            var labels = (result.ability_unlocks ?? Array.Empty<AbilityUnlockData>())
                .Where(earned => earned != null && Array.IndexOf(ids, earned.id) >= 0 && !string.IsNullOrWhiteSpace(earned.label))
                .Select(earned => earned.label);
            string named = string.Join(", ", labels);
            // The equip reminder is always appended, even when no unlocked id has a usable label.
            Set(abilityUnlocks, UiText.Get("foray.results.ability_unlocks", "Abilities unlocked: {0}", ids.Length) +
                (named.Length > 0 ? "\n" + named : string.Empty) + "\n" +
                UiText.Get("foray.results.equip_unlocks", "Equip your new abilities in the Ability Book after returning to Town."));
        }

        public ResultsComparisonView RewardComparison => rewardComparison;
        public IReadOnlyList<ItemCardView> RewardCards => rewardCards;

        /// <summary>
        /// The shared gate for every reward action. It is false while the final combat presentation
        /// coroutine runs, outside the results phase, and while the leave confirmation is open.
        /// </summary>
        bool RewardsAvailable =>
            isActiveAndEnabled && Phase == "results" && finalTransition == null &&
            (leaveConfirmation == null || !leaveConfirmation.activeSelf);

        /// <summary>
        /// Reports whether a pinned inspection was actually closed. It returns false when rewards
        /// are unavailable, input is blocked, or the comparison view is only previewing.
        /// </summary>
        public bool CloseRewardInspection()
        {
            if (!RewardsAvailable || rewardInputBlocked || rewardComparison == null || !rewardComparison.IsPinned)
                return false;
            rewardComparison.CloseInspection(notify: true);
            return true;
        }

        /// <summary>
        /// Render shows an unpinned preview anchored to the card, unlike Inspect, which pins the
        /// comparison.
        /// </summary>
        public void PreviewReward(ItemCardView card)
        { if (CanInspectReward(card)) rewardComparison.Render(card.Item, rewardEquipment, card.transform as RectTransform); }

        /// <summary>
        /// After focus moves programmatically, the mouse can still rest over a card. Events are
        /// ignored until the pointer reports a real delta (squared length at least .01, so length
        /// at least .1) and has moved 2 or more units from the recorded position.
        /// </summary>
        public void PreviewRewardFromPointer(ItemCardView card, PointerEventData input)
        {
            if (input == null) return;
            if (rewardPointerDismissed)
            {
                if (input.delta.sqrMagnitude < .01f) return;
                if (Vector2.Distance(input.position, dismissedRewardPointer) < 2f) return;
                rewardPointerDismissed = false;
            }
            // Any real pointer preview lifts the selection suppression left by FocusReward.
            dismissedRewardSelectionId = 0;
            PreviewReward(card);
        }

        public void EndRewardPreview(ItemCardView card)
        { if (rewardComparison != null && card != null) rewardComparison.Hide(card.transform as RectTransform); }

        /// <summary>
        /// Handles a card becoming selected by navigation: it scrolls the card into view and
        /// previews it. Programmatic selections and the card FocusReward just dismissed are
        /// skipped.
        /// </summary>
        public void SelectReward(ItemCardView card)
        {
            if (suppressRewardSelection || !CanInspectReward(card)) return;
            // For example, after focus returns to card 12, dismissedRewardSelectionId is 12, so
            // that reselection does not reopen the preview. Moving on to card 15 clears the value.
            if (card.Item.id == dismissedRewardSelectionId) return;
            dismissedRewardSelectionId = 0;
            RevealRewardControl(card.Button.transform as RectTransform);
            PreviewReward(card);
        }

        /// <summary>
        /// Pins the comparison and records the origin card's id and index, so RestoreRewardFocus
        /// can return focus there when the inspection closes.
        /// </summary>
        public void InspectReward(ItemCardView card)
        {
            if (!CanInspectReward(card)) return;
            dismissedRewardSelectionId = 0;
            rewardOriginId = card.Item.id;
            rewardOriginIndex = rewardCards.IndexOf(card);
            rewardComparison.Inspect(card.Item, rewardEquipment, card.transform as RectTransform);
        }

        /// <summary>
        /// A card qualifies only if it belongs to the current rewardCards list, carries an item id
        /// greater than 0, and has an active, interactable button. This rejects cards left over
        /// from an earlier render.
        /// </summary>
        bool CanInspectReward(ItemCardView card)
            => RewardsAvailable && !rewardInputBlocked && rewardComparison != null && card != null &&
               rewardCards.Contains(card) && card.Item != null && card.Item.id > 0 &&
               card.Button != null && card.Button.IsActive() && card.Button.IsInteractable();

        /// <summary>
        /// Returns false outside a GameShellView, or when the prefab or the TooltipLayer child is
        /// missing. Reward buttons are then rendered non-interactable. Every call refreshes the
        /// content bounds and blocked state, and rebinds the Return button's relay to
        /// SelectRewardReturn.
        /// </summary>
        bool EnsureRewardComparison()
        {
            var shell = GetComponentInParent<GameShellView>();
            if (shell == null)
                return false;
            if (rewardComparison == null)
            {
                var layer = shell.transform.Find("TooltipLayer");
                if (rewardComparisonPrefab == null || layer == null) return false;
                rewardComparison = Instantiate(rewardComparisonPrefab, layer);
                // Subscribed once, when the view is created. DisposeRewardComparison removes the
                // handler before destroying the view.
                rewardComparison.Closed += RestoreRewardFocus;
            }
            rewardComparison.SetContentBounds(shell.PageRoot);
            rewardComparison.SetInputBlocked(rewardInputBlocked);
            // Reusing an existing relay keeps a single relay on the button across repeated results
            // renders.
            if (returnButton != null)
                (returnButton.TryGetComponent(out ResultsLootSelectionRelay existingResultsLootSelectionRelay)
                    ? existingResultsLootSelectionRelay : returnButton.gameObject.AddComponent<ResultsLootSelectionRelay>())
                    .Configure(returnButton, SelectRewardReturn);
            return true;
        }

        /// <summary>
        /// Selecting Return hides any card preview and scrolls the button into view. It honors the
        /// same gates as card selection.
        /// </summary>
        void SelectRewardReturn(Button control)
        {
            if (suppressRewardSelection || !RewardsAvailable || rewardInputBlocked || control == null || !control.IsInteractable())
                return;
            dismissedRewardSelectionId = 0;
            if (rewardComparison != null) rewardComparison.Hide(null);
            RevealRewardControl(control.transform as RectTransform);
        }

        /// <summary>
        /// Captures the current focus and inspection, rebuilds or reuses the loot cards, reattaches
        /// the comparison to the matching new card, and schedules focus for CompleteRewardRender
        /// when the old target was lost.
        /// </summary>
        void RenderRewardItems(InventoryItemData[] loot, EquipmentData equipment)
        {
            // Drops any earlier unconsumed focus request before this render decides whether it
            // needs a new one.
            rewardFocusPending = false; var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            var focused = rewardCards.Find(card => card != null && card.Button != null && selected == card.Button.gameObject);
            int focusedId = focused != null && focused.Item != null ? focused.Item.id : 0;
            int focusedIndex = focused != null ? rewardCards.IndexOf(focused) : -1;
            // The inspected id is read before EnsureRewardComparison and only while the comparison
            // is visible. A hidden comparison is therefore not restored.
            bool focusedVisible = focused != null && RewardControlVisible(focused.transform as RectTransform); int inspectedId = rewardComparison != null && rewardComparison.IsVisible ? rewardComparison.InspectedItemId : 0;
            bool comparisonPinned = rewardComparison != null && rewardComparison.IsPinned;
            bool available = EnsureRewardComparison();
            rewardEquipment = equipment;
            // Entries with no name are dropped. Indexes below refer to this filtered array, not to
            // the loot array passed in.
            var items = loot.Where(item => item != null && !string.IsNullOrWhiteSpace(item.name)).ToArray();
            // Cards are reused only when the count matches, ids match position by position, and
            // every card still sits under lootContent. For example, [3, 8] followed by [3, 8]
            // reuses the cards, while [8, 3] rebuilds them.
            bool reusable = rewardCards.Count == items.Length && rewardCards.Select((card, index) => card != null && card.transform.parent == lootContent && card.Item != null && card.Item.id == items[index].id).All(value => value);
            if (!reusable) { Clear(lootContent); rewardCards.Clear(); }
            for (int index = 0; index < items.Length; index++)
            {
                if (lootPrefab == null || lootContent == null) break;
                var card = reusable ? rewardCards[index] : Instantiate(lootPrefab, lootContent);
                card.Render(items[index], null);
                // Frame graphics are disabled on every pass, including reused cards.
                foreach (var frame in card.GetComponentsInChildren<FantasyFrameGraphic>(true)) frame.enabled = false;
                if (card.Button != null)
                {
                    // Clickable only when a comparison view exists, the item id is positive and
                    // input is not blocked. SetRewardInputBlocked applies the same rule later.
                    card.Button.interactable = available && items[index].id > 0 && !rewardInputBlocked;
                    (card.Button.TryGetComponent(out ForayRewardItemRelay existingForayRewardItemRelay) ? existingForayRewardItemRelay : card.Button.gameObject.AddComponent<ForayRewardItemRelay>()).Configure(this, card);
                }
                if (!reusable) rewardCards.Add(card);
            }
            // Looks up the inspected item by id among the current cards and re-renders it pinned
            // or unpinned against the new equipment. If the item is gone, the comparison closes
            // without restoring focus.
            var inspected = FindReward(inspectedId);
            if (inspected != null)
            {
                if (comparisonPinned) rewardComparison.Inspect(inspected.Item, rewardEquipment, inspected.transform as RectTransform);
                else rewardComparison.Render(inspected.Item, rewardEquipment, inspected.transform as RectTransform);
            }
            else if (rewardComparison != null) rewardComparison.CloseInspection(false);
            // Focus must be re-established when a rebuild destroyed the focused card, or when a
            // pinned inspection lost its item.
            bool focusedGone = !reusable && focused != null;
            if (focusedGone || (comparisonPinned && inspected == null))
            {
                rewardFocusPending = true; rewardFocusId = focusedId;
                // Uses the old position, or the inspection origin when no card had focus.
                // FocusReward clamps the index into range.
                rewardFocusIndex = focusedIndex >= 0 ? focusedIndex : rewardOriginIndex;
                // Scrolls to the new focus if the old card was fully visible, the pinned item
                // vanished, or the focused id no longer exists. A focused id of 0 always counts as
                // missing.
                rewardRevealPending = focusedVisible || (comparisonPinned && inspected == null) || FindReward(focusedId) == null;
            }
        }

        /// <summary>
        /// Runs last in Render, after the layout rebuild and scroll restore, so focus and reveal
        /// see final positions.
        /// </summary>
        void CompleteRewardRender()
        {
            if (!rewardFocusPending)
            {
                var current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                // With no pending request, only a selection stranded on a deactivated object is
                // repaired. Focus moves to the first reward card, or to Return when there are no
                // cards, without dismissing the hover preview.
                if (RewardsAvailable && current != null && !current.activeInHierarchy)
                    FocusReward(null, 0, reveal: true, dismissPreview: false);
                return;
            }
            rewardFocusPending = false;
            FocusReward(FindReward(rewardFocusId), rewardFocusIndex, rewardRevealPending);
        }

        /// <summary>
        /// Ids of 0 or less never match, so an unset origin or focus id returns null and callers
        /// fall back to an index.
        /// </summary>
        ItemCardView FindReward(int itemId) => itemId <= 0 ? null : rewardCards.Find(card => card != null && card.Item != null && card.Item.id == itemId);
        /// <summary>
        /// Handler for the comparison view's Closed event. It calls SuppressPreviewUntilExit on the
        /// origin card's relay, then refocuses and reveals that card or the one at the origin
        /// index.
        /// </summary>
        void RestoreRewardFocus()
        {
            var card = FindReward(rewardOriginId);
            if (card != null && card.Button != null)
                card.Button.GetComponent<ForayRewardItemRelay>()?.SuppressPreviewUntilExit();
            FocusReward(card, rewardOriginIndex, reveal: true);
        }

        /// <summary>
        /// Resolves the target card, or the card at the clamped fallback index, or Return when
        /// there are no cards. For example, index 5 with three cards clamps to 2, and -1 clamps to
        /// 0. If the chosen control is inactive or not interactable, the selection is cleared
        /// instead.
        /// </summary>
        void FocusReward(ItemCardView card, int fallbackIndex, bool reveal, bool dismissPreview = true)
        {
            if (!RewardsAvailable || rewardInputBlocked || EventSystem.current == null) return;
            if (card == null && rewardCards.Count > 0)
                card = rewardCards[Mathf.Clamp(fallbackIndex, 0, rewardCards.Count - 1)];
            var control = card != null ? card.Button : returnButton;
            if (control == null || !control.IsActive() || !control.IsInteractable())
            {
                EventSystem.current.SetSelectedGameObject(null);
                return;
            }
            if (dismissPreview && card != null && card.Button != null)
                card.Button.GetComponent<ForayRewardItemRelay>()?.SuppressPreviewUntilExit();
            if (dismissPreview)
            {
                // Results comparison deliberately remains open after selection. Prevent stale
                // EventSystem state from immediately previewing the next item underneath the
                // player's hover; real pointer movement/exit or keyboard navigation clears it.
                dismissedRewardSelectionId = card != null && card.Item != null ? card.Item.id : 0;
                DismissRewardPointerPreview();
            }
            // The flag is reset in a finally block, so an exception thrown from selection
            // callbacks cannot leave SelectReward disabled.
            suppressRewardSelection = true;
            try { EventSystem.current.SetSelectedGameObject(control.gameObject); }
            finally { suppressRewardSelection = false; }
            if (reveal) RevealRewardControl(control.transform as RectTransform);
        }

        /// <summary>
        /// A control counts as visible only when all four world corners fall inside the viewport
        /// rect, so a partly clipped card counts as hidden. Without a scroll view it returns false.
        /// </summary>
        bool RewardControlVisible(RectTransform target)
        {
            if (pageScroll == null || pageScroll.viewport == null || target == null) return false;
            target.GetWorldCorners(rewardCorners);
            return rewardCorners.All(corner => pageScroll.viewport.rect.Contains(pageScroll.viewport.InverseTransformPoint(corner)));
        }

        /// <summary>
        /// Forces layout first so the corners are current. It then measures the control's vertical
        /// extent in viewport space and scrolls by the smallest amount that brings it inside an
        /// 8-unit margin. Controls outside the scroll content are ignored.
        /// </summary>
        void RevealRewardControl(RectTransform target)
        {
            if (pageScroll == null || pageScroll.viewport == null || pageScroll.content == null || target == null || !target.IsChildOf(pageScroll.content)) return;
            LayoutRebuilder.ForceRebuildLayoutImmediate(pageScroll.content);
            Canvas.ForceUpdateCanvases(); var viewport = pageScroll.viewport; target.GetWorldCorners(rewardCorners);
            float minY = float.PositiveInfinity, maxY = float.NegativeInfinity;
            foreach (var corner in rewardCorners) { float y = viewport.InverseTransformPoint(corner).y; minY = Mathf.Min(minY, y); maxY = Mathf.Max(maxY, y); }
            // maxMove is the scrollable distance in content units. When the content is not taller
            // than the viewport there is nothing to scroll.
            float maxMove = pageScroll.content.rect.height - viewport.rect.height; if (maxMove <= 0f) return;
            // Scroll only when needed, and then as little as possible.
            float move = minY < viewport.rect.yMin + 8f ? viewport.rect.yMin + 8f - minY :
                maxY > viewport.rect.yMax - 8f ? viewport.rect.yMax - 8f - maxY : 0f;
            if (Mathf.Abs(move) < .1f) return;
            // StopMovement cancels leftover inertia, so the new position is not immediately
            // overwritten.
            pageScroll.StopMovement(); pageScroll.verticalNormalizedPosition = Mathf.Clamp01(pageScroll.verticalNormalizedPosition - move / maxMove);
        }

        /// <summary>
        /// Also recomputes every card's interactable state. Unblocking never enables a card unless
        /// a comparison view exists and the item id is positive.
        /// </summary>
        void SetRewardInputBlocked(bool value)
        {
            rewardInputBlocked = value;
            if (rewardComparison != null) rewardComparison.SetInputBlocked(value);
            foreach (var card in rewardCards)
                if (card != null && card.Button != null)
                    card.Button.interactable = !value && rewardComparison != null && card.Item != null && card.Item.id > 0;
        }

        /// <summary>
        /// Input is blocked before the inspection closes, so focus and selection gates reject
        /// anything triggered while state is reset. The card list is forgotten without destroying
        /// the card objects. All ids and indexes go back to 0.
        /// </summary>
        void ClearRewardInspection()
        {
            var wasVisible = rewardComparison != null && rewardComparison.IsVisible;
            SetRewardInputBlocked(true);
            if (rewardComparison != null) rewardComparison.CloseInspection(notify: false);
            rewardCards.Clear(); rewardEquipment = null;
            rewardOriginId = rewardOriginIndex = rewardFocusId = rewardFocusIndex = dismissedRewardSelectionId = 0;
            rewardFocusPending = rewardPointerDismissed = false;
            // Only when a preview was showing is the pointer position recorded, so the card still
            // under the mouse does not preview again at once.
            if (wasVisible) DismissRewardPointerPreview();
        }

        /// <summary>
        /// With no mouse device nothing is recorded, and pointer previews are never held back.
        /// </summary>
        void DismissRewardPointerPreview()
        {
            var pointer = Mouse.current;
            if (pointer == null)
                return;
            dismissedRewardPointer = pointer.position.ReadValue();
            rewardPointerDismissed = true;
        }

        /// <summary>
        /// Called from OnDestroy. It unsubscribes RestoreRewardFocus before destroying the view, so
        /// the closing view cannot call back into this component.
        /// </summary>
        void DisposeRewardComparison()
        {
            if (rewardComparison == null) return;
            rewardComparison.Closed -= RestoreRewardFocus;
            Destroy(rewardComparison.gameObject);
            rewardComparison = null;
        }

        /// <summary>
        /// These events are raised from the button handlers at the end of the class. The page never
        /// performs the requests itself.
        /// </summary>
        public event Action RefreshRequested, RetryRequested;
        public event Action<string> CreateRequested;
        public event Action<int> JoinRequested;
        public event Action<bool> ReadyRequested;
        public event Action StartRequested, LeaveLobbyRequested, LeaveCombatRequested, ReturnRequested;
        public event Action<string> TargetSelected;
        public event Action<DungeonAbility> AbilitySelected;

        /// <summary>
        /// When assigned, combat is drawn on this stage instead of actor cards. Many layout
        /// branches below test it for null to choose between the two styles.
        /// </summary>
        [SerializeField] CombatWorldStage worldStage;
        [SerializeField] GameObject contextPanel;
        [SerializeField] TextMeshProUGUI subtitle, error;
        [SerializeField] ScrollRect pageScroll;
        [SerializeField] GameObject restorePanel;
        [SerializeField] TextMeshProUGUI restoreMessage;
        [SerializeField] Button retryButton;
        [SerializeField] GameObject browserPanel;
        [SerializeField] ResponsiveLinearLayoutGroup browserLayout;
        [SerializeField] LayoutElement catalogSize, partiesSize, partySize, enemiesSize;
        [SerializeField] RectTransform catalogContent, partiesContent, partyContent, enemiesContent;
        [SerializeField] TextMeshProUGUI partiesEmpty;
        [SerializeField] Button refreshButton;
        [SerializeField] GameObject lobbyPanel;
        [SerializeField] TextMeshProUGUI lobbyHeading, lobbySummary;
        [SerializeField] RectTransform lobbyMembers;
        [SerializeField] Button readyButton;
        [SerializeField] TextMeshProUGUI readyLabel;
        [SerializeField] Button startButton, leaveLobbyButton;
        [SerializeField] GameObject combatPanel;
        [SerializeField] TextMeshProUGUI combatHeading;
        [SerializeField] RectTransform encounterProgress;
        [SerializeField] Sprite encounterMarker;
        [SerializeField] TextMeshProUGUI turnHint;
        [SerializeField] ResponsiveLinearLayoutGroup battlefieldLayout;
        [SerializeField] GameObject commandDock;
        [SerializeField] ResponsiveLinearLayoutGroup dockLayout;
        [SerializeField] LayoutElement commandSize;
        [SerializeField] TextMeshProUGUI bossTelegraph, commandHint, queueStatus;
        [SerializeField] RectTransform attackActions, guardActions, utilityActions;
        [SerializeField] Button leaveCombatButton;
        /// <summary>
        /// While this confirmation is open, RewardsAvailable is false.
        /// </summary>
        [SerializeField] GameObject leaveConfirmation;
        [SerializeField] Button confirmLeaveButton, stayButton;
        [SerializeField] GameObject resultsPanel;
        [SerializeField] TextMeshProUGUI resultsTitle, resultsSummary;
        [SerializeField] Image resultsMedallion, resultsAccent;
        [SerializeField] Sprite victoryIcon, defeatIcon;
        [SerializeField] TextMeshProUGUI rewardGold, rewardExperience, rewardLoot;
        [SerializeField] TextMeshProUGUI levelsGained, abilityUnlocks;
        [SerializeField] RectTransform lootContent;
        [SerializeField] Button returnButton;
        [SerializeField] ForayBoardCardView boardCardPrefab;
        [SerializeField] ForayActorView actorPrefab;
        [SerializeField] ForayAbilityView abilityPrefab;
        [SerializeField] ItemCardView lootPrefab;

        public CombatWorldStage WorldStage => worldStage;
        /// <summary>
        /// Set only in the browser phase when there is no startup error, and null in every other
        /// case.
        /// </summary>
        public DungeonDefinition[] Catalog { get; private set; }
        public ScrollRect PageScroll => pageScroll;
        public string QueueText => queueStatus != null ? queueStatus.text : string.Empty;
        /// <summary>
        /// Derived from whichever panel is active, checked in this order. Render keeps at most one
        /// of them active, and the value is empty when none is.
        /// </summary>
        public string Phase
        {
            get
            {
                if (restorePanel != null && restorePanel.activeSelf) return "restore";
                if (browserPanel != null && browserPanel.activeSelf) return "browser";
                if (lobbyPanel != null && lobbyPanel.activeSelf) return "lobby";
                if (combatPanel != null && combatPanel.activeSelf) return "combat";
                if (resultsPanel != null && resultsPanel.activeSelf) return "results";
                return string.Empty;
            }
        }
        public IReadOnlyList<ForayAbilityView> AbilityCards => abilityCards;

        readonly List<ForayAbilityView> abilityCards = new List<ForayAbilityView>();
        readonly List<ForayActorView> partyCards = new List<ForayActorView>();
        readonly List<ForayActorView> enemyCards = new List<ForayActorView>();
        /// <summary>
        /// Change detectors for LateUpdate: formations are re-applied when either zone width
        /// changes, and layout when the page size changes.
        /// </summary>
        Vector2 lastFormationWidths;
        Vector2 lastSize;
        /// <summary>
        /// The ready value ToggleReady sends. It is true when the player's own lobby member exists
        /// and is not yet ready.
        /// </summary>
        bool readyNext;
        /// <summary>
        /// The phase, session id and character id of the last full render. These decide scroll
        /// reset, whether the results context is kept, and when a finished combat gets a final
        /// presentation.
        /// </summary>
        string renderedPhase;
        int renderedSessionId;
        int renderedOwner;
        /// <summary>
        /// Identify the session and character whose final presentation is running. Renders for that
        /// same pair are stored instead of drawn.
        /// </summary>
        int finalOwner, finalSession;
        Coroutine finalTransition;
        Action finalRender;
        /// <summary>
        /// True while the stored render replays, so Render skips the presentation check and draws
        /// normally.
        /// </summary>
        bool flushingFinal;

        /// <summary>
        /// Wires every button and the stage's target selection, hides the confirmation and applies
        /// the first layout. OnDestroy removes the same listeners one for one.
        /// </summary>
        void Awake()
        {
            FantasyUiTheme.FitControlCaption(leaveCombatButton);
            Listen(retryButton, Retry, true); Listen(refreshButton, Refresh, true); Listen(readyButton, ToggleReady, true);
            Listen(startButton, StartForay, true); Listen(leaveLobbyButton, LeaveLobby, true); Listen(leaveCombatButton, OpenLeaveConfirmation, true);
            Listen(confirmLeaveButton, LeaveCombat, true); Listen(stayButton, CloseLeaveConfirmation, true); Listen(returnButton, Return, true);
            if (worldStage != null) worldStage.TargetSelected += SelectTarget;
            if (leaveConfirmation != null) leaveConfirmation.SetActive(false);
            ApplyLayout();
        }

        void OnDestroy()
        {
            DisposeRewardComparison();
            Listen(retryButton, Retry, false); Listen(refreshButton, Refresh, false); Listen(readyButton, ToggleReady, false);
            Listen(startButton, StartForay, false); Listen(leaveLobbyButton, LeaveLobby, false); Listen(leaveCombatButton, OpenLeaveConfirmation, false);
            Listen(confirmLeaveButton, LeaveCombat, false); Listen(stayButton, CloseLeaveConfirmation, false); Listen(returnButton, Return, false);
            if (worldStage != null) worldStage.TargetSelected -= SelectTarget;
        }

        /// <summary>
        /// Runs every frame. Layout and formations are redone only when sizes change, but action
        /// rows and ability card compactness are re-applied each frame. Compact mode is always on
        /// when a world stage exists.
        /// </summary>
        void LateUpdate()
        {
            if (((RectTransform)transform).rect.size != lastSize) ApplyLayout();
            if (new Vector2(partyContent.rect.width, enemiesContent.rect.width) != lastFormationWidths) ApplyFormations();
            bool compactCombat = worldStage != null || CombatActionLayout.IsCompact((RectTransform)transform);
            foreach (var row in new[] { attackActions, utilityActions })
                CombatActionLayout.Arrange(row, compactCombat);
            var tooltip = ResolveTooltip();
            foreach (var card in abilityCards) card.SetCompact(compactCombat, tooltip, commandDock != null ? (RectTransform)commandDock.transform : null);
            FitCombatHeader();
            FitCommandDockHeight();
            if (worldStage != null) { FitIllustratedFormationHeight(); worldStage.FitHeightToViewport(pageScroll, worldStage.MinimumHeight); }
        }

        HoverTooltipView combatTooltip;
        TextMeshProUGUI encounterCount;
        /// <summary>
        /// Cached after the first lookup. It prefers the shell's tooltip, including inactive ones,
        /// and otherwise searches the scene.
        /// </summary>
        HoverTooltipView ResolveTooltip()
        {
            if (combatTooltip != null) return combatTooltip;
            var shell = GetComponentInParent<GameShellView>();
            combatTooltip = shell != null ? shell.GetComponentInChildren<HoverTooltipView>(true)
                                           : FindAnyObjectByType<HoverTooltipView>();
            return combatTooltip;
        }

        /// <summary>
        /// The error label is hidden for a null or empty message, and the context panel follows.
        /// </summary>
        public void SetError(string message)
        {
            Set(error, message);
            if (error != null) error.gameObject.SetActive(!string.IsNullOrEmpty(message));
            RefreshContextVisibility();
        }

        /// <summary>
        /// The context panel stays visible only while the subtitle or the error label is visible.
        /// </summary>
        void RefreshContextVisibility()
        {
            if (contextPanel != null)
                contextPanel.SetActive((subtitle != null && subtitle.gameObject.activeSelf) ||
                    (error != null && error.gameObject.activeSelf));
        }

        /// <summary>
        /// A queued action gets a distinct ink color. An empty queue uses the muted ink.
        /// </summary>
        public void SetQueue(string text, bool hasQueuedAction)
        {
            Set(queueStatus, text);
            if (queueStatus != null) queueStatus.color = hasQueuedAction
                ? (Color)new Color32(113, 50, 24, 255) : ParchmentUiTheme.MutedInk;
        }
        /// <summary>
        /// A running final presentation forces busy and disables queuing, whatever the caller
        /// passes.
        /// </summary>
        public void SetBusy(bool busy, bool allowQueue)
        {
            if (finalTransition != null) { busy = true; allowQueue = false; }
            // allowQueue refers only to the command dock: the reward/comparison controls
            // have their own gate, so a valid combat queue must not unlock stale loot.
            foreach (var button in new[] { refreshButton, retryButton, readyButton, leaveLobbyButton, leaveCombatButton, confirmLeaveButton, returnButton })
                if (button != null && button.gameObject.activeSelf) button.interactable = !busy;
            // The start button is combined with &= so this method only ever disables it. Enabling
            // depends on readiness and happens in RenderLobby.
            if (startButton != null && startButton.gameObject.activeSelf) startButton.interactable &= !busy;
            // Ability buttons are only ever turned off here. Their enabled state comes from the
            // card render in RenderCombat.
            foreach (var card in abilityCards) if (card != null && card.Button != null && !allowQueue) card.Button.interactable = false;
            // Board card buttons are only ever turned off here. Cards already deactivated by Clear
            // are skipped, because inactive children are not searched.
            if (browserPanel != null) foreach (var card in browserPanel.GetComponentsInChildren<ForayBoardCardView>()) if (card.ActionButton != null) card.ActionButton.interactable &= !busy;
            // Loot stays blocked while busy or whenever rewards are not available.
            SetRewardInputBlocked(busy || !RewardsAvailable);
        }

        /// <summary>
        /// The single entry point for drawing the page. Before a completed combat's results are
        /// shown, the last stage frame may be presented first while this render is stored and
        /// replayed afterwards.
        /// </summary>
        public void Render(DungeonDefinition[] catalog, DungeonSnapshot[] lobbies, DungeonSnapshot dungeon, CharacterData hero, int selectedCharacterId, bool restoring, bool busy, bool needsRestore, string startupError, string selectedTargetId, string queuedActionId, string queuedTargetId)
        {
            if (!flushingFinal)
            {
                // While a presentation runs for this same session and character, the newest
                // arguments replace the stored closure and the page stays busy. Any other render
                // cancels the presentation.
                if (finalTransition != null)
                {
                    if (!restoring && dungeon != null && dungeon.IsCompleted && dungeon.id == finalSession && selectedCharacterId == finalOwner)
                    {
                        finalRender = () => Render(catalog, lobbies, dungeon, hero, selectedCharacterId, restoring, busy, needsRestore, startupError, selectedTargetId, queuedActionId, queuedTargetId);
                        SetBusy(true, false);
                        return;
                    }
                    CancelFinalPresentation();
                }
                // A character switch drops whatever the stage was showing for the previous
                // character.
                if (renderedOwner != selectedCharacterId && worldStage != null) worldStage.Clear();
                // Triggers only on the step from combat into the completed state of the same
                // session and character. The stage renders the final frame with its last flag
                // true, and if it starts presenting, the results render waits for it.
                if (!restoring && dungeon != null && dungeon.IsCompleted && renderedPhase == "combat" &&
                    renderedOwner == selectedCharacterId && renderedSessionId == dungeon.id && worldStage != null)
                {
                    // Time passed to the stage is Unix time in seconds with fractions.
                    worldStage.RenderForay(dungeon, null, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d, true);
                    if (worldStage.IsPresenting)
                    {
                        finalOwner = selectedCharacterId; finalSession = dungeon.id;
                        finalRender = () => Render(catalog, lobbies, dungeon, hero, selectedCharacterId, restoring, busy, needsRestore, startupError, selectedTargetId, queuedActionId, queuedTargetId);
                        finalTransition = StartCoroutine(FinishPresentation());
                        SetBusy(true, false); return;
                    }
                }
            }
            Set(subtitle, dungeon == null ? UiText.Get("foray.introduction", "A public party of 1-3 heroes. Built for teamwork; solo attempts are unforgiving.") :
                UiText.Get("foray.destination.heading", "{0} | Fixed level {1}", dungeon.label, dungeon.level));
            bool browser = !restoring && dungeon == null; Catalog = browser && string.IsNullOrEmpty(startupError) ? catalog : null;
            // The phases exclude each other. Any snapshot that is neither a lobby nor completed
            // counts as combat.
            bool lobby = !restoring && dungeon != null && dungeon.IsLobby; bool results = !restoring && dungeon != null && dungeon.IsCompleted; bool combat = !restoring && dungeon != null && !lobby && !results;
            ZoneAmbiencePlayer.Set(this, combat && !needsRestore ? QuaveZoVisualCatalog.ForayAmbience(dungeon.dungeon_key, dungeon.zone_key) : null);
            // Scroll resets to the top whenever the phase or session changes. Otherwise the
            // current position is kept.
            string nextPhase = restoring ? "restore" : browser ? "browser" : lobby ? "lobby" : results ? "results" : "combat"; int nextSession = dungeon != null ? dungeon.id : 0; bool resetScroll = renderedPhase != nextPhase || renderedSessionId != nextSession;
            // A results render that repeats the same session for the same character keeps the open
            // comparison and focus.
            bool resultsRecovered = nextPhase == "results" && renderedPhase == "results" && renderedSessionId == nextSession && renderedOwner == selectedCharacterId;
            // A recovered result keeps its context; every other route closes a pinned comparison.
            if (!resultsRecovered) ClearRewardInspection();
            // Read before panels switch, so a re-render of the same phase returns to where the
            // player was.
            float restoredScroll = pageScroll != null ? pageScroll.verticalNormalizedPosition : 1f;
            renderedPhase = nextPhase; renderedSessionId = nextSession; renderedOwner = selectedCharacterId; if (subtitle != null) subtitle.gameObject.SetActive(!combat && !results);
            RefreshContextVisibility();
            SetActive(restorePanel, restoring); SetActive(browserPanel, browser); SetActive(lobbyPanel, lobby); SetActive(combatPanel, combat);
            if (!combat && worldStage != null) worldStage.Clear();
            // The leave confirmation closes when leaving combat or switching session. The ability
            // list is emptied outside combat so LateUpdate does not touch destroyed cards.
            SetActive(commandDock, combat); SetActive(resultsPanel, results); if (leaveConfirmation != null && (!combat || resetScroll)) leaveConfirmation.SetActive(false); if (!combat) abilityCards.Clear();
            if (restoring) Set(restoreMessage, string.IsNullOrEmpty(startupError) ? UiText.Get("foray.restore.checking", "Checking for unfinished adventures...") : startupError);
            else if (browser) RenderBrowser(catalog, lobbies, hero, busy);
            else if (lobby) RenderLobby(dungeon, selectedCharacterId, busy);
            else if (combat) RenderCombat(dungeon, selectedCharacterId, busy, needsRestore, selectedTargetId, queuedActionId, queuedTargetId);
            else if (results) RenderResults(dungeon, hero != null ? hero.equipment : null, busy);
            // A pending restore forces busy and blocks queuing even during combat.
            SetBusy(busy || needsRestore, combat && !needsRestore);
            ApplyLayout();
            // Layout is rebuilt before the position is set, so the normalized value applies to the
            // new content height.
            if (pageScroll != null) { LayoutRebuilder.ForceRebuildLayoutImmediate(pageScroll.content); pageScroll.verticalNormalizedPosition = resetScroll ? 1f : restoredScroll; }
            CompleteRewardRender();
        }

        /// <summary>
        /// Waits frame by frame until the stage stops presenting. finalTransition is cleared before
        /// the replay, so SetBusy and RewardsAvailable treat the replay as a normal render.
        /// </summary>
        IEnumerator FinishPresentation()
        {
            while (worldStage?.IsPresenting == true) yield return null;
            finalTransition = null; var render = finalRender; finalRender = null;
            flushingFinal = true; try { if (render != null) render(); }
            finally { flushingFinal = false; }
        }

        /// <summary>
        /// Stops the coroutine, discards the stored render and clears the stage.
        /// </summary>
        void CancelFinalPresentation()
        {
            if (finalTransition != null) StopCoroutine(finalTransition);
            finalTransition = null; finalRender = null;
            if (worldStage != null) worldStage.Clear();
        }

        /// <summary>
        /// A disabled page drops any pending presentation and all reward inspection state.
        /// </summary>
        void OnDisable()
        {
            CancelFinalPresentation();
            ClearRewardInspection();
        }
        /// <summary>
        /// Computes whole seconds left as ceil(deadline - now), never below 0. For example, a
        /// deadline of 100.2 at time 97.5 gives 2.7, shown as 3. It names the player, another
        /// actor, or a resolving turn.
        /// </summary>
        public void UpdateTurn(DungeonSnapshot dungeon, int selectedCharacterId)
        {
            if (dungeon == null || dungeon.IsLobby || dungeon.IsCompleted || turnHint == null) return;
            var actor = dungeon.Actor(dungeon.turn_actor_id);
            if (worldStage != null) worldStage.UpdateDeadline(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d);
            int seconds = Math.Max(0, (int)Math.Ceiling(dungeon.turn_deadline - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d));
            // The turn counts as the player's only when the turn actor is on the player team and
            // belongs to the selected character.
            bool mine = actor != null && actor.character_id == selectedCharacterId && actor.team == "player";
            turnHint.text = mine ? UiText.Get("foray.turn.yours", "Your turn | {0}s | Auto-defense on a missed turn", seconds) : actor != null ? UiText.Get("foray.turn.actor", "{0}'s turn | {1}s | Auto-defense on a missed turn", actor.name, seconds) : UiText.Get("foray.turn.resolving", "Resolving turn | {0}s | Auto-defense on a missed turn", seconds);
            if (worldStage != null) worldStage.SetTurnHint(turnHint.text);
        }

        /// <summary>
        /// Rebuilds both lists. A destination is enabled when the hero meets its minimum level and
        /// the page is not busy. A lobby is joinable under the same level rule and with fewer than
        /// 3 members.
        /// </summary>
        void RenderBrowser(DungeonDefinition[] catalog, DungeonSnapshot[] lobbies, CharacterData hero, bool busy)
        {
            Clear(catalogContent); Clear(partiesContent);
            foreach (var definition in catalog ?? new DungeonDefinition[0])
            {
                if (definition == null || boardCardPrefab == null || catalogContent == null) continue;
                var card = Instantiate(boardCardPrefab, catalogContent); card.name = "Destination-" + definition.key;
                bool canJoin = hero != null && hero.level >= definition.min_level && !busy;
                // Each closure captures its own loop variable, so every card requests its own
                // destination key.
                card.RenderDestination(definition, canJoin, () => CreateRequested?.Invoke(definition.key));
            }
            if (partiesEmpty != null) partiesEmpty.gameObject.SetActive(lobbies == null || lobbies.Length == 0);
            foreach (var lobby in lobbies ?? new DungeonSnapshot[0])
            {
                if (lobby == null || boardCardPrefab == null || partiesContent == null) continue;
                var members = lobby.members ?? new DungeonMember[0];
                var card = Instantiate(boardCardPrefab, partiesContent); card.name = "Lobby-" + lobby.id;
                bool join = hero != null && hero.level >= lobby.min_level && members.Length < 3 && !busy;
                card.RenderLobby(lobby, join, () => JoinRequested?.Invoke(lobby.id));
            }
        }

        void RenderLobby(DungeonSnapshot dungeon, int selectedCharacterId, bool busy)
        {
            Set(lobbyHeading, UiText.Get("foray.lobby.heading", "Gather your party"));
            // everyoneReady starts false for an empty lobby, so the start button cannot be enabled
            // with no members.
            var members = dungeon.members ?? new DungeonMember[0]; DungeonMember self = null; bool everyoneReady = members.Length > 0;
            Clear(lobbyMembers);
            foreach (var member in members)
            {
                if (member == null) continue;
                if (member.character_id == selectedCharacterId) self = member;
                everyoneReady &= member.ready;
                if (boardCardPrefab != null && lobbyMembers != null)
                    Instantiate(boardCardPrefab, lobbyMembers).RenderMember(member, member.character_id == dungeon.host_character_id);
            }
            Set(lobbySummary, members.Length == 1 ? UiText.Get("foray.lobby.solo", "{0}/3 heroes | Solo entry is allowed, but the enemies keep their full strength.", members.Length) :
                UiText.Get("foray.lobby.party", "{0}/3 heroes | Coordinate your targets and watch for boss abilities.", members.Length));
            // The label shows the action the button will send: ready up when not ready, otherwise
            // not ready.
            readyNext = self != null && !self.ready; Set(readyLabel, readyNext ? UiText.Get("foray.lobby.ready_up", "Ready up") : UiText.Get("foray.lobby.not_ready", "Not ready"));
            if (readyButton != null) { readyButton.gameObject.SetActive(self != null); readyButton.interactable = self != null && !busy; }
            // Only the host sees the start button. It is enabled when every member is ready and
            // the page is not busy.
            if (startButton != null) { startButton.gameObject.SetActive(dungeon.host_character_id == selectedCharacterId); startButton.interactable = everyoneReady && members.Length <= 3 && !busy; }
            if (leaveLobbyButton != null) leaveLobbyButton.interactable = !busy;
        }
        /// <summary>
        /// Draws the header, encounter progress, command hint, either the actor cards or the world
        /// stage, the boss warning, the queue text and the ability cards. It finishes by updating
        /// the turn countdown.
        /// </summary>
        void RenderCombat(DungeonSnapshot dungeon, int selectedCharacterId, bool busy, bool needsRestore, string selectedTargetId, string queuedActionId, string queuedTargetId)
        {
            CombatPresentationTheme.Dock(commandDock != null ? commandDock.transform : null);
            if (combatHeading != null) { CombatPresentationTheme.Paper(combatHeading.transform.parent.GetComponent<Image>()); combatHeading.color = ParchmentUiTheme.Ink; combatHeading.outlineWidth = 0f; }
            if (worldStage != null) worldStage.RenderForay(dungeon, selectedTargetId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d, false);
            if (battlefieldLayout != null) battlefieldLayout.gameObject.SetActive(worldStage == null);
            if (turnHint != null) turnHint.gameObject.SetActive(worldStage == null);
            Set(combatHeading, UiText.Get("foray.combat.heading", "{0} | Level {1} | Round {2}", dungeon.label, dungeon.level, dungeon.round));
            CombatPresentationTheme.EncounterProgress(encounterProgress, dungeon.encounter_count, dungeon.encounter_index, encounterMarker);
            encounterCount = CombatPresentationTheme.EncounterCounter(
                encounterProgress, combatHeading, encounterCount,
                dungeon.encounter_index, dungeon.encounter_count);
            if (encounterProgress != null)
            {
                var hover = encounterProgress.GetComponent<HoverTooltipTrigger>();
                if (hover != null)
                {
                    hover.SetView(ResolveTooltip());
                    hover.SetText(UiText.Get(
                        "combat.encounter.tooltip",
                        "Encounter {0} of {1}",
                        dungeon.encounter_index,
                        dungeon.encounter_count));
                }
            }
            // It is the player's turn only when their actor is alive and holds the turn.
            var player = dungeon.Player(selectedCharacterId); bool mine = player != null && player.hp > 0 && dungeon.turn_actor_id == player.id;
            Set(commandHint, worldStage != null && worldStage.IsPresenting ? UiText.Get("combat.command.resolving", "Resolving the clash...") :
                mine ? UiText.Get("combat.command.choose", "Choose an action") : player != null && player.hp <= 0 ? UiText.Get("foray.combat.down", "You are down. Follow your party as they finish the dungeon.") :
                UiText.Get("foray.combat.waiting", "Waiting for your companion's turn..."));
            Clear(partyContent); Clear(enemiesContent); partyCards.Clear(); enemyCards.Clear();
            // Actor cards are built only without a world stage. With a stage, the loop runs over
            // an empty array.
            foreach (var actor in worldStage == null ? dungeon.actors ?? new DungeonActor[0] : new DungeonActor[0])
            {
                // Actors whose team is neither enemy nor player get no card.
                if (actor == null || actorPrefab == null) continue; var host = actor.team == "enemy" ? enemiesContent : actor.team == "player" ? partyContent : null; if (host == null) continue;
                // Every actor card gets its own new FormationRow, which ApplyFormations later
                // aligns.
                var row = FormationRow(host); var card = Instantiate(actorPrefab, row); card.name = "Actor-" + actor.id;
                card.Render(actor, actor.id == selectedTargetId, actor.id == dungeon.turn_actor_id, dungeon.AllowsAllyTargeting); card.Selected += SelectTarget;
                (actor.team == "enemy" ? enemyCards : partyCards).Add(card);
            }
            string telegraph = ActiveBossTelegraph(dungeon); Set(bossTelegraph, string.IsNullOrEmpty(telegraph) ? string.Empty : UiText.Get("foray.combat.boss_ability", "BOSS ABILITY: {0}", telegraph));
            if (bossTelegraph != null) bossTelegraph.gameObject.SetActive(!string.IsNullOrEmpty(telegraph));
            bool queued = !string.IsNullOrEmpty(queuedActionId);
            SetQueue(queued ? UiText.Get("foray.queue.queued", "QUEUED: {0}", QueuedAbilityLabel(dungeon, queuedActionId, queuedTargetId)) : UiText.Get("foray.queue.empty", "No ability queued"), queued);
            Clear(attackActions); Clear(guardActions); Clear(utilityActions);
            // The guard row is shown only when the snapshot offers the guard ability.
            if (guardActions != null) guardActions.gameObject.SetActive(Array.Exists(dungeon.actions ?? new DungeonAbility[0], ability => ability != null && ability.id == "dungeon_guard"));
            abilityCards.Clear();
            foreach (var ability in dungeon.actions ?? new DungeonAbility[0])
            {
                if (ability == null || abilityPrefab == null) continue;
                var host = ability.id == "dungeon_guard" ? guardActions : ability.category == "utility" ? utilityActions : attackActions; if (host == null) continue;
                string effectiveTarget = ability.ResolveTargetId(dungeon, player, selectedTargetId);
                // Needs a living player, no cooldown, no pending restore and a resolvable target.
                // On the player's own turn the ability must also be available, unless the page is
                // busy.
                bool allowed = player != null && player.hp > 0 && ability.cooldown_remaining == 0 && !needsRestore && effectiveTarget != null && (!mine || ability.available || busy);
                var card = Instantiate(abilityPrefab, host); card.name = "Ability-" + ability.id;
                // The last argument highlights the guard ability while a boss telegraph is active.
                card.Render(ability, allowed, queuedActionId == ability.id, ability.id == "dungeon_guard" && !string.IsNullOrEmpty(telegraph));
                card.Selected += SelectAbility; abilityCards.Add(card);
            }
            UpdateTurn(dungeon, selectedCharacterId);
        }

        void RenderResults(DungeonSnapshot dungeon, EquipmentData equipment, bool busy)
        {
            // The medallion, panel image and accent are dereferenced without null checks, so these
            // references must be assigned for the results phase.
            bool victory = dungeon.outcome == "victory"; resultsMedallion.sprite = victory ? victoryIcon : defeatIcon;
            resultsPanel.GetComponent<Image>().color = victory ? Color.white : (Color)new Color32(234, 232, 225, 255);
            resultsAccent.color = victory ? new Color32(230, 174, 75, 255) : new Color32(183, 82, 74, 255);
            Set(resultsTitle, victory ? UiText.Get("foray.results.victory", "Foray Complete") : UiText.Get("foray.results.defeat", "Foray Failed"));
            Set(resultsSummary, victory ? UiText.Get("foray.results.victory_summary", "Your party defeated the final boss.") : UiText.Get("foray.results.defeat_summary", "Your party's expedition has ended."));
            // Feedback is keyed by dungeon id and told whether any gold, experience or loot was
            // gained.
            var result = dungeon.result; FantasyResultFeedback.Show(this, "foray:" + dungeon.id, victory, resultsMedallion.rectTransform, result != null && (result.gold_gained > 0 || result.xp_gained > 0 || (result.loot?.Length ?? 0) > 0));
            Set(rewardGold, result != null ? "+" + result.gold_gained : "+0"); Set(rewardExperience, result != null ? "+" + result.xp_gained : "+0");
            var loot = result != null ? result.loot ?? new InventoryItemData[0] : new InventoryItemData[0];
            Set(rewardLoot, loot.Length == 0 ? UiText.Get("results.loot.empty", "No loot") : loot.Length == 1 ? UiText.Get("results.loot.one", "{0} find", loot.Length) : UiText.Get("results.loot.many", "{0} finds", loot.Length));
            // The levels line is empty when no level was gained. It uses singular text for exactly
            // one level.
            Set(levelsGained, result != null && result.LevelsGainedCount > 0 ? (result.LevelsGainedCount == 1 ? UiText.Get("results.levels.one", "+{0} level", result.LevelsGainedCount) : UiText.Get("results.levels.many", "+{0} levels", result.LevelsGainedCount)) : string.Empty);
            RenderAbilityUnlocks(result, victory);
            RenderRewardItems(loot, equipment);
            if (returnButton != null) returnButton.interactable = !busy;
        }

        /// <summary>
        /// Skipped while the page has no size, leaving lastSize unchanged so LateUpdate retries.
        /// Below 850 units wide the panels stack. At width 1000 the catalog gets 580, the parties
        /// list 380, and each formation 470.
        /// </summary>
        void ApplyLayout()
        {
            var size = ((RectTransform)transform).rect.size; if (size.x <= 0f || size.y <= 0f) return; lastSize = size;
            bool vertical = size.x < 850f;
            if (browserLayout != null) browserLayout.Vertical = vertical; if (battlefieldLayout != null) battlefieldLayout.Vertical = vertical;
            if (browserLayout != null) browserLayout.childForceExpandWidth = vertical; if (battlefieldLayout != null) battlefieldLayout.childForceExpandWidth = vertical;
            if (dockLayout != null) { dockLayout.Vertical = false; dockLayout.childForceExpandWidth = true; }
            // A preferred width of -1 leaves that width unset on the LayoutElement when the panels
            // stack.
            SetPanelSize(catalogSize, vertical ? -1 : size.x * .58f, 1, -1, 0); SetPanelSize(partiesSize, vertical ? -1 : size.x * .38f, 1, -1, 0);
            SetPanelSize(partySize, vertical ? -1 : size.x * .47f, 1, -1, 0); SetPanelSize(enemiesSize, vertical ? -1 : size.x * .47f, 1, -1, 0);
            SetPanelSize(commandSize, -1, 1, -1, 0);
            var commandLayout = commandSize != null ? commandSize.GetComponent<VerticalLayoutGroup>() : null;
            // With a world stage, the command column is tighter and both action cells flex to
            // share the width.
            if (worldStage != null && commandLayout != null) commandLayout.spacing = 3;
            if (worldStage != null) foreach (var row in new[] { attackActions, utilityActions })
            {
                var cell = row != null && row.parent != null ? row.parent.GetComponent<LayoutElement>() : null;
                if (cell != null)
                {
                    cell.minWidth = cell.preferredWidth = 0f; cell.maxWidth = float.MaxValue; cell.flexibleWidth = 1f;
                }
            }
            ApplyFormations();
        }

        /// <summary>
        /// Header height is max(52, max(textHeight, 36) + vertical padding), with padding taken as
        /// 16 when there is no row group. For example, 40 units of text plus 16 padding gives 56.
        /// Changes under .5 are ignored so the every-frame call does not churn layout.
        /// </summary>
        void FitCombatHeader()
        {
            if (combatHeading == null || !combatHeading.gameObject.activeInHierarchy || encounterProgress == null) return;
            var layout = combatHeading.transform.parent.GetComponent<LayoutElement>();
            var text = combatHeading.GetComponent<LayoutElement>();
            if (layout == null || text == null || combatHeading.rectTransform.rect.width <= 0f) return;
            float textHeight = Mathf.Ceil(combatHeading.GetPreferredValues(combatHeading.text,
                combatHeading.rectTransform.rect.width, 0).y);
            var row = layout.GetComponent<HorizontalLayoutGroup>();
            float target = Mathf.Max(52f, Mathf.Max(textHeight, 36f) + (row != null ? row.padding.vertical : 16f));
            text.preferredHeight = textHeight;
            if (Mathf.Abs(layout.preferredHeight - target) < .5f) return;
            layout.minHeight = layout.preferredHeight = target;
            layout.maxHeight = float.MaxValue;
        }

        /// <summary>
        /// Sizes the icon scroll area to its content, then sets the dock to the padding plus the
        /// command column's preferred height. A rebuild is requested only when min or preferred
        /// height differs by .5 or more.
        /// </summary>
        void FitCommandDockHeight()
        {
            if (commandDock == null || !commandDock.activeSelf || dockLayout == null || commandSize == null) return;
            CombatPresentationTheme.FitDockInsets(dockLayout);
            var icons = commandSize.GetComponentInChildren<ScrollRect>();
            var iconElement = icons != null ? icons.GetComponent<LayoutElement>() : null;
            if (iconElement != null && icons.content != null)
            {
                iconElement.preferredHeight = LayoutUtility.GetPreferredHeight(icons.content);
                iconElement.flexibleHeight = 0f;
            }
            float preferred = dockLayout.padding.vertical + LayoutUtility.GetPreferredHeight((RectTransform)commandSize.transform);
            var element = commandDock.GetComponent<LayoutElement>();
            if (element == null || (Mathf.Abs(element.preferredHeight - preferred) < .5f && Mathf.Abs(element.minHeight - preferred) < .5f)) return;
            element.minHeight = element.preferredHeight = preferred; element.maxHeight = float.MaxValue; element.flexibleHeight = 0f;
            LayoutRebuilder.MarkLayoutForRebuild((RectTransform)transform);
        }

        /// <summary>
        /// Stacked formations need the sum of both heights plus spacing, and side-by-side ones need
        /// the taller of the two. Padding is added either way, and a LayoutElement is created if
        /// missing.
        /// </summary>
        void FitIllustratedFormationHeight()
        {
            if (battlefieldLayout == null || partySize == null || enemiesSize == null) return;
            float party = LayoutUtility.GetPreferredHeight((RectTransform)partySize.transform);
            float enemy = LayoutUtility.GetPreferredHeight((RectTransform)enemiesSize.transform);
            float cost = battlefieldLayout.padding.vertical + (battlefieldLayout.Vertical
                ? party + enemy + battlefieldLayout.spacing : Mathf.Max(party, enemy));
            var element = battlefieldLayout.TryGetComponent(out LayoutElement existingLayoutElement) ? existingLayoutElement :
                battlefieldLayout.gameObject.AddComponent<LayoutElement>();
            element.minHeight = 0f; element.preferredHeight = cost; element.flexibleHeight = 0f;
            element.maxHeight = float.MaxValue;
        }
        /// <summary>
        /// Builds a full-width, flexible horizontal row with 6-unit spacing that does not
        /// force-expand children, so each card keeps the size ApplyFormations gives it.
        /// </summary>
        static RectTransform FormationRow(RectTransform host)
        {
            var row = new GameObject("FormationRow", typeof(RectTransform), typeof(HorizontalLayoutGroup)); row.transform.SetParent(host, false);
            var root = row.AddComponent<LayoutElement>(); root.minWidth = root.preferredWidth = 0; root.flexibleWidth = 1; root.maxWidth = root.maxHeight = float.MaxValue;
            var group = (HorizontalLayoutGroup)row.GetComponent<HorizontalLayoutGroup>(); group.spacing = 6; group.childControlWidth = group.childControlHeight = true; group.childForceExpandWidth = group.childForceExpandHeight = false;
            return (RectTransform)row.transform;
        }
        /// <summary>
        /// Spacing becomes denser when either side has 3 or more cards. The first pass covers the
        /// party and the second the enemies.
        /// </summary>
        void ApplyFormations()
        {
            lastFormationWidths = new Vector2(partyContent.rect.width, enemiesContent.rect.width);
            var size = ((RectTransform)transform).rect.size; bool dense = Math.Max(partyCards.Count, enemyCards.Count) >= 3;
            SetFormationSpacing(partyContent, dense); SetFormationSpacing(enemiesContent, dense);
            for (int pass = 0; pass < 2; pass++)
            {
                var cards = pass == 0 ? partyCards : enemyCards; float width = pass == 0 ? lastFormationWidths.x : lastFormationWidths.y;
                for (int index = 0; index < cards.Count; index++)
                {
                    var card = cards[index]; if (card == null) continue;
                    if (worldStage != null)
                    {
                        // Equal slices of the zone while preserving the six-pixel column gaps.
                        card.SetIllustratedFormationSize(Mathf.Max(0f, (width - Mathf.Max(0, cards.Count - 1) * 6f) / Mathf.Max(1, cards.Count)));
                        continue;
                    }
                    // Centering applies only on the enemy side: a lone enemy, a boss, or the
                    // middle of three.
                    bool single = pass == 1 && (cards.Count == 1 || card.IsBoss || (cards.Count == 3 && index == 1));
                    // Below 700 units the full width is used. The party uses .83, a lone enemy or
                    // a boss .78, and other enemies .94.
                    float width_ratio = size.x < 700 ? 1f : pass == 0 ? .83f : (single && (cards.Count == 1 || card.IsBoss) ? .78f : .94f);
                    card.SetFormationSize(Mathf.Max(0, width * width_ratio), size.y <= 800, dense);
                    (card.transform.parent.GetComponent<HorizontalLayoutGroup>()).childAlignment = single ? TextAnchor.MiddleCenter :
                        (pass == 0 ? index % 2 == 1 : index % 2 == 0) ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
                }
            }
        }
        /// <summary>
        /// Expects a VerticalLayoutGroup on the content and on its parent, and a child named
        /// Heading with a LayoutElement under the parent.
        /// </summary>
        static void SetFormationSpacing(RectTransform content, bool full)
        {
            content.GetComponent<VerticalLayoutGroup>().spacing = full ? 4 : 7;
            var host = content.parent.GetComponent<VerticalLayoutGroup>(); host.spacing = full ? 4 : 7;
            host.padding = full ? new RectOffset(6, 6, 6, 6) : new RectOffset(8, 8, 8, 8);
            content.parent.Find("Heading").GetComponent<LayoutElement>().preferredHeight = full ? 24 : 28;
        }
        /// <summary>
        /// Returns the intent of the first living boss that has one, or null when no boss is
        /// telegraphing.
        /// </summary>
        static string ActiveBossTelegraph(DungeonSnapshot dungeon)
        {
            foreach (var actor in dungeon.actors ?? new DungeonActor[0]) if (actor != null && actor.is_boss && actor.hp > 0 && !string.IsNullOrEmpty(actor.intent)) return actor.intent;
            return null;
        }
        /// <summary>
        /// Self-only abilities that cannot target allies show just their label. Others append the
        /// target name when it resolves. An id not among the actions gives the unknown text.
        /// </summary>
        static string QueuedAbilityLabel(DungeonSnapshot dungeon, string actionId, string targetId)
        {
            foreach (var ability in dungeon.actions ?? new DungeonAbility[0])
            {
                if (ability == null || ability.id != actionId) continue;
                if (ability.target == "self" && !ability.can_target_ally) return ability.label;
                string target = dungeon.TargetName(targetId);
                return target != null ? UiText.Get("foray.queue.target", "{0} -> {1}", ability.label, target) : ability.label;
            }
            return UiText.Get("foray.queue.unknown", "Unknown ability");
        }
        /// <summary>
        /// Also lifts the max width and height caps, so the preferred values decide the size.
        /// </summary>
        static void SetPanelSize(LayoutElement element, float width, float flexibleWidth, float height, float flexibleHeight)
        {
            if (element == null) return; element.preferredWidth = width; element.flexibleWidth = flexibleWidth; element.preferredHeight = height; element.flexibleHeight = flexibleHeight; element.maxWidth = element.maxHeight = float.MaxValue;
        }
        /// <summary>
        /// A null value is written as an empty string, and null labels are ignored.
        /// </summary>
        static void Set(TextMeshProUGUI label, string value) { if (label != null) label.text = value ?? string.Empty; }
        static void SetActive(GameObject target, bool active) { if (target != null) target.SetActive(active); }
        static void Clear(RectTransform host)
        {
            if (host == null) return;
            // Children are deactivated before Destroy because Destroy only takes effect at the end
            // of the frame. This hides them from the layout and from active-only child searches,
            // such as the one in SetBusy, in the meantime.
            for (int i = host.childCount - 1; i >= 0; i--) { var child = host.GetChild(i).gameObject; child.SetActive(false); Destroy(child); }
        }
        /// <summary>
        /// Adds or removes the same delegate, so Awake and OnDestroy stay symmetric.
        /// </summary>
        static void Listen(Button button, UnityEngine.Events.UnityAction action, bool add)
        {
            if (button == null) return;
            if (add) button.onClick.AddListener(action); else button.onClick.RemoveListener(action);
        }
        void Refresh() => RefreshRequested?.Invoke();
        void Retry() => RetryRequested?.Invoke();
        /// <summary>
        /// Sends the value worked out by the last lobby render, not the current toggle state.
        /// </summary>
        void ToggleReady() => ReadyRequested?.Invoke(readyNext);
        void StartForay() => StartRequested?.Invoke();
        void LeaveLobby() => LeaveLobbyRequested?.Invoke();
        void OpenLeaveConfirmation()
        { if (leaveConfirmation != null) leaveConfirmation.SetActive(true); }
        void CloseLeaveConfirmation()
        { if (leaveConfirmation != null) leaveConfirmation.SetActive(false); }
        /// <summary>
        /// The confirmation closes before the event is raised, so it is already hidden whatever the
        /// handler does.
        /// </summary>
        void LeaveCombat()
        {
            CloseLeaveConfirmation();
            LeaveCombatRequested?.Invoke();
        }
        void Return()
        { ReturnRequested?.Invoke(); }
        void SelectTarget(string actorId) => TargetSelected?.Invoke(actorId);
        void SelectAbility(DungeonAbility ability) => AbilitySelected?.Invoke(ability);
    }
}
