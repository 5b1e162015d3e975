/*
 * Draws one boss portrait texture on a Unity UI canvas, scaled to fit inside its RectTransform
 * while keeping its aspect ratio. Render loads the texture when the path changes and sets the
 * tint, and OnPopulateMesh then builds a single centred quad. With no portrait, the graphic falls
 * back to the white texture and draws nothing.
 */
using Expedition.Client.Core;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class AdventureBossPortraitGraphic : MaskableGraphic
    {
        private Texture2D portrait;
        private string loadedPath;

        public Texture2D Portrait => portrait;
        public override Texture mainTexture
            => portrait != null ? (Texture)portrait : Texture2D.whiteTexture;

        public void Render(string resourcePath, Color tint)
        {
            // Loading and dirtying happen only when the path changes. A repeated path just updates
            // the tint and turns the object on again.
            if (loadedPath != resourcePath)
            {
                loadedPath = resourcePath;
                portrait = string.IsNullOrWhiteSpace(resourcePath) ? null : ClientContent.Load<Texture2D>(resourcePath);
                // Marks the material and the mesh for rebuild, so mainTexture and OnPopulateMesh
                // pick up the new portrait.
                SetMaterialDirty();
                SetVerticesDirty();
            }
            color = tint;
            raycastTarget = false;
            gameObject.SetActive(true);
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var rect = rectTransform.rect;
            if (portrait == null || rect.width <= 0f || rect.height <= 0f) return;
            var uv = new Rect(0f, 0f, 1f, 1f);
            var imageAspect = (float)portrait.width / portrait.height;
            // Fit inside the rect: for a 300 by 100 rect and a 512 by 256 image (aspect 2), the
            // width is min(300, 200) = 200 and the height is min(100, 150) = 100, leaving 50 units
            // of margin on each side.
            var size = new Vector2(
                Mathf.Min(rect.width, rect.height * imageAspect),
                Mathf.Min(rect.height, rect.width / imageAspect));
            rect = new Rect(rect.center - size * .5f, size);
            mesh.AddVert(new Vector2(rect.xMin, rect.yMin), color, new Vector2(uv.xMin, uv.yMin));
            mesh.AddVert(new Vector2(rect.xMax, rect.yMin), color, new Vector2(uv.xMax, uv.yMin));
            mesh.AddVert(new Vector2(rect.xMax, rect.yMax), color, new Vector2(uv.xMax, uv.yMax));
            mesh.AddVert(new Vector2(rect.xMin, rect.yMax), color, new Vector2(uv.xMin, uv.yMax));
            // The vertices run anticlockwise from the bottom left, and the two triangles split the
            // quad along its diagonal.
            mesh.AddTriangle(0, 1, 2); mesh.AddTriangle(0, 2, 3);
        }
    }
}
