/*
 * Lays out the town's two action cards and keeps their art cropped to each image's current size.
 * ApplyActionLayout runs whenever this rect's size changes and after SetArt. It chooses a single
 * column or two columns side by side, then sizes the grid cells and the row to match. Because the
 * layout rebuild is only marked, the images get their final sizes later. LateUpdate therefore
 * crops each art image again whenever its size differs from the last one handled.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class TownPageView : MonoBehaviour
    {
        [SerializeField] private Button forayButton;
        [SerializeField] private Button adventureButton;
        [SerializeField] private RawImage forayArt;
        [SerializeField] private RawImage adventureArt;
        [SerializeField] private RectTransform actionRow;
        [SerializeField] private GridLayoutGroup actionGrid;
        [SerializeField] private LayoutElement actionRowSize;
        [SerializeField] private VerticalLayoutGroup contentLayout;

        /// <summary>
        /// These hold the last rect size cropped for each image. Resetting one to zero makes the
        /// next LateUpdate crop that image again.
        /// </summary>
        private Vector2 lastForayArtSize;
        private Vector2 lastAdventureArtSize;

        public Button ForayButton
        {
            get { return forayButton; }
        }

        public Button AdventureButton
        {
            get { return adventureButton; }
        }

        private void OnRectTransformDimensionsChange()
        {
            ApplyActionLayout();
        }

        public void SetArt(Texture2D foray, Texture2D adventure)
        {
            if (forayArt != null)
            {
                forayArt.texture = foray;
            }
            if (adventureArt != null)
            {
                adventureArt.texture = adventure;
            }

            // Zeroing the stored sizes makes LateUpdate crop the new textures once the layout has
            // settled.
            lastForayArtSize = Vector2.zero;
            lastAdventureArtSize = Vector2.zero;
            ApplyActionLayout();
        }

        private void LateUpdate()
        {
            CropWhenResized(forayArt, ref lastForayArtSize);
            CropWhenResized(adventureArt, ref lastAdventureArtSize);
        }

        private static void CropWhenResized(RawImage art, ref Vector2 lastSize)
        {
            // An image without a texture is skipped and its stored size is left alone, so it gets
            // cropped as soon as a texture is assigned.
            if (art == null || art.texture == null)
            {
                return;
            }

            var size = art.rectTransform.rect.size;
            if (size == lastSize)
            {
                return;
            }

            lastSize = size;
            RawImageCrop.Apply(art);
        }

        private void ApplyActionLayout()
        {
            if (actionRow == null || actionGrid == null || actionRowSize == null)
            {
                return;
            }

            var width = ((RectTransform)transform).rect.width;
            // The viewport is the nearest parent canvas's rect. When there is no canvas, the
            // page's own rect is used instead.
            var canvas = GetComponentInParent<Canvas>();
            var viewportSize = canvas != null
                ? ((RectTransform)canvas.transform).rect.size
                : ((RectTransform)transform).rect.size;
            // A 1280-wide canvas with a 700-wide page gets two columns. The same canvas with a
            // 600-wide page gets one column, and so does any canvas 800 wide or narrower.
            var compactLandscape = viewportSize.x <= 800f || width < 650f;
            if (contentLayout != null)
            {
                // Top padding drops to 10 on viewports 800 high or less. The other sides stay
                // fixed.
                contentLayout.padding = new RectOffset(
                    22,
                    22,
                    viewportSize.y <= 800f ? 10 : 22,
                    10);
            }

            // The side margin is 44 in a single column and 68 otherwise, and the result is never
            // less than 300. For example, a width of 1000 with spacing.x 20 in two columns gives
            // availableWidth 932 and cells of (932 - 20) / 2 = 456 by 275.
            var availableWidth = Mathf.Max(300f, width - (compactLandscape ? 44f : 68f));
            actionGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            actionGrid.constraintCount = compactLandscape ? 1 : 2;
            actionGrid.cellSize = new Vector2(
                compactLandscape
                    ? availableWidth
                    : (availableWidth - actionGrid.spacing.x) / 2f,
                275f);
            // The single-column row is 568 high, which is two 275-high cells plus 18.
            actionRowSize.preferredHeight = compactLandscape ? 568f : 275f;
            RawImageCrop.Apply(forayArt);
            RawImageCrop.Apply(adventureArt);
            // The rebuild is only marked, not forced, which is why LateUpdate has to catch the
            // final image sizes.
            LayoutRebuilder.MarkLayoutForRebuild(actionRow);
        }
    }
}
