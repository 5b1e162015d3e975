/*
 * Forwards pointer hover and navigation selection of a control to a shared HoverTooltipView. Hover
 * and selection are tracked separately, so the tooltip stays while either one still holds.
 * Disabling the control clears both. Hide passes this control's rect so the view ignores the call
 * if another control now owns the tooltip.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Expedition.Client.UI
{
    public sealed class HoverTooltipTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        [SerializeField] private HoverTooltipView view;
        [SerializeField] private string text;
        private RectTransform placementAnchor;
        private bool hovered;
        private bool selected;

        public string TooltipText => text ?? string.Empty;

        public void SetView(HoverTooltipView value) { view = value; }
        /// <summary>
        /// Stores null as empty; the view ignores blank text.
        /// </summary>
        public void SetText(string value) { text = value ?? string.Empty; }
        public void SetPlacementAnchor(RectTransform value) { placementAnchor = value; }
        public void OnPointerEnter(PointerEventData eventData) { hovered = true; Show(); }
        /// <summary>
        /// The focused flag lets this show override a pointer-driven show for another control in
        /// the same frame.
        /// </summary>
        public void OnSelect(BaseEventData eventData) { selected = true; Show(focused: true); }
        public void OnPointerExit(PointerEventData eventData) { hovered = false; if (!selected) Hide(); }
        public void OnDeselect(BaseEventData eventData) { selected = false; if (!hovered) Hide(); }
        private void OnDisable() { hovered = selected = false; Hide(); }
        private void Show(bool focused = false) { if (view != null) view.Show(text, transform as RectTransform, focused, placementAnchor); }
        private void Hide() { if (view != null) view.Hide(transform as RectTransform); }
    }
}
