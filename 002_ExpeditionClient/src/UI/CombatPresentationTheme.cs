/*
 * Skins the combat screen's controls by assigning sprites looked up by name from sprite sheets
 * loaded through ClientContent, then setting image type, tint and text colors. Each sprite is
 * cached in a static field after its first successful lookup, so every caller shares it; a failed
 * lookup stays null and is searched again on the next call. Paper and Leather also switch off any
 * child FantasyFrame trim. EncounterProgress builds or reuses marker children, and
 * EncounterCounter wraps that marker row in a summary column under a text label. Dock and
 * EncounterCounter then recompute the parent layout's padding from the paper sprite's border
 * through PaperInsets.
 */
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    /// <summary>
    /// Applies the parchment and leather skins used by combat controls.
    /// </summary>
    internal static class CombatPresentationTheme
    {
        /// <summary>
        /// Resource path prefix; Find appends a sheet name to it and loads every sprite in that
        /// resource.
        /// </summary>
        private const string Art =
            "QuaveZo/Art/Shell/ReferenceParchment/Refinement/";

        private static Sprite paper;
        private static Sprite leather;
        private static Sprite selected;
        private static Sprite portrait;
        private static Sprite meter;
        public static Sprite PortraitFrame
        {
            // The sprite is cached only once Find returns non-null, so while it is missing each
            // access searches the sheet again.
            get => portrait != null ? portrait : portrait = Find("plate", "portrait_frame");
        }
        public static Sprite MeterFrame =>
            meter != null ? meter : meter = Find("original", "meter_trim");

        /// <summary>
        /// Linear scan over every sprite in the sheet; it returns the first exact name match, or
        /// null when none matches.
        /// </summary>
        private static Sprite Find(string file, string name)
        {
            foreach (var sprite in ClientContent.LoadAll<Sprite>(Art + file))
                if (sprite.name == name)
                    return sprite;
            return null;
        }

        public static void Paper(Image image)
        {
            if (image == null) return;
            image.sprite = paper != null ? paper : paper = Find("header", "header_panel");
            image.type = Image.Type.Sliced;
            // A sliced image draws its borders at sprite size divided by this multiplier, so the
            // paper border shows at a third of its native size; PaperInsets divides by the same
            // value so padding matches the drawn border.
            image.pixelsPerUnitMultiplier = 3f;
            image.color = Color.white;
            DisableOldTrim(image);
        }

        public static void EncounterProgress(
            RectTransform host, int count, int current, Sprite sprite)
        {
            if (host == null) return;
            // Existing children are reused in order and new markers are created only past the
            // current child count, so every child of host must carry an Image.
            for (int index = 0; index < count; index++)
            {
                if (index >= host.childCount)
                {
                    var go = new GameObject(
                        "EncounterMarker",
                        typeof(RectTransform), typeof(Image), typeof(LayoutElement));
                    go.transform.SetParent(host, false);
                    var layout = go.GetComponent<LayoutElement>();
                    // Markers are locked at 12×12, the size EncounterCounter assumes when it
                    // computes the width of the marker row.
                    layout.preferredWidth = layout.minWidth = layout.maxWidth = 12f;
                    layout.preferredHeight = layout.minHeight = layout.maxHeight = 12f;
                }
                var image = host.GetChild(index).GetComponent<Image>();
                image.sprite = sprite;
                image.type = Image.Type.Sliced;
                image.raycastTarget = false;
                // Markers below current get the first tint; with count 5 and current 2, markers 0
                // and 1 take the first color and 2–4 take the second.
                image.color = index < current
                    ? new Color(0.85f, 0.59f, 0.24f)
                    : new Color(0.24f, 0.37f, 0.40f);
            }
            // Extra children beyond count are hidden, not destroyed, so a later, larger count
            // reuses them.
            for (int index = 0; index < host.childCount; index++)
                host.GetChild(index).gameObject.SetActive(index < count);
        }

        public static TextMeshProUGUI EncounterCounter(
            RectTransform progress,
            TMP_Text title,
            TextMeshProUGUI label,
            int current,
            int count)
        {
            // Returns the incoming label untouched; callers keep the returned label and pass it
            // back on the next call.
            if (progress == null || title == null) return label;
            // An earlier wrap is detected by the parent's name; on the first call the summary
            // takes the progress row's sibling slot and the row moves inside it.
            var summary = progress.parent.name == "EncounterSummary"
                ? (RectTransform)progress.parent : null;
            if (summary == null)
            {
                summary = new GameObject(
                    "EncounterSummary",
                    typeof(RectTransform), typeof(LayoutElement),
                    typeof(VerticalLayoutGroup)).GetComponent<RectTransform>();
                summary.SetParent(progress.parent, false);
                summary.SetSiblingIndex(progress.GetSiblingIndex());
                progress.SetParent(summary, false);
                var column = summary.GetComponent<VerticalLayoutGroup>();
                column.spacing = 2f;
                column.childAlignment = TextAnchor.MiddleRight;
                column.childControlWidth = column.childControlHeight = true;
                column.childForceExpandWidth = true;
                column.childForceExpandHeight = false;
            }
            if (label == null)
                label = new GameObject(
                    "Encounter", typeof(RectTransform), typeof(TextMeshProUGUI),
                    typeof(LayoutElement)).GetComponent<TextMeshProUGUI>();
            if (label.transform.parent != summary) label.transform.SetParent(summary, false);
            summary.gameObject.SetActive(true);
            // First sibling puts the text above the markers in the vertical column.
            label.transform.SetAsFirstSibling();
            label.gameObject.SetActive(true);
            label.font = title.font;
            label.enableAutoSizing = false;
            label.fontSize = 16f;
            label.alignment = TextAlignmentOptions.MidlineRight;
            label.color = ParchmentUiTheme.MutedInk;
            label.raycastTarget = false;
            label.text = UiText.Get(
                "combat.encounter.counter", "Encounter {0}/{1}", current, count);
            var labelLayout = label.GetComponent<LayoutElement>();
            labelLayout.preferredHeight = labelLayout.minHeight =
                labelLayout.maxHeight = 22f;
            var dotLayout = progress.GetComponent<LayoutElement>();
            dotLayout.preferredHeight = dotLayout.minHeight = dotLayout.maxHeight = 12f;
            dotLayout.preferredWidth = dotLayout.minWidth = 0f;
            dotLayout.maxWidth = float.MaxValue;
            var stack = progress.GetComponent<HorizontalLayoutGroup>();
            // Row width for markers plus gaps: count 5 with spacing 5 gives 5×12 + 4×5 = 80, and
            // count 0 gives 0 because Max stops the gap term going negative.
            float dotsWidth = count * 12f + Mathf.Max(0, count - 1) *
                (stack != null ? stack.spacing : 5f);
            // The widest of 120, the label text and the marker row; min, preferred and max are
            // pinned with no flexible width, so the parent layout cannot stretch or squeeze the
            // summary.
            float panelWidth = Mathf.Max(
                120f, Mathf.Ceil(label.GetPreferredValues(label.text).x), dotsWidth);
            var summaryLayout = summary.GetComponent<LayoutElement>();
            summaryLayout.preferredWidth = summaryLayout.minWidth = summaryLayout.maxWidth = panelWidth;
            summaryLayout.flexibleWidth = 0f;
            // Refits the padding of the summary's parent with a gap of 2; it does nothing if that
            // parent has no layout group or no sprite.
            FitPaperInsets(summary.parent.GetComponent<HorizontalOrVerticalLayoutGroup>(), 2);
            return label;
        }

        public static void Leather(Image image, bool highlighted = false)
        {
            if (image == null) return;
            // Normal and selected sprites are cached separately; the highlighted state uses the
            // selected sprite untinted, and the normal state darkens the leather.
            leather = leather != null ? leather : Find("plate", "nav_normal");
            selected = selected != null ? selected : Find("plate", "nav_selected");
            image.sprite = highlighted ? selected : leather;
            image.type = Image.Type.Simple;
            image.color = highlighted
                ? Color.white
                : new Color(0.30f, 0.23f, 0.18f, 1f);
            DisableOldTrim(image);
        }

        public static readonly Color Brass = new Color32(218, 169, 83, 255);

        public static void Action(
            Button button, TMP_Text title, TMP_Text description, TMP_Text cooldown,
            bool highlighted = false)
        {
            if (button == null) return;
            // If the target graphic is not an Image, Leather returns early, but the tint colors
            // below are still applied.
            Leather(button.targetGraphic as Image, highlighted);
            button.transition = Selectable.Transition.ColorTint;
            var colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = colors.selectedColor = new Color(1.22f, 1.17f, 1.08f, 1f);
            colors.pressedColor = new Color(0.82f, 0.77f, 0.69f, 1f);
            colors.disabledColor = new Color(0.65f, 0.65f, 0.65f, 1f);
            colors.fadeDuration = 0.10f;
            button.colors = colors;
            if (title != null) title.color = ParchmentUiTheme.Cream;
            if (description != null)
                description.color = new Color32(240, 222, 183, 255);
            if (cooldown != null) cooldown.color = Brass;
        }

        public static void Dock(Transform dock)
        {
            if (dock == null) return;
            Paper(dock.GetComponent<Image>());
            FitDockInsets(dock.GetComponent<HorizontalOrVerticalLayoutGroup>());
            // Inactive children are included; labels inside ability views are skipped and keep
            // their own colors, labels under a Button get cream and all others ink.
            foreach (var label in dock.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                if (label.GetComponentInParent<CombatAbilityView>() != null ||
                    label.GetComponentInParent<ForayAbilityView>() != null) continue;
                label.color = label.GetComponentInParent<Button>() != null
                    ? ParchmentUiTheme.Cream : ParchmentUiTheme.Ink;
            }
        }

        /// <summary>Insets are a property of the exact supplied asset.</summary>
        public static void FitDockInsets(HorizontalOrVerticalLayoutGroup layout)
        {
            // Uses a gap of 6, wider than the 2 used around the encounter summary.
            FitPaperInsets(layout, 6);
        }

        private static void FitPaperInsets(
            HorizontalOrVerticalLayoutGroup layout, int gap)
        {
            var image = layout != null ? layout.GetComponent<Image>() : null;
            if (image == null || image.sprite == null) return;
            var insets = PaperInsets(image, gap);
            // Insets follow Sprite.border order (left, bottom, right, top), so x→left, z→right,
            // w→top, y→bottom; padding is replaced only when some side differs.
            if (layout.padding.left != insets.x || layout.padding.right != insets.z ||
                layout.padding.top != insets.w || layout.padding.bottom != insets.y)
                layout.padding = new RectOffset(
                    (int)insets.x, (int)insets.z, (int)insets.w, (int)insets.y);
        }

        public static Vector4 PaperInsets(Image image, int gap = 2)
        {
            if (image == null || image.sprite == null)
                return new Vector4(12, 10, 12, 10);
            // Converts border pixels to drawn size: a left border of 36 with an Image
            // pixelsPerUnit of 1 and multiplier 3 gives 12, then ceil plus gap 6 yields 18.
            var unscaled = image.sprite.border / (image.pixelsPerUnit * image.pixelsPerUnitMultiplier);
            return new Vector4(
                Mathf.CeilToInt(unscaled.x) + gap,
                Mathf.CeilToInt(unscaled.y) + gap,
                Mathf.CeilToInt(unscaled.z) + gap,
                Mathf.CeilToInt(unscaled.w) + gap);
        }

        /// <summary>Old traced art must step aside, but must not be destroyed.</summary>
        private static void DisableOldTrim(Image image)
        {
            // Only the trim component is disabled; its GameObject stays in place.
            var trim = image.transform.Find("FantasyFrame")?.GetComponent<FantasyFrameGraphic>();
            if (trim != null) trim.enabled = false;
        }
    }
}
