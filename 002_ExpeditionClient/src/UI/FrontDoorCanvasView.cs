/*
 * Keeps the front-door canvas scaled to the screen, shows a route-specific backdrop cropped to
 * fill its rect, and drives one toast text. LateUpdate polls the screen size, backdrop rect and
 * backdrop texture every frame. It re-runs the scaler or the crop only when one of them changed
 * since the last run. SetRoute swaps texture, tint and alignment and crops at once. It also clears
 * the crop caches so LateUpdate crops once more on the next frame.
 */
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class FrontDoorCanvasView : MonoBehaviour
    {
        [SerializeField] private CanvasScaler canvasScaler;
        [SerializeField] private RawImage backdrop;
        [SerializeField] private RectTransform contentRoot;
        [SerializeField] private TextMeshProUGUI toast;

        /// <summary>
        /// These caches are compared each LateUpdate; a crop runs only when the rect size or the
        /// texture differs from them.
        /// </summary>
        private Vector2Int lastScreenSize;
        private Vector2 lastBackdropSize;
        private Texture lastBackdropTexture;
        /// <summary>
        /// The alignment passed to RawImageCrop.Apply. SetRoute sets x to 1 for MainMenu and Login
        /// and to 0.5 otherwise; y always stays 0.5.
        /// </summary>
        private Vector2 backdropAlignment = new Vector2(0.5f, 0.5f);

        public RectTransform ContentRoot => contentRoot;

        private void Awake()
        {
            if (toast != null)
            {
                toast.gameObject.SetActive(false);
            }

            RefreshScale();
        }

        private void LateUpdate()
        {
            if (lastScreenSize.x != Screen.width || lastScreenSize.y != Screen.height)
            {
                RefreshScale();
            }

            if (backdrop == null || backdrop.texture == null)
            {
                return;
            }

            Vector2 displaySize = backdrop.rectTransform.rect.size;
            if (displaySize == lastBackdropSize && backdrop.texture == lastBackdropTexture)
            {
                return;
            }

            lastBackdropSize = displaySize;
            lastBackdropTexture = backdrop.texture;
            RawImageCrop.Apply(backdrop, backdropAlignment);
        }

        public void SetRoute(GameRoute route)
        {
            if (backdrop == null)
            {
                return;
            }

            backdrop.texture = QuaveZoVisualCatalog.BackgroundFor(route, null);
            backdrop.color = route == GameRoute.Options
                ? new Color32(23, 22, 21, 255)
                : Color.white;
            backdropAlignment = new Vector2(
                route == GameRoute.MainMenu || route == GameRoute.Login ? 1f : 0.5f,
                0.5f);
            // Clearing both caches forces LateUpdate to crop again even if size and texture end up
            // matching the last crop.
            lastBackdropSize = Vector2.zero;
            lastBackdropTexture = null;
            RawImageCrop.Apply(backdrop, backdropAlignment);
        }

        public void ShowMessage(string message)
        {
            if (toast == null)
            {
                return;
            }

            // The text is set first so it is never null; a null or empty message hides the toast.
            toast.text = message ?? string.Empty;
            toast.gameObject.SetActive(!string.IsNullOrEmpty(message));
        }

        private void RefreshScale()
        {
            lastScreenSize = new Vector2Int(Screen.width, Screen.height);
            if (canvasScaler == null)
            {
                return;
            }

            // The reference resolution follows the screen within 960–1600 by 600–900. A 1280x720
            // screen uses itself, 2560x1440 clamps to 1600x900, and 800x480 to 960x600.
            canvasScaler.referenceResolution = new Vector2(
                Mathf.Clamp(Screen.width, 960, 1600),
                Mathf.Clamp(Screen.height, 600, 900));
        }
    }
}
