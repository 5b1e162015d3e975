/*
 * Holds a second palette and a helper that crops a RawImage texture to fill its rect without
 * stretching. Apply compares aspect ratios and narrows uvRect along the texture's excess
 * dimension. Alignment chooses the kept part: 0 keeps the start, 0.5 the centre and 1 the end.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    public static class ParchmentUiTheme
    {
        public static readonly Color Ink = new Color(0.1882353f, 0.1254902f, 0.08627451f);
        public static readonly Color MutedInk = new Color(0.37254903f, 0.25882354f, 0.16470589f);
        public static readonly Color Cream = new Color(1f, 0.94509804f, 0.80784315f);
        public static readonly Color Leather = new Color(0.21960784f, 0.14509805f, 0.10980392f);
        public static readonly Color Health = new Color(0.77f, 0.13f, 0.10f);
        public static readonly Color Experience = new Color(0.08f, 0.48f, 0.78f);
    }

    /// <summary>Crops a stretched raw texture around its target aperture.</summary>
    public static class RawImageCrop
    {
        public static void Apply(RawImage image)
        {
            Apply(image, new Vector2(0.5f, 0.5f));
        }

        public static void Apply(RawImage image, Vector2 alignment)
        {
            if (image == null || image.texture == null) return;
            var target = image.rectTransform.rect;
            // A zero or negative rect would make the aspect ratio divide by zero.
            if (target.width <= 0 || target.height <= 0) return;

            var textureAspect = (float)image.texture.width / image.texture.height;
            var targetAspect = target.width / target.height;
            // For example, a 2048×1024 texture (aspect 2) in a 400×400 rect (aspect 1) gives width
            // 0.5. At centre alignment that is u 0.25 to 0.75.
            if (textureAspect > targetAspect)
            {
                var width = targetAspect / textureAspect;
                image.uvRect = new Rect((1f - width) * Mathf.Clamp01(alignment.x), 0f, width, 1f);
            }
            else
            {
                // For example, a square texture in a rect twice as wide as tall keeps height 0.5,
                // offset by up to 0.5 according to alignment.y.
                var height = textureAspect / targetAspect;
                image.uvRect = new Rect(0f, (1f - height) * Mathf.Clamp01(alignment.y), 1f, height);
            }
        }
    }
}
