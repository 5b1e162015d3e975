/*
 * Builds and restyles the picture of one continent inside a UI column. Render is the entry point.
 * For an illustrated atlas it shows one foundation texture and places soft terrain patches at
 * region joins and at coast marks. For a generated continent it lazily creates coast, ground and
 * river layers, optional per-region territories and scattered scenery pieces. Every piece is
 * recorded in shared lists and maps keyed by region, which SetFocus, SetRegionAppearance and
 * Highlight later walk to restyle pieces without rebuilding. The atlas overlay container lives
 * beside the view rather than under it, so PlaceAtlasOverlays must order it and OnDestroy must
 * remove it.
 */
using System;
using System.Collections.Generic;
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    /// <summary>
    /// One connected continent, with coast and terrain as a unified set and scenic
    /// rivers above it.
    /// </summary>
    public sealed class AdventureContinentView : MonoBehaviour
    {
        /// <summary>
        /// The generated layers are created together on the first generated render, in coast,
        /// ground, rivers order; since later siblings draw on top, the coast sits behind the ground
        /// and the rivers above both.
        /// </summary>
        AdventureContinentGraphic coast;
        AdventureContinentGraphic ground;
        AdventureTerrainWaterGraphic water;
        // Full-art composition: the low-profile art floor plus clipped mountain
        // and coast pieces. It replaces the abstract continent; it does not decorate it.
        RawImage atlasFoundation;
        /// <summary>
        /// Container for atlas join patches; it is parented to this view's parent, so it can be
        /// ordered above sibling region objects and must be destroyed explicitly.
        /// </summary>
        RectTransform atlasOverlays;
        /// <summary>
        /// The composition last rendered; Render compares it by reference, together with
        /// territorial, to skip recomposing the same map.
        /// </summary>
        AdventureMapPresentationData current;
        bool territorial;
        RectTransform territoryRoot;
        /// <summary>
        /// Every scenery piece created by the last composition; each sits inside its own slot
        /// object, so rebuilding destroys the parent slot to remove both.
        /// </summary>
        readonly List<RawImage> transitions = new List<RawImage>();
        // Which owner each terrain clip belongs to, and every clip of an owner. Each
        // owner's own terrain must return to light together with its region.
        readonly Dictionary<RawImage, string> atlasOwners = new Dictionary<RawImage, string>();
        /// <summary>
        /// Pieces grouped by owning zone key, so SetRegionAppearance can restyle one region's
        /// terrain; pieces created without an owner never enter it.
        /// </summary>
        readonly Dictionary<string, List<RawImage>> regionalTransitions = new Dictionary<string, List<RawImage>>();
        /// <summary>
        /// Territory graphics reused across renders by zone key; RenderTerritories adds new keys
        /// and destroys ones no longer in the map.
        /// </summary>
        readonly Dictionary<string, AdventureTerritoryGraphic> territories = new Dictionary<string, AdventureTerritoryGraphic>();

        /// <summary>
        /// Single highlight graphic kept as the last child of the territory root so it draws over
        /// every territory; hidden until Highlight selects a region.
        /// </summary>
        AdventureTerritoryGraphic glow;
        string highlightedKey;

        public AdventureMapPresentationData Composition => current;
        public string HighlightedKey => highlightedKey;
        public int TransitionCount => transitions.Count;
        public RectTransform AtlasOverlays { get { return atlasOverlays; } }

        /// <summary>Dims the scenery while a region is focused, so it loses brightness
        /// rather than vanishing; the focused owner's terrain stays more visible.</summary>
        public void SetFocus(string key, float amount)
        {
            // With a focus key, amount 0 keeps full brightness and 1 dims to 0.6; amount 0.5 gives
            // 0.8. A null key always restores 1, whatever the amount.
            float brightness = key != null ? Mathf.Lerp(1f, 0.6f, amount) : 1f;
            // Tints the ground through its renderer; ground is null before the first generated
            // render, so the call is skipped then.
            ground?.canvasRenderer.SetColor(new Color(brightness, brightness, brightness, 1f));

            // The art floor gets the same dimming.
            if (atlasFoundation != null)
            {
                atlasFoundation.color = new Color(brightness, brightness, brightness, 1f);
            }

            // Each owner's terrain fades with its region, the focused one less than the rest.
            foreach (KeyValuePair<RawImage, string> pair in atlasOwners)
            {
                // Alpha starts at 0.8; with amount 0.5 the focused owner's pieces reach 0.63 and
                // all others 0.435. Coast marks have a null owner, so under any focus key they
                // fade like unfocused owners.
                pair.Key.color = new Color(
                    1f, 0.985f, 0.96f,
                    key != null ? Mathf.Lerp(0.8f, pair.Value == key ? 0.46f : 0.07f, amount) : 0.8f);
            }
        }

        /// <summary>Places the terrain pieces above their owning regions. The column
        /// calls this once all of its regions exist, so that no region can paint over
        /// the terrain pieces.</summary>
        public void PlaceAtlasOverlays(Transform above)
        {
            if (atlasOverlays != null && above != null)
            {
                // Placing the overlays directly after the given sibling draws them over it and
                // everything before it in the same parent.
                atlasOverlays.SetSiblingIndex(above.GetSiblingIndex() + 1);
            }
        }

        void OnDestroy()
        {
            // The overlays live beside this view in the column's content, not beneath
            // it, and the column rebuilds when its continent changes. Without this the
            // atlas joins of the abandoned map remain behind the new column.
            if (atlasOverlays != null)
            {
                Destroy(atlasOverlays.gameObject);
            }
        }

        /// <summary>Sets one region's territory brightness and the appearance of the
        /// terrain pieces it owns.</summary>
        public void SetRegionAppearance(string key, float brightness, float saturation)
        {
            // Unknown keys are ignored, so calling this for a region with no territory or pieces
            // does nothing.
            if (territories.TryGetValue(key, out AdventureTerritoryGraphic territory))
            {
                territory.canvasRenderer.SetColor(new Color(brightness, brightness, brightness, 1f));
            }

            // The region's terrain follows the same light as the territory over it.
            if (regionalTransitions.TryGetValue(key, out List<RawImage> pieces))
            {
                foreach (RawImage piece in pieces)
                {
                    // Each piece's mask receives the brightness and saturation; a piece without a
                    // mask is skipped by the null-conditional call.
                    piece.GetComponent<AdventureRegionTerrainMask>()?.Appearance(brightness, saturation);
                }
            }
        }

        public void Highlight(string key)
        {
            // Repeat calls are skipped only when the key is unchanged and the glow's visibility
            // already matches it; a same-key call after the glow was hidden still falls through
            // and redraws it.
            if (highlightedKey == key && (glow == null || glow.gameObject.activeSelf == (key != null)))
            {
                return;
            }

            // The key is stored even when no glow exists or territories are off, so Render can
            // reapply it later through Highlight(highlightedKey).
            highlightedKey = key;
            AdventureRegionArtwork region = current?.Region(key);
            if (glow == null || !territorial)
            {
                return;
            }

            // A null or unknown key hides the glow; a known region is redrawn with its internal
            // borders, unlike the plain territory fills.
            glow.gameObject.SetActive(region != null);
            if (region != null)
            {
                glow.Render(current, region, glow: true);
            }
        }

        /// <summary>True for points that belong to this continent, judged by the
        /// continent field's distance.</summary>
        public bool CoversScenicPoint(Vector2 point)
        {
            // A non-negative field distance counts as inside; with no composition rendered,
            // nothing is covered.
            return current != null && AdventureContinentField.Distance(point, current) >= 0f;
        }

        public void Render(AdventureMapPresentationData value, bool useTerritories = false)
        {
            // Visibility is set before any early exit: a null composition hides the view, and the
            // overlay container shows only for an illustrated atlas.
            gameObject.SetActive(value != null);
            if (atlasOverlays != null)
            {
                atlasOverlays.gameObject.SetActive(value != null && value.illustrated_atlas);
            }
            if (value == null)
            {
                current = null;
                return;
            }

            if (ReferenceEquals(current, value) && territorial == useTerritories)
            {
                // Hover may ask for the same composition while moving within the same
                // hit band or region. Recomposing destroyed the active highlight and
                // its fading sibling, which the user saw as a disappearing and
                // reappearing sunken border.
                return;
            }

            current = value;
            territorial = useTerritories;

            // An illustrated atlas is its own composition: the foundation is the
            // land there. Painting the continent and rivers here would draw an
            // abstraction over the art.
            if (value.illustrated_atlas)
            {
                if (atlasFoundation == null)
                {
                    // Created once and reused; being made by Layer, it is stretched over the whole
                    // view.
                    atlasFoundation = Layer<RawImage>("IllustratedAtlasFoundation");
                }
                atlasFoundation.gameObject.SetActive(true);
                atlasFoundation.texture = ClientContent.Load<Texture2D>(value.foundation);
                // The art's edges are blended away.
                AdventureRegionTerrainMask foundationMask = atlasFoundation.TryGetComponent(out AdventureRegionTerrainMask existingAdventureRegionTerrainMask)
                    ? existingAdventureRegionTerrainMask : atlasFoundation.gameObject.AddComponent<AdventureRegionTerrainMask>();
                foundationMask.Blend(new Vector4(0.055f, 0.055f, 0.015f, 0.015f));

                // Everything painted for a generated continent is hidden; only the
                // foundation stays.
                foreach (Graphic child in GetComponentsInChildren<Graphic>(true))
                {
                    // GetComponentsInChildren with true also finds inactive children, so coast,
                    // ground, territories, glow and old pieces are all hidden.
                    if (child != atlasFoundation)
                    {
                        child.gameObject.SetActive(false);
                    }
                }

                // DressAtlas runs after the hiding loop, so the patches it creates stay active.
                DressAtlas(value);
                return;
            }

            if (atlasFoundation != null)
            {
                atlasFoundation.gameObject.SetActive(false);
            }

            // Created lazily, on the first generated continent this view renders.
            if (ground == null)
            {
                // Ground existing means all three exist, since they are created together; ground
                // must exist before RenderTerritories, which orders the territory root after it.
                coast = Layer<AdventureContinentGraphic>("ContinentalCoast");
                ground = Layer<AdventureContinentGraphic>("ConnectedTerrain");
                water = Layer<AdventureTerrainWaterGraphic>("ScenicRivers");
            }
            // An atlas render hid these layers; the generated continent shows them again.
            coast.gameObject.SetActive(true);
            ground.gameObject.SetActive(true);
            water.gameObject.SetActive(true);

            // One outline is computed and shared by the coast and ground so both trace the same
            // shape.
            Vector2[] outline = AdventureContinentField.Outline(value);
            coast.Render(value, true, outline);
            ground.Render(value, false, outline);
            // Boundaries are computed only in territory mode; a null list later selects the
            // trail-based scenery path instead.
            List<AdventureTerritoryField.Boundary> scarps = useTerritories ? AdventureTerritoryField.Boundaries(value) : null;
            // Territories render before the rivers and before scenery pieces are added, and their
            // root is moved just above the ground, so rivers and scenery end up over them.
            RenderTerritories(value, useTerritories);
            water.Render(value, scarps);
            foreach (RawImage old in transitions)
            {
                // Each piece's parent is its own slot, so destroying the parent removes the slot
                // and the piece together.
                Destroy(old.transform.parent.gameObject);
            }
            transitions.Clear();
            regionalTransitions.Clear();
            atlasOwners.Clear();

            // Missing trails become an empty array and a missing palette a default one, so the
            // code below reads them without null checks.
            AdventureTrailArtwork[] legacyTrails = value.trails ?? Array.Empty<AdventureTrailArtwork>();
            AdventureTerrainPalette terrain = value.terrain ?? new AdventureTerrainPalette();
            if (scarps != null)
            {
                // One scarped edge may span several regions. These pieces follow the
                // edge, up to five per edge, spread along its points.
                foreach (AdventureTerritoryField.Boundary edge in scarps)
                {
                    // Edges with fewer than three points get no pieces.
                    if (edge.Points.Count < 3)
                    {
                        continue;
                    }
                    // Here an edge counts as highland only when either side is forest; highland
                    // edges use the treeline texture, others the foothills.
                    bool highland = edge.A.biome == "forest" || edge.B.biome == "forest";
                    Texture2D scarp = ClientContent.Load<Texture2D>(AdventureTerrainPalette.Resource(highland ? terrain.treeline : terrain.foothills, highland ? "treeline" : "foothills"));
                    if (scarp == null)
                    {
                        continue;
                    }

                    // One piece per 0.09 of straight-line distance between the edge's ends,
                    // clamped to 1..5: ends 0.3 apart give ceil(3.33) = 4.
                    int count = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(edge.Points[0], edge.Points[edge.Points.Count - 1]) / 0.09f), 1, 5);
                    for (int i = 0; i < count; i++)
                    {
                        // Pieces sit at the midpoints of equal shares of the point list: with 10
                        // points and 4 pieces, 1.25, 3.75, 6.25 and 8.75 round to indices 1, 4, 6
                        // and 9.
                        Vector2 point = edge.Points[Mathf.Clamp(Mathf.RoundToInt((i + 0.5f) * edge.Points.Count / count), 0, edge.Points.Count - 1)];
                        // Dark-rock edges are tinted down and odd pieces are mirrored; the name
                        // joins both zone keys and the index so each slot name is distinct. No
                        // owner is passed, so region restyling never reaches these pieces.
                        Transition(scarp, point, 0.19f, 0.105f, edge.DarkRock ? new Color(0.59f, 0.51f, 0.49f) : Color.white, edge.A.zone_key + ":" + edge.B.zone_key + ":" + i, i % 2 == 1);
                    }
                }
                // Terrain and coast scenery are added after the scarps, then the rivers move to
                // the last sibling so they draw over all scenery, and the stored highlight is
                // reapplied to the glow.
                DressTerrain(value, terrain);
                DressCoast(value, terrain, outline);
                water.transform.SetAsLastSibling();
                Highlight(highlightedKey);
                return;
            }

            // Without territory boundaries, trail i pairs with region i, and only as many pieces
            // as the shorter array are considered.
            for (int i = 0; i < Mathf.Min(legacyTrails.Length, value.regions.Length); i++)
            {
                float[] line = legacyTrails[i].points;
                // Points are flat x,y pairs, so fewer than six values means fewer than three
                // points.
                if (line.Length < 6)
                {
                    continue;
                }
                AdventureRegionArtwork neighbour = value.regions[i];
                // In this path wetland also counts as highland.
                bool highland = neighbour.biome == "forest" || neighbour.biome == "wetland";
                Texture2D scarp = ClientContent.Load<Texture2D>(AdventureTerrainPalette.Resource(highland ? terrain.treeline : terrain.foothills, highland ? "treeline" : "foothills"));
                if (scarp == null)
                {
                    continue;
                }
                // The piece sits 54% of the way from the trail's first point to its last.
                Vector2 point = Vector2.Lerp(new Vector2(line[0], line[1]), new Vector2(line[line.Length - 2], line[line.Length - 1]), 0.54f);
                // Points outside the continent or within 0.025 inside its edge get no piece.
                if (AdventureContinentField.Distance(point, value) < 0.025f)
                {
                    continue;
                }
                RawImage transition = Layer<RawImage>("Transition:" + neighbour.zone_key);
                transition.texture = scarp;
                // Even indices use the texture as is; odd ones mirror it horizontally with a
                // negative-width UV rect.
                transition.uvRect = i % 2 == 0 ? new Rect(0f, 0f, 1f, 1f) : new Rect(1f, 0f, -1f, 1f);
                float width = 0.23f; float height = 0.12f;
                transition.rectTransform.anchorMin = point - new Vector2(width, height) * 0.5f;
                transition.rectTransform.anchorMax = point + new Vector2(width, height) * 0.5f;
                // Width drives height through the texture's own aspect, so the piece keeps its
                // proportions.
                AspectRatioFitter fitter = transition.gameObject.AddComponent<AspectRatioFitter>();
                fitter.aspectMode = AspectRatioFitter.AspectMode.WidthControlsHeight;
                fitter.aspectRatio = scarp.width / (float)scarp.height;
                // The slot covers the same anchored box; moving the image into it keeps every
                // piece's parent a slot, which the cleanup loops rely on.
                RectTransform aspectSlot = new GameObject("TransitionSlot:" + neighbour.zone_key, typeof(RectTransform)).GetComponent<RectTransform>();
                aspectSlot.SetParent(transform, false);
                aspectSlot.anchorMin = point - new Vector2(width, height) * 0.5f;
                aspectSlot.anchorMax = point + new Vector2(width, height) * 0.5f;
                aspectSlot.offsetMin = aspectSlot.offsetMax = Vector2.zero;
                transition.transform.SetParent(aspectSlot, false);
                // These pieces get no owner entry, so SetRegionAppearance does not reach them.
                transitions.Add(transition);
            }
        }

        void DressAtlas(AdventureMapPresentationData map)
        {
            // All prior pieces and the ownership maps are cleared first, so SetFocus and
            // SetRegionAppearance see only this map's patches.
            foreach (RawImage old in transitions)
            {
                Destroy(old.transform.parent.gameObject);
            }
            transitions.Clear();
            regionalTransitions.Clear();
            atlasOwners.Clear();

            // Scenery is data, but the atlas still only accepts its own resource folder.
            // A malformed or outside URI ends here rather than becoming a re-loadable id.
            if (string.IsNullOrEmpty(map.atlas_scenery)
                || !map.atlas_scenery.StartsWith("QuaveZo/Art/Maps/Terrain/", StringComparison.Ordinal)
                || map.atlas_scenery.Contains(".."))
            {
                return;
            }
            // A missing resource leaves the atlas with no patches.
            Texture2D art = ClientContent.Load<Texture2D>(map.atlas_scenery);
            if (art == null)
            {
                return;
            }

            if (atlasOverlays == null)
            {
                // Parented to the view's parent and stretched over it; PlaceAtlasOverlays later
                // decides its order among siblings.
                atlasOverlays = new GameObject("AtlasTerrainJoins", typeof(RectTransform)).GetComponent<RectTransform>();
                atlasOverlays.SetParent(transform.parent, false);
                atlasOverlays.anchorMin = Vector2.zero;
                atlasOverlays.anchorMax = Vector2.one;
                atlasOverlays.offsetMin = atlasOverlays.offsetMax = Vector2.zero;
            }

            // Join points already placed; each later region's search keeps at least 0.095 away
            // from them.
            List<Vector2> occupied = new List<Vector2>();
            foreach (AdventureRegionArtwork owner in map.regions)
            {
                Rect art2 = AdventureMapZoneHit.IllustrationRect(map, owner.zone_key);
                // Biome chooses the cell in the scenery sheet, tiles 0 to 5, and any unlisted
                // biome uses tile 5; tiles 6 to 8 are left to coast marks.
                int tile = owner.biome == "forest" ? 0
                    : owner.biome == "snow" ? 1
                    : owner.biome == "volcanic" ? 2
                    : owner.biome == "wetland" ? 3
                    : owner.biome == "rift" ? 4
                    : 5;
                // Regions with no acceptable ring point get no join patch.
                if (TryAtlasJoin(map, owner, art2, occupied, out Vector2 point))
                {
                    // The point is recorded before the patch is made, so the count after adding
                    // decides mirroring: the first patch is unmirrored, the second mirrored, and
                    // so on.
                    occupied.Add(point);
                    // The patch is 30% of the owner's illustration width, capped at 0.092.
                    AtlasPatch(art, atlasOverlays, point, Mathf.Min(0.092f, art2.width * 0.3f),
                        tile, occupied.Count % 2 == 0, owner.zone_key + ":join", owner.zone_key);
                }
            }

            // Coast details from the data: only marks inside the map, with a sane
            // width and a coast tile, are drawn. They belong to no region.
            foreach (AdventureCoastDetail mark in map.coast_details ?? Array.Empty<AdventureCoastDetail>())
            {
                // Marks must lie inside the unit square, have a width above 0 and at most 0.2, and
                // name a tile from 6 to 8; null or failing marks are skipped.
                if (mark == null || mark.x < 0f || mark.x > 1f || mark.y < 0f || mark.y > 1f
                    || mark.width <= 0f || mark.width > 0.2f
                    || mark.tile < 6 || mark.tile > 8)
                {
                    continue;
                }
                // Coast marks are parented to this view, not the overlay container, and get a null
                // owner; the name uses the current piece count to stay distinct.
                AtlasPatch(art, (RectTransform)transform, new Vector2(mark.x, mark.y), mark.width, mark.tile, mark.flip,
                    "CoastalDetail:" + transitions.Count, null);
            }
        }

        /// <summary>Finds a point on a ring around the owner's illustration that lies
        /// in the owner's zone and in at least one other region's, outside the central
        /// boss art and every region's focus core, away from points already taken,
        /// and nearest the map's centre.</summary>
        static bool TryAtlasJoin(AdventureMapPresentationData map, AdventureRegionArtwork owner, Rect art, List<Vector2> occupied, out Vector2 best)
        {
            // The score starts at float.MaxValue, so a true result means at least one candidate
            // passed every test.
            best = Vector2.zero;
            float score = float.MaxValue;
            float[] boss = map.boss_art_bounds;
            // The boss bounds are read as min x, min y, max x, max y, then shrunk to the central
            // 72% around the same centre: a 0.2-wide box becomes 0.144 wide.
            Rect boss_art = new Rect(boss[0], boss[1], boss[2] - boss[0], boss[3] - boss[1]);
            boss_art = new Rect(boss_art.center - boss_art.size * 0.36f, boss_art.size * 0.72f);
            // 48 samples step by pi/24, 7.5 degrees, around a full turn; each lies on an ellipse
            // at 0.38 of the illustration's width and height from its centre.
            for (int i = 0; i < 48; i++)
            {
                float a = i * Mathf.PI / 24f;
                Vector2 point = art.center + Vector2.Scale(art.size, new Vector2(Mathf.Cos(a), Mathf.Sin(a))) * 0.38f;
                if (boss_art.Contains(point) || !AdventureMapZoneHit.Contains(map, owner.bounds, owner.illustration, point))
                {
                    continue;
                }
                bool excluded = false;
                int neighbours = 0;
                foreach (AdventureRegionArtwork other in map.regions)
                {
                    // Any region's focus core, the central 56% of its focus rect, rules the point
                    // out, the owner's own included.
                    Rect ground = AdventureMapZoneHit.FocusRect(map, other.zone_key);
                    if (new Rect(ground.center - ground.size * 0.28f, ground.size * 0.56f).Contains(point))
                    {
                        excluded = true;
                        break;
                    }
                    // Only zones of other regions count as neighbours; a point in the owner's zone
                    // alone is not a join.
                    if (!ReferenceEquals(other, owner) && AdventureMapZoneHit.Contains(map, other.bounds, other.illustration, point))
                    {
                        neighbours++;
                    }
                }
                if (excluded || neighbours == 0)
                {
                    continue;
                }
                foreach (Vector2 used in occupied)
                {
                    if (Vector2.Distance(point, used) < 0.095f)
                    {
                        excluded = true;
                        break;
                    }
                }
                if (excluded)
                {
                    continue;
                }
                // Among surviving candidates, the one with the smallest squared distance to (0.51,
                // 0.51) wins; ties keep the earlier angle.
                float distance = Vector2.SqrMagnitude(point - new Vector2(0.51f, 0.51f));
                if (distance < score)
                {
                    best = point;
                    score = distance;
                }
            }
            return score < float.MaxValue;
        }

        void AtlasPatch(Texture texture, RectTransform parent, Vector2 center, float width, int tile, bool flip, string name, string owner)
        {
            // A soft atlas join: the seam dissolves instead of tracing a
            // rectangular terrain slot's edge.
            RectTransform slot = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            slot.SetParent(parent, false);
            // Height is the width scaled by the map's plot aspect, and the slot is centred on the
            // given point.
            Vector2 size = new Vector2(width, width * current.plot_aspect);
            slot.anchorMin = center - size * 0.5f;
            slot.anchorMax = center + size * 0.5f;
            slot.offsetMin = slot.offsetMax = Vector2.zero;

            RawImage patch = Layer<RawImage>("PaintedTransition");
            patch.transform.SetParent(slot, false);
            patch.texture = texture;
            patch.color = new Color(1f, 0.985f, 0.96f, 0.8f);
            // The sheet is read as a 3 by 3 grid of tiles.
            const float cell = 1f / 3f;
            // A one-pixel source pad on each side of the cell keeps bilinear
            // filtering from sampling the neighbouring tile's edge into this one.
            float pad = 1f / texture.width;
            // Tiles count left to right from the top row while UV y rises upward: tile 4 starts at
            // (1/3, 1/3), tile 0 at (0, 2/3), and tiles 6 to 8 on the bottom row at y 0.
            Rect rect = new Rect(tile % 3 * cell + pad, (2 - tile / 3) * cell + pad, cell - pad * 2f, cell - pad * 2f);
            // Mirroring starts at the cell's right edge with a negative width, so the same cell is
            // drawn flipped.
            patch.uvRect = flip ? new Rect(rect.xMax, rect.y, -rect.width, rect.height) : rect;
            patch.material = ClientContent.Load<Material>("QuaveZo/MapPresentation/MapIllustration");
            // The patch's edges are blended away.
            AdventureRegionTerrainMask join = patch.gameObject.AddComponent<AdventureRegionTerrainMask>();
            join.Blend(new Vector4(0.15f, 0.15f, 0.19f, 0.10f));

            AspectRatioFitter fitter = patch.gameObject.AddComponent<AspectRatioFitter>();
            fitter.aspectMode = AspectRatioFitter.AspectMode.WidthControlsHeight;
            fitter.aspectRatio = 1f;
            // Every patch is recorded for focus dimming, coast marks included; only patches with
            // an owner join a region group.
            transitions.Add(patch);
            atlasOwners.Add(patch, owner);
            if (owner != null)
            {
                if (!regionalTransitions.TryGetValue(owner, out List<RawImage> group))
                {
                    regionalTransitions[owner] = group = new List<RawImage>();
                }
                group.Add(patch);
            }
        }

        void DressTerrain(AdventureMapPresentationData map, AdventureTerrainPalette palette)
        {
            // Plate markings follow every generated plate, so a named town, ruin or cave
            // cannot be hidden by the adventure's old fixed key cast.
            List<Vector2> sceneryCentres = new List<Vector2>();
            for (int r = 0; r < map.regions.Length; r++)
            {
                AdventureRegionArtwork region = map.regions[r];
                bool highland = region.biome == "forest" || region.biome == "wetland";
                Texture2D texture = ClientContent.Load<Texture2D>(AdventureTerrainPalette.Resource(
                    highland ? palette.treeline : palette.foothills, highland ? "treeline" : "foothills"));
                Texture2D column = ClientContent.Load<Texture2D>(AdventureTerrainPalette.Resource(palette.treeline, "treeline"));
                if (texture == null)
                {
                    continue;
                }
                // The zone key is hashed by xor-then-multiply per character into a seed that is
                // the same for the same key on every render, so scenery lands in the same places
                // each time.
                uint stableSeed = 2166136261;
                foreach (char character in region.zone_key)
                {
                    stableSeed = (stableSeed ^ character) * 16777619;
                }
                int accepted = 0;
                // Up to 180 candidates are tried per region, stopping once 14 pieces are accepted.
                for (int attempt = 0; attempt < 180 && accepted < 14; attempt++)
                {
                    // Each attempt turns by a fixed angle from a per-key start offset while the
                    // radius grows from 0.08 with the square root of the attempt, reaching about
                    // 0.4, so candidates spiral outward across the disc.
                    float angle = attempt * 2.399963f + (stableSeed % 101) * 0.061f;
                    float distance = 0.08f + Mathf.Sqrt((attempt + 0.5f) / 180f) * 0.32f;
                    Vector2 point = new Vector2(region.position[0], region.position[1]) + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
                    // Candidates must lie at least 85% inside their own territory and at least
                    // 0.035 inside the coast.
                    if (AdventureTerritoryField.Coverage(point, map, region) < 0.85f)
                    {
                        continue;
                    }
                    if (AdventureContinentField.Distance(point, map) < 0.035f)
                    {
                        continue;
                    }
                    // Centres from all regions share one list, so no two scenery pieces anywhere
                    // sit closer than 0.068.
                    bool near = false;
                    foreach (Vector2 other in sceneryCentres)
                    {
                        if (Vector2.Distance(point, other) < 0.068f)
                        {
                            near = true;
                            break;
                        }
                    }
                    if (near)
                    {
                        continue;
                    }
                    sceneryCentres.Add(point);
                    // Width varies upward from 0.11 by up to 36/370, about 0.097, depending on
                    // seed and attempt.
                    float width = 0.11f + (stableSeed + (uint)attempt * 17) % 37 / 370f;
                    // Mountain and coast regions use the treeline texture for accepted pieces 1,
                    // 2, 4, 5 and so on when it loads; pieces 0, 3, 6 and every other region use
                    // the main texture.
                    bool peak = highland == false && (region.biome == "mountain" || region.biome == "coast") && accepted % 3 != 0 && column != null;
                    // Pieces are owned by their region, so SetRegionAppearance restyles them.
                    Transition(peak ? column : texture, point, width, 0.095f, TransitionTint(region.biome), region.zone_key + ":scenery:" + accepted, (attempt & 1) == 1, region.zone_key);
                    accepted++;
                }
            }
        }

        /// <summary>
        /// The tint multiplies the texture's colours; unlisted biomes get white, leaving the
        /// texture unchanged.
        /// </summary>
        static Color TransitionTint(string biome)
        {
            switch (biome)
            {
                case "snow": return new Color(0.83f, 0.92f, 1f);
                case "wetland": return new Color(0.70f, 0.86f, 0.62f);
                case "volcanic": return new Color(0.56f, 0.42f, 0.36f);
                case "rift": return new Color(0.69f, 0.51f, 0.81f);
                case "coast": return new Color(1f, 0.94f, 0.78f);
                default: return Color.white;
            }
        }

        void DressCoast(AdventureMapPresentationData map, AdventureTerrainPalette palette, Vector2[] outline)
        {
            Texture2D foothills = ClientContent.Load<Texture2D>(AdventureTerrainPalette.Resource(palette.foothills, "foothills"));
            if (foothills == null)
            {
                return;
            }
            // Every 13th outline point from index 5 gets a piece: a 64-point outline yields
            // indices 5, 18, 31, 44 and 57.
            for (int i = 5; i < outline.Length; i += 13)
            {
                // Each point is pulled 6.5% of the way toward the continent's centre so the piece
                // sits just inside the coast, then takes the tint and ownership of the nearest
                // region.
                Vector2 point = Vector2.Lerp(outline[i], AdventureContinentField.Center, 0.065f);
                AdventureRegionArtwork region = map.regions[AdventureTerritoryField.Nearest(point, map)];
                Transition(foothills, point, 0.115f, 0.072f, TransitionTint(region.biome), region.zone_key + ":coast:" + i, (i & 1) == 1, region.zone_key);
            }
        }

        void RenderTerritories(AdventureMapPresentationData value, bool show)
        {
            // The root is created once, stretched over the view, and reused.
            if (territoryRoot == null)
            {
                territoryRoot = new GameObject("BiomeTerritories", typeof(RectTransform)).GetComponent<RectTransform>();
                territoryRoot.SetParent(transform, false);
                territoryRoot.anchorMin = Vector2.zero;
                territoryRoot.anchorMax = Vector2.one;
                territoryRoot.offsetMin = territoryRoot.offsetMax = Vector2.zero;
            }
            // When territories are off the root is only hidden; existing graphics and the glow are
            // kept for a later territory render.
            territoryRoot.gameObject.SetActive(show);
            if (!show)
            {
                return;
            }
            // Territories sit directly above the ground, below the scenery placed after them.
            territoryRoot.SetSiblingIndex(ground.transform.GetSiblingIndex() + 1);

            HashSet<string> live = new HashSet<string>();
            foreach (AdventureRegionArtwork region in value.regions)
            {
                live.Add(region.zone_key);
                if (!territories.TryGetValue(region.zone_key, out AdventureTerritoryGraphic graphic))
                {
                    graphic = Layer<AdventureTerritoryGraphic>("Territory:" + region.zone_key);
                    graphic.transform.SetParent(territoryRoot, false);
                    territories[region.zone_key] = graphic;
                }
                graphic.gameObject.SetActive(true);
                graphic.Render(value, region, glow: false);
            }
            // Keys are copied to a list first because removing entries while enumerating the
            // dictionary would throw.
            foreach (string key in new List<string>(territories.Keys))
            {
                if (!live.Contains(key))
                {
                    Destroy(territories[key].gameObject);
                    territories.Remove(key);
                }
            }

            if (glow == null)
            {
                glow = Layer<AdventureTerritoryGraphic>("TerritoryHighlight");
                glow.transform.SetParent(territoryRoot, false);
            }
            // The glow is kept last so it draws above every territory, and starts hidden until
            // Highlight shows it.
            glow.transform.SetAsLastSibling();
            glow.gameObject.SetActive(false);
        }

        void Transition(Texture texture, Vector2 center, float width, float height, Color tint, string name, bool flip, string owner = null)
        {
            // Each piece gets its own slot anchored to a box of the given size around the centre,
            // in the view's normalised space.
            RectTransform region = new GameObject("TransitionSlot:" + name, typeof(RectTransform)).GetComponent<RectTransform>();
            region.SetParent(transform, false);
            region.anchorMin = center - new Vector2(width, height) * 0.5f;
            region.anchorMax = center + new Vector2(width, height) * 0.5f;
            region.offsetMin = region.offsetMax = Vector2.zero;
            RawImage scene = Layer<RawImage>("Transition:" + name);
            scene.transform.SetParent(region, false);
            scene.texture = texture;
            scene.color = tint;
            // The crop starts at 0, 0.12, 0.24 or 0.36 by name length modulo 4: a 23-character
            // name gives 0.36, so the crop spans 0.36 to 0.91 of the width and the middle 70% of
            // the height.
            float offset = name.Length % 4 * 0.12f;
            scene.uvRect = flip ? new Rect(offset + 0.55f, 0.15f, -0.55f, 0.7f) : new Rect(offset, 0.15f, 0.55f, 0.7f);
            scene.material = ClientContent.Load<Material>("QuaveZo/MapPresentation/MapIllustration");
            // Each piece's edges are blended away, and its aspect follows the
            // cropped part of its texture.
            AdventureRegionTerrainMask mask = scene.gameObject.AddComponent<AdventureRegionTerrainMask>();
            mask.Blend(new Vector4(0.08f, 0.08f, 0.16f, 0.04f));
            AspectRatioFitter fitter = scene.gameObject.AddComponent<AspectRatioFitter>();
            fitter.aspectMode = AspectRatioFitter.AspectMode.WidthControlsHeight;
            // The fitter matches the cropped region: a 512 by 256 texture gives 2 × 0.55 / 0.7,
            // about 1.57.
            fitter.aspectRatio = texture.width / (float)texture.height * 0.55f / 0.7f;
            // Pieces without an owner are tracked for cleanup and nothing else.
            transitions.Add(scene);
            if (owner != null)
            {
                if (!regionalTransitions.TryGetValue(owner, out List<RawImage> group))
                {
                    group = new List<RawImage>();
                    regionalTransitions[owner] = group;
                }
                group.Add(scene);
            }
        }

        /// <summary>Creates a stretched, non-raycast graphic of the given type as a
        /// child of this view.</summary>
        T Layer<T>(string name) where T : Graphic
        {
            // Each call adds the new object as the last child, so creation order is drawing order
            // among this view's children.
            GameObject item = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(T));
            T graphic = item.GetComponent<T>();
            graphic.transform.SetParent(transform, false);
            graphic.rectTransform.anchorMin = Vector2.zero;
            graphic.rectTransform.anchorMax = Vector2.one;
            graphic.rectTransform.offsetMin = graphic.rectTransform.offsetMax = Vector2.zero;
            // Raycasts are turned off so these graphics never take pointer events.
            graphic.raycastTarget = false;
            return graphic;
        }
    }
}
