/*
 * Scales an AudioSource's volume by the user's setting for its sound category and applies it again
 * whenever settings change. Also labels a screen resolution through localized text.
 */
using Expedition.Client.UI;
using UnityEngine;

namespace Expedition.Client.Core
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(AudioSource))]
    public sealed class NativeAudioChannel : MonoBehaviour
    {
        [SerializeField]
        private NativeAudioCategory category =
            NativeAudioCategory.Effects;

        private AudioSource source;
        private NativeSettings settings;
        /// <summary>
        /// The volume the source had in the scene, used as a multiplier: a base of 0.8 with a
        /// category volume of 0.5 plays at 0.4.
        /// </summary>
        private float baseVolume = 1;

        public NativeAudioCategory Category
        {
            get => category;
            set
            {
                category = value;
                ApplyVolume();
            }
        }

        public float BaseVolume
        {
            get => baseVolume;
            set
            {
                baseVolume = NativeSettings.ClampVolume(value, 1);
                ApplyVolume();
            }
        }

        private void Awake()
        {
            source = GetComponent<AudioSource>();
            baseVolume = NativeSettings.ClampVolume(source.volume, 1);
            source.ignoreListenerVolume = false;
        }

        /// <summary>
        /// Subscribes on enable and unsubscribes on disable, so only enabled channels follow
        /// setting changes.
        /// </summary>
        private void OnEnable()
        {
            settings = NativeSettings.Instance;
            settings.SettingsChanged += ApplyVolume;
            ApplyVolume();
        }

        private void OnDisable()
        {
            if (settings != null)
                settings.SettingsChanged -= ApplyVolume;
        }

        /// <summary>
        /// Does nothing until Awake and OnEnable have set source and settings, so setting Category
        /// or BaseVolume early takes effect at the next enable.
        /// </summary>
        private void ApplyVolume()
        {
            if (source != null && settings != null)
                source.volume = baseVolume *
                    settings.GetChannelVolume(category);
        }
    }

    public readonly struct NativeResolution
    {
        public int Width { get; }
        public int Height { get; }
        /// <summary>
        /// Formats width and height through the localized pattern, falling back to a form such as
        /// 1920 x 1080.
        /// </summary>
        public string Label => UiText.Get(
            "options.resolution.format",
            "{0} x {1}",
            Width,
            Height);

        public NativeResolution(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }
}
