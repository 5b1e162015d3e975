/*
 * Builds the rounded outline as a closed band of quads: each corner arc is sampled at outer and
 * inner radii, and neighbouring samples are joined all the way round. SetGeometry changes the
 * shape at runtime and marks the mesh for rebuilding.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    /// <summary>
    /// Draws a rounded-rectangle outline of the given stroke width in one MaskableGraphic.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class TownCardFrame : MaskableGraphic
    {
        [SerializeField, Min(0)] private float cornerRadius = 12f;
        [SerializeField, Min(.1f)] private float strokeWidth = 1f;
        private const int SegmentsPerCorner = 8;

        public void SetGeometry(float radius, float width)
        {
            // Applies the same lower limits as the serialized Min attributes. SetVerticesDirty
            // makes Unity call OnPopulateMesh again.
            cornerRadius = Mathf.Max(0, radius);
            strokeWidth = Mathf.Max(.1f, width);
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vertexHelper)
        {
            vertexHelper.Clear();
            Rect rect = GetPixelAdjustedRect();
            // Nothing is drawn when the rect is no wider or taller than two strokes. Example: with
            // stroke 1, a rect 2 units wide gives an empty mesh.
            if (rect.width <= strokeWidth * 2 || rect.height <= strokeWidth * 2) return;
            // The radius is capped at half the shorter side. inner is clamped at 0, and inner points
            // are kept inside the rect inset by the stroke, so the band is always stroke thick.
            float radius = Mathf.Min(cornerRadius, rect.width * .5f, rect.height * .5f);
            float inner = Mathf.Max(0, radius - strokeWidth);
            // Corner centres in counter-clockwise order starting at top-right, matching the angle
            // ranges 0–90, 90–180, 180–270 and 270–360 used below.
            var templateCenters = new[]
            {
                new Vector2(rect.xMax - radius, rect.yMax - radius),
                new Vector2(rect.xMin + radius, rect.yMax - radius),
                new Vector2(rect.xMin + radius, rect.yMin + radius),
                new Vector2(rect.xMax - radius, rect.yMin + radius)
            };

            UIVertex vertex = UIVertex.simpleVert;
            vertex.color = color;
            for (int corner = 0; corner < 4; corner++)
            {
                for (int segment = 0; segment <= SegmentsPerCorner; segment++)
                {
                    // Segments run from 0 to SegmentsPerCorner inclusive, so each corner adds 9
                    // outer/inner pairs. The gap between one corner's last pair and the next
                    // corner's first pair forms a straight side.
                    float angle = corner * 90f + segment * 90f / SegmentsPerCorner;
                    var direction = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad),
                        Mathf.Sin(angle * Mathf.Deg2Rad));
                    vertex.position = templateCenters[corner] + direction * radius;
                    vertexHelper.AddVert(vertex);
                    Vector2 innerPoint = templateCenters[corner] + direction * inner;
                    vertex.position = new Vector2(
                        Mathf.Clamp(innerPoint.x, rect.xMin + strokeWidth, rect.xMax - strokeWidth),
                        Mathf.Clamp(innerPoint.y, rect.yMin + strokeWidth, rect.yMax - strokeWidth));
                    vertexHelper.AddVert(vertex);
                }
            }

            // 36 equals 4 × (SegmentsPerCorner + 1) pairs, giving 72 vertices, so this value has
            // to follow SegmentsPerCorner. The modulo wraps the last pair back to the first to
            // close the ring.
            int vertexCount = 36;
            for (int index = 0; index < vertexCount; index++)
            {
                int next = (index + 1) % vertexCount;
                int outer = index * 2, inward = outer + 1;
                int nextOuter = next * 2, nextInward = nextOuter + 1;
                // Each step adds two triangles forming one quad between pair index and pair next.
                vertexHelper.AddTriangle(outer, inward, nextOuter);
                vertexHelper.AddTriangle(nextOuter, inward, nextInward);
            }
        }
    }
}
