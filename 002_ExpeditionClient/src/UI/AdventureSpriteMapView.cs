/*
 * Builds and updates a layered UI map from a sprite map configuration: a full-size reference
 * illustration, a neutral boss backing clipped by a feathered mask, one hidden landmark image per
 * regular zone, and a slot for the daily boss artwork. Render rebuilds the whole hierarchy only
 * when the configuration object changes. After that it swaps the boss visual only when the boss
 * key or artwork UV differs from the pair it last applied. Every image draws through a map shader
 * material: Bind sets its source UV, map rectangle and territory mask, and SyncRenderingMaterial
 * copies them to the material actually used for rendering. Appearance, called after Render, dims
 * and reveals layers for focus and claim state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    public sealed class AdventureSpriteMapView : MonoBehaviour
    {
        /// <summary>
        /// Width in pixels of every mask made by Mask; the height follows config.aspect, so aspect
        /// 1.5 gives 512 by 341.
        /// </summary>
        const int TextureWidth = 512;
        /// <summary>
        /// Focus value that Appearance treats as the daily boss rather than as a regular zone key.
        /// </summary>
        const string DailyBossWorldId = "__daily_boss__";

        /// <summary>
        /// Landmark images by zone key, filled by Build; Appearance shows or hides each one.
        /// </summary>
        readonly Dictionary<string, Image> regular = new Dictionary<string, Image>();
        /// <summary>
        /// Materials and textures created by this view; they are marked DontSave, so Clear destroys
        /// them explicitly.
        /// </summary>
        readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        AdventureSpriteMapConfiguration config;
        Image foundation, backing, bossPicture;
        RectTransform bossSlot;
        Texture2D bossMask, registeredBossMask;
        /// <summary>
        /// bossKey, bossArtworkUV and bossBound record the last boss state Render applied, so a
        /// repeat call with the same state can return early.
        /// </summary>
        string bossKey;
        Vector4 bossArtworkUV;
        bool bossBound;

        public int FoundationBuildCount { get; private set; }
        public int BossSwapCount { get; private set; }
        public IReadOnlyDictionary<string, Image> RegularZones => regular;
        public Image ActiveBossVisual => bossPicture;
        public Image Foundation => foundation;
        public Texture2D RegisteredBossMask => registeredBossMask;
        public void Render(AdventureMapPresentationData map, AdventureZoneCatalog catalog)
        {
            // Compared by reference, so editing the same configuration object in place does not
            // trigger a rebuild.
            if (config != map.spriteMapField) Build(map.spriteMapField);
            // A daily boss without encounter details gives a null key, the same as no boss.
            var beaconKey = catalog.daily_boss?.HasEncounterDetails == true
                ? catalog.daily_boss.boss_key
                : null;
            var boss = config.Boss(beaconKey);
            // Only reference-aligned boss artwork takes a sub-rectangle from the configuration;
            // other artwork uses the full 0,0,1,1 range.
            var artworkUV = boss != null && boss.referenceAligned
                ? config.BossArtworkUVFor(beaconKey)
                : new Vector4(0, 0, 1, 1);
            // Clear resets bossBound, so the first Render after a rebuild always applies the boss.
            if (bossBound && bossKey == beaconKey && bossArtworkUV == artworkUV) return;

            bossBound = true;
            bossKey = beaconKey;
            bossArtworkUV = artworkUV;
            // The neutral backing shows only when one is configured and no reference-aligned boss
            // covers its territory.
            backing.gameObject.SetActive(config.bossBacking != null &&
                (boss == null || !boss.referenceAligned));
            bossPicture.gameObject.SetActive(boss?.artwork != null);
            if (boss != null)
            {
                // Reference-aligned artwork needs the mask built from the visual territory;
                // clearing bossBound before throwing keeps the next Render from returning early on
                // this half-applied state.
                if (boss.referenceAligned && registeredBossMask == null)
                {
                    bossPicture.gameObject.SetActive(false);
                    bossBound = false;
                    throw new InvalidOperationException(
                        "Registered boss artwork requires a foundation and visual territory.");
                }
                bossPicture.sprite = boss.artwork;
                Place(bossSlot, boss.mapRect);
                // Reference-aligned artwork stretches to exactly fill the map rectangle so it
                // lines up with the foundation; other artwork keeps its aspect.
                bossPicture.preserveAspect = !boss.referenceAligned;
                Bind(bossPicture, boss.mapRect,
                    boss.referenceAligned ? registeredBossMask : null);
                // Must come after Bind, which resets _ArtworkUV to the full range, and needs a
                // second sync because Bind already copied the reset value.
                bossPicture.material.SetVector("_ArtworkUV", artworkUV);
                SyncRenderingMaterial(bossPicture);
            }
            BossSwapCount++;
        }

        void Build(AdventureSpriteMapConfiguration value)
        {
            // Unity's Destroy is deferred to the end of the frame, so the old children briefly
            // exist alongside the new ones.
            Clear();
            config = value;
            var root = (RectTransform)transform;
            // Groups are created in draw order (foundation, terrain backing, regular zones, boss
            // slot), so later groups render on top.
            var foundationRoot = Group("Foundation", root);
            var coastline = Group("OceanContinentCoastline", foundationRoot);
            foundation = Picture("ReferenceIllustration", coastline, config.foundation,
                new Rect(0, 0, 1, 1));
            Bind(foundation, new Rect(0, 0, 1, 1), null);
            foundation.material.SetFloat("_EdgeFade", 0.025f);
            SyncRenderingMaterial(foundation);
            var terrainRoot = Group("TerrainComposer", root);
            var transitionRoot = Group("TransitionLayer", terrainRoot);
            backing = Picture("NeutralBossBacking", transitionRoot, config.bossBacking,
                new Rect(0, 0, 1, 1));
            if (config.bossBacking != null)
            {
                // The backing mask feathers .015 normalized units to each side of the boss
                // territory edge.
                bossMask = Mask(config.bossTerritory, .015f);
                Bind(backing, new Rect(0, 0, 1, 1), bossMask);
            }
            // The registered mask needs the foundation sprite for its size and at least three
            // points to form a polygon; without it, Render throws for reference-aligned bosses.
            if (config.foundation != null && config.VisualBossTerritory != null &&
                config.VisualBossTerritory.Length >= 3)
                registeredBossMask = RegisteredMask(config.VisualBossTerritory,
                    config.foundation);
            backing.gameObject.SetActive(false);
            var regularRoot = Group("RegularZoneSlots", root);
            foreach (var zone in config.regularZones)
            {
                var area = Group(zone.key, regularRoot);
                Place(area, zone.mapRect);
                var picture = Picture("LandmarkSprite", area, zone.artwork,
                    new Rect(0, 0, 1, 1));
                Bind(picture, zone.mapRect, Mask(zone.territory, zone.feather));
                // Dictionary.Add throws on a duplicate zone key, which stops the build partway.
                regular.Add(zone.key, picture);
                picture.gameObject.SetActive(false);
            }
            bossSlot = Group("DailyBossSlot", root);
            // Created without a sprite or binding; Render binds it once a boss is known, and
            // Appearance leaves its material alone until then.
            bossPicture = Picture("ActiveBossZoneVisual", bossSlot, null,
                new Rect(0, 0, 1, 1));
            FoundationBuildCount++;
        }

        /// <summary>
        /// SetParent with false keeps the local layout instead of preserving world position, and
        /// Place then stretches the rect over its parent.
        /// </summary>
        static RectTransform Group(string name, Transform parent)
        {
            var rect = new GameObject(name, typeof(RectTransform))
                .GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            Place(rect, new Rect(0, 0, 1, 1));
            return rect;
        }

        /// <summary>
        /// Anchors the rect to a normalized area of its parent with zero offsets, so area (0.2,
        /// 0.3, 0.1, 0.1) becomes anchors (0.2, 0.3) to (0.3, 0.4) and scales with the parent.
        /// </summary>
        static void Place(RectTransform rect, Rect area)
        {
            rect.anchorMin = area.min;
            rect.anchorMax = area.max;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Images ignore raycasts so the map layers never block pointer input, and they draw the
        /// sprite's rectangle rather than its tight mesh.
        /// </summary>
        static Image Picture(string name, Transform parent, Sprite sprite, Rect area)
        {
            var image = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer),
                typeof(Image)).GetComponent<Image>();
            image.transform.SetParent(parent, false);
            Place(image.rectTransform, area);
            image.sprite = sprite;
            image.raycastTarget = false;
            image.useSpriteMesh = false;
            return image;
        }

        /// <summary>
        /// Reuses the image's material when it already has the expected shader, otherwise creates
        /// and tracks a new one. It then writes the sprite's atlas UV, the map rectangle, a reset
        /// artwork UV and the optional mask.
        /// </summary>
        void Bind(Image image, Rect area, Texture2D mask)
        {
            var material = image.material;
            if (material == null || material.shader.name !=
                "FenvoVio/ReferenceMapSprite")
            {
                var shader = Core.ClientContent.Load<Shader>(
                    "QuaveZo/MapPresentation/ReferenceMapSprite");
                if (shader == null) throw new InvalidOperationException("The map shader is not loaded.");
                material = new Material(shader)
                {
                    hideFlags = HideFlags.DontSave
                };
                owned.Add(material);
                image.material = material;
            }
            // Outer UV holds min and max corners and is stored as origin plus size, so (0.25, 0,
            // 0.75, 0.5) becomes (0.25, 0, 0.5, 0.5).
            var source = image.sprite != null
                ? UnityEngine.Sprites.DataUtility.GetOuterUV(image.sprite)
                : new Vector4(0, 0, 1, 1);
            material.SetVector("_SourceUV", new Vector4(
                source.x, source.y, source.z - source.x, source.w - source.y));
            material.SetVector("_MapRect",
                new Vector4(area.x, area.y, area.width, area.height));
            material.SetVector("_ArtworkUV", new Vector4(0, 0, 1, 1));
            material.SetTexture("_TerritoryMask", mask != null ? mask : Texture2D.whiteTexture);
            material.SetFloat("_UseMask", mask != null ? 1 : 0);
            SyncRenderingMaterial(image);
        }

        /// <summary>
        /// Unity UI may render with a substitute material, for example under a stencil mask. Only
        /// the properties listed here are copied to it, so a new shader property must be added here
        /// too.
        /// </summary>
        static void SyncRenderingMaterial(Image image)
        {
            var source = image.material;
            var destination = image.materialForRendering;
            if (destination == source) return;
            foreach (var property in new[] { "_SourceUV", "_ArtworkUV", "_MapRect" })
                destination.SetVector(property, source.GetVector(property));
            destination.SetTexture("_TerritoryMask",
                source.GetTexture("_TerritoryMask"));
            destination.SetFloat("_UseMask", source.GetFloat("_UseMask"));
            destination.SetFloat("_EdgeFade", source.GetFloat("_EdgeFade"));
            destination.SetFloat("_Saturation",
                source.GetFloat("_Saturation"));
            destination.SetFloat("_ZoomFilter",
                source.GetFloat("_ZoomFilter"));
        }

        /// <summary>
        /// Rasterizes a polygon in normalized map coordinates into an alpha mask. Each pixel centre
        /// gets its distance to the nearest edge, made positive inside, and is smoothstepped across
        /// twice the feather width.
        /// </summary>
        Texture2D Mask(Vector2[] polygon, float feather)
        {
            var height = Mathf.RoundToInt(TextureWidth / config.aspect);
            var pixels = new Color32[TextureWidth * height];
            for (var y = 0; y < height; y++)
            for (var x = 0; x < TextureWidth; x++)
            {
                // Coordinates run 0..1 on both axes, so distances are in normalized units and x
                // and y are not scaled equally when the aspect is not 1.
                var p = new Vector2((x + .5f) / TextureWidth, (y + .5f) / height);
                var distance = float.PositiveInfinity;
                // j trails i and starts at the last vertex, so the closing edge from the last
                // point to the first is included.
                for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
                {
                    var a = polygon[j];
                    var segment = polygon[i] - a;
                    // The projection onto the segment is clamped to its endpoints, and the 1e-6
                    // floor avoids a zero divisor when two points repeat.
                    var pointT = Mathf.Clamp01(Vector2.Dot(p - a, segment) /
                        Mathf.Max(1e-6f, segment.sqrMagnitude));
                    distance = Mathf.Min(distance,
                        Vector2.Distance(p, a + segment * pointT));
                }
                var signed = AdventureSpriteMapConfiguration.Inside(polygon, p) ?
                    distance : -distance;
                // The edge gives 0.5, full coverage is reached feather inside, and zero feather
                // outside. With feather .015, a pixel .0075 inside maps to 0.75 and smoothsteps to
                // about 0.84, alpha 215.
                var coverage = Mathf.SmoothStep(0, 1,
                    Mathf.InverseLerp(-feather, feather, signed));
                pixels[(y * TextureWidth) + x] = new Color32(255, 255, 255,
                    (byte)Mathf.RoundToInt(coverage * 255));
            }
            // Linear and without mipmaps; Apply with true drops the CPU copy, so the pixels cannot
            // be read back afterwards.
            var result = new Texture2D(TextureWidth, height, TextureFormat.RGBA32, false, true)
            {
                name = "TerritoryMask",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave
            };
            result.SetPixels32(pixels);
            result.Apply(false, true);
            owned.Add(result);
            return result;
        }

        /// <summary>
        /// Builds a mask at the foundation sprite's pixel size that is transparent outside the
        /// polygon and fades in from its outline, for boss artwork aligned with the reference
        /// illustration.
        /// </summary>
        Texture2D RegisteredMask(Vector2[] polygon, Sprite source)
        {
            int width = Mathf.Max(1,
                Mathf.RoundToInt(source.rect.width));
            int height = Mathf.Max(1,
                Mathf.RoundToInt(source.rect.height));
            // The polygon is scaled to sprite pixels. bounds gathers the minimum corner and origin
            // the maximum; their starting values clamp the box to the texture.
            var coastline = new Vector2[polygon.Length];
            var bounds = new Vector2(width, height);
            var origin = Vector2.zero;
            for (int i = 0; i < polygon.Length; i++)
            {
                coastline[i] = new Vector2(polygon[i].x * width,
                    polygon[i].y * height);
                bounds = Vector2.Min(bounds, coastline[i]);
                origin = Vector2.Max(origin, coastline[i]);
            }
            var pixels = new Color32[width * height];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(255, 255, 255, 0);
            int left = Mathf.Clamp(Mathf.FloorToInt(bounds.x), 0, width);
            int right = Mathf.Clamp(Mathf.CeilToInt(origin.x), 0, width);
            int bottom = Mathf.Clamp(Mathf.FloorToInt(bounds.y), 0, height);
            int top = Mathf.Clamp(Mathf.CeilToInt(origin.y), 0, height);
            for (int y = bottom; y < top; y++)
            for (int x = left; x < right; x++)
            {
                var pixel = new Vector2(x + .5f, y + .5f);
                // The inside test uses the normalized polygon, while the distance uses the
                // pixel-space copy, so the feather is measured in source pixels.
                if (!AdventureSpriteMapConfiguration.Inside(polygon,
                    new Vector2(pixel.x / width, pixel.y / height))) continue;
                var distance = float.PositiveInfinity;
                for (int i = 0, j = coastline.Length - 1;
                     i < coastline.Length; j = i++)
                {
                    var a = coastline[j];
                    var segment = coastline[i] - a;
                    var t = Mathf.Clamp01(Vector2.Dot(pixel - a, segment) /
                        Mathf.Max(1e-6f, segment.sqrMagnitude));
                    distance = Mathf.Min(distance,
                        Vector2.Distance(pixel, a + segment * t));
                }
                // Feather over six source pixels inside the coastline.
                float coverage = Mathf.SmoothStep(0, 1, Mathf.Clamp01(distance / 6));
                pixels[y * width + x] = new Color32(255, 255, 255,
                    (byte)Mathf.RoundToInt(coverage * 255));
            }
            var result = new Texture2D(width, height, TextureFormat.RGBA32, false, true)
            {
                name = "RegisteredBossTerritoryMask",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave
            };
            result.SetPixels32(pixels, 0);
            result.Apply(false, true);
            owned.Add(result);
            return result;
        }

        /// <summary>
        /// Does nothing before Render has built the view. With no focus every layer is at full
        /// brightness; otherwise unfocused layers fade toward .62 as amount goes from 0 to 1, so
        /// amount 0.5 gives 0.81.
        /// </summary>
        public void Appearance(AdventureZoneCatalog catalog, string focus,
            float amount)
        {
            if (foundation == null) return;
            float unfocused = focus == null ? 1f : Mathf.Lerp(1f, .62f, amount);
            backing.color = foundation.color =
                new Color(unfocused, unfocused, unfocused);
            // Inactive is an ordinary claim state on the existing artwork.
            foreach (var pair in regular)
            {
                // Claimed means the catalog entry exists and its active flag is false; a null
                // catalog or a missing entry counts as unclaimed.
                bool claim = catalog?.ForKey(pair.Key)?.active == false;
                // The small threshold hides a focused zone once its fade has effectively reached
                // zero.
                bool focused = pair.Key == focus && amount > 0.001f;
                float brightness = claim ? 0.84f : 1f;
                // A claimed zone beside a fully applied focus ends at .84 × .62, about 0.52.
                if (focus != null && pair.Key != focus) brightness *= unfocused;
                var image = pair.Value;
                image.gameObject.SetActive(claim || focused);
                // Hidden images keep their previous material values; only visible ones are
                // updated.
                if (image.gameObject.activeSelf)
                {
                    // Claimed zones stay opaque, while an unclaimed focused zone uses amount as
                    // alpha and fades in with the focus.
                    image.color = new Color(brightness, brightness, brightness,
                        claim ? 1f : amount);
                    image.material.SetFloat("_Saturation", claim ? .85f : 1f);
                    image.material.SetFloat("_ZoomFilter", focused ? 1f : 0);
                    SyncRenderingMaterial(image);
                }
            }
            bool daily = focus == DailyBossWorldId;
            float multiplier = focus == null || daily ? 1 : unfocused;
            bossPicture.color = new Color(multiplier, multiplier, multiplier);
            if (bossPicture.sprite != null)
            {
                bossPicture.material.SetFloat("_ZoomFilter", daily ? amount : 0);
                SyncRenderingMaterial(bossPicture);
            }
        }

        /// <summary>
        /// Destroys tracked assets and all children and forgets the boss binding; the configuration
        /// reference is kept.
        /// </summary>
        void Clear()
        {
            foreach (var item in owned) if (item != null) Destroy(item);
            owned.Clear();
            regular.Clear();
            bossMask = null;
            registeredBossMask = null;
            for (int i = transform.childCount - 1; i >= 0; i--)
                Destroy(transform.GetChild(i).gameObject);
            bossKey = null;
            bossBound = false;
        }

        void OnDestroy()
        {
            Clear();
        }
    }
}
