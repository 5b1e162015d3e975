/*
 * Applies the shared colors to buttons and to frame overlays on panels. The two-argument
 * StyleControl sets a button's base graphic color from its variant and a color-tint transition
 * whose multipliers brighten or darken that base. The one-argument overload uses an attached
 * FantasyButtonStyle's variant when there is one, and otherwise only recolors the caption.
 * Decorate finds or creates a "FantasyFrame" child stretched over a surface, orders it behind or
 * in front of the other children, configures it, and restyles the button for control and
 * navigation roles. Captions are always found as a direct child named "Label".
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    public static class FantasyUiTheme
    {
        public static readonly Color Ink = new Color(0.027f, 0.043f, 0.07f, 0.98f);
        public static readonly Color Panel = new Color(0.055f, 0.105f, 0.16f, 0.97f);
        public static readonly Color Control = new Color(0.065f, 0.145f, 0.23f, 0.99f);
        public static readonly Color Gold = new Color(0.96f, 0.75f, 0.29f, 1f);
        public static readonly Color Iron = new Color32(111, 126, 128, 255);
        public static readonly Color Selected = new Color(0.43f, 0.28f, 0.09f, 0.99f);
        public static readonly Color ControlText = new Color(0.98f, 0.90f, 0.72f, 1f);
        public static readonly Color ButtonLeather = new Color32(48, 37, 30, 255);
        public static readonly Color ButtonGold = new Color32(218, 169, 83, 255);
        public static readonly Color ButtonDanger = new Color32(105, 35, 32, 255);
        public static readonly Color ButtonInk = new Color32(43, 27, 17, 255);

        public static void StyleControl(Button button)
        {
            if (button == null) return;
            // When a FantasyButtonStyle is present, its variant wins. Without one, the button
            // graphic and transition are left untouched and only the caption color changes.
            if (button.TryGetComponent(out FantasyButtonStyle style))
            {
                StyleControl(button, style.Variant);
                return;
            }
            var label = button.transform.Find("Label");
            if (label != null && label.TryGetComponent(out TMP_Text text)) text.color = ControlText;
        }

        public static void StyleControl(Button button, FantasyButtonVariant variant)
        {
            if (button == null || button.targetGraphic == null) return;
            var primary = variant == FantasyButtonVariant.Primary;
            // Primary gets ButtonGold and Danger gets ButtonDanger. Every other variant falls back
            // to ButtonLeather.
            button.targetGraphic.color = primary ? ButtonGold : variant == FantasyButtonVariant.Danger ? ButtonDanger : ButtonLeather;
            button.transition = Selectable.Transition.ColorTint;
            var colors = button.colors;
            // The tint multiplies the base color, so white shows the variant color unchanged.
            // Highlighted (1.18) and selected (1.3) brighten it above that, and pressed (0.85)
            // darkens it.
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1.18f, 1.18f, 1.18f, 1f);
            colors.selectedColor = new Color(1.3f, 1.3f, 1.3f, 1f);
            colors.pressedColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            // Disabled primary buttons dim to 0.8 of their gold; the others dim to 0.7.
            colors.disabledColor = primary ? new Color(0.8f, 0.8f, 0.8f, 1f) : new Color(0.7f, 0.7f, 0.7f, 1f);
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.1f;
            button.colors = colors;
            var label = button.transform.Find("Label");
            // Primary captions use the dark ButtonInk for contrast on gold; every other variant
            // uses ControlText.
            if (label != null && label.TryGetComponent(out TMP_Text text)) text.color = primary ? ButtonInk : ControlText;
        }

        public static void FitControlCaption(Button button)
        {
            var label = button == null ? null : button.transform.Find("Label");
            // Returns once auto sizing is on, so a repeat call cannot replace the range with a
            // size that auto sizing has already shrunk.
            if (label == null || !label.TryGetComponent(out TMP_Text text) || text.enableAutoSizing) return;
            // The current size becomes the ceiling, and the floor is 12 or the current size if
            // that is smaller. For example, 18 gives a range of 12–18, and 10 gives 10–10.
            text.fontSizeMax = text.fontSize;
            text.fontSizeMin = Mathf.Min(text.fontSize, 12);
            text.enableAutoSizing = true;
        }

        public static FantasyFrameGraphic Decorate(Graphic surface, FantasyFrameRole role, bool paintSurface)
        {
            if (surface == null) return null;
            // Reusing an existing child means repeated calls reconfigure one frame instead of
            // stacking new ones.
            var child = surface.transform.Find("FantasyFrame");
            FantasyFrameGraphic frame;
            if (child != null) frame = child.GetComponent<FantasyFrameGraphic>();
            else
            {
                var holder = new GameObject("FantasyFrame", typeof(RectTransform), typeof(CanvasRenderer), typeof(LayoutElement), typeof(FantasyFrameGraphic));
                var transform = (RectTransform)holder.transform;
                transform.SetParent(surface.transform, false);
                transform.anchorMin = Vector2.zero;
                transform.anchorMax = Vector2.one;
                transform.offsetMin = transform.offsetMax = Vector2.zero;
                // With ignoreLayout set, a layout group on the surface leaves the overlay alone,
                // so the stretch anchors above keep it filling the surface.
                holder.GetComponent<LayoutElement>().ignoreLayout = true;
                frame = holder.GetComponent<FantasyFrameGraphic>();
            }
            // A child named "FantasyFrame" that lacks the component ends up here and yields null.
            if (frame == null) return null;
            // A frame that paints the surface goes first so the other children draw over it.
            // Otherwise it goes last so its border draws on top.
            if (paintSurface) frame.transform.SetAsFirstSibling();
            else frame.transform.SetAsLastSibling();
            frame.Configure(surface, role, paintSurface);
            if (role == FantasyFrameRole.Control || role == FantasyFrameRole.Navigation)
                StyleControl(surface.GetComponent<Button>());
            return frame;
        }
    }
}
