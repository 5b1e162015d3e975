/*
 * Gives a button scale feedback and a click cue. Install attaches or reuses the component and
 * points it at a decoration RectTransform, and Bind hooks Activate onto the button's current
 * onClick. Pointer, press and selection events set flags that Emphasize turns into a short DOTween
 * scale of that frame. LateUpdate rebinds if onClick was replaced, reacts to changes in
 * interactability, and runs a scroll reveal one frame after a selection or a RevealAfterLayout
 * request, so layout can settle first. RevealInsideScroll then moves each enclosing vertical
 * ScrollRect until the target lies inside its viewport.
 */
using DG.Tweening;
using Expedition.Client.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Button))]
    public sealed class FantasyControlFeedback : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        IPointerDownHandler, IPointerUpHandler, ISelectHandler, IDeselectHandler
    {
        /// <summary>
        /// activation remembers which onClick event holds the listener, so Bind can detect a
        /// replaced event and move the listener instead of adding it twice.
        /// </summary>
        private Button button; private UnityEvent activation;
        /// <summary>
        /// restScale is the frame's scale captured when the frame was assigned; every emphasis
        /// scale is a multiple of it, and ResetMotion restores it exactly.
        /// </summary>
        private RectTransform frame; private Vector3 restScale; private Tween motion;
        private bool pointerInside, selected, pressed, wasInteractable;
        /// <summary>
        /// -1 means no reveal is pending; any other value is the frame count at or after which
        /// LateUpdate reveals the selection.
        /// </summary>
        private int revealAfterFrame = -1;

        /// <summary>
        /// Does nothing outside play mode; a second call reuses the existing component, and a
        /// different decoration first snaps the old frame back to rest before the new frame's
        /// current scale becomes the rest scale.
        /// </summary>
        public static void Install(Button target, RectTransform decoration)
        {
            if (target == null || !Application.isPlaying) return;
            FantasyControlFeedback feedback = target.TryGetComponent(out FantasyControlFeedback existingFantasyControlFeedback) ? existingFantasyControlFeedback : target.gameObject.AddComponent<FantasyControlFeedback>();
            feedback.button = target;
            if (decoration != null && feedback.frame != decoration)
            {
                feedback.ResetMotion();
                feedback.frame = decoration;
                feedback.restScale = decoration.localScale;
            }
            feedback.Bind();
        }

        /// <summary>
        /// Acts only when the current selection lies under owner and has an active feedback
        /// component; the reveal is deferred, so a call on frame 50 runs in LateUpdate on frame 51
        /// or later.
        /// </summary>
        public static void RevealAfterLayout(Transform owner)
        {
            GameObject selection = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (selection == null || !selection.transform.IsChildOf(owner)) return;
            FantasyControlFeedback feedback = selection.GetComponent<FantasyControlFeedback>();
            if (feedback != null && feedback.isActiveAndEnabled) feedback.revealAfterFrame = Time.frameCount + 1;
        }

        /// <summary>
        /// Flags are cleared because exit or release events can be missed while disabled;
        /// wasInteractable is seeded so that LateUpdate reacts only to later changes.
        /// </summary>
        private void OnEnable() { button = GetComponent<Button>(); pointerInside = selected = pressed = false; wasInteractable = button.IsInteractable(); Bind(); }
        private void Bind()
        {
            // Returns early when already attached to the same event, so calling this every frame
            // adds no duplicate listener.
            if (!isActiveAndEnabled || button == null || activation == button.onClick) return;
            if (activation != null) activation.RemoveListener(Activate);
            activation = button.onClick; activation.AddListener(Activate);
        }
        private void Activate() { FantasyAudioPlayer.Play(NativeSettings.Instance, "ui_click", null); }
        private void LateUpdate()
        {
            Bind();
            // The pending frame is cleared before revealing, so each request reveals once.
            if (revealAfterFrame >= 0 && Time.frameCount >= revealAfterFrame) { revealAfterFrame = -1; RevealSelection(); }
            bool interactable = button != null && button.IsInteractable();
            if (interactable == wasInteractable) return;
            wasInteractable = interactable;
            // Losing interactability snaps the frame to rest without animation and drops any
            // press; regaining it re-applies the hover or selection scale.
            if (!interactable) { pressed = false; ResetMotion(); return; }
            Emphasize();
        }
        public void OnPointerEnter(PointerEventData data) { pointerInside = true; Emphasize(); }
        public void OnPointerExit(PointerEventData data) { pointerInside = pressed = false; Emphasize(); }
        public void OnSelect(BaseEventData data) { selected = true; revealAfterFrame = Time.frameCount + 1; Emphasize(); }
        public void OnDeselect(BaseEventData data) { selected = pressed = false; revealAfterFrame = -1; Emphasize(); }
        /// <summary>
        /// Only the left button changes the pressed state.
        /// </summary>
        public void OnPointerDown(PointerEventData data) { if (data.button != PointerEventData.InputButton.Left) return; pressed = true; Emphasize(); }
        public void OnPointerUp(PointerEventData data) { if (data.button != PointerEventData.InputButton.Left) return; pressed = false; Emphasize(); }

        private void Emphasize()
        {
            if (frame == null || !isActiveAndEnabled) return;
            motion?.Kill(false);
            // Press outranks hover and selection, and a non-interactable button stays at 1; for
            // example, hovered and pressed gives 0.995, while hovered alone gives 1.008.
            float scale = button.IsInteractable() ? pressed ? 0.995f : pointerInside || selected ? 1.008f : 1f : 1f;
            // SetUpdate(true) runs the tween on unscaled time, so feedback still plays while time
            // scale is zero; SetLink kills it together with this GameObject.
            motion = frame.DOScale(restScale * scale, 0.1f).SetEase(Ease.OutQuad).SetUpdate(true).SetLink(gameObject);
        }
        private void ResetMotion()
        {
            motion?.Kill(false); motion = null;
            if (frame != null) frame.localScale = restScale;
        }
        private void RevealSelection()
        {
            // Skips the reveal if the selection moved away during the one-frame delay.
            if (!selected || EventSystem.current == null || EventSystem.current.currentSelectedGameObject != gameObject) return;
            RevealInsideScroll(transform);
        }
        public static void RevealInsideScroll(Transform target)
        {
            if (target == null || !target.gameObject.activeInHierarchy) return;
            // Forces canvas layout so that content, viewport and target sizes are current before
            // measuring.
            Canvas.ForceUpdateCanvases();
            foreach (ScrollRect rect in target.GetComponentsInParent<ScrollRect>())
            {
                // Only active, vertical scroll views with content and viewport set, whose content
                // contains the target, are adjusted; each enclosing one is handled in turn.
                if (!rect.isActiveAndEnabled || !rect.vertical || rect.content == null || rect.viewport == null || !target.IsChildOf(rect.content)) continue;
                float overflow = rect.content.rect.height - rect.viewport.rect.height;
                // Content no taller than its viewport cannot scroll, and this also keeps the
                // division below from using zero.
                if (overflow <= 0f) continue;
                Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(rect.viewport, target);
                Rect area = rect.viewport.rect;
                // adjustment is the vertical distance, in viewport space, that brings the target's
                // nearer edge inside the viewport: positive when the target is below it, negative
                // when it is above.
                float adjustment = bounds.min.y < area.yMin ? area.yMin - bounds.min.y :
                    bounds.max.y > area.yMax ? area.yMax - bounds.max.y : 0f;
                if (adjustment != 0f) { rect.StopMovement();
                    // Dividing by overflow converts units to normalized position; with 400 units
                    // of overflow, a target 40 units below the viewport lowers the position by
                    // 0.1, clamped to 0..1.
                    rect.verticalNormalizedPosition = Mathf.Clamp01(rect.verticalNormalizedPosition - adjustment / overflow); }
            }
        }
        private void OnDisable()
        {
            // Removing the listener and clearing activation lets Bind attach it again on the next
            // OnEnable.
            if (activation != null) activation.RemoveListener(Activate);
            activation = null; pointerInside = selected = pressed = false; revealAfterFrame = -1; ResetMotion();
        }
    }
}
