/*
 * Lays out the main menu as a full-height column on the left edge whose width and row heights
 * follow the window, with a compact set of sizes on short windows. Refresh does all the work: it
 * sets the panel's anchors and width, tunes its vertical layout group, fixes each named row's
 * height, and marks the panel for rebuild. It runs on enable, from Configure, and from LateUpdate
 * when the rectangle's size differs from the one last used.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class MainMenuLayout : MonoBehaviour
    {
        [SerializeField] private RectTransform panel;
        [SerializeField] private RectTransform footer;
        /// <summary>
        /// Size used by the last Refresh; LateUpdate compares against it to detect resizes.
        /// </summary>
        private Vector2 previousSize;

        private void OnEnable() => Refresh();

        private void LateUpdate()
        {
            if (((RectTransform)transform).rect.size != previousSize) Refresh();
        }

        public void Configure(RectTransform menuPanel, RectTransform menuFooter)
        {
            panel = menuPanel;
            footer = menuFooter;
            Refresh();
        }

        public void Refresh()
        {
            if (panel == null) return;
            Vector2 size = ((RectTransform)transform).rect.size;
            // A rectangle with no positive size is treated as 1600 by 900.
            if (size.x <= 0f || size.y <= 0f) size = new Vector2(1600f, 900f);
            previousSize = size;
            // Windows shorter than 840 units get the compact padding, spacing and heights, so a
            // 1600 by 900 window gets the full sizes.
            bool compact = size.y < 840f;

            // Anchored to the left edge and stretched over the full height; the zero height delta
            // keeps it exactly as tall as the window.
            panel.anchorMin = Vector2.zero;
            panel.anchorMax = new Vector2(0f, 1f);
            panel.pivot = new Vector2(0f, 0.5f);
            panel.anchoredPosition = Vector2.zero;
            // Width is 32% of the window clamped to 400–520 and never wider than the window: 1600
            // gives 512, 1920 gives 520, 1000 gives 400, and 350 gives 350.
            panel.sizeDelta = new Vector2(Mathf.Min(size.x, Mathf.Clamp(size.x * 0.32f, 400f, 520f)), 0f);

            VerticalLayoutGroup group = panel.GetComponent<VerticalLayoutGroup>();
            group.padding = compact ? new RectOffset(32, 32, 32, 28) : new RectOffset(56, 40, 80, 60);
            group.spacing = compact ? 7f : 10f;
            group.childControlWidth = group.childControlHeight = true;
            group.childForceExpandWidth = true;
            group.childForceExpandHeight = false;
            group.childAlignment = TextAnchor.UpperLeft;

            Height("Title", compact ? 144f : 192f);
            Height("GoldRule", 2f);
            Height("Subtitle", compact ? 42f : 56f);
            Height("PlayButton", compact ? 58f : 68f);
            Height("OptionsButton", compact ? 48f : 54f);
            Height("ExitButton", compact ? 48f : 54f);
            Height("Footnote", 48f);

            // The footnote is shown only on tall windows, so short ones keep
            // room for the rule and the primary menu.
            Transform noteTransform = panel.Find("Footnote");
            if (noteTransform != null) noteTransform.gameObject.SetActive(!compact);

            // The spacer is the only row with flexible height, so it absorbs whatever height the
            // fixed rows leave over.
            LayoutElement spacer = panel.Find("Spacer").GetComponent<LayoutElement>();
            spacer.minHeight = spacer.preferredHeight = 16f;
            spacer.flexibleHeight = 1f;

            // The footer is anchored to the bottom-right corner and kept hidden.
            if (footer != null)
            {
                footer.anchorMin = footer.anchorMax = new Vector2(1f, 0f);
                footer.pivot = new Vector2(1f, 0f);
                footer.anchoredPosition = new Vector2(-24f, 20f);
                footer.sizeDelta = new Vector2(300f, 28f);
                footer.gameObject.SetActive(false);
            }
            // Marking the panel makes the new sizes apply in the next layout pass.
            LayoutRebuilder.MarkLayoutForRebuild(panel);
        }

        /// <summary>
        /// Pins a named child of the panel to an exact height by making min, preferred and max
        /// equal and flexible zero; a missing child is skipped and a missing LayoutElement is
        /// added.
        /// </summary>
        private void Height(string name, float value)
        {
            Transform item = panel.Find(name);
            if (item == null) return;
            LayoutElement element = item.GetComponent<LayoutElement>();
            if (element == null) element = item.gameObject.AddComponent<LayoutElement>();
            element.preferredHeight = element.maxHeight = element.minHeight = value;
            element.flexibleHeight = 0f;
        }
    }
}
