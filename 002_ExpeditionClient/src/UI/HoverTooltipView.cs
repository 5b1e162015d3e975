/*
 * Places one tooltip panel beside whichever control owns it, inside this object's rect. Show sets
 * the owner and sizes the panel to 180–440 units wide. It forces layout to learn the true height,
 * then places the panel right of the target, left if that does not fit, or centred on the target
 * above or below a placement anchor. It then clamps the panel and finally shifts it by its
 * measured corners. LateUpdate calls Show again whenever a cached size or position changes, and
 * hides the panel when the owner or anchor goes inactive. Hide with a target only acts for the
 * current owner.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class HoverTooltipView : MonoBehaviour
    {
        [SerializeField] private RectTransform panel;
        [SerializeField] private TextMeshProUGUI message;
        private RectTransform owner;
        private RectTransform placementAnchor;
        private Vector2 lastBoundsSize;
        private Vector2 lastOwnerSize;
        private Vector2 lastAnchorSize;
        private Vector3 lastOwnerPosition;
        private Vector3 lastAnchorPosition;

        /// <summary>
        /// Frame number of the last focus-driven show; -1 when there is none.
        /// </summary>
        private int focusFrame = -1;

        private void Awake()
        {
            Hide();
        }

        private void LateUpdate()
        {
            // Only tooltips shown with a placement anchor are re-tracked here. An anchorless
            // tooltip keeps its first position.
            if (owner == null || placementAnchor == null || panel == null || !panel.gameObject.activeSelf) return;
            if (!owner.gameObject.activeInHierarchy || !placementAnchor.gameObject.activeInHierarchy) { Hide(); return; }
            var rect = (RectTransform)transform;
            if (rect.rect.size != lastBoundsSize || owner.position != lastOwnerPosition
                || owner.rect.size != lastOwnerSize || placementAnchor.position != lastAnchorPosition
                || placementAnchor.rect.size != lastAnchorSize)
                Show(message.text, owner, false, placementAnchor); // Keeps positioning valid across panel rebuilds or layout changes.
        }

        public void Show(string text, RectTransform target, bool focused = false, RectTransform placementAnchor = null)
        {
            if (panel == null || message == null || target == null || string.IsNullOrWhiteSpace(text)) return;
            // A hover show for another control in the same frame as a focus show is dropped, so
            // navigation selection keeps the tooltip.
            if (!focused && focusFrame == Time.frameCount && owner != target) return;
            if (focused) focusFrame = Time.frameCount;
            owner = target; this.placementAnchor = placementAnchor; message.text = text;
            // Centre anchors make SetSizeWithCurrentAnchors set the width directly, independent of
            // the parent's size.
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.gameObject.SetActive(true);
            Canvas.ForceUpdateCanvases();
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(panel);
            var rect = (RectTransform)transform;
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so indices 1
            // and 2 are the target's top corners.
            var corners = new Vector3[4]; target.GetWorldCorners(corners);
            var targetTopRight = rect.InverseTransformPoint(corners[2]);
            var targetTopLeft = rect.InverseTransformPoint(corners[1]);
            // View width minus 16, bounded to 180–440. For example, 1000 gives 440, 300 gives 284
            // and 150 gives 180.
            var width = Mathf.Min(440f, Mathf.Max(180f, rect.rect.width - 16f));
            panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            // TMP can finish its preferred height after Canvas.willRenderCanvases. Force
            // the fresh mesh/layout before reading height so the tooltip cannot lag one
            // rendered frame behind the text it contains.
            message.ForceMeshUpdate();
            Canvas.ForceUpdateCanvases();
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(panel);
            var height = panel.rect.height;
            // Prefers 8 units right of the target when the whole width fits. Otherwise the panel's
            // right edge sits 8 units left of the target.
            var x = targetTopRight.x + 8f + width <= rect.rect.xMax ? targetTopRight.x + 8f : targetTopLeft.x - width - 8f;
            var y = targetTopRight.y;
            if (placementAnchor != null)
            {
                placementAnchor.GetWorldCorners(corners);
                // Only the y values of the anchor's bottom-left and top-left corners are used.
                var anchorMin = rect.InverseTransformPoint(corners[0]);
                var anchorMax = rect.InverseTransformPoint(corners[1]);
                // Centres the panel horizontally on the target rather than beside it.
                x = (targetTopLeft.x + targetTopRight.x - width) * 0.5f;
                // Dock above the strip by preference, below it only when necessary.
                y = anchorMax.y + height + 8f <= rect.rect.yMax - 8f
                    ? anchorMax.y + height + 8f : anchorMin.y - 8f;
            }
            // Here y is treated as the panel's top edge, so the lower bound adds the height to
            // keep the whole panel 8 units inside the view.
            panel.localPosition = new Vector3(Mathf.Clamp(x, rect.rect.xMin + 8f, rect.rect.xMax - width - 8f),
                Mathf.Clamp(y, rect.rect.yMin + height + 8f, rect.rect.yMax - 8f), 0f);
            // Measures the rendered corners, which reflect pivot and scale, then shifts each axis
            // back inside the 8-unit margin. A panel whose left edge is at xMin+2 moves right by
            // 6. A low edge takes priority over a high one.
            Canvas.ForceUpdateCanvases();
            panel.GetWorldCorners(corners);
            const float visibleMargin = 8f;
            var minimum = Vector2.positiveInfinity;
            var maximum = Vector2.negativeInfinity;
            foreach (var corner in corners)
            {
                Vector2 point = rect.InverseTransformPoint(corner);
                minimum = Vector2.Min(minimum, point);
                maximum = Vector2.Max(maximum, point);
            }
            var correction = new Vector2(
                minimum.x < rect.rect.xMin + visibleMargin ? rect.rect.xMin + visibleMargin - minimum.x :
                maximum.x > rect.rect.xMax - visibleMargin ? rect.rect.xMax - visibleMargin - maximum.x : 0f,
                minimum.y < rect.rect.yMin + visibleMargin ? rect.rect.yMin + visibleMargin - minimum.y :
                maximum.y > rect.rect.yMax - visibleMargin ? rect.rect.yMax - visibleMargin - maximum.y : 0f);
            panel.localPosition += new Vector3(correction.x, correction.y, 0f);
            // Makes the panel draw above its siblings.
            panel.SetAsLastSibling();
            // Caches the values LateUpdate compares. The anchor values are only refreshed when
            // there is an anchor, which LateUpdate also requires.
            lastBoundsSize = rect.rect.size; lastOwnerPosition = owner.position; lastOwnerSize = owner.rect.size;
            if (placementAnchor != null) { lastAnchorPosition = placementAnchor.position; lastAnchorSize = placementAnchor.rect.size; }
        }

        public void Hide(RectTransform target = null)
        {
            // A hide from a control that no longer owns the tooltip is ignored.
            if (target != null && owner != target) return;
            owner = null; placementAnchor = null; focusFrame = -1;
            if (panel != null) panel.gameObject.SetActive(false);
        }
    }
}
