/*
 * Holds the artwork and outline data for an illustrated map, in coordinates that look normalized
 * to 0–1. Clicks first go through Pick: points outside the coastline are ignored, the boss polygon
 * wins next, and otherwise the nearest zone anchor is chosen. FocusBounds and Presentation reuse
 * the same zone lookups, and the reserved key "__daily_boss__" stands for the boss area
 * throughout. Presentation fills a placement object with paths and bounds from this asset, which
 * switches the map to illustrated mode.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Expedition.Client.UI
{
    [CreateAssetMenu(menuName = "FenvoVio/Map/Reference Sprite Map")]
    public sealed class AdventureSpriteMapConfiguration : ScriptableObject
    {
        /// <summary>
        /// Per-boss artwork crop, matched by key, that replaces the default bossArtworkScale and
        /// bossArtworkPivot.
        /// </summary>
        [Serializable]
        public sealed class BossArtworkPlacement
        {
            public string key;
            public float scale = 1f;
            public Vector2 pivot = Vector2.one * .5f;
        }

        public Sprite foundation;
        public Sprite bossBacking;
        public string foundationPath;
        public AdventureZoneSpriteVisual[] regularZones;
        public AdventureZoneSpriteVisual[] bosses;
        public Vector2[] coastline;
        public Vector2[] bossTerritory;
        public Vector2[] bossVisualTerritory;
        public string referenceBossKey = "eclipse_warden";
        public Rect bossRect;
        public float bossArtworkScale = 1f;
        public Vector2 bossArtworkPivot = Vector2.one * .5f;
        public BossArtworkPlacement[] bossArtworkPlacements = Array.Empty<BossArtworkPlacement>();
        public float aspect = 1.776833f;

        /// <summary>
        /// Returns the first non-null entry with that key, or null; a null array counts as empty.
        /// </summary>
        public AdventureZoneSpriteVisual Zone(string key) => Array.Find(regularZones ?? Array.Empty<AdventureZoneSpriteVisual>(), z => z != null && z.key == key);
        public AdventureZoneSpriteVisual Boss(string key) => Array.Find(bosses ?? Array.Empty<AdventureZoneSpriteVisual>(), b => b != null && b.key == key);
        public Rect BossHitBounds => TerritoryBounds(bossTerritory, bossRect);
        /// <summary>
        /// The visual outline is used only when it has at least three points, which is the minimum
        /// for a polygon.
        /// </summary>
        public Vector2[] VisualBossTerritory => bossVisualTerritory != null && bossVisualTerritory.Length >= 3 ? bossVisualTerritory : bossTerritory;
        public Vector4 BossArtworkUV => ArtworkUV(bossArtworkScale, bossArtworkPivot);
        public Vector4 BossArtworkUVFor(string key)
        {
            BossArtworkPlacement placement = Array.Find(bossArtworkPlacements ?? Array.Empty<BossArtworkPlacement>(), p => p != null && p.key == key);
            return placement == null ? BossArtworkUV : ArtworkUV(placement.scale, placement.pivot);
        }

        /// <summary>
        /// Gives a UV rect as (x, y, width, height). With scale 2 and pivot (.5, .5), size is .5
        /// and the result is (.25, .25, .5, .5), a centered half crop. Scales of 1 or less, and
        /// values that are not finite, show the whole image.
        /// </summary>
        private static Vector4 ArtworkUV(float scale, Vector2 pivot)
        {
            if (float.IsNaN(scale) || float.IsInfinity(scale) || scale <= 1f) return new Vector4(0f, 0f, 1f, 1f);
            float size = 1f / scale;
            return new Vector4(FinitePivot(pivot.x) * (1f - size), FinitePivot(pivot.y) * (1f - size), size, size);
        }

        /// <summary>
        /// Pivots that are not finite fall back to the middle; others are clamped to 0–1.
        /// </summary>
        private static float FinitePivot(float value) => float.IsNaN(value) || float.IsInfinity(value) ? .5f : Mathf.Clamp01(value);

        /// <summary>
        /// The boss key uses the visual outline. An unknown zone key falls back to bossRect.
        /// </summary>
        public Rect FocusBounds(string key)
        {
            if (key == "__daily_boss__") return TerritoryBounds(VisualBossTerritory, bossRect);
            var zone = Zone(key);
            return TerritoryBounds(zone?.territory, zone != null ? zone.mapRect : bossRect);
        }

        /// <summary>
        /// The min and max start at 1 and 0, so the box is exact only when every point lies within
        /// 0–1. With fewer than three points, fallback is returned.
        /// </summary>
        private static Rect TerritoryBounds(Vector2[] territory, Rect fallback)
        {
            if (territory == null || territory.Length < 3) return fallback;
            var min = Vector2.one; var max = Vector2.zero;
            foreach (var point in territory)
            {
                min = Vector2.Min(min, point);
                max = Vector2.Max(max, point);
            }

            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// <summary>
        /// Returns null unless every catalog zone has a matching visual here, so the caller can
        /// tell when this asset can't describe the catalog.
        /// </summary>
        public AdventureMapPresentationData Presentation(AdventureZoneCatalog catalog, AdventureMapPresentationData previous)
        {
            if (catalog?.zones == null || catalog.zones.Any(z => Zone(z.key) == null)) return null;
            var map = AdventureMapPlacement.Create(catalog, previous);
            map.spriteMapField = this; map.foundation = foundationPath; map.ocean = foundationPath; map.tilemap = null;
            map.illustrated_atlas = true; map.plot_aspect = aspect; map.minimum_plot_width = 360f;
            // Bounds arrays are [xMin, yMin, xMax, yMax]. The boss caption is a .09 × .05 box
            // centered on bossRect.
            map.boss_art_bounds = Bounds(bossRect); map.boss_caption_bounds = Bounds(new Rect(bossRect.center - new Vector2(.045f, .025f), new Vector2(.09f, .05f)));
            map.next_town_position = new[] { .89f, .13f }; map.atlas_scenery = null; map.coast_details = Array.Empty<AdventureCoastDetail>(); map.trails = Array.Empty<AdventureTrailArtwork>();
            map.boss_regions = bosses.Select(b => new AdventureBossRegionArtwork{boss_key=b.key, illustration=b.sourcePath, portrait_bounds=new[]{.03f,.1f,.32f,.61f}}).ToArray();
            foreach (var region in map.regions)
            {
                // The caption box runs from .06 left of the anchor to .06 right, and from .06
                // below it to .04 above.
                var visual = Zone(region.zone_key); region.illustration = visual.sourcePath; region.bounds = Bounds(visual.mapRect); region.position=new[]{visual.anchor.x, visual.anchor.y}; region.caption_bounds=Bounds(new Rect(visual.anchor-new Vector2(.06f,.06f), new Vector2(.12f,.1f)));
                region.focus_crop = region.landmark_crop = region.landmark_foreground = region.focus_safe_crop = null;
            }
            return map;
        }

        /// <summary>
        /// Returns a zone key, "__daily_boss__", or null. A null result means the point is outside
        /// the coastline or no regular zones exist.
        /// </summary>
        public string Pick(Vector2 point)
        {
            if (!Inside(coastline, point)) return null;
            if (Inside(bossTerritory, point)) return "__daily_boss__";
            AdventureZoneSpriteVisual nearest = null; float score = float.PositiveInfinity;
            foreach (var zone in regularZones)
            {
                float candidate = (zone.anchor - point).sqrMagnitude;
                // Being inside a zone's polygon cuts its squared distance to a tenth. Example: a
                // containing zone with its anchor .2 away scores .004, which beats a zone that
                // does not contain the point but is .1 away and scores .01.
                if (Inside(zone.territory, point)) candidate *= .1f;
                if (candidate < score) { nearest = zone; score = candidate; }
            }
            return nearest?.key;
        }

        /// <summary>
        /// Even-odd ray casting: each edge that spans the point's y and crosses to its right flips
        /// the result. Null polygons and ones with fewer than three points count as outside.
        /// </summary>
        public static bool Inside(Vector2[] polygon, Vector2 point)
        {
            bool inside = false;
            if (polygon == null || polygon.Length < 3) return false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
                if ((polygon[i].y > point.y) != (polygon[j].y > point.y) && point.x < (polygon[j].x - polygon[i].x) * (point.y - polygon[i].y) / (polygon[j].y - polygon[i].y) + polygon[i].x) inside = !inside;
            return inside;
        }

        /// <summary>
        /// Packs a rect as [xMin, yMin, xMax, yMax].
        /// </summary>
        public static float[] Bounds(Rect rect) => new[] { rect.xMin, rect.yMin, rect.xMax, rect.yMax };
    }
}
