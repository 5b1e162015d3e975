/*
 * Drives the options sheet by wiring the serialized sliders, dropdown and buttons to listeners in
 * OnEnable and removing them in OnDisable. Player input becomes public events, and the owner
 * pushes state back through SetSettings, SetOverlay, ShowDisplayStatus and ShowLoginDeviceSetting.
 * Resolution is two-stage: moving the slider only changes a pending index and the Apply button,
 * ResolutionApplied carries that index, and the committed index changes only on the next
 * SetSettings. Volume sliders hold whole percents from 0 to 100, while the events carry fractions
 * from 0 to 1. LateUpdate scrolls newly focused controls into view and switches to a compact
 * layout when the rect is under 780 units tall.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class OptionsPageView : MonoBehaviour
    {
        [SerializeField] private Image shade;
        [SerializeField] private GameObject nativeDisplay;
        [SerializeField] private GameObject webDisplay;
        [SerializeField] private Slider resolution;
        [SerializeField] private TextMeshProUGUI resolutionValue;
        [SerializeField] private TextMeshProUGUI displayStatus;
        [SerializeField] private Button applyResolutionButton;
        [SerializeField] private TMP_Dropdown windowMode;
        [SerializeField] private Button browserFullscreenButton;
        [SerializeField] private TextMeshProUGUI webStatus;
        [SerializeField] private Slider master;
        [SerializeField] private TextMeshProUGUI masterValue;
        [SerializeField] private Slider music;
        [SerializeField] private TextMeshProUGUI musicValue;
        [SerializeField] private Slider effects;
        [SerializeField] private TextMeshProUGUI effectsValue;
        [SerializeField] private Button backButton;
        [SerializeField] private TextMeshProUGUI backLabel;

        public event Action GuideRequested;
        Button guideButton;
        Button loginDeviceButton;
        TextMeshProUGUI loginDeviceLabel;
        /// <summary>
        /// Filled from NativeSettings.CommonResolutions by SetSettings and null before that, so
        /// RefreshResolutionLabel does nothing until the first SetSettings call.
        /// </summary>
        IReadOnlyList<NativeResolution> choices;
        /// <summary>
        /// Resolution index from the last SetSettings call. It is compared with the slider's
        /// pending index to decide whether Apply is interactable and which status text to show.
        /// </summary>
        int committedIndex;
        /// <summary>
        /// Last rect size the layout pass ran for. Both start at 0, so the first positive size
        /// always triggers a pass.
        /// </summary>
        float lastHeight;
        float lastWidth;
        /// <summary>
        /// Selection seen in the previous LateUpdate. OnDisable clears it, so a control still
        /// selected when the sheet is re-enabled counts as newly focused and gets revealed.
        /// </summary>
        GameObject focusedControl;
        public Button GuideButton { get { return guideButton; } }
        public event Action LoginDeviceSettingRequested;
        public event Action<int> ResolutionApplied;
        public event Action<NativeWindowMode> WindowModeChanged;
        public event Action<float> MasterChanged, MusicChanged, EffectsChanged;
        public event Action BrowserFullscreenRequested, BackRequested;

        /// <summary>
        /// The slider is set to whole numbers in OnEnable, so rounding only removes float noise.
        /// Returns 0 when no slider is assigned.
        /// </summary>
        public int PendingResolutionIndex { get { return resolution != null ? Mathf.RoundToInt(resolution.value) : 0; } }
        public bool ApplyEnabled { get { return applyResolutionButton != null && applyResolutionButton.interactable; } }
        /// <summary>
        /// Searches the children on every access, including inactive ones.
        /// </summary>
        public ScrollRect Scroll { get { return GetComponentInChildren<ScrollRect>(true); } }
        public Slider ResolutionSlider { get { return resolution; } }
        public Slider MasterSlider { get { return master; } }
        public Slider MusicSlider { get { return music; } }
        public Slider EffectsSlider { get { return effects; } }
        public TMP_Dropdown WindowModeDropdown { get { return windowMode; } }
        public Button ApplyResolutionButton { get { return applyResolutionButton; } }
        public Button BackButton { get { return backButton; } }
        public string BackText { get { return backLabel != null ? backLabel.text : string.Empty; } }
        public string ResolutionText { get { return resolutionValue != null ? resolutionValue.text : string.Empty; } }
        public string DisplayStatusText { get { return displayStatus != null ? displayStatus.text : string.Empty; } }

        /// <summary>
        /// The guide button is created before the listeners are attached so that it receives Guide
        /// in the same pass. The volume sliders are forced to whole numbers so they step in whole
        /// percents.
        /// </summary>
        private void OnEnable()
        {
            EnsureGuideControl();
            if (guideButton != null) guideButton.onClick.AddListener(Guide);
            if (resolution != null)
            {
                resolution.wholeNumbers = true;
                resolution.onValueChanged.AddListener(ResolutionChanged);
            }
            if (applyResolutionButton != null) applyResolutionButton.onClick.AddListener(ApplyResolution);
            if (windowMode != null) windowMode.onValueChanged.AddListener(ModeChanged);
            if (browserFullscreenButton != null) browserFullscreenButton.onClick.AddListener(BrowserFullscreen);
            if (master != null) { master.wholeNumbers = true; master.onValueChanged.AddListener(MasterVolumeChanged); }
            if (music != null) { music.wholeNumbers = true; music.onValueChanged.AddListener(MusicVolumeChanged); }
            if (effects != null) { effects.wholeNumbers = true; effects.onValueChanged.AddListener(EffectsVolumeChanged); }
            if (backButton != null) backButton.onClick.AddListener(Back);
        }

        /// <summary>
        /// Removes exactly the listeners OnEnable added, so repeated enable and disable cycles
        /// never stack handlers. It also cancels any pending reveal, so an old frame target cannot
        /// fire after the sheet is re-enabled.
        /// </summary>
        private void OnDisable()
        {
            focusedControl = null;
            revealAfterFrame = -1;
            if (guideButton != null) guideButton.onClick.RemoveListener(Guide);
            if (resolution != null) resolution.onValueChanged.RemoveListener(ResolutionChanged);
            if (applyResolutionButton != null) applyResolutionButton.onClick.RemoveListener(ApplyResolution);
            if (windowMode != null) windowMode.onValueChanged.RemoveListener(ModeChanged);
            if (browserFullscreenButton != null) browserFullscreenButton.onClick.RemoveListener(BrowserFullscreen);
            if (master != null) master.onValueChanged.RemoveListener(MasterVolumeChanged);
            if (music != null) music.onValueChanged.RemoveListener(MusicVolumeChanged);
            if (effects != null) effects.onValueChanged.RemoveListener(EffectsVolumeChanged);
            if (backButton != null) backButton.onClick.RemoveListener(Back);
        }
        private void Guide() { if (GuideRequested != null) GuideRequested(); }


        /// <summary>
        /// The first successful call builds a hint and a button inside the scroll content by
        /// cloning the SavedHint text and the Back button. Later calls only change the label. If
        /// the content, Back, master slider or SavedHint is missing, it returns without building
        /// anything, and the next call tries again.
        /// </summary>
        public void ShowLoginDeviceSetting(bool remember)
        {
            if (loginDeviceLabel == null)
            {
                var content = Scroll != null ? Scroll.content : null;
                if (content == null || backButton == null || master == null) return;
                // SavedHint is found two levels above the master slider (slider, then row, then
                // audio group). LateUpdate uses the same group as arc.
                var hint = master.transform.parent.parent.Find("SavedHint");
                TextMeshProUGUI prototype;
                if (hint == null || !hint.TryGetComponent(out prototype)) return;
                var note = Instantiate(prototype, content, false); note.name = "LoginDeviceHint";
                note.text = UiText.Get("options.login_device.hint", "Remember this installation for 90 days after sign-in to reduce login emails.");
                note.textWrappingMode = TextWrappingModes.Normal;
                SetHeight(note.transform, 44);
                // The clone copies Back's look and its LayoutElement. Its width limits are reset
                // below so it stretches across the content row.
                loginDeviceButton = Instantiate(backButton, content, false); loginDeviceButton.name = "RememberLoginDeviceButton";
                // Replace the listeners copied from backButton on this runtime copy only.
                loginDeviceButton.onClick = new Button.ButtonClickedEvent();
                // The lambda reads the event at click time, so handlers subscribed after the
                // button is built still receive clicks.
                loginDeviceButton.onClick.AddListener(() => { if (LoginDeviceSettingRequested != null) LoginDeviceSettingRequested(); });
                var layout = loginDeviceButton.GetComponent<LayoutElement>();
                layout.minWidth = 0; layout.maxWidth = float.MaxValue; layout.flexibleWidth = 1;
                loginDeviceLabel = loginDeviceButton.GetComponentInChildren<TextMeshProUGUI>(true);
                // Auto-sizing may shrink the text down to 14 but caps it at the original size, so
                // longer labels shrink but never grow.
                loginDeviceLabel.enableAutoSizing = true; loginDeviceLabel.fontSizeMin = 14; loginDeviceLabel.fontSizeMax = loginDeviceLabel.fontSize;
            }
            loginDeviceLabel.text = remember ? UiText.Get("options.login_device.on", "Remember this device · On") : UiText.Get("options.login_device.off", "Remember this device · Off");
        }

        /// <summary>
        /// Builds the guide button only when a GameSession exists, is authenticated and has a
        /// selected character id above 0. Otherwise guideButton stays null and the check runs again
        /// on the next OnEnable. Back's parent must have a HorizontalLayoutGroup so the clone lines
        /// up beside Back.
        /// </summary>
        private void EnsureGuideControl()
        {
            if (guideButton != null || backButton == null) return;
            var session = UnityEngine.Object.FindAnyObjectByType<GameSession>();
            if (session == null || !session.IsAuthenticated || session.SelectedCharacterId <= 0) return;
            var parent = backButton.transform.parent;
            if (parent == null || parent.GetComponent<HorizontalLayoutGroup>() == null) return;
            guideButton = Instantiate(backButton, parent, false);
            guideButton.name = "JourneyGuideButton";
            // A fresh click event keeps the clone from also running Back's handlers. Guide is
            // attached afterward in OnEnable.
            guideButton.onClick = new Button.ButtonClickedEvent();
            var layout = guideButton.GetComponent<LayoutElement>();
            // Fixed preferred width of 160 with no flexible share, so Back keeps any extra row
            // space.
            layout.minWidth = 0; layout.preferredWidth = 160; layout.flexibleWidth = 0;
            var label = guideButton.GetComponentInChildren<TextMeshProUGUI>(true);
            label.text = JourneyGuideText.Get("restart");
            label.enableAutoSizing = true; label.fontSizeMin = 12; label.fontSizeMax = label.fontSize;
        }

        // The modal overlay may open centred at the short minimum height.
        // Rebuild its native geometry when the player drags the window so the
        // bottom Back button is never stranded under the viewport edge.
        int modeTextRevision = -1;
        /// <summary>
        /// -1 means no reveal is pending. Otherwise it holds the frame at or after which the
        /// focused control is scrolled into view.
        /// </summary>
        int revealAfterFrame = -1;
        private void LateUpdate()
        {
            var current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (current != focusedControl)
            {
                focusedControl = current;
                // The reveal runs on the following frame, not the one where the focus change is
                // noticed.
                revealAfterFrame = Time.frameCount + 1;
            }
            if (revealAfterFrame >= 0 && Time.frameCount >= revealAfterFrame)
            {
                revealAfterFrame = -1;
                var scroll = Scroll;
                var selectable = focusedControl != null ? focusedControl.GetComponent<Selectable>() : null;
                // Only sliders, dropdowns and the remember-device button trigger scrolling, and
                // only when they sit inside the scroll content.
                if (selectable != null && (selectable is Slider || selectable is TMP_Dropdown || selectable == loginDeviceButton))
                {
                    if (scroll != null && scroll.content != null && focusedControl.transform.IsChildOf(scroll.content))
                        FantasyControlFeedback.RevealInsideScroll(focusedControl.transform);
                }
            }
            var rect = ((RectTransform)transform).rect;
            var height = rect.height; var width = rect.width;
            // Skips collapsed rects and unchanged sizes. Approximately keeps float jitter from
            // rebuilding the layout every frame.
            if (height <= 0 || width <= 0 || (Mathf.Approximately(height, lastHeight) && Mathf.Approximately(width, lastWidth))) return;
            // Example: height 720 selects compact, giving padding 24/24/18/14 and a title size of
            // 42, while height 800 selects 30/30/22/18 and 48.
            lastHeight = height; lastWidth = width; var compact = height < 780f;
            // Width example for the panel sized below: width 600 gives 552, width 900 is capped at
            // 740, and width 30 gives 0.
            var panel = transform.Find("OptionsPanel"); if (panel == null || nativeDisplay == null || master == null) return;
            ((RectTransform)panel).SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Min(740f, Mathf.Max(0f, width - 48f)));
            ((VerticalLayoutGroup)panel.GetComponent<VerticalLayoutGroup>()).padding = compact ? new RectOffset(24, 24, 18, 14) : new RectOffset(30, 30, 22, 18);
            SetHeight(panel.Find("Eyebrow"), compact ? 22 : 25);
            SetHeight(panel.Find("Title"), compact ? 54 : 64);
            var titleText = (TMP_Text)panel.Find("Title").GetComponent<TextMeshProUGUI>();
            titleText.fontSize = titleText.fontSizeMax = compact ? 42 : 48;
            // Each section's fixed height is set together with its children's heights, so the rows
            // fit inside the section.
            SetHeight(nativeDisplay.transform, compact ? 223 : 270);
            ((VerticalLayoutGroup)nativeDisplay.GetComponent<VerticalLayoutGroup>()).spacing = compact ? 5 : 8;
            SetHeight(nativeDisplay.transform.Find("ResolutionHeading"), compact ? 26 : 30);
            SetSliderHeight(resolution, compact ? 24 : 34);
            SetHeight(nativeDisplay.transform.Find("ResolutionEndpoints"), compact ? 16 : 20);
            SetHeight(nativeDisplay.transform.Find("ResolutionActions"), compact ? 36 : 45);
            SetHeight(applyResolutionButton.transform, compact ? 36 : 40);
            SetHeight(nativeDisplay.transform.Find("ModeHeading"), compact ? 26 : 29);
            SetHeight(windowMode.transform, compact ? 38 : 42);
            // arc is the audio group two levels above the master slider, which holds the heading,
            // the saved hint and the three volume rows.
            var arc = master.transform.parent.parent; SetHeight(arc, compact ? 218 : 265);
            ((VerticalLayoutGroup)arc.GetComponent<VerticalLayoutGroup>()).spacing = compact ? 5 : 8;
            SetHeight(arc.Find("Heading"), compact ? 20 : 22);
            SetHeight(arc.Find("SavedHint"), compact ? 22 : 25);
            // Each volume slider's parent row is resized along with its heading and slider.
            foreach (var slider in new[] { master, music, effects })
            {
                SetHeight(slider.transform.parent, compact ? 52 : 62);
                SetHeight(slider.transform.parent.Find("Heading"), compact ? 26 : 28);
                SetSliderHeight(slider, compact ? 24 : 32);
            }
            // Marks the panel for rebuild so the new fixed heights take effect. A reveal is
            // scheduled for the next frame so the focused control stays visible after the resize.
            LayoutRebuilder.MarkLayoutForRebuild((RectTransform)panel);
            revealAfterFrame = Time.frameCount + 1;
            FantasyControlFeedback.RevealAfterLayout(transform);
        }
        /// <summary>
        /// Sets min, preferred and max to the same value, so the parent layout group can neither
        /// stretch nor shrink the node. Each node passed in must carry a LayoutElement.
        /// </summary>
        private static void SetHeight(Transform node, float height)
        {
            var layout = node.GetComponent<LayoutElement>();
            layout.preferredHeight = layout.maxHeight = layout.minHeight = height;
        }

        // A Slider's built-in Track/FillArea children use vertical inset anchors
        // and ignore their outer row height.  Resize those native rects too.
        private static void SetSliderHeight(Slider slider, float height)
        {
            SetHeight(slider.transform, height);
            foreach (var name in new[] { "Track", "FillArea" })
            {
                var rect = (RectTransform)slider.transform.Find(name);
                // Insets each edge by half of (height − 6), leaving a 6-unit band. For example,
                // height 34 gives 14 top and bottom, and compact 24 gives 9.
                rect.offsetMin = new Vector2(rect.offsetMin.x, (height - 6f) * .5f);
                rect.offsetMax = new Vector2(rect.offsetMax.x, -(height - 6f) * .5f);
            }
        }

        /// <summary>
        /// In overlay mode, Back reads as "return to game" and the shade becomes opaque. Otherwise
        /// the shade is cleared.
        /// </summary>
        public void SetOverlay(bool overlay)
        {
            if (backLabel != null) backLabel.text = overlay ? UiText.Get("shared.return_to_game", "Return to game") : UiText.Get("shared.back", "Back");
            if (shade != null) shade.color = overlay ? (Color)new Color32(23, 22, 21, 255) : Color.clear;
        }

        /// <summary>
        /// Null settings leave everything unchanged. With preservePending, an unapplied choice
        /// survives only while Apply is enabled: with committed index 2 and the slider on 4, the
        /// slider stays on 4, Apply stays enabled and the status text is kept. Without it, the
        /// slider snaps to the committed index and the status resets.
        /// </summary>
        public void SetSettings(NativeSettings settings, bool preservePending = false)
        {
            if (settings == null) return;
            choices = NativeSettings.CommonResolutions;
            committedIndex = settings.ResolutionIndex;
            // Only one display block is shown: browser fullscreen on WebGL, resolution and window
            // mode elsewhere.
            var web = Application.platform == RuntimePlatform.WebGLPlayer;
            if (nativeDisplay != null) nativeDisplay.SetActive(!web);
            if (webDisplay != null) webDisplay.SetActive(web);
            var visibleIndex = preservePending && ApplyEnabled ? PendingResolutionIndex : committedIndex;
            if (resolution != null)
            {
                resolution.minValue = 0; resolution.maxValue = Mathf.Max(0, choices.Count - 1);
                resolution.SetValueWithoutNotify(Mathf.Clamp(visibleIndex, 0, choices.Count - 1));
                // With one choice or none, the slider is locked because there is nothing to pick.
                resolution.interactable = choices.Count > 1;
            }
            if (windowMode != null)
            {
                // Only the language switch rebuilds its option labels at run time.
                // Never clear ordinary reopenings, because that also emits a
                // ValueChanged(0) on the Windowed row and closes Options at once.
                if (windowMode.options.Count != 2 || modeTextRevision != UiText.Revision)
                {
                    windowMode.ClearOptions(); // harmless on a fresh dropdown
                }
                // Index 0 is Borderless and index 1 is Windowed. Both the SetValueWithoutNotify
                // call below and ModeChanged depend on this order.
                if (windowMode.options.Count == 0) windowMode.AddOptions(new System.Collections.Generic.List<string> { UiText.Get("frontdoor.borderless", "Borderless"), UiText.Get("frontdoor.windowed", "Windowed") });
                // Recording the revision makes later reopenings with the same text skip
                // ClearOptions.
                modeTextRevision = UiText.Revision;
                windowMode.SetValueWithoutNotify(settings.WindowMode == NativeWindowMode.Windowed ? 1 : 0);
                windowMode.RefreshShownValue();
            }
            SetPercent(master, masterValue, settings.MasterVolume);
            SetPercent(music, musicValue, settings.MusicVolume);
            SetPercent(effects, effectsValue, settings.EffectsVolume);
            RefreshResolutionLabel();
            // Recomputed after the slider is restored, so a preserved pending choice keeps Apply
            // enabled.
            if (applyResolutionButton != null) applyResolutionButton.interactable = PendingResolutionIndex != committedIndex;
            if (displayStatus != null && !preservePending) displayStatus.text = UiText.Get("frontdoor.resolution_current", "Resolution is up to date.");
        }

        /// <summary>
        /// Selects a control one frame later: on WebGL the fullscreen button, otherwise the window
        /// mode dropdown, or the resolution slider if there is no dropdown.
        /// </summary>
        public void FocusInitial() { StartCoroutine(FocusNextFrame(Application.platform == RuntimePlatform.WebGLPlayer)); }
        /// <summary>
        /// Writes to the status label of the visible display block. A null message shows as empty
        /// text.
        /// </summary>
        public void ShowDisplayStatus(string message)
        {
            var label = Application.platform == RuntimePlatform.WebGLPlayer ? webStatus : displayStatus;
            if (label != null) label.text = message ?? string.Empty;
        }
        public void ConfirmResolutionSaved()
        {
            if (displayStatus != null) displayStatus.text = UiText.Get("frontdoor.resolution_saved", "Resolution saved.");
        }

        IEnumerator FocusNextFrame(bool webGl)
        {
            // Waits one frame before reading EventSystem.current and selecting the target.
            yield return null;
            if (EventSystem.current == null) yield break;
            var target = webGl ? (browserFullscreenButton != null ? browserFullscreenButton.gameObject : null)
                               : (windowMode != null ? windowMode.gameObject : resolution != null ? resolution.gameObject : null);
            if (target != null) EventSystem.current.SetSelectedGameObject(target);
        }

        /// <summary>
        /// Runs on every slider step. It updates the label, enables Apply only when the pending
        /// index differs from the committed one, and swaps the status between the apply hint and up
        /// to date.
        /// </summary>
        private void ResolutionChanged(float _)
        {
            RefreshResolutionLabel();
            var changed = PendingResolutionIndex != committedIndex;
            if (applyResolutionButton != null) applyResolutionButton.interactable = changed;
            if (displayStatus != null) displayStatus.text = changed ? UiText.Get("frontdoor.resolution_apply_hint", "Select Apply resolution to use this size.") : UiText.Get("frontdoor.resolution_current", "Resolution is up to date.");
        }
        private void RefreshResolutionLabel()
        {
            if (resolutionValue == null || choices == null || choices.Count == 0) return;
            // The clamp keeps the index inside the list even if the slider range is wider than the
            // current choices.
            resolutionValue.text = choices[Mathf.Clamp(PendingResolutionIndex, 0, choices.Count - 1)].Label;
        }
        /// <summary>
        /// Converts a 0–1 volume to a rounded percent, so 0.75 shows as 75% and 0.004 shows as 0%.
        /// SetValueWithoutNotify keeps the volume events from echoing back to the caller.
        /// </summary>
        private static void SetPercent(Slider slider, TextMeshProUGUI label, float volume)
        {
            int percent = Mathf.RoundToInt(volume * 100);
            if (slider != null) { slider.minValue = 0; slider.maxValue = 100; slider.SetValueWithoutNotify(percent); }
            if (label != null) label.text = percent + "%";
        }
        private void ApplyResolution() { if (ResolutionApplied != null) ResolutionApplied(PendingResolutionIndex); }
        /// <summary>
        /// Index 1 maps to Windowed, and any other index maps to Borderless.
        /// </summary>
        private void ModeChanged(int mode) { if (WindowModeChanged != null) WindowModeChanged(mode == 1 ? NativeWindowMode.Windowed : NativeWindowMode.Borderless); }
        private void BrowserFullscreen() { if (BrowserFullscreenRequested != null) BrowserFullscreenRequested(); }
        private void Back() { if (BackRequested != null) BackRequested(); }
        /// <summary>
        /// Divides the slider's whole percent by 100, so 75 is emitted as 0.75, the same scale
        /// SetPercent reads.
        /// </summary>
        private void MasterVolumeChanged(float value) { if (masterValue != null) masterValue.text = Mathf.RoundToInt(value) + "%"; if (MasterChanged != null) MasterChanged(value / 100f); }
        private void MusicVolumeChanged(float value) { if (musicValue != null) musicValue.text = Mathf.RoundToInt(value) + "%"; if (MusicChanged != null) MusicChanged(value / 100f); }
        private void EffectsVolumeChanged(float value) { if (effectsValue != null) effectsValue.text = Mathf.RoundToInt(value) + "%"; if (EffectsChanged != null) EffectsChanged(value / 100f); }
    }
}
