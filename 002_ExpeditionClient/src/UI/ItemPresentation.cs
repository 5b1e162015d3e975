/*
 * Turns inventory item data into display text, rarity colours and quality sprites, and sizes the
 * rows that show that text. ItemPresentation builds ItemTextLine lists and summary strings from an
 * InventoryItemData, tagging each line with a tone: 2 marks a stat rolled more than once, 1 a gain
 * over equipped gear and -1 a loss. ItemTextRowView.Render uses that tone to colour the row.
 * ItemQualityArtwork keeps one shared cache entry per texture path and hands out leases. A load
 * starts when the first lease arrives, and a cut-out sprite goes to each waiting lease when it
 * finishes. Entries are freed only by ReleaseUnused, or by the reset that runs on play start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Expedition.Client.Core;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.UI;
using TMPro;

namespace Expedition.Client.UI
{
    public static class ItemPresentation
    {
        /// <summary>
        /// Every entry is already in the form NormalizeSlot returns, so comparing these with a
        /// normalized slot needs no further case folding.
        /// </summary>
        public static readonly string[] EquipmentSlots = { "weapon", "trinket", "helmet", "chestplate", "leggings" };

        public static string NormalizeSlot(string slot)
        {
            // Both spellings of armour are folded into the chestplate slot. A null slot becomes an
            // empty string instead of throwing, so callers can compare the result freely.
            if (string.Equals(slot, "armor", StringComparison.OrdinalIgnoreCase)
                || string.Equals(slot, "armour", StringComparison.OrdinalIgnoreCase))
                return "chestplate";
            return (slot ?? string.Empty).ToLowerInvariant();
        }

        public static string Capitalize(string value)
        {
            // Null or empty input gets the localized unknown label, which also keeps the value[0]
            // indexing below from failing.
            if (string.IsNullOrEmpty(value)) return UiText.Get("item.unknown", "Unknown");
            var normalized = value.ToLowerInvariant();
            // Known keys match in any case, so "WEAPON" and "weapon" both get the localized weapon
            // label.
            switch (normalized)
            {
                case "weapon": return UiText.Get("item.label.weapon", "Weapon");
                case "helmet": return UiText.Get("item.label.helmet", "Helmet");
                case "chestplate": return UiText.Get("item.label.chestplate", "Chestplate");
                case "leggings": return UiText.Get("item.label.leggings", "Leggings");
                case "trinket": return UiText.Get("item.label.trinket", "Trinket");
                case "item": return UiText.Get("item.label.item", "Item");
                case "common": return UiText.Get("item.label.common", "Common");
                case "uncommon": return UiText.Get("item.label.uncommon", "Uncommon");
                case "rare": return UiText.Get("item.label.rare", "Rare");
                case "epic": return UiText.Get("item.label.epic", "Epic");
                case "legendary": return UiText.Get("item.label.legendary", "Legendary");
                case "warrior": return UiText.Get("character.class.warrior", "Warrior");
                case "rogue": return UiText.Get("character.class.rogue", "Rogue");
                case "mage": return UiText.Get("character.class.mage", "Mage");
                case "attack": return UiText.Get("book.category.attack", "Attack");
                case "utility": return UiText.Get("book.category.utility", "Utility");
                case "gold": return UiText.Get("item.currency.gold", "Gold");
                case "boss_token_t1": return UiText.Get("item.material.boss_token_t1", "Boss token t1");
            }

            // Fallback for keys without a translation: only the first character is uppercased and
            // the rest keeps its case, with underscores turned into spaces. For example
            // "fire_shard" gives "Fire shard" and "MY_KEY" gives "MY KEY".
            return char.ToUpperInvariant(value[0]) + value.Substring(1).Replace("_", " ");
        }

        public static string Level(InventoryItemData item)
        {
            // Zero or negative levels are treated as unrecorded rather than shown as "Level 0".
            if (item == null || item.item_level <= 0)
                return UiText.Get("item.level_missing", "Level not recorded");
            return UiText.Get("item.level", "Level {0}", item.item_level);
        }

        /// <summary>
        /// Set identity text is shown only once the set is complete; otherwise, or on any null
        /// along the way, the result is empty.
        /// </summary>
        public static string FlavorText(InventoryItemData item) =>
            item?.set_info?.IsComplete == true ? item.set_info.identity ?? string.Empty : string.Empty;

        /// <summary>
        /// A positive sell_value wins; otherwise the base value is used. For example sell_value 0
        /// with value 40 gives 40, and a null item gives 0.
        /// </summary>
        public static int SellValue(InventoryItemData item) =>
            item == null ? 0 : item.sell_value > 0 ? item.sell_value : item.value;

        public static string Number(float value)
        {
            // Invariant culture keeps a dot as the decimal mark, with at most one decimal: 12.34
            // gives "12.3" and 5.0 gives "5".
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        public static string Percent(float value)
        {
            // Takes a fraction, not a percentage: 0.125 gives "12.5%" and 0.05 gives "5%".
            return (value * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        public static string Gearscore(float value)
        {
            // Always one decimal, unlike Number, so 87 gives "87.0".
            return value.ToString("0.0", CultureInfo.InvariantCulture);
        }

        public static Color RarityColor(string rarity)
        {
            // Matching is case-insensitive. Null, empty, common and any unknown rarity all fall to
            // the default colour.
            switch ((rarity ?? string.Empty).ToLowerInvariant())
            {
                case "uncommon": return Rgb(101, 224, 128);
                case "rare": return Rgb(148, 196, 255);
                case "epic": return Rgb(224, 165, 255);
                case "legendary": return Rgb(255, 190, 76);
                default: return Rgb(225, 225, 214);
            }
        }

        public static Color RarityBorderColor(string rarity)
        {
            switch ((rarity ?? string.Empty).ToLowerInvariant())
            {
                // Only rare and epic borders differ from the text colour; every other rarity
                // reuses RarityColor.
                case "rare": return Rgb(111, 172, 255);
                case "epic": return Rgb(201, 117, 255);
                default: return RarityColor(rarity);
            }
        }

        /// <summary>
        /// Lines come out in a fixed order: forge upgrade, set header and bonuses, base damage, the
        /// three specialization lines, the six stats, then gearscore. A null item gives an empty
        /// list.
        /// </summary>
        public static List<ItemTextLine> Stats(InventoryItemData item, bool includeGearscore = true)
        {
            var lines = new List<ItemTextLine>();
            if (item == null) return lines;
            if (item.upgrade_level > 0) lines.Add(new ItemTextLine(UiText.Get("item.forge_upgrade", "Forge +{0}", item.upgrade_level)));
            if (item.set_info?.IsComplete == true)
            {
                lines.Add(new ItemTextLine(UiText.Get("item.set_tier", "{0} | Tier {1}", item.set_info.label, item.set_info.tier)));
                foreach (var bonus in item.set_info.bonuses) lines.Add(new ItemTextLine(UiText.Get("item.set_pieces", "{0} pieces: {1}", bonus.pieces, bonus.description)));
            }
            if (HasWeaponDamage(item))
                lines.Add(new ItemTextLine(UiText.Get("item.base_damage", "{0}–{1} Base Damage", Number(item.weapon_damage.minimum), Number(item.weapon_damage.maximum))));
            if (HasSpecializationAffix(item))
            {
                var affix = item.specialization_affix;
                lines.Add(new ItemTextLine($"{affix.label} · {Capitalize(affix.specialization)}"));
                lines.Add(new ItemTextLine($"{Percent(affix.strength)} {Capitalize(affix.mechanic)}"));
                lines.Add(new ItemTextLine(affix.description));
            }
            // Float stats smaller than 0.001 in size count as absent, so rounding noise adds no
            // "+0 Attack" line. HP is an integer and is compared to zero directly.
            if (Math.Abs(item.atk) >= 0.001f) AddStat(lines, item, "atk", UiText.Get("item.attack", "+{0} Attack", Number(item.atk)));
            if (Math.Abs(item.def) >= 0.001f) AddStat(lines, item, "def", UiText.Get("item.defense", "+{0} Defense", Number(item.def)));
            if (item.hp != 0) AddStat(lines, item, "hp", UiText.Get("item.hp", "+{0} HP", item.hp));
            if (Math.Abs(item.spd) >= 0.001f) AddStat(lines, item, "spd", UiText.Get("item.speed", "+{0} Speed", Number(item.spd)));
            if (Math.Abs(item.crit) >= 0.001f) AddStat(lines, item, "crit", UiText.Get("item.crit_chance", "+{0} Crit Chance", Percent(item.crit)));
            if (Math.Abs(item.crit_damage) >= 0.001f) AddStat(lines, item, "crit_damage", UiText.Get("item.crit_damage", "+{0} Crit Damage", Percent(item.crit_damage)));
            // Callers that show gearscore elsewhere pass false to leave it out here.
            if (includeGearscore) lines.Add(new ItemTextLine(UiText.Get("item.gearscore", "Gearscore {0}", Gearscore(item.gearscore))));
            return lines;
        }

        public static List<ItemTextLine> Deltas(InventoryItemData candidate, InventoryItemData equipped)
        {
            var lines = new List<ItemTextLine>();
            // Comparing an item with itself, or with nothing, yields no lines, so the comparison
            // panel stays empty.
            if (candidate == null || equipped == null || candidate.id == equipped.id) return lines;
            // Damage is compared only when both items pass HasWeaponDamage, so a weapon set
            // against a non-weapon never shows a damage difference.
            if (HasWeaponDamage(candidate) && HasWeaponDamage(equipped))
            {
                AddDelta(lines, UiText.Get("item.stat.minimum_damage", "Minimum Base Damage"), candidate.weapon_damage.minimum - equipped.weapon_damage.minimum, false);
                AddDelta(lines, UiText.Get("item.stat.maximum_damage", "Maximum Base Damage"), candidate.weapon_damage.maximum - equipped.weapon_damage.maximum, false);
            }
            // Each difference is candidate minus equipped, so a positive value means the candidate
            // is better. Example: atk 12 against 9.5 gives "+2.5 Attack" with tone 1.
            AddDelta(lines, UiText.Get("item.stat.attack", "Attack"), candidate.atk - equipped.atk, false);
            AddDelta(lines, UiText.Get("item.stat.defense", "Defense"), candidate.def - equipped.def, false);
            AddDelta(lines, UiText.Get("item.stat.hp", "HP"), candidate.hp - equipped.hp, false);
            AddDelta(lines, UiText.Get("item.stat.speed", "Speed"), candidate.spd - equipped.spd, false);
            // Crit values are fractions and print as percentages: 0.05 against 0.08 gives -0.03,
            // shown as "-3% Crit Chance" with tone -1.
            AddDelta(lines, UiText.Get("item.stat.crit_chance", "Crit Chance"), candidate.crit - equipped.crit, true);
            AddDelta(lines, UiText.Get("item.stat.crit_damage", "Crit Damage"), candidate.crit_damage - equipped.crit_damage, true);
            // Gearscore difference goes through Number, so it may print without a decimal, unlike
            // the absolute value in Stats.
            AddDelta(lines, UiText.Get("item.stat.gearscore", "Gearscore"), candidate.gearscore - equipped.gearscore, false);
            return lines;
        }

        /// <summary>
        /// Produces a single-line version of Stats, with shorter uppercase labels and no set or
        /// forge lines. Gearscore is always the last part, so the result is never empty for a
        /// non-null item.
        /// </summary>
        public static string Summary(InventoryItemData item)
        {
            if (item == null) return string.Empty;
            var parts = new List<string>();
            if (HasWeaponDamage(item)) parts.Add(UiText.Get("item.summary.damage", "{0}–{1} DAMAGE", Number(item.weapon_damage.minimum), Number(item.weapon_damage.maximum)));
            if (HasSpecializationAffix(item)) parts.Add($"{item.specialization_affix.label} · {Capitalize(item.specialization_affix.specialization)}");
            if (Math.Abs(item.atk) >= 0.001f) parts.Add(UiText.Get("item.summary.attack", "+{0} ATK", Number(item.atk)));
            if (Math.Abs(item.def) >= 0.001f) parts.Add(UiText.Get("item.summary.defense", "+{0} DEF", Number(item.def)));
            if (item.hp != 0) parts.Add(UiText.Get("item.hp", "+{0} HP", item.hp));
            if (Math.Abs(item.spd) >= 0.001f) parts.Add(UiText.Get("item.summary.speed", "+{0} SPD", Number(item.spd)));
            if (Math.Abs(item.crit) >= 0.001f) parts.Add(UiText.Get("item.summary.crit", "+{0} CRIT", Percent(item.crit)));
            if (Math.Abs(item.crit_damage) >= 0.001f) parts.Add(UiText.Get("item.summary.crit_damage", "+{0} CRIT DAMAGE", Percent(item.crit_damage)));
            parts.Add(UiText.Get("item.gearscore", "Gearscore {0}", Gearscore(item.gearscore)));
            return string.Join("  |  ", parts.ToArray());
        }

        /// <summary>
        /// A weapon needs a positive minimum, a maximum at least that minimum, and a finite
        /// maximum. Min 4 and max 7 passes; min 0 or max 3 with min 4 fails. A NaN minimum fails
        /// the first comparison.
        /// </summary>
        static bool HasWeaponDamage(InventoryItemData item)
        {
            return NormalizeSlot(item.slot) == "weapon" && item.weapon_damage != null
                && item.weapon_damage.minimum > 0f && item.weapon_damage.maximum >= item.weapon_damage.minimum
                && !float.IsInfinity(item.weapon_damage.maximum);
        }

        /// <summary>
        /// An affix with a blank label is treated as absent, so no half-empty specialization lines
        /// are written.
        /// </summary>
        static bool HasSpecializationAffix(InventoryItemData item)
            => item.specialization_affix != null && !string.IsNullOrWhiteSpace(item.specialization_affix.label);

        static void AddStat(List<ItemTextLine> lines, InventoryItemData item, string key, string text)
        {
            // Tone 2 marks a stat that was rolled more than once; ItemTextRowView gives that tone
            // its own colour.
            lines.Add(new ItemTextLine(text, HasRepeatedRoll(item, key) ? 2 : 0));
        }

        internal static bool HasRepeatedRoll(InventoryItemData item, string key)
        {
            // Structured rolls take priority. stat_rolls is consulted only when rolls is null or
            // empty, even if a non-empty rolls array has no match for the key.
            var rolls = item.rolls ?? new ItemRollData[0];
            if (rolls.Length > 0)
            {
                var occurrences = 0;
                foreach (var roll in rolls)
                {
                    if (roll == null || !string.Equals(roll.stat_key, key, StringComparison.OrdinalIgnoreCase)) continue;
                    occurrences++;
                    // One roll entry can itself record a duplicate, which is enough on its own.
                    // Otherwise two separate matching entries are needed.
                    if (roll.duplicate_count > 1) return true;
                }

                return occurrences > 1;
            }

            var duplicateOccurrences = 0;
            // Fallback counts plain key strings ignoring case. For example ["atk","def","ATK"]
            // with key "atk" counts 2, so the stat is repeated.
            foreach (var statKey in item.stat_rolls ?? new string[0])
                if (string.Equals(statKey, key, StringComparison.OrdinalIgnoreCase)) duplicateOccurrences++;
            return duplicateOccurrences > 1;
        }

        static void AddDelta(List<ItemTextLine> lines, string label, float value, bool percentage)
        {
            // Uses the same 0.001 threshold as Stats, so tiny float differences produce no line.
            if (Math.Abs(value) < 0.001f) return;
            // The sign is written by hand and the size is formatted from the absolute value, so
            // the text reads "-3" rather than depending on how the formatter handles negatives.
            // The tone follows the sign.
            lines.Add(new ItemTextLine((value > 0f ? "+" : "-") + (percentage ? Percent(Math.Abs(value)) : Number(Math.Abs(value))) + " " + label,
                value > 0f ? 1 : -1));
        }
        /// <summary>
        /// Converts 0 to 255 channel values to Unity's 0 to 1 range with full alpha.
        /// </summary>
        static Color Rgb(int red, int green, int blue) => new Color(red / 255f, green / 255f, blue / 255f);

    }

    public static class ItemQualityArtwork
    {
        /// <summary>
        /// Array position is the sprite index used to pick an atlas quadrant. Legendary is not
        /// listed, so Acquire returns null for it.
        /// </summary>
        static readonly string[] Rarities = { "common", "uncommon", "rare", "epic" };
        /// <summary>
        /// One entry per texture path, so every lease on the same path shares one texture and one
        /// set of sprites.
        /// </summary>
        static readonly Dictionary<string, Family> Families = new Dictionary<string, Family>(StringComparer.Ordinal);
        /// <summary>
        /// Shared counter that stamps Family.Used on each acquire, completion and release, giving
        /// an increasing recency order.
        /// </summary>
        static long clock;

        /// <summary>
        /// Runs when play mode starts, before scenes load, so cached entries and leases from an
        /// earlier play session never carry over when statics are not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            foreach (var family in Families.Values.ToArray())
            {
                // Leases are copied first because Dispose removes each one from the list being
                // iterated.
                foreach (var lease in family.Leases.ToArray()) lease.Dispose();
                Remove(family);
            }
            clock = 0;
        }

        public static int ActiveLeaseCount => Families.Values.Sum(family => family.Leases.Count);
        public static int CachedFamilyCount => Families.Count;
        /// <summary>
        /// Sums the profiler's runtime size estimate for every loaded texture, for diagnostics.
        /// </summary>
        public static long ResidentTextureBytes => Families.Values.Where(family => family.Texture != null)
            .Sum(family => Profiler.GetRuntimeMemorySizeLong(family.Texture));

        /// <summary>
        /// Returns null for an unknown rarity, an empty path, a path outside the equipment quality
        /// art folder, or a path already cached with the other SingleImage mode. The ready callback
        /// is only invoked by Complete, so a caller acquiring an already-loaded family should read
        /// lease.Sprite directly.
        /// </summary>
        public static Lease Acquire(string resource, string rarity, Action<Sprite> ready, bool singleImage = false)
        {
            var index = Array.IndexOf(Rarities, (rarity ?? string.Empty).ToLowerInvariant());
            if (string.IsNullOrEmpty(resource) || index < 0
                || !resource.StartsWith("QuaveZo/Art/Equipment/Quality/", StringComparison.Ordinal)) return null;
            if (!Families.TryGetValue(resource, out var family))
            {
                family = new Family { Path = resource, SingleImage = singleImage };
                Families.Add(resource, family);
            }
            if (family.SingleImage != singleImage) return null;
            // A failed load is retried only once no lease still holds the family. The stale
            // request is disposed and the failed flag cleared, so the check below starts a new
            // load.
            if (family.Failed && family.Leases.Count == 0)
            {
                family.Request?.Dispose();
                family.Request = null;
                family.Failed = false;
            }
            family.Used = ++clock;
            var lease = new Lease(family, index, ready);
            // The lease is registered before the load starts, so Complete finds it among the
            // leases to notify.
            family.Leases.Add(lease);
            if (family.Texture == null && !family.Loading && !family.Failed)
            {
                family.Loading = true;
                family.Request = ClientContent.LoadTextureAsync(resource);
                family.Request.WhenComplete(texture => Complete(family, texture));
            }
            return lease;
        }

        static void Complete(Family family, Texture2D texture)
        {
            family.Loading = false;
            // The result is thrown away if the family was removed, or if its path now maps to a
            // different entry because it was reacquired after removal.
            if (family.Removed || !Families.TryGetValue(family.Path, out var current)
                || !ReferenceEquals(current, family))
            {
                family.Request?.Dispose();
                family.Request = null;
                return;
            }
            family.Texture = texture;
            // A null texture marks the family as failed. Its leases then get no sprite and no
            // callback, and Acquire may retry once all of them are released.
            family.Failed = texture == null;
            family.Used = ++clock;
            // Iterates a copy because a ready callback may dispose leases.
            foreach (var lease in family.Leases.ToArray())
            {
                if (lease.Disposed) continue;
                var callback = lease.Ready;
                // Ready is cleared before invoking so each lease is notified at most once. If no
                // sprite can be cut, for example from a bad texture size, the callback is dropped
                // without being called.
                lease.Ready = null;
                var sprite = lease.Sprite;
                if (sprite != null) callback?.Invoke(sprite);
            }
        }

        static Sprite SpriteFor(Family family, int index)
        {
            if (family.Sprites[index] != null) return family.Sprites[index];
            var texture = family.Texture;
            // Only square textures with an even side of at least 64 are accepted; anything else
            // yields no sprite.
            if (texture.width != texture.height || texture.width < 64 || texture.width % 2 != 0) return null;
            var size = family.SingleImage ? texture.width : texture.width / 2;
            // A sheet is a 2x2 grid whose rects start at the bottom-left corner. With width 256
            // the size is 128: common is (0,128), uncommon (128,128), rare (0,0), epic (128,0). A
            // single image uses the whole texture for every rarity.
            var rect = family.SingleImage
                ? new Rect(0, 0, size, size)
                : new Rect(index % 2 * size, (1 - index / 2) * size, size, size);
            var sprite = Sprite.Create(texture, rect, Vector2.one * .5f, 100f);
            sprite.name = texture.name + "_" + Rarities[index];
            // Sprites are cached per index and destroyed in Remove. The texture itself is only
            // dereferenced there.
            family.Sprites[index] = sprite;
            return sprite;
        }

        public static void ReleaseUnused()
        {
            // Families still loading are kept, so their pending completion finds them in the cache
            // rather than being discarded.
            foreach (var family in Families.Values.Where(value => value.Leases.Count == 0 && !value.Loading).ToArray())
                Remove(family);
        }

        static void Remove(Family family)
        {
            // The Removed flag makes this idempotent and tells Complete and Lease.Sprite that the
            // family is gone.
            if (family.Removed) return;
            family.Removed = true;
            Families.Remove(family.Path);
            foreach (var sprite in family.Sprites) if (sprite != null)
            {
                // Object.Destroy is used in play mode; outside play mode DestroyImmediate is used
                // instead.
                if (Application.isPlaying) UnityEngine.Object.Destroy(sprite);
                else UnityEngine.Object.DestroyImmediate(sprite);
            }
            family.Request?.Dispose();
            family.Request = null;
            family.Texture = null;
        }

        /// <summary>
        /// Shared cache entry for one texture path. Loading, Failed and Removed together decide
        /// whether Acquire starts a load and whether Complete accepts its result.
        /// </summary>
        internal sealed class Family
        {
            internal string Path;
            internal bool SingleImage;
            internal Texture2D Texture;
            internal ClientContent.TextureRequest Request;
            internal readonly Sprite[] Sprites = new Sprite[4];
            internal readonly List<Lease> Leases = new List<Lease>();
            internal bool Loading;
            internal bool Failed;
            internal bool Removed;
            internal long Used;
        }

        /// <summary>
        /// A handle to one rarity of a family. It must be disposed so ReleaseUnused can free the
        /// family, and disposal also drops any callback that has not fired yet.
        /// </summary>
        public sealed class Lease : IDisposable
        {
            internal readonly Family Family;
            internal readonly int Index;
            internal Action<Sprite> Ready;
            internal bool Disposed;
            internal Lease(Family family, int index, Action<Sprite> ready)
            {
                Family = family;
                Index = index;
                Ready = ready;
            }
            /// <summary>
            /// Returns null until the texture is loaded and after disposal or removal. Otherwise it
            /// cuts and caches the sprite on first access.
            /// </summary>
            public Sprite Sprite => !Disposed && !Family.Removed && Family.Texture != null
                ? SpriteFor(Family, Index)
                : null;
            public void Dispose()
            {
                if (Disposed) return;
                Disposed = true;
                Ready = null;
                Family.Leases.Remove(this);
                Family.Used = ++clock;
            }
        }
    }

    /// <summary>
    /// Expects a LayoutElement on the same GameObject; without one, FitHeight does nothing and the
    /// row keeps its layout size.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ItemTextRowView : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI text;

        private LayoutElement layout;
        private float lastWidth = -1f;
        /// <summary>
        /// Floor for the row height: 26 normally, 22 after SetCompact.
        /// </summary>
        private float minimumHeight = 26f;

        public string Text => text != null ? text.text : string.Empty;
        public void SetCompact()
        {
            minimumHeight = 22f;
            FitHeight(force: true);
        }

        private void Awake() => layout = GetComponent<LayoutElement>();
        /// <summary>
        /// Re-measures every frame, but FitHeight exits early unless the width moved by at least
        /// half a unit, so text only rewraps after a resize.
        /// </summary>
        private void LateUpdate() => FitHeight(force: false);

        private void FitHeight(bool force)
        {
            if (text == null)
                return;

            // Fetched again here because Render can run before Awake, for example on an inactive
            // object.
            if (layout == null)
                layout = GetComponent<LayoutElement>();

            if (layout == null)
                return;

            var width = text.rectTransform.rect.width;
            // A zero width means the row has not been laid out yet. lastWidth is left unchanged so
            // the next LateUpdate tries again.
            if (width <= 0f || (!force && Mathf.Abs(width - lastWidth) < .5f))
                return;

            lastWidth = width;
            // Auto-sizing is turned off and normal wrapping forced so the preferred height
            // reflects wrapped lines at the fixed font size.
            text.enableAutoSizing = false;
            text.textWrappingMode = TextWrappingModes.Normal;
            // Adds 2 units of padding, then applies the minimum. Text 40 high gives 42; text 18
            // high gives max(26, 20) = 26.
            var height = Mathf.Max(minimumHeight, text.GetPreferredValues(text.text, width, 0f).y + 2f);
            // Setting maxHeight as well stops a layout group from stretching the row past its
            // text.
            layout.preferredHeight = layout.maxHeight = height;
        }

        public void Render(ItemTextLine line)
        {
            if (text == null)
                return;

            text.text = line.Text ?? string.Empty;
            // Tone 2 is checked first because it is also greater than zero. 1 marks gains, -1
            // losses and 0 plain text, matching the tones ItemPresentation assigns.
            text.color = line.Tone == 2
                ? new Color(1f, .8627451f, .3607843f)
                : line.Tone > 0
                    ? new Color(.4666667f, .8980392f, .5607843f)
                    : line.Tone < 0
                        ? new Color(.9568627f, .5215687f, .4666667f)
                        : Color.white;
            // Forced so new text is measured even when the width has not changed.
            FitHeight(force: true);
        }
    }
}
