/*
 * Keeps one persistent settings component that loads volumes, window mode and a screen size from
 * PlayerPrefs, checks them against the current display and writes them back. Instance finds or
 * creates the component on demand. Every public setter clamps its input, stores it in PlayerPrefs,
 * applies it to the audio listener or the screen, and raises SettingsChanged. The offered
 * resolutions are rebuilt from fixed presets and the display size whenever the window mode or
 * display changes, and the selection then moves to the nearest entry by size. PlayerPrefs are
 * flushed to disk when the application pauses, loses focus or quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Expedition.Client.UI;
using UnityEngine;

namespace Expedition.Client.Core
{
    /// <summary>
    /// Stored in PlayerPrefs as its int value. ReloadPreferences reads any stored number other than
    /// 2 back as Borderless.
    /// </summary>
    public enum NativeWindowMode
    {
        Borderless = 1,
        Windowed = 2
    }

    /// <summary>
    /// The negative order makes this Awake run before scripts on the default order, so the settings
    /// are already loaded when they read them.
    /// </summary>
    [DefaultExecutionOrder(-1100)]
    [DisallowMultipleComponent]
    public sealed class NativeSettings : MonoBehaviour
    {
        public const string MasterVolumePreferenceKey = "expedition_master_volume";
        public const string MusicVolumePreferenceKey = "expedition_music_volume";
        public const string EffectsVolumePreferenceKey = "expedition_effects_volume";
        /// <summary>
        /// Older key that holds an index into resolutionPresets. It is read only when the width and
        /// height keys are both missing, and it is deleted after every load.
        /// </summary>
        public const string ResolutionPreferenceKey = "expedition_resolution_index";
        public const string ResolutionWidthPreferenceKey = "expedition_resolution_width";
        public const string ResolutionHeightPreferenceKey = "expedition_resolution_height";
        public const string WindowModePreferenceKey = "expedition_window_mode";
        public const float DefaultMasterVolume = 1f;
        public const float DefaultMusicVolume = 0.65f;
        public const float DefaultEffectsVolume = 0.85f;

        private static NativeSettings instance;
        private readonly List<NativeResolution> availableResolutions = new List<NativeResolution>();
        /// <summary>
        /// Ordered by ascending pixel area, so the windowed list, which is built in this order,
        /// comes out ascending without a sort.
        /// </summary>
        private static readonly NativeResolution[] resolutionPresets =
        {
            new NativeResolution(1280, 720),
            new NativeResolution(1366, 768),
            new NativeResolution(1600, 900),
            new NativeResolution(1920, 1080),
            new NativeResolution(1920, 1200),
            new NativeResolution(2560, 1440),
            new NativeResolution(3440, 1440),
            new NativeResolution(3840, 2160)
        };
        /// <summary>
        /// Display size seen at the last load or change. Update compares the live size against it
        /// every frame.
        /// </summary>
        private int observedDisplayWidth;
        private int observedDisplayHeight;
        private bool observedFullscreen;

        /// <summary>
        /// Reads through Instance, so the list is never empty when a caller sees it.
        /// </summary>
        public static IReadOnlyList<NativeResolution> CommonResolutions => Instance.availableResolutions;

        public static NativeSettings Instance
        {
            get
            {
                EnsureRuntime();
                instance.EnsureResolutionChoices();
                return instance;
            }
        }

        public float MasterVolume { get; private set; }
        public float MusicVolume { get; private set; }
        public float EffectsVolume { get; private set; }
        public int ResolutionIndex { get; private set; }
        public NativeResolution SelectedResolution
        {
            get
            {
                EnsureResolutionChoices();
                // ResolutionIndex is clamped first, so this index is always inside the list.
                return availableResolutions[ResolutionIndex];
            }
        }
        public NativeWindowMode WindowMode { get; private set; }

        public event Action SettingsChanged;
        public event Action<string> DisplayStatusChanged;

        /// <summary>
        /// Runs before the first scene loads. It reuses a component already in the scene or creates
        /// a new one, and the new one's Awake loads the preferences.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void EnsureRuntime()
        {
            if (instance != null)
            {
                return;
            }

            instance = FindAnyObjectByType<NativeSettings>();
            if (instance == null)
            {
                instance = new GameObject("Expedition Native Settings").AddComponent<NativeSettings>();
            }
        }

        private void Awake()
        {
            // Only the extra component is destroyed, not its GameObject, so other components on
            // that object stay alive.
            if (instance != null && instance != this)
            {
                Destroy(this);
                return;
            }

            instance = this;
            DontDestroyOnLoad(gameObject);
            // instance is already set to this, so the FindClosestResolutionIndex call inside
            // ReloadPreferences, which goes through Instance, resolves back here without
            // recursing.
            ReloadPreferences(true);
        }

        private void OnEnable()
        {
            if (instance == null)
            {
                instance = this;
            }

            if (instance == this)
            {
                EnsureResolutionChoices();
            }
        }

        private void EnsureResolutionChoices()
        {
            if (availableResolutions.Count == 0)
            {
                // Loads without applying, so a first read of the list never resizes the window as
                // a side effect.
                ReloadPreferences(false);
            }
            ResolutionIndex = Mathf.Clamp(ResolutionIndex, 0, availableResolutions.Count - 1);
        }

        public void ReloadPreferences(bool applyResolution = true)
        {
            MasterVolume = ClampVolume(PlayerPrefs.GetFloat(MasterVolumePreferenceKey, DefaultMasterVolume), DefaultMasterVolume);
            MusicVolume = ClampVolume(PlayerPrefs.GetFloat(MusicVolumePreferenceKey, DefaultMusicVolume), DefaultMusicVolume);
            EffectsVolume = ClampVolume(PlayerPrefs.GetFloat(EffectsVolumePreferenceKey, DefaultEffectsVolume), DefaultEffectsVolume);
            NativeWindowMode storedWindowMode = (NativeWindowMode)PlayerPrefs.GetInt(WindowModePreferenceKey, (int)NativeWindowMode.Borderless);
            // Any unknown stored value, for example 0, becomes Borderless and is written back as
            // 1.
            WindowMode = storedWindowMode == NativeWindowMode.Windowed ? NativeWindowMode.Windowed : NativeWindowMode.Borderless;
            if ((int)storedWindowMode != (int)WindowMode)
            {
                PlayerPrefs.SetInt(WindowModePreferenceKey, (int)WindowMode);
            }

            bool hasExplicitDimensions = PlayerPrefs.HasKey(ResolutionWidthPreferenceKey) && PlayerPrefs.HasKey(ResolutionHeightPreferenceKey);
            bool hasLegacyIndex = PlayerPrefs.HasKey(ResolutionPreferenceKey);
            // Without saved dimensions, the current screen size is the target, so the nearest
            // entry to the running window gets selected.
            int storedWidth = hasExplicitDimensions ? PlayerPrefs.GetInt(ResolutionWidthPreferenceKey) : Screen.width;
            int storedHeight = hasExplicitDimensions ? PlayerPrefs.GetInt(ResolutionHeightPreferenceKey) : Screen.height;
            if (!hasExplicitDimensions && hasLegacyIndex)
            {
                // An out-of-range legacy index is clamped. For example, 12 becomes 7, which is
                // 3840x2160.
                int storedIndex = Mathf.Clamp(PlayerPrefs.GetInt(ResolutionPreferenceKey), 0, resolutionPresets.Length - 1);
                storedWidth = resolutionPresets[storedIndex].Width;
                storedHeight = resolutionPresets[storedIndex].Height;
            }

            RebuildAvailableResolutions();
            if (!hasExplicitDimensions && hasLegacyIndex)
            {
                // The legacy size is added even if it is larger than the display, so it can be
                // matched exactly. It goes at the end of the list, after the sort.
                AddUniqueResolution(storedWidth, storedHeight);
            }
            ResolutionIndex = FindClosestResolutionIndex(storedWidth, storedHeight);
            if (hasExplicitDimensions || hasLegacyIndex)
            {
                PersistSelectedResolution();
            }
            // The legacy key is removed even when it was never used, so it cannot override later
            // loads.
            PlayerPrefs.DeleteKey(ResolutionPreferenceKey);
            AudioListener.volume = MasterVolume;
            // Records the display size now, so Update does not treat the first frame as a display
            // change.
            observedDisplayWidth = ActiveDisplayWidth();
            observedDisplayHeight = ActiveDisplayHeight();
            observedFullscreen = Screen.fullScreen;
            // On a first run with nothing stored, the screen is left as the player started it.
            if (applyResolution && (hasExplicitDimensions || hasLegacyIndex || PlayerPrefs.HasKey(WindowModePreferenceKey)))
            {
                ApplyResolution();
            }
            SettingsChanged?.Invoke();
        }

        public void SetMasterVolume(float value)
        {
            MasterVolume = ClampVolume(value, DefaultMasterVolume);
            AudioListener.volume = MasterVolume;
            PlayerPrefs.SetFloat(MasterVolumePreferenceKey, MasterVolume);
            SettingsChanged?.Invoke();
        }

        public void SetMusicVolume(float value)
        {
            MusicVolume = ClampVolume(value, DefaultMusicVolume);
            PlayerPrefs.SetFloat(MusicVolumePreferenceKey, MusicVolume);
            SettingsChanged?.Invoke();
        }

        public void SetEffectsVolume(float value)
        {
            EffectsVolume = ClampVolume(value, DefaultEffectsVolume);
            PlayerPrefs.SetFloat(EffectsVolumePreferenceKey, EffectsVolume);
            SettingsChanged?.Invoke();
        }

        public void SetResolutionIndex(int index)
        {
            EnsureResolutionChoices();
            // Out-of-range indices are clamped rather than rejected.
            ResolutionIndex = Mathf.Clamp(index, 0, availableResolutions.Count - 1);
            PersistSelectedResolution();
            ApplyResolution();
            SettingsChanged?.Invoke();
        }

        public void SetWindowMode(NativeWindowMode mode)
        {
            // The current size is captured before the rebuild, because the rebuild replaces the
            // list that ResolutionIndex points into.
            NativeResolution current = SelectedResolution;
            WindowMode = mode == NativeWindowMode.Windowed ? NativeWindowMode.Windowed : NativeWindowMode.Borderless;
            PlayerPrefs.SetInt(WindowModePreferenceKey, (int)WindowMode);
            RebuildAvailableResolutions();
            ResolutionIndex = FindClosestResolutionIndex(current.Width, current.Height);
            PersistSelectedResolution();
            ApplyResolution();
            SettingsChanged?.Invoke();
        }

        public void RequestBrowserFullscreen()
        {
            // Only raises a status message. The screen mode is never changed here.
            DisplayStatusChanged?.Invoke(UiText.Get("options.fullscreen.web_only", "Fullscreen is available when playing in a browser."));
        }

        public float GetChannelVolume(NativeAudioCategory category)
        {
            // Any category other than Music gets the effects volume. The master volume is applied
            // globally through AudioListener.volume.
            return category == NativeAudioCategory.Music ? MusicVolume : EffectsVolume;
        }

        public void Save()
        {
            PlayerPrefs.Save();
        }

        private void ApplyResolution()
        {
            NativeResolution resolution = SelectedResolution;
            // Borderless maps to a fullscreen window at the chosen size. Windowed maps to a plain
            // window.
            FullScreenMode mode = WindowMode == NativeWindowMode.Borderless ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
            Screen.SetResolution(resolution.Width, resolution.Height, mode);
        }

        private void PersistSelectedResolution()
        {
            PlayerPrefs.SetInt(ResolutionWidthPreferenceKey, SelectedResolution.Width);
            PlayerPrefs.SetInt(ResolutionHeightPreferenceKey, SelectedResolution.Height);
            PlayerPrefs.DeleteKey(ResolutionPreferenceKey);
        }

        private void RebuildAvailableResolutions()
        {
            // Borderless offers every preset that fits the display, plus the display's own size.
            // Windowed offers presets that fit a slightly reduced area.
            availableResolutions.Clear();
            int displayWidth = ActiveDisplayWidth();
            int displayHeight = ActiveDisplayHeight();
            if (WindowMode == NativeWindowMode.Borderless)
            {
                foreach (NativeResolution preset in resolutionPresets)
                {
                    if (preset.Width <= displayWidth && preset.Height <= displayHeight)
                    {
                        AddUniqueResolution(preset.Width, preset.Height);
                    }
                }
                AddUniqueResolution(displayWidth, displayHeight);
                // Sorted by area so the appended display size lands in order. The long product
                // avoids int overflow for large sizes.
                availableResolutions.Sort((left, right) => ((long)left.Width * left.Height).CompareTo((long)right.Width * right.Height));
                return;
            }

            int maxWidth = Mathf.Max(640, displayWidth);
            // Leaves room for window chrome. On a 1920x1080 display, 5% is 54, so maxHeight is
            // 1026 and 1920x1080 itself is excluded. Heights are never below 360 and widths never
            // below 640.
            int maxHeight = Mathf.Max(360, displayHeight - Mathf.Max(48, Mathf.RoundToInt(displayHeight * 0.05f)));
            foreach (NativeResolution preset in resolutionPresets)
            {
                if (preset.Width <= maxWidth && preset.Height <= maxHeight)
                {
                    AddUniqueResolution(preset.Width, preset.Height);
                }
            }
            if (availableResolutions.Count == 0)
            {
                // If no preset fits, a single entry of the maximum window size keeps the list
                // non-empty, which SelectedResolution relies on.
                availableResolutions.Add(new NativeResolution(maxWidth, maxHeight));
            }
        }

        private void AddUniqueResolution(int width, int height)
        {
            foreach (NativeResolution resolution in availableResolutions)
            {
                if (resolution.Width == width && resolution.Height == height)
                {
                    return;
                }
            }
            availableResolutions.Add(new NativeResolution(width, height));
        }

        private static int ActiveDisplayWidth()
        {
            // Falls back from the display's system size to Screen.currentResolution, and then to
            // 1920 when both report nothing.
            int width = Display.main != null ? Display.main.systemWidth : 0;
            if (width <= 0)
            {
                width = Screen.currentResolution.width;
            }
            return width > 0 ? width : 1920;
        }

        private static int ActiveDisplayHeight()
        {
            int height = Display.main != null ? Display.main.systemHeight : 0;
            if (height <= 0)
            {
                height = Screen.currentResolution.height;
            }
            return height > 0 ? height : 1080;
        }

        public static float ClampVolume(float value, float fallback)
        {
            // NaN or infinite input uses the fallback, or 1 if the fallback is also not finite.
            // The result is then clamped, so 1.4 becomes 1 and -0.2 becomes 0.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                value = float.IsNaN(fallback) || float.IsInfinity(fallback) ? DefaultMasterVolume : fallback;
            }
            return Mathf.Clamp01(value);
        }

        /// <summary>
        /// Picks the entry with the smallest squared distance in width and height. Ties keep the
        /// earlier entry, and an empty list returns 0. For a target of 1700x950, 1600x900 scores
        /// 12500 and 1920x1080 scores 65300, so 1600x900 wins.
        /// </summary>
        public static int FindClosestResolutionIndex(int width, int height)
        {
            int best = 0;
            double bestDistance = double.MaxValue;
            // Uses Instance, so it expects the list to be filled before it is called. Both callers
            // inside this class rebuild the list first.
            List<NativeResolution> resolutions = Instance.availableResolutions;
            for (int i = 0; i < resolutions.Count; i++)
            {
                double dx = resolutions[i].Width - width;
                double dy = resolutions[i].Height - height;
                double distance = dx * dx + dy * dy;
                if (distance < bestDistance)
                {
                    best = i;
                    bestDistance = distance;
                }
            }
            return best;
        }

        private void Update()
        {
            int width = ActiveDisplayWidth();
            int height = ActiveDisplayHeight();
            // Polls every frame. When the display size changes, the current selection is carried
            // over to the nearest valid size and reapplied.
            if (width != observedDisplayWidth || height != observedDisplayHeight)
            {
                NativeResolution selected = SelectedResolution;
                observedDisplayWidth = width;
                observedDisplayHeight = height;
                RebuildAvailableResolutions();
                ResolutionIndex = FindClosestResolutionIndex(selected.Width, selected.Height);
                PersistSelectedResolution();
                ApplyResolution();
                DisplayStatusChanged?.Invoke(UiText.Get("options.display.revalidated", "Display changed. Resolution was revalidated."));
                SettingsChanged?.Invoke();
            }
        }

        private IEnumerator ReportBrowserFullscreenResult()
        {
            yield return null;
            yield return null;
            observedFullscreen = Screen.fullScreen;
            DisplayStatusChanged?.Invoke(observedFullscreen
                ? UiText.Get("options.fullscreen.active", "Browser fullscreen is active. Press Escape to leave.")
                : UiText.Get("options.fullscreen.rejected", "The browser rejected fullscreen. Try again from the button."));
        }

        private void OnApplicationPause(bool paused)
        {
            if (paused)
            {
                // PlayerPrefs setters only change values in memory until Save writes them to disk.
                Save();
            }
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            if (!hasFocus)
            {
                Save();
            }
        }

        private void OnApplicationQuit()
        {
            Save();
        }

        private void OnDestroy()
        {
            // Clearing instance lets the next Instance access find or create a replacement.
            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
