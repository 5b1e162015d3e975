/*
 * Finds the art for each game screen: backgrounds by route, zone and foray, class and monster
 * portraits, talent and item pictures, and the UI Toolkit style class names for icons and rarity.
 * Most art lives under one art root. The private Load helper puts that root in front of a relative
 * path and caches the texture, so catalogue paths are checked for the root prefix and have it
 * stripped before they are loaded. The talent, item model and quality tables are built lazily from
 * the bundled visual catalogue JSON on first use. Foray lookups parse that JSON again on every
 * call. A second JSON catalogue supplies replacement zone backgrounds and monster portraits, which
 * win over the art-root paths.
 */
using System;
using System.Collections.Generic;
using Expedition.Client.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Expedition.Client.UI
{
    public static class QuaveZoVisualCatalog
    {
        private const string ArtRoot = "QuaveZo/Art/";
        /// <summary>
        /// Shared by Load, keyed by the path relative to the art root, and by ReplacementTexture,
        /// keyed by that catalogue's own full path. Only non-null textures are stored, and a
        /// destroyed texture compares equal to null, so it is loaded again.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> TextureCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Each table stays null until its first lookup builds it. talentArt and itemArt then last
        /// for the process, qualityArt is cleared by ResetEquipmentArtworkCatalogue, and
        /// replacementMonsters is always built together with replacementZones.
        /// </summary>
        private static Dictionary<string, TalentArtData> talentArt;
        private static Dictionary<string, string> itemArt;
        private static Dictionary<string, ItemArtData> qualityArt;
        private static Dictionary<string, string> replacementZones;
        private static Dictionary<string, string> replacementMonsters;
        /// <summary>
        /// JsonUtility matches JSON keys to these field names exactly, so renaming a field leaves
        /// it empty without any error.
        /// </summary>
        [Serializable] private sealed class CatalogData
        {
            public PageArtData pages;
            public TalentArtData[] talents;
            public ItemArtData[] items;
            public ForayArtData[] forays;
        }
        [Serializable] private sealed class ForayArtData
        {
            public string key;
            public string background;
            public string ambience;
        }
        /// <summary>
        /// When size is above zero, TalentIllustration returns the square at corner (u, v) with
        /// side size as the texture region. A size of zero or less means the whole texture.
        /// </summary>
        [Serializable] private sealed class TalentArtData
        {
            public string key;
            public string icon;
            public float u;
            public float v;
            public float size;
        }
        /// <summary>
        /// All of these are keyed by prototype_key: model feeds ItemModel, icon feeds
        /// EquipmentIcon, and quality_image or quality_sheet feeds AcquireEquipmentArtwork.
        /// </summary>
        [Serializable] private sealed class ItemArtData
        {
            public string prototype_key;
            public string model;
            public string icon;
            public string quality_sheet;
            public string quality_image;
        }
        [Serializable] private sealed class PageArtData { public string foray; }
        /// <summary>
        /// The paths here are full resource paths that must start with zones/ or monsters/, not
        /// paths under the art root.
        /// </summary>
        [Serializable] private sealed class ReplacementArt
        {
            public ResourceArt[] zones;
            public ResourceArt[] monsters;
        }
        [Serializable] private sealed class ResourceArt
        {
            public string key;
            public string path;
        }

        /// <summary>
        /// Loads straight through ClientContent and skips TextureCache, so every call asks
        /// ClientContent again.
        /// </summary>
        public static Texture2D AdventurePreview()
            => ClientContent.Load<Texture2D>("QuaveZo/Art/Maps/Regions/ReferenceAtlas/town_one_unified");

        public static Texture2D BackgroundFor(GameRoute route, string zoneKey = null)
        {
            switch (route)
            {
                // These routes always use the zone art, and ZoneBackground falls back to its
                // default name when zoneKey is null or empty.
                case GameRoute.Combat:
                case GameRoute.Results:
                    return ZoneBackground(zoneKey);
                case GameRoute.Dungeons:
                    return !string.IsNullOrEmpty(zoneKey) ? ZoneBackground(zoneKey) : DefaultForayBackground();
                case GameRoute.MainMenu: return Load("Backgrounds/main_menu_camp");
                // Null here means the route draws no background texture.
                case GameRoute.Adventure:
                case GameRoute.Options:
                case GameRoute.AbilityBook:
                case GameRoute.Talents: return null;
                case GameRoute.Login: return Load("Backgrounds/login_twilight_landscape");
                case GameRoute.Roster:
                case GameRoute.Recruit:
                case GameRoute.Character:
                case GameRoute.Leaderboard: return Load("Backgrounds/roster");
                case GameRoute.Forge: return Load("Workshop/forge_workshop");
                case GameRoute.Town: return Load("Backgrounds/town");
                case GameRoute.Inventory: return Load("Backgrounds/inventory");
                case GameRoute.Equipment: return Load("Backgrounds/equipment");
                // Any route not listed gets the town background.
                default: return Load("Backgrounds/town");
            }
        }

        /// <summary>
        /// Returns the first foray whose key matches exactly. The catalogue is loaded and parsed on
        /// every call, and a missing asset, a missing forays list or no match all give null.
        /// </summary>
        private static ForayArtData ForayArt(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            var json = ClientContent.Load<TextAsset>("QuaveZo/VisualCatalog");
            var data = json != null ? JsonUtility.FromJson<CatalogData>(json.text)?.forays : null;
            if (data == null) data = Array.Empty<ForayArtData>();
            return Array.Find(data, entry => entry != null && entry.key == key);
        }

        /// <summary>
        /// With no catalogue entry, legacyZone picks a zone background, or the default foray art if
        /// legacyZone is empty. With an entry, a background that is empty, outside the art root or
        /// fails to load also falls back to the default foray art. For example, a background of
        /// "QuaveZo/Art/Forays/x" loads "Forays/x" through Load.
        /// </summary>
        public static Texture2D ForayBackground(string key, string legacyZone = null)
        {
            var entry = ForayArt(key);
            if (entry == null)
            {
                return !string.IsNullOrEmpty(legacyZone) ? ZoneBackground(legacyZone) : DefaultForayBackground();
            }
            var path = entry.background;
            var texture = !string.IsNullOrEmpty(path) && path.StartsWith(ArtRoot, StringComparison.Ordinal)
                ? Load(path.Substring(ArtRoot.Length))
                : null;
            return texture != null ? texture : DefaultForayBackground();
        }

        public static string ForayAmbience(string key, string legacyZone)
        {
            var entry = ForayArt(key);
            // A matched entry's ambience is returned as-is, even when it is null or empty.
            // legacyZone is used only when there is no entry at all.
            return entry == null ? legacyZone : entry.ambience;
        }

        /// <summary>
        /// Reads pages.foray from the catalogue on each call and returns null when that path is
        /// missing or lies outside the art root.
        /// </summary>
        private static Texture2D DefaultForayBackground()
        {
            var json = ClientContent.Load<TextAsset>("QuaveZo/VisualCatalog");
            var path = json != null ? JsonUtility.FromJson<CatalogData>(json.text)?.pages?.foray : null;
            return string.IsNullOrEmpty(path) || !path.StartsWith(ArtRoot, StringComparison.Ordinal)
                ? null
                : Load(path.Substring(ArtRoot.Length));
        }

        public static Texture2D TalentIllustration(string talentKey, out Rect region)
        {
            // Callers always get a region, the whole texture, even when the method returns null.
            region = new Rect(0, 0, 1, 1);
            if (string.IsNullOrEmpty(talentKey)) return null;
            if (talentArt == null)
            {
                talentArt = new Dictionary<string, TalentArtData>(StringComparer.Ordinal);
                var json = ClientContent.Load<TextAsset>("QuaveZo/VisualCatalog");
                var talents = json != null ? JsonUtility.FromJson<CatalogData>(json.text)?.talents : null;
                if (talents == null) talents = Array.Empty<TalentArtData>();
                // Only entries whose icon lies under the art root are kept, so the Substring below
                // always has a prefix to strip. On a duplicate key the first entry wins.
                foreach (var entry in talents)
                    if (entry != null && !string.IsNullOrEmpty(entry.key) && !string.IsNullOrEmpty(entry.icon) && entry.icon.StartsWith(ArtRoot, StringComparison.Ordinal) && !talentArt.ContainsKey(entry.key)) talentArt.Add(entry.key, entry);
            }
            if (!talentArt.TryGetValue(talentKey, out var data)) return null;
            // Example: u 0.25, v 0.5, size 0.25 gives Rect(0.25, 0.5, 0.25, 0.25), a quarter-wide
            // square of the texture.
            if (data.size > 0f) region = new Rect(data.u, data.v, data.size, data.size);
            return Load(data.icon.Substring(ArtRoot.Length));
        }

        public static Texture2D ItemModel(string prototypeKey)
        {
            if (string.IsNullOrEmpty(prototypeKey)) return null;
            if (itemArt == null)
            {
                itemArt = new Dictionary<string, string>(StringComparer.Ordinal);
                var json = ClientContent.Load<TextAsset>("QuaveZo/VisualCatalog");
                var items = json != null ? JsonUtility.FromJson<CatalogData>(json.text)?.items : null;
                if (items == null) items = Array.Empty<ItemArtData>();
                // The model path is stored with the art root already stripped, ready for Load. On
                // a duplicate prototype_key the first entry wins.
                foreach (var entry in items)
                    if (entry != null && !string.IsNullOrEmpty(entry.prototype_key) && !string.IsNullOrEmpty(entry.model) && entry.model.StartsWith(ArtRoot, StringComparison.Ordinal) && !itemArt.ContainsKey(entry.prototype_key)) itemArt.Add(entry.prototype_key, entry.model.Substring(ArtRoot.Length));
            }
            return itemArt.TryGetValue(prototypeKey, out var path) ? Load(path) : null;
        }

        /// <summary>
        /// Runs once after the first scene loads and discards any quality table built before then,
        /// so the next AcquireEquipmentArtwork call builds it again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void ResetEquipmentArtworkCatalogue() => qualityArt = null;

        public static ItemQualityArtwork.Lease AcquireEquipmentArtwork(
            InventoryItemData item,
            Action<Sprite> ready)
        {
            var key = EquipmentAppearanceKey(item);
            // A null item gives a null key, so item.rarity below is only read for a real item.
            if (string.IsNullOrEmpty(key)) return null;
            if (qualityArt == null)
            {
                qualityArt = new Dictionary<string, ItemArtData>(StringComparer.Ordinal);
                var json = ClientContent.Load<TextAsset>("QuaveZo/VisualCatalog");
                var items = json != null ? JsonUtility.FromJson<CatalogData>(json.text)?.items : null;
                if (items == null) items = Array.Empty<ItemArtData>();
                // Entries need a key and at least one quality path, but no art-root prefix. On a
                // duplicate key the later entry overwrites the earlier one, unlike the model and
                // talent tables.
                foreach (var entry in items)
                    if (!string.IsNullOrEmpty(entry?.prototype_key) &&
                        (!string.IsNullOrEmpty(entry.quality_sheet) || !string.IsNullOrEmpty(entry.quality_image)))
                        qualityArt[entry.prototype_key] = entry;
            }
            if (!qualityArt.TryGetValue(key, out var data)) return null;
            // A single image wins over a sheet when both are set, and the flag tells
            // ItemQualityArtwork which kind of path it receives.
            var hasImage = !string.IsNullOrEmpty(data.quality_image);
            return ItemQualityArtwork.Acquire(
                hasImage ? data.quality_image : data.quality_sheet,
                item.rarity,
                ready,
                hasImage);
        }

        public static Sprite EquipmentIcon(InventoryItemData item)
        {
            if (item == null) return null;
            var path = item.icon;
            // The item's own icon wins. Otherwise the first catalogue entry whose prototype_key
            // equals the appearance key supplies the icon.
            if (string.IsNullOrEmpty(path))
            {
                var json = ClientContent.Load<TextAsset>("QuaveZo/VisualCatalog");
                var items = json != null ? JsonUtility.FromJson<CatalogData>(json.text)?.items : null;
                var key = EquipmentAppearanceKey(item);
                if (items == null) items = Array.Empty<ItemArtData>();
                foreach (var entry in items)
                    if (entry?.prototype_key == key) { path = entry.icon; break; }
            }
            // Icons outside the art root are refused, which also keeps the Substring below within
            // the path.
            if (string.IsNullOrEmpty(path) || !path.StartsWith(ArtRoot, StringComparison.Ordinal)) return null;
            // EquipmentSprites is keyed by the full path. A cached null, or a sprite whose texture
            // has been destroyed, is loaded again.
            if (!EquipmentSprites.TryGetValue(path, out var sprite) || sprite == null || sprite.texture == null)
            {
                // Paths under ForayItems skip the sprite load and always go through the texture
                // route below.
                sprite = path.StartsWith("QuaveZo/Art/ForayItems/", StringComparison.Ordinal) ? null : ClientContent.Load<Sprite>(path);
                if (sprite == null)
                {
                    var texture = Load(path.Substring(ArtRoot.Length));
                    // The sprite covers the whole texture, with a centre pivot and 100 pixels per
                    // unit.
                    if (texture != null) sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(.5f, .5f), 100f);
                }
                // The result is stored even when it is null, but the null check above means such
                // paths are tried again on the next call.
                EquipmentSprites[path] = sprite;
            }
            return sprite;
        }

        /// <summary>
        /// The set's appearance_prototype_key, when present, replaces the item's own prototype_key.
        /// For example, an item "sword_a" whose set gives "sword_gold" is looked up as
        /// "sword_gold".
        /// </summary>
        private static string EquipmentAppearanceKey(InventoryItemData item)
            => string.IsNullOrEmpty(item?.set_info?.appearance_prototype_key)
                ? item?.prototype_key
                : item.set_info.appearance_prototype_key;

        /// <summary>
        /// ApplyIcon can only remove the classes listed here, so any new class returned by the icon
        /// methods below must be added to this list.
        /// </summary>
        private static readonly string[] KnownIconClasses =
        {
            "icon-warrior", "icon-mage", "icon-rogue", "icon-weapon", "icon-armour",
            "icon-trinket", "icon-attack", "icon-utility", "icon-item", "icon-monster"
        };
        private static readonly string[] KnownRarityClasses =
        {
            "rarity-common", "rarity-uncommon", "rarity-rare", "rarity-epic", "rarity-legendary"
        };
        private static readonly Dictionary<string, Sprite> EquipmentSprites = new Dictionary<string, Sprite>(StringComparer.Ordinal);

        public static Texture2D ZoneBackground(string zoneKey)
        {
            var replacement = ReplacementTexture(zoneKey, false);
            if (replacement != null) return replacement;
            // The "town2_" prefix is dropped, so "town2_marsh" loads "Backgrounds/marsh". A null
            // or empty key loads whispering_woods.
            if (zoneKey?.StartsWith("town2_", StringComparison.Ordinal) == true) zoneKey = zoneKey.Substring(6);
            return Load("Backgrounds/" + (string.IsNullOrEmpty(zoneKey) ? "whispering_woods" : zoneKey));
        }

        public static Texture2D ClassPortrait(string classKey)
        {
            // Any key other than mage or rogue, null included, gets the warrior portrait.
            switch (classKey)
            {
                case "mage": return Load("Characters/mage");
                case "rogue": return Load("Characters/rogue");
                default: return Load("Characters/warrior");
            }
        }

        public static Sprite ClassIcon(string classKey)
        {
            // Loads through Resources, not ClientContent or TextureCache. Any other key gives
            // null.
            return classKey == "warrior" || classKey == "mage" || classKey == "rogue"
                ? Resources.Load<Sprite>("QuaveZo/Art/Classes/" + classKey)
                : null;
        }

        public static Texture2D MonsterPortrait(string monsterKey)
        {
            var replacement = ReplacementTexture(monsterKey, true);
            if (replacement != null) return replacement;
            if (monsterKey?.StartsWith("town2_", StringComparison.Ordinal) == true) monsterKey = monsterKey.Substring(6);
            // These two keys share one portrait, and the check runs after the prefix is stripped,
            // so "town2_basalt_colossus" matches too.
            if (monsterKey == "eclipse_warden" || monsterKey == "basalt_colossus")
                return Load("DailyBoss/Map/eclipse_warden");
            return string.IsNullOrEmpty(monsterKey) ? null : Load("Monsters/" + monsterKey);
        }

        private static Texture2D ReplacementTexture(string key, bool monster)
        {
            void Register(ResourceArt[] entries, Dictionary<string, string> target, string prefix)
            {
                // An entry is kept only if its path starts with the given prefix and contains no
                // "..". Later duplicates overwrite earlier ones.
                foreach (var entry in entries ?? Array.Empty<ResourceArt>())
                    if (!string.IsNullOrEmpty(entry?.key) && entry.path?.StartsWith(prefix, StringComparison.Ordinal) == true && !entry.path.Contains("..")) target[entry.key] = entry.path;
            }

            if (string.IsNullOrEmpty(key)) return null;
            // Both tables are filled in one pass, so checking replacementZones alone also covers
            // replacementMonsters. A missing catalogue leaves both empty, and lookups then return
            // null.
            if (replacementZones == null)
            {
                replacementZones = new Dictionary<string, string>(StringComparer.Ordinal);
                replacementMonsters = new Dictionary<string, string>(StringComparer.Ordinal);
                var json = ClientContent.Load<TextAsset>("QuaveZo/ReplacementZoneArt");
                var data = json != null ? JsonUtility.FromJson<ReplacementArt>(json.text) : null;
                Register(data?.zones, replacementZones, "zones/");
                Register(data?.monsters, replacementMonsters, "monsters/");
            }
            var target = monster ? replacementMonsters : replacementZones;
            if (!target.TryGetValue(key, out var path)) return null;
            // The full replacement path is the cache key, and textures that fail to load are not
            // stored.
            if (!TextureCache.TryGetValue(path, out var texture) || texture == null)
            {
                texture = ClientContent.Load<Texture2D>(path);
                if (texture != null) TextureCache[path] = texture;
            }
            return texture;
        }

        public static string ClassIconClass(string classKey)
        {
            // Any unknown or null class key maps to the generic item icon.
            switch (classKey) { case "mage": return "icon-mage"; case "rogue": return "icon-rogue"; case "warrior": return "icon-warrior"; default: return "icon-item"; }
        }

        public static string SlotIconClass(string slot)
        {
            switch (slot)
            {
                case "weapon": return "icon-weapon";
                case "armour":
                case "helmet":
                // Both spellings, armour and armor, map to the same class.
                case "armor":
                case "chestplate":
                case "leggings":
                    return "icon-armour";
                case "trinket": return "icon-trinket";
                default: return "icon-item";
            }
        }

        /// <summary>
        /// Anything other than "utility", null included, counts as an attack.
        /// </summary>
        public static string ActionIconClass(string category) => category == "utility" ? "icon-utility" : "icon-attack";
        public static string RarityClass(string rarity)
        {
            // The match ignores case, and null or unknown rarities count as common.
            switch ((rarity ?? string.Empty).ToLowerInvariant())
            {
                case "uncommon": return "rarity-uncommon";
                case "rare": return "rarity-rare";
                case "epic": return "rarity-epic";
                case "legendary": return "rarity-legendary";
                default: return "rarity-common";
            }
        }

        public static void ApplyIcon(VisualElement element, string iconClass)
        {
            if (element == null) return;
            // Every known icon class is cleared first, so an element carries one icon class at a
            // time. A class outside the list is still added, but a later call will not remove it.
            for (var i = 0; i < KnownIconClasses.Length; i++) element.RemoveFromClassList(KnownIconClasses[i]);
            element.AddToClassList(iconClass);
        }

        public static void ApplyRarity(VisualElement element, string rarity)
        {
            if (element == null) return;
            // Like ApplyIcon, but the raw rarity text passes through RarityClass first.
            for (var i = 0; i < KnownRarityClasses.Length; i++) element.RemoveFromClassList(KnownRarityClasses[i]);
            element.AddToClassList(RarityClass(rarity));
        }

        /// <summary>
        /// The cache key leaves out the art root, so every caller must pass a path with the root
        /// already stripped. Failed loads are not cached and are tried again on the next call.
        /// </summary>
        private static Texture2D Load(string relativePath)
        {
            if (TextureCache.TryGetValue(relativePath, out var cached) && cached != null) return cached;
            var texture = ClientContent.Load<Texture2D>(ArtRoot + relativePath);
            if (texture != null) TextureCache[relativePath] = texture;
            return texture;
        }
    }
}
