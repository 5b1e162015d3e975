/*
 * Plays one-shot interface sounds and supplies ambience clips from a JSON catalogue that is loaded
 * once from content and shared by all instances. The catalogue maps ids to resource paths for
 * general cues, for actions (with contact and applied variants) and for ambiences with a volume.
 * Clips are cached per path in a static dictionary. The catalogue and the cache are reset at
 * subsystem registration so they don't carry over between play sessions. The static Play method
 * adds a player to the caller's object on first use.
 */
using System;
using System.Collections.Generic;
using Expedition.Client.Core;
using UnityEngine;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent, RequireComponent(typeof(AudioSource), typeof(NativeAudioChannel))]
    public sealed class FantasyAudioPlayer : MonoBehaviour
    {
        [Serializable] sealed class Library { public Binding[] cues; public Binding[] actions; public Binding[] ambiences; }
        [Serializable] sealed class Binding { public string id; public string resource; public string contact; public string applied; public float volume; }
        static Library library;
        /// <summary>
        /// Misses are stored as null too, so a missing path is not loaded again.
        /// </summary>
        static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>(StringComparer.Ordinal);
        AudioSource source;
        public int PlayedCueCount { get; private set; }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetLibrary() { library = null; clips.Clear(); }
        void Awake()
        {
            // Sets up a non-spatial source for one-shots only; the channel puts it in the effects
            // category at a 0.35 base volume.
            source = GetComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 0f;
            source.ignoreListenerVolume = false;
            NativeAudioChannel channel = GetComponent<NativeAudioChannel>();
            channel.Category = NativeAudioCategory.Effects;
            channel.BaseVolume = 0.35f;
        }
        public static void Play(MonoBehaviour owner, string cue, string actionId = null)
        {
            // Does nothing for inactive owners or outside play mode.
            if (owner == null || !owner.isActiveAndEnabled || !Application.isPlaying) return;
            (owner.TryGetComponent(out FantasyAudioPlayer existingFantasyAudioPlayer) ? existingFantasyAudioPlayer : owner.gameObject.AddComponent<FantasyAudioPlayer>()).PlayCue(cue, actionId);
        }
        public void PlayCue(string cue, string actionId = null, bool contact = false)
        {
            if (source == null || !isActiveAndEnabled) return;
            LoadLibrary();
            Binding action = Find(library.actions, actionId);
            // Without contact, the action's resource is used. With contact, the "status" cue takes
            // the action's applied path and other cues take the contact path. An empty or missing
            // choice falls back to the cue's own resource.
            string resource = contact ? cue == "status" ? action?.applied : action?.contact : action?.resource;
            AudioClip clip = LoadClip(string.IsNullOrEmpty(resource) ? Find(library.cues, cue)?.resource : resource);
            if (clip == null) return;
            source.PlayOneShot(clip);
            // Counts only sounds that actually played.
            PlayedCueCount++;
        }
        internal static bool TryGetAmbience(string id, out AudioClip clip, out float volume)
        {
            LoadLibrary();
            Binding descriptor = Find(library.ambiences, id);
            volume = descriptor != null ? descriptor.volume : 0f;
            // Returns false unless an entry exists with a volume above 0 and at most 1 and its
            // clip loads.
            clip = volume > 0f && volume <= 1f ? LoadClip(descriptor.resource) : null;
            return clip != null;
        }
        static void LoadLibrary()
        {
            if (library != null) return;
            TextAsset json = ClientContent.Load<TextAsset>("QuaveZo/Audio/cues");
            // A missing catalogue becomes an empty one. Every Find then returns null and all
            // sounds are silent, and loading is not retried.
            library = json != null ? JsonUtility.FromJson<Library>(json.text) : new Library();
        }
        static AudioClip LoadClip(string path)
        {
            // Only loads paths under the audio prefix that contain no ".." or backslash; rejected
            // paths return null and are never cached.
            if (string.IsNullOrEmpty(path) || !path.StartsWith("QuaveZo/Audio/", StringComparison.Ordinal)
                || path.Contains("..") || path.Contains("\\")) return null;
            if (!clips.TryGetValue(path, out AudioClip clip)) { clip = ClientContent.Load<AudioClip>(path); clips[path] = clip; }
            return clip;
        }
        static Binding Find(Binding[] values, string id)
        {
            if (string.IsNullOrEmpty(id) || values == null) return null;
            // The first entry with a matching id wins over later duplicates.
            foreach (Binding value in values) if (value != null && value.id == id) return value;
            return null;
        }
        public void Stop() { if (source != null) source.Stop(); }
        /// <summary>
        /// Disabling cuts off any one-shots still playing.
        /// </summary>
        void OnDisable() { Stop(); }
    }

}
