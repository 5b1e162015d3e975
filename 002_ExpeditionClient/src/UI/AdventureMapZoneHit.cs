/*
 * Decides which adventure-map zone owns a click, so each zone graphic accepts raycasts only inside
 * its own area. IsRaycastLocationValid turns a screen point into 0..1 plot coordinates and asks
 * Picks for the owner. Picks tries a sprite map field, then a tilemap, then illustrated region
 * outlines, and finally the nearest region seed. Contains, IllustrationRect and LandmarkRect place
 * region art in that same 0..1 space, and FocusRect gives the area to frame for a zone. Loaded
 * sprites and their outlines sit in static caches shared by every instance.
 */
#nullable enable
using System.Collections.Generic;
using Expedition.Client.Core;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Expedition.Client.UI
{
    public sealed class AdventureMapZoneHit : MonoBehaviour, ICanvasRaycastFilter
    {
        /// <summary>
        /// Keyed by content path; a null entry from a failed load is retried on the next lookup.
        /// </summary>
        private static readonly Dictionary<string, Sprite?> sprites = new Dictionary<string, Sprite?>();
        /// <summary>
        /// Holds the physics-shape loops for each sprite, converted to 0..1 of the sprite rect and
        /// built once, on the first hit test that needs them.
        /// </summary>
        private static readonly Dictionary<Sprite, List<Vector2[]>> outlines = new Dictionary<Sprite, List<Vector2[]>>();

        /// <summary>
        /// Runs before scene load, so the static caches start empty in each play session even when
        /// the editor keeps the domain between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOutlines()
        {
            sprites.Clear();
            outlines.Clear();
        }
        private AdventureMapPresentationData? map;
        private string? key;
        private RectTransform? plot;

        /// <summary>
        /// Must be called before hits can be filtered; until then every point passes.
        /// </summary>
        public void Bind(AdventureMapPresentationData value, string zoneKey, RectTransform surface)
        {
            map = value;
            key = zoneKey;
            plot = surface;
        }

        public bool IsRaycastLocationValid(Vector2 screenPoint, Camera? eventCamera)
        {
            // An unbound instance lets the graphic behave as an ordinary raycast target.
            if (map == null || plot == null) return true;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(plot, screenPoint, eventCamera, out Vector2 local)) return false;
            Rect bounds = plot.rect;
            // Normalized with y growing upward from the plot's bottom edge, which is the space all
            // region bounds use.
            Vector2 point = new Vector2((local.x - bounds.xMin) / bounds.width, (local.y - bounds.yMin) / bounds.height);
            AdventurePageView? pageView = plot.GetComponentInParent<AdventurePageView>();
            string? bossKey = pageView?.Catalog?.daily_boss?.boss_key;
            string? picked = Picks(map, point, bossKey);
            // Accepts only when this zone is the single owner, so overlapping zone graphics never
            // both claim one click.
            return picked == key;
        }

        /// <summary>
        /// Returns null outside the unit square or where no zone claims the point.
        /// </summary>
        public static string? Picks(AdventureMapPresentationData map, Vector2 point, string? bossKey = null)
        {
            if (map == null || point.x < 0f || point.x > 1f || point.y < 0f || point.y > 1f) return null;
            if (map.spriteMapField != null) return map.spriteMapField.Pick(point);
            if (map.tilemapField is AdventureTilemapField tiles) return tiles.Pick(point);
            if (map.illustrated_atlas)
            {
                // Landmark pass: the first region, in list order, whose landmark crop rect and
                // outline both contain the point wins outright, ahead of the boss and of
                // overlapping neighbours.
                foreach (AdventureRegionArtwork region in map.regions)
                    if (ValidCrop(region.landmark_foreground) && LandmarkRect(map, region.zone_key).Contains(point) &&
                        Contains(map, region.bounds, region.illustration, point))
                        return region.zone_key;
                AdventureBossRegionArtwork? boss = map.BossRegion(bossKey);
                // The daily boss claims the point before overlaps are resolved, under the fixed
                // key that the focus and illustration helpers also recognise.
                if (boss != null && Contains(map, map.boss_art_bounds, boss.illustration, point)) return "__daily_boss__";
                float best = float.MaxValue;
                string? owner = null;
                // Where several outlines overlap, the region with the nearest seed wins; comparing
                // squared distances keeps the same order without a square root.
                foreach (AdventureRegionArtwork region in map.regions)
                {
                    if (!Contains(map, region.bounds, region.illustration, point)) continue;
                    float distance = (point - AdventureTerritoryField.Seed(region)).sqrMagnitude;
                    if (distance < best) { best = distance; owner = region.zone_key; }
                }
                return owner;
            }
            // Without artwork, points off the continent (negative distance) belong to no zone, and
            // every other point goes to the nearest seed.
            if (AdventureContinentField.Distance(point, map) < 0f) return null;
            float nearest = float.MaxValue;
            string? selected = null;
            foreach (AdventureRegionArtwork region in map.regions)
            {
                float distance = (point - AdventureTerritoryField.Seed(region)).sqrMagnitude;
                if (distance >= nearest) continue;
                nearest = distance; selected = region.zone_key;
            }
            return selected;
        }

        /// <summary>
        /// bounds is read as xMin, yMin, xMax, yMax in plot space.
        /// </summary>
        internal static bool Contains(AdventureMapPresentationData map, float[] bounds, string? path, Vector2 point)
        {
            Sprite? sprite = Sprite(path);
            Rect target = IllustrationRect(map, bounds, sprite);
            if (!target.Contains(point)) return false;
            // A region without a loadable sprite counts as its whole fitted rect.
            if (sprite == null) return true;
            if (!outlines.TryGetValue(sprite, out List<Vector2[]> loops))
            {
                loops = new List<Vector2[]>();
                var source = new List<Vector2>();
                for (int index = 0; index < sprite.GetPhysicsShapeCount(); index++)
                {
                    sprite.GetPhysicsShape(index, source);
                    var loop = new Vector2[source.Count];
                    // Physics-shape vertices are in units around the pivot. Multiplying by
                    // pixelsPerUnit and adding the pivot gives pixels from the rect corner, and
                    // dividing by the rect size gives 0..1. With 100 pixels per unit, pivot (256,
                    // 256) and a 512×512 rect, vertex (-2.56, 0) maps to (0, 0.5).
                    for (int vertex = 0; vertex < source.Count; vertex++)
                        loop[vertex] = new Vector2(
                            (source[vertex].x * sprite.pixelsPerUnit + sprite.pivot.x) / sprite.rect.width,
                            (source[vertex].y * sprite.pixelsPerUnit + sprite.pivot.y) / sprite.rect.height);
                    loops.Add(loop);
                }
                outlines[sprite] = loops;
            }
            Vector2 normalized = new Vector2((point.x - target.xMin) / target.width, (point.y - target.yMin) / target.height);
            // A sprite with no physics shape accepts its whole fitted rect.
            if (loops.Count == 0) return true;
            foreach (Vector2[] loop in loops)
                if (InPolygon(loop, normalized)) return true;
            return false;
        }

        private static Sprite? Sprite(string? path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (!sprites.TryGetValue(path!, out Sprite? sprite) || sprite == null)
            {
                sprite = ClientContent.Load<Sprite>(path!);
                sprites[path!] = sprite;
            }
            return sprite;
        }

        public static Rect IllustrationRect(AdventureMapPresentationData map, string zoneKey)
        {
            if (map?.spriteMapField != null)
                return map.spriteMapField.Zone(zoneKey)?.mapRect ?? map.spriteMapField.bossRect;
            AdventureRegionArtwork? region = map?.Region(zoneKey);
            // An unknown key other than the boss gets a 0.2 × 0.2 rect centred on the plot.
            if (region == null) return zoneKey == "__daily_boss__" && map != null ? IllustrationRect(map, map.boss_art_bounds, null) : new Rect(0.4f,0.4f,0.2f,0.2f);
            return IllustrationRect(map!, region.bounds, Sprite(region.illustration));
        }

        public static Rect FocusRect(AdventureMapPresentationData map, string zoneKey)
        {
            if (map?.spriteMapField != null) return map.spriteMapField.FocusBounds(zoneKey);
            if (map?.tilemapField is AdventureTilemapField tilemap) return tilemap.FocusBounds(zoneKey);
            Rect art = IllustrationRect(map!, zoneKey);
            AdventureRegionArtwork? region = map?.Region(zoneKey);
            // The safe crop is preferred over the plain focus crop; both are x, y, width, height
            // fractions of the art rect.
            float[]? crop = region?.focus_safe_crop ?? region?.focus_crop;
            if (crop == null && zoneKey == "__daily_boss__") crop = new[] { 0.04f, 0.025f, 0.92f, 0.95f };
            if (!ValidCrop(crop)) return art;
            return new Rect(art.xMin + crop![0] * art.width, art.yMin + crop[1] * art.height,
                art.width * crop[2], art.height * crop[3]);
        }

        /// <summary>
        /// Crops are x, y, width, height fractions; the 1.0001 limit lets through data that should
        /// end exactly at the edge but is off by rounding.
        /// </summary>
        internal static bool ValidCrop(float[]? crop) =>
            crop != null && crop.Length == 4 && !float.IsNaN(crop[0]) && !float.IsNaN(crop[1]) &&
            !float.IsNaN(crop[2]) && !float.IsNaN(crop[3]) && crop[0] >= 0f && crop[1] >= 0f &&
            crop[2] > 0f && crop[3] > 0f && crop[0] + crop[2] <= 1.0001f && crop[1] + crop[3] <= 1.0001f;

        public static Rect LandmarkRect(AdventureMapPresentationData map, string zoneKey)
        {
            Rect art = IllustrationRect(map, zoneKey);
            float[]? crop = map?.Region(zoneKey)?.landmark_foreground;
            if (!ValidCrop(crop)) return art;
            return new Rect(art.xMin + crop![0] * art.width, art.yMin + crop[1] * art.height,
                art.width * crop[2], art.height * crop[3]);
        }

        private static Rect IllustrationRect(AdventureMapPresentationData map, float[] bounds, Sprite? sprite)
        {
            Rect requested = new Rect(bounds[0], bounds[1], bounds[2] - bounds[0], bounds[3] - bounds[1]);
            if (sprite == null) return requested;
            float artAspect = sprite.rect.width / sprite.rect.height;
            // Fits the art inside the requested rect at the sprite's aspect, centred, with
            // plot_aspect converting normalized width into height units. With bounds 0.1, 0.2,
            // 0.5, 0.6, plot_aspect 2 and square art, the rendered aspect of 2 exceeds 1. Width
            // therefore shrinks to 0.4 × 1 / 2 = 0.2, and the rect spans x 0.2 to 0.4.
            float renderedAspect = requested.width * map.plot_aspect / requested.height;
            Vector2 size = requested.size;
            if (renderedAspect > artAspect) size.x = size.y * artAspect / map.plot_aspect;
            else size.y = size.x * map.plot_aspect / artAspect;
            return new Rect(requested.center - size * 0.5f, size);
        }

        private static bool InPolygon(Vector2[] polygon, Vector2 point)
        {
            bool inside = false;
            for (int index = 0, previous = polygon.Length - 1; index < polygon.Length; previous = index++)
            {
                Vector2 a = polygon[index];
                Vector2 b = polygon[previous];
                // Even-odd ray cast toward +x; the straddle test skips horizontal edges, so the
                // division never has a zero divisor.
                if (a.y > point.y != b.y > point.y && point.x < (b.x - a.x) * (point.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            return inside;
        }
    }
}
