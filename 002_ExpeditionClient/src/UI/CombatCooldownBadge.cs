/*
 * Moves an ability row's cooldown label between its normal place and a small badge, and can put it
 * back exactly. Configure snapshots the label's parent, sibling index, anchors, size, position and
 * font settings, then builds a hidden row and pill under the given column. Present runs on every
 * refresh: in compact mode it shows the label inside the pill with "N turns" text, and otherwise
 * it restores the snapshot. Until Configure has run, Present does nothing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class CombatCooldownBadge : MonoBehaviour
    {
        private TextMeshProUGUI label;
        private RectTransform row;
        private RectTransform pill;
        private RectTransform originalParent;
        private VerticalLayoutGroup copyLayout;
        private Vector2 originalMin, originalMax, originalPivot;
        private Vector2 originalSize, originalPosition;
        private float originalFontSize;
        private float originalSpacing;
        private FontStyles originalStyle;
        private TextAlignmentOptions originalAlignment;
        private bool originalIgnoreLayout, originalAutoSizing;
        private int originalSibling;

        /// <summary>
        /// Runs once: a second call, or a null label or column, returns early. The ignoreLayout
        /// flag is read from the label's LayoutElement.
        /// </summary>
        public void Configure(TextMeshProUGUI text, RectTransform copy)
        {
            if (label != null || text == null || copy == null) return;
            label = text;
            originalParent = (RectTransform)text.transform.parent;
            originalSibling = text.transform.GetSiblingIndex();
            RectTransform source = text.rectTransform;
            originalMin = source.anchorMin; originalMax = source.anchorMax; originalPivot = source.pivot;
            originalSize = source.sizeDelta; originalPosition = source.anchoredPosition;
            originalFontSize = text.fontSize; originalStyle = text.fontStyle; originalAlignment = text.alignment;
            originalAutoSizing = text.enableAutoSizing;
            originalIgnoreLayout = text.GetComponent<LayoutElement>().ignoreLayout;
            copyLayout = copy.GetComponent<VerticalLayoutGroup>();
            // Column spacing is saved so compact mode can tighten it to 2 and regular mode can
            // restore it.
            if (copyLayout != null) originalSpacing = copyLayout.spacing;

            GameObject rowObject = new GameObject("CooldownRow", typeof(RectTransform), typeof(LayoutElement));
            row = rowObject.GetComponent<RectTransform>(); row.SetParent(copy, false);
            // The row reserves a fixed 22 px line in the column layout. The pill inside it is
            // placed by anchors at the top-left rather than laid out.
            LayoutElement rowLayout = row.GetComponent<LayoutElement>(); rowLayout.preferredHeight = rowLayout.maxHeight = rowLayout.minHeight = 22f;
            GameObject pillObject = new GameObject("CooldownBadge", typeof(RectTransform), typeof(Image), typeof(Outline));
            pill = pillObject.GetComponent<RectTransform>(); pill.SetParent(row, false);
            pill.anchorMin = pill.anchorMax = new Vector2(0f, 1f); pill.pivot = new Vector2(0f, 1f); pill.sizeDelta = new Vector2(82f, 22f);
            Image background = pill.GetComponent<Image>();
            background.color = new Color32(55, 24, 18, 255);
            background.raycastTarget = false;
            Outline border = pill.GetComponent<Outline>();
            border.effectColor = CombatPresentationTheme.Brass; border.effectDistance = new Vector2(1f, -1f);
            // Hidden until Present shows it in compact mode with turns remaining.
            row.gameObject.SetActive(false);
        }

        public void Present(int turns, bool compact, string regularText)
        {
            if (label == null) return;
            // The row shows only in compact mode with turns left. The label hides whenever turns
            // is 0 or less, in either mode.
            row.gameObject.SetActive(compact && turns > 0); label.gameObject.SetActive(turns > 0);
            if (copyLayout != null) copyLayout.spacing = compact ? 2f : originalSpacing;
            if (compact)
            {
                // Reparenting only when needed keeps repeated calls from moving the label again.
                // The label then ignores layout and fills the 82×22 pill.
                if (label.transform.parent != pill) label.transform.SetParent(pill, false);
                label.GetComponent<LayoutElement>().ignoreLayout = true;
                label.rectTransform.anchorMin = Vector2.zero; label.rectTransform.anchorMax = Vector2.one; label.rectTransform.offsetMin = label.rectTransform.offsetMax = Vector2.zero;
                label.enableAutoSizing = false; label.fontSize = 15f; label.fontStyle = FontStyles.Bold; label.alignment = TextAlignmentOptions.Center; label.color = ParchmentUiTheme.Cream;
                label.outlineWidth = 0f;
                // One turn gives "1 turn" and three give "3 turns".
                label.text = turns == 1 ? UiText.Get("combat.cooldown.one", "{0} turn", turns) : UiText.Get("combat.cooldown.many", "{0} turns", turns);
                // On an ability row this object's LayoutElement is the row root. A visible badge
                // therefore raises the row from 64 to 76 px after SetCompact has set it to 64.
                LayoutElement rootLayout = GetComponent<LayoutElement>(); if (rootLayout != null) rootLayout.preferredHeight = rootLayout.minHeight = turns > 0 ? 76 : 64;
            }
            else
            {
                // Parent and sibling index are restored together, so the label returns to its
                // original position in the layout order.
                if (label.transform.parent != originalParent)
                {
                    label.transform.SetParent(originalParent, false);
                    label.transform.SetSiblingIndex(originalSibling);
                }
                label.GetComponent<LayoutElement>().ignoreLayout = originalIgnoreLayout;
                label.rectTransform.anchorMin = originalMin; label.rectTransform.anchorMax = originalMax; label.rectTransform.pivot = originalPivot;
                label.rectTransform.sizeDelta = originalSize; label.rectTransform.anchoredPosition = originalPosition;
                label.fontSize = originalFontSize; label.fontStyle = originalStyle; label.alignment = originalAlignment; label.enableAutoSizing = originalAutoSizing;
                // regularText comes from the caller and is empty when no turns remain.
                label.text = regularText;
            }
        }
    }
}
