/*
 * Draws one region's territory as a UI mesh: a 49 by 49 vertex grid over the rect whose vertex
 * alpha is that region's coverage from AdventureTerritoryField. Render stores the map, region and
 * mode and marks the graphic dirty, so Unity then rebuilds it through OnPopulateMesh. Normal mode
 * uses the ground texture and material with a biome colour; glow mode uses the default material, a
 * white texture and a fixed warm colour at low alpha.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    public sealed class AdventureTerritoryGraphic : MaskableGraphic
    {
        AdventureMapPresentationData composition;
        AdventureRegionArtwork region;
        Texture texture;
        bool highlight;

        public string ZoneKey => region?.zone_key;

        /// <summary>
        /// Falls back to white so the vertex colours alone show when no ground texture is set.
        /// </summary>
        public override Texture mainTexture => texture != null
            ? texture : Texture2D.whiteTexture;

        public void Render(AdventureMapPresentationData map,
            AdventureRegionArtwork territory, bool glow = false)
        {
            composition = map; region = territory; highlight = glow;
            texture = glow ? null : Core.ClientContent.Load<Texture2D>(
                AdventureTerrainPalette.Resource(map.terrain?.ground,
                "neutral_ground"));
            material = glow ? null : Core.ClientContent.Load<Material>(
                "QuaveZo/MapPresentation/TerritoryGround");
            SetAllDirty();
        }

        static Color BiomeColor(AdventureRegionArtwork region)
        {
            // A terrain tint counts only with exactly three components, each within 0..1;
            // otherwise the biome decides, with a fallback for unknown or missing biomes.
            var tint = region.terrain_tint;
            if (tint != null && tint.Length == 3 && tint[0] >= 0 && tint[0] <= 1 &&
                tint[1] >= 0 && tint[1] <= 1 && tint[2] >= 0 && tint[2] <= 1)
                return new Color(tint[0], tint[1], tint[2]);
            switch (region.biome)
            {
                case "snow": return new Color(.87f, .94f, 1);
                case "forest": return new Color(.58f, .75f, .36f);
                case "wetland": return new Color(.43f, .58f, .28f);
                case "volcanic": return new Color(.27f, .23f, .27f);
                case "rift": return new Color(.4f, .29f, .49f);
                case "mountain": return new Color(.7f, .77f, .51f);
                case "coast": return new Color(.84f, .76f, .53f);
                default: return new Color(.57f, .57f, .37f);
            }
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            if (composition == null || region == null) return;
            var bounds = rectTransform.rect;
            var color = highlight ? new Color(1f, .85f, .4f) : BiomeColor(region);
            const float peak = 0.96f;
            const int steps = 48;
            // Row-major coverage per vertex, kept so each cell can test its four corners.
            var coverage = new float[(steps + 1) * (steps + 1)];
            for (int yStep = 0; yStep <= steps; yStep++)
            for (int xStep = 0; xStep <= steps; xStep++)
            {
                var unit = new Vector2(xStep / (float)steps,
                    yStep / (float)steps);
                // Full coverage reaches .96 alpha in normal mode and .22 in glow mode.
                color.a = AdventureTerritoryField.Coverage(unit, composition,
                    region) * (highlight ? .22f : peak);
                coverage[yStep * (steps + 1) + xStep] = color.a;
                // UVs run from 0 to 2.5 across and 0 to 1.56 up, so the ground texture repeats
                // over the rect when its wrap mode allows.
                mesh.AddVert(bounds.min + Vector2.Scale(unit, bounds.size),
                    color, Vector2.Scale(unit, new Vector2(2.5f, 1.56f)));
                if (xStep > 0 && yStep > 0)
                {
                    // The cell's top-right vertex: with 48 steps the cell at (1, 1) uses 50, with
                    // left 49, below 1 and below-left 0.
                    int index = yStep * (steps + 1) + xStep;
                    // Nearly empty cells get no triangles, but their vertices are still added so
                    // later indices line up.
                    if (coverage[index] + coverage[index - 1] +
                        coverage[index - steps - 1] +
                        coverage[index - steps - 2] < .001f) continue;
                    mesh.AddTriangle(index - steps - 2, index - steps - 1, index);
                    mesh.AddTriangle(index - steps - 2, index, index - 1);
                }
            }
        }
    }
}
