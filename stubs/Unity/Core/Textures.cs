// Stand-in for the Unity engine (textures, sprites, materials, shaders); not the engine. Nothing is
// uploaded or drawn: sizes, settings, pixels and material properties are stored.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal Texture() { }

        internal int m_Width;
        internal int m_Height;
        internal int m_MipCount = 1;
        internal GraphicsFormat m_Format = GraphicsFormatUtility.RGBA8Srgb;

        public virtual int width => m_Width;
        public virtual int height => m_Height;
        public int mipmapCount => m_MipCount;
        public virtual GraphicsFormat graphicsFormat => m_Format;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D s_White;
        Color32[] m_Pixels;
        bool m_Readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Width = width;
            m_Height = height;
            // textureFormat is ignored here and every texture reports one of two 8-bit RGBA
            // formats; in Unity the graphics format follows textureFormat.
            m_Format = linear ? GraphicsFormatUtility.RGBA8UNorm : GraphicsFormatUtility.RGBA8Srgb;
            if (mipChain)
            {
                int size = Math.Max(1, Math.Max(width, height));
                while (size > 1) { size >>= 1; m_MipCount++; }
            }
        }

        // A 4x4 opaque white texture shared by every caller.
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null)
                {
                    s_White = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    var white = new Color32[16];
                    for (int i = 0; i < white.Length; i++) white[i] = new Color32(255, 255, 255, 255);
                    s_White.SetPixels32(white);
                }
                return s_White;
            }
        }

        public bool isReadable => m_Readable;

        internal Color32[] pixels => m_Pixels;

        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);

        public void SetPixels32(Color32[] colors, int miplevel)
        {
            if (!m_Readable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            // Colours for any mip level but 0 are dropped without error here; Unity writes them
            // into that level.
            if (miplevel != 0) return;
            if (colors == null || colors.Length != m_Width * m_Height)
                throw new ArgumentException("SetPixels32 needs " + (m_Width * m_Height) + " colours.");
            m_Pixels = (Color32[])colors.Clone();
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) m_Readable = false;
        }
    }

    public class RenderTexture : Texture
    {
        bool m_Created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width;
            m_Height = height;
            // format and depth are ignored here; Unity derives the colour format from format.
            m_Format = GraphicsFormatUtility.RGBA8UNorm;
        }

        public bool Create() { m_Created = true; return true; }

        public void Release() { m_Created = false; }

        internal bool created => m_Created;
    }

    public sealed class Sprite : Object
    {
        Texture2D m_Texture;
        Rect m_Rect;
        Vector2 m_Pivot;
        float m_PixelsPerUnit;
        Vector4 m_Border;

        internal Sprite() { }

        // pivot is given normalised within rect, as Unity takes it; Sprite.pivot reports it in pixels.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) return null;
            return new Sprite
            {
                m_Texture = texture,
                m_Rect = rect,
                m_Pivot = Vector2.Scale(pivot, rect.size),
                m_PixelsPerUnit = pixelsPerUnit,
                name = string.Empty,
            };
        }

        internal static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, Vector4 border)
        {
            var sprite = Create(texture, rect, pivot, pixelsPerUnit);
            if (sprite != null) sprite.m_Border = border;
            return sprite;
        }

        public Texture2D texture => m_Texture;
        public Rect rect => m_Rect;
        public Vector2 pivot => m_Pivot;
        public float pixelsPerUnit => m_PixelsPerUnit;
        public Vector4 border => m_Border;

        // Local-space bounds of the quad: the rect in units, offset so that the pivot is the origin.
        public Bounds bounds
        {
            get
            {
                float ppu = m_PixelsPerUnit > 0f ? m_PixelsPerUnit : 1f;
                Vector2 size = m_Rect.size / ppu;
                Vector2 center = (m_Rect.size * 0.5f - m_Pivot) / ppu;
                return new Bounds(new Vector3(center.x, center.y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }

        // Sprites made here carry no physics outline.
        public int GetPhysicsShapeCount() => 0;

        public int GetPhysicsShape(int shapeIdx, List<Vector2> physicsShape)
        {
            throw new IndexOutOfRangeException("Sprite has no physics shape " + shapeIdx + ".");
        }
    }

    public sealed class Shader : Object
    {
        internal Shader() { }
    }

    public class Material : Object
    {
        readonly Shader m_Shader;
        readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        readonly Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();
        readonly Dictionary<string, Vector4[]> m_VectorArrays = new Dictionary<string, Vector4[]>();
        readonly Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();

        public Material(Shader shader)
        {
            m_Shader = shader;
            if (shader != null) name = shader.name;
        }

        public Shader shader => m_Shader;

        public void SetFloat(string name, float value) => m_Floats[name] = value;
        public float GetFloat(string name) => m_Floats.TryGetValue(name, out float v) ? v : 0f;
        public void SetVector(string name, Vector4 value) => m_Vectors[name] = value;
        public Vector4 GetVector(string name) => m_Vectors.TryGetValue(name, out Vector4 v) ? v : Vector4.zero;
        public void SetVectorArray(string name, Vector4[] values) => m_VectorArrays[name] = values == null ? null : (Vector4[])values.Clone();
        public void SetTexture(string name, Texture value) => m_Textures[name] = value;
        public Texture GetTexture(string name) => m_Textures.TryGetValue(name, out Texture t) ? t : null;

        internal Vector4[] GetVectorArray(string name) => m_VectorArrays.TryGetValue(name, out Vector4[] v) ? v : null;
    }

    public sealed class AudioClip : Object
    {
        internal AudioClip() { }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    // Stand-in: the client names no value; the stand-in's textures report 8-bit RGBA formats.
    public enum GraphicsFormat
    {
    }

    public static class GraphicsFormatUtility
    {
        internal const GraphicsFormat RGBA8Srgb = (GraphicsFormat)4;
        internal const GraphicsFormat RGBA8UNorm = (GraphicsFormat)8;

        static bool IsRgba8(GraphicsFormat format) => format == RGBA8Srgb || format == RGBA8UNorm;

        /// <summary>
        /// Formats other than the two 8-bit RGBA ones give 0 here; Unity reports the real block
        /// dimensions and sizes for every format.
        /// </summary>
        public static uint GetBlockWidth(GraphicsFormat format) => IsRgba8(format) ? 1u : 0u;
        public static uint GetBlockHeight(GraphicsFormat format) => IsRgba8(format) ? 1u : 0u;
        public static uint GetBlockSize(GraphicsFormat format) => IsRgba8(format) ? 4u : 0u;
    }
}

namespace UnityEngine.Sprites
{
    public sealed class DataUtility
    {
        DataUtility() { }

        // (xMin, yMin, xMax, yMax) of the sprite's rect in texture UV space.
        public static Vector4 GetOuterUV(Sprite sprite)
        {
            Texture2D t = sprite != null ? sprite.texture : null;
            if (t == null || t.width <= 0 || t.height <= 0) return Vector4.zero;
            Rect r = sprite.rect;
            return new Vector4(r.xMin / t.width, r.yMin / t.height, r.xMax / t.width, r.yMax / t.height);
        }

        // The same rect shrunk by the border (left, bottom, right, top).
        public static Vector4 GetInnerUV(Sprite sprite)
        {
            Texture2D t = sprite != null ? sprite.texture : null;
            if (t == null || t.width <= 0 || t.height <= 0) return Vector4.zero;
            Rect r = sprite.rect;
            Vector4 b = sprite.border;
            return new Vector4((r.xMin + b.x) / t.width, (r.yMin + b.y) / t.height, (r.xMax - b.z) / t.width, (r.yMax - b.w) / t.height);
        }
    }
}
