/*
 * Draws a frame mesh whose tint follows another Graphic. When a sprite is set, the frame draws it
 * either stretched or nine-sliced, optionally tiling the side edges. Without a sprite, it builds
 * nested octagonal rings with clipped corners and an optional shaded inner surface. The state
 * source's colour and its CanvasRenderer transition colour tint the mesh, and a selected sprite
 * replaces the normal one while the source shows the theme's Selected colour. LateUpdate rebuilds
 * only when those inputs change, and Configure and OnEnable keep the frame out of raycasts and
 * install FantasyControlFeedback for button roles, so the frame scales with hover and press.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Sprites;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent, RequireComponent(typeof(CanvasRenderer))]
    public sealed class FantasyFrameGraphic : MaskableGraphic
    {
        /// <summary>
        /// stateSource supplies the colour, alpha and transition tint that drive this frame, and
        /// its colour also decides which sprite is shown.
        /// </summary>
        [SerializeField] private Graphic stateSource;
        [SerializeField] private FantasyFrameRole role;
        [SerializeField] private bool paintSurface;
        /// <summary>
        /// illustrationBorder is the drawn corner size in UI units; the sprite's own slice borders
        /// are scaled to fit it.
        /// </summary>
        [SerializeField, Min(1f)] private float illustrationBorder = 9f;
        [SerializeField] private Sprite illustration;
        [SerializeField] private Sprite selectedIllustration;
        [SerializeField] private bool stretchIllustration;
        [SerializeField] private bool tileVerticalEdges;
        /// <summary>
        /// Inputs of the last rebuild; they start as clear, so the first LateUpdate normally marks
        /// the graphic dirty.
        /// </summary>
        private Color previousState = Color.clear, previousTransition = Color.clear;
        private Sprite previousIllustration;

        public Sprite Illustration { get { return illustration; } }
        /// <summary>
        /// Uses exact colour equality, so a source colour that has been tinted or blended away from
        /// Selected shows the normal sprite.
        /// </summary>
        public Sprite ActiveIllustration { get { return selectedIllustration != null && stateSource != null && stateSource.color == FantasyUiTheme.Selected ? selectedIllustration : illustration; } }
        /// <summary>
        /// Returns the sprite's texture so the canvas samples it with the UVs built in
        /// IllustratedFace; without a sprite, the base Graphic texture is used.
        /// </summary>
        public override Texture mainTexture { get { return ActiveIllustration ? ActiveIllustration.texture : base.mainTexture; } }
        public void ConfigureIllustration(Sprite normal, Sprite selected, float border, bool stretch = false, bool tileEdges = false)
        {
            illustration = normal; selectedIllustration = selected;
            // Border is kept at least 1, and SetAllDirty makes both mesh and material pick up the
            // new sprites.
            illustrationBorder = Mathf.Max(1f, border); stretchIllustration = stretch; tileVerticalEdges = tileEdges;
            SetAllDirty();
        }
        public Graphic StateSource { get { return stateSource; } }
        public FantasyFrameRole Role { get { return role; } }
        public bool PaintsSurface { get { return paintSurface; } }

        public void Configure(Graphic source, FantasyFrameRole frameRole, bool fill)
        {
            // With a sprite set, the serialized paintSurface overrides the fill argument, and the
            // frame moves behind its siblings when it fills or in front of them otherwise.
            if (illustration != null)
            {
                fill = paintSurface;
                if (fill) transform.SetAsFirstSibling(); else transform.SetAsLastSibling();
            }
            stateSource = source; role = frameRole; paintSurface = fill; raycastTarget = false; SetVerticesDirty(); BindFeedback();
        }
        protected override void OnEnable() { base.OnEnable(); raycastTarget = false; BindFeedback(); }
        private void BindFeedback()
        {
            // && binds tighter than ||, so an Icon frame binds only when the source itself carries
            // a Button, and a None frame never binds.
            if (stateSource == null || role == FantasyFrameRole.None || role == FantasyFrameRole.Icon &&
                stateSource.GetComponent<Button>() == null) return;
            Button button = stateSource.GetComponentInParent<Button>();
            // Feedback is installed only for the frame tied to the button's target graphic, which
            // makes this frame the button's scaled decoration.
            if (button == null || button.targetGraphic != stateSource) return;
            FantasyControlFeedback.Install(button, rectTransform);
        }
        private void LateUpdate()
        {
            Color state = stateSource != null ? stateSource.color : Color.white;
            // The renderer colour carries the Selectable colour-tint transition, which is separate
            // from Graphic.color, so both are watched.
            Color transition = stateSource != null ? stateSource.canvasRenderer.GetColor() : Color.white;
            Sprite activeIllustration = ActiveIllustration;
            if (state == previousState && transition == previousTransition && activeIllustration == previousIllustration) return;
            previousState = state; previousTransition = transition; previousIllustration = activeIllustration; SetAllDirty();
        }
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear(); Rect r = rectTransform.rect;
            // Frames narrower or shorter than 2 units produce an empty mesh.
            if (r.width < 2f || r.height < 2f) return;
            Color state = stateSource != null ? stateSource.color : Color.white;
            Color transition = stateSource != null ? stateSource.canvasRenderer.GetColor() : Color.white;
            // main combines this graphic's colour, the transition tint and the source alpha; for
            // example, own alpha 1, transition alpha 0.5 and source alpha 0.8 give 0.4.
            Color main = color * transition;
            main.a *= state.a;
            if (ActiveIllustration != null) { IllustratedFace(mesh, r, ActiveIllustration, illustrationBorder, main, stretchIllustration, tileVerticalEdges); return; }
            // For a 120 by 40 frame, side is 40, so band is 1 (its cap is 40/12, about 3.3), cut
            // is Clamp(1.8, 2, 8) = 2, and the inner surface starts 2 units in.
            float side = Mathf.Min(r.width, r.height), band = Mathf.Clamp(role == FantasyFrameRole.Icon ? 1.5f : 1f, 0.75f, side / 12f);
            float cut = Mathf.Clamp(band * 1.8f, 2f, side / 5f); Rect inner = Inset(r, band * 2f);
            // Icon rims take the source colour, but any colour with a channel above 0.94 is
            // replaced with Iron.
            Color rim = role == FantasyFrameRole.Icon ? state : FantasyUiTheme.Iron;
            if (role == FantasyFrameRole.Icon && rim.maxColorComponent > 0.94f) rim = FantasyUiTheme.Iron;
            // The surface alpha is set to 1 because the source alpha already reaches it through
            // main, so it is applied only once.
            if (paintSurface && inner.width > 0f && inner.height > 0f) { Color surface = state; surface.a = 1f; Face(mesh, inner, Mathf.Max(1f, cut - band), surface * main);
                // A strip at most 6 units or 12% of the inner height tall is drawn twice: a faint
                // warm band along the top and a darker band along the bottom.
                float highlight = Mathf.Min(6f, inner.height * 0.12f); Quad(mesh, new Rect(inner.xMin, inner.yMax - highlight, inner.width, highlight), new Color(1f, .95f, .86f, .07f) * main);
                Quad(mesh, new Rect(inner.xMin, inner.yMin, inner.width, highlight), new Color(.02f, .01f, 0f, .2f) * main); }
            // Three rings are drawn from the outside in: ink from the edge to one band, the rim
            // colour out to 1.65 bands, and ink again out to 2 bands, where the surface begins.
            // Each inner ring's cut is reduced by its inset, never below 1.
            Ring(mesh, r, Inset(r, band), cut, FantasyUiTheme.Ink * main);
            Ring(mesh, Inset(r, band), Inset(r, band * 1.65f), Mathf.Max(1f, cut - band), rim * main);
            Ring(mesh, Inset(r, band * 1.65f), inner, Mathf.Max(1f, cut - band * 1.65f), FantasyUiTheme.Ink * main);
        }
        private static void IllustratedFace(VertexHelper mesh, Rect bounds, Sprite sprite, float border, Color tint, bool stretch, bool tileEdges)
        {
            // The outer UV is the sprite's rectangle within its texture or atlas, so packed
            // sprites map correctly.
            Vector4 uv = DataUtility.GetOuterUV(sprite);
            if (stretch)
            {
                mesh.AddVert(new Vector2(bounds.xMin, bounds.yMin), tint, new Vector2(uv.x, uv.y));
                mesh.AddVert(new Vector2(bounds.xMax, bounds.yMin), tint, new Vector2(uv.z, uv.y));
                mesh.AddVert(new Vector2(bounds.xMax, bounds.yMax), tint, new Vector2(uv.z, uv.w));
                mesh.AddVert(new Vector2(bounds.xMin, bounds.yMax), tint, new Vector2(uv.x, uv.w));
                mesh.AddTriangle(0, 1, 2); mesh.AddTriangle(0, 2, 3); return;
            }
            Vector4 inner = DataUtility.GetInnerUV(sprite);
            // drawn is capped at 49% of the shorter side so opposite corners never meet. scale
            // maps the largest sprite border onto drawn; for example, border 9 and sprite borders
            // of 18 give 0.5, so each corner is 9 units wide. A border of at least 1 avoids
            // dividing by zero for unsliced sprites.
            float drawn = Mathf.Min(border, Mathf.Min(bounds.width, bounds.height) * 0.49f),
                  scale = drawn / Mathf.Max(1f, Mathf.Max(Mathf.Max(sprite.border.x, sprite.border.z), Mathf.Max(sprite.border.y, sprite.border.w)));
            // Four x and y cut lines with matching UV lines form a 3 by 3 grid of corner, edge and
            // centre cells.
            float[] x = { bounds.xMin, bounds.xMin + sprite.border.x * scale, bounds.xMax - sprite.border.z * scale, bounds.xMax },
                    y = { bounds.yMin, bounds.yMin + sprite.border.y * scale, bounds.yMax - sprite.border.w * scale, bounds.yMax },
                    u = { uv.x, inner.x, inner.z, uv.z }, v = { uv.y, inner.y, inner.w, uv.w };
            for (int row = 0; row < 3; row++) for (int column = 0; column < 3; column++)
            {
                // In the middle row, the left and right cells are tiled instead of stretched. Each
                // tile is the sprite's middle height times scale, and the last tile is cut short
                // with its v trimmed by the same fraction; for example, span 20 over 50 units
                // gives tiles of 20, 20 and 10, and the last tile uses half the v range.
                if (tileEdges && row == 1 && column != 1)
                {
                    float span = Mathf.Max(1f, (sprite.rect.height - sprite.border.y - sprite.border.w) * scale);
                    for (float at = y[row]; at < y[row + 1]; at += span)
                    {
                        float length = Mathf.Min(span, y[row + 1] - at);
                        TexturedQuad(mesh, new Rect(x[column], at, x[column + 1] - x[column], length),
                            u[column], v[row], u[column + 1], Mathf.Lerp(v[row], v[row + 1], length / span), tint);
                    }
                    continue;
                }
                // Every other cell is a single quad stretched between its grid lines.
                int first = mesh.currentVertCount;
                mesh.AddVert(new Vector2(x[column], y[row]), tint, new Vector2(u[column], v[row]));
                mesh.AddVert(new Vector2(x[column + 1], y[row]), tint, new Vector2(u[column + 1], v[row]));
                mesh.AddVert(new Vector2(x[column + 1], y[row + 1]), tint, new Vector2(u[column + 1], v[row + 1]));
                mesh.AddVert(new Vector2(x[column], y[row + 1]), tint, new Vector2(u[column], v[row + 1]));
                mesh.AddTriangle(first, first + 1, first + 2);
                mesh.AddTriangle(first, first + 2, first + 3);
            }
        }
        private static void TexturedQuad(VertexHelper mesh, Rect bounds, float u0, float v0, float u1, float v1, Color tint)
        {
            int first = mesh.currentVertCount;
            mesh.AddVert(new Vector2(bounds.xMin, bounds.yMin), tint, new Vector2(u0, v0));
            mesh.AddVert(new Vector2(bounds.xMax, bounds.yMin), tint, new Vector2(u1, v0));
            mesh.AddVert(new Vector2(bounds.xMax, bounds.yMax), tint, new Vector2(u1, v1));
            mesh.AddVert(new Vector2(bounds.xMin, bounds.yMax), tint, new Vector2(u0, v1));
            mesh.AddTriangle(first, first + 1, first + 2); mesh.AddTriangle(first, first + 2, first + 3);
        }
        /// <summary>
        /// Width and height floor at zero, so an inset larger than half the rect yields an empty
        /// rect rather than a negative one.
        /// </summary>
        private static Rect Inset(Rect r, float inset) { return new Rect(r.xMin + inset, r.yMin + inset, Mathf.Max(0f, r.width - inset * 2f), Mathf.Max(0f, r.height - inset * 2f)); }
        /// <summary>
        /// Returns the eight octagon corners counter-clockwise, starting at the left end of the
        /// bottom edge; cut is capped at 49% of the shorter side so neighbouring points never
        /// cross.
        /// </summary>
        private static Vector2 Point(Rect r, float cut, int index)
        {
            cut = Mathf.Min(cut, Mathf.Min(r.width, r.height) * 0.49f);
            switch (index)
            {
                case 0: return new Vector2(r.xMin + cut, r.yMin);
                case 1: return new Vector2(r.xMax - cut, r.yMin);
                case 2: return new Vector2(r.xMax, r.yMin + cut);
                case 3: return new Vector2(r.xMax, r.yMax - cut);
                case 4: return new Vector2(r.xMax - cut, r.yMax);
                case 5: return new Vector2(r.xMin + cut, r.yMax);
                case 6: return new Vector2(r.xMin, r.yMax - cut);
                default: return new Vector2(r.xMin, r.yMin + cut);
            }
        }
        private static void Ring(VertexHelper mesh, Rect outer, Rect inner, float cut, Color shade)
        {
            int first = mesh.currentVertCount;
            // Outer and inner points are interleaved, even indices outer and odd inner; the inner
            // cut is the outer cut minus the horizontal inset, floored at zero.
            for (int i = 0; i < 8; i++) { mesh.AddVert(Point(outer, cut, i), shade, Vector2.zero); mesh.AddVert(Point(inner, Mathf.Max(0f, cut - (outer.width - inner.width) * 0.5f), i), shade, Vector2.zero); }
            // Two triangles per side join outer points i and i+1 with the matching inner points,
            // forming a closed eight-segment band.
            for (int i = 0; i < 8; i++) { int next = (i + 1) % 8; mesh.AddTriangle(first + i * 2, first + next * 2, first + i * 2 + 1); mesh.AddTriangle(first + i * 2 + 1, first + next * 2, first + next * 2 + 1); }
        }
        private static void Face(VertexHelper mesh, Rect bounds, float cut, Color shade)
        {
            // The centre vertex anchors a fan of eight triangles to the octagon corners.
            int first = mesh.currentVertCount; mesh.AddVert(bounds.center, shade, Vector2.zero);
            for (int i = 0; i < 8; i++) mesh.AddVert(Point(bounds, cut, i), shade, Vector2.zero);
            for (int i = 0; i < 8; i++) mesh.AddTriangle(first, first + i + 1, first + (i + 1) % 8 + 1);
        }
        private static void Quad(VertexHelper mesh, Rect bounds, Color shade)
        {
            // Empty rects add no vertices, for example a highlight strip on a collapsed inner
            // area.
            if (bounds.width <= 0f || bounds.height <= 0f) return;
            int first = mesh.currentVertCount;
            mesh.AddVert(new Vector2(bounds.xMin, bounds.yMin), shade, Vector2.zero);
            mesh.AddVert(new Vector2(bounds.xMax, bounds.yMin), shade, Vector2.zero);
            mesh.AddVert(new Vector2(bounds.xMax, bounds.yMax), shade, Vector2.zero);
            mesh.AddVert(new Vector2(bounds.xMin, bounds.yMax), shade, Vector2.zero);
            mesh.AddTriangle(first, first + 1, first + 2); mesh.AddTriangle(first, first + 2, first + 3);
        }
        private static void Stud(VertexHelper mesh, Vector2 center, float radius, Color tint)
        {
            int first = mesh.currentVertCount;
            mesh.AddVert(center + new Vector2(-radius, 0), FantasyUiTheme.Ink * tint, Vector2.zero);
            mesh.AddVert(center + new Vector2(0, radius), new Color(1f, .87f, .48f) * tint, Vector2.zero);
            mesh.AddVert(center + new Vector2(radius, 0), FantasyUiTheme.Gold * tint, Vector2.zero);
            mesh.AddVert(center + new Vector2(0, -radius), new Color(.42f, .25f, .06f) * tint, Vector2.zero);
            mesh.AddTriangle(first, first + 1, first + 2); mesh.AddTriangle(first, first + 2, first + 3);
        }
    }
}
