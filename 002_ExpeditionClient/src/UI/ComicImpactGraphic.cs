/*
 * Draws a ten-spiked comic burst filling the RectTransform: a center vertex plus twenty rim points
 * alternating full and 45% radius, filled in the graphic's color and edged by a dark outline band.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI {
[DisallowMultipleComponent] [RequireComponent(typeof(CanvasRenderer), typeof(RectTransform))]
public sealed class ComicImpactGraphic : MaskableGraphic {
    protected override void OnPopulateMesh(VertexHelper mesh) {
        mesh.Clear(); Rect r = rectTransform.rect; Vector2 c = r.center; UIVertex v = UIVertex.simpleVert;
        v.position = c; v.color = color; mesh.AddVert(v);
        for (int i = 0; i < 20; i++) {
            float a = i * Mathf.PI * 2f / 20f; float s = i % 2 == 0 ? 1f : .45f;
            Vector2 direction = new Vector2(Mathf.Cos(a) * r.width * .5f * s, Mathf.Sin(a) * r.height * .5f * s);
            // Each point adds two vertices: index 1+2i is the dark rim (keeping the graphic's
            // alpha), 2+2i the inner edge at 88%.
            v.position = c + direction; v.color = new Color32(18, 20, 27, (byte)Mathf.RoundToInt(color.a * 255f)); mesh.AddVert(v);
            v.position = c + direction * .88f; v.color = color; mesh.AddVert(v);
        }
        for (int i = 0; i < 20; i++) {
            int start = 1 + i * 2; int next = 1 + ((i + 1) % 20) * 2;
            mesh.AddTriangle(0, start + 1, next + 1); mesh.AddTriangle(start, next, start + 1); mesh.AddTriangle(next, next + 1, start + 1);
        }
    }
}}
