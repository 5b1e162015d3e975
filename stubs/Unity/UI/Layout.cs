// Stand-in for uGUI's layout components (LayoutElement, layout groups, fitters, CanvasScaler,
// LayoutRebuilder, LayoutUtility). Not Unity's code: settings are stored and preferred sizes are a
// plain estimate; children are not moved or resized (layout is not rebuilt).
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        [SerializeField] private bool m_IgnoreLayout;
        [SerializeField] private float m_MinWidth = -1f;
        [SerializeField] private float m_MinHeight = -1f;
        [SerializeField] private float m_PreferredWidth = -1f;
        [SerializeField] private float m_PreferredHeight = -1f;
        [SerializeField] private float m_FlexibleWidth = -1f;
        [SerializeField] private float m_FlexibleHeight = -1f;
        [SerializeField] private float m_MaxWidth = -1f;
        [SerializeField] private float m_MaxHeight = -1f;

        public virtual bool ignoreLayout { get => m_IgnoreLayout; set => m_IgnoreLayout = value; }
        public virtual float minWidth { get => m_MinWidth; set => m_MinWidth = value; }
        public virtual float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
        public virtual float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
        public virtual float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
        public virtual float flexibleWidth { get => m_FlexibleWidth; set => m_FlexibleWidth = value; }
        public virtual float flexibleHeight { get => m_FlexibleHeight; set => m_FlexibleHeight = value; }
        public virtual float maxWidth { get => m_MaxWidth; set => m_MaxWidth = value; }
        public virtual float maxHeight { get => m_MaxHeight; set => m_MaxHeight = value; }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        [SerializeField] private RectOffset m_Padding = new RectOffset();
        [SerializeField] private TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;
        [NonSerialized] private List<RectTransform> children;
        [NonSerialized] internal Vector2 totalMinSize;
        [NonSerialized] internal Vector2 totalPreferredSize;
        [NonSerialized] internal bool layoutDirty;

        public RectOffset padding { get => m_Padding; set => SetProperty(ref m_Padding, value); }
        public TextAnchor childAlignment { get => m_ChildAlignment; set => SetProperty(ref m_ChildAlignment, value); }

        public virtual float preferredHeight => totalPreferredSize.y;

        internal List<RectTransform> rectChildren => children ??= new List<RectTransform>();

        public virtual void CalculateLayoutInputHorizontal() { GatherChildren(); }

        // The active children that take part in layout.
        internal void GatherChildren()
        {
            rectChildren.Clear();
            var rect = transform as RectTransform;
            if (rect == null) return;
            for (int i = 0; i < rect.childCount; i++)
            {
                var child = rect.GetChild(i) as RectTransform;
                if (child == null || !child.gameObject.activeInHierarchy) continue;
                var element = child.GetComponent<LayoutElement>();
                if (element != null && element.isActiveAndEnabled && element.ignoreLayout) continue;
                rectChildren.Add(child);
            }
        }

        public abstract void CalculateLayoutInputVertical();
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        /// <summary>
        /// Only raises layoutDirty; Unity's SetProperty marks the group for a layout rebuild.
        /// </summary>
        protected void SetProperty<T>(ref T currentValue, T newValue)
        {
            if ((currentValue == null && newValue == null) || (currentValue != null && currentValue.Equals(newValue))) return;
            currentValue = newValue;
            layoutDirty = true;
        }

        // Both axes' inputs, as a layout pass computes them before reading a preferred size.
        internal virtual void StandInCalculate()
        {
            CalculateLayoutInputHorizontal();
            CalculateLayoutInputVertical();
        }

        internal float PaddingAlong(int axis) => m_Padding == null ? 0f : axis == 0 ? m_Padding.horizontal : m_Padding.vertical;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] private float m_Spacing;
        [SerializeField] private bool m_ChildForceExpandWidth = true;
        [SerializeField] private bool m_ChildForceExpandHeight = true;
        [SerializeField] private bool m_ChildControlWidth = true;
        [SerializeField] private bool m_ChildControlHeight = true;

        public float spacing { get => m_Spacing; set => SetProperty(ref m_Spacing, value); }
        public bool childForceExpandWidth { get => m_ChildForceExpandWidth; set => SetProperty(ref m_ChildForceExpandWidth, value); }
        public bool childForceExpandHeight { get => m_ChildForceExpandHeight; set => SetProperty(ref m_ChildForceExpandHeight, value); }
        public bool childControlWidth { get => m_ChildControlWidth; set => SetProperty(ref m_ChildControlWidth, value); }
        public bool childControlHeight { get => m_ChildControlHeight; set => SetProperty(ref m_ChildControlHeight, value); }

        // Sums the children's sizes along the main axis (with spacing) and takes the largest across it.
        protected void CalcAlongAxis(int axis, bool isVertical)
        {
            GatherChildren();
            float pad = PaddingAlong(axis);
            bool across = isVertical != (axis == 1);
            bool controls = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            float totalMin = pad, totalPreferred = pad;
            foreach (var child in rectChildren)
            {
                if (child == null) continue;
                float min, preferred;
                if (controls)
                {
                    min = Math.Max(0f, LayoutUtility.GetMinSize(child, axis));
                    preferred = Math.Max(min, LayoutUtility.GetPreferredSize(child, axis));
                }
                else
                {
                    // Takes the rect's size, where Unity's group takes the child's sizeDelta on
                    // that axis; the two match only when the child's anchors meet on the axis,
                    // since a stretched child's rect adds part of the parent's size.
                    min = preferred = axis == 0 ? child.rect.width : child.rect.height;
                }
                if (across)
                {
                    totalMin = Math.Max(totalMin, min + pad);
                    totalPreferred = Math.Max(totalPreferred, preferred + pad);
                }
                else
                {
                    totalMin += min + m_Spacing;
                    totalPreferred += preferred + m_Spacing;
                }
            }
            if (!across && rectChildren.Count > 0)
            {
                totalMin -= m_Spacing;
                totalPreferred -= m_Spacing;
            }
            totalPreferred = Math.Max(totalMin, totalPreferred);
            if (axis == 0) { totalMinSize.x = totalMin; totalPreferredSize.x = totalPreferred; }
            else { totalMinSize.y = totalMin; totalPreferredSize.y = totalPreferred; }
        }

        // Children are not moved or resized: the layout is not rebuilt here.
        protected void SetChildrenAlongAxis(int axis, bool isVertical) { }

        internal void StandInCalculate(bool isVertical)
        {
            CalculateLayoutInputHorizontal();
            CalcAlongAxis(0, isVertical);
            CalculateLayoutInputVertical();
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override void StandInCalculate() => StandInCalculate(false);
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, false);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, false);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, false);
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override void StandInCalculate() => StandInCalculate(true);
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, true);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, true);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, true);
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { FixedColumnCount = 1 }

        [SerializeField] private Vector2 m_CellSize = new Vector2(100f, 100f);
        [SerializeField] private Vector2 m_Spacing = Vector2.zero;
        [SerializeField] private Constraint m_Constraint;
        [SerializeField] private int m_ConstraintCount = 2;

        public Vector2 cellSize { get => m_CellSize; set => SetProperty(ref m_CellSize, value); }
        public Vector2 spacing { get => m_Spacing; set => SetProperty(ref m_Spacing, value); }
        public Constraint constraint { get => m_Constraint; set => SetProperty(ref m_Constraint, value); }
        public int constraintCount { get => m_ConstraintCount; set => SetProperty(ref m_ConstraintCount, Math.Max(1, value)); }

        // Rows of cells: a fixed column count, or as many columns as fit the width.
        public override void CalculateLayoutInputVertical()
        {
            GatherChildren();
            int count = rectChildren.Count;
            int columns;
            if (m_Constraint == Constraint.FixedColumnCount) columns = m_ConstraintCount;
            else
            {
                var rect = transform as RectTransform;
                float width = (rect != null ? rect.rect.width : 0f) - PaddingAlong(0);
                columns = Math.Max(1, (int)Math.Floor((width + m_Spacing.x + 0.001f) / Math.Max(0.001f, m_CellSize.x + m_Spacing.x)));
            }
            int rows = count == 0 ? 0 : (count + columns - 1) / columns;
            float height = PaddingAlong(1) + rows * m_CellSize.y + Math.Max(0, rows - 1) * m_Spacing.y;
            totalMinSize.y = totalPreferredSize.y = height;
            // Unity sets this width in CalculateLayoutInputHorizontal and does not cap the columns
            // by the child count: with a fixed 5 columns, 3 children, 100-wide cells and spacing
            // 10, Unity prefers 5 × 110 − 10 = 540, while this gives 3 × 100 + 2 × 10 = 320.
            totalMinSize.x = totalPreferredSize.x = PaddingAlong(0) + Math.Min(columns, Math.Max(1, count)) * m_CellSize.x
                + Math.Max(0, Math.Min(columns, count) - 1) * m_Spacing.x;
        }

        public override void SetLayoutHorizontal() { }
        public override void SetLayoutVertical() { }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { PreferredSize = 2 }

        [SerializeField] private FitMode m_VerticalFit;

        public FitMode verticalFit { get => m_VerticalFit; set => m_VerticalFit = value; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { WidthControlsHeight = 1, FitInParent = 3, EnvelopeParent = 4 }

        [SerializeField] private AspectMode m_AspectMode;
        [SerializeField] private float m_AspectRatio = 1f;

        public AspectMode aspectMode { get => m_AspectMode; set => m_AspectMode = value; }
        public float aspectRatio { get => m_AspectRatio; set => m_AspectRatio = value; }
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        [SerializeField] private Vector2 m_ReferenceResolution = new Vector2(800f, 600f);

        public Vector2 referenceResolution { get => m_ReferenceResolution; set => m_ReferenceResolution = value; }
    }

    public class LayoutRebuilder
    {
        private LayoutRebuilder() { }

        // A plain pass: the groups under the root compute their inputs bottom-up, then set layout
        // top-down (which moves nothing in the stand-in).
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            // Only layout groups are calculated; Unity's pass also calculates other layout
            // elements and runs every layout controller, including ContentSizeFitter and
            // AspectRatioFitter, which resize their rects, and it finishes the horizontal axis
            // before the vertical.
            var groups = layoutRoot.GetComponentsInChildren<LayoutGroup>();
            for (int i = groups.Length - 1; i >= 0; i--)
                if (groups[i] != null && groups[i].isActiveAndEnabled) groups[i].StandInCalculate();
            foreach (var group in groups)
            {
                if (group == null || !group.isActiveAndEnabled) continue;
                group.SetLayoutHorizontal();
                group.SetLayoutVertical();
            }
        }

        /// <summary>
        /// Does nothing here; Unity queues the layout root above the rect for a rebuild at the next
        /// canvas update.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }

    public static class LayoutUtility
    {
        public static float GetPreferredHeight(RectTransform rect) => GetPreferredSize(rect, 1);

        // A plain estimate: the layout element's preferred (or min) size if it sets one, else a layout
        // group's computed size, else a text's preferred size, else the rect's own size.
        internal static float GetPreferredSize(RectTransform rect, int axis)
        {
            if (rect == null) return 0f;
            var element = rect.GetComponent<LayoutElement>();
            if (element != null && element.isActiveAndEnabled && !element.ignoreLayout)
            {
                float min = axis == 0 ? element.minWidth : element.minHeight;
                float preferred = axis == 0 ? element.preferredWidth : element.preferredHeight;
                // Returns at once, where Unity merges values from every layout component: a
                // LayoutElement with min height 50 and no preferred height over a text preferring
                // 80 gives 50 here and 80 in Unity.
                if (preferred >= 0f || min >= 0f) return Math.Max(min, preferred);
            }
            var group = rect.GetComponent<LayoutGroup>();
            if (group != null && group.isActiveAndEnabled)
            {
                group.StandInCalculate();
                return axis == 0 ? group.totalPreferredSize.x : group.totalPreferredSize.y;
            }
            var text = rect.GetComponent<TMP_Text>();
            if (text != null && text.isActiveAndEnabled)
            {
                var size = axis == 0
                    ? text.GetPreferredValues(text.text)
                    : text.GetPreferredValues(text.text, rect.rect.width, 0f);
                return axis == 0 ? size.x : size.y;
            }
            // Unity gives 0 when no layout element on the object sets a preferred size.
            return axis == 0 ? rect.rect.width : rect.rect.height;
        }

        internal static float GetMinSize(RectTransform rect, int axis)
        {
            if (rect == null) return 0f;
            var element = rect.GetComponent<LayoutElement>();
            // Only a LayoutElement counts; Unity also reads layout groups and other layout
            // elements, so a nested group's min size reads 0 here.
            if (element != null && element.isActiveAndEnabled && !element.ignoreLayout)
                return Math.Max(0f, axis == 0 ? element.minWidth : element.minHeight);
            return 0f;
        }
    }
}
