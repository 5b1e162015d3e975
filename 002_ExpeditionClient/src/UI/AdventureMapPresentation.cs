/*
 * Loads each map's presentation JSON from content resources, validates it against the zone catalog
 * and caches it. It can replace the result with a layout from a sprite map or a tilemap.
 * Serializable classes hold the region, boss, coast, terrain and trail records that JsonUtility
 * fills. AdventureMapPresentation keeps two static caches keyed by map key: the parsed JSON and
 * the built layout, which is rebuilt whenever its signature changes. Its helpers return a
 * null-safe position or caption, falling back to catalog values when no valid presentation exists.
 * AdventureMapTrailGraphic turns trail points, given as fractions of its rect, into evenly spaced
 * dots along smooth curves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Expedition.Client.UI
{
[Serializable]
public sealed class AdventureRegionArtwork
{
    public string zone_key, illustration, biome;
    public float[] bounds, position, caption_bounds, edge_blend, landmark_crop;
    public float[] landmark_foreground, alpha_remap, focus_crop, focus_safe_crop, terrain_tint, geographic_heading;
    public float[] visual_size, visual_offset;
    /// <summary>
    /// True only when the zone key is set, the illustration sits under the regions folder with no
    /// "..", and bounds, position and caption bounds pass the MapTime checks; the other arrays are
    /// not checked here.
    /// </summary>
    public bool IsValid
    {
        get
        {
            return !string.IsNullOrWhiteSpace(zone_key) &&
                !string.IsNullOrWhiteSpace(illustration) && illustration.StartsWith("QuaveZo/Art/Maps/Regions/", StringComparison.Ordinal) &&
                !illustration.Contains("..") && MapTime.ValidBounds(bounds) && MapTime.ValidPosition(position) && MapTime.ValidBounds(caption_bounds);
        }
    }
}
/// <summary>
/// Points are a flat list of x,y pairs, so {0.1, 0.2, 0.5, 0.6} is two points.
/// </summary>
[Serializable] public sealed class AdventureTrailArtwork { public float[] points; }
[Serializable]
public sealed class AdventureMapPresentationData
{
    public string map_key, ocean, foundation, atlas_scenery, tilemap, sprite_map;
    /// <summary>
    /// NonSerialized, so JsonUtility never fills these; tilemapField being null also changes which
    /// checks IsValidFor applies.
    /// </summary>
    [NonSerialized] public AdventureTilemapField tilemapField;
    [NonSerialized] public AdventureSpriteMapConfiguration spriteMapField;
    public AdventureCoastDetail[] coast_details;
    public bool illustrated_atlas;
    public float plot_aspect;
    public AdventureTerrainPalette terrain;
    public AdventureRegionArtwork[] regions;
    public AdventureBossRegionArtwork[] boss_regions;
    public AdventureTrailArtwork[] trails;
    public float[] boss_art_bounds, boss_caption_bounds, next_town_position;
    public float minimum_plot_width;

    /// <summary>
    /// Linear scan that returns the first entry with a matching key, or null when none matches or
    /// regions is null; unlike BossRegion it does not check IsValid.
    /// </summary>
    public AdventureRegionArtwork Region(string key)
    {
        foreach (var region in regions ?? new AdventureRegionArtwork[0]) if (region != null && region.zone_key == key) return region;
        return null;
    }
    public AdventureBossRegionArtwork BossRegion(string key)
    {
        // Invalid entries with a matching key are skipped and the scan goes on, so a later valid
        // duplicate can still be returned.
        foreach (var region in boss_regions ?? Array.Empty<AdventureBossRegionArtwork>())
            if (region != null && region.boss_key == key && region.IsValid) return region;
        return null;
    }
    public bool IsValidFor(AdventureZoneCatalog catalog)
    {
        // An illustrated atlas without a tilemap field must use a foundation under ReferenceAtlas
        // and a plot aspect from 1 to 3; NaN is rejected separately because every comparison with
        // NaN is false.
        bool illustratedOceanOnly = illustrated_atlas && tilemapField == null;
        if (illustratedOceanOnly && (foundation == null || !foundation.StartsWith("QuaveZo/Art/Maps/Regions/ReferenceAtlas/", StringComparison.Ordinal) ||
            foundation.Contains("..") || float.IsNaN(plot_aspect) || plot_aspect < 1f || plot_aspect > 3f)) return false;
        // Requires one region per catalog zone by count, plus valid boss art, boss caption and
        // next-town values.
        if (catalog == null || map_key != catalog.map_key || string.IsNullOrWhiteSpace(ocean) || !ocean.StartsWith("QuaveZo/Art/Maps/", StringComparison.Ordinal) ||
            ocean.Contains("..") || regions == null || catalog.zones == null || regions.Length != catalog.zones.Length ||
            !MapTime.ValidBounds(boss_art_bounds) || !MapTime.ValidBounds(boss_caption_bounds) || !MapTime.ValidPosition(next_town_position)) return false;
        var keys = new System.Collections.Generic.HashSet<string>();
        // keys.Add fails on a duplicate zone key, and every key must resolve through
        // catalog.ForKey, so with equal counts each region names a distinct catalog key.
        foreach (var region in regions) if (region == null || !region.IsValid || !keys.Add(region.zone_key) || catalog.ForKey(region.zone_key) == null) return false;
        // A missing trails array counts as no trails, but any null trail fails the whole
        // presentation.
        foreach (var trail in trails ?? new AdventureTrailArtwork[0])
        {
            // At least two points and an even count, so every x has a matching y.
            if (trail == null || trail.points == null || trail.points.Length < 4 || trail.points.Length % 2 != 0) return false;
            for (int i = 0; i < trail.points.Length; i += 2) if (!MapTime.ValidPosition(new[] { trail.points[i], trail.points[i + 1] })) return false;
        }
        return true;
    }
}
[Serializable]
public sealed class AdventureCoastDetail
{
    public float x, y, width;
    public int tile;
    public bool flip;
}
[Serializable]
public sealed class AdventureBossRegionArtwork
{
    public string boss_key, illustration, biome;
    public float[] portrait_bounds;
    public bool IsValid { get { return !string.IsNullOrWhiteSpace(boss_key) &&
        illustration != null && illustration.StartsWith("QuaveZo/Art/Maps/Regions/", StringComparison.Ordinal) && !illustration.Contains(".."); } }
}
[Serializable]
public sealed class AdventureTerrainPalette
{
    public string ground = "QuaveZo/Art/Maps/Terrain/neutral_ground";
    public string foothills = "QuaveZo/Art/Maps/Terrain/foothills";
    public string treeline = "QuaveZo/Art/Maps/Terrain/treeline";
    public static string Resource(string value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value) || !value.StartsWith("QuaveZo/Art/Maps/Terrain/", StringComparison.Ordinal) || value.Contains("..")) return "QuaveZo/Art/Maps/Terrain/" + fallback;
        return value;
    }
}
public static class AdventureMapPresentation
{
    /// <summary>
    /// Stores null results too, so a missing or unparsable file is not loaded again for that map
    /// key.
    /// </summary>
    private static readonly Dictionary<string, AdventureMapPresentationData> loaded = new Dictionary<string, AdventureMapPresentationData>();
    private static readonly Dictionary<string, AdventureMapPlacement.CachedLayout> layouts = new Dictionary<string, AdventureMapPlacement.CachedLayout>();
    public static AdventureMapPresentationData For(AdventureZoneCatalog catalog)
    {
        if (catalog == null || string.IsNullOrWhiteSpace(catalog.map_key)) return null;
        // Only letters, digits and underscores go into the resource path: "north_1" passes, while
        // "a/b" returns null.
        foreach (var c in catalog.map_key) if (!char.IsLetterOrDigit(c) && c != '_') return null;
        if (!loaded.TryGetValue(catalog.map_key, out var data))
        {
            var text = Expedition.Client.Core.ClientContent.Load<TextAsset>("QuaveZo/MapPresentation/" + catalog.map_key);
            // A JSON parse that throws ArgumentException is cached as null data instead of
            // propagating.
            try { data = text != null ? JsonUtility.FromJson<AdventureMapPresentationData>(text.text) : null; } catch (ArgumentException) { data = null; }
            loaded[catalog.map_key] = data;
        }
        var signature = AdventureMapPlacement.Signature(catalog);
        if (signature == null) return null;
        var tilemapValue = data != null ? data.tilemap : null;
        var spriteMapValue = data != null ? data.sprite_map : null;
        var resourceSprites = !string.IsNullOrEmpty(spriteMapValue) && spriteMapValue.StartsWith("QuaveZo/MapPresentation/ReferenceSpriteMap/", StringComparison.Ordinal) && !spriteMapValue.Contains("..")
            ? Expedition.Client.Core.ClientContent.Load<AdventureSpriteMapConfiguration>(spriteMapValue) : null;
        // Adds the tilemap path, the sprite-map path and the loaded sprite asset's id ("0" when
        // none) to the signature, so a change to any of them rebuilds the cached layout.
        signature = signature + "|" + tilemapValue + "|" + spriteMapValue + "|" + (resourceSprites != null ? resourceSprites.GetEntityId().ToString() : "0");
        if (!layouts.TryGetValue(catalog.map_key, out var cached) || cached.Signature != signature)
        {
            // The catalog-based placement is the baseline. A valid sprite-map path takes
            // precedence over the tilemap, and a null from its Presentation keeps the baseline.
            var result = AdventureMapPlacement.Create(catalog, data);
            if (!string.IsNullOrEmpty(spriteMapValue) && spriteMapValue.StartsWith("QuaveZo/MapPresentation/ReferenceSpriteMap/", StringComparison.Ordinal) && !spriteMapValue.Contains(".."))
            {
                result = resourceSprites != null ? resourceSprites.Presentation(catalog, data) ?? result : result;
            }
            else if (!string.IsNullOrEmpty(tilemapValue) && tilemapValue.StartsWith("QuaveZo/MapPresentation/Tilemap/", StringComparison.Ordinal) && !tilemapValue.Contains(".."))
            {
                var tilemapText = Expedition.Client.Core.ClientContent.Load<TextAsset>(tilemapValue);
                if (tilemapText != null)
                {
                    var settings = JsonUtility.FromJson<AdventureTilemapSettings>(tilemapText.text);
                    result = new AdventureTilemapField(catalog, settings).Presentation(catalog, data);
                    // The tilemap path is written onto the generated result.
                    result.tilemap = tilemapValue;
                }
            }
            cached = new AdventureMapPlacement.CachedLayout(signature, result);
            layouts[catalog.map_key] = cached;
        }
        // Validation runs on every call, even on a cache hit, so an invalid layout stays cached
        // but callers receive null and use their fallbacks.
        return cached.Data.IsValidFor(catalog) ? cached.Data : null;
    }
    /// <summary>
    /// Uses the catalog zone position when there is no valid presentation or no region for the key.
    /// </summary>
    public static float[] ZonePosition(AdventureZoneCatalog catalog, AdventureZoneDefinition zone) { var data = For(catalog); return data?.Region(zone.key)?.position ?? zone.position; }
    public static float[] BossCaption(AdventureZoneCatalog catalog, DailyBossDestination boss) { var data = For(catalog); var value = data?.boss_caption_bounds; return value ?? (boss != null ? boss.caption_bounds : null); }
    public static float[] NextTownPosition(AdventureZoneCatalog catalog) { var data = For(catalog); return data?.next_town_position ?? catalog.next_town.position; }
}
[RequireComponent(typeof(CanvasRenderer))]
public sealed class AdventureMapTrailGraphic : UnityEngine.UI.MaskableGraphic
{
    private AdventureTrailArtwork[] trails;
    /// <summary>
    /// Marking the vertices dirty makes the UI system call OnPopulateMesh again with the new
    /// trails.
    /// </summary>
    public void Render(AdventureTrailArtwork[] value) { trails = value; SetVerticesDirty(); }
    protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper mesh)
    {
        mesh.Clear(); var area = rectTransform.rect;
        foreach (var trail in trails ?? new AdventureTrailArtwork[0])
        {
            // The distance since the last dot carries across the segments of one trail and resets
            // only when a new trail begins.
            int count = trail.points.Length / 2; float travelled = 0f;
            var previous = Point(trail.points, 0, area);
            for (int segment = 0; segment < count - 1; segment++)
            {
                // Catmull-Rom control points, with the first and last points repeated at the ends
                // so that the curve starts and ends on real points.
                Vector2 p0 = Point(trail.points, Mathf.Max(0, segment - 1), area), p1 = Point(trail.points, segment, area);
                Vector2 p2 = Point(trail.points, segment + 1, area), p3 = Point(trail.points, Mathf.Min(count - 1, segment + 2), area);
                // Each segment is split into 36 straight steps. A dot is placed once the summed
                // step length reaches 14 units, which gives spacing of about 14 units whatever the
                // segment lengths.
                for (int sample = 1; sample <= 36; sample++)
                {
                    float t = sample / 36f;
                    var point = 0.5f * (2f * p1 + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t * t + (-p0 + 3f * p1 - 3f * p2 + p3) * t * t * t);
                    travelled += Vector2.Distance(previous, point);
                    if (travelled >= 14f)
                    {
                        // Three stacked dots: a translucent dark halo, an orange body and a small
                        // highlight offset up and to the left.
                        Dot(mesh, point, 4.1f, new Color(0.53f, 0.24f, 0.055f, 0.58f));
                        Dot(mesh, point, 2.5f, new Color(1f, 0.70f, 0.23f));
                        Dot(mesh, point + new Vector2(-0.45f, 0.65f), 1.2f, new Color(1f, 0.97f, 0.74f));
                        travelled = 0f;
                    }
                    previous = point;
                }
            }
        }
    }
    /// <summary>
    /// Maps normalized coordinates into the rect: (0.5, 0.25) in a rect with min (-100, -50) and
    /// size (200, 100) gives (0, -25).
    /// </summary>
    private static Vector2 Point(float[] values, int index, Rect area) { return area.min + Vector2.Scale(new Vector2(values[index * 2], values[index * 2 + 1]), area.size); }
    private static void Dot(UnityEngine.UI.VertexHelper mesh, Vector2 center, float radius, Color tint)
    {
        // A triangle fan of a center vertex and 11 rim vertices, where the first and last rim
        // vertices coincide to close the circle into 10 triangles.
        int start = mesh.currentVertCount; mesh.AddVert(center, tint, Vector2.zero);
        for (int i = 0; i <= 10; i++)
        {
            float angle = i * Mathf.PI * 2f / 10f;
            mesh.AddVert(center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius, tint, Vector2.zero);
            if (i > 0) mesh.AddTriangle(start, start + i, start + i + 1);
        }
    }
}
}
