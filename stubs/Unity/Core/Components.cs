// Stand-in for the Unity engine (camera, canvas, renderer and audio components); not the engine.
// Nothing is rendered or played: the values the client sets are stored.
using System;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        /// <summary>
        /// Unity derives aspect from the screen or target texture size until it is assigned. This
        /// stub starts at a fixed 16:9 (about 1.778) and never recomputes it.
        /// </summary>
        public float aspect { get; set; } = 16f / 9f;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; }
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public float farClipPlane { get; set; } = 1000f;
        public float nearClipPlane { get; set; } = 0.3f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int targetDisplay { get; set; }
        public RenderTexture targetTexture { get; set; }
        public Vector3 transparencySortAxis { get; set; } = new Vector3(0f, 0f, 1f);
        public TransparencySortMode transparencySortMode { get; set; }
    }

    // Screen-space overlay canvas: no camera, scale factor 1, nothing drawn.
    public sealed class Canvas : Behaviour
    {
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        public float scaleFactor => 1f;

        public Camera worldCamera => null;

        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
        Color m_Color = Color.white;

        public Color GetColor() => m_Color;
        public void SetColor(Color color) => m_Color = color;
    }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }

        float m_Volume = 1f;
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }

        internal bool isPlaying { get; private set; }

        /// <summary>
        /// In Unity, isPlaying turns false by itself when a non-looping clip finishes. Here it
        /// stays true after Play until Stop is called, and it is internal rather than public.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip clip) { }
    }

    public sealed class AudioListener : Behaviour
    {
        static float s_Volume = 1f;

        public static float volume { get => s_Volume; set => s_Volume = value; }
    }

    public class GridLayout : Behaviour
    {
        public enum CellLayout
        {
            Isometric = 2,
        }

        internal virtual CellLayout layout => default;
        internal virtual Vector3 size => Vector3.one;

        // Rectangle layout (the default, 0) scales by the cell size; isometric puts the cell x axis
        // along (+w/2, +h/2) and the y axis along (-w/2, +h/2).
        public Vector3 CellToLocalInterpolated(Vector3 cellPosition)
        {
            Vector3 s = size;
            if (layout == CellLayout.Isometric)
                return new Vector3((cellPosition.x - cellPosition.y) * s.x * 0.5f, (cellPosition.x + cellPosition.y) * s.y * 0.5f, cellPosition.z * s.z);
            return new Vector3(cellPosition.x * s.x, cellPosition.y * s.y, cellPosition.z * s.z);
        }
    }

    public sealed class Grid : GridLayout
    {
        public CellLayout cellLayout { get; set; }
        public Vector3 cellSize { get; set; } = Vector3.one;

        internal override CellLayout layout => cellLayout;
        internal override Vector3 size => cellSize;
    }
}
