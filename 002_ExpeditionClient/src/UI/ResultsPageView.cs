/*
 * Fills a results page from an expedition snapshot, then rebuilds one loot row per item and wires
 * each row's events back into itself. The page sets the title, summary, medallion, gold and
 * experience, the loot count and the overflow sales line. Equip and sell requests from rows are
 * raised again as this view's own events. Hover, selection and activation on rows drive one shared
 * comparison panel. Render destroys and recreates every row, so it first records the selected row,
 * its control and any pinned comparison, then restores them on the new rows by item id, falling
 * back to a row index. The blocked flag stops all focus and comparison work and is pushed to every
 * row and to the panel.
 */
using System;
using System.Collections.Generic;
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class ResultsPageView : MonoBehaviour
    {
        [SerializeField] TextMeshProUGUI title;
        [SerializeField] TextMeshProUGUI summary;
        [SerializeField] TextMeshProUGUI gold;
        [SerializeField] TextMeshProUGUI experience;
        [SerializeField] TextMeshProUGUI lootCount;
        [SerializeField] TextMeshProUGUI overflow;
        [SerializeField] Image medallion;
        [SerializeField] Sprite victoryIcon;
        [SerializeField] Sprite defeatIcon;
        [SerializeField] Image surface;
        [SerializeField] Image accent;
        [SerializeField] RectTransform lootList;
        [SerializeField] ResultsLootRowView lootRowPrefab;
        [SerializeField] Button returnButton;
        [SerializeField] ResultsComparisonView comparison;
        /// <summary>
        /// Rows in the order they were built from the loot array; an index into this list is the
        /// fallback focus position when an item id no longer has a row.
        /// </summary>
        readonly List<ResultsLootRowView> rows = new List<ResultsLootRowView>();
        /// <summary>
        /// Scratch buffer reused by Reveal, since GetWorldCorners fills exactly four entries.
        /// </summary>
        readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Worn equipment from the last Render, handed to the comparison panel with every preview
        /// or inspection.
        /// </summary>
        EquipmentData equipment;
        bool inspectionBlocked;
        /// <summary>
        /// True only while FocusRow is changing the selection, so the SelectControl callback this
        /// triggers scrolls the row into view without opening a hover preview.
        /// </summary>
        bool suppressSelectionPreview;
        /// <summary>
        /// Item id and row index of the last pinned inspection; RestoreInspectionFocus returns
        /// focus there, and the index is used when that item's row is gone.
        /// </summary>
        int inspectionOriginId;
        int inspectionOriginIndex;
        public Button ReturnButton => returnButton;
        public RectTransform LootList => lootList;
        public string TitleText => title == null ? string.Empty : title.text;
        public event Action<InventoryItemData> EquipRequested;
        public event Action<InventoryItemData> SellRequested;

        /// <summary>
        /// Moves the Closed subscription from the old panel to the new one, so only the current
        /// panel restores focus. It copies the current blocked state so a panel attached during a
        /// block stays blocked.
        /// </summary>
        public void SetComparison(ResultsComparisonView value)
        {
            if (comparison != null) comparison.Closed -= RestoreInspectionFocus;
            comparison = value;
            if (comparison == null) return;
            comparison.Closed += RestoreInspectionFocus;
            GameShellView shell = GetComponentInParent<GameShellView>();
            if (shell != null) comparison.SetContentBounds(shell.PageRoot);
            comparison.SetInputBlocked(inspectionBlocked);
        }

        /// <summary>
        /// Unsubscribes so a panel that outlives this view never calls back into a destroyed
        /// object.
        /// </summary>
        void OnDestroy()
        {
            if (comparison != null) comparison.Closed -= RestoreInspectionFocus;
        }

        public void SetInspectionBlocked(bool value)
        {
            // Stored before being pushed out so rows built by a later Render start with the same
            // state.
            inspectionBlocked = value;
            foreach (ResultsLootRowView row in rows)
                if (row != null) row.SetInspectionBlocked(value);
            if (comparison != null) comparison.SetInputBlocked(value);
        }
        public bool CloseInspection()
        {
            // Returns true only when a pinned inspection was actually closed, which tells the
            // caller whether the request was used.
            if (inspectionBlocked || comparison == null || !comparison.IsPinned) return false;
            comparison.CloseInspection(true);
            return true;
        }

        public Button FindSellButton(int itemId) { return FindRow(itemId)?.SellButton; }
        /// <summary>
        /// Role 2 targets the sell button and 0 the item button; when the item has no row, the last
        /// inspection's row index chooses the fallback row.
        /// </summary>
        public void FocusItem(int itemId, bool sell = false) { FocusRow(FindRow(itemId), sell ? 2 : 0, inspectionOriginIndex, true); }

        void Awake()
        {
            // Rerun with the serialized panel so its Closed event is hooked and it gets bounds and
            // the blocked state.
            SetComparison(comparison);
            if (returnButton != null)
            {
                // Reuses an existing relay rather than adding a second, so selecting the return
                // button calls SelectReturn once.
                ResultsLootSelectionRelay relay = returnButton.TryGetComponent(out ResultsLootSelectionRelay existingResultsLootSelectionRelay) ? existingResultsLootSelectionRelay : returnButton.gameObject.AddComponent<ResultsLootSelectionRelay>();
                relay.Configure(returnButton, SelectReturn);
            }
            if (lootCount == null || lootCount.enableAutoSizing) return;
            // Turns on auto-sizing so the text can only shrink: a 24 size gives a range of 16 to
            // 24, while a 14 size gives 14 to 14.
            lootCount.fontSizeMax = lootCount.fontSize;
            lootCount.fontSizeMin = Mathf.Min(lootCount.fontSize, 16f);
            lootCount.enableAutoSizing = true;
        }

        public void Render(ExpeditionSnapshot snapshot, EquipmentData wornEquipment, bool busy)
        {
            if (snapshot == null || snapshot.result == null) return;
            GameObject current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            ResultsLootRowView selectedRow = current != null ? current.GetComponentInParent<ResultsLootRowView>() : null;
            int selectedRowIndex = selectedRow != null ? rows.IndexOf(selectedRow) : -1;
            int selectedItemId = selectedRow?.Item?.id ?? 0;
            // Role codes shared with FocusRow: 2 is the sell button, 1 is the equip button, and 0
            // is anything else in the row.
            int selectedControlRole = selectedRow != null && current == selectedRow.SellButton?.gameObject ? 2 : selectedRow != null && current == selectedRow.EquipButton?.gameObject ? 1 : 0;
            // Only a pinned comparison is carried across the rebuild; an unpinned hover preview is
            // hidden further down.
            int comparedItemId = comparison != null && comparison.IsPinned ? comparison.InspectedItemId : 0;
            equipment = wornEquipment;
            ExpeditionResultData result = snapshot.result;
            // The last argument is true when anything was gained: gold, experience, at least one
            // loot item or a daily boss reward.
            FantasyResultFeedback.Show(this, "solo:" + snapshot.run_id, result.survived_all, medallion != null ? (RectTransform)medallion.rectTransform : null,
                result.gold_gained > 0 || result.xp_gained > 0 || (result.loot?.Length ?? 0) > 0 || result.daily_boss?.reward != null);
            if (surface != null) surface.color = result.survived_all ? Color.white : (Color)new Color32(234, 232, 225, 255);
            if (accent != null) accent.color = result.survived_all ? new Color32(230, 174, 75, 255) : new Color32(183, 82, 74, 255);
            if (title != null) title.text = result.survived_all
                ? UiText.Get("results.adventure.victory", "Adventure Complete")
                : UiText.Get("results.adventure.defeat", "Adventure Failed");
            if (summary != null) summary.text = result.survived_all
                ? UiText.Get("results.adventure.victory_summary", "The tavern has heard your tale. It is impressed, mostly.")
                : UiText.Get("results.adventure.defeat_summary", "Defeated. Recover by the fire, then choose when to venture out again.");
            // Daily boss runs replace the adventure text. A victory shows the reward plus an extra
            // line when delivery is pending; a defeat shows the snapshot's entry note or a default
            // retry line.
            if (snapshot.activity_kind == "daily_boss")
            {
                if (title != null) title.text = result.survived_all
                    ? UiText.Get("results.dailyboss.victory", "Daily Boss Defeated")
                    : UiText.Get("results.dailyboss.defeat", "Daily Boss Attempt Ended");
                if (summary != null) summary.text = result.survived_all
                    ? DailyBossPresentation.Reward(result.daily_boss?.reward) + (result.daily_boss?.delivery_pending == true ? "\n" + UiText.Get("results.dailyboss.saved_reward", "Your set piece is saved. Free a bag slot and collect it from the shop.") : string.Empty)
                    : snapshot.daily_boss?.entry_note ?? UiText.Get("results.dailyboss.retry", "Return to the map when you are ready to try again.");
            }
            if (medallion != null) { medallion.sprite = result.survived_all ? victoryIcon : defeatIcon; medallion.color = result.survived_all ? new Color(0.95f, 0.78f, 0.44f) : new Color(0.82f, 0.42f, 0.36f); }
            if (gold != null) gold.text = "+" + result.gold_gained;
            if (experience != null) experience.text = "+" + result.xp_gained;
            // A null loot array becomes empty, so the count text and the row loop need no null
            // checks.
            InventoryItemData[] loot = result.loot ?? new InventoryItemData[0];
            if (lootCount != null) lootCount.text = loot.Length == 0 ? UiText.Get("results.loot.empty", "No loot")
                : loot.Length == 1 ? UiText.Get("results.loot.one", "{0} find", loot.Length) : UiText.Get("results.loot.many", "{0} finds", loot.Length);
            // A token reward replaces the find count with the reward's own description.
            if (lootCount != null && result.daily_boss?.reward?.kind == "token") lootCount.text = DailyBossPresentation.Reward(result.daily_boss.reward);
            OverflowSoldItemData[] sold = result.overflow_sold ?? new OverflowSoldItemData[0];
            if (overflow != null) overflow.text = sold.Length == 0 ? string.Empty
                : sold.Length == 1 ? UiText.Get("results.overflow.one", "{0} overflow item sold for {1} gold.", sold.Length, result.overflow_gold)
                : UiText.Get("results.overflow.many", "{0} overflow items sold for {1} gold.", sold.Length, result.overflow_gold);
            if (returnButton != null) returnButton.interactable = !busy;
            // Hidden only when nothing is pinned; a pinned panel is kept so it can be reattached
            // to the rebuilt row below.
            if (comparison != null && comparedItemId == 0) comparison.Hide(null);
            if (lootList == null) return;
            // Each child is deactivated before Destroy because Unity destroys objects only at the
            // end of the frame. Deactivating drops the old rows from layout and selection at once.
            for (int i = lootList.childCount - 1; i >= 0; i--) { GameObject child = lootList.GetChild(i).gameObject; child.SetActive(false); UnityEngine.Object.Destroy(child); }
            rows.Clear();
            if (lootRowPrefab == null) return;
            foreach (InventoryItemData item in loot)
                if (item != null)
                {
                    ResultsLootRowView row = UnityEngine.Object.Instantiate(lootRowPrefab, lootList);
                    row.Render(item, busy);
                    row.EquipRequested += ForwardEquip;
                    row.SellRequested += ForwardSell;
                    row.InspectRequested += ShowComparison;
                    row.InspectEnded += HideComparison;
                    row.InspectionActivated += InspectComparison;
                    row.ControlSelected += SelectControl;
                    row.SetInspectionBlocked(inspectionBlocked);
                    rows.Add(row);
                }
            // Reattaches the pinned inspection to the new row for the same item; if no row holds
            // that item, the inspection is closed.
            ResultsLootRowView compared = FindRow(comparedItemId);
            if (compared != null) comparison.Inspect(compared.Item, equipment, (RectTransform)compared.transform);
            else if (comparedItemId != 0) comparison.CloseInspection(false);
            // Focus is restored only if a row was selected or a pinned item lost its row. For
            // example, with the sell button of item 17 selected in row 2, the sell button of item
            // 17's new row is selected. If item 17 is gone, row 2 (clamped to the new count) is
            // used, with its sell button or, failing that, its item button.
            if (!inspectionBlocked && (selectedRow != null || (comparedItemId != 0 && compared == null)))
                FocusRow(FindRow(selectedItemId), selectedControlRole, selectedRowIndex >= 0 ? selectedRowIndex : inspectionOriginIndex, comparedItemId != 0 && compared == null);
        }

        void ForwardEquip(InventoryItemData item) { EquipRequested?.Invoke(item); }
        void ForwardSell(InventoryItemData item) { SellRequested?.Invoke(item); }
        /// <summary>
        /// Hover preview, anchored to the row; skipped while blocked.
        /// </summary>
        void ShowComparison(InventoryItemData item, ResultsLootRowView row) { if (!inspectionBlocked && comparison != null) comparison.Render(item, equipment, (RectTransform)row.transform); }
        void HideComparison(ResultsLootRowView row) { if (comparison != null) comparison.Hide((RectTransform)row.transform); }
        void InspectComparison(InventoryItemData item, ResultsLootRowView row)
        {
            if (inspectionBlocked || comparison == null) return;
            // The origin is recorded before pinning so closing the panel can return focus to this
            // row.
            inspectionOriginId = item.id;
            inspectionOriginIndex = rows.IndexOf(row);
            comparison.Inspect(item, equipment, (RectTransform)row.transform);
        }
        void SelectControl(ResultsLootRowView row, Button button)
        {
            if (inspectionBlocked) return;
            Reveal((RectTransform)button.transform);
            if (!suppressSelectionPreview) ShowComparison(row.Item, row);
        }
        void SelectReturn(Button button)
        {
            // Ignores calls from any other button and from an inactive or non-interactable return
            // button. Otherwise it hides the preview, since no item is in focus.
            if (inspectionBlocked || !isActiveAndEnabled || button != returnButton || !button.IsActive() || !button.IsInteractable()) return;
            if (comparison != null) comparison.Hide(null);
            Reveal((RectTransform)button.transform);
        }
        /// <summary>
        /// Ids of zero or below never match, which is why 0 means "no item" throughout this class.
        /// </summary>
        ResultsLootRowView FindRow(int itemId) { return itemId <= 0 ? null : rows.Find(row => row != null && row.Item != null && row.Item.id == itemId); }
        void RestoreInspectionFocus() { FocusRow(FindRow(inspectionOriginId), 0, inspectionOriginIndex, true); }
        /// <summary>
        /// Fallback chain: the requested control, then the row's item button, then the return
        /// button when there are no rows. If none is active and interactable, the selection is left
        /// unchanged.
        /// </summary>
        void FocusRow(ResultsLootRowView row, int role, int fallbackIndex, bool suppressPointer = true)
        {
            if (inspectionBlocked || EventSystem.current == null) return;
            if (row == null && rows.Count > 0) row = rows[Mathf.Clamp(fallbackIndex, 0, rows.Count - 1)];
            Button control = row != null ? role == 2 ? row.SellButton : role == 1 ? row.EquipButton : row.ItemButton : null;
            if (control == null || !control.IsActive() || !control.IsInteractable()) control = row != null ? row.ItemButton : returnButton;
            if (control == null || !control.IsActive() || !control.IsInteractable()) return;
            // Asks the row to hold off pointer previews until the pointer exits, so a cursor
            // resting over the row doesn't override the restored focus.
            if (row != null && suppressPointer) row.SuppressPointerPreviewUntilExit();
            suppressSelectionPreview = true;
            // The finally block resets the flag even if a selection callback throws.
            try { EventSystem.current.SetSelectedGameObject(control.gameObject); }
            finally { suppressSelectionPreview = false; }
            Reveal((RectTransform)control.transform);
        }
        /// <summary>
        /// Scrolls the loot list the least distance needed to bring the target inside the viewport
        /// with an 8-unit margin. It returns when the target is not inside the scroll content.
        /// </summary>
        void Reveal(RectTransform target)
        {
            ScrollRect scroll = lootList != null ? lootList.GetComponentInParent<ScrollRect>() : null;
            if (scroll == null || scroll.viewport == null || scroll.content == null || !target.IsChildOf(scroll.content)) return;
            // Layout and canvases are refreshed first so sizes and positions include rows created
            // this frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(scroll.content);
            Canvas.ForceUpdateCanvases();
            RectTransform viewport = scroll.viewport;
            target.GetWorldCorners(corners);
            float targetMin = float.PositiveInfinity;
            float targetMax = float.NegativeInfinity;
            foreach (Vector3 corner in corners)
            {
                Vector3 local = viewport.InverseTransformPoint(corner);
                targetMin = Mathf.Min(targetMin, local.y);
                targetMax = Mathf.Max(targetMax, local.y);
            }
            float scrollable = scroll.content.rect.height - viewport.rect.height;
            // Content no taller than the viewport has nothing to scroll, and the check also
            // prevents dividing by zero below.
            if (scrollable <= 0) return;
            // For example, with a viewport yMin of -300 and a target bottom at -320, delta is -292
            // + 320 = 28. With 560 units scrollable, the normalized position drops by 0.05, moving
            // toward the bottom.
            float delta = targetMin < viewport.rect.yMin + 8f ? viewport.rect.yMin + 8f - targetMin
                : targetMax > viewport.rect.yMax - 8f ? viewport.rect.yMax - 8f - targetMax : 0f;
            if (Mathf.Abs(delta) < 0.1f) return;
            // Stops inertia so leftover velocity doesn't undo the jump.
            scroll.StopMovement();
            scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition - delta / scrollable);
        }
    }

}
