/*
 * Colours a town card's surface and border according to whether its button is interactable,
 * hovered, held down or selected. The pointer and select callbacks update local flags and call
 * RefreshVisuals, which picks one colour pair. LateUpdate polls interactability and selection each
 * frame and repaints only when either differs from what RefreshVisuals last recorded. The button,
 * surface and frame come either from serialized fields or from Configure. Without a surface or a
 * frame, nothing is painted.
 */
using Expedition.Client.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class TownCardVisualState : MonoBehaviour,
        IPointerEnterHandler,
        IPointerExitHandler,
        IPointerDownHandler,
        IPointerUpHandler,
        ISelectHandler,
        IDeselectHandler
    {
        /// <summary>
        /// Each state pairs a surface colour with a border colour. Pressed and hovered-or-selected
        /// share ActiveBorder, and Rgb makes every colour fully opaque.
        /// </summary>
        private static readonly Color RestSurface = Rgb(27, 48, 56);
        private static readonly Color ActiveSurface = Rgb(59, 91, 80);
        private static readonly Color PressedSurface = Rgb(46, 76, 68);
        private static readonly Color DisabledSurface = Rgb(22, 38, 44);
        private static readonly Color RestBorder = Rgb(98, 135, 117);
        private static readonly Color ActiveBorder = Rgb(234, 182, 82);
        private static readonly Color DisabledBorder = Rgb(64, 84, 75);

        [SerializeField] private Button button;
        [SerializeField] private Image surface;
        [SerializeField] private TownCardFrame frame;

        /// <summary>
        /// pointerInside and pointerDown are set only by pointer events. lastInteractable and
        /// lastSelected hold what RefreshVisuals last saw, so LateUpdate can tell when something
        /// has changed.
        /// </summary>
        private bool pointerInside;
        private bool pointerDown;
        private bool lastInteractable;
        private bool lastSelected;

        /// <summary>
        /// Sets the references when the card is built from code. It then runs the shared feedback
        /// install with the frame's rect transform, or with null when there is no frame, and paints
        /// at once.
        /// </summary>
        public void Configure(Button cardButton, Image cardSurface, TownCardFrame cardFrame)
        {
            button = cardButton;
            surface = cardSurface;
            frame = cardFrame;
            FantasyControlFeedback.Install(button, frame != null ? frame.rectTransform : null);
            RefreshVisuals();
        }

        private void OnEnable()
        {
            // A disabled object receives no exit or up events. Clearing the pointer flags on
            // enable stops a card from coming back stuck in the hovered or pressed look.
            pointerInside = false;
            pointerDown = false;
            FantasyControlFeedback.Install(button, frame != null ? frame.rectTransform : null);
            RefreshVisuals();
        }

        private void LateUpdate()
        {
            // A change in interactability raises no callback on this component, so it is polled.
            // Comparing with the cached values keeps repaints to the frames where something
            // actually changed.
            var interactable = button != null && button.IsInteractable();
            var selected = EventSystem.current != null
                && EventSystem.current.currentSelectedGameObject == gameObject;
            if (interactable != lastInteractable || selected != lastSelected)
            {
                RefreshVisuals();
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            pointerInside = true;
            RefreshVisuals();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            pointerInside = false;
            // Leaving also clears pointerDown, so dragging out while holding drops the pressed
            // look. Re-entering with the button still held does not bring it back, because no new
            // down event arrives.
            pointerDown = false;
            RefreshVisuals();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Only the left button counts, so right or middle presses leave the colours as they
            // are.
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            pointerDown = true;
            RefreshVisuals();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            pointerDown = false;
            RefreshVisuals();
        }

        public void OnSelect(BaseEventData eventData)
        {
            RefreshVisuals();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            RefreshVisuals();
        }

        public void RefreshVisuals()
        {
            // The caches are updated before the null check, so LateUpdate stops retriggering even
            // when there is nothing to paint.
            lastInteractable = button != null && button.IsInteractable();
            lastSelected = EventSystem.current != null
                && EventSystem.current.currentSelectedGameObject == gameObject;
            if (surface == null || frame == null)
            {
                return;
            }

            // Disabled outranks everything, and pressed outranks hover or selection. For example,
            // a hovered card being held shows PressedSurface with ActiveBorder. A selected card
            // whose button is not interactable shows the disabled pair.
            if (!lastInteractable)
            {
                surface.color = DisabledSurface;
                frame.color = DisabledBorder;
            }
            else if (pointerDown)
            {
                surface.color = PressedSurface;
                frame.color = ActiveBorder;
            }
            else if (pointerInside || lastSelected)
            {
                surface.color = ActiveSurface;
                frame.color = ActiveBorder;
            }
            else
            {
                surface.color = RestSurface;
                frame.color = RestBorder;
            }
        }

        private static Color Rgb(byte red, byte green, byte blue)
        {
            return new Color32(red, green, blue, 255);
        }
    }
}
