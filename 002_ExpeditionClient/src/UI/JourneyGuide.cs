/*
 * Keeps one character's first-run guide state as a small serializable record, stored as JSON in
 * PlayerPrefs under a key hashed from the API address, account id and character id. Callers build
 * the key with Key, Load the record, change it and Save it back. Observe moves the step forward
 * from what the client currently sees: route, map inspection, combat snapshot and equipment
 * inspection. Continue moves steps that only need reading, and Skip ends the guide. Load returns
 * null when nothing is stored, which the view treats as no guide to show.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using UnityEngine;

namespace Expedition.Client.UI
{
    // A ledger records observed play; never infer accounts, progress, or adventure
    // events from a character number or an otherwise similar server.
    [Serializable]
    public sealed class JourneyGuideProgress
    {
        public JourneyGuideStep step;
        /// <summary>
        /// Bit set of feature notices already acknowledged; the view uses bits 1, 2, 4, 8 and 16,
        /// so 31 means every notice is done.
        /// </summary>
        public int introductions;
        /// <summary>
        /// Per-run combat tracking: Observe resets revision and the three flags below whenever the
        /// snapshot's run_id changes.
        /// </summary>
        public string run;
        public int revision;
        public bool playerAction;
        public bool enemyAction;
        public bool receivedResult;

        public bool Finished => step == JourneyGuideStep.Complete || step == JourneyGuideStep.Skipped;

        /// <summary>
        /// Returns null for non-positive ids, a relative or non-http(s) address, or one carrying
        /// user info, and callers read null as no storage. Trailing slashes are trimmed, so a base
        /// address with or without one maps to the same key. The SHA-256 digest is appended as 64
        /// lowercase hex characters.
        /// </summary>
        public static string Key(string api, int account, int character)
        {
            Uri source;
            if (account <= 0 || character <= 0 || !Uri.TryCreate(api, UriKind.Absolute, out source) || (source.Scheme != "https" && source.Scheme != "http") || !string.IsNullOrEmpty(source.UserInfo))
            {
                return null;
            }
            using (SHA256 hash = SHA256.Create())
            {
                byte[] digest = hash.ComputeHash(Encoding.UTF8.GetBytes(source.AbsoluteUri.TrimEnd('/') + "|" + account + "|" + character));
                return "fenvovio_guide_v1_" + BitConverter.ToString(digest).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Overwrites any stored record with a new default one, restarting the guide for that
        /// character; invalid input writes nothing.
        /// </summary>
        public static void Begin(string api, int account, int character)
        {
            string key = Key(api, account, character);
            if (key != null)
            {
                new JourneyGuideProgress().Save(key);
            }
        }

        public static JourneyGuideProgress Load(string key)
        {
            if (string.IsNullOrEmpty(key) || !PlayerPrefs.HasKey(key))
            {
                return null;
            }
            JourneyGuideProgress value = null;
            // Malformed JSON makes JsonUtility throw ArgumentException, which leaves value null
            // and falls into the reset below.
            try
            {
                value = JsonUtility.FromJson<JourneyGuideProgress>(PlayerPrefs.GetString(key));
            }
            catch (ArgumentException)
            {
            }

            // An unreadable or out-of-range record yields a fresh default object (not saved here),
            // so a damaged entry restarts the guide instead of hiding it.
            if (value == null || value.step < 0 || value.step > JourneyGuideStep.Skipped || value.introductions < 0 || value.introductions > 31 || value.revision < 0 || (value.run != null && value.run.Length > 128))
            {
                return new JourneyGuideProgress();
            }
            return value;
        }

        public void Save(string key)
        {
            if (!string.IsNullOrEmpty(key))
            {
                PlayerPrefs.SetString(key, JsonUtility.ToJson(this));
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// The checks run in order, so one call can pass several steps: on Adventure with a zone
        /// inspected and a live snapshot, Profile becomes Zone, then Start, then Action.
        /// </summary>
        public void Observe(Core.GameRoute route, bool inspectedZone, Core.ExpeditionSnapshot snapshot, bool inspectedEquipment)
        {
            if (Finished)
            {
                return;
            }
            if (step == JourneyGuideStep.Profile && route == Core.GameRoute.Adventure)
            {
                step = JourneyGuideStep.Zone;
            }
            if (step == JourneyGuideStep.Zone && inspectedZone)
            {
                step = JourneyGuideStep.Start;
            }
            // A snapshot counts only with a run id and a positive revision.
            if (snapshot != null && !string.IsNullOrEmpty(snapshot.run_id) && snapshot.revision > 0)
            {
                // Any step up to Start jumps to Action once a run exists, even if the map hints
                // were not followed.
                if (step <= JourneyGuideStep.Start)
                {
                    step = JourneyGuideStep.Action;
                }
                if (run != snapshot.run_id)
                {
                    run = snapshot.run_id;
                    revision = 0;
                    playerAction = enemyAction = receivedResult = false;
                }
                // Older revisions of the same run are ignored. Flags only ever turn on through |=,
                // so re-reading an equal revision cannot clear them.
                if (snapshot.revision >= revision)
                {
                    revision = snapshot.revision;
                    foreach (Core.CombatEventData entry in snapshot.events ?? System.Array.Empty<Core.CombatEventData>())
                    {
                        if (entry != null && entry.id > 0 && entry.type == "action_used")
                        {
                            playerAction |= entry.actor == "player";
                            enemyAction |= entry.actor == "monster";
                        }
                    }
                    receivedResult |= snapshot.IsCompleted && snapshot.result != null;
                }
                // Needs the player's own action plus either a monster action or a finished result.
                if (step == JourneyGuideStep.Action && playerAction && (enemyAction || receivedResult))
                {
                    step = JourneyGuideStep.CombatRead;
                }
            }
            if (step == JourneyGuideStep.Finish && receivedResult)
            {
                step = JourneyGuideStep.Equipment;
            }
            if (step == JourneyGuideStep.Equipment && route == Core.GameRoute.Character && inspectedEquipment)
            {
                step = JourneyGuideStep.Progression;
            }
        }

        public void Continue()
        {
            if (step == JourneyGuideStep.CombatRead)
            {
                // If the fight already ended, Finish is skipped.
                step = receivedResult ? JourneyGuideStep.Equipment : JourneyGuideStep.Finish;
            }
            else if (step == JourneyGuideStep.Equipment)
            {
                step = JourneyGuideStep.Progression;
            }
            else if (step == JourneyGuideStep.Progression)
            {
                step = JourneyGuideStep.Complete;
            }
        }

        public void Skip()
        {
            step = JourneyGuideStep.Skipped;
            // Sets all five feature bits so no notice appears after skipping.
            introductions = 31;
        }
    }

    public static class JourneyGuideText
    {
        private const string Resource = "QuaveZo/Localization/JourneyGuide_";

        /// <summary>
        /// Looks up key under the Resource table prefix with an empty fallback; arguments fill
        /// placeholders such as the heading's group number.
        /// </summary>
        public static string Get(string key, UnityEngine.Localization.Pseudo.PseudoLocale preview = null, params object[] arguments)
        {
            return UiText.GetFromTable(Resource, key, string.Empty, preview, arguments);
        }
    }
}
