/*
 * Renders the adventure world map in one of three modes, chosen on each Render call: a sprite map,
 * a procedural tilemap, or painted regions. The painted-region mode uses a continent view,
 * per-zone region images, landmark foregrounds and trails, and all of these layers are built
 * lazily as children of this object. Render stores the catalog, hero level and boss selection,
 * rebuilds the layers through RenderRegions, and then places the ocean illustration, boss
 * backdrop, boss portrait, fog and next-town pin. ApplyAppearance is the shared styling pass: it
 * hands focus to the active mode and, for painted regions, reorders siblings and computes per-zone
 * lift and knockout. SetFocus only stores the focus and reruns that pass, so it depends on Render
 * having set currentCatalog first.
 */
using System;
using System.Collections.Generic;
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    public sealed class AdventureWorldMapView : MonoBehaviour
    {
        [SerializeField] private RawImage illustration;
        [SerializeField] private AdventureMapFogGraphic fog;
        [SerializeField] private RectTransform nextTown;
        [SerializeField] private TextMeshProUGUI nextTownCaption;
        [SerializeField] private AdventureBossPortraitGraphic bossPortrait;
        [SerializeField] private RawImage bossBackdrop;
        /// <summary>
        /// Maps each zone key to the RawImage inside its "Region:" wrapper. The wrapper, which is
        /// the image's parent, is what gets placed and reordered.
        /// </summary>
        private readonly Dictionary<string, RawImage> regions = new Dictionary<string, RawImage>();
        /// <summary>
        /// Remembers the illustration path last loaded for each zone, so a texture is reloaded only
        /// when its path changes.
        /// </summary>
        private readonly Dictionary<string, string> regionPaths = new Dictionary<string, string>();
        private RectTransform regionRoot;
        /// <summary>
        /// Foreground copies of region art under landmarkRoot, keyed by zone. Each copy shares its
        /// region's texture and material.
        /// </summary>
        private readonly Dictionary<string, RawImage> landmarks =
            new Dictionary<string, RawImage>();
        private AdventureMapTrailGraphic trails;
        private RectTransform landmarkRoot;
        /// <summary>
        /// Created only in painted-region mode, as a child of regionRoot, so the daily boss
        /// backdrop sorts among the region wrappers.
        /// </summary>
        private RectTransform bossRegionSlot;
        private AdventureContinentView continent;
        private AdventureTilemapView tilemap;
        private AdventureSpriteMapView spriteMap;
        private AdventureZoneCatalog currentCatalog;
        private int currentLevel;
        private string focusKey;
        /// <summary>
        /// A focus blend in which values at or below 0.001 count as no focus when choosing which
        /// region to raise.
        /// </summary>
        private float focusAmount;
        private bool illustratedAtlas;
        private bool currentBossSelected;
        /// <summary>
        /// The key last brought to the front. Setting it to "__rebuild__" makes the next
        /// ApplyAppearance pass see a change and redo the sibling order.
        /// </summary>
        private string raisedRegion;
        /// <summary>
        /// Caches the ocean texture path so the illustration is reloaded only when that path
        /// changes.
        /// </summary>
        private string loadedAsset;
        /// <summary>
        /// Caches the boss backdrop path so the backdrop texture is reloaded only when that path
        /// changes.
        /// </summary>
        private string loadedBackdrop;
        public AdventureSpriteMapView SpriteMap => spriteMap;
        public AdventureTilemapView Tilemap => tilemap;
        public IReadOnlyDictionary<string, RawImage> Regions => regions;
        public AdventureContinentView Continent => continent;

        /// <summary>
        /// Skips the whole styling pass when the key is unchanged and the amount moved less than
        /// 0.001, for example during repeated calls once a focus animation has settled.
        /// </summary>
        public void SetFocus(string key, float amount)
        {
            if (focusKey == key && Mathf.Abs(focusAmount - amount) < 0.001f)
                return;
            focusKey = key;
            focusAmount = amount;
            ApplyAppearance();
        }

        /// <summary>
        /// Branches on whichever presentation is active. The sprite map and tilemap do their own
        /// styling. The painted-region path reorders region layers and then dims every zone that is
        /// not focused.
        /// </summary>
        private void ApplyAppearance()
        {
            // In sprite map mode the fog and portrait use the catalog's presentation data, and the
            // boss backdrop is hidden.
            if (spriteMap != null && spriteMap.gameObject.activeSelf)
            {
                spriteMap.Appearance(currentCatalog, focusKey, focusAmount);
                fog?.SetFocus(
                    AdventureMapPresentation.For(currentCatalog),
                    focusKey,
                    focusAmount);
                if (bossBackdrop != null)
                    bossBackdrop.gameObject.SetActive(false);
                RenderBossPortrait(AdventureMapPresentation.For(currentCatalog));
                return;
            }
            // In tilemap mode the fog and portrait use the tilemap's own composition instead.
            if (tilemap != null && tilemap.gameObject.activeSelf)
            {
                tilemap.Appearance(currentCatalog, currentLevel, focusKey, focusAmount);
                fog?.SetFocus(tilemap.Composition, focusKey, focusAmount);
                if (bossBackdrop != null)
                    bossBackdrop.gameObject.SetActive(false);
                RenderBossPortrait(tilemap.Composition);
                return;
            }
            var raised = focusAmount > 0.001f ? focusKey : null;
            if (raisedRegion != raised)
            {
                raisedRegion = raised;
                var raisedBoss = false;
                // Moves each region wrapper to the end in the composition's listed order, so the
                // final order matches that list. The boss slot goes to the end just before the
                // first region whose y is below 0.51, so that region and every later one draw
                // above it. For example, with y values 0.8, 0.6, 0.4 and 0.2 the order becomes r1,
                // r2, boss, r3, r4.
                foreach (var artwork in continent?.Composition?.regions ?? Array.Empty<AdventureRegionArtwork>())
                {
                    if (!raisedBoss && bossRegionSlot != null &&
                        artwork.position[1] < 0.51f)
                    {
                        bossRegionSlot.SetAsLastSibling();
                        raisedBoss = true;
                    }
                    if (regions.TryGetValue(artwork.zone_key, out var rungBase))
                        rungBase.transform.parent.SetAsLastSibling();
                }
                // If no region met the y test, the boss slot ends up above every region.
                if (!raisedBoss && bossRegionSlot != null)
                    bossRegionSlot.SetAsLastSibling();
                // The focused zone is moved last so it draws on top. The daily boss key raises the
                // boss slot instead, but only when no region uses that key.
                if (raised != null && regions.TryGetValue(raised, out var raisedRect))
                    raisedRect.transform.parent.SetAsLastSibling();
                else if (raised == "__daily_boss__" &&
                         bossRegionSlot != null)
                    bossRegionSlot.SetAsLastSibling();
            }
            // Inserts the landmark layer directly after regionRoot on every pass, which pushes
            // trails above it. Landmarks therefore draw over regions but under trails.
            // landmarkRoot only exists after RenderRegions has created regionRoot.
            if (landmarkRoot != null)
                landmarkRoot.SetSiblingIndex(regionRoot.GetSiblingIndex() + 1);
            // The overlays go to landmarkRoot when it exists and to regionRoot otherwise.
            continent?.PlaceAtlasOverlays(landmarkRoot != null ? landmarkRoot : regionRoot);
            foreach (var entry in regions)
            {
                // A zone whose catalog entry has active set to false counts as directed. A zone
                // with no catalog entry does not, because null == false is false.
                var directed = currentCatalog?.ForKey(entry.Key)?.active == false;
                var lift = directed ? 0.84f : 1f;
                var knockout = directed ? 0.85f : 1f;
                // Zones that are not focused shrink toward 0.58 lift and 0.42 knockout as focus
                // grows. For an inactive zone at focus 0.5, lift is 0.84*0.79=0.6636 and knockout
                // is 0.85*0.71=0.6035.
                if (focusKey != null && entry.Key != focusKey)
                {
                    lift *= Mathf.Lerp(1f, 0.58f, focusAmount);
                    knockout *= Mathf.Lerp(1f, 0.42f, focusAmount);
                }
                else if (entry.Key == focusKey)
                {
                    // The focused zone is raised toward at least 0.85 lift and 0.72 knockout. An
                    // active zone stays at 1. An inactive zone's lift moves from 0.84 toward 0.85,
                    // while its knockout stays 0.85 because that already exceeds 0.72. With no
                    // focus key neither branch runs, since dictionary keys are never null.
                    lift = Mathf.Lerp(lift, Mathf.Max(lift, 0.85f), focusAmount);
                    knockout = Mathf.Lerp(knockout, Mathf.Max(knockout, 0.72f), focusAmount);
                }
                entry.Value.GetComponent<AdventureRegionTerrainMask>()?.Appearance(lift, knockout);
                // Zones other than the focused one fade to alpha 0.42 at full focus.
                entry.Value.color = new Color(1f, 1f, 1f, focusKey != null && entry.Key != focusKey
                    ? Mathf.Lerp(1f, 0.42f, focusAmount) : 1f);
                if (landmarks.TryGetValue(entry.Key, out var landmark))
                {
                    landmark.GetComponent<AdventureRegionTerrainMask>().Appearance(lift, knockout);
                    // Landmark foregrounds fade out as focus rises, so at full focus only the
                    // region art remains.
                    landmark.color = new Color(1f, 1f, 1f, 1f - focusAmount);
                }
                continent?.SetRegionAppearance(entry.Key, lift, knockout);
            }
            continent?.SetFocus(focusKey, focusAmount);
            fog?.SetFocus(continent?.Composition, focusKey, focusAmount);
            // The boss backdrop is restyled here only in illustrated-atlas mode.
            if (illustratedAtlas && bossBackdrop != null)
            {
                bossBackdrop.gameObject.SetActive(
                    currentCatalog?.daily_boss?.HasEncounterDetails == true &&
                    bossBackdrop.texture != null);
                var boss = currentCatalog?.daily_boss;
                var bossUnlocked = boss != null && boss.unlocked && currentLevel >= boss.min_level;
                // The base values are 0.71 and 0.65 when locked or under-level, 0.78 and 0.6 when
                // claimed, and 0.95 and 0.95 when open.
                var bossLift = !bossUnlocked ? 0.71f : boss.claimed ? 0.78f : 0.95f;
                var bossKnockout = !bossUnlocked ? 0.65f : boss.claimed ? 0.6f : 0.95f;
                if (focusKey != null && focusKey != "__daily_boss__")
                {
                    bossLift *= Mathf.Lerp(1f, 0.58f, focusAmount);
                    bossKnockout *= Mathf.Lerp(1f, 0.42f, focusAmount);
                }
                else if (focusKey == "__daily_boss__" || currentBossSelected)
                {
                    bossLift = Mathf.Lerp(bossLift, Mathf.Max(bossLift, 0.86f), focusAmount);
                    bossKnockout = Mathf.Lerp(bossKnockout, Mathf.Max(bossKnockout, 0.75f), focusAmount);
                }
                bossBackdrop.GetComponent<AdventureRegionTerrainMask>()
                    ?.Appearance(bossLift, bossKnockout);
                bossBackdrop.color = new Color(1f, 1f, 1f, focusKey != null &&
                    focusKey != "__daily_boss__" ? Mathf.Lerp(1f, 0.42f, focusAmount) : 1f);
            }
            RenderBossPortrait(continent?.Composition);
        }

        /// <summary>
        /// Acts only in illustrated-atlas mode with a composition. There it shows the portrait
        /// while the daily boss is focused above 0.01 and has encounter details, and hides it
        /// otherwise. Outside that mode the portrait keeps whatever Render set.
        /// </summary>
        private void RenderBossPortrait(AdventureMapPresentationData composition)
        {
            if (illustratedAtlas && bossPortrait != null && composition != null)
            {
                var boss = currentCatalog?.daily_boss;
                if (boss?.HasEncounterDetails == true && focusKey ==
                    "__daily_boss__" && focusAmount > 0.01f)
                {
                    // Local bounds are fractions of the boss art box. With art {0.2,0.3,0.6,0.7}
                    // and the fallback {0.16,0.17,0.43,0.61}, the portrait lands at
                    // {0.264,0.368,0.372,0.544}.
                    var art = composition.boss_art_bounds;
                    var w = art[2] - art[0];
                    var h = art[3] - art[1];
                    var local = composition.BossRegion(boss.boss_key)?.portrait_bounds;
                    // In tilemap mode a fixed local box replaces the region's portrait bounds.
                    if (composition.tilemapField != null)
                        local = new[] { 0.02f, 0.18f, 0.36f, 0.82f };
                    if (!MapTime.ValidBounds(local))
                        local = new[] { 0.16f, 0.17f, 0.43f, 0.61f };
                    Place(bossPortrait.rectTransform, new[]{
                        art[0] + w * local[0], art[1] + h * local[1],
                        art[0] + w * local[2], art[1] + h * local[3]});
                    // In sprite map mode the placement is replaced by a box built from the boss
                    // hit rect: 40% of its width, running from 0.008 above its centre up by 46% of
                    // its height. A hit centred at (0.5,0.5) and sized 0.2 by 0.2 gives
                    // {0.46,0.508,0.54,0.6}.
                    if (composition.spriteMapField != null)
                    {
                        var hit = composition.spriteMapField.FocusBounds(
                            "__daily_boss__");
                        Place(bossPortrait.rectTransform, new[]{
                            hit.center.x - hit.width * 0.2f,
                            hit.center.y + 0.008f,
                            hit.center.x + hit.width * 0.2f,
                            hit.center.y + 0.008f + hit.height * 0.46f});
                    }
                    // The portrait's alpha equals focusAmount, so it fades in together with the
                    // focus.
                    bossPortrait.Render(boss.assets?.map_portrait,
                        new Color(1f, 1f, 1f, focusAmount));
                    bossPortrait.transform.SetAsLastSibling();
                    return;
                }
                bossPortrait.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Picks the mode in priority order: sprite map field, then tilemap field, then null
        /// artwork, which clears everything, then painted regions. Each mode lazily creates its
        /// full-stretch root and deactivates the layers of the other modes.
        /// </summary>
        private void RenderRegions(AdventureMapPresentationData artwork)
        {
            if (artwork?.spriteMapField != null)
            {
                if (spriteMap == null)
                {
                    var spriteRoot = new GameObject("WorldMap", typeof(RectTransform),
                        typeof(AdventureSpriteMapView));
                    spriteRoot.transform.SetParent(transform, false);
                    spriteMap = spriteRoot.GetComponent<AdventureSpriteMapView>();
                    var rt = (RectTransform)spriteRoot.transform;
                    rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                    rt.offsetMin = rt.offsetMax = Vector2.zero;
                }
                spriteMap.gameObject.SetActive(true);
                spriteMap.Render(artwork, currentCatalog);
                // Placed directly above the ocean illustration.
                spriteMap.transform.SetSiblingIndex(illustration.transform.GetSiblingIndex() + 1);
                if (tilemap != null) tilemap.gameObject.SetActive(false);
                if (continent != null) continent.gameObject.SetActive(false);
                if (regionRoot != null) regionRoot.gameObject.SetActive(false);
                if (landmarkRoot != null) landmarkRoot.gameObject.SetActive(false);
                if (trails != null) trails.gameObject.SetActive(false);
                return;
            }
            if (spriteMap != null) spriteMap.gameObject.SetActive(false);
            if (artwork?.tilemapField != null)
            {
                if (tilemap == null)
                {
                    var mapRoot = new GameObject("ProceduralPaintedTilemap",
                        typeof(RectTransform), typeof(AdventureTilemapView));
                    mapRoot.transform.SetParent(transform, false);
                    tilemap = mapRoot.GetComponent<AdventureTilemapView>();
                    var rt = (RectTransform)mapRoot.transform;
                    rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                    rt.offsetMin = rt.offsetMax = Vector2.zero;
                }
                tilemap.gameObject.SetActive(true);
                tilemap.Render(artwork, currentCatalog);
                tilemap.transform.SetSiblingIndex(illustration.transform.GetSiblingIndex() + 1);
                if (continent != null) continent.gameObject.SetActive(false);
                if (regionRoot != null) regionRoot.gameObject.SetActive(false);
                if (landmarkRoot != null) landmarkRoot.gameObject.SetActive(false);
                if (trails != null) trails.gameObject.SetActive(false);
                return;
            }
            if (tilemap != null)
                tilemap.gameObject.SetActive(false);
            // Clears the textures and the path cache, so the next non-null render reloads every
            // region.
            if (artwork == null)
            {
                if (regionRoot != null) regionRoot.gameObject.SetActive(false);
                if (landmarkRoot != null) landmarkRoot.gameObject.SetActive(false);
                if (trails != null) trails.gameObject.SetActive(false);
                if (continent != null) continent.Render(null, false);
                foreach (var retired in regions.Values)
                {
                    retired.texture = null;
                    retired.gameObject.SetActive(false);
                }
                regionPaths.Clear();
                return;
            }
            // regionRoot and trails are always created together, which is why trails is later used
            // without a null check. ignoreLayout keeps parent layout groups from moving these
            // layers.
            if (regionRoot == null)
            {
                var rootObject = new GameObject("GeographicRegions",
                    typeof(RectTransform), typeof(LayoutElement));
                regionRoot = rootObject.GetComponent<RectTransform>();
                regionRoot.SetParent(transform, false);
                rootObject.GetComponent<LayoutElement>().ignoreLayout = true;
                regionRoot.anchorMin = Vector2.zero; regionRoot.anchorMax = Vector2.one;
                regionRoot.offsetMin = regionRoot.offsetMax = Vector2.zero;
                var trailObject = new GameObject("ScenicTrails",
                    typeof(RectTransform), typeof(CanvasRenderer),
                    typeof(LayoutElement), typeof(AdventureMapTrailGraphic));
                trailObject.transform.SetParent(transform, false);
                trails = trailObject.GetComponent<AdventureMapTrailGraphic>();
                trails.GetComponent<LayoutElement>().ignoreLayout = true;
                trails.rectTransform.anchorMin = Vector2.zero;
                trails.rectTransform.anchorMax = Vector2.one;
                trails.rectTransform.offsetMin = trails.rectTransform.offsetMax = Vector2.zero;
                trails.raycastTarget = false;
            }
            if (continent == null)
            {
                var continentObject = new GameObject("ModularContinent",
                    typeof(RectTransform), typeof(AdventureContinentView));
                continent = continentObject.GetComponent<AdventureContinentView>();
                var rt = (RectTransform)continentObject.transform;
                rt.SetParent(transform, false);
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
            }
            // Resulting order: illustration, continent, regionRoot, then trails and the portrait.
            // landmarkRoot is slotted in later by ApplyAppearance.
            continent.Render(artwork, true);
            continent.transform.SetSiblingIndex(illustration.transform.GetSiblingIndex() + 1);
            regionRoot.gameObject.SetActive(true);
            if (landmarkRoot != null) landmarkRoot.gameObject.SetActive(true);
            regionRoot.SetSiblingIndex(continent.transform.GetSiblingIndex() + 1);
            // Collects the zone keys in this artwork so zones no longer present can be pruned
            // below.
            var represented = new HashSet<string>();
            foreach (var region in artwork.regions)
            {
                represented.Add(region.zone_key);
                // A wrapper RectTransform holds the zone bounds, and a child RawImage fits inside
                // it while keeping its aspect ratio.
                if (!regions.TryGetValue(region.zone_key, out var image))
                {
                    var rt = new GameObject("Region:" + region.zone_key,
                        typeof(RectTransform)).GetComponent<RectTransform>();
                    rt.SetParent(regionRoot, false);
                    image = new GameObject("Artwork", typeof(RectTransform),
                        typeof(CanvasRenderer), typeof(RawImage),
                        typeof(AspectRatioFitter)).GetComponent<RawImage>();
                    image.transform.SetParent(rt, false);
                    image.GetComponent<AspectRatioFitter>().aspectMode =
                        AspectRatioFitter.AspectMode.FitInParent;
                    image.raycastTarget = false;
                    regions[region.zone_key] = image;
                }
                image.gameObject.SetActive(true);
                Place((RectTransform)image.transform.parent, region.bounds);
                image.transform.parent.SetAsLastSibling();
                if (!regionPaths.TryGetValue(region.zone_key, out var path) ||
                    path != region.illustration)
                {
                    image.texture = ClientContent.Load<Texture2D>(region.illustration);
                    regionPaths[region.zone_key] = region.illustration;
                }
                // The crop is x, y, width and height in UV space. It is used only if it lies
                // within the unit square, allowing 0.001 of slack; otherwise the whole texture is
                // shown. For example, {0.1,0.2,0.5,0.5} becomes that Rect.
                var crop = region.landmark_crop;
                image.uvRect = crop != null && crop.Length == 4 &&
                    crop[0] >= 0f && crop[1] >= 0f && crop[2] > 0f && crop[3] > 0f &&
                    crop[0] + crop[2] <= 1.001f && crop[1] + crop[3] <= 1.001f
                        ? new Rect(crop[0], crop[1], crop[2], crop[3])
                        : new Rect(0, 0, 1, 1);
                if (image.texture != null)
                {
                    // Uses the aspect ratio of the visible crop. A 1024x512 texture with a 0.5 by
                    // 0.5 crop gives 512/256=2.
                    image.GetComponent<AspectRatioFitter>().aspectRatio =
                        image.texture.width * image.uvRect.width /
                        (image.texture.height * image.uvRect.height);
                }
                // The image is hidden when no texture loaded.
                image.enabled = image.texture != null;
                image.color = Color.white;
                var mask = image.GetComponent<AdventureRegionTerrainMask>();
                if (mask == null)
                    mask = image.gameObject.AddComponent<AdventureRegionTerrainMask>();
                image.material = ClientContent.Load<Material>(
                    "QuaveZo/MapPresentation/MapIllustration");
                // Edge blend needs exactly four values and alpha remap exactly two; any other
                // input falls back to zero.
                var edges = region.edge_blend;
                mask.Blend(edges != null && edges.Length == 4
                    ? new Vector4(edges[0], edges[1], edges[2], edges[3])
                    : Vector4.zero);
                mask.AlphaRemap(region.alpha_remap != null && region.alpha_remap.Length == 2
                    ? new Vector2(region.alpha_remap[0], region.alpha_remap[1])
                    : Vector2.zero);
                RestoreLandmark(artwork, region, image);
            }
            // Iterates over a copy of the keys because entries are removed inside the loop.
            foreach (var key in new List<string>(regions.Keys))
            {
                if (!represented.Contains(key))
                {
                    regions[key].gameObject.SetActive(false);
                    regions[key].texture = null;
                    // Destroying the wrapper also removes its child image. Any landmark for that
                    // zone is destroyed with it.
                    Destroy(regions[key].transform.parent.gameObject);
                    regions.Remove(key);
                    regionPaths.Remove(key);
                    if (landmarks.TryGetValue(key, out var retiredLandmark))
                    {
                        Destroy(retiredLandmark.gameObject);
                        landmarks.Remove(key);
                    }
                }
            }
            trails.gameObject.SetActive(true);
            trails.transform.SetSiblingIndex(regionRoot.GetSiblingIndex() + 1);
            trails.Render(artwork.trails);
            // The wrappers were just reordered by artwork order, so this forces ApplyAppearance to
            // redo the raise order.
            raisedRegion = "__rebuild__";
            // The portrait sits directly above the trails.
            if (bossPortrait != null)
                bossPortrait.transform.SetSiblingIndex(trails.transform.GetSiblingIndex() + 1);
        }

        /// <summary>
        /// Builds a foreground copy of the region art cropped to landmark_foreground and placed at
        /// the zone's landmark rect. If the crop is invalid or the region has no texture, any
        /// existing copy is hidden instead.
        /// </summary>
        private void RestoreLandmark(
            AdventureMapPresentationData map,
            AdventureRegionArtwork region,
            RawImage source)
        {
            var crop = region.landmark_foreground;
            if (!AdventureMapZoneHit.ValidCrop(crop) || source.texture == null)
            {
                if (landmarks.TryGetValue(region.zone_key, out var retired))
                    retired.gameObject.SetActive(false);
                return;
            }
            // Created lazily here, so landmarkRoot exists only once some zone has a valid
            // landmark. Its sibling position is set in ApplyAppearance.
            if (landmarkRoot == null)
            {
                landmarkRoot = new GameObject(
                    "AtlasLandmarkForeground",
                    typeof(RectTransform)).GetComponent<RectTransform>();
                landmarkRoot.SetParent(transform, false);
                landmarkRoot.anchorMin = Vector2.zero;
                landmarkRoot.anchorMax = Vector2.one;
                landmarkRoot.offsetMin = landmarkRoot.offsetMax = Vector2.zero;
            }
            if (!landmarks.TryGetValue(region.zone_key, out var image))
            {
                image = new GameObject(
                    "Landmark:" + region.zone_key,
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(RawImage),
                    typeof(AdventureRegionTerrainMask)).GetComponent<RawImage>();
                image.transform.SetParent(landmarkRoot, false);
                image.raycastTarget = false;
                landmarks.Add(region.zone_key, image);
            }
            image.gameObject.SetActive(true);
            image.texture = source.texture;
            image.material = source.material;
            var bounds = AdventureMapZoneHit.LandmarkRect(map, region.zone_key);
            Place(image.rectTransform, new[]{
                bounds.xMin, bounds.yMin, bounds.xMax, bounds.yMax
            });
            // The crop is taken relative to the region's uvRect. A region uv of (0.1,0.2,0.5,0.5)
            // with crop (0.2,0.4,0.5,0.25) gives (0.2,0.4,0.25,0.125).
            image.uvRect = new Rect(
                source.uvRect.x + crop[0] * source.uvRect.width,
                source.uvRect.y + crop[1] * source.uvRect.height,
                crop[2] * source.uvRect.width,
                crop[3] * source.uvRect.height);
            image.GetComponent<AdventureRegionTerrainMask>()
                .Blend(new Vector4(.18f, .18f, .18f, .045f));
            image.GetComponent<AdventureRegionTerrainMask>().AlphaRemap(
                region.alpha_remap != null && region.alpha_remap.Length == 2
                ? new Vector2(region.alpha_remap[0], region.alpha_remap[1])
                : Vector2.zero);
        }

        public RawImage Illustration => illustration;
        public AdventureMapFogGraphic Fog => fog;
        public AdventureBossPortraitGraphic BossPortrait => bossPortrait;
        public RawImage BossBackdrop => bossBackdrop;
        public string NextTownText => nextTownCaption != null ? nextTownCaption.text : string.Empty;

        /// <summary>
        /// Enables the TexCoord1 vertex channel on the parent canvas so that UV1 data reaches the
        /// shaders. Then starts in the empty, all-hidden state.
        /// </summary>
        private void Awake()
        {
            var parent = GetComponentInParent<Canvas>();
            if (parent != null)
                parent.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1;
            Render(null, 0);
        }

        /// <summary>
        /// A catalog that is not complete is handled exactly like null. State is stored before
        /// RenderRegions and ApplyAppearance because both read it. The first ApplyAppearance runs
        /// before the SetActive calls below, which can override the visibility it set, so a final
        /// pass is run at the end.
        /// </summary>
        public void Render(AdventureZoneCatalog catalog, int heroLevel,
            bool bossSelected = false)
        {
            var complete = catalog != null && catalog.IsComplete;
            currentCatalog = complete ? catalog : null;
            currentLevel = heroLevel;
            var presentation = complete ? AdventureMapPresentation.For(catalog) : null;
            illustratedAtlas = presentation?.illustrated_atlas ?? false;
            currentBossSelected = bossSelected;
            RenderRegions(presentation);
            ApplyAppearance();
            // The ocean illustration is hidden in sprite map mode.
            illustration.gameObject.SetActive(complete && presentation?.spriteMapField == null);
            if (fog != null) fog.gameObject.SetActive(complete);
            if (nextTown != null) nextTown.gameObject.SetActive(
                complete && catalog.progression.town2_unlocked);
            if (nextTownCaption != null) nextTownCaption.text = string.Empty;
            if (bossPortrait != null) bossPortrait.gameObject.SetActive(complete);
            if (bossBackdrop != null) bossBackdrop.gameObject.SetActive(complete);
            if (!complete) return;
            // Falls back to the catalog's world map when there is no presentation.
            var oceanPath = presentation?.ocean ?? catalog.assets.world_map;
            if (loadedAsset != oceanPath)
            {
                loadedAsset = oceanPath;
                illustration.texture = ClientContent.Load<Texture2D>(oceanPath);
            }
            var bossBounds = presentation?.boss_art_bounds ?? catalog.assets.boss_art_bounds;
            // Fallback bounds are built around the boss position. A boss at (0.5,0.3) gets
            // {0.3,0.3,0.7,0.65}.
            if (!MapTime.ValidBounds(bossBounds))
                bossBounds = new []{catalog.daily_boss.position[0] - .2f,
                    catalog.daily_boss.position[1], catalog.daily_boss.position[0] + .2f,
                    catalog.daily_boss.position[1] + .35f};
            // Without presentation data the backdrop is placed directly. It gets a brown tint when
            // no texture is set.
            if (bossBackdrop != null && presentation == null)
            {
                Place(bossBackdrop.rectTransform, bossBounds);
                if (loadedBackdrop != catalog.assets.boss_backdrop)
                {
                    loadedBackdrop = catalog.assets.boss_backdrop;
                    bossBackdrop.texture = string.IsNullOrWhiteSpace(loadedBackdrop)
                        ? null : ClientContent.Load<Texture2D>(loadedBackdrop);
                }
                bossBackdrop.color = bossBackdrop.texture != null
                    ? Color.white : new Color(0.64f, 0.46f, 0.27f);
                bossBackdrop.raycastTarget = false;
            }
            // In painted-region mode the backdrop moves into a slot under regionRoot, which
            // already exists from RenderRegions, so it sorts among the regions. The slot and its
            // AspectRatioFitter are added only once.
            if (bossBackdrop != null && presentation != null && presentation.tilemapField == null &&
                presentation.spriteMapField == null)
            {
                var bossRegion = presentation.BossRegion(catalog.daily_boss.boss_key);
                bossBackdrop.gameObject.SetActive(
                    catalog.daily_boss.HasEncounterDetails && bossRegion != null);
                if (bossRegionSlot == null)
                {
                    bossRegionSlot = new GameObject(
                        "DailyBossRegion",
                        typeof(RectTransform),
                        typeof(LayoutElement)).GetComponent<RectTransform>();
                    bossRegionSlot.SetParent(regionRoot, false);
                    bossRegionSlot.GetComponent<LayoutElement>().ignoreLayout = true;
                    bossBackdrop.transform.SetParent(bossRegionSlot, false);
                    bossBackdrop.gameObject.AddComponent<AspectRatioFitter>()
                        .aspectMode = AspectRatioFitter.AspectMode.FitInParent;
                }
                Place(bossRegionSlot, bossBounds);
                if (loadedBackdrop != bossRegion?.illustration)
                {
                    loadedBackdrop = bossRegion?.illustration;
                    bossBackdrop.texture = loadedBackdrop != null
                        ? ClientContent.Load<Texture2D>(loadedBackdrop) : null;
                }
                if (bossBackdrop.texture != null)
                {
                    bossBackdrop.GetComponent<AspectRatioFitter>().aspectRatio =
                        (float)bossBackdrop.texture.width / bossBackdrop.texture.height;
                }
                bossBackdrop.color = Color.white;
                bossBackdrop.raycastTarget = false;
                bossBackdrop.material = ClientContent.Load<Material>(
                    "QuaveZo/MapPresentation/MapIllustration");
                var mask = bossBackdrop.TryGetComponent(out AdventureRegionTerrainMask existingAdventureRegionTerrainMask)
                    ? existingAdventureRegionTerrainMask : bossBackdrop.gameObject.AddComponent<AdventureRegionTerrainMask>();
                // Illustrated atlases get a narrower edge blend.
                mask.Blend(presentation.illustrated_atlas
                    ? new Vector4(.035f, .035f, .035f, .035f)
                    : new Vector4(.18f, .18f, .22f, .12f));
                // Lift is 0.95 only when the boss is unlocked and the level is met, otherwise
                // 0.71, with knockout fixed at 0.83. In illustrated-atlas mode ApplyAppearance
                // then replaces these values.
                mask.Appearance(
                    catalog.daily_boss.unlocked && heroLevel >= catalog.daily_boss.min_level
                    ? .95f : .71f, .83f);
                // Forces a reorder so the new slot takes its place among the regions.
                raisedRegion = "__rebuild__";
            }
            if (bossPortrait != null)
            {
                var boss = catalog.daily_boss;
                Place(bossPortrait.rectTransform, bossBounds);
                // In illustrated-atlas mode the portrait starts hidden, and RenderBossPortrait
                // shows it when the boss is focused.
                if (presentation?.illustrated_atlas == true)
                {
                    bossPortrait.gameObject.SetActive(false);
                }
                else
                {
                    var ready = boss.HasEncounterDetails;
                    // locked is true only when details exist, the boss is unlocked and the level
                    // is reached. The tint runs from dark with no details, to grey when that test
                    // fails, to grey when claimed, to warm when selected, and to white otherwise.
                    var locked = ready && boss.unlocked && heroLevel >= boss.min_level;
                    var color = !ready ? new Color(.06f, .10f, .15f)
                        : !locked ? new Color(.58f, .58f, .61f)
                        : boss.claimed ? new Color(.55f, .55f, .58f)
                        : bossSelected ? new Color(1f, .95f, .86f) : Color.white;
                    bossPortrait.Render(ready ? boss.assets?.map_portrait : null, color);
                }
            }
            if (fog != null) fog.Render(catalog);
            if (nextTown != null)
            {
                // Anchors the pin at a normalized map point with no offset.
                var pin = AdventureMapPresentation.NextTownPosition(catalog);
                nextTown.anchorMin = nextTown.anchorMax = new Vector2(pin[0], pin[1]);
                nextTown.anchoredPosition = Vector2.zero;
            }
            if (nextTownCaption != null && catalog.progression.town2_unlocked)
            {
                // Looks up a localized caption, with a default format into which the next town's
                // label is substituted.
                nextTownCaption.text = UiText.Get(
                    "adventure.town.discovered",
                    "{0}\nDiscovered · Closed",
                    catalog.next_town.label);
                nextTownCaption.color = new Color(1f, .83f, .46f);
            }
            ApplyAppearance();
        }

        /// <summary>
        /// Bounds are xMin, yMin, xMax and yMax in normalized parent space. With zero offsets the
        /// rect fills exactly that area. At least four entries are required.
        /// </summary>
        private static void Place(RectTransform rect, float[] bounds)
        {
            rect.anchorMin = new Vector2(bounds[0], bounds[1]);
            rect.anchorMax = new Vector2(bounds[2], bounds[3]);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }
    }
}
