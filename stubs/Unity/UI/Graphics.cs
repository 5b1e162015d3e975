// Stand-in for uGUI's graphics (Graphic, Image, RawImage, mesh effects, VertexHelper). Not Unity's code:
// nothing is drawn. Values are stored, dirty calls only mark dirty, and the internal Rebuild runs
// OnPopulateMesh and the mesh effects into a VertexHelper so that mesh code can be exercised.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        internal readonly List<UIVertex> vertices = new List<UIVertex>();
        internal readonly List<int> indices = new List<int>();

        /// <summary>
        /// Internal in this stub, where Unity's VertexHelper has public constructors, one of them
        /// taking a Mesh.
        /// </summary>
        internal VertexHelper() { }

        public int currentVertCount => vertices.Count;

        public void AddVert(UIVertex v) { vertices.Add(v); }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            var v = UIVertex.simpleVert;
            v.position = position;
            v.color = color;
            v.uv0 = uv0;
            vertices.Add(v);
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i) { vertex = vertices[i]; }

        public void SetUIVertex(UIVertex vertex, int i) { vertices[i] = vertex; }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            indices.Add(idx0);
            indices.Add(idx1);
            indices.Add(idx2);
        }

        public void Clear()
        {
            vertices.Clear();
            indices.Clear();
        }
    }

    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] private Material m_Material;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;
        [NonSerialized] private RectTransform cachedRectTransform;
        [NonSerialized] private CanvasRenderer cachedCanvasRenderer;
        [NonSerialized] internal bool verticesDirty = true;
        [NonSerialized] internal bool materialDirty = true;
        [NonSerialized] internal VertexHelper lastMesh;

        public Canvas canvas => GetComponentInParent<Canvas>();

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (cachedCanvasRenderer == null) cachedCanvasRenderer = GetComponent<CanvasRenderer>();
                return cachedCanvasRenderer;
            }
        }

        public RectTransform rectTransform
        {
            get
            {
                if (cachedRectTransform == null) cachedRectTransform = transform as RectTransform;
                return cachedRectTransform;
            }
        }

        public virtual Color color
        {
            get => m_Color;
            set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); }
        }

        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }

        public virtual Texture mainTexture => Texture2D.whiteTexture;

        public virtual Material material
        {
            // May give null here; Unity's getter returns defaultMaterial when none is assigned.
            get => m_Material;
            set { if (m_Material == value) return; m_Material = value; SetMaterialDirty(); }
        }

        public virtual Material materialForRendering => material;

        /// <summary>
        /// Always the plain rect here; Unity snaps it to pixels when the graphic's screen-space
        /// canvas is pixel perfect.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default(Rect);

        public virtual void SetAllDirty()
        {
            SetVerticesDirty();
            SetMaterialDirty();
        }

        /// <summary>
        /// Only sets the flag, even while inactive; Unity returns early for an inactive graphic and
        /// otherwise registers it with CanvasUpdateRegistry for a rebuild and runs its dirty
        /// callbacks.
        /// </summary>
        public virtual void SetVerticesDirty() { verticesDirty = true; }

        public virtual void SetMaterialDirty() { materialDirty = true; }

        // The plain quad over the rect in the graphic's colour, as a graphic without its own mesh shows.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = GetPixelAdjustedRect();
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        // Builds the mesh as a canvas rebuild would: OnPopulateMesh, then the enabled mesh effects.
        internal VertexHelper Rebuild()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            foreach (var effect in GetComponentsInChildren<BaseMeshEffect>(true))
                if (effect != null && effect.gameObject == gameObject && effect.enabled) effect.ModifyMesh(vh);
            verticesDirty = materialDirty = false;
            lastMesh = vh;
            return vh;
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1 }

        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Type m_Type = Type.Simple;
        [SerializeField] private bool m_PreserveAspect;
        [SerializeField] private bool m_FillCenter = true;
        [SerializeField] private float m_FillAmount = 1f;
        [SerializeField] private bool m_UseSpriteMesh;
        [SerializeField] private float m_PixelsPerUnitMultiplier = 1f;

        public Sprite sprite
        {
            get => m_Sprite;
            set { if (m_Sprite == value) return; m_Sprite = value; SetAllDirty(); }
        }

        public Type type { get => m_Type; set { m_Type = value; SetVerticesDirty(); } }
        public bool preserveAspect { get => m_PreserveAspect; set { m_PreserveAspect = value; SetVerticesDirty(); } }
        public bool fillCenter { get => m_FillCenter; set { m_FillCenter = value; SetVerticesDirty(); } }
        public float fillAmount { get => m_FillAmount; set { m_FillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
        public bool useSpriteMesh { get => m_UseSpriteMesh; set { m_UseSpriteMesh = value; SetVerticesDirty(); } }

        public float pixelsPerUnitMultiplier
        {
            get => m_PixelsPerUnitMultiplier;
            set { m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); SetVerticesDirty(); }
        }

        // Sprite pixels per unit over the canvas' reference pixels per unit (100 by default).
        public float pixelsPerUnit => (m_Sprite != null ? m_Sprite.pixelsPerUnit : 100f) / 100f;

        public override Material material { get => base.material; set => base.material = value; }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] private Texture m_Texture;
        [SerializeField] private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture
        {
            get => m_Texture;
            set { if (m_Texture == value) return; m_Texture = value; SetAllDirty(); }
        }

        public Rect uvRect
        {
            get => m_UVRect;
            set { if (m_UVRect == value) return; m_UVRect = value; SetVerticesDirty(); }
        }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        [NonSerialized] private Graphic cachedGraphic;

        protected Graphic graphic
        {
            get
            {
                if (cachedGraphic == null) cachedGraphic = GetComponent<Graphic>();
                return cachedGraphic;
            }
        }

        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect
    {
        [SerializeField] private Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] private Vector2 m_EffectDistance = new Vector2(1f, -1f);

        public Color effectColor { get => m_EffectColor; set { m_EffectColor = value; if (graphic != null) graphic.SetVerticesDirty(); } }
        public Vector2 effectDistance { get => m_EffectDistance; set { m_EffectDistance = value; if (graphic != null) graphic.SetVerticesDirty(); } }

        // Puts an offset, tinted copy of the mesh beneath it.
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive() || vh == null) return;
            int count = vh.vertices.Count, triangles = vh.indices.Count;
            Color32 tint = m_EffectColor;
            for (int i = 0; i < count; i++)
            {
                var v = vh.vertices[i];
                v.position = v.position + (Vector3)m_EffectDistance;
                // The tint replaces the colour; Unity's Shadow, by default, scales the tint's
                // alpha by each vertex's alpha.
                v.color = tint;
                vh.vertices.Add(v);
            }
            var shadowIndices = new List<int>(triangles);
            for (int i = 0; i < triangles; i++) shadowIndices.Add(vh.indices[i] + count);
            vh.indices.InsertRange(0, shadowIndices);
        }
    }

    /// <summary>
    /// Adds one copy as Shadow does, unlike Unity's Outline, which adds four, offset diagonally by
    /// the effect distance.
    /// </summary>
    public class Outline : Shadow { }

    /// <summary>
    /// Clips nothing in this stub, unlike Unity's RectMask2D, which clips child graphics to its
    /// rect.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour { }

    public class CanvasUpdateRegistry
    {
        private CanvasUpdateRegistry() { }
        /// <summary>
        /// Fixed false here; Unity's return true while the registry runs its graphic or layout
        /// rebuild.
        /// </summary>
        public static bool IsRebuildingGraphics() => false;
        public static bool IsRebuildingLayout() => false;
    }
}
