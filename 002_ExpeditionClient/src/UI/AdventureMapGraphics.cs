/*
 * Builds the map's layered UI meshes from shared presentation data given in normalized 0..1 map
 * coordinates, which each graphic scales into its own rect. AdventureContinentField treats land as
 * a signed field (positive on land), traces the coast by bisecting rays, and blends biome tints.
 * AdventureContinentGraphic either fills that outline as a tinted, textured fan or draws shore
 * bands along it. AdventureTerrainWaterGraphic draws roads, rivers and rift lines, sampling the
 * same field to keep them on land. The other graphics draw label leader lines, fog blobs with a
 * focus haze, and a noise-feathered mesh for a RawImage, and each rebuilds only when its inputs
 * change.
 */
using System.Collections.Generic;
using Expedition.Client.Core;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    /// <summary>
    /// Stateless field helpers; Outline calls Distance 384 × 18 times, and each call loops over
    /// every region, so cost grows with region count.
    /// </summary>
    internal static class AdventureContinentField
    {
        /// <summary>
        /// Origin of the base disc, of Outline's rays and of the radial fill; Outline assumes each
        /// ray from here leaves the land only once.
        /// </summary>
        internal static readonly Vector2 Center = new Vector2(.50f, .56f);

        /// <summary>
        /// Returns a signed value that is positive on land and zero on the coast, built by smoothly
        /// merging a core disc, one lobe per region and a bridge back to the core, then clipping to
        /// a noisy outer disc.
        /// </summary>
        internal static float Distance(Vector2 point, AdventureMapPresentationData data)
        {
            // Ellipse is positive inside and zero on the rim, and it is scaled by the smaller
            // radius so values read roughly as distances.
            float signed = Ellipse(point, Center, new Vector2(.300f, .300f));
            foreach (AdventureRegionArtwork region in data.regions) {
                // Each lobe is centred .025 above its region position.
                Vector2 seed = new Vector2(region.position[0], region.position[1] + .025f);
                Vector2 radius = new Vector2(.160f, .150f);
                signed = Union(signed, Ellipse(point, seed, radius), .060f);
                // Bridge: projects the point onto the segment from Center to the seed, clamped to
                // its ends, and counts land within .085 of it, so a distant lobe stays joined to
                // the core; the .00001 floor avoids dividing by zero when a seed lies on Center.
                Vector2 inward = seed - Center;
                float position = Mathf.Clamp01(Vector2.Dot(point - Center, inward) / Mathf.Max(.00001f, inward.sqrMagnitude));
                signed = Union(signed, .085f - Vector2.Distance(point, Center + inward * position), .025f);
            }
            // Two noise octaves roughen the shore: bays vary by ±.0095 and cliffs by ±.017.
            float bayNoise = (Mathf.PerlinNoise(point.x * 21.7f + 13f, point.y * 24.3f + 9f) - .5f) * .019f;
            float cliffNoise = (Mathf.PerlinNoise(point.x * 6.2f + 3f, point.y * 7.9f + 17f) - .5f) * .034f;
            // Min intersects the land with a disc of radius .475 around (.5,.5), which keeps the
            // coast inside the rect; that disc carries only 30% of the bay noise.
            const float cliffRadius = .475f;
            float cliffs = Ellipse(point, new Vector2(.500f, .500f), new Vector2(cliffRadius, cliffRadius));
            return Mathf.Min(signed + bayNoise + cliffNoise, cliffs + bayNoise * .3f);
        }

        /// <summary>
        /// Example with radius (.3,.3): at the centre the result is .3, at the rim 0, and at twice
        /// the radius -.3.
        /// </summary>
        private static float Ellipse(Vector2 point, Vector2 center, Vector2 radius)
        { Vector2 value = point - center; return (1f - new Vector2(value.x / radius.x, value.y / radius.y).magnitude) * Mathf.Min(radius.x, radius.y); }

        /// <summary>
        /// Smooth maximum, which is a union for fields that are positive inside: once a exceeds b
        /// by the smoothness or more, blend is 1 and a is returned; with a = b = 0 and smoothness
        /// .06, blend is .5 and the result bulges to .06 × .25 = .015.
        /// </summary>
        private static float Union(float a, float b, float smoothness)
        {
            float blend = Mathf.Clamp01(.5f + .5f * (a - b) / smoothness);
            return Mathf.Lerp(b, a, blend) + smoothness * blend * (1f - blend);
        }

        /// <summary>
        /// Samples the coast as 384 points in angle order around Center, each found by bisecting
        /// along its ray for the last distance that still reads as land.
        /// </summary>
        internal static Vector2[] Outline(AdventureMapPresentationData data)
        {
            var points = new Vector2[384];
            for (int index = 0; index < points.Length; ++index)
            {
                float angle = index * Mathf.PI * 2f / points.Length;
                Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                float inside = 0f;
                float outside = 1.3f;
                // Eighteen halvings of the 0..1.3 bracket pin the crossing to about 0.000005; on a
                // ray that crosses the coast more than once, bisection settles on one crossing and
                // not necessarily the outermost.
                for (int step = 0; step < 18; ++step)
                {
                    float middle = (inside + outside) * .5f;
                    if (Distance(Center + direction * middle, data) >= 0f) inside = middle; else outside = middle;
                }
                Vector2 point = Center + direction * inside;
                // Clamps the point into a small margin so the outline never touches the rect
                // edges.
                points[index] = new Vector2(Mathf.Clamp(point.x, .012f, .988f), Mathf.Clamp(point.y, .018f, .982f));
            }
            return points;
        }

        /// <summary>
        /// Starts from white and pulls toward each region's biome colour by proximity; regions are
        /// applied in array order, so a later region overrides an earlier one where they overlap.
        /// </summary>
        internal static Color BiomeTint(Vector2 point, AdventureMapPresentationData data)
        {
            Color tint = Color.white;
            foreach (AdventureRegionArtwork region in data.regions)
            {
                Vector2 center = new Vector2(region.position[0], region.position[1] + .040f);
                // Mathf.SmoothStep interpolates from 0 to .78, so no region ever fully replaces
                // the tint; at distance .115 from the lifted centre the input is .5 and the weight
                // is .39, and from .23 outward it is 0.
                float weight = Mathf.SmoothStep(0f, .78f, 1f - Vector2.Distance(point, center) / .230f);
                // An unrecognised biome pulls toward white, which lightens the overlap instead of
                // leaving it unchanged.
                Color value = region.biome == "wetland" ? new Color(.60f, .79f, .56f)
                    : region.biome == "forest" ? new Color(.82f, .98f, .69f)
                    : region.biome == "volcanic" ? new Color(.47f, .43f, .42f)
                    : region.biome == "rift" ? new Color(.60f, .57f, .78f)
                    : region.biome == "snow" ? new Color(.81f, .92f, 1f)
                    : region.biome == "mountain" ? new Color(.79f, .82f, .79f) : Color.white;
                tint = Color.Lerp(tint, value, weight);
            }
            return tint;
        }
    }

    /// <summary>
    /// Draws the continent from a precomputed outline, either as a filled, textured disc fan or,
    /// when coastline is set, as shore bands along the outline.
    /// </summary>
    public sealed class AdventureContinentGraphic : MaskableGraphic
    {
        private AdventureMapPresentationData composition;
        private bool coastline;
        private Texture texture;
        private Vector2[] outline;
        /// <summary>
        /// Falls back to the white texture, so in coastline mode only vertex colours show.
        /// </summary>
        public override Texture mainTexture => texture != null ? texture : Texture2D.whiteTexture;

        /// <summary>
        /// Stores the outline array by reference and marks layout, vertices and material dirty, so
        /// the next rebuild uses all three inputs together.
        /// </summary>
        public void Render(AdventureMapPresentationData value, bool coast, Vector2[] boundary)
        { composition = value; coastline = coast; outline = boundary;
            // Only fill mode samples a texture; the name is resolved by
            // AdventureTerrainPalette.Resource from the terrain's ground value, with
            // "neutral_ground" as the second argument, and a null terrain passes null.
            texture = coast ? null : ClientContent.Load<Texture2D>(AdventureTerrainPalette.Resource(value.terrain?.ground, "neutral_ground"));
            SetAllDirty(); }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            // Leaves an empty mesh until Render has supplied both data and outline.
            if (composition == null || outline == null) return;
            Rect area = rectTransform.rect;
            Vector2 centre = AdventureContinentField.Center;
            // Coastline mode emits three quads for each outline segment, wrapping the last point
            // back to the first.
            if (coastline)
            {
                for (int index = 0; index < outline.Length; ++index)
                {
                    Vector2 a = outline[index], b = outline[(index + 1) % outline.Length];
                    // Uses radial directions from the centre instead of true edge normals, so
                    // bands widen slightly where the coast runs at an angle to the rays.
                    Vector2 aNormal = (a - centre).normalized, bNormal = (b - centre).normalized;
                    // Only the southern half, where the normal points down, gets a lip pushed down
                    // by up to .012, which shows a cliff face below the shore.
                    float aRaise = Mathf.Max(0f, -aNormal.y) * .012f, bRaise = Mathf.Max(0f, -bNormal.y) * .012f;
                    Vector2 aLip = a + new Vector2(0, -aRaise), bLip = b + new Vector2(0, -bRaise);
                    float noise = Mathf.PerlinNoise(index * .18f, 3f);
                    var ridge = Color.Lerp(new Color(.24f, .22f, .17f), new Color(.48f, .42f, .29f), noise);
                    // Strips run from the outside in: foam that fades from transparent to .55
                    // alpha, the dark cliff face down to the outline, and a sand band .009 inland.
                    Strip(mesh, area, aLip + aNormal * .011f, bLip + bNormal * .011f,
                        aLip + aNormal * .004f, bLip + bNormal * .004f, new Color(.13f, .35f, .35f, 0), new Color(.56f, .78f, .71f, .55f));
                    Strip(mesh, area, aLip + aNormal * .004f, bLip + bNormal * .004f, a, b, new Color(.19f, .23f, .18f, .85f), ridge);
                    Strip(mesh, area, a, b, a - aNormal * .009f, b - bNormal * .009f, new Color(.67f, .57f, .36f), new Color(.52f, .45f, .28f));
                }
                return;
            }
            // Fill mode: 13 rings of 385 vertices, where ring 0 sits on the centre and the extra
            // vertex per ring repeats the first so the fan closes.
            const int rings = 12;
            for (int ring = 0; ring <= rings; ++ring)
                for (int index = 0; index <= outline.Length; ++index)
                {
                    Vector2 boundary = outline[index % outline.Length];
                    Vector2 point = Vector2.Lerp(centre, boundary, ring / (float)rings);
                    Color tint = AdventureContinentField.BiomeTint(point, composition);
                    // The outermost ring is transparent; ring 11 is then moved out to 98.5% of the
                    // radius, so the land stays opaque almost to the coast and fades over a narrow
                    // band, while its tint is still sampled at 11/12.
                    tint.a = ring == rings ? 0f : 1f;
                    if (ring == rings - 1) point = Vector2.Lerp(centre, boundary, .985f);
                    // UVs scale map coordinates by 2.7 × 2.4, which tiles the ground texture
                    // across the continent.
                    mesh.AddVert(area.min + Vector2.Scale(point, area.size), tint, Vector2.Scale(point, new Vector2(2.7f, 2.4f)));
                    if (index <= 0 || ring <= 0) continue;
                    // p is this vertex's index; p - outline.Length - 1 is the same index on the
                    // previous ring and p - outline.Length - 2 is the index before it, so the two
                    // triangles fill one quad.
                    int p = ring * (outline.Length + 1) + index;
                    mesh.AddTriangle(p - outline.Length - 2, p - outline.Length - 1, p);
                    mesh.AddTriangle(p - outline.Length - 2, p, p - 1);
                }
        }

        /// <summary>
        /// Appends one quad with a and b on the outer edge and c and d on the inner edge; vertices
        /// go in the order a, b, d, c so both triangles keep the same winding.
        /// </summary>
        private static void Strip(VertexHelper mesh, Rect area, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color outer, Color inner)
        {
            int start = mesh.currentVertCount;
            mesh.AddVert(area.min + Vector2.Scale(a, area.size), outer, Vector2.zero);
            mesh.AddVert(area.min + Vector2.Scale(b, area.size), outer, Vector2.zero);
            mesh.AddVert(area.min + Vector2.Scale(d, area.size), inner, Vector2.zero);
            mesh.AddVert(area.min + Vector2.Scale(c, area.size), inner, Vector2.zero);
            mesh.AddTriangle(start, start + 1, start + 2);
            mesh.AddTriangle(start, start + 2, start + 3);
        }
    }

    /// <summary>
    /// Replaces a RawImage's quad with a 21 × 21 grid whose alpha feathers toward each side, with
    /// edge widths roughened by noise.
    /// </summary>
    public sealed class AdventureRegionTerrainMask : BaseMeshEffect
    {
        private Vector4 edges;
        private Vector2 alphaRange;

        public float Brightness { get; private set; } = 1;
        public float Saturation { get; private set; } = 1;

        /// <summary>
        /// Changes under .001 are ignored, which avoids a mesh rebuild every frame during small
        /// animations.
        /// </summary>
        public void Appearance(float brightness, float saturation)
        {
            if (Mathf.Abs(Brightness - brightness) < .001f
                && Mathf.Abs(Saturation - saturation) < .001f) return;
            Brightness = brightness;
            Saturation = saturation;
            graphic.SetVerticesDirty();
        }

        /// <summary>
        /// Components hold feather widths in normalized rect units: x left, y right, z bottom, w
        /// top; 0 disables feathering on that side.
        /// </summary>
        public void Blend(Vector4 value)
        {
            if (edges == value) return;
            edges = value;
            graphic.SetVerticesDirty();
        }

        /// <summary>
        /// A range is kept only if it lies within 0..1 with y above x; anything else becomes (0,0).
        /// </summary>
        public void AlphaRemap(Vector2 value)
        {
            if (value.x < 0f || value.y > 1f || value.y <= value.x) value = Vector2.zero;
            if (alphaRange == value) return;
            alphaRange = value;
            graphic.SetVerticesDirty();
        }

        public override void ModifyMesh(VertexHelper mesh)
        {
            // Any graphic other than a RawImage keeps its own mesh untouched, because the method
            // returns before Clear.
            if (!IsActive()) return;
            var image = graphic as RawImage;
            if (image == null) return;
            mesh.Clear();
            Rect area = image.rectTransform.rect;
            Rect coords = image.uvRect;
            for (int y = 0; y <= 20; y++)
                for (int x = 0; x <= 20; x++)
                {
                    Vector2 p = new Vector2(x / 20f, y / 20f);
                    // Scales each feather width by .7 to 1.3 at this vertex, which makes the faded
                    // edge irregular.
                    float noise = Mathf.Lerp(.7f, 1.3f, Mathf.PerlinNoise(p.x * 14f + 7f, p.y * 17f + 19f));
                    Color tint = image.color;
                    // Example: edges.x = .2 with noise 1 gives a vertex at p.x = .1 half the left
                    // fade, SmoothStep of .5 = .5, and the four side factors multiply.
                    tint.a *= Feather(p.x, edges.x * noise) * Feather(1f - p.x, edges.y * noise)
                        * Feather(p.y, edges.z * noise) * Feather(1f - p.y, edges.w * noise);
                    UIVertex vertex = UIVertex.simpleVert;
                    vertex.position = area.min + Vector2.Scale(p, area.size);
                    vertex.color = tint;
                    vertex.uv0 = coords.min + Vector2.Scale(p, coords.size);
                    // Brightness, saturation and the alpha range are packed into uv1 on every
                    // vertex; this class never reads them back.
                    vertex.uv1 = new Vector4(Brightness, Saturation, alphaRange.x, alphaRange.y);
                    mesh.AddVert(vertex);
                    if (x <= 0 || y <= 0) continue;
                    // i - 22 and i - 21 are the left and current columns of the previous row and i
                    // - 1 is the left neighbour, so two triangles fill each cell.
                    int i = y * 21 + x;
                    mesh.AddTriangle(i - 22, i - 21, i); mesh.AddTriangle(i - 22, i, i - 1);
                }
        }

        /// <summary>
        /// Fades from 0 at the edge to 1 at the given width; a zero or negative width returns 1, so
        /// no fade is applied.
        /// </summary>
        private static float Feather(float value, float width) =>
            width > 0f ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(value / width)) : 1f;
    }

    /// <summary>
    /// Draws roads, rivers and rift lines as chains of short quads; with territory boundaries it
    /// uses them, and otherwise it falls back to rivers laid out from the region positions.
    /// </summary>
    public sealed class AdventureTerrainWaterGraphic : MaskableGraphic
    {
        private AdventureMapPresentationData current;
        private List<AdventureTerritoryField.Boundary> boundaries;

        internal void Render(AdventureMapPresentationData value, List<AdventureTerritoryField.Boundary> edges = null)
        { current = value; boundaries = edges; SetVerticesDirty(); }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            if (current == null) return;
            // With boundaries, draws roads first and rivers after, so rivers lie on top of roads.
            if (boundaries != null)
            {
                Roads(mesh);
                foreach (var boundary in boundaries)
                {
                    // Only water boundaries carry rivers, and DarkRock ones are skipped even when
                    // they are water.
                    if (!boundary.Water || boundary.DarkRock) continue;
                    for (int i = 1; i < boundary.Points.Count; ++i)
                    {
                        Vector2 previous = boundary.Points[i - 1], point = boundary.Points[i];
                        // Segments longer than .06 are skipped, leaving a gap instead of a long
                        // straight reach.
                        if (Vector2.Distance(previous, point) > .06f) continue;
                        Vector2 anchor = previous;
                        // Neighbours are clamped at the ends of the list, so the first and last
                        // segments use a repeated point as their outer control.
                        Vector2 before = boundary.Points[Mathf.Max(0, i - 2)], after = boundary.Points[Mathf.Min(boundary.Points.Count - 1, i + 1)];
                        for (int step = 1; step <= 6; ++step)
                        {
                            float t = step / 6f;
                            // Catmull-Rom from previous to point, with before and after as outer
                            // controls; at t = 1 it lands exactly on point, so consecutive
                            // segments join.
                            Vector2 next = .5f * (2f * previous + (-before + point) * t
                                + (2f * before - 5f * previous + 4f * point - after) * t * t
                                + (-before + 3f * previous - 3f * point + after) * t * t * t);
                            // Three passes of 5, 2.8 and .8 units draw a dark bank, the water and
                            // a pale highlight.
                            Line(mesh, anchor, next, 5f, new Color(.19f, .24f, .19f, .75f));
                            Line(mesh, anchor, next, 2.8f, new Color(.29f, .57f, .60f, .85f));
                            Line(mesh, anchor, next, .8f, new Color(.65f, .82f, .78f, .80f));
                            anchor = next;
                        }
                    }
                }
                // Each rift or volcanic region sends one glowing crack from its seed to the centre
                // of every boundary it touches.
                foreach (var region in current.regions)
                {
                    if (region.biome != "rift" && region.biome != "volcanic") continue;
                    Vector2 source = AdventureTerritoryField.Seed(region);
                    foreach (var boundary in boundaries)
                    {
                        if (boundary.A != region && boundary.B != region) continue;
                        Vector2 target = boundary.Center, anchor = source;
                        for (int step = 1; step <= 18; ++step)
                        {
                            float t = step / 18f;
                            // The sine wobble does not fall to zero at t = 1, so a crack ends near
                            // the boundary centre rather than on it.
                            Vector2 next = Vector2.Lerp(source, target, t)
                                + new Vector2(Mathf.Sin(t * 13f) * .008f, Mathf.Sin(t * 9f) * .009f);
                            Color glow = region.biome == "rift" ? new Color(.64f, .34f, .79f, .75f) : new Color(.96f, .40f, .12f, .80f);
                            Line(mesh, anchor, next, 4f, new Color(.15f, .10f, .17f, .75f));
                            Line(mesh, anchor, next, 1.5f, glow);
                            anchor = next;
                        }
                    }
                }
                // Boundary mode never draws the fallback rivers below.
                return;
            }
            // Fallback: each snow or wetland region sends a single-wave river toward a coast
            // region, or toward (.09,.5) when there is none.
            for (int index = 0; index < current.regions.Length; ++index)
            {
                if (current.regions[index].biome != "snow" && current.regions[index].biome != "wetland") continue;
                Vector2 source = new Vector2(current.regions[index].position[0], current.regions[index].position[1]);
                Vector2 target = new Vector2(.090f, .50f);
                // When several regions are coast, the last one in the array is the target.
                foreach (var region in current.regions) if (region.biome == "coast") target = new Vector2(region.position[0], region.position[1]);
                Vector2 anchor = source;
                for (int step = 1; step <= 40; ++step)
                {
                    float t = step / 40f;
                    Vector2 next = Vector2.Lerp(source, target, t) + new Vector2(0f, Mathf.Sin(t * Mathf.PI * 2f) * .035f);
                    // Only steps on land or within .005 of the coast are drawn; anchor still
                    // advances, so the river shows gaps where it leaves the land.
                    if (AdventureContinentField.Distance(next, current) > -.005f)
                    {
                        Line(mesh, anchor, next, 5.5f, new Color(.16f, .29f, .25f));
                        Line(mesh, anchor, next, 3.2f, new Color(.24f, .58f, .61f));
                        Line(mesh, anchor + new Vector2(0, .002f), next + new Vector2(0, .002f), .7f, new Color(.7f, .87f, .78f));
                    }
                    anchor = next;
                }
            }
        }

        /// <summary>
        /// Grows a minimum spanning tree over region seeds (Prim's method on squared distance) from
        /// region 0, drawing one road for each edge added; with zero or one region nothing is
        /// drawn.
        /// </summary>
        private void Roads(VertexHelper mesh)
        {
            var connected = new HashSet<int> { 0 };
            while (connected.Count < current.regions.Length)
            {
                float best = float.PositiveInfinity; int from = -1, to = -1;
                foreach (var a in connected)
                    for (int b = 0; b < current.regions.Length; ++b)
                    {
                        if (connected.Contains(b)) continue;
                        float distance = Vector2.SqrMagnitude(AdventureTerritoryField.Seed(current.regions[a]) - AdventureTerritoryField.Seed(current.regions[b]));
                        if (distance < best) { best = distance; from = a; to = b; }
                    }
                // Stops when no unconnected region produced a distance smaller than infinity.
                if (to < 0) break;
                connected.Add(to);
                Vector2 start = AdventureTerritoryField.Seed(current.regions[from]), end = AdventureTerritoryField.Seed(current.regions[to]);
                Vector2 direction = end - start, normal = new Vector2(-direction.y, direction.x).normalized;
                Vector2 anchor = start;
                for (int step = 1; step <= 36; ++step)
                {
                    float t = step / 36f;
                    // One full sine wave bends the road sideways by up to .023 along the normal to
                    // its direction.
                    Vector2 point = Vector2.Lerp(start, end, t) + normal * Mathf.Sin(t * Mathf.PI * 2f) * .023f;
                    // Roads are drawn only more than .012 inside the coast, so they break off
                    // before reaching the shore.
                    if (AdventureContinentField.Distance(point, current) > .012f)
                    {
                        Line(mesh, anchor, point, 6.5f, new Color(.25f, .23f, .15f, .85f));
                        Line(mesh, anchor, point, 3.7f, new Color(.86f, .75f, .47f, .9f));
                    }
                    anchor = point;
                }
            }
        }

        /// <summary>
        /// Width is in the rect's local units, not map units, so lines keep their thickness when
        /// the rect is resized.
        /// </summary>
        private void Line(VertexHelper mesh, Vector2 from, Vector2 to, float width, Color tint)
        {
            Rect area = rectTransform.rect;
            Vector2 a = area.min + Vector2.Scale(from, area.size), b = area.min + Vector2.Scale(to, area.size);
            Vector2 half = new Vector2(-(b - a).y, (b - a).x).normalized * width * .5f;
            int start = mesh.currentVertCount;
            mesh.AddVert(a - half, tint, Vector2.zero); mesh.AddVert(a + half, tint, Vector2.zero);
            mesh.AddVert(b + half, tint, Vector2.zero); mesh.AddVert(b - half, tint, Vector2.zero);
            mesh.AddTriangle(start, start + 1, start + 2); mesh.AddTriangle(start, start + 2, start + 3);
        }
    }

    /// <summary>
    /// Draws a 1.4-unit leader line from a map marker to the nearest border point of its label
    /// plate.
    /// </summary>
    public sealed class AdventureMapCalloutGraphic : MaskableGraphic
    {
        private Vector2 from, to;

        /// <summary>
        /// Both transforms are mapped into this graphic's local space, so this graphic's rect
        /// position and scale affect the result.
        /// </summary>
        public void Place(RectTransform marker, RectTransform plate)
        {
            Vector2 start = (Vector2)rectTransform.InverseTransformPoint(marker.position), end = (Vector2)rectTransform.InverseTransformPoint(plate.position);
            Vector2 delta = start - end, half = plate.rect.size * .5f;
            // Scales the offset so it lands on the plate's border: with half size (50,20) and
            // offset (100,20) the ratios are 2 and 1, boundary is 2, and the edge sits at (50,10)
            // from the plate centre; a marker inside the plate gives a zero-length line.
            float boundary = Mathf.Max(Mathf.Abs(delta.x) / half.x, Mathf.Abs(delta.y) / half.y);
            Vector2 edge = boundary > 1f ? end + delta / boundary : start;
            // Pulls the start 9 units toward the plate, leaving a gap at the marker; if the two
            // are closer than that, it stops on the edge.
            start = Vector2.MoveTowards(start, edge, 9f);
            if (from == start && to == edge) return;
            from = start; to = edge; SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            // Lines shorter than one unit are not drawn.
            if ((from - to).sqrMagnitude < 1f) return;
            Vector2 half = new Vector2(-(to - from).y, (to - from).x).normalized * .7f;
            var color = new Color(.16f, .10f, .045f, .88f);
            mesh.AddVert(from - half, color, Vector2.zero); mesh.AddVert(from + half, color, Vector2.zero);
            mesh.AddVert(to + half, color, Vector2.zero); mesh.AddVert(to - half, color, Vector2.zero);
            mesh.AddTriangle(0, 1, 2); mesh.AddTriangle(0, 2, 3);
        }
    }

    /// <summary>
    /// Covers unfinished zones and the locked next town with soft noisy blobs, and can add a haze
    /// that dims everything outside a focused zone.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class AdventureMapFogGraphic : MaskableGraphic
    {
        /// <summary>
        /// Seed only shapes the blob outline in AddVertex; opacity is the blob's peak alpha before
        /// the radial fade.
        /// </summary>
        private struct Region { public Vector2 center; public float opacity; public int seed; }
        private readonly List<Region> regions = new List<Region>();
        /// <summary>
        /// Hash of the inputs from the last rebuild, used to skip rebuilding identical state.
        /// </summary>
        private int stateHash;
        /// <summary>
        /// Sum of the opacities of the blobs added in the last rebuild.
        /// </summary>
        public float Coverage { get; private set; }
        private string focusedKey;
        private Rect focusBounds;
        private Vector2[] focusTerritory;
        private float focusAmount;

        /// <summary>
        /// Takes the focus rectangle from AdventureMapZoneHit.FocusRect and, when one exists, the
        /// zone's territory polygon; an amount of 0 or a null key hides the haze.
        /// </summary>
        public void SetFocus(AdventureMapPresentationData map, string key, float amount)
        {
            Rect bounds = AdventureMapZoneHit.FocusRect(map, key);
            var territory = map?.spriteMapField?.Zone(key)?.territory;
            // The territory is compared by reference, so a new array with the same points still
            // forces a rebuild.
            if (focusedKey == key && focusBounds == bounds && focusTerritory == territory
                && Mathf.Abs(focusAmount - amount) < .001f) return;
            focusedKey = key; focusBounds = bounds; focusTerritory = territory; focusAmount = amount;
            SetVerticesDirty();
        }

        /// <summary>
        /// Rebuilds the blobs only when zone keys and positions, fragment flags, the town unlock
        /// flag or the next town position change; the first call always builds because regions is
        /// empty.
        /// </summary>
        public void Render(AdventureZoneCatalog catalog)
        {
            int hash = 0;
            foreach (var zone in catalog.zones)
            {
                float[] position = AdventureMapPresentation.ZonePosition(catalog, zone);
                hash = unchecked(hash * 31 + zone.key.GetHashCode() + position[0].GetHashCode() + position[1].GetHashCode());
            }
            float[] nextTown = AdventureMapPresentation.NextTownPosition(catalog);
            foreach (var fragment in catalog.progression.fragments) hash = unchecked(hash * 31 + (fragment.obtained ? 1 : 0));
            hash = unchecked(hash * 31 + (catalog.progression.town2_unlocked ? 1 : 0) + nextTown[0].GetHashCode() + nextTown[1].GetHashCode());
            if (hash == stateHash && regions.Count > 0) return;
            stateHash = hash;
            regions.Clear();
            Coverage = 0f;
            foreach (var zone in catalog.zones)
            {
                bool complete = false;
                // Only the first fragment with the zone's bracket key counts, and a zone is clear
                // only when every fragment is held and that fragment is obtained.
                foreach (var fragment in catalog.progression.fragments)
                    if (fragment.bracket_key == zone.bracket_key) { complete = catalog.progression.HasAllFragments && fragment.obtained; break; }
                float opacity = complete ? 0f : .055f;
                float[] position = AdventureMapPresentation.ZonePosition(catalog, zone);
                Add(new Vector2(position[0], position[1]), opacity, zone.key.GetHashCode());
            }
            // The locked next town gets a much denser .9 blob; once unlocked, Add drops it.
            Add(new Vector2(nextTown[0], nextTown[1]), catalog.progression.town2_unlocked ? 0 : .900f, catalog.next_town.key.GetHashCode());
            SetVerticesDirty();
        }

        /// <summary>
        /// Zero or negative opacity adds nothing; example: three unfinished zones plus the locked
        /// town give Coverage 3 × .055 + .9 = 1.065.
        /// </summary>
        private void Add(Vector2 center, float opacity, int seed)
        {
            if (opacity <= 0f) return;
            regions.Add(new Region { center = center, opacity = opacity, seed = seed });
            Coverage += opacity;
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect area = rectTransform.rect;
            foreach (var reg in regions)
            {
                Vector2 center = area.min + Vector2.Scale(reg.center, area.size);
                // Each blob has 10 rings × 36 sectors, and each cell emits its own four vertices,
                // so one blob costs 1440 vertices.
                for (int ring = 0; ring < 10; ring++)
                {
                    float a = ring / 10f, b = (ring + 1f) / 10f;
                    for (int index = 0; index < 36; index++)
                    {
                        float first = index * Mathf.PI * 2f / 36f, second = (index + 1f) * Mathf.PI * 2f / 36f;
                        int start = mesh.currentVertCount;
                        AddVertex(mesh, center, area.size, reg, a, first);
                        AddVertex(mesh, center, area.size, reg, a, second);
                        AddVertex(mesh, center, area.size, reg, b, second);
                        AddVertex(mesh, center, area.size, reg, b, first);
                        mesh.AddTriangle(start, start + 1, start + 2);
                        mesh.AddTriangle(start, start + 2, start + 3);
                    }
                }
            }
            // The haze comes after the blobs, so it draws over them.
            if (focusedKey != null && focusAmount > 0) FocusHaze(mesh, area);
        }

        /// <summary>
        /// Covers twice the rect, from -.5 to 1.5 on both axes, with a 73 × 51 vertex grid, so the
        /// dimming reaches past the map edges.
        /// </summary>
        private void FocusHaze(VertexHelper mesh, Rect area)
        {
            const int columns = 72, rows = 50;
            for (int row = 0; row <= rows; ++row)
                for (int column = 0; column <= columns; ++column)
                {
                    Vector2 point = new Vector2(-.5f + 2f * column / columns, -.5f + 2f * row / rows);
                    Vector2 relative = point - focusBounds.center;
                    // Box distance from the focus centre: 1 on the rect's border, below 1 inside.
                    float body = Mathf.Max(Mathf.Abs(relative.x) / (focusBounds.width * .5f), Mathf.Abs(relative.y) / (focusBounds.height * .5f));
                    float movingEdge = (Mathf.PerlinNoise(point.x * 34f + 11f, point.y * 31f + 5f) - .5f) * .160f;
                    // Haze starts at .78 of the box and is full at 1.2, shifted by noise of ±.08,
                    // so the border of the clear area wavers.
                    float alpha = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.78f, 1.2f, body + movingEdge)) * .86f * focusAmount;
                    // A polygon with at least three points replaces the box result with a fade
                    // based on the nearest edge.
                    if (focusTerritory != null && focusTerritory.Length >= 3)
                    {
                        float distance = float.PositiveInfinity;
                        for (int previous = focusTerritory.Length - 1, current = 0; current < focusTerritory.Length; previous = current++)
                        {
                            Vector2 start = focusTerritory[previous], edge = focusTerritory[current] - start;
                            float time = Mathf.Clamp01(Vector2.Dot(point - start, edge) / Mathf.Max(.000001f, edge.sqrMagnitude));
                            distance = Mathf.Min(distance, Vector2.Distance(point, start + edge * time));
                        }
                        // When AdventureSpriteMapConfiguration.Inside reports the point within the
                        // territory, the distance is negated, so it acts as a signed distance that
                        // is negative inside.
                        if (AdventureSpriteMapConfiguration.Inside(focusTerritory, point)) distance = -distance;
                        // Clear up to .012 inside the polygon and full at .025 outside; the noise
                        // is scaled down to ±.002, so this edge barely wavers, and the alpha peaks
                        // at .92.
                        alpha = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(-.012f, .025f, distance + movingEdge *
                            .025f)) * .92f * focusAmount;
                    }
                    int vertex = mesh.currentVertCount;
                    mesh.AddVert(area.min + Vector2.Scale(point, area.size), new Color(.36f, .42f, .43f, alpha), Vector2.zero);
                    if (column <= 0 || row <= 0) continue;
                    // Same grid indexing as the other meshes, with a row stride of columns + 1.
                    mesh.AddTriangle(vertex - columns - 2, vertex - columns - 1, vertex);
                    mesh.AddTriangle(vertex - columns - 2, vertex, vertex - 1);
                }
        }

        /// <summary>
        /// Places one vertex of a blob: an ellipse spanning .155 × .14 of the rect at full radius,
        /// with a lobed outline, fading outward.
        /// </summary>
        private static void AddVertex(VertexHelper mesh, Vector2 center, Vector2 size, Region region, float radius, float angle)
        {
            // The low 8 bits of the seed give a phase from 0 to 6.375 radians, so zones get
            // differently shaped blobs.
            float phase = (region.seed & 255) * .025f;
            // Three- and seven-lobe waves vary the radius by up to ±22%.
            float side = 1f + .13f * Mathf.Sin(angle * 3f + phase) + .09f * Mathf.Sin(angle * 7f - phase);
            Vector2 point = center + Vector2.Scale(size, new Vector2(Mathf.Cos(angle) * .155f, Mathf.Sin(angle) * .140f)) * radius * side;
            // Mathf.SmoothStep interpolates from .2 to 1, so alpha is .8 of opacity at the centre,
            // .4 at half radius (SmoothStep gives .6), and 0 at the rim.
            Color color = new Color(.18f, .22f, .23f, region.opacity * (1f - Mathf.SmoothStep(.20f, 1f, radius)));
            mesh.AddVert(point, color, Vector2.zero);
        }
    }
}
