// Stands in for the Unity engine (Transform, RectTransform); it is not the engine. Plain hierarchy and
// matrix-free math over the parent chain. A RectTransform keeps anchors, pivot, anchoredPosition and
// sizeDelta; its rect follows the parent's rect, and one without a RectTransform parent spans the screen
// (a screen-space canvas, so world units are screen pixels).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        [NonSerialized] internal Transform m_Parent;
        [NonSerialized] internal List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = new Vector3(1f, 1f, 1f);

        internal Transform() { }

        public Transform parent => m_Parent;

        public int childCount => m_Children.Count;

        public Transform GetChild(int index)
        {
            // An index out of range throws ArgumentOutOfRangeException here, while Unity throws
            // UnityException with this same message.
            if (index < 0 || index >= m_Children.Count) throw new ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds");
            return m_Children[index];
        }

        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        public Vector3 localPosition
        {
            get => GetLocalPosition();
            set => SetLocalPosition(value);
        }

        internal virtual Vector3 GetLocalPosition() => m_LocalPosition;
        internal virtual void SetLocalPosition(Vector3 value) { m_LocalPosition = value; }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set => m_LocalRotation = value;
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set => m_LocalScale = value;
        }

        public Vector3 position
        {
            get => m_Parent == null ? GetLocalPosition() : m_Parent.TransformPoint(GetLocalPosition());
            set => SetLocalPosition(m_Parent == null ? value : m_Parent.InverseTransformPoint(value));
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = GetLocalPosition() + m_LocalRotation * Vector3.Scale(m_LocalScale, position);
            return m_Parent == null ? p : m_Parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_Parent == null ? position : m_Parent.InverseTransformPoint(position);
            return Unscale(Quaternion.Inverse(m_LocalRotation) * (p - GetLocalPosition()), m_LocalScale);
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = m_LocalRotation * Vector3.Scale(m_LocalScale, vector);
            return m_Parent == null ? v : m_Parent.TransformVector(v);
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = m_Parent == null ? vector : m_Parent.InverseTransformVector(vector);
            return Unscale(Quaternion.Inverse(m_LocalRotation) * v, m_LocalScale);
        }

        static Vector3 Unscale(Vector3 v, Vector3 s) => new Vector3(
            s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);

        /// <summary>
        /// Multiplies the local scales up the parent chain component by component and ignores
        /// rotation, whereas Unity's lossyScale takes the parents' rotations into account.
        /// </summary>
        internal Vector3 LossyScale()
        {
            Vector3 s = m_LocalScale;
            for (Transform t = m_Parent; t != null; t = t.m_Parent) s = Vector3.Scale(s, t.m_LocalScale);
            return s;
        }

        public Transform Find(string n)
        {
            if (n == null) throw new ArgumentNullException(nameof(n));
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform child in current.m_Children)
                    if (child.m_GameObject != null && child.m_GameObject.name == part) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            if ((object)parent == null) return false;
            for (Transform t = this; t != null; t = t.m_Parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        IList SiblingList()
        {
            if (m_Parent != null) return m_Parent.m_Children;
            return m_GameObject != null && m_GameObject.m_Scene != null ? m_GameObject.m_Scene.roots : null;
        }

        object SiblingEntry => m_Parent != null ? (object)this : m_GameObject;

        public int GetSiblingIndex()
        {
            IList list = SiblingList();
            return list == null ? 0 : Math.Max(0, list.IndexOf(SiblingEntry));
        }

        public void SetSiblingIndex(int index)
        {
            IList list = SiblingList();
            if (list == null) return;
            object entry = SiblingEntry;
            int current = list.IndexOf(entry);
            if (current < 0) return;
            list.RemoveAt(current);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), entry);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_Parent) || m_GameObject == null || m_Destroyed) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot parent '" + name + "' under itself or one of its children.");
                return;
            }
            GameObject go = m_GameObject;
            bool wasActive = go.activeInHierarchy;
            Vector3 world = worldPositionStays ? position : default(Vector3);
            Vector3 lossy = worldPositionStays ? LossyScale() : default(Vector3);
            Vector2 size = worldPositionStays && this is RectTransform before ? before.rect.size : default(Vector2);

            Detach();
            if (parent != null)
            {
                m_Parent = parent;
                parent.m_Children.Add(this);
                SceneData target = parent.m_GameObject != null ? parent.m_GameObject.m_Scene : null;
                if (target != go.m_Scene) Scenes.SetSceneRecursive(go, target);
            }
            else if (go.m_Scene != null)
            {
                go.m_Scene.roots.Add(go);
            }

            // Only world position and lossy scale (and, for a RectTransform, rect size) are kept;
            // m_LocalRotation is left as it was, so the world rotation changes under a rotated
            // parent, whereas Unity's SetParent with worldPositionStays also keeps the world
            // rotation.
            if (worldPositionStays)
            {
                Vector3 parentLossy = m_Parent != null ? m_Parent.LossyScale() : new Vector3(1f, 1f, 1f);
                m_LocalScale = Unscale(lossy, parentLossy);
                if (this is RectTransform rt)
                {
                    Vector2 now = rt.rect.size;
                    rt.m_SizeDelta = rt.m_SizeDelta + (size - now);
                }
                position = world;
            }

            if (wasActive != go.activeInHierarchy) EngineCore.SyncHierarchy(go);
            if (this is RectTransform moved) moved.NotifyDimensions();
        }

        // Removes this transform from its parent's children or from its scene's roots.
        internal void Detach()
        {
            if (m_Parent != null)
            {
                m_Parent.m_Children.Remove(this);
                m_Parent = null;
            }
            else if (m_GameObject != null && m_GameObject.m_Scene != null)
            {
                m_GameObject.m_Scene.roots.Remove(m_GameObject);
            }
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        /// <summary>
        /// Only Left and Top are named here, while Unity's Edge also has Right (1) and Bottom (3);
        /// SetInsetAndSizeFromParentEdge still handles those two when they are passed as cast
        /// numbers.
        /// </summary>
        public enum Edge { Left = 0, Top = 2 }

        internal Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        internal Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 m_AnchoredPosition;
        internal Vector2 m_SizeDelta = new Vector2(100f, 100f);
        internal Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        [NonSerialized] internal Rect m_LastRect;
        [NonSerialized] internal bool m_HasLastRect;

        static int s_NotifyDepth;

        internal RectTransform() { }

        public Vector2 anchorMin
        {
            get => m_AnchorMin;
            set { m_AnchorMin = value; NotifyDimensions(); }
        }

        public Vector2 anchorMax
        {
            get => m_AnchorMax;
            set { m_AnchorMax = value; NotifyDimensions(); }
        }

        public Vector2 anchoredPosition
        {
            get => m_AnchoredPosition;
            set => m_AnchoredPosition = value;
        }

        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set { m_SizeDelta = value; NotifyDimensions(); }
        }

        public Vector2 pivot
        {
            get => m_Pivot;
            set { m_Pivot = value; NotifyDimensions(); }
        }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta = m_SizeDelta - offset;
                m_AnchoredPosition = m_AnchoredPosition + Vector2.Scale(offset, Vector2.one - m_Pivot);
                NotifyDimensions();
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta = m_SizeDelta + offset;
                m_AnchoredPosition = m_AnchoredPosition + Vector2.Scale(offset, m_Pivot);
                NotifyDimensions();
            }
        }

        internal static Vector2 ScreenSize => new Vector2(Screen.width, Screen.height);

        public Rect rect
        {
            get
            {
                Vector2 size;
                if (m_Parent is RectTransform p)
                {
                    Vector2 ps = p.rect.size;
                    size = new Vector2(ps.x * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x,
                                       ps.y * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y);
                }
                else size = ScreenSize;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        // The point in the parent's space that anchoredPosition is measured from.
        Vector2 AnchorReference()
        {
            if (m_Parent is RectTransform p)
            {
                Rect pr = p.rect;
                return new Vector2(
                    pr.x + pr.width * (m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x),
                    pr.y + pr.height * (m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y));
            }
            Vector2 screen = ScreenSize;
            return new Vector2(screen.x * m_Pivot.x, screen.y * m_Pivot.y);
        }

        internal override Vector3 GetLocalPosition()
        {
            Vector2 reference = AnchorReference();
            return new Vector3(reference.x + m_AnchoredPosition.x, reference.y + m_AnchoredPosition.y, m_LocalPosition.z);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            Vector2 reference = AnchorReference();
            m_AnchoredPosition = new Vector2(value.x - reference.x, value.y - reference.y);
            m_LocalPosition = new Vector3(0f, 0f, value.z);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int e = (int)edge;
            int axis = e == 2 || e == 3 ? 1 : 0;
            bool end = e == 1 || e == 2;
            float anchor = end ? 1f : 0f;
            float pivotValue = axis == 0 ? m_Pivot.x : m_Pivot.y;
            float position = end ? -inset - size * (1f - pivotValue) : inset + size * pivotValue;
            if (axis == 0)
            {
                m_AnchorMin.x = anchor; m_AnchorMax.x = anchor;
                m_SizeDelta.x = size; m_AnchoredPosition.x = position;
            }
            else
            {
                m_AnchorMin.y = anchor; m_AnchorMax.y = anchor;
                m_SizeDelta.y = size; m_AnchoredPosition.y = position;
            }
            NotifyDimensions();
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = m_Parent is RectTransform p ? p.rect.size : ScreenSize;
            if (axis == Axis.Horizontal) m_SizeDelta.x = size - parentSize.x * (m_AnchorMax.x - m_AnchorMin.x);
            else m_SizeDelta.y = size - parentSize.y * (m_AnchorMax.y - m_AnchorMin.y);
            NotifyDimensions();
        }

        // Records the rect silently (new or cloned transforms).
        internal void RememberRect()
        {
            m_LastRect = rect;
            m_HasLastRect = true;
        }

        // Sends OnRectTransformDimensionsChange when the rect changed, then lets children re-check theirs.
        internal void NotifyDimensions()
        {
            if (m_GameObject == null || m_Destroyed) return;
            Rect now = rect;
            if (m_HasLastRect && now == m_LastRect) return;
            bool sizeChanged = !m_HasLastRect || now.width != m_LastRect.width || now.height != m_LastRect.height;
            m_LastRect = now;
            m_HasLastRect = true;
            if (s_NotifyDepth > 64) return;
            s_NotifyDepth++;
            try
            {
                EngineCore.SendDimensionsChanged(m_GameObject);
                if (sizeChanged)
                    foreach (Transform child in m_Children.ToArray())
                        if (child is RectTransform rt && ReferenceEquals(rt.m_Parent, this)) rt.NotifyDimensions();
            }
            finally { s_NotifyDepth--; }
        }
    }
}
