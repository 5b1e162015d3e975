/*
 * Layout group whose main axis is a serialized flag that can change at runtime. Each override
 * passes the flag to the base axis helpers, and SetProperty marks the layout dirty only when the
 * value actually changes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    /// <summary>Linear group exposing the axis as serialized runtime state.</summary>
    [AddComponentMenu("Layout/Responsive Linear Layout Group")]
    public sealed class ResponsiveLinearLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        [SerializeField] private bool vertical;
        public bool Vertical { get => vertical; set => SetProperty(ref vertical, value); }

        /// <summary>
        /// The base call gathers the child list, which both axis calculations then use.
        /// </summary>
        public override void CalculateLayoutInputHorizontal() { base.CalculateLayoutInputHorizontal(); CalcAlongAxis(0, vertical); }
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, vertical);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, vertical);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, vertical);
    }
}
