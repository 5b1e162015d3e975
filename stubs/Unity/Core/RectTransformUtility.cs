// Stand-in for the Unity engine (RectTransformUtility); not the engine. Plain geometry over the
// RectTransform's rect, world corners and inverse transform. Canvases are screen-space overlay, so a
// screen point is a world point on the canvas plane and the camera argument is not needed.
namespace UnityEngine
{
    public sealed class RectTransformUtility
    {
        RectTransformUtility() { }

        static readonly Vector3[] s_Corners = new Vector3[4];

        // Bounds, in root's local space, of the world corners of child and every RectTransform under it.
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            RectTransform[] rects = child != null ? child.GetComponentsInChildren<RectTransform>(false) : null;
            if (root == null || rects == null || rects.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            foreach (RectTransform rect in rects)
            {
                rect.GetWorldCorners(s_Corners);
                for (int i = 0; i < 4; i++)
                {
                    Vector3 p = root.InverseTransformPoint(s_Corners[i]);
                    min = new Vector3(System.Math.Min(min.x, p.x), System.Math.Min(min.y, p.y), System.Math.Min(min.z, p.z));
                    max = new Vector3(System.Math.Max(max.x, p.x), System.Math.Max(max.y, p.y), System.Math.Max(max.z, p.z));
                }
            }
            return Bounds.FromMinMax(min, max);
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            Vector3 plane = rect.position;
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, plane.z));
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
        }
    }
}
