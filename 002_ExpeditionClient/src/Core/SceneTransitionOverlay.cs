/*
 * Runs the full-screen loading curtain that covers scene changes, plus a small token that callers
 * use to tell whether their scene request is still the live one. SceneTransitionOverlay builds its
 * whole UI once in Awake from a prefab and a generated panel, artwork, progress bar and Retry/Back
 * buttons, and it survives scene loads. Callers drive it through a sequence such as
 * BeginPreparing, SetInitialArtwork, Cover, SetLoading or ShowDownloadFailure, SetOpening, and
 * then Reveal or Dismiss. While the curtain is up, it turns off keyboard and gamepad navigation on
 * the current EventSystem and puts back the saved setting and selection when it hides. Every
 * public method returns early if the prefab failed to load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Expedition.Client.UI;

namespace Expedition.Client.Core
{
    /// <summary>
    /// Token handed to a scene request: IsCurrent stays true only until Cancel or Dispose is
    /// called, and only while the flow controller still accepts the three revisions captured at
    /// creation.
    /// </summary>
    public sealed class SceneRequestScope : IDisposable
    {
        private readonly SceneFlowController flow;
        private readonly int routeRevision;
        private readonly int requestRevision;
        private readonly int identityRevision;
        private bool cancelled;

        internal SceneRequestScope(
            SceneFlowController flow,
            int routeRevision,
            int requestRevision,
            int identityRevision)
        {
            this.flow = flow;
            this.routeRevision = routeRevision;
            this.requestRevision = requestRevision;
            this.identityRevision = identityRevision;
        }

        /// <summary>
        /// The local flag is checked first, so a cancelled scope never consults the flow, and a
        /// null flow also makes the scope stale.
        /// </summary>
        public bool IsCurrent =>
            !cancelled &&
            flow != null &&
            flow.IsRequestScopeCurrent(
                routeRevision,
                requestRevision,
                identityRevision);

        public void Cancel()
        {
            cancelled = true;
        }

        /// <summary>
        /// Disposing only cancels and leaves the flow untouched, so a using block marks the request
        /// stale when it exits.
        /// </summary>
        public void Dispose()
        {
            Cancel();
        }
    }

    [DisallowMultipleComponent]
    public sealed class SceneTransitionOverlay : MonoBehaviour
    {
        /// <summary>
        /// Root CanvasGroup of the prefab instance: its alpha, blocksRaycasts and active state
        /// together decide the three visibility properties below. It stays null when the prefab is
        /// missing.
        /// </summary>
        private CanvasGroup curtain;
        private TMPro.TextMeshProUGUI caption;
        private UnityEngine.EventSystems.EventSystem blockedEvents;
        /// <summary>
        /// Navigation setting and selection saved from blockedEvents by BlockNavigation and
        /// reapplied by RestoreNavigation.
        /// </summary>
        private bool originalNavigation;
        private GameObject originalSelection;
        private GameObject actions;
        private UnityEngine.UI.Button retry;
        private UnityEngine.UI.Button back;
        /// <summary>
        /// The Back listener reads this field at click time instead of capturing the callback, so
        /// later SetLoading calls can swap it, and clearing it makes Back do nothing.
        /// </summary>
        private Action cancelLoading;
        private UnityEngine.UI.Image backdrop;
        private UnityEngine.UI.RawImage initialArtwork;
        private RectTransform panel;
        private RectTransform progressFill;
        private GameObject progressTrack;
        /// <summary>
        /// compact marks the bottom-docked presentation; lastWidth holds the curtain width last
        /// used for sizing, and -1 forces a resize.
        /// </summary>
        private bool compact;
        private float lastWidth;

        /// <summary>
        /// The three states nest. Blocking input needs the curtain active and catching raycasts,
        /// visible also needs alpha above 0, and progress-visible needs alpha above 0.01.
        /// BeginPreparing produces the blocking-but-invisible state.
        /// </summary>
        public bool IsProgressVisible => IsVisible && curtain.alpha > 0.01f;
        public bool IsVisible => IsBlockingInput && curtain.alpha > 0f;
        public bool IsBlockingInput =>
            curtain != null &&
            curtain.gameObject.activeSelf &&
            curtain.blocksRaycasts;

        private void Awake()
        {
            // Kept across scene loads so the curtain can stay over the screen while scenes are
            // swapped underneath.
            DontDestroyOnLoad(gameObject);
            Build();
        }

        private void Build()
        {
            var asset = ClientContent.Load<GameObject>(
                "QuaveZo/UguiSceneTransition");
            // Returning with curtain still null turns every later public call into a no-op.
            if (asset == null)
            {
                Debug.LogError("The uGUI scene transition prefab is missing.");
                return;
            }
            var instance = Instantiate(asset, transform);
            curtain = instance.GetComponent<CanvasGroup>();
            caption = instance.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
            // The first Image on the prefab instance or its children becomes the backdrop whose
            // alpha SetPresentation and SetInitialArtwork change.
            backdrop = instance.GetComponentInChildren<UnityEngine.UI.Image>(true);
            // BuildPanel reparents caption and uses backdrop through SetPresentation, so both must
            // be assigned first; BuildActions then needs the panel and the caption font.
            BuildPanel();
            // The curtain starts hidden and not blocking input.
            curtain.alpha = 0;
            curtain.blocksRaycasts = false;
            curtain.gameObject.SetActive(false);
            BuildActions();
        }

        private void BuildPanel()
        {
            var artwork = new GameObject(
                "JourneyArtwork",
                typeof(RectTransform),
                typeof(UnityEngine.UI.RawImage),
                typeof(UnityEngine.UI.AspectRatioFitter));
            artwork.transform.SetParent(curtain.transform, false);
            // Placed first among the curtain's children so it draws beneath them. EnvelopeParent
            // scales it to cover the whole curtain and crops whichever side overflows.
            artwork.transform.SetAsFirstSibling();
            initialArtwork = artwork.GetComponent<UnityEngine.UI.RawImage>();
            // The artwork never becomes a raycast target.
            initialArtwork.raycastTarget = false;
            artwork.GetComponent<UnityEngine.UI.AspectRatioFitter>().aspectMode =
                UnityEngine.UI.AspectRatioFitter.AspectMode.EnvelopeParent;
            artwork.SetActive(false);

            var instance = new GameObject(
                "PreparationPanel",
                typeof(RectTransform),
                typeof(UnityEngine.UI.Image),
                typeof(UnityEngine.UI.Outline),
                typeof(UnityEngine.UI.VerticalLayoutGroup),
                typeof(UnityEngine.UI.ContentSizeFitter));
            instance.transform.SetParent(curtain.transform, false);
            panel = instance.GetComponent<RectTransform>();
            instance.GetComponent<UnityEngine.UI.Image>().color =
                new Color32(29, 39, 45, 250);
            instance.GetComponent<UnityEngine.UI.Outline>().effectColor =
                new Color32(151, 113, 61, 255);
            var layout = instance.GetComponent<UnityEngine.UI.VerticalLayoutGroup>();
            layout.padding = new RectOffset(20, 20, 14, 14);
            layout.spacing = 12;
            // The panel gives its children their preferred heights without stretching them
            // vertically, and the ContentSizeFitter grows the panel to fit, so hiding the progress
            // bar or the buttons shrinks it.
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            instance.GetComponent<UnityEngine.UI.ContentSizeFitter>().verticalFit =
                UnityEngine.UI.ContentSizeFitter.FitMode.PreferredSize;
            // The prefab's caption moves into the panel, with a minimum height of 36 so an empty
            // caption still keeps its space.
            caption.transform.SetParent(panel, false);
            caption.textWrappingMode =
                TMPro.TextWrappingModes.Normal;
            caption.gameObject.AddComponent<UnityEngine.UI.LayoutElement>().minHeight = 36;

            progressTrack = new GameObject(
                "Progress",
                typeof(RectTransform),
                typeof(UnityEngine.UI.Image),
                typeof(UnityEngine.UI.LayoutElement));
            progressTrack.transform.SetParent(panel, false);
            progressTrack.GetComponent<UnityEngine.UI.Image>().color =
                new Color32(11, 19, 23, 255);
            progressTrack.GetComponent<UnityEngine.UI.LayoutElement>().preferredHeight = 5;
            var fill = new GameObject(
                "Fill",
                typeof(RectTransform),
                typeof(UnityEngine.UI.Image));
            fill.transform.SetParent(progressTrack.transform, false);
            progressFill = fill.GetComponent<RectTransform>();
            // The fill is anchored at the left edge. SetLoading moves its right anchor to the
            // progress fraction, so no width arithmetic is needed.
            progressFill.anchorMin = Vector2.zero;
            progressFill.anchorMax = new Vector2(0, 1);
            progressFill.offsetMin = progressFill.offsetMax = Vector2.zero;
            fill.GetComponent<UnityEngine.UI.Image>().color =
                new Color32(222, 175, 72, 255);
            progressTrack.SetActive(false);
            // The overlay starts in the centred full-screen presentation.
            SetPresentation(false);
        }

        /// <summary>
        /// Compact docks the panel at bottom centre, 24 units up, over a transparent backdrop and
        /// hides the artwork. Full centres the panel over a backdrop at 0.86 alpha.
        /// </summary>
        private void SetPresentation(bool small)
        {
            compact = small;
            panel.anchorMin = panel.anchorMax =
                new Vector2(0.5f, small ? 0 : 0.5f);
            panel.pivot = new Vector2(0.5f, small ? 0 : 0.5f);
            panel.anchoredPosition = new Vector2(0, small ? 24 : 0);
            backdrop.color = new Color(
                0.025f,
                0.035f,
                0.065f,
                small ? 0 : 0.86f);
            if (small)
                initialArtwork.gameObject.SetActive(false);
            // Resets the remembered width so ResizePanel recomputes even when the curtain width
            // has not changed.
            lastWidth = -1;
            ResizePanel();
        }

        /// <summary>
        /// Width is the curtain width minus 48, capped at 760 in compact mode or 1000 in full mode,
        /// and never below 240. For example, 1920 in full mode gives 1000, 600 gives 552, and 250
        /// gives 240. Changes under one unit are ignored, so the per-frame call from Update does no
        /// work when nothing moved.
        /// </summary>
        private void ResizePanel()
        {
            float width = ((RectTransform)curtain.transform).rect.width;
            if (Mathf.Abs(width - lastWidth) < 1)
                return;
            lastWidth = width;
            panel.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Horizontal,
                Mathf.Max(
                    240,
                    Mathf.Min(compact ? 760f : 1000f, width - 48)));
        }

        /// <summary>
        /// Shows the compact curtain at zero alpha with raycasts on, so input is blocked while
        /// nothing is visible. Update skips its per-frame work in this state because IsVisible
        /// needs alpha above 0.
        /// </summary>
        public void BeginPreparing()
        {
            if (curtain == null)
                return;
            SetPresentation(true);
            actions.SetActive(false);
            progressTrack.SetActive(false);
            curtain.alpha = 0;
            curtain.gameObject.SetActive(true);
            curtain.blocksRaycasts = true;
            BlockNavigation();
        }

        public void SetInitialArtwork(GameRoute route)
        {
            // Skipped in the compact presentation, so it only takes effect after Cover or another
            // call switches to the full one.
            if (curtain == null || compact)
                return;
            // Unlisted routes fall back to the roster background. The adventure, combat and
            // results routes use the catalog preview instead of a named file.
            string name = route switch
            {
                GameRoute.MainMenu => "main_menu_camp",
                GameRoute.Dungeons => "foray_muster_hall",
                GameRoute.Town => "town",
                GameRoute.Login => "login_twilight_landscape",
                _ => "roster"
            };
            Texture2D texture = route is GameRoute.Adventure or GameRoute.Combat or GameRoute.Results
                ? Expedition.Client.UI.QuaveZoVisualCatalog.AdventurePreview()
                : ClientContent.Load<Texture2D>("QuaveZo/Art/Backgrounds/" + name);
            // A missing texture leaves the previous artwork and backdrop unchanged.
            if (texture == null)
                return;
            initialArtwork.texture = texture;
            // Width over height for the envelope fitter; for example, 1920 by 1080 gives about
            // 1.78.
            initialArtwork.GetComponent<UnityEngine.UI.AspectRatioFitter>().aspectRatio =
                (float)texture.width / texture.height;
            initialArtwork.gameObject.SetActive(true);
            // Lowers the backdrop from 0.86 to 0.55 alpha so the artwork shows through.
            backdrop.color = new Color(0.025f, 0.035f, 0.065f, 0.55f);
        }

        private void BuildActions()
        {
            actions = new GameObject(
                "DownloadActions",
                typeof(RectTransform),
                typeof(UnityEngine.UI.HorizontalLayoutGroup));
            actions.transform.SetParent(panel, false);
            var rect = (RectTransform)actions.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(0, -85);
            rect.sizeDelta = new Vector2(350, 44);
            // Inside the panel's vertical layout, this preferred height sets the height of the
            // button row.
            actions.AddComponent<UnityEngine.UI.LayoutElement>().preferredHeight = 44;
            var group = actions.GetComponent<UnityEngine.UI.HorizontalLayoutGroup>();
            group.spacing = 14;
            group.childControlWidth = group.childControlHeight = true;
            // Both buttons stretch to split the row equally.
            group.childForceExpandWidth = group.childForceExpandHeight = true;
            retry = AddButton("Retry");
            back = AddButton("Back");
            actions.SetActive(false);
        }

        private UnityEngine.UI.Button AddButton(string label)
        {
            var instance = new GameObject(
                label,
                typeof(RectTransform),
                typeof(UnityEngine.UI.Image),
                typeof(UnityEngine.UI.Button));
            instance.transform.SetParent(actions.transform, false);
            var image = instance.GetComponent<UnityEngine.UI.Image>();
            image.color = new Color32(99, 70, 43, 255);
            var text = new GameObject(
                "Label",
                typeof(RectTransform),
                typeof(TMPro.TextMeshProUGUI));
            text.transform.SetParent(instance.transform, false);
            var rect = (RectTransform)text.transform;
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            var label_text = text.GetComponent<TMPro.TextMeshProUGUI>();
            // Copies the caption's font, so caption must already be found.
            label_text.font = caption.font;
            label_text.fontSize = 20;
            label_text.alignment =
                TMPro.TextAlignmentOptions.Center;
            label_text.text = label;
            // The label ignores raycasts so clicks reach the Button's Image.
            label_text.raycastTarget = false;
            return instance.GetComponent<UnityEngine.UI.Button>();
        }

        /// <summary>
        /// Shows the full curtain with a progress bar and a Back button that runs cancel.
        /// </summary>
        public void SetLoading(float progress, Action cancel)
        {
            if (curtain == null) return;
            caption.text = UiText.Get("shared.loading", "Loading...");
            curtain.alpha = 1;
            progressTrack.SetActive(true);
            // Progress is clamped to 0..1 and becomes the fill's right anchor: 0.4 fills 40% of
            // the track, 1.3 fills all of it, and -0.2 shows none.
            progressFill.anchorMax = new Vector2(
                Mathf.Clamp01(progress),
                1);
            cancelLoading = cancel;
            // The buttons are rewired only when they are hidden or Retry is still showing from a
            // failure. Repeated progress updates then leave the listeners and the player's focus
            // alone.
            bool revealingActions = !actions.activeSelf ||
                retry.gameObject.activeSelf;
            if (revealingActions)
            {
                retry.gameObject.SetActive(false);
                back.onClick.RemoveAllListeners();
                back.onClick.AddListener(() => cancelLoading?.Invoke());
                actions.SetActive(true);
                // Makes sure the original navigation setting has been saved, then switches
                // navigation back on so a controller can reach Back, which gets focus.
                BlockNavigation();
                if (blockedEvents != null)
                {
                    blockedEvents.sendNavigationEvents = true;
                    blockedEvents.SetSelectedGameObject(back.gameObject);
                }
            }
        }

        /// <summary>
        /// Leaves alpha and input blocking as they are, removes the progress bar and buttons, and
        /// drops the cancel callback so no Back action remains.
        /// </summary>
        public void SetOpening()
        {
            if (curtain == null)
                return;
            caption.text = UiText.Get("shared.loading", "Loading...");
            progressTrack.SetActive(false);
            cancelLoading = null;
            actions.SetActive(false);
        }

        /// <summary>
        /// Replaces the caption with the message and shows Retry and Back wired to the given
        /// callbacks, with focus on Retry. A later SetLoading sees Retry visible and switches the
        /// row back to Back only.
        /// </summary>
        public void ShowDownloadFailure(
            string message,
            Action tryAgain,
            Action goBack)
        {
            if (curtain == null)
                return;
            caption.text = message;
            curtain.alpha = 1;
            progressTrack.SetActive(false);
            cancelLoading = null;
            retry.gameObject.SetActive(true);
            retry.onClick.RemoveAllListeners();
            retry.onClick.AddListener(() => tryAgain());
            back.onClick.RemoveAllListeners();
            back.onClick.AddListener(() => goBack());
            actions.SetActive(true);
            BlockNavigation();
            if (blockedEvents != null)
            {
                blockedEvents.sendNavigationEvents = true;
                blockedEvents.SetSelectedGameObject(retry.gameObject);
            }
        }

        /// <summary>
        /// Runs only while visible. It saves the navigation state again if a scene load brought a
        /// different current EventSystem, and it keeps the panel width in step with the screen.
        /// </summary>
        private void Update()
        {
            if (IsVisible)
            {
                BlockNavigation();
                ResizePanel();
            }
        }

        /// <summary>
        /// Does nothing while the same EventSystem is already held, so per-frame calls keep any
        /// navigation that SetLoading or ShowDownloadFailure switched back on. For a different
        /// EventSystem, the old one is restored first, then the new one's setting and selection are
        /// saved and its navigation is turned off.
        /// </summary>
        private void BlockNavigation()
        {
            var current = UnityEngine.EventSystems.EventSystem.current;
            if (current == blockedEvents)
                return;
            RestoreNavigation();
            if (current == null)
                return;
            blockedEvents = current;
            originalNavigation = current.sendNavigationEvents;
            originalSelection = current.currentSelectedGameObject;
            current.sendNavigationEvents = false;
        }

        private void RestoreNavigation()
        {
            if (blockedEvents != null)
            {
                blockedEvents.sendNavigationEvents = originalNavigation;
                // The saved selection is reapplied only while it is still active in the hierarchy.
                if (originalSelection != null &&
                    originalSelection.activeInHierarchy)
                    blockedEvents.SetSelectedGameObject(originalSelection);
            }
            blockedEvents = null;
            originalSelection = null;
        }

        /// <summary>
        /// Returns the EventSystem to its saved state if the overlay is destroyed while the curtain
        /// is up.
        /// </summary>
        private void OnDestroy() { RestoreNavigation(); }

        /// <summary>
        /// Hides everything at once without fading and drops the artwork texture. Each field is
        /// null-checked, so this works even when the prefab never loaded.
        /// </summary>
        public void Dismiss()
        {
            cancelLoading = null;
            if (actions != null)
                actions.SetActive(false);
            if (progressTrack != null)
                progressTrack.SetActive(false);
            if (initialArtwork != null)
            {
                initialArtwork.texture = null;
                initialArtwork.gameObject.SetActive(false);
            }
            if (curtain != null)
            {
                curtain.alpha = 0; curtain.blocksRaycasts = false;
                curtain.gameObject.SetActive(false);
            }
            RestoreNavigation();
        }

        /// <summary>
        /// Switches to the full presentation, starts blocking input and fades alpha from 0 to 1. An
        /// empty message shows the localized loading text instead.
        /// </summary>
        public IEnumerator Cover(string message, float duration)
        {
            if (curtain == null) yield break;
            caption.text = string.IsNullOrEmpty(message)
                ? UiText.Get("shared.loading", "Loading...")
                : message;
            SetPresentation(false);
            actions.SetActive(false);
            curtain.gameObject.SetActive(true);
            curtain.blocksRaycasts = true;
            BlockNavigation();
            yield return Fade(0, 1, duration);
        }

        public IEnumerator Reveal(float duration)
        {
            if (curtain == null) yield break;
            // Fades from the current alpha, so a curtain that never became visible hides at once.
            if (curtain.alpha > 0.01f) yield return Fade(curtain.alpha, 0, duration);
            curtain.blocksRaycasts = false;
            cancelLoading = null;
            actions.SetActive(false);
            curtain.gameObject.SetActive(false);
            RestoreNavigation();
        }

        /// <summary>
        /// Uses unscaled time, so fades still advance when Time.timeScale is 0. With a duration of
        /// 0.5, alpha is 40% of the way to the target after 0.2 seconds. The final assignment lands
        /// exactly on the target despite any frame overshoot, and a zero or negative duration jumps
        /// straight there.
        /// </summary>
        private IEnumerator Fade(
            float from,
            float to,
            float duration)
        {
            if (duration <= 0) { curtain.alpha = to; yield break; }
            float elapsed = 0;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                curtain.alpha = Mathf.Lerp(
                    from,
                    to,
                    Mathf.Clamp01(elapsed / duration));
                yield return null;
            }
            curtain.alpha = to;
        }
    }
}
