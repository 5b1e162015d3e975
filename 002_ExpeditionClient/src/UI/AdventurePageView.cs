/*
 * Drives the adventure world map screen. Render takes a server catalog with the hero's name, level
 * and busy flag, binds one node view per zone, picks a selected destination, and redraws the
 * detail card, timing text, boss button and progression panels. Pointer focus queues a pending key
 * that Update promotes after half a second, while keyboard or selection focus opens the preview at
 * once through ActivateHover. Leaving a destination schedules a short delayed hide, which the
 * preview can hold off while it has focus or contains the cursor. A server clock snapshot lets
 * ServerNow advance locally, and IsStale uses it to block every action until a fresh catalog is
 * rendered.
 */
using Expedition.Client.Core;
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    /// <summary>
    /// World map of adventure destinations and the daily boss encounter.
    /// The server remains authoritative for unlock, daily, and banked boost readiness.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class AdventurePageView : MonoBehaviour, ICancelHandler
    {
        [SerializeField] private TextMeshProUGUI levelContext;
        [SerializeField] private TextMeshProUGUI timing;
        [SerializeField] private TextMeshProUGUI fragmentSummary;
        [SerializeField] private TextMeshProUGUI bossTokens;
        /// <summary>
        /// Reserved key used in selectedKey, hoveredKey and pendingHoverKey for the daily boss
        /// instead of a zone key; ForwardZone routes it to RequestBoss rather than ZoneSelected.
        /// </summary>
        public const string DailyBossKey = "__daily_boss__";
        [SerializeField] private Button retryButton, townButton, bossButton, bossShopButton;
        [SerializeField] private TextMeshProUGUI bossCaption;
        [SerializeField] private RectTransform plot;
        [SerializeField] private AdventureZoneNodeView nodePrefab;
        [SerializeField] private AdventureWorldMapView worldMap;
        [SerializeField] private AdventureZoneCardView detail;
        [SerializeField] private AdventureMapLayout mapLayout;
        [SerializeField] private Button backToMapButton;
        /// <summary>
        /// Kept in the same order as catalog.zones, so nodes[i] always renders catalog.zones[i];
        /// BindNodes rebuilds the list whenever the count or key order differs.
        /// </summary>
        private readonly List<AdventureZoneNodeView> nodes = new();
        private AdventureZoneCatalog catalog;
        /// <summary>
        /// Server time and local realtime are captured together whenever a different catalog
        /// instance arrives; ServerNow adds the local seconds elapsed since receivedAt.
        /// </summary>
        private DateTimeOffset receivedServerTime;
        private double receivedAt;
        /// <summary>
        /// Realtime at which Update next re-renders, advanced one second at a time so countdowns
        /// refresh and staleness is noticed.
        /// </summary>
        private double nextTick;
        private int heroLevel;
        /// <summary>
        /// Set only by Render; while true, every request is refused and any open preview is hidden.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Destination shown on the detail card: a zone key, DailyBossKey, or null when no zone is
        /// unlocked or active.
        /// </summary>
        private string selectedKey;
        /// <summary>
        /// hoveredKey is the destination whose preview is open; pendingHoverKey is a pointer hover
        /// still waiting for hoverDue.
        /// </summary>
        private string heroName, hoveredKey, pendingHoverKey;
        private double hoverDue;
        /// <summary>
        /// hoverPointer is the screen point where the open preview started; pendingPointer is the
        /// point of the pending pointer hover.
        /// </summary>
        private Vector2 hoverPointer, pendingPointer;
        /// <summary>
        /// True when the open preview came from the pointer, which enables the cursor-distance
        /// leave checks in UnfocusZone and Update.
        /// </summary>
        private bool pointerHover;
        /// <summary>
        /// Zero means no hide is scheduled; otherwise Update hides the preview once realtime
        /// reaches this value.
        /// </summary>
        private double hoverLeaveDue;
        /// <summary>
        /// After a pointer preview is hidden, pointer focus within 4 pixels of
        /// dismissedHoverPointer is ignored, so a resting cursor does not reopen it immediately.
        /// </summary>
        private bool suppressPointerHover;
        private Vector2 dismissedHoverPointer;
        private AdventureZoneHoverView hoverPreview;
        private AdventureMapMarkerGraphic bossMarker;
        /// <summary>
        /// Whether the cursor is over the boss button and where it was last seen; Update re-queues
        /// the boss hover when it moves.
        /// </summary>
        private bool bossPointerFocused;
        private Vector2 bossPointer;
        /// <summary>
        /// True only while CloseDestinationDetails changes the selection, making
        /// CanFocusDestination refuse so the reselected node does not reopen its preview.
        /// </summary>
        private bool restoreMapFocus;
        private bool focusPreviewPending;
        public AdventureZoneCatalog Catalog => catalog;
        public string HoveredZoneKey => hoveredKey;
        public string PendingHoverKey => pendingHoverKey;
        public bool HoverPreviewVisible => hoverPreview != null && hoverPreview.gameObject.activeSelf;
        public Button HoverStartButton => hoverPreview == null ? null : hoverPreview.StartButton;
        public Button HoverShopButton => hoverPreview == null ? null : hoverPreview.ShopButton;
        public Button RetryButton => retryButton;
        public Button TownButton => townButton;
        public Button BossButton => bossButton;
        public Button BossShopButton => bossShopButton;
        public bool IsBossSelected => selectedKey == DailyBossKey;
        public IReadOnlyList<AdventureZoneNodeView> Nodes => nodes;
        public AdventureZoneCardView Detail => detail;
        public Button BackToMapButton => backToMapButton;
        public bool DetailsOpen => mapLayout != null && mapLayout.DetailsOpen;
        public event Action<string> ZoneSelected;
        public event Action TownAcknowledgementRequested;
        public event Action BossRequested;
        public event Action BossShopRequested;
        public string ContextText => levelContext == null ? string.Empty : levelContext.text;
        public string TimingText => timing == null ? string.Empty : timing.text;
        public bool FragmentsVisible => fragmentSummary != null && fragmentSummary.transform.parent.gameObject.activeSelf;
        public string FragmentText => fragmentSummary == null ? string.Empty : fragmentSummary.text;
        /// <summary>
        /// Math.Max keeps elapsed time from going negative. Example: server_time 12:00:00 received
        /// at realtime 100.0; at realtime 130.5 ServerNow reads 12:00:30.5.
        /// </summary>
        public DateTimeOffset ServerNow => receivedServerTime.AddSeconds(Math.Max(0d, Time.realtimeSinceStartupAsDouble - receivedAt));
        public bool IsStale
        {
            get
            {
                // Without a complete catalog the map is always stale.
                if (catalog == null || !catalog.IsComplete) return true;
                // Any zone whose rotation time is unreadable or already reached makes the whole
                // map stale; it stays stale until a new catalog with later times is rendered.
                foreach (AdventureZoneDefinition zone in catalog.zones) if (!MapTime.TryParse(zone.rotates_at, out DateTimeOffset t) || t <= ServerNow) return true;
                // The boss reset time only counts when the boss has encounter details.
                return catalog.daily_boss.HasEncounterDetails && (!MapTime.TryParse(catalog.daily_boss.resets_at, out DateTimeOffset reset) || reset <= ServerNow);
            }
        }
        private void Awake()
        {
            // Hides the fragment, token and town panels before any catalog arrives.
            RenderProgression(null);
            if (detail != null) detail.StartRequested += ForwardZone;
            if (townButton != null) townButton.onClick.AddListener(AcknowledgeTown);
            if (bossButton != null) bossButton.onClick.AddListener(FocusBoss);
            if (bossShopButton != null) bossShopButton.onClick.AddListener(OpenBossShop);
            if (backToMapButton != null) backToMapButton.onClick.AddListener(CloseDestinationDetails);
            // The hover preview is created at runtime as a child of this view and wired to the
            // existing start, boss shop and back buttons.
            GameObject previewObject = new("ZoneHoverPreview", typeof(RectTransform), typeof(AdventureZoneHoverView));
            previewObject.transform.SetParent(transform, false);
            hoverPreview = previewObject.GetComponent<AdventureZoneHoverView>();
            // Uses the level context font, or else the font of any child text including inactive
            // ones.
            hoverPreview.Initialize((levelContext != null ? levelContext.font : GetComponentInChildren<TextMeshProUGUI>(true)?.font), detail == null ? null : detail.StartButton, bossShopButton, backToMapButton);
            hoverPreview.StartRequested += StartHovered;
            hoverPreview.ShopRequested += OpenHoveredBossShop;
            hoverPreview.BackRequested += CloseDestinationDetails;
            if (bossButton != null)
            {
                // A 32 by 32 centred marker under the boss button; it is not a raycast target, so
                // it never takes pointer events from the button, and it starts inactive.
                GameObject markerObject = new("DailyBossMarker", typeof(RectTransform), typeof(CanvasRenderer), typeof(AdventureMapMarkerGraphic));
                markerObject.transform.SetParent(bossButton.transform, false);
                bossMarker = markerObject.GetComponent<AdventureMapMarkerGraphic>();
                markerObject.SetActive(false);
                bossMarker.raycastTarget = false;
                bossMarker.rectTransform.anchorMax = bossMarker.rectTransform.anchorMin = bossMarker.rectTransform.pivot = Vector2.one * 0.5f;
                bossMarker.rectTransform.sizeDelta = new Vector2(32f, 32f);
                // Reuses an EventTrigger already on the button or adds one; entries are appended,
                // not replaced.
                EventTrigger trigger = bossButton.TryGetComponent(out EventTrigger existingEventTrigger) ? existingEventTrigger : bossButton.gameObject.AddComponent<EventTrigger>();
                BossTrigger(trigger, EventTriggerType.PointerEnter, data => FocusBossPreview(data as PointerEventData));
                BossTrigger(trigger, EventTriggerType.PointerExit, data => EndBossPreview(data as PointerEventData));
                // A selection caused by a pointer is ignored because PointerEnter has already
                // queued it; only navigation selection opens the boss preview, and it opens
                // immediately.
                BossTrigger(trigger, EventTriggerType.Select, _ => { if (!(_ is PointerEventData)) FocusBossPreview(null); });
                // Selection loss only closes the boss preview when the cursor is not over the
                // button, so clicking elsewhere while hovering keeps it open.
                BossTrigger(trigger, EventTriggerType.Deselect, _ => { if (!bossPointerFocused) UnfocusZone(DailyBossKey); });
            }
            // Map nodes and the boss control bind in Render, after the server catalog arrives.
        }

        /// <summary>
        /// Adds one callback entry for the given event type to the trigger.
        /// </summary>
        private static void BossTrigger(EventTrigger trigger, EventTriggerType type, UnityEngine.Events.UnityAction<BaseEventData> action)
        {
            EventTrigger.Entry entry = new() { eventID = type };
            entry.callback.AddListener(action);
            trigger.triggers.Add(entry);
        }
        public void FocusBossPreview(PointerEventData pointer)
        {
            // The pointer position is recorded even when the boss has no details, so
            // EndBossPreview and Update can still track the cursor. A null pointer means
            // navigation focus, which opens at once using the last known bossPointer.
            if (pointer != null)
            {
                bossPointerFocused = true;
                bossPointer = pointer.position;
            }
            if (catalog?.daily_boss?.HasEncounterDetails != true) return;
            QueueHover(DailyBossKey, pointer != null, bossPointer);
        }
        public void EndBossPreview(PointerEventData pointer)
        {
            // Clears the pointer flag before unfocusing so UnfocusZone applies its distance checks
            // to the final cursor position.
            bossPointerFocused = false;
            if (pointer != null) bossPointer = pointer.position;
            UnfocusZone(DailyBossKey);
        }
        private void OnDestroy()
        {
            // Removes every handler that Awake and BindNodes attached; destroyed nodes compare
            // equal to null in Unity and are skipped.
            if (hoverPreview != null)
            {
                hoverPreview.StartRequested -= StartHovered;
                hoverPreview.ShopRequested -= OpenHoveredBossShop;
                hoverPreview.BackRequested -= CloseDestinationDetails;
            }
            if (detail != null) detail.StartRequested -= ForwardZone;
            if (townButton != null) townButton.onClick.RemoveListener(AcknowledgeTown);
            if (bossButton != null) bossButton.onClick.RemoveListener(FocusBoss);
            if (bossShopButton != null) bossShopButton.onClick.RemoveListener(OpenBossShop);
            if (backToMapButton != null) backToMapButton.onClick.RemoveListener(CloseDestinationDetails);
            foreach (AdventureZoneNodeView node in nodes)
                if (node != null) { node.Focused -= FocusZone; node.Unfocused -= UnfocusZone; node.Inspected -= InspectZone; }
        }

        private void OnDisable()
        {
            // HideHover may arm pointer suppression, so it is cleared afterwards and a re-enabled
            // view starts without a dismissed point.
            bossPointerFocused = false;
            HideHover();
            suppressPointerHover = false;
        }

        private void ForwardZone(string key)
        {
            // Boss starts go through the boss checks; zone starts need the map idle, not stale,
            // and the zone unlocked at the hero's level. Both the detail card and StartHovered
            // call this.
            if (key == DailyBossKey) { RequestBoss(); return; }
            if (!busy && !IsStale && catalog.ForKey(key)?.IsUnlocked(heroLevel) == true) ZoneSelected?.Invoke(key);
        }

        private void AcknowledgeTown()
        {
            // Only raised while the second town is unlocked but not yet acknowledged.
            if (!busy && catalog?.progression?.town2_unlocked == true && !catalog.progression.town2_acknowledged) TownAcknowledgementRequested?.Invoke();
        }

        private void RequestBoss()
        {
            // Every condition must hold. Example: min_level 20 with heroLevel 19 raises nothing
            // even when the boss is selected and available.
            if (!busy && !IsStale && IsBossSelected && catalog?.daily_boss?.HasEncounterDetails == true && catalog.daily_boss.unlocked && catalog.daily_boss.available && heroLevel >= catalog.daily_boss.min_level) BossRequested?.Invoke();
        }

        private void OpenBossShop() { if (IsBossSelected && CanOpenBossShop) BossShopRequested?.Invoke(); }
        /// <summary>
        /// Same checks as a boss start except that availability is not required, and it does not
        /// check the selection itself.
        /// </summary>
        private bool CanOpenBossShop => !busy && !IsStale && catalog?.daily_boss?.HasEncounterDetails == true && catalog.daily_boss.unlocked && heroLevel >= catalog.daily_boss.min_level;
        private void OpenHoveredBossShop()
        {
            // Hides the preview before raising the shop event, and only when the boss preview is
            // the one open.
            if (hoveredKey != DailyBossKey || !CanOpenBossShop) return;
            HideHover();
            OpenBossShop();
        }
        public void FocusBoss()
        {
            // Refused while another preview is open, details are open, the map is busy or stale,
            // or the boss is locked for this level.
            if (!CanFocusDestination(DailyBossKey) || catalog?.daily_boss?.HasEncounterDetails != true || !catalog.daily_boss.unlocked || heroLevel < catalog.daily_boss.min_level) return;
            ActivateHover(DailyBossKey, bossPointerFocused, bossPointer);
            // A navigation click moves selection into the preview's first usable action; a pointer
            // click leaves selection alone.
            if (!bossPointerFocused) FocusHoverAction();
        }

        public void Render(AdventureZoneCatalog value, string name, int level, bool isBusy)
        {
            // Captured before the catalog is replaced, to detect the first complete catalog after
            // a loading or error state.
            bool hadCatalog = catalog != null && catalog.IsComplete;
            // The clock snapshot is taken only for a new catalog instance; re-rendering the same
            // instance keeps ServerNow advancing from the original receipt.
            if (catalog != value) { catalog = value; MapTime.TryParse(value?.server_time, out receivedServerTime); receivedAt = Time.realtimeSinceStartupAsDouble; }
            heroName = name; heroLevel = level; busy = isBusy;
            if (busy) HideHover();
            bool hasCatalog = catalog != null && catalog.IsComplete;
            // The context panel and retry button are shown only while there is no complete
            // catalog.
            if (levelContext != null) levelContext.transform.parent.gameObject.SetActive(!hasCatalog);
            if (retryButton != null) { retryButton.gameObject.SetActive(!hasCatalog); retryButton.interactable = !busy; }
            // With no complete catalog the nodes and card render empty and disabled, boss and
            // progression are cleared, the shop is hidden, and the details layout is opened.
            if (!hasCatalog)
            {
                HideHover();
                foreach (AdventureZoneNodeView node in nodes) node.Render(null, 0, true, false);
                if (detail != null) detail.Render(null, 0, true);
                if (levelContext != null) levelContext.text = UiText.Get("adventure.map.unavailable", "The map is unavailable. Retry to load destinations.");
                if (timing != null) timing.text = string.Empty;
                RenderBoss(null); RenderProgression(null);
                if (worldMap != null) worldMap.Render(null, heroLevel, false);
                if (bossShopButton != null) bossShopButton.gameObject.SetActive(false);
                if (mapLayout != null) mapLayout.SetDetailsOpen(true);
                return;
            }
            // Returns to the map overview only on the transition into a complete catalog; later
            // renders keep whatever layout the player chose.
            if (!hadCatalog && mapLayout != null) mapLayout.SetDetailsOpen(false);
            BindNodes();
            // Keeps the selection while it names a current zone or a reachable boss. Otherwise it
            // falls back to the first zone unlocked at this level, then the first active zone,
            // then null.
            if (catalog.ForKey(selectedKey) == null)
            {
                if (!IsBossSelected || !catalog.daily_boss.HasEncounterDetails || !catalog.daily_boss.unlocked || heroLevel < catalog.daily_boss.min_level)
                {
                    selectedKey = null;
                    foreach (AdventureZoneDefinition zone in catalog.zones) if (zone.IsUnlocked(heroLevel)) { selectedKey = zone.key; break; }
                    if (selectedKey == null) foreach (AdventureZoneDefinition zone in catalog.zones) if (zone.active) { selectedKey = zone.key; break; }
                }
            }
            RenderCurrent();
        }

        private void BindNodes()
        {
            // Nodes are reused only when count and key order both match; any difference rebuilds
            // them all, dropping their event handlers first.
            bool matches = nodes.Count == catalog.zones.Length;
            if (matches) for (int i = 0; i < nodes.Count; i++) if (nodes[i].ZoneKey != catalog.zones[i].key) { matches = false; break; }
            if (!matches)
            {
                foreach (AdventureZoneNodeView node in nodes)
                {
                    node.Focused -= FocusZone; node.Unfocused -= UnfocusZone; node.Inspected -= InspectZone;
                    // Deactivated before Destroy because Unity destroys objects at the end of the
                    // frame, and the old node must stop drawing and taking input immediately.
                    node.gameObject.SetActive(false);
                    Destroy(node.gameObject);
                }
                nodes.Clear();
                // Without a prefab or plot the list stays empty and placement and sibling ordering
                // are skipped.
                if (nodePrefab == null || plot == null) return;
                foreach (AdventureZoneDefinition zone in catalog.zones)
                {
                    AdventureZoneNodeView node = Instantiate(nodePrefab, plot);
                    node.name = "Destination_" + zone.key;
                    node.Focused += FocusZone;
                    node.Unfocused += UnfocusZone;
                    node.Inspected += InspectZone;
                    nodes.Add(node);
                }
            }
            AdventureMapPresentationData presentation = AdventureMapPresentation.For(catalog);
            for (int i = 0; i < nodes.Count; i++)
            {
                AdventureZoneDefinition zone = catalog.zones[i];
                nodes[i].Place(zone, presentation?.Region(zone.key), presentation);
                // Nodes are disabled while busy or stale, and highlighted when hovered or when
                // they are the selection with details open.
                nodes[i].Render(zone, heroLevel, busy || IsStale, hoveredKey == zone.key || (DetailsOpen && selectedKey == zone.key), IsRevealed(zone.bracket_key));
            }
            // Nodes that have region artwork move to the end of sibling order so they draw above
            // the others and receive raycasts first; the boss button then goes last of all.
            if (presentation != null)
                foreach (AdventureRegionArtwork region in presentation.regions)
                    foreach (AdventureZoneNodeView node in nodes)
                        if (node.ZoneKey == region.zone_key) node.transform.SetAsLastSibling();
            if (bossButton != null) bossButton.transform.SetAsLastSibling();
        }

        private bool IsRevealed(string bracket)
        {
            // Nothing is revealed until every fragment has been collected; then a bracket is
            // revealed by the obtained flag of the first fragment with that bracket key, and an
            // unknown bracket stays hidden.
            if (catalog?.progression?.HasAllFragments != true) return false;
            if (catalog.progression.fragments != null)
                foreach (MapFragmentData fragment in catalog.progression.fragments)
                    if (fragment.bracket_key == bracket) return fragment.obtained;
            return false;
        }

        private bool CanFocusDestination(string key)
        {
            // The same key is allowed through while it is hovered, so repeated focus on the open
            // destination refreshes pointer state instead of being refused.
            return !restoreMapFocus && !busy && !DetailsOpen && (hoveredKey == null || hoveredKey == key)
                && mapLayout?.IsReturningToOverview != true && !IsStale;
        }

        public void FocusZone(string key)
        {
            if (catalog?.ForKey(key) == null) return;
            AdventureZoneNodeView node = null;
            foreach (AdventureZoneNodeView candidate in nodes) if (candidate.ZoneKey == key) { node = candidate; break; }
            // Keyboard focus outranks the pointer, so a node focused by both opens its preview
            // without the hover delay.
            bool fromPointer = node != null && node.PointerFocused && !node.KeyboardFocused;
            QueueHover(key, fromPointer, node != null ? node.PointerPosition : Vector2.zero);
        }

        private void QueueHover(string key, bool pointer, Vector2 screenPoint)
        {
            if (!CanFocusDestination(key)) return;
            // Pointer focus near the point where a preview was just dismissed is dropped; any
            // other focus clears the suppression.
            if (pointer && suppressPointerHover && Vector2.Distance(screenPoint, dismissedHoverPointer) < 4f) return;
            suppressPointerHover = false;
            hoverLeaveDue = 0d;
            // Refocusing the open destination only updates pointer mode and position and cancels
            // any pending hover.
            if (hoveredKey == key)
            {
                if (pointer) hoverPointer = screenPoint;
                pointerHover = pointer;
                hoverPreview.PointerMode = pointer;
                pendingHoverKey = null;
                return;
            }
            if (pointer)
            {
                pendingPointer = screenPoint;
                // The half-second delay restarts only when the pending key changes. Example: enter
                // A at t=10 gives due 10.5; moving within A at 10.3 keeps 10.5; entering B at 10.4
                // gives due 10.9.
                if (pendingHoverKey != key) { pendingHoverKey = key; hoverDue = Time.realtimeSinceStartupAsDouble + .50d; }
            }
            else ActivateHover(key, false, Vector2.zero);
        }

        private void ActivateHover(string key, bool fromPointer, Vector2 screenPoint)
        {
            pendingHoverKey = null; hoverLeaveDue = 0d;
            // Hovering also selects, so the detail card follows the preview; RenderFocused runs
            // before the preview is drawn.
            hoveredKey = key; selectedKey = key; RenderFocused();
            pointerHover = fromPointer;
            hoverPreview.PointerMode = fromPointer;
            hoverPointer = screenPoint;
            if (key == DailyBossKey)
            {
                float[] bounds = AdventureMapPresentation.For(catalog)?.boss_art_bounds;
                // The boss focus point is the middle of its art bounds. Example: bounds [0.6, 0.2,
                // 0.8, 0.4] give (0.7, 0.3); invalid bounds fall back to the boss position.
                Vector2 marker = MapTime.ValidBounds(bounds) ? new Vector2((bounds[0] + bounds[2]) * .5f, (bounds[1] + bounds[3]) * .5f) : new Vector2(catalog.daily_boss.position[0], catalog.daily_boss.position[1]);
                RefreshHoverActions();
                foreach (AdventureZoneNodeView node in nodes) node.SetSelected(false);
                bossMarker?.Render(true, heroLevel < catalog.daily_boss.min_level, true);
                // Zone highlight is cleared for the boss, and the layout focuses on the boss
                // point.
                worldMap?.Continent?.Highlight(null); mapLayout?.SetHoverFocus(key, marker);
                return;
            }
            AdventureZoneDefinition zone = catalog.ForKey(key);
            // Zone previews select only their own node, highlight the zone on the continent and
            // focus the layout on the zone position.
            float[] position = AdventureMapPresentation.ZonePosition(catalog, zone);
            RefreshHoverActions();
            foreach (AdventureZoneNodeView node in nodes) node.SetSelected(node.ZoneKey == key);
            worldMap?.Continent?.Highlight(key);
            mapLayout?.SetHoverFocus(key, new Vector2(position[0], position[1]));
        }

        private void UnfocusZone(string key)
        {
            // A pending hover for this key is always cancelled, even when another preview is open.
            if (pendingHoverKey == key) pendingHoverKey = null;
            if (hoveredKey != key) return;
            if (hoverPreview != null)
            {
                // The preview stays open while it holds focus or while the cursor is over it.
                if (hoverPreview.HoldsFocus || (pointerHover && hoverPreview.ContainsPointer(key == DailyBossKey ? bossPointer : FindNodePointer(key)))) return;
            }
            if (pointerHover)
            {
                // A pointer preview also stays open while the cursor is within 2 pixels of where
                // it opened, since leave events can fire without real movement.
                if (key == DailyBossKey && Vector2.Distance(bossPointer, hoverPointer) < 2f) return;
                foreach (AdventureZoneNodeView node in nodes)
                    if (node.ZoneKey == key && Vector2.Distance(node.PointerPosition, hoverPointer) < 2f) return;
            }
            // Otherwise the hide is scheduled 0.18 seconds out, and Update cancels it if the
            // cursor reaches the node, boss button or preview first.
            hoverLeaveDue = Time.realtimeSinceStartupAsDouble + .18d;
        }

        private Vector2 FindNodePointer(string key)
        {
            // Falls back to the point where the preview opened when no node has the key.
            foreach (AdventureZoneNodeView node in nodes) if (node.ZoneKey == key) return node.PointerPosition;
            return hoverPointer;
        }

        private bool CanStart(string key)
        {
            // Matches the checks in ForwardZone and RequestBoss except that the boss path does not
            // require the boss to be selected.
            return !busy && !IsStale && (key == DailyBossKey
                ? catalog?.daily_boss?.HasEncounterDetails == true && catalog.daily_boss.unlocked && catalog.daily_boss.available && heroLevel >= catalog.daily_boss.min_level
                : catalog?.ForKey(key)?.IsUnlocked(heroLevel) == true);
        }

        /// <summary>
        /// Updates the already-open zone card in place. Never re-enters ActivateHover.
        /// </summary>
        private void RefreshHoverActions()
        {
            if (hoveredKey == null || hoverPreview == null) return;
            // The boss preview is placed at the centre of the boss focus rectangle, with the boss
            // button as its origin.
            if (hoveredKey == DailyBossKey) hoverPreview.ShowBoss(catalog.daily_boss, heroLevel, AdventureMapZoneHit.FocusRect(AdventureMapPresentation.For(catalog), DailyBossKey).center, bossButton.transform as RectTransform);
            else
            {
                AdventureZoneDefinition zone = catalog.ForKey(hoveredKey);
                // A zone that has left the catalog closes its preview.
                if (zone == null) { HideHover(); return; }
                float[] position = AdventureMapPresentation.ZonePosition(catalog, zone);
                RectTransform nodeOrigin = null;
                foreach (AdventureZoneNodeView node in nodes) if (node.ZoneKey == hoveredKey) { nodeOrigin = node.FocusOrigin; break; }
                hoverPreview.Show(zone, heroLevel, new Vector2(position[0], position[1]), nodeOrigin);
            }
            hoverPreview.RenderActions(CanStart(hoveredKey), hoveredKey == DailyBossKey, CanOpenBossShop);
            // Up from Start returns to the originating node, or to the boss button, so navigation
            // can leave the preview the way it came in.
            if (HoverStartButton != null)
            {
                Navigation nav = HoverStartButton.navigation;
                nav.selectOnUp = hoveredKey == DailyBossKey ? bossButton : null;
                foreach (AdventureZoneNodeView node in nodes) if (node.ZoneKey == hoveredKey) nav.selectOnUp = node.Button;
                HoverStartButton.navigation = nav;
            }
        }

        private void StartHovered()
        {
            // The key is read before HideHover clears hoveredKey, and selectedKey is set so the
            // card keeps showing the started destination.
            string key = hoveredKey;
            if (key == null || !CanStart(key)) return;
            selectedKey = key;
            HideHover();
            ForwardZone(key);
        }

        private void FocusHoverAction()
        {
            // Prefers Start, then an active interactable shop button, then the back button.
            Button action = HoverStartButton;
            if (action == null || !action.interactable) action = HoverShopButton;
            if (action == null || !action.gameObject.activeInHierarchy || !action.interactable) action = hoverPreview.BackButton;
            if (action != null) EventSystem.current?.SetSelectedGameObject(action.gameObject);
        }

        private void HideHover()
        {
            // Pointer-driven hides record the cursor position, or the hover point when there is no
            // mouse, and arm suppression against instant reopening.
            if (pointerHover)
            {
                dismissedHoverPointer = Mouse.current?.position.ReadValue() ?? hoverPointer;
                suppressPointerHover = true;
            }
            hoverLeaveDue = 0d; hoveredKey = null; pendingHoverKey = null; pointerHover = false;
            if (hoverPreview != null) hoverPreview.Hide();
            // The marker keeps showing whether the boss is level-locked, but loses its focused
            // state.
            bossMarker?.Render(true, catalog?.daily_boss != null && heroLevel < catalog.daily_boss.min_level, false);
            // Layout focus resets to the map centre.
            mapLayout?.SetHoverFocus(null, Vector2.one * .5f);
            // Highlight and node selection fall back to the selected destination only while
            // details are open.
            worldMap?.Continent?.Highlight(DetailsOpen ? selectedKey : null);
            foreach (AdventureZoneNodeView node in nodes) node.SetSelected(DetailsOpen && node.ZoneKey == selectedKey);
        }

        private void InspectZone(string key)
        {
            if (!CanFocusDestination(key) || catalog?.ForKey(key) == null) return;
            AdventureZoneNodeView node = null;
            foreach (AdventureZoneNodeView candidate in nodes) if (candidate.ZoneKey == key) { node = candidate; break; }
            // Unlike FocusZone, any pointer focus counts as pointer here, and the preview opens
            // immediately with no delay.
            bool fromPointer = node != null && node.PointerFocused;
            if (hoveredKey != key) ActivateHover(key, fromPointer, node != null ? node.PointerPosition : Vector2.zero);
            pointerHover = fromPointer; hoverPreview.PointerMode = fromPointer;
            // Inspecting by keyboard moves selection into the preview's first usable action.
            if (!fromPointer) FocusHoverAction();
        }

        public void CloseDestinationDetails()
        {
            if (catalog == null || !catalog.IsComplete || mapLayout == null) return;
            // Read before HideHover clears pointerHover.
            bool cursorOwnsFocus = pointerHover;
            focusPreviewPending = false;
            mapLayout.SetDetailsOpen(false);
            HideHover();
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem == null) return;
            // Set while changing selection so focus callbacks raised by SetSelectedGameObject do
            // not reopen a preview; finally clears it even if selection throws.
            restoreMapFocus = true;
            try
            {
                // A pointer-owned preview clears selection; otherwise focus returns to the boss
                // button or the selected node.
                if (cursorOwnsFocus) eventSystem.SetSelectedGameObject(null);
                else if (IsBossSelected && bossButton != null) eventSystem.SetSelectedGameObject(bossButton.gameObject);
                else foreach (AdventureZoneNodeView node in nodes) if (node.ZoneKey == selectedKey) { eventSystem.SetSelectedGameObject(node.Button.gameObject); break; }
            }
            finally { restoreMapFocus = false; }
        }

        public void OnCancel(BaseEventData data)
        {
            // The cancel event is consumed only when details or a preview are actually open, the
            // map is idle and the catalog is complete.
            if ((!DetailsOpen && !HoverPreviewVisible) || busy || catalog?.IsComplete != true) return;
            CloseDestinationDetails();
            data.Use();
        }

        private void RenderCurrent()
        {
            // Read once so every part of this render agrees on staleness, and any open preview
            // closes when the map goes stale.
            bool stale = IsStale;
            if (stale) HideHover();
            if (levelContext != null)
                levelContext.text = stale
                    ? UiText.Get("adventure.map.context_refreshing", "{0} | Level {1} | {2} | Refreshing the map...", heroName ?? UiText.Get("adventure.hero.fallback", "Hero"), heroLevel, catalog.label)
                    : UiText.Get("adventure.map.context", "{0} | Level {1} | {2} | One active destination per bracket.", heroName ?? UiText.Get("adventure.hero.fallback", "Hero"), heroLevel, catalog.label);
            // Same highlight rule as BindNodes, applied again because hover and selection change
            // between catalog renders.
            for (int i = 0; i < nodes.Count; i++) nodes[i].Render(catalog.zones[i], heroLevel, busy || stale, hoveredKey == nodes[i].ZoneKey || (DetailsOpen && selectedKey == nodes[i].ZoneKey), IsRevealed(catalog.zones[i].bracket_key));
            RenderFocused();
            RenderBoss(catalog.daily_boss);
            RenderProgression(catalog.progression);
            RefreshHoverActions();
            // Sibling order is rebuilt every render: fog above the map, then nodes, then the boss
            // button, then the boss portrait when shown.
            if (worldMap != null)
            {
                worldMap.Render(catalog, heroLevel, IsBossSelected);
                worldMap.Continent?.Highlight(hoveredKey ?? (DetailsOpen ? selectedKey : null));
                if (worldMap.Fog != null) worldMap.Fog.transform.SetAsLastSibling();
                foreach (AdventureZoneNodeView node in nodes) node.transform.SetAsLastSibling();
                if (bossButton != null) bossButton.transform.SetAsLastSibling();
                if (worldMap.BossPortrait != null && worldMap.BossPortrait.gameObject.activeSelf) worldMap.BossPortrait.transform.SetAsLastSibling();
            }
        }

        private void RenderFocused()
        {
            // The boss shop button is visible only while the boss is selected, and usable only
            // while idle and fresh.
            if (bossShopButton != null) { bossShopButton.gameObject.SetActive(IsBossSelected); bossShopButton.interactable = !busy && !IsStale; }
            if (IsBossSelected)
            {
                DailyBossDestination boss = catalog.daily_boss;
                if (detail != null) detail.RenderBoss(boss, heroLevel, busy || IsStale);
                if (mapLayout != null)
                {
                    float[] bounds = AdventureMapPresentation.For(catalog)?.boss_art_bounds;
                    // Same art-bounds midpoint as ActivateHover, used for the selected rather than
                    // hovered boss.
                    mapLayout.SetFocus(MapTime.ValidBounds(bounds) ? new Vector2((bounds[0] + bounds[2]) * .5f, (bounds[1] + bounds[3]) * .5f) : new Vector2(boss.position[0], boss.position[1]));
                }
                if (timing != null)
                {
                    // Timing text lists the strategy, each ability, today's reward, reset
                    // countdown, an optional entry note, and the count of saved set rewards when
                    // any exist.
                    StringBuilder text = new(UiText.Get("dailyboss.strategy.heading", "Strategy\n{0}", boss.strategy));
                    foreach (BossAbilityData ability in boss.abilities) text.Append("\n\n").Append(ability.label).Append("\n").Append(ability.description);
                    text.Append("\n\n").Append(UiText.Get("dailyboss.reward.heading", "Today's reward\n{0}", DailyBossPresentation.Reward(boss.reward))); text.Append("\n").Append(UiText.Get("dailyboss.reset", "Reset in {0} (UTC)", MapTime.Remaining(boss.resets_at, ServerNow)));
                    if (!string.IsNullOrWhiteSpace(boss.entry_note)) text.Append("\n").Append(boss.entry_note);
                    if (boss.pending_rewards != null && boss.pending_rewards.Length > 0) text.Append("\n").Append(UiText.Get("dailyboss.reward.saved", "{0} saved set reward(s). Collect in the shop after freeing a bag slot.", boss.pending_rewards.Length));
                    timing.text = text.ToString();
                }
                return;
            }
            // With no selection the card renders a null zone and the timing panel asks the player
            // to choose.
            AdventureZoneDefinition zone = catalog?.ForKey(selectedKey);
            if (detail != null)
            {
                if (zone != null) detail.SetIdentity(zone.key, zone.label, zone.blurb);
                detail.Render(zone, heroLevel, busy || IsStale);
                if (mapLayout != null && zone != null)
                {
                    float[] position = AdventureMapPresentation.ZonePosition(catalog, zone);
                    mapLayout.SetFocus(new Vector2(position[0], position[1]));
                }
            }
            // Example: daily_remaining 2 and banked_remaining 1 with boosted_remaining 3 read "2
            // daily + 1 banked = 3 boosted runs", followed by the rotation and daily reset
            // countdowns.
            if (timing != null) timing.text = zone == null ? UiText.Get("adventure.destination.choose", "Choose an active destination.") : UiText.Get("adventure.destination.timing", "Rotation in {0}\n{1} daily + {2} banked = {3} boosted runs\nDaily reset in {4} (UTC)\nAdventure remains playable after bonuses.", MapTime.Remaining(zone.rotates_at, ServerNow), zone.bonus.daily_remaining, zone.bonus.banked_remaining, zone.bonus.boosted_remaining, MapTime.Remaining(zone.bonus.reset_at, ServerNow));
        }

        private void RenderBoss(DailyBossDestination boss)
        {
            // Unlocked needs both the server flag and the hero level; a null boss is never
            // unlocked.
            bool unlocked = boss != null && boss.unlocked && heroLevel >= boss.min_level;
            if (bossCaption != null) bossCaption.text = boss == null ? UiText.Get("dailyboss.caption.unavailable", "Daily Boss\nUnavailable") : (unlocked ? UiText.Get("dailyboss.caption.tier", "Daily Boss · Tier {0}", boss.tier) : UiText.Get("dailyboss.caption.level", "Daily Boss · Level {0}", boss.min_level)) + (boss.HasEncounterDetails ? "\n" + boss.label : string.Empty);
            if (bossButton != null)
            {
                AdventureMapPresentationData presentation = AdventureMapPresentation.For(catalog);
                // Keep the clear map-key button as the hover activator; hide only the rectangular text caption.
                bossButton.interactable = unlocked && boss.HasEncounterDetails && !busy && !IsStale;
                if (bossCaption != null) bossCaption.gameObject.SetActive(false);
                // The boss button's own graphic is made transparent so the map art shows through
                // while it still acts as the hit area.
                if (bossButton.targetGraphic is Image floatingCaption) floatingCaption.color = Color.clear;
                bossMarker?.Render(unlocked, !unlocked, IsBossSelected || hoveredKey == DailyBossKey);
                // The marker is rendered for state, then deactivated and kept out of raycasts.
                if (bossMarker != null) { bossMarker.raycastTarget = false; bossMarker.gameObject.SetActive(false); }
                if (bossButton.targetGraphic != null)
                {
                    // The hit graphic only takes raycasts while the boss has details and the map
                    // is idle and fresh; the hit component is bound to the boss key and plot.
                    bossButton.targetGraphic.raycastTarget = boss?.HasEncounterDetails == true && !busy && !IsStale;
                    AdventureMapZoneHit hit = bossButton.targetGraphic.TryGetComponent(out AdventureMapZoneHit existingAdventureMapZoneHit) ? existingAdventureMapZoneHit : bossButton.targetGraphic.gameObject.AddComponent<AdventureMapZoneHit>();
                    hit.Bind(presentation, DailyBossKey, plot);
                }
                RectTransform rect = (RectTransform)bossButton.transform;
                // Hit bounds come from the sprite map field when present, else from the boss art
                // bounds, else from the boss caption layout.
                float[] bounds = presentation?.spriteMapField != null ? AdventureSpriteMapConfiguration.Bounds(presentation.spriteMapField.BossHitBounds) : presentation?.boss_art_bounds ?? AdventureMapPresentation.BossCaption(catalog, boss);
                if (boss != null && MapTime.ValidBounds(bounds))
                {
                    // Valid bounds stretch the button over that part of the parent. Example: [0.6,
                    // 0.2, 0.8, 0.4] covers a fifth of the width and height, with no extra offset.
                    rect.anchorMin = new Vector2(bounds[0], bounds[1]);
                    rect.anchorMax = new Vector2(bounds[2], bounds[3]);
                    rect.sizeDelta = Vector2.zero;
                    rect.anchoredPosition = Vector2.zero;
                }
                else
                {
                    // Without valid bounds a fixed 144 by 58 button sits at the boss position, or
                    // at the parent's bottom-left when there is no boss.
                    rect.anchorMin = rect.anchorMax = boss != null ? new Vector2(boss.position[0], boss.position[1]) : Vector2.zero;
                    rect.sizeDelta = new Vector2(144f, 58f);
                    rect.anchoredPosition = Vector2.zero;
                }
            }
        }

        public void ApplyProgression(MapProgressionData value)
        {
            // Only valid progression for the map already loaded is accepted; it replaces the
            // catalog's copy in place and re-renders without touching the clock snapshot.
            if (catalog == null || value == null || !value.IsValid || value.map_key != catalog.map_key) return;
            catalog.progression = value;
            RenderCurrent();
        }

        private void RenderProgression(MapProgressionData progress)
        {
            bool hasProgression = progress != null && progress.IsValid;
            if (fragmentSummary != null)
            {
                // The fragment panel appears only once every fragment is collected; bracket keys
                // are shown with underscores turned into spaces.
                bool complete = hasProgression && progress.HasAllFragments;
                fragmentSummary.transform.parent.gameObject.SetActive(complete);
                StringBuilder text = new(complete ? UiText.Get("adventure.fragments.count", "Map fragments {0}/{1}", progress.fragment_count, progress.fragment_total) : string.Empty);
                if (complete)
                {
                    foreach (MapFragmentData fragment in progress.fragments) text.Append("\n").Append(UiText.Get("adventure.fragments.row", "{0}: {1}", fragment.bracket_key.Replace("_", " "), fragment.obtained ? UiText.Get("adventure.fragments.found", "Found") : UiText.Get("adventure.fragments.undiscovered", "Undiscovered")));
                    text.Append("\n").Append(progress.town2_unlocked ? UiText.Get("adventure.discovery.town", "Town #2 discovered. Travel is not available.") : UiText.Get("adventure.discovery.complete", "Map discovery complete."));
                }
                fragmentSummary.text = text.ToString();
            }
            if (bossTokens != null)
            {
                StringBuilder text = new();
                // Only boss-token materials are listed; with none, the token panel is hidden and
                // its text cleared.
                if (hasProgression && progress.materials != null)
                    foreach (TokenBalanceData material in progress.materials)
                        if (material?.IsBossToken == true) text.Append("\n").Append(ItemPresentation.Capitalize(material.key)).Append(": ").Append(material.amount);
                bossTokens.transform.parent.gameObject.SetActive(text.Length > 0);
                bossTokens.text = text.Length > 0 ? UiText.Get("adventure.boss_tokens", "Boss Tokens") + text : string.Empty;
            }
            if (townButton != null)
            {
                // Shown while the second town is unlocked and not yet acknowledged; disabled while
                // busy.
                townButton.gameObject.SetActive(hasProgression && progress.town2_unlocked && !progress.town2_acknowledged);
                townButton.interactable = !busy;
            }
        }

        /// <summary>
        /// Renders as if no catalog were loaded, clearing the catalog so the next Render takes a
        /// fresh clock snapshot, then shows the loading message and hides retry.
        /// </summary>
        public void ShowLoading(bool isBusy) { Render(null, heroName, heroLevel, isBusy); if (levelContext != null) levelContext.text = UiText.Get("adventure.map.loading", "Loading the world map..."); if (retryButton != null) retryButton.gameObject.SetActive(false); }

        private void LateUpdate()
        {
            // When a preview focus is pending and details are open, the back button is selected
            // once and the request cleared.
            if (focusPreviewPending && DetailsOpen)
            {
                focusPreviewPending = false;
                EventSystem eventSystem = EventSystem.current;
                if (eventSystem != null && backToMapButton != null) eventSystem.SetSelectedGameObject(backToMapButton.gameObject);
            }
            FitPanel(timing);
            FitPanel(bossTokens);
            if (fragmentSummary != null)
            {
                LayoutElement element = fragmentSummary.GetComponent<LayoutElement>();
                // The fragment row height is the wrapped text height for its current width plus 3,
                // rounded up.
                if (element != null && fragmentSummary.rectTransform.rect.width > 0f) element.minHeight = element.preferredHeight = Mathf.Ceil(fragmentSummary.GetPreferredValues(fragmentSummary.text, fragmentSummary.rectTransform.rect.width, 0f).y + 3f);
            }
            if (levelContext != null)
            {
                Transform parent = levelContext.transform.parent;
                VerticalLayoutGroup group = parent.GetComponent<VerticalLayoutGroup>();
                LayoutElement panel = parent.GetComponent<LayoutElement>();
                if (group != null && panel != null)
                {
                    // Panel height is its vertical padding plus the preferred height of every
                    // active child that takes part in layout, plus spacing between rows. Example:
                    // padding 16, rows 40 and 22, spacing 8 give 86.
                    int preferred = group.padding.vertical;
                    int rows = 0;
                    foreach (TextMeshProUGUI text in parent.GetComponentsInChildren<TextMeshProUGUI>())
                    {
                        LayoutElement row = text.GetComponent<LayoutElement>();
                        // Each text row is pinned to its wrapped height plus 3 before the panel
                        // total is summed.
                        if (row != null && text.rectTransform.rect.width > 0f) row.minHeight = row.preferredHeight = row.maxHeight = Mathf.Ceil(text.GetPreferredValues(text.text, text.rectTransform.rect.width, 0f).y + 3f);
                    }
                    for (int i = 0; i < parent.childCount; i++)
                        if (parent.GetChild(i) is RectTransform child && child.gameObject.activeSelf && child.GetComponent<LayoutElement>() is not { ignoreLayout: true })
                        { preferred += Mathf.CeilToInt(LayoutUtility.GetPreferredHeight(child)); rows++; }
                    preferred += Mathf.CeilToInt(Mathf.Max(0, rows - 1) * group.spacing);
                    panel.minHeight = panel.preferredHeight = panel.maxHeight = preferred;
                }
            }
        }

        private static void FitPanel(TextMeshProUGUI text)
        {
            // Skipped before layout has given the text a width, since wrapped height cannot be
            // measured yet.
            if (text == null || text.rectTransform.rect.width <= 0f) return;
            LayoutElement panelLayout = text.transform.parent.GetComponent<LayoutElement>();
            // Lay out from actual text, wrap, and spacing rather than fixed panel heights.
            if (panelLayout == null) return;
            // Wrapped text height plus 19, rounded up, pinned as the panel's minimum, preferred
            // and maximum height.
            float height = Mathf.Ceil(text.GetPreferredValues(text.text, text.rectTransform.rect.width, 0f).y + 19f);
            panelLayout.preferredHeight = panelLayout.maxHeight = panelLayout.minHeight = height;
        }

        private void Update()
        {
            Mouse mouse = Mouse.current;
            // Escape or right click closes an open preview or details unless busy, and ends this
            // frame's handling.
            if (!busy && (HoverPreviewVisible || DetailsOpen) && (Keyboard.current?.escapeKey.wasPressedThisFrame == true || mouse?.rightButton.wasPressedThisFrame == true))
            {
                CloseDestinationDetails();
                return;
            }
            // While the layout returns to the overview, the dismissed point follows the cursor, so
            // wherever it comes to rest stays suppressed.
            if (suppressPointerHover && mapLayout?.IsReturningToOverview == true && mouse != null)
                dismissedHoverPointer = mouse.position.ReadValue();
            if (bossPointerFocused && mouse != null)
            {
                Vector2 position = mouse.position.ReadValue();
                // Moving within the boss button raises no new enter event, so cursor movement past
                // half a pixel re-queues the boss hover here.
                if ((position - bossPointer).sqrMagnitude > .25f) { bossPointer = position; if (catalog?.daily_boss?.HasEncounterDetails == true) QueueHover(DailyBossKey, true, position); }
            }
            if (pendingHoverKey != null && Time.realtimeSinceStartupAsDouble >= hoverDue)
            {
                string key = pendingHoverKey;
                // The pending hover is rechecked on promotion because focus rules or the catalog
                // may have changed during the delay.
                if (CanFocusDestination(key) && (catalog?.ForKey(key) != null || (key == DailyBossKey && catalog?.daily_boss?.HasEncounterDetails == true))) ActivateHover(key, true, pendingPointer);
                else pendingHoverKey = null;
            }
            if (pointerHover && mouse != null)
            {
                Vector2 current = mouse.position.ReadValue();
                bool nodesFocused = hoveredKey == DailyBossKey && bossPointerFocused;
                foreach (AdventureZoneNodeView node in nodes) if (node.ZoneKey == hoveredKey && node.PointerFocused) { nodesFocused = true; break; }
                // A pointer preview stays alive while the cursor is on its node, the boss button
                // or the preview; otherwise a hide is scheduled once the cursor moves 2 pixels
                // from the opening point.
                if (nodesFocused || hoverPreview.HoldsFocus || hoverPreview.ContainsPointer(current)) hoverLeaveDue = 0d;
                else if (Vector2.Distance(current, hoverPointer) >= 2f && hoverLeaveDue == 0d) hoverLeaveDue = Time.realtimeSinceStartupAsDouble + .18d;
            }
            // Hides wait until no pointer hover is pending, so moving between destinations
            // switches previews instead of flashing closed.
            if (hoverLeaveDue > 0d && Time.realtimeSinceStartupAsDouble >= hoverLeaveDue && pendingHoverKey == null)
            {
                // Keyboard can move from a node into its Start action; do not cover the chosen action.
                if (hoverPreview.HoldsFocus) hoverLeaveDue = 0d;
                else HideHover();
            }
            // Re-renders once per second only with a complete catalog, keeping countdowns current
            // and letting IsStale lock the map when a rotation or reset passes.
            if (catalog == null || !catalog.IsComplete || Time.realtimeSinceStartupAsDouble < nextTick) return;
            nextTick = Time.realtimeSinceStartupAsDouble + 1d; RenderCurrent();
        }
    }
}
