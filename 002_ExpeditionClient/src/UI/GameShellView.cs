/*
 * Fills the shared game frame with hero, meter, currency and location data, marks the active
 * navigation button, and recomputes header, sidebar and page offsets. The offsets are recomputed
 * whenever the canvas size, screen size, text revision, combat state, route or guide inset
 * changes. LateUpdate runs every frame: it rebinds the UI move action, restores a lost selection,
 * reruns ApplyCompactLayout on size or text changes and re-crops the backdrop when its size or
 * texture changes. Layout follows one of three paths: a flowing header that stacks into two rows
 * on tight widths, a parchment header whose plate widths are computed from the canvas, or a
 * whole-parchment header placed from fractional boxes loaded from a JSON text asset. Every public
 * setter stores its state first and then calls ApplyCompactLayout, so layout always reads current
 * values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    /// <summary>Stable shell references for the premium chrome and central page area.</summary>
    [DisallowMultipleComponent]
    public sealed class GameShellView : MonoBehaviour
    {
        [SerializeField] private RectTransform sidebar;
        [SerializeField] private RectTransform pageRoot;
        [SerializeField] private RectTransform topBar;
        [SerializeField] private RectTransform location;
        [SerializeField] private RectTransform rightGroup;
        [SerializeField] private RectTransform heroIdentity;
        [SerializeField] private RectTransform healthBlock;
        [SerializeField] private RectTransform experienceBlock;
        [SerializeField] private CanvasScaler canvasScaler;
        /// <summary>
        /// Switches ApplyCompactLayout to the parchment path and SetSelected to overlay and label
        /// styling; the sidebar becomes 222 units wide instead of 172.
        /// </summary>
        [SerializeField] private bool parchmentNavigation;
        [SerializeField] private RawImage backdrop;
        [SerializeField] private RawImage heroPortrait;
        [SerializeField] private TextMeshProUGUI locationTitle;
        [SerializeField] private TextMeshProUGUI locationContext;
        [SerializeField] private TextMeshProUGUI heroName;
        [SerializeField] private TextMeshProUGUI heroLevel;
        [SerializeField] private TextMeshProUGUI healthValue;
        [SerializeField] private TextMeshProUGUI experienceValue;
        [SerializeField] private TextMeshProUGUI goldValue;
        /// <summary>
        /// When assigned, currency rendering and width measurement go through its Amounts list;
        /// otherwise goldValue alone is treated as the single amount.
        /// </summary>
        [SerializeField] private CurrencyBarView currencyBar;
        [SerializeField] private TextMeshProUGUI activityState;
        [SerializeField] private Image healthFill;
        [SerializeField] private Image experienceFill;
        [SerializeField] private Button townButton;
        [SerializeField] private Button characterButton;
        [SerializeField] private Button leaderboardButton;
        [SerializeField] private Button logoutButton;
        [SerializeField] private Button optionsButton;
        [SerializeField] private Button charactersButton;
        [SerializeField] private GameObject toast;
        [SerializeField] private TextMeshProUGUI toastMessage;
        [SerializeField] private Button abilityBookButton;
        [SerializeField] private Button talentsButton;
        [SerializeField] private Button forgeButton;
        [SerializeField] private Button shopButton;
        public Button ShopButton => shopButton;
        public Button AbilityBookButton => abilityBookButton;
        public Button TalentsButton => talentsButton;
        public Button ForgeButton => forgeButton;
        /// <summary>
        /// Toggles the navigation buttons as one group and skips unassigned ones. The options
        /// button is not in this list, so blocking leaves it as it was.
        /// </summary>
        public void SetInputBlocked(bool blocked)
        {
            foreach (Button control in new[] { townButton, characterButton, leaderboardButton, abilityBookButton, talentsButton, forgeButton, shopButton, charactersButton, logoutButton })
            {
                if (control != null)
                    control.interactable = !blocked;
            }
        }
        public RectTransform PageRoot => pageRoot;
        public CurrencyBarView CurrencyBar => currencyBar;
        /// <summary>
        /// Handle of the pending hide timer, kept so a new toast can stop the old timer before it
        /// hides the new message early.
        /// </summary>
        private Coroutine toastRoutine;
        /// <summary>
        /// LateUpdate compares these against the backdrop's current rect size and texture and
        /// re-crops only on a change; SetBackdrop clears them to force one.
        /// </summary>
        private Vector2 lastBackdropSize;
        private Texture lastBackdropTexture;
        /// <summary>
        /// Canvas and screen sizes recorded by the last successful ApplyCompactLayout; LateUpdate
        /// relayouts when either differs.
        /// </summary>
        private Vector2 lastLayoutSize;
        private Vector2Int lastScreenSize;
        /// <summary>
        /// Last visibility passed to SetNavigation; it decides whether the page and header start
        /// after the sidebar width.
        /// </summary>
        private bool navigationVisible;
        private bool combatMode;
        /// <summary>
        /// Set by SetNavigation for full-screen activity routes; together with combatMode it feeds
        /// HeaderVisible.
        /// </summary>
        private bool activityHeaderHidden;
        /// <summary>
        /// Extra height reserved above the page for the guide rail, always zero or positive because
        /// SetGuideInset clamps it.
        /// </summary>
        private float guideInset;
        /// <summary>
        /// The move action currently subscribed to, kept so the handler can be removed from the
        /// same action when the input module changes.
        /// </summary>
        private InputAction navigationMove;
        /// <summary>
        /// UiText revision that layout last ran for; a mismatch in LateUpdate reruns
        /// ApplyCompactLayout so changed text is measured again.
        /// </summary>
        private int headerTextRevision = -1;
        /// <summary>
        /// Stays true until RecoverNavigationFocus succeeds once, so LateUpdate keeps trying to
        /// place an initial selection every frame.
        /// </summary>
        private bool initialFocusPending = true;

        /// <summary>True when page chrome is visible outside full-screen combat mode.</summary>
        public bool HeaderVisible => !combatMode && !activityHeaderHidden;

        /// <summary>
        /// Returns early on an unchanged value, so repeated calls do no layout work. The crop runs
        /// after layout because combat mode changes how the backdrop UV is pinned.
        /// </summary>
        public void SetCombatMode(bool value)
        {
            if (combatMode == value)
                return;
            combatMode = value;
            if (topBar != null)
                topBar.gameObject.SetActive(HeaderVisible);
            ApplyCompactLayout();
            ApplyBackdropCrop();
        }

        /// <summary>Reserves the non-overlapping spotlight/balloon rail without entering combat mode.</summary>
        public void SetGuideInset(float height)
        {
            // Negative heights become zero, so SetGuideInset(-20) stores 0. The approximate
            // comparison skips relayout for float noise.
            float clamped = Mathf.Max(0f, height);
            if (Mathf.Approximately(guideInset, clamped))
                return;
            guideInset = clamped;
            ApplyCompactLayout();
        }
        public Button TownButton => townButton;
        public Button CharacterButton => characterButton;
        public Button LeaderboardButton => leaderboardButton;
        public Button LogoutButton => logoutButton;
        public Button OptionsButton => optionsButton;
        public Button CharactersButton => charactersButton;

        private void Awake()
        {
            // Rendering null shows the bar's empty state until SetHero supplies a currency.
            if (currencyBar != null)
            currencyBar.Render(null);
            if (toast != null)
                toast.SetActive(false);
            // Runs before any setter so the sidebar and page have valid offsets from the first
            // frame.
            ApplyCompactLayout();
            // The presence check keeps exactly one JourneyGuideView on this object, even if one
            // was already added in the scene.
            if (GetComponent<JourneyGuideView>() == null)
                gameObject.AddComponent<JourneyGuideView>();
        }

        private void OnRectTransformDimensionsChange()
        {
            // Unity also sends this callback in the editor, so layout writes are limited to play
            // mode.
            if (!Application.isPlaying)
                return;
            ApplyCompactLayout();
        }

        /// <summary>
        /// A null texture leaves a fixed solid colour in place of the image. Clearing both caches
        /// makes the next LateUpdate treat the backdrop as changed and crop it again after layout
        /// settles.
        /// </summary>
        public void SetBackdrop(Texture2D texture)
        {
            if (backdrop == null)
                return;
            backdrop.texture = texture;
            backdrop.color = texture != null ? Color.white : new Color(0.035f, 0.07f, 0.08f, 1f);
            lastBackdropSize = Vector2.zero;
            lastBackdropTexture = null;
            ApplyBackdropCrop();
        }

        private void LateUpdate()
        {
            // Rebinding every frame follows changes of EventSystem.current or its input module
            // without extra hooks.
            BindNavigationMove();
            // Once a selection is placed or found, the flag clears; later recovery happens only
            // through the move-action handler.
            if (initialFocusPending && RecoverNavigationFocus())
                initialFocusPending = false;
            // Any change in canvas rect, screen pixels or localized text revision makes layout
            // recalculate widths that depend on measured text.
            if (((RectTransform)transform).rect.size != lastLayoutSize
                || lastScreenSize.x != Screen.width
                || lastScreenSize.y != Screen.height
                || headerTextRevision != UiText.Revision)
                ApplyCompactLayout();
            // Updated after the comparison so the revision that triggered layout is not seen as
            // new again next frame.
            headerTextRevision = UiText.Revision;
            // Runs every frame because the title's line count can change after layout, for example
            // when autosizing settles.
            RefreshWholeHeaderContext();
            // Header-only fixes are skipped while combat or an activity route hides the bar.
            if (HeaderVisible)
            {
                EnsureCompactHeaderFits();
                currencyBar?.LayoutTokens();
                if (parchmentNavigation)
                    EnforceParchmentActionInk();
            }
            // Cropping needs a texture; with none, the solid colour from SetBackdrop needs no UV
            // adjustment.
            if (backdrop == null || backdrop.texture == null)
                return;
            Vector2 size = backdrop.rectTransform.rect.size;
            // Both size and texture must match the cache to skip; a resize with the same texture
            // still re-crops.
            if (size == lastBackdropSize && backdrop.texture == lastBackdropTexture)
                return;
            lastBackdropSize = size;
            lastBackdropTexture = backdrop.texture;
            ApplyBackdropCrop();
        }

        /// <summary>
        /// Unsubscribes so a disabled shell receives no move callbacks. Clearing the field lets
        /// BindNavigationMove subscribe again after re-enable, because the current action will no
        /// longer equal null.
        /// </summary>
        private void OnDisable()
        {
            if (navigationMove != null)
                navigationMove.performed -= OnNavigationMove;
            navigationMove = null;
        }

        /// <summary>
        /// Takes the move action from the current InputSystemUIInputModule, or null when there is
        /// no event system or a different module. The handler moves from the old action to the new
        /// one, and the reference check makes it a no-op when nothing changed.
        /// </summary>
        private void BindNavigationMove()
        {
            var module = EventSystem.current?.currentInputModule as InputSystemUIInputModule;
            InputAction action = module != null && module.move != null ? module.move.action : null;
            if (ReferenceEquals(action, navigationMove))
                return;
            if (navigationMove != null)
                navigationMove.performed -= OnNavigationMove;
            navigationMove = action;
            if (navigationMove != null)
                navigationMove.performed += OnNavigationMove;
        }

        private void OnNavigationMove(InputAction.CallbackContext context)
        {
            // Zero vectors such as stick release are ignored, so only real navigation input
            // attempts recovery.
            if (isActiveAndEnabled && context.ReadValue<Vector2>().sqrMagnitude > 0f)
                RecoverNavigationFocus();
        }

        /// <summary>Returns Tab/arrows to the modal or page when no current usable player target exists.</summary>
        private bool RecoverNavigationFocus()
        {
            // Returns true when a usable selection exists, either already or after this call
            // places one. Search order is modal layer, then page root, then the whole shell. When
            // any modal child is active but holds no navigable control, it returns false instead
            // of selecting something behind the modal.
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem == null || !eventSystem.sendNavigationEvents)
                return false;
            // A selection that is still active in the hierarchy counts as success, so this never
            // steals focus from a live control.
            if (eventSystem.currentSelectedGameObject != null && eventSystem.currentSelectedGameObject.activeInHierarchy)
                return true;
            Transform modalLayer = transform.Find("ModalLayer");
            Selectable control = FirstNavigableControl(modalLayer);
            // Reaching return false requires both an active modal and no modal control; with no
            // active modal children, the search falls through to the page.
            if (modalLayer != null)
            {
                foreach (Transform modal in modalLayer)
                {
                    if (!modal.gameObject.activeInHierarchy)
                        continue;
                    if (control == null)
                        return false;
                }
            }
            if (control == null)
                control = FirstNavigableControl(pageRoot);
            if (control == null)
                control = FirstNavigableControl(transform);
            if (control == null)
                return false;
            eventSystem.SetSelectedGameObject(control.gameObject);
            return true;
        }

        /// <summary>
        /// GetComponentsInChildren without includeInactive skips inactive objects. The first match
        /// in hierarchy order that is active, interactable and not set to navigation mode None
        /// wins. A null root yields null.
        /// </summary>
        private static Selectable FirstNavigableControl(Transform root)
        {
            if (root == null)
                return null;
            foreach (Selectable selectable in root.GetComponentsInChildren<Selectable>())
            {
                if (!selectable.IsActive() || !selectable.IsInteractable())
                    continue;
                if (selectable.navigation.mode != Navigation.Mode.None)
                    return selectable;
            }
            return null;
        }

        // Touch combat's top drawer needs the art's lower band; PC footers cover the bottom edge.
        private void ApplyBackdropCrop()
        {
            // RawImageCrop.Apply sets the base uvRect first; combat then moves its y to 0 and
            // keeps its height, so sampling starts at the texture's bottom edge. For example, a
            // uvRect of (0, 0.2, 1, 0.6) becomes (0, 0, 1, 0.6).
            if (backdrop == null)
                return;
            RawImageCrop.Apply(backdrop);
            if (combatMode)
            {
                Rect safeRect = backdrop.uvRect;
                safeRect.y = 0f;
                backdrop.uvRect = safeRect;
            }
        }

        public void SetLocation(string title, string context)
        {
            // Null strings become empty text. No relayout happens here; the whole-parchment
            // context line is re-evaluated by LateUpdate.
            if (locationTitle != null)
                locationTitle.text = title ?? string.Empty;
            if (locationContext != null)
                locationContext.text = context ?? string.Empty;
        }

        public void SetHero(CharacterData character, int health, int maximumHealth, string state)
        {
            // With no character, name and level lines switch to localized placeholder text and the
            // portrait is cleared.
            if (heroName != null)
                heroName.text = character == null
                    ? UiText.Get("shared.no_hero", "No hero selected")
                    : character.name ?? string.Empty;
            // The class part uses class_label and falls back to class_key when the label is null
            // or empty.
            if (heroLevel != null)
                heroLevel.text = character != null
                    ? UiText.Get(
                        "shared.hero_level_class",
                        "Level {0} | {1}",
                        character.level,
                        string.IsNullOrEmpty(character.class_label)
                            ? character.class_key
                            : character.class_label)
                    : UiText.Get("shared.choose_traveller", "Choose a traveller");
            if (heroPortrait != null)
                heroPortrait.texture = character != null
                    ? QuaveZoVisualCatalog.ClassPortrait(character.class_key)
                    : null;

            // Experience with no character shows 0 / 1. At maximum level the bar is forced full as
            // 1 / 1, and its label is then overwritten, so the label must be set after SetMeter.
            SetMeter(healthFill, healthValue, health, maximumHealth);
            bool maximumLevel = character != null && character.max_level;
            SetMeter(
                experienceFill,
                experienceValue,
                maximumLevel ? 1 : (character != null ? character.xp : 0),
                maximumLevel ? 1 : (character != null ? character.xp_to_next : 1));
            if (maximumLevel && experienceValue != null)
                experienceValue.text = UiText.Get("shared.max_level", "Max Level");
            var currency = character != null ? character.currency : null;
            // Currency goes to the bar when present; otherwise gold is written directly and a
            // missing currency shows 0.
            if (currencyBar != null)
                currencyBar.Render(currency);
            else if (goldValue != null)
                goldValue.text = (currency != null ? currency.GoldAmount : 0L).ToString();
            if (activityState != null)
                activityState.text = state ?? string.Empty;
            // Name, level, currency and state text change measured widths, so header geometry is
            // recomputed.
            ApplyCompactLayout();
        }

        public void SetNavigation(bool visible, GameRoute currentRoute)
        {
            // Adventure, Combat, Results and Dungeons hide the header. This must be set before the
            // top bar's active state is written, because HeaderVisible reads it.
            activityHeaderHidden = currentRoute == GameRoute.Adventure
                || currentRoute == GameRoute.Combat
                // Results receives the same concentrated frame; title actions never expose this header.
                || currentRoute == GameRoute.Results
                || currentRoute == GameRoute.Dungeons;
            if (topBar != null)
                topBar.gameObject.SetActive(HeaderVisible);
            navigationVisible = visible;
            if (sidebar != null)
                sidebar.gameObject.SetActive(visible);
            // Logout stays visible but becomes non-interactable when navigation is hidden, while
            // options is hidden entirely.
            if (logoutButton != null)
                logoutButton.interactable = visible;
            if (optionsButton != null)
                optionsButton.gameObject.SetActive(visible);
            // Exactly one button is styled as selected when the route matches one of these seven;
            // other routes leave all of them unselected.
            SetSelected(townButton, currentRoute == GameRoute.Town);
            SetSelected(characterButton, currentRoute == GameRoute.Character);
            SetSelected(leaderboardButton, currentRoute == GameRoute.Leaderboard);
            SetSelected(abilityBookButton, currentRoute == GameRoute.AbilityBook);
            SetSelected(talentsButton, currentRoute == GameRoute.Talents);
            SetSelected(forgeButton, currentRoute == GameRoute.Forge);
            SetSelected(shopButton, currentRoute == GameRoute.Shop);
            ApplyCompactLayout();
        }

        public void ShowToast(string message)
        {
            // Missing toast objects or a null or empty message do nothing. A new message stops the
            // previous timer so the full three seconds restart.
            if (toast == null || toastMessage == null || string.IsNullOrEmpty(message))
                return;
            if (toastRoutine != null)
                StopCoroutine(toastRoutine);
            toastMessage.text = message;
            toast.SetActive(true);
            toastRoutine = StartCoroutine(HideToast());
        }

        private IEnumerator HideToast()
        {
            // Realtime waiting keeps the toast timer independent of Time.timeScale, so pausing the
            // game does not freeze it.
            yield return new WaitForSecondsRealtime(3f);
            if (toast != null)
                toast.SetActive(false);
            // Cleared after hiding so ShowToast does not stop a finished coroutine.
            toastRoutine = null;
        }

        /// <summary>Uses explicit two-row geometry when portrait/narrow windows cannot fit horizontally.</summary>
        private void ApplyCompactLayout()
        {
            if (sidebar == null)
                return;
            // Compact windows get a tighter, still deterministic text scale so world action stays above the footer.
            if (canvasScaler != null)
            {
                // Each axis is clamped to a range, so a 1280×720 screen keeps its size, 3840×2160
                // becomes 1600×900 and 800×480 becomes 960×600. The scaler is assigned only when
                // the value differs.
                var reference = new Vector2(
                    Mathf.Clamp(Screen.width, 960, 1600),
                    Mathf.Clamp(Screen.height, 600, 900));
                if (canvasScaler.referenceResolution != reference)
                    canvasScaler.referenceResolution = reference;
            }
            Rect canvas = ((RectTransform)transform).rect;
            Vector2 size = canvas.size;
            // A zero-sized canvas during setup returns before the sizes are cached, so LateUpdate
            // sees a mismatch and retries next frame.
            if (size.x <= 0f || size.y <= 0f)
                return;
            lastLayoutSize = size;
            lastScreenSize = new Vector2Int(Screen.width, Screen.height);
            // The parchment sidebar is 222 wide and the plain one 172; both branches below use
            // this value.
            float sidebarWidth = parchmentNavigation ? 222f : 172f;
            // With the header hidden, the sidebar reaches the top and the page keeps only the
            // guide inset above it.
            if (!HeaderVisible)
            {
                sidebar.offsetMax = new Vector2(sidebarWidth, 0f);
                if (pageRoot != null)
                {
                    pageRoot.offsetMin = new Vector2(navigationVisible ? sidebarWidth : 0f, pageRoot.offsetMin.y);
                    pageRoot.offsetMax = new Vector2(pageRoot.offsetMax.x, -guideInset);
                }
                return;
            }
            if (parchmentNavigation)
            {
                LayoutParchmentShell(size);
                return;
            }
            // Widths below are measured without the sidebar only when the parchment flag and
            // navigation are both set.
            float sidebarSlot = parchmentNavigation && navigationVisible ? sidebarWidth : 0f;
            float width = size.x - sidebarSlot;
            // Thresholds on width and height: for a width of 1000, compact is true and narrow is
            // false; for 650 both are true.
            bool compact = width <= 1180f;
            bool narrow = width <= 700f;
            bool shortHeight = size.y <= 800f;
            float currencyExtraWidth = UpdateCurrencyWidths();
            // Width needed for a single row: base 1324, plus currency overflow, plus 130 when
            // activity text is shown. With 20 units of overflow and no activity, this is 1344, so
            // a 1250-wide header stacks.
            float singleRowWidth = 1324f + currencyExtraWidth
                + (activityState != null && !string.IsNullOrWhiteSpace(activityState.text) ? 130f : 0f);
            bool stackedHeader = compact || (parchmentNavigation || currencyExtraWidth > 0f) && width < singleRowWidth;
            // A one-row compact header is used only when stacking was chosen, the sidebar is
            // hidden, at least 850 units remain and currency needs no extra width.
            bool singleRowHeader = !parchmentNavigation && stackedHeader && !navigationVisible && width >= 850f
                && currencyExtraWidth == 0f;
            // The reference rows remain compact: city, identity, meters and actions in two horizontal strips.
            float headerHeight = parchmentNavigation
                ? singleRowHeader ? 88f : stackedHeader ? 156f : 104f
                : singleRowHeader ? 72f : stackedHeader ? 120f : shortHeight ? 70f : 90f;
            if (topBar != null)
            {
                topBar.offsetMin = new Vector2(parchmentNavigation && navigationVisible ? sidebarWidth : 0f, -headerHeight);
                topBar.offsetMax = new Vector2(topBar.offsetMax.x, 0f);
            }
            // The plain sidebar ends below the header, while the parchment sidebar spans full
            // height.
            sidebar.offsetMin = new Vector2(0f, parchmentNavigation ? 0f : sidebar.offsetMin.y);
            sidebar.offsetMax = new Vector2(sidebarWidth, parchmentNavigation ? 0f : -headerHeight);
            if (pageRoot != null)
            {
                pageRoot.offsetMin = new Vector2(navigationVisible ? sidebarWidth : 0f, pageRoot.offsetMin.y);
                // The page top sits below the header plus guide inset; a 90 header with a 40 inset
                // gives an offsetMax.y of -130.
                pageRoot.offsetMax = new Vector2(pageRoot.offsetMax.x, -headerHeight - guideInset);
            }

            if (location != null)
            {
                // On narrow widths the location, identity and experience sections hide, leaving
                // the health meter and actions.
                location.gameObject.SetActive(!narrow);
                // This assumes a LayoutElement on the location section, as with the meter blocks
                // below.
                location.GetComponent<LayoutElement>().preferredWidth =
                    parchmentNavigation ? 206f : stackedHeader ? 176f : 260f;
            }
            if (locationTitle != null)
                locationTitle.fontSize = parchmentNavigation ? 25f : stackedHeader ? 21f : 23f;
            if (heroIdentity != null)
            {
                heroIdentity.gameObject.SetActive(!narrow);
                heroIdentity.GetComponent<LayoutElement>().minWidth = 0f;
            }
            // Stable width floors prevent proportional flex rails while GOLD keeps the reference gap.
            if (healthBlock != null)
            {
                var layout = healthBlock.GetComponent<LayoutElement>();
                layout.minWidth = layout.minHeight = 0f;
                layout.preferredWidth = stackedHeader ? 135f : 174f;
            }
            if (experienceBlock != null)
            {
                experienceBlock.gameObject.SetActive(!narrow);
                var layout = experienceBlock.GetComponent<LayoutElement>();
                layout.minWidth = layout.minHeight = 0f;
                layout.preferredWidth = stackedHeader ? 135f : 174f;
            }
            if (charactersButton != null)
                charactersButton.gameObject.SetActive(navigationVisible && !narrow);
            // Activity text appears only in the unstacked row; stacked rows have no slot for it.
            bool showActivity = !stackedHeader && activityState != null && !string.IsNullOrWhiteSpace(activityState.text);
            if (activityState != null)
                activityState.gameObject.SetActive(showActivity);
            if (rightGroup != null)
            {
                var layout = rightGroup.GetComponent<LayoutElement>();
                // Right-group base widths are 315 narrow, 445 compact, 560 with activity and 430
                // otherwise, plus currency overflow. When overflow exists, min width equals
                // preferred so the group cannot shrink; -1 leaves the minimum unset.
                layout.preferredWidth = (parchmentNavigation
                    ? (showActivity ? 578f : 448f)
                    : narrow ? 315f : compact ? 445f : showActivity ? 560f : 430f) + currencyExtraWidth;
                layout.minWidth = currencyExtraWidth > 0f ? layout.preferredWidth : -1f;
            }
            // Runs last because it reads the rightGroup and section sizes set above.
            LayoutHeaderRows(stackedHeader, singleRowHeader, width, currencyExtraWidth);
        }

        /// <summary>
        /// Unstacked headers keep both horizontal layout groups enabled and return. Stacked headers
        /// disable them and place each section by hand from the top-left corner. For a 1000-wide
        /// two-row plain header with no overflow, the right column is 220 wide, the summary sits at
        /// x 8 with width 752, currency at x 768, location at x 14 and y -63 with width 766, and
        /// actions at x 792 and y -72.
        /// </summary>
        private void LayoutHeaderRows(bool stacked, bool singleRow, float width, float currencyExtraWidth)
        {
            if (topBar == null || rightGroup == null)
                return;
            var topLayout = topBar.GetComponent<HorizontalLayoutGroup>();
            var rightLayout = rightGroup.GetComponent<HorizontalLayoutGroup>();
            if (topLayout == null || rightLayout == null)
                return;
            topLayout.enabled = rightLayout.enabled = !stacked;
            if (!stacked)
                return;
            var summary = topBar.Find("TravellerSummary") as RectTransform;
            var currency = rightGroup.Find("Currency") as RectTransform;
            var actions = rightGroup.Find("QuickActions") as RectTransform;
            float rightWidth = 220f + currencyExtraWidth;
            if (parchmentNavigation)
            {
                // Parchment rows are taller: 88 for one row, 156 for two, with 84-high cells and a
                // second row 92 down.
                HeaderRect(rightGroup, 0f, 0f, width,
                    singleRow ? 88f : 156f);
                HeaderRect(summary, singleRow ? 182f : 4f, -4f, width - rightWidth - (singleRow ? 194f : 12f), 84f);
                HeaderRect(currency, width - rightWidth - 4f, -4f, rightWidth, 84f);
                HeaderRect(location, 4f, singleRow ? -4f : -92f, singleRow ? 176f : width - 232f, singleRow ? 76f : 60f);
                HeaderRect(actions, width - 224f, -92f, 220f, 60f);
                // Forced rebuilds let child layout groups reflow inside the resized rects in this
                // same frame, not the next one.
                if (summary != null)
                    LayoutRebuilder.ForceRebuildLayoutImmediate(summary);
                if (currency != null)
                    LayoutRebuilder.ForceRebuildLayoutImmediate(currency);
                if (location != null)
                    LayoutRebuilder.ForceRebuildLayoutImmediate(location);
                if (actions != null)
                    LayoutRebuilder.ForceRebuildLayoutImmediate(actions);
                return;
            }
            HeaderRect(rightGroup, 0f, 0f, width, singleRow ? 72f : 120f);
            HeaderRect(summary, singleRow ? 162f : 8f, -4f, width - rightWidth - (singleRow ? 182f : 28f),
                56f);
            HeaderRect(currency, width - rightWidth - 12f, -4f, rightWidth, 56f);
            HeaderRect(location, 14f, singleRow ? -4f : -63f, singleRow ? 140f : width - 234f, singleRow ? 56f : 52f);
            HeaderRect(actions, width - 208f, -72f, 196f, 40f);
            if (summary != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(summary);
            if (currency != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(currency);
        }

        /// <summary>
        /// Runs only when the top layout group is disabled, which means a stacked plain header.
        /// Each active child's right edge is converted into summary space. The first child that
        /// extends more than one unit past the summary's right edge triggers a single rebuild.
        /// </summary>
        private void EnsureCompactHeaderFits()
        {
            if (parchmentNavigation || topBar == null)
                return;
            var layout = topBar.GetComponent<HorizontalLayoutGroup>();
            if (layout == null || layout.enabled)
                return;
            var summary = topBar.Find("TravellerSummary") as RectTransform;
            if (summary == null)
                return;
            foreach (RectTransform child in summary)
            {
                if (!child.gameObject.activeInHierarchy)
                    continue;
                float childRight = summary.InverseTransformPoint(child.TransformPoint(new Vector3(child.rect.xMax, 0f))).x;
                if (childRight <= summary.rect.xMax + 1f)
                    continue;
                LayoutRebuilder.ForceRebuildLayoutImmediate(summary);
                break;
            }
        }

        /// <summary>
        /// Anchors and pivot go to the top-left corner, so a negative top moves down. Width is
        /// floored at zero, and a null rect is skipped.
        /// </summary>
        private static void HeaderRect(RectTransform rect, float left, float top, float width, float height)
        {
            if (rect == null)
                return;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(left, top);
            rect.sizeDelta = new Vector2(Mathf.Max(0f, width), height);
        }

        // Supported currencies expand the authored token, then share the remaining authored capacity.
        private float UpdateCurrencyWidths()
        {
            float extraWidth = 0f;
            IReadOnlyList<TextMeshProUGUI> amounts = currencyBar != null
                ? currencyBar.Amounts
                : new[] { goldValue };
            foreach (TextMeshProUGUI amount in amounts)
                extraWidth += CurrencyExtraWidth(amount);
            if (goldValue != null)
            {
                // The container is looked up two levels above goldValue; both this and the
                // per-token lookup assume that hierarchy.
                var tokenLayout = goldValue.transform.parent.parent.GetComponent<LayoutElement>();
                if (tokenLayout != null)
                {
                    tokenLayout.preferredWidth = 70f * Mathf.Max(1, currencyBar != null ? currencyBar.Amounts.Count : 1) + extraWidth;
                    tokenLayout.minWidth = extraWidth > 0f ? tokenLayout.preferredWidth : -1f;
                }
            }
            return extraWidth;
        }

        /// <summary>
        /// Measures the amount's unconstrained text width plus 2, with a floor of 42, writes it
        /// into the value and token layouts, and returns the excess over 42. Text measuring 55.3
        /// gives ceil 56 + 2 = 58, a token width of 86 and a return value of 16. A null label
        /// returns 0.
        /// </summary>
        private static float CurrencyExtraWidth(TextMeshProUGUI value)
        {
            if (value == null)
                return 0f;
            float preferredWidth = Mathf.Max(
                42f,
                Mathf.Ceil(value.GetPreferredValues(value.text, Mathf.Infinity, Mathf.Infinity).x) + 2f);
            var valueLayout = value.GetComponent<LayoutElement>();
            if (valueLayout != null)
                valueLayout.minWidth = valueLayout.preferredWidth = preferredWidth;
            var tokenLayout = value.transform.parent.GetComponent<LayoutElement>();
            if (tokenLayout != null)
            {
                tokenLayout.preferredWidth = 28f + preferredWidth;
                // Tokens at baseline width leave min width unset (-1), so only widened tokens
                // resist shrinking.
                tokenLayout.minWidth = preferredWidth > 42f ? tokenLayout.preferredWidth : -1f;
            }
            return preferredWidth - 42f;
        }

        private static void SetMeter(Image fill, TextMeshProUGUI valueLabel, int value, int maximum)
        {
            // The maximum is floored at 1 so zero or negative values cannot divide by zero; 30 of
            // 120 fills to 0.25 and reads "30 / 120". The label shows the raw value, so 150 of 100
            // reads "150 / 100" while the bar stays full.
            int safeMaximum = Mathf.Max(1, maximum);
            if (fill != null)
            {
                float amount = Mathf.Clamp01((float)value / safeMaximum);
                // Preserve the authored bar thickness while showing remaining capacity.
                fill.type = Image.Type.Sliced;
                // The fill width follows the fraction through anchorMax.x, so the bar must be
                // anchored from its left edge.
                fill.rectTransform.anchorMax = new Vector2(amount, fill.rectTransform.anchorMax.y);
            }
            if (valueLabel != null)
                valueLabel.text = value + " / " + safeMaximum;
        }

        /// <summary>
        /// Styles a navigation button as current or not. The outer Image frame turns gold when
        /// selected; the target graphic uses the theme's selected or control colour. Parchment mode
        /// also toggles a selected overlay, recolours and resizes the label, and grows the button
        /// from 46 to 62 high.
        /// </summary>
        private void SetSelected(Button button, bool selected)
        {
            if (button == null)
                return;
            var frame = button.GetComponent<Image>();
            if (frame != null)
                frame.color = selected ? FantasyUiTheme.Gold : new Color(0.24f, 0.31f, 0.38f);
            // The content plate is also the Button's target graphic. Recolour only navigation
            // selection, never activation: Confirm also uses this SubmitHandler path.
            if (button.targetGraphic is Image content)
                content.color = selected
                    ? FantasyUiTheme.Selected
                    : FantasyUiTheme.Control;
            if (parchmentNavigation)
            {
                // Preserve the active plate's interaction colours; only its reference overlay marks selection.
                var overlay = button.targetGraphic != null ? button.targetGraphic.transform.Find("SelectedOverlay") : null;
                // Missing child objects are skipped, so buttons without an overlay or label are
                // still tinted.
                if (overlay != null)
                    overlay.gameObject.SetActive(selected);
                var label = button.transform.Find("Label")?.GetComponent<TextMeshProUGUI>();
                if (label != null)
                {
                    label.color = selected ? ParchmentUiTheme.Cream : ParchmentUiTheme.Ink;
                    label.fontSize = label.fontSizeMax = selected ? 20f : 16f;
                }
                var layout = button.GetComponent<LayoutElement>();
                if (layout != null)
                    layout.preferredHeight = selected ? 62f : 46f;
            }
        }

        // Keep action-row ink strictly derived from interactable state; resolution and scale paths leave no stale hue.
        private void EnforceParchmentActionInk()
        {
            if (parchmentCharactersLabel == null)
                parchmentCharactersLabel = charactersButton.transform.Find("Label").GetComponent<TextMeshProUGUI>();
            if (parchmentOptionsLabel == null)
                parchmentOptionsLabel = optionsButton.transform.Find("Label").GetComponent<TextMeshProUGUI>();
            SetActionInk(parchmentCharactersLabel, charactersButton);
            SetActionInk(parchmentOptionsLabel, optionsButton);
        }

        /// <summary>
        /// Interactable buttons get the normal ink and non-interactable ones the muted ink. The
        /// colour is assigned only when it differs, so the per-frame call does not rewrite an
        /// unchanged colour.
        /// </summary>
        private static void SetActionInk(TextMeshProUGUI label, Button button)
        {
            // Disabled reference actions keep the same ink with reduced contrast, not the blank disabled tint.
            Color desired = button.IsInteractable()
                ? ParchmentUiTheme.Ink
                : ParchmentUiTheme.MutedInk;
            if (label.color != desired)
                label.color = desired;
        }

        private TextMeshProUGUI parchmentCharactersLabel;
        private TextMeshProUGUI parchmentOptionsLabel;
        /// <summary>
        /// Within parchment mode, selects the table-driven layout in LayoutWholeParchmentHeader
        /// instead of the computed plate widths.
        /// </summary>
        [SerializeField] private bool wholeParchmentTopbar;
        /// <summary>
        /// Fixed 104-unit header and 222-unit sidebar. Available width is split into location,
        /// traveller summary, currency and action plates. With 1058 units and a measured currency
        /// of 100, currency is max(118, 95.2) = 118, location 253.92, actions 222.18 and summary
        /// 439.9, so no shrinking is needed.
        /// </summary>
        private void LayoutParchmentShell(Vector2 canvasSize)
        {
            if (wholeParchmentTopbar)
            {
                LayoutWholeParchmentHeader(canvasSize);
                return;
            }
            float width = canvasSize.x - (navigationVisible ? 222f : 0f);
            topBar.offsetMin = new Vector2(navigationVisible ? 222f : 0f, -104f);
            topBar.offsetMax = Vector2.zero;
            sidebar.offsetMin = Vector2.zero;
            sidebar.offsetMax = new Vector2(222f, 0f);
            pageRoot.offsetMin = new Vector2(navigationVisible ? 222f : 0f, pageRoot.offsetMin.y);
            pageRoot.offsetMax = new Vector2(
                pageRoot.offsetMax.x,
                -104f - guideInset);
            var summary = topBar.Find("TravellerSummary") as RectTransform;
            var currency = rightGroup.Find("Currency") as RectTransform;
            var quick = rightGroup.Find("QuickActions") as RectTransform;
            // Reference parchment has fixed, overlapping structural plates; do not use generic layout components.
            DisableFlow(topBar);
            DisableFlow(rightGroup);
            DisableFlow(summary);
            DisableFlow(quick);
            bool narrow = width < 900f;
            // Currency is the measured token width plus 18 or 9% of the width clamped to 80–130,
            // whichever is larger. Location takes 24% clamped to 168–288, actions 21% clamped to
            // 182–254 and only while navigation shows.
            float currencyWidth = Mathf.Max(ParchmentCurrencyWidth(narrow) + 18f, Mathf.Clamp(width * 0.09f, 80f, 130f));
            float locationWidth = Mathf.Clamp(width * 0.24f, 168f, 288f);
            float actionWidth = navigationVisible ? Mathf.Clamp(width * 0.21f, 182f, 254f) : 0f;
            float summaryWidth = width - locationWidth - currencyWidth - actionWidth - 24f;
            // Summary keeps at least 290 units by shrinking location down to 110 first, then
            // actions down to 178. At a width of 700 with currency 98, summary starts at 228;
            // location gives back 58 and actions 4, leaving exactly 290.
            if (summaryWidth < 290f)
            {
                // Overlap uppermost ornament slack first; reserved traveller art remains the last rail.
                float missing = 290f - summaryWidth;
                float recovered = Mathf.Min(missing, locationWidth - 110f);
                locationWidth -= recovered;
                missing -= recovered;
                actionWidth -= Mathf.Min(missing, Mathf.Max(0f, actionWidth - 178f));
                summaryWidth = width - locationWidth - currencyWidth - actionWidth - 24f;
            }
            // All plates are forced visible here because the flowing path may have hidden them for
            // narrow widths.
            location.gameObject.SetActive(true);
            heroIdentity.gameObject.SetActive(true);
            experienceBlock.gameObject.SetActive(true);
            if (activityState != null)
                activityState.gameObject.SetActive(false);
            charactersButton.gameObject.SetActive(navigationVisible);
            optionsButton.gameObject.SetActive(navigationVisible);
            quick.gameObject.SetActive(navigationVisible);
            // Plates are placed left to right with 6-unit gaps; currency and actions use
            // coordinates local to rightGroup.
            HeaderRect(location, 6f, -4f, locationWidth, 96f);
            HeaderRect(summary, locationWidth + 12f, -4f, summaryWidth, 96f);
            HeaderRect(rightGroup, locationWidth + summaryWidth + 18f, -4f, currencyWidth + actionWidth + 6f, 96f);
            HeaderRect(currency, 0f, 0f, currencyWidth, 96f);
            HeaderRect(quick, currencyWidth + 6f, 0f, actionWidth, 96f);
            // The illustration is 36 or 58 wide, and the location text's left padding is that
            // width plus 10 so text starts past the art.
            float locationGeneratedWidth = narrow ? 36f : 58f;
            var locationContent = location.GetComponent<VerticalLayoutGroup>();
            locationContent.padding = new RectOffset((int)locationGeneratedWidth + 10, 6, 8, 8);
            locationContent.spacing = 1f;
            CenterLeft(location.Find("LocationIllustration") as RectTransform,
                2f, locationGeneratedWidth, narrow ? 54f : 72f);
            locationTitle.fontSize = locationTitle.fontSizeMax = narrow ? 19f : 23f;
            locationTitle.fontSizeMin = 16f;
            locationTitle.enableAutoSizing = true;
            locationTitle.textWrappingMode = TextWrappingModes.Normal;
            locationTitle.GetComponent<LayoutElement>().preferredHeight = narrow ? 36f : 30f;
            locationContext.gameObject.SetActive(!narrow);
            locationContext.fontSize = 14f;
            locationContext.textWrappingMode = TextWrappingModes.Normal;
            locationContext.overflowMode = TextOverflowModes.Ellipsis;
            locationContext.GetComponent<LayoutElement>().preferredHeight = 38f;
            var portraitFrame = summary.Find("HeroPortraitFrame") as RectTransform;
            // The portrait takes 13% of the summary, clamped to 38–62. Identity takes 32% clamped
            // to 90–176, widened to fit the name, but capped at what leaves 148 for meters. With a
            // 439.9 summary and a 120-wide name, the portrait is 57.19, identity 140.77 and each
            // meter 106.97.
            float portraitWidth = Mathf.Clamp(summaryWidth * 0.13f, 38f, 62f);
            // The name is measured at 16, the autosize minimum, before its size range is set
            // below, so the reserved width fits the smallest rendering.
            heroName.fontSize = 16f;
            float nameWidth = Mathf.Ceil(heroName.GetPreferredValues(heroName.text).x) + 4f;
            float identityWidth = Mathf.Min(
                Mathf.Max(Mathf.Clamp(summaryWidth * 0.32f, 90f, 176f), nameWidth),
                Mathf.Max(90f, summaryWidth - portraitWidth - 148f));
            float meterWidth = (summaryWidth - portraitWidth - identityWidth - 28f) / 2f;
            HeaderRect(portraitFrame, 0f, -4f, portraitWidth, 88f);
            HeaderRect(heroIdentity, portraitWidth + 7f, -6f, identityWidth, 80f);
            HeaderRect(healthBlock, portraitWidth + identityWidth + 14f, -12f, meterWidth, 72f);
            HeaderRect(experienceBlock, portraitWidth + identityWidth + meterWidth + 21f, -12f, meterWidth, 72f);
            heroName.fontSize = heroName.fontSizeMax = narrow ? 19f : 23f;
            heroName.fontSizeMin = 16f;
            heroName.enableAutoSizing = true;
            heroLevel.fontSize = narrow ? 12f : 14f;
            heroLevel.textWrappingMode = TextWrappingModes.Normal;
            heroLevel.GetComponent<LayoutElement>().preferredHeight = 38f;
            // Meter captions shorten to HP below 78 units and to XP below 100; the 106.97-wide
            // example keeps both full words.
            ParchmentMeter(healthBlock, meterWidth < 78f ? "HP" : "Health", meterWidth);
            ParchmentMeter(experienceBlock, meterWidth < 100f ? "XP" : "Experience", meterWidth);
            if (navigationVisible)
                ParchmentActions(quick, actionWidth);

            // Decorative joins are placed on the seams between plates using the same widths, so
            // they move whenever the plates do.
            var fittings = topBar.Find("ReferenceFittings");
            if (fittings != null)
            {
                HeaderRect(fittings.Find("LeftClasp") as RectTransform, 0f, 0f, 14f, 104f);
                HeaderRect(fittings.Find("LocationJoin") as RectTransform,
                    locationWidth + 6f - 8f, 0f, 18f, 104f);
                HeaderRect(fittings.Find("CurrencyJoin") as RectTransform,
                    locationWidth + summaryWidth + 18f - 10f, 0f, 15f, 104f);
                HeaderRect(fittings.Find("ActionBinding") as RectTransform,
                    width - actionWidth - 6f - 16f, 0f, 18f, 104f);
                fittings.Find("ActionBinding").gameObject.SetActive(navigationVisible);
                HeaderRect(fittings.Find("RightClasp") as RectTransform, width - 8f, 0f, 8f, 104f);
            }
            // Each divider sits in the 7-unit gap after the identity and after the health meter.
            Divider(summary, "IdentityDivider", portraitWidth + identityWidth + 10f);
            Divider(summary, "MeterDivider", portraitWidth + identityWidth + meterWidth + 17f);
            LayoutRebuilder.ForceRebuildLayoutImmediate(location);
            LayoutRebuilder.ForceRebuildLayoutImmediate(heroIdentity);
            LayoutRebuilder.ForceRebuildLayoutImmediate(currency);
        }

        /// <summary>
        /// Returns the width of the currency plate's contents: 16 padding, plus for each amount an
        /// icon, a 3 gap, the value width and 4 spacing. With one amount measuring 40.2 in the wide
        /// layout, the value is 44, the token 73 and the result 93. It also writes the icon sizes
        /// and fonts before measuring, and skips null amounts.
        /// </summary>
        private float ParchmentCurrencyWidth(bool narrow)
        {
            float width = 16f;
            IReadOnlyList<TextMeshProUGUI> amounts = currencyBar != null
                ? currencyBar.Amounts
                : new[] { goldValue };
            foreach (TextMeshProUGUI amount in amounts)
            {
                if (amount == null)
                    continue;
                Transform token = amount.transform.parent;
                // Each amount's parent token must contain a child named Icon with a LayoutElement.
                var iconLayout = token.Find("Icon").GetComponent<LayoutElement>();
                iconLayout.minWidth = iconLayout.preferredWidth = narrow ? 20f : 26f;
                iconLayout.minHeight = iconLayout.preferredHeight = narrow ? 24f : 30f;
                // Reference treasury counters hold 14px; wider values expand rather than fitting horizontally.
                amount.fontSize = amount.fontSizeMax = narrow ? 14f : 17f;
                amount.fontSizeMin = 14f;
                amount.enableAutoSizing = false;
                float valueWidth = Mathf.Max(12f, Mathf.Ceil(
                    amount.GetPreferredValues(amount.text).x) + 3f);
                var valueLayout = amount.GetComponent<LayoutElement>();
                valueLayout.minWidth = valueLayout.preferredWidth = valueWidth;
                var tokenLayout = token.GetComponent<LayoutElement>();
                tokenLayout.minWidth = tokenLayout.preferredWidth = iconLayout.preferredWidth + 3f + valueWidth;
                width += tokenLayout.preferredWidth + 4f;
            }
            return width;
        }

        /// <summary>
        /// Splits the action plate into two buttons with a crest gap of 40, or 26 below 205 units.
        /// At 222.18, the left button gets 54% of 182.18 = 98.38 and the right 83.8, with the crest
        /// drawn in the gap.
        /// </summary>
        private void ParchmentActions(RectTransform quick, float width)
        {
            EnforceParchmentActionInk();
            float divider = width < 205f ? 26f : 40f;
            float leftWidth = (width - divider) * (width < 205f ? 0.57f : 0.54f);
            float rightWidth = width - divider - leftWidth;
            HeaderRect(charactersButton.transform as RectTransform, 0f, 0f, leftWidth, 96f);
            HeaderRect(optionsButton.transform as RectTransform, leftWidth + divider, 0f, rightWidth, 96f);
            HeaderRect(quick.Find("HeraldicCrest") as RectTransform, leftWidth, 5f, divider, 104f);
            foreach (Button button in new[] { charactersButton, optionsButton })
            {
                var label = button.transform.Find("Label").GetComponent<TextMeshProUGUI>();
                label.fontSize = label.fontSizeMax = width < 205f ? 15f : 18f;
                label.fontSizeMin = 14f;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.rectTransform.offsetMin = new Vector2(3f, 12f);
                // The options label keeps a wider right inset (10) than the characters label (3).
                label.rectTransform.offsetMax = new Vector2(button == optionsButton ? -10f : -3f, -8f);
                label.enableAutoSizing = true;
            }
        }

        /// <summary>
        /// Applies parchment typography to a meter block and rebuilds it so the bar and value
        /// reflow at once. The value font drops to 12 below 95 units wide and autosizes down to 10.
        /// </summary>
        private static void ParchmentMeter(RectTransform block, string title, float width)
        {
            var caption = block.Find("Caption").GetComponent<TextMeshProUGUI>();
            caption.text = title;
            caption.fontSize = 14f;
            caption.fontStyle = FontStyles.Bold | FontStyles.SmallCaps;
            caption.margin = new Vector4(19f, 0f, 0f, 0f);
            block.Find("Bar").GetComponent<LayoutElement>().preferredHeight = 18f;
            var value = block.Find("Value").GetComponent<TextMeshProUGUI>();
            value.fontSize = value.fontSizeMax = width < 95f ? 12f : 14f;
            value.fontSizeMin = 10f;
            value.enableAutoSizing = true;
            value.textWrappingMode = TextWrappingModes.NoWrap;
            LayoutRebuilder.ForceRebuildLayoutImmediate(block);
        }

        /// <summary>
        /// Disables only a HorizontalLayoutGroup; vertical groups such as the location column keep
        /// working.
        /// </summary>
        private static void DisableFlow(RectTransform rect)
        {
            var layout = rect.GetComponent<HorizontalLayoutGroup>();
            if (layout != null)
                layout.enabled = false;
        }

        /// <summary>
        /// Anchors to the vertical middle of the left edge, so the rect stays centred whatever the
        /// parent's height.
        /// </summary>
        private static void CenterLeft(RectTransform rect, float left, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.anchoredPosition = new Vector2(left, 0f);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Places a divider 4 wide and 56 high, 20 units below the summary's top at the given x.
        /// </summary>
        private static void Divider(RectTransform parent, string name, float x)
        {
            HeaderRect(parent.Find(name) as RectTransform, x, -20f, 4f, 56f);
        }

        /// <summary>
        /// Field names must match the JSON keys because JsonUtility maps by field name. Every box
        /// is expressed as fractions of the header: x and width scale by the available width, and y
        /// and height by 104.
        /// </summary>
        [Serializable]
        private sealed class WholeHeaderRegions
        {
            public WholeHeaderBox location, locationTitle, locationContext, traveller, portrait, portraitInterior;
            public WholeHeaderBox identity, name, level, health, healthCaption, healthBar, healthValue;
            public WholeHeaderBox experience, experienceCaption, experienceBar, experienceValue;
            public WholeHeaderBox right, currency, quick, characters, options, charactersLabel, optionsLabel;
        }

        [Serializable]
        private sealed class WholeHeaderBox
        {
            public float x, y, width, height;
        }

        /// <summary>
        /// Loaded on first use by LayoutWholeParchmentHeader and reused for every later layout.
        /// </summary>
        private WholeHeaderRegions wholeHeaderRegions;
        /// <summary>
        /// Title text and rect size from the last mesh refresh, so the title mesh is rebuilt only
        /// when one of them changes.
        /// </summary>
        private string wholeContextTitle;
        private Vector2 wholeContextTitleSize;

        /// <summary>
        /// Lays out every header element from the loaded boxes, each positioned relative to its
        /// parent's box. Narrow means under 950 units; it shrinks fonts, hides the location context
        /// and gives the title a fixed height. Flow components are disabled first so no layout
        /// group moves the rects afterwards.
        /// </summary>
        private void LayoutWholeParchmentHeader(Vector2 canvasSize)
        {
            float width = canvasSize.x - (navigationVisible ? 222f : 0f);
            bool narrow = width < 950f;
            if (wholeHeaderRegions == null)
            {
                var table = ClientContent.Load<TextAsset>("QuaveZo/Art/Shell/ReferenceParchment/Refinement/whole_topbar_layout");
                wholeHeaderRegions = JsonUtility.FromJson<WholeHeaderRegions>(table.text);
            }
            var r = wholeHeaderRegions;
            topBar.offsetMin = new Vector2(navigationVisible ? 222f : 0f, -104f);
            topBar.offsetMax = Vector2.zero;
            sidebar.offsetMin = Vector2.zero;
            sidebar.offsetMax = new Vector2(222f, 0f);
            pageRoot.offsetMin = new Vector2(navigationVisible ? 222f : 0f, pageRoot.offsetMin.y);
            pageRoot.offsetMax = new Vector2(pageRoot.offsetMax.x, -104f - guideInset);
            var traveller = topBar.Find("TravellerSummary") as RectTransform;
            var portraitFrame = traveller.Find("HeroPortraitFrame") as RectTransform;
            var right = rightGroup.Find("Currency") as RectTransform;
            var actions = rightGroup.Find("QuickActions") as RectTransform;
            foreach (var rect in new[] { topBar, location, traveller, heroIdentity, healthBlock, experienceBlock, rightGroup, right, actions })
                DisableWholeHeaderFlow(rect);
            // Keep one authored box per visual unit so PC scaling cannot discard its internal ornamental spacing.
            WholeRect(location, r.location, null, width, 104f);
            WholeRect(locationTitle.rectTransform, r.locationTitle, r.location, width, 104f);
            // On narrow widths the title keeps its scaled width but gets a fixed height of 70.72,
            // leaving room for two wrapped lines.
            if (narrow)
                locationTitle.rectTransform.sizeDelta = new Vector2(r.locationTitle.width * width, 70.72f);
            WholeRect(locationContext.rectTransform, r.locationContext, r.location, width, 104f);
            WholeRect(traveller, r.traveller, null, width, 104f);
            WholeRect(portraitFrame, r.portrait, r.traveller, width, 104f);
            WholeRect(heroPortrait.rectTransform, r.portraitInterior, r.portrait, width, 104f);
            WholeRect(heroIdentity, r.identity, r.traveller, width, 104f);
            WholeRect(heroName.rectTransform, r.name, r.identity, width, 104f);
            WholeRect(heroLevel.rectTransform, r.level, r.identity, width, 104f);
            // The identity box height minus 2 is split into thirds: the name gets the top third
            // and the level gets the rest, starting 2 below it. An identity height of 0.75 gives
            // 76, so the name is 25.33 high and the level starts at -27.33 with height 50.67.
            float roleHeight = r.identity.height * 104f - 2f;
            float roleRowHeight = roleHeight / 3f;
            heroName.rectTransform.sizeDelta = new Vector2(heroName.rectTransform.sizeDelta.x, roleRowHeight);
            heroLevel.rectTransform.anchoredPosition = new Vector2(
                heroLevel.rectTransform.anchoredPosition.x,
                -roleRowHeight - 2f);
            heroLevel.rectTransform.sizeDelta = new Vector2(heroLevel.rectTransform.sizeDelta.x, roleHeight - roleRowHeight);
            WholeMeter(healthBlock, r.health, r.healthCaption, r.healthBar, r.healthValue, r.traveller, width, 104f, false);
            WholeMeter(experienceBlock, r.experience, r.experienceCaption, r.experienceBar, r.experienceValue, r.traveller, width, 104f, true);
            WholeRect(rightGroup, r.right, null, width, 104f);
            WholeRect(right, r.currency, r.right, width, 104f);
            // Currency tokens are laid out again after their container is resized, not before.
            currencyBar?.LayoutTokens();
            WholeRect(actions, r.quick, r.right, width, 104f);
            WholeRect(charactersButton.transform as RectTransform, r.characters, r.quick, width, 104f);
            WholeRect(optionsButton.transform as RectTransform, r.options, r.quick, width, 104f);
            WholeRect(charactersButton.transform.Find("Label") as RectTransform, r.charactersLabel, r.characters, width, 104f);
            WholeRect(optionsButton.transform.Find("Label") as RectTransform, r.optionsLabel, r.options, width, 104f);
            WholeText(locationTitle, narrow ? 19f : 23f, narrow ? 16f : 18f, TextWrappingModes.Normal);
            locationTitle.lineSpacing = -2f;
            WholeText(locationContext, 14f, 12f, TextWrappingModes.NoWrap);
            locationContext.gameObject.SetActive(!narrow);
            locationTitle.gameObject.SetActive(true);
            location.gameObject.SetActive(true);
            // The name may wrap only when it contains a space; a single word stays on one line and
            // autosizes or truncates instead.
            WholeText(heroName, narrow ? 18f : 23f, narrow ? 14f : 16f,
                heroName.text.Contains(" ") ? TextWrappingModes.Normal : TextWrappingModes.NoWrap);
            WholeText(heroLevel, narrow ? 12f : 14f, 12f, TextWrappingModes.Normal);
            heroName.lineSpacing = -4f;
            heroLevel.lineSpacing = -6f;
            heroIdentity.gameObject.SetActive(true);
            experienceBlock.gameObject.SetActive(true);
            if (activityState != null)
                activityState.gameObject.SetActive(false);
            foreach (var button in new[] { charactersButton, optionsButton })
            {
                button.gameObject.SetActive(navigationVisible);
                var label = button.transform.Find("Label").GetComponent<TextMeshProUGUI>();
                WholeText(label, narrow ? 15f : 18f, narrow ? 12f : 14f, TextWrappingModes.NoWrap);
                label.characterSpacing = -0.4f;
                // Narrow layouts add character width adjustment so the labels condense
                // horizontally.
                label.characterWidthAdjustment = narrow ? 15f : 0f;
            }
            EnforceParchmentActionInk();
            // Context visibility depends on the title's line count after its new font range, so it
            // is re-checked at the end.
            RefreshWholeHeaderContext();
        }

        /// <summary>
        /// Acts only for the whole-parchment header while the bar is active. The title mesh is
        /// forced to update when its text, rect size or properties change, so textInfo.lineCount is
        /// current. The context line then shows only on bars at least 950 wide with a one-line
        /// title.
        /// </summary>
        private void RefreshWholeHeaderContext()
        {
            if (!wholeParchmentTopbar || !topBar.gameObject.activeInHierarchy)
                return;
            // TMP's measured text bounds decide whether this secondary line belongs under the title or on its remaining side rail.
            Vector2 titleSize = locationTitle.rectTransform.rect.size;
            if (wholeContextTitle != locationTitle.text || wholeContextTitleSize != titleSize || locationTitle.havePropertiesChanged)
            {
                locationTitle.ForceMeshUpdate();
                wholeContextTitle = locationTitle.text;
                wholeContextTitleSize = titleSize;
            }
            locationContext.gameObject.SetActive(topBar.rect.width >= 950f && locationTitle.textInfo.lineCount == 1);
        }

        /// <summary>
        /// Places the meter block and its caption, bar and value from their boxes; caption text
        /// depends on the caption box's scaled width. The value font is 12 below a 950-unit header
        /// width and 14 otherwise.
        /// </summary>
        private static void WholeMeter(RectTransform block, WholeHeaderBox region, WholeHeaderBox captionBox, WholeHeaderBox barBox,
            WholeHeaderBox valueBox, WholeHeaderBox parent, float width, float height, bool experience)
        {
            WholeRect(block, region, parent, width, height);
            var caption = block.Find("Caption").GetComponent<TextMeshProUGUI>();
            caption.text = WholeMeterCaption(experience, captionBox.width * width);
            caption.fontStyle = FontStyles.Bold | FontStyles.SmallCaps;
            caption.margin = Vector4.zero;
            WholeText(caption, 14f, 14f, TextWrappingModes.NoWrap);
            WholeRect(caption.rectTransform, captionBox, region, width, height);
            WholeRect(block.Find("Bar") as RectTransform, barBox, region, width, height);
            var value = block.Find("Value").GetComponent<TextMeshProUGUI>();
            WholeText(value, width < 950f ? 12f : 14f, 10f, TextWrappingModes.NoWrap);
            WholeRect(value.rectTransform, valueBox, region, width, height);
        }

        /// <summary>
        /// Health always uses the full word. Experience switches to the short form when its caption
        /// box is under 80 units wide; a caption box of 0.07 on a 1058-wide header gives 74.06 and
        /// shows XP.
        /// </summary>
        private static string WholeMeterCaption(bool experience, float captionWidth)
        {
            if (!experience)
                return UiText.Get("shared.health", "Health");
            return captionWidth < 80f
                ? UiText.Get("shared.experience_short", "XP")
                : UiText.Get("shared.experience", "Experience");
        }

        /// <summary>
        /// Autosizes between the two sizes and truncates with an ellipsis, so long text shrinks
        /// first and then cuts off.
        /// </summary>
        private static void WholeText(TextMeshProUGUI label, float maximum, float minimum, TextWrappingModes wrapping)
        {
            label.fontSize = label.fontSizeMax = maximum;
            label.fontSizeMin = minimum;
            label.enableAutoSizing = true;
            label.textWrappingMode = wrapping;
            label.overflowMode = TextOverflowModes.Ellipsis;
        }

        /// <summary>
        /// Disables any LayoutGroup, vertical ones included, unlike DisableFlow.
        /// </summary>
        private static void DisableWholeHeaderFlow(RectTransform target)
        {
            var layout = target.GetComponent<LayoutGroup>();
            if (layout != null)
                layout.enabled = false;
        }

        /// <summary>
        /// Converts a fractional box into a top-left anchored rect offset from its parent box, or
        /// from the header corner when parent is null. A box at x 0.30 inside a parent at 0.25 on a
        /// 1058-wide header lands at x 52.9. A y of 0.1 below the parent becomes -10.4 at height
        /// 104.
        /// </summary>
        private static void WholeRect(RectTransform target, WholeHeaderBox box, WholeHeaderBox parent, float width, float height)
        {
            target.anchorMin = target.anchorMax = new Vector2(0f, 1f);
            target.pivot = new Vector2(0f, 1f);
            target.anchoredPosition = new Vector2(
                (box.x - (parent != null ? parent.x : 0f)) * width, -(box.y - (parent != null ? parent.y : 0f)) * height);
            target.sizeDelta = new Vector2(box.width * width, box.height * height);
        }
    }
}
