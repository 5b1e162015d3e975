/*
 * Draws the guide as a parchment board above the page area of GameShellView and frames the control
 * the current step points at. Every 0.1 seconds of unscaled time, Update finds the session and
 * scene flow and calls Render. Render reloads progress when the storage key changes, feeds what
 * the pages show into JourneyGuideProgress.Observe, and saves only when the serialized record
 * changed. It then shows the current step or, once the guide is finished, at most one feature
 * notice. The board is built lazily on the first Show; Continue and Skip write progress back and
 * hide it, and Hide also clears the shell's guide inset.
 */
using System;
using System.Linq;
using DG.Tweening;
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Pseudo;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent, RequireComponent(typeof(GameShellView))]
    public sealed class JourneyGuideView : MonoBehaviour
    {
        private GameShellView shell;
        private GameSession session;
        /// <summary>
        /// Null when no valid character is selected; any change reloads progress from PlayerPrefs.
        /// </summary>
        private string key;
        private JourneyGuideProgress progress;
        private RectTransform board;
        private RectTransform focus;
        private TextMeshProUGUI heading;
        private TextMeshProUGUI message;
        private Button next;
        private Button skip;
        /// <summary>
        /// Bit of the feature notice currently shown, or 0 while a tutorial step is shown; Continue
        /// uses it to choose between setting that bit and advancing the step.
        /// </summary>
        private int introduction;
        private float nextRefresh;
        private GameRoute route;
        private PseudoLocale preview;

        public bool Visible => board != null && board.gameObject.activeSelf;
        public string Message => message == null ? string.Empty : message.text;
        /// <summary>
        /// Reports Skipped while no progress is loaded.
        /// </summary>
        public JourneyGuideStep Step => progress == null ? JourneyGuideStep.Skipped : progress.step;
        public Button ContinueButton => next;
        public Button SkipButton => skip;
        public RectTransform Board => board;

        /// <summary>
        /// Clearing key forces the next Render to reload from storage even for the same character,
        /// and a zero nextRefresh makes the next Update render at once.
        /// </summary>
        public void Reload()
        {
            key = null;
            progress = null;
            nextRefresh = 0f;
            Hide();
        }

        private void Awake()
        {
            shell = GetComponent<GameShellView>();
        }

        private void Update()
        {
            if (Time.unscaledTime < nextRefresh)
            {
                return;
            }
            // Throttles the scene searches and rendering to ten times per second, independent of
            // time scale.
            nextRefresh = Time.unscaledTime + 0.1f;
            GameSession currentSession = FindAnyObjectByType<GameSession>();
            SceneFlowController flow = FindAnyObjectByType<SceneFlowController>();
            if (currentSession == null || flow == null) { Hide(); return; }
            Render(currentSession, flow.CurrentRoute, flow.Api.ApiBaseUrl);
        }

        public void Render(GameSession current, GameRoute currentRoute, string api, PseudoLocale pseudo = null)
        {
            // Render can be called directly before Awake has run, so the shell is fetched on
            // demand.
            shell = shell != null ? shell : GetComponent<GameShellView>();
            session = current;
            route = currentRoute;
            preview = pseudo;
            // A key exists only when authenticated and the loaded character matches the selected
            // id; a missing account gives id 0, which Key rejects, so the result is null.
            string next = current != null && current.IsAuthenticated && current.SelectedCharacter?.id == current.SelectedCharacterId ? JourneyGuideProgress.Key(api, current.Account?.id ?? 0, current.SelectedCharacterId) : null;
            if (next != key)
            {
                key = next;
                // The old frame is removed and any notice is cleared because they belong to the
                // previous character.
                progress = JourneyGuideProgress.Load(key);
                introduction = 0;
                ClearFocus();
            }
            // Progress is still observed on later calls, but nothing is shown on login, roster or
            // recruit pages.
            if (progress == null || current == null || shell.PageRoot == null || currentRoute == GameRoute.Login || currentRoute == GameRoute.Roster || currentRoute == GameRoute.Recruit)
            {
                Hide();
                return;
            }
            AdventurePageView map = shell.PageRoot.GetComponentInChildren<AdventurePageView>();
            CharacterPageView character = shell.PageRoot.GetComponentInChildren<CharacterPageView>();
            // Equipment is observed only after the player is staged for it; an
            // ordinary inventory page inspection must not complete the lesson early.
            CharacterStateData state = current.CharacterState;
            InventoryItemData item = character?.InspectedItem;
            bool inspectedEquipment = state?.character?.id == current.SelectedCharacterId && item != null && item.id > 0 && ((state.inventory?.items ?? System.Array.Empty<InventoryItemData>()).Any(value => value?.id == item.id) || ItemPresentation.EquipmentSlots.Any(slot => (state.equipment ?? state.character.equipment)?.ForSlot(slot)?.id == item.id));
            // Comparing JSON before and after Observe avoids writing PlayerPrefs on every refresh.
            string before = JsonUtility.ToJson(progress);
            // A zone counts as inspected only when its hover preview is shown for a non-boss zone
            // on a fresh map with an interactable start button. The active expedition takes
            // precedence over the last completed one.
            progress.Observe(currentRoute, map != null && map.HoverPreviewVisible && !map.IsBossSelected && !map.IsStale && map.HoverStartButton?.interactable == true, current.ActiveExpedition ?? current.LastCompletedExpedition, inspectedEquipment);
            if (before != JsonUtility.ToJson(progress)) { progress.Save(key); }

            if (progress.Finished)
            {
                introduction = RelevantIntroduction(map, character);
                if (introduction == 0) { Hide(); return; }
                // Group 0 selects the feature_title heading, and the copy key is built from the
                // bit, for example feature_4.
                Show("feature_" + introduction, 0, true, null);
                return;
            }
            // Feature notices must never become a second, competing tutorial path.
            introduction = 0;
            JourneyGuideStep step = progress.step;
            // Only steps that need reading get the Continue button; the others advance through
            // Observe.
            bool ack = step == JourneyGuideStep.CombatRead || step == JourneyGuideStep.Progression;
            // The copy key is the lowercase step name, for example Zone gives zone.
            string copy = step.ToString().ToLowerInvariant();
            Transform target = null;
            // Off the town page it points at the town tab, and on the town page at the adventure
            // button.
            if (step == JourneyGuideStep.Profile) { TownPageView town = shell.PageRoot.GetComponentInChildren<TownPageView>(); target = currentRoute != GameRoute.Town ? shell.TownButton?.transform : town?.AdventureButton?.transform; }
            if (step == JourneyGuideStep.Zone) { target = map?.GetComponentInChildren<AdventureMapLayout>()?.MapRect; }
            if (step == JourneyGuideStep.Start) { target = map?.HoverStartButton?.transform; }
            if (step is JourneyGuideStep.Action or JourneyGuideStep.CombatRead) { CombatPageView combat = shell.PageRoot.GetComponentInChildren<CombatPageView>(); target = step == JourneyGuideStep.Action ? combat?.AttackActions : combat?.WorldStage?.transform; }
            // With nothing in the inventory or equipment slots there is nothing to inspect. On the
            // character page the player then gets the empty_equipment text and a Continue button
            // so the step can still be passed.
            if (step == JourneyGuideStep.Equipment) { target = currentRoute != GameRoute.Character ? shell.CharacterButton?.transform : character?.InventoryScroll?.transform; if (currentRoute == GameRoute.Results) { target = shell.PageRoot.GetComponentInChildren<ResultsPageView>()?.ReturnButton?.transform; } bool selected = state?.character?.id == current.SelectedCharacterId; bool hasItems = selected && (state.inventory?.items?.Length > 0 || ItemPresentation.EquipmentSlots.Any(slot => (state.equipment ?? state.character.equipment)?.ForSlot(slot) != null)); ack = selected && currentRoute == GameRoute.Character && !hasItems; if (ack) { copy = "empty_equipment"; } }
            if (step == JourneyGuideStep.Start && currentRoute != GameRoute.Adventure) { copy = "return_map"; }
            if (step == JourneyGuideStep.Zone && currentRoute != GameRoute.Adventure) { copy = "return_map"; }
            // Heading group: steps up to Profile give 1, up to Start 2, up to Finish 3, Equipment
            // 4, and any later step 5.
            int group = step <= JourneyGuideStep.Profile ? 1 : step <= JourneyGuideStep.Start ? 2 : step <= JourneyGuideStep.Finish ? 3 : step == JourneyGuideStep.Equipment ? 4 : 5;
            Show(copy, group, ack, target);
        }

        /// <summary>
        /// Returns the first unacknowledged feature bit whose condition holds on the current page,
        /// or 0. Bit 16 is checked before bit 8, so only one notice is shown at a time.
        /// </summary>
        private int RelevantIntroduction(AdventurePageView map, CharacterPageView character)
        {
            Core.AbilityBookData book = character?.AbilityBook?.Book;
            Core.ForgePreviewData preview = character?.Forge?.Preview;
            ForayPageView foray = shell.PageRoot.GetComponentInChildren<ForayPageView>();
            AdventureZoneCatalog catalog = map?.Catalog;
            if ((progress.introductions & 1) == 0 && route == GameRoute.Talents && book?.IsComplete == true && book.character_id == session.SelectedCharacterId && book.points_earned > 0) { return 1; }
            if ((progress.introductions & 2) == 0 && route == GameRoute.Forge && preview?.IsComplete == true && preview.eligible) { return 2; }
            if ((progress.introductions & 4) == 0 && route == GameRoute.Dungeons && foray?.Phase == "browser" && foray.Catalog?.Any(value => value != null && !string.IsNullOrEmpty(value.key) && value.min_level > 0 && session.SelectedCharacter.level >= value.min_level) == true) { return 4; }
            if ((progress.introductions & 16) == 0 && catalog?.progression?.IsValid == true && catalog.progression.HasAllFragments && map.FragmentsVisible) { return 16; }
            if ((progress.introductions & 8) == 0 && route == GameRoute.Adventure && map?.IsStale == false && catalog?.daily_boss?.HasEncounterDetails == true && catalog.daily_boss.unlocked && session.SelectedCharacter.level >= catalog.daily_boss.min_level) { return 8; }
            return 0;
        }

        private void Continue()
        {
            // Clicks are ignored while the button is hidden or disabled.
            if (progress == null || next == null || !next.interactable)
            {
                return;
            }
            if (introduction != 0)
            {
                progress.introductions |= introduction;
            }
            else
            {
                progress.Continue();
            }
            progress.Save(key);
            Hide();
            // Renders the next step or notice on the following frame instead of waiting out the
            // throttle.
            nextRefresh = 0f;
        }

        private void Skip()
        {
            if (progress == null)
            {
                return;
            }
            progress.Skip();
            progress.Save(key);
            Hide();
        }

        /// <summary>
        /// Texts are reassigned on every render, so a changed pseudo-locale preview shows up on the
        /// next refresh. Focus is set after Layout.
        /// </summary>
        private void Show(string copy, int group, bool acknowledgement, Transform target)
        {
            EnsureBoard();
            board.gameObject.SetActive(true);
            heading.text = group == 0 ? JourneyGuideText.Get("feature_title", preview) : JourneyGuideText.Get("title", preview, group);
            message.text = JourneyGuideText.Get(copy, preview);
            next.GetComponentInChildren<TextMeshProUGUI>().text = JourneyGuideText.Get("continue", preview);
            skip.GetComponentInChildren<TextMeshProUGUI>().text = JourneyGuideText.Get("skip", preview);
            next.gameObject.SetActive(acknowledgement);
            next.interactable = acknowledgement;
            Layout();
            SetFocus(target);
        }

        private void EnsureBoard()
        {
            if (board != null)
            {
                return;
            }
            board = new GameObject("TravellersGuide", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)).GetComponent<RectTransform>();
            board.SetParent(transform, false);
            // Placed right after PageRoot among its siblings, so it draws over the page.
            board.SetSiblingIndex(shell.PageRoot.GetSiblingIndex() + 1);
            Image image = board.GetComponent<Image>();
            image.color = new Color(0.85f, 0.71f, 0.48f, 1f);
            image.raycastTarget = false;
            FantasyUiTheme.Decorate(image, FantasyFrameRole.Panel, false);
            heading = Text("Heading", board, 18f);
            message = Text("Instruction", board, 17f);
            next = Control("Continue", Continue);
            skip = Control("SkipGuide", Skip);
        }

        private TextMeshProUGUI Text(string name, Transform parent, float size)
        {
            TextMeshProUGUI text = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            text.transform.SetParent(parent, false);
            // Reuses the font of the first TextMeshPro text in the shell, including inactive ones.
            text.font = shell.GetComponentInChildren<TextMeshProUGUI>(true)?.font;
            text.fontSize = size;
            text.color = new Color(0.16f, 0.1f, 0.055f);
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.Normal;
            return text;
        }

        private Button Control(string name, Action action)
        {
            Button button = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button)).GetComponent<Button>();
            button.transform.SetParent(board, false);
            button.targetGraphic = button.GetComponent<Image>();
            button.targetGraphic.color = FantasyUiTheme.Control;
            FantasyUiTheme.Decorate(button.targetGraphic, FantasyFrameRole.Control, false);
            TextMeshProUGUI label = Text("Label", button.transform, 16f);
            label.color = new Color(0.98f, 0.88f, 0.65f);
            label.alignment = TextAlignmentOptions.Center;
            label.enableAutoSizing = true;
            label.fontSizeMin = 12f;
            label.fontSizeMax = 16f;
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.offsetMin = new Vector2(6f, 2f);
            label.rectTransform.offsetMax = new Vector2(-6f, -2f);
            button.onClick.AddListener(() => action());
            return button;
        }

        /// <summary>
        /// Worked example: a 616-unit page gives width 600, which is compact (below 780), so
        /// skipWidth is min(150, 282) = 150 and textWidth is 572. A 40-unit message measures 44, so
        /// height is max(112, 126) = 126 and the shell inset is 134. Wide layouts use a 130-unit
        /// button column and textWidth = width - 172.
        /// </summary>
        private void Layout()
        {
            RectTransform pageRect = shell.PageRoot;
            float width = pageRect.rect.width - 16f;
            bool compact = width < 780f;
            float skipWidth = compact ? Mathf.Min(150f, (width - 36f) / 2f) : 130f;
            float textWidth = width - (compact ? 28f : skipWidth + 42f);
            // The 100-unit floor keeps the measuring width positive on very narrow pages.
            float measured = Mathf.Ceil(message.GetPreferredValues(message.text, Mathf.Max(100f, textWidth), float.PositiveInfinity).y) + 4f;
            float height = Mathf.Max(compact ? 112f : 76f, measured + (compact ? 82f : 42f));
            shell.SetGuideInset(height + 8f);
            board.anchorMin = new Vector2(0f, 1f);
            board.anchorMax = Vector2.one;
            board.pivot = new Vector2(0.5f, 1f);
            // Works out so that the board's bottom sits 4 units above the page's top offset and
            // its top sits height + 4 above it.
            float top = pageRect.offsetMax.y + height + 8f;
            board.offsetMin = new Vector2(pageRect.offsetMin.x + 8f, top - height - 4f);
            board.offsetMax = new Vector2(-8f, top - 4f);
            Place(heading.rectTransform, 14f, -8f, textWidth, 23f);
            Place(message.rectTransform, 14f, -33f, textWidth, measured);
            // Compact layouts put both buttons side by side along the bottom; wide ones stack them
            // in a right-hand column.
            Place(next.transform as RectTransform, compact ? 14f : width - skipWidth - 12f, compact ? -height + 38f : -9f, skipWidth, 30f);
            Place(skip.transform as RectTransform, compact ? 24f + skipWidth : width - skipWidth - 12f, compact ? -height + 38f : -43f, skipWidth, 30f);
        }

        private static void Place(RectTransform rect, float left, float top, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(left, top);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// An inactive target clears the frame. A frame already on the same target is kept, so it
        /// is not rebuilt on every refresh.
        /// </summary>
        private void SetFocus(Transform target)
        {
            if (target == null || !target.gameObject.activeInHierarchy)
            {
                ClearFocus();
                return;
            }
            if (focus != null && focus.parent == target)
            {
                return;
            }
            ClearFocus();
            focus = new GameObject("GuideFocus", typeof(RectTransform), typeof(CanvasRenderer), typeof(FantasyFrameGraphic), typeof(LayoutElement)).GetComponent<RectTransform>();
            focus.SetParent(target, false);
            focus.anchorMin = Vector2.zero;
            focus.anchorMax = Vector2.one;
            focus.offsetMin = new Vector2(-2f, -2f);
            focus.offsetMax = new Vector2(2f, 2f);
            // Ignores the target's layout group so the frame, 2 units larger on each side, does
            // not push siblings around.
            focus.GetComponent<LayoutElement>().ignoreLayout = true;
            focus.GetComponent<FantasyFrameGraphic>().Configure(null, FantasyFrameRole.MapLabel, false);
        }

        private void ClearFocus()
        {
            if (focus != null)
            {
                // Destroy is deferred to the end of the frame, so the reference is cleared here
                // right away.
                Destroy(focus.gameObject);
            }
            focus = null;
        }

        private void Hide()
        {
            if (board != null)
            {
                board.gameObject.SetActive(false);
            }
            // The inset is cleared even if the board was never built, so the page regains its full
            // height.
            shell?.SetGuideInset(0f);
            ClearFocus();
        }
        private void OnDisable() { Hide(); }
    }
}
