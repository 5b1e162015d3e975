/*
 * Replaces a UI graphic's geometry with a parchment sheet that has a jagged edge and a drop
 * shadow. The sheet is stacked from triangle-fan fills of one shared outline, followed by faint
 * streak quads and a small corner mark. Later triangles draw over earlier ones, so the call order
 * inside ModifyMesh sets the layering.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class AdventureParchmentSurface : BaseMeshEffect
    {
        /// <summary>
        /// Clears the mesh, so whatever geometry the graphic generated is discarded. Rects narrower
        /// or shorter than 2 units end up with no geometry at all.
        /// </summary>
        public override void ModifyMesh(VertexHelper mesh)
        {
            if (!IsActive()) return;
            mesh.Clear();
            Rect r = graphic.rectTransform.rect;
            if (r.width < 2f || r.height < 2f) return;
            Color c = graphic.color;
            Vector2[] outline = Outline(r);
            // The shadow fan's center is moved by the same (1.5, -2) offset that is passed in, so
            // the whole outline moves down and right at full size.
            Fill(mesh, outline, r.center + new Vector2(1.5f, -2f), new Color(0.08f, 0.045f, 0.025f, 0.45f), 1f, new Vector2(1.5f, -2f));
            // A dark rim drawn at full size that uses the graphic's alpha; the next fill covers
            // all of it except a band about 6% wide at the edge.
            Fill(mesh, outline, r.center, new Color(0.25f, 0.14f, 0.065f, c.a), 1f, Vector2.zero);
            // The graphic's own color, scaled to 94% about the center.
            Fill(mesh, outline, r.center, c, .94f, Vector2.zero);
            // An 8×8 grid of faint streaks, inset 5 units horizontally and 4 vertically. The noise
            // inputs are fixed, so every rebuild gives the same pattern.
            for (int y = 0; y < 8; y++) for (int x = 0; x < 8; x++)
            {
                Vector2 center = new Vector2(Mathf.Lerp(r.xMin + 5f, r.xMax - 5f, (x + .5f) / 8f), Mathf.Lerp(r.yMin + 4f, r.yMax - 4f, (y + .5f) / 8f));
                float n = Mathf.PerlinNoise(x * .61f + 4f, y * .71f + 2f);
                Color spot = n > .5f ? new Color(1f, .89f, .66f, .025f) : new Color(.28f, .15f, .04f, .045f);
                // Each streak is 65% of a cell wide and 1 to 3 units tall, with the height taken
                // from the same noise value. Values above .5 give a light streak and the rest a
                // dark one.
                Quad(mesh, center, new Vector2(r.width / 8f * .65f, 1f + n * 2f), spot);
            }
            Quad(mesh, new Vector2(r.xMin + 8f, r.yMax - 5f), new Vector2(5f, 1f), new Color(.36f, .19f, .065f, .6f));
        }

        /// <summary>
        /// Fourteen points run counterclockwise from the bottom-left corner. Offsets of 0 to 3
        /// units from each side make the torn edge, and fractional positions keep it in proportion
        /// at any size.
        /// </summary>
        private static Vector2[] Outline(Rect r) => new[]
        {
            new Vector2(r.xMin + 3f, r.yMin + 1f), new Vector2(r.xMin + r.width * .22f, r.yMin + 2f), new Vector2(r.xMin + r.width * .48f, r.yMin), new Vector2(r.xMin + r.width * .75f, r.yMin + 1f),
            new Vector2(r.xMax - 2f, r.yMin + 2f), new Vector2(r.xMax, r.yMin + r.height * .3f), new Vector2(r.xMax - 2f, r.yMin + r.height * .62f), new Vector2(r.xMax - 1f, r.yMax - 2f),
            new Vector2(r.xMax - r.width * .23f, r.yMax), new Vector2(r.xMin + r.width * .49f, r.yMax - 1f), new Vector2(r.xMin + r.width * .22f, r.yMax - 2f), new Vector2(r.xMin + 2f, r.yMax),
            new Vector2(r.xMin, r.yMax - r.height * .27f), new Vector2(r.xMin + 2f, r.yMin + r.height * .34f)
        };

        /// <summary>
        /// Builds a triangle fan from a center vertex through every outline point, wrapping back to
        /// the first point. It relies on each point being visible in a straight line from the
        /// center.
        /// </summary>
        private static void Fill(VertexHelper mesh, Vector2[] points, Vector2 center, Color tint, float scale, Vector2 offset)
        {
            int start = mesh.currentVertCount;
            mesh.AddVert(center, tint, Vector2.zero);
            // Points are scaled about pivot and then shifted by offset; with scale 1 this only
            // translates the outline.
            Vector2 pivot = center - offset;
            foreach (Vector2 p in points) mesh.AddVert(pivot + (p - pivot) * scale + offset, tint, Vector2.zero);
            for (int i = 0; i < points.Length; i++) mesh.AddTriangle(start, start + i + 1, start + ((i + 1) % points.Length) + 1);
        }

        /// <summary>
        /// Adds an axis-aligned rectangle of the given full size, centered on center, as two
        /// triangles.
        /// </summary>
        private static void Quad(VertexHelper mesh, Vector2 center, Vector2 size, Color tint)
        {
            int start = mesh.currentVertCount;
            mesh.AddVert(center - size * .5f, tint, Vector2.zero);
            mesh.AddVert(center + new Vector2(size.x, -size.y) * .5f, tint, Vector2.zero);
            mesh.AddVert(center + size * .5f, tint, Vector2.zero);
            mesh.AddVert(center + new Vector2(-size.x, size.y) * .5f, tint, Vector2.zero);
            mesh.AddTriangle(start, start + 1, start + 2);
            mesh.AddTriangle(start, start + 2, start + 3);
        }
    }
}
