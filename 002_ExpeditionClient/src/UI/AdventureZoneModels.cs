/*
 * Holds the data shapes for the map responses and the checks that decide whether a map can be
 * used. The catalog's IsComplete is the top-level gate: first it requires the header fields,
 * artwork, next town, daily boss and progression to pass their own checks. Then it walks every
 * zone, and finally it requires exactly one active zone per bracket and a progression belonging to
 * the same map. Zone cards use HasRange and IsUnlocked on single definitions.
 */
using System;
using System.Collections.Generic;
namespace Expedition.Client.UI
{
    [Serializable]
    public sealed class AdventureZoneResponse { public AdventureZoneCatalog map; }
    [Serializable]
    public sealed class MapProgressionResponse { public MapProgressionData progression; }
    [Serializable]
    public sealed class AdventureZoneCatalog
    {
        public string map_key; public string label; public string server_time; public AdventureMapArtwork assets;
        public NextTownDestination next_town; public AdventureZoneDefinition[] zones; public DailyBossDestination daily_boss; public MapProgressionData progression;
        /// <summary>
        /// Linear search that returns the first non-null zone with a matching key, or null when
        /// zones is null or nothing matches.
        /// </summary>
        public AdventureZoneDefinition ForKey(string key)
        {
            if (zones != null) foreach (var zone in zones) if (zone != null && zone.key == key) return zone;
            return null;
        }
        public bool IsComplete
        {
            get
            {
                DateTimeOffset observedAt;
                // Server time is parsed once and becomes the point every zone's rotation time must
                // come after; boss_art_bounds is optional but checked when present.
                if (string.IsNullOrWhiteSpace(map_key) || string.IsNullOrWhiteSpace(label) || !MapTime.TryParse(server_time, out observedAt)
                    || zones == null || zones.Length == 0
                    || assets == null || string.IsNullOrWhiteSpace(assets.world_map)
                    || assets.boss_art_bounds != null && !MapTime.ValidBounds(assets.boss_art_bounds)
                    || next_town == null || !next_town.IsValid || daily_boss == null || !daily_boss.IsValid || progression == null || !progression.IsValid) return false;
                var identities = new HashSet<string>();
                var activeBrackets = new Dictionary<string, int>();
                foreach (var zone in zones)
                {
                    DateTimeOffset rotatesAt;
                    // A zone fails on a bad range, blank identity fields, a repeated key
                    // (HashSet.Add returns false), an invalid position or caption bounds, a
                    // rotation time not after server time, an invalid bonus, or can_enter without
                    // active.
                    if (!AdventureZoneDefinition.HasRange(zone) || string.IsNullOrWhiteSpace(zone.key) || string.IsNullOrWhiteSpace(zone.label) || string.IsNullOrWhiteSpace(zone.bracket_key)
                        || !identities.Add(zone.key) || !MapTime.ValidPosition(zone.position) || zone.caption_bounds != null && !MapTime.ValidBounds(zone.caption_bounds)
                        || !MapTime.TryParse(zone.rotates_at, out rotatesAt) || rotatesAt <= observedAt || zone.bonus == null || !zone.bonus.IsValid || zone.can_enter && !zone.active) return false;
                    // Every bracket gets an entry even if none of its zones is active, so such a
                    // bracket counts 0 and fails the check below.
                    if (!activeBrackets.ContainsKey(zone.bracket_key)) activeBrackets[zone.bracket_key] = 0;
                    if (zone.active) activeBrackets[zone.bracket_key]++;
                }
                // Example: bracket A with one active zone passes, but bracket B with two active
                // zones, or none, fails the whole catalog.
                foreach (var count in activeBrackets.Values) if (count != 1) return false;
                return progression.map_key == map_key;
            }
        }
    }
    [Serializable]
    public sealed class AdventureZoneDefinition
    {
        public string key; public string label; public string blurb; public string bracket_key; public string theme;
        public string eligibility; public string rotates_at; public string[] palette; public float[] position; public float[] caption_bounds;
        public int encounters; public int min_level; public int max_level;
        public bool active; public bool can_enter; public AdventureBonusData bonus;
        public AdventureEnemyPreview[] possible_enemies;
        /// <summary>
        /// Null gives false, so callers may pass an unchecked zone. Example: encounters 5 with
        /// levels 3-7 passes, while min_level 0, or max_level 2 with min_level 3, fails.
        /// </summary>
        public static bool HasRange(AdventureZoneDefinition zone)
            => zone != null && zone.encounters > 0 && zone.min_level > 0 && zone.max_level >= zone.min_level;
        /// <summary>
        /// Also requires active and can_enter, so a valid zone can still be locked for a hero of
        /// high enough level.
        /// </summary>
        public bool IsUnlocked(int heroLevel)
            => HasRange(this) && active && can_enter && heroLevel >= min_level;
    }
    [Serializable]
    public sealed class AdventureEnemyPreview
    {
        public string key;
        public string label;
    }
    [Serializable]
    public sealed class AdventureBonusData
    {
        public int daily_remaining;
        public int banked_remaining;
        public int boosted_remaining;
        public int bank_capacity;
        public string reset_at;
        public bool playable_without_bonus;
        /// <summary>
        /// The boosted count must equal daily plus banked, and banked must fit the capacity.
        /// Example: daily 2 and banked 3 need boosted 5 and a capacity of at least 3.
        /// </summary>
        public bool IsValid =>
            daily_remaining >= 0
            && banked_remaining >= 0
            && bank_capacity >= banked_remaining
            && boosted_remaining == daily_remaining + banked_remaining
            && MapTime.TryParse(reset_at, out _);
    }
    /// <summary>
    /// An available boss must have encounter details, be unlocked and be unclaimed; an unavailable
    /// one needs only a valid position, valid optional bounds, and min_level and tier above 0.
    /// </summary>
    [Serializable]
    public sealed class DailyBossDestination : Core.DailyBossData { public float[] position; public float[] caption_bounds; public bool IsValid => MapTime.ValidPosition(position) && (caption_bounds == null || MapTime.ValidBounds(caption_bounds)) && min_level > 0 && tier > 0 && (!available || HasEncounterDetails && unlocked && !claimed); }
    [Serializable]
    public sealed class AdventureMapArtwork { public string world_map; public string boss_backdrop; public float[] boss_art_bounds; }
    [Serializable]
    public sealed class NextTownDestination { public string key; public string label; public float[] position; public bool IsValid => !string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(label) && MapTime.ValidPosition(position); }
    [Serializable]
    public sealed class MapFragmentData { public string bracket_key; public string discovered_at; public bool obtained; }
}
