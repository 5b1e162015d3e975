/*
 * Shows one token per currency balance in a bar. Configure records a template amount label and
 * copies its sibling icon sprite into the gold binding. Render shows, orders and fills one token
 * per balance, cloning the template's parent for new currencies. LayoutTokens then places the
 * shown tokens by hand in equal slots. Render needs Configure first, and LayoutTokens uses the
 * list that Render built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    /// <summary>Renders the authoritative balance list into the existing thin gold footprint.</summary>
    [DisallowMultipleComponent]
    public sealed class CurrencyBarView : MonoBehaviour
    {
        /// <summary>
        /// Amount labels keyed by currency key; clones are kept and reused across renders, and only
        /// hidden when a currency is absent.
        /// </summary>
        private readonly Dictionary<string, TextMeshProUGUI> tokens = new Dictionary<string, TextMeshProUGUI>();
        /// <summary>
        /// Amount labels from the last render, in display order.
        /// </summary>
        private readonly List<TextMeshProUGUI> amounts = new List<TextMeshProUGUI>();
        [SerializeField] private IconBinding[] icons = new IconBinding[0];
        [Serializable] private sealed class IconBinding { public string key; public Sprite sprite; }
        [SerializeField] private TextMeshProUGUI templateAmount;

        public IReadOnlyList<TextMeshProUGUI> Amounts => amounts;

        public void Configure(TextMeshProUGUI template)
        {
            templateAmount = template;
            var icon = template.transform.parent.Find("Icon")?.GetComponent<Image>();
            if (icons == null) icons = new IconBinding[0];
            var gold = Array.Find(icons, binding => binding != null && binding.key == "gold");
            // Adds a gold binding when none exists, so the template's icon is always stored under
            // the key gold.
            if (gold == null) { gold = new IconBinding { key = "gold" }; Array.Resize(ref icons, icons.Length + 1); icons[icons.Length - 1] = gold; }
            gold.sprite = icon != null ? icon.sprite : null;
        }

        public void Render(CurrencyData currency)
        {
            // On the first render the template itself becomes the gold token, so gold never gets a
            // clone.
            if (templateAmount == null) return; if (tokens.Count == 0) tokens.Add("gold", templateAmount);
            // Every token is hidden first; only the currencies present in this render are shown
            // again.
            foreach (var token in tokens.Values) token.transform.parent.gameObject.SetActive(false);
            amounts.Clear();
            var seen = new HashSet<string>();
            foreach (var balance in (currency ?? new CurrencyData()).DisplayBalances())
            {
                // Skips null entries, blank keys and repeated keys; the first balance for a key
                // wins.
                if (balance == null || string.IsNullOrWhiteSpace(balance.key) || !seen.Add(balance.key)) continue;
                if (!tokens.TryGetValue(balance.key, out var amount))
                {
                    var copy = Instantiate(templateAmount.transform.parent.gameObject, transform);
                    copy.name = "CurrencyToken-" + balance.key;
                    amount = copy.GetComponentInChildren<TextMeshProUGUI>(true);
                    tokens.Add(balance.key, amount);
                }
                var token = amount.transform.parent;
                token.gameObject.SetActive(true);
                // The sibling index follows the number of tokens shown so far, so tokens appear in
                // balance order.
                token.SetSiblingIndex(amounts.Count);
                var icon = token.Find("Icon")?.GetComponent<Image>();
                var configuredIcon = Array.Find(icons, binding => binding != null && binding.key == balance.key);
                var sprite = configuredIcon != null ? configuredIcon.sprite : null;
                if (icon != null)
                {
                    icon.sprite = sprite;
                    icon.gameObject.SetActive(sprite != null);
                }
                // Negative amounts show as 0. Without a sprite, the label (or the key if the label
                // is blank) is prefixed, for example "gems 120" when no gems icon is configured.
                var formatted = Math.Max(0L, balance.amount).ToString(CultureInfo.InvariantCulture);
                amount.text = sprite != null ? formatted : (string.IsNullOrWhiteSpace(balance.label) ? balance.key : balance.label) + " " + formatted;
                amount.enableAutoSizing = true; amount.fontSizeMin = 10; amount.textWrappingMode = TextWrappingModes.NoWrap; amount.overflowMode = TextOverflowModes.Ellipsis;
                amounts.Add(amount);
            }
        }

        /// <summary>
        /// Layout groups are turned off so they do not override the hand placement. Example: a bar
        /// 300 wide and 40 high with three tokens gives slots of 100 and an icon of min(32, 96, 22)
        /// = 22 centred at x 39. The amount sits below the icon from y 22.4 with height 16.8, and
        /// the font size is 17 because the width is at least 90.
        /// </summary>
        public void LayoutTokens()
        {
            var shellLayout = GetComponent<LayoutGroup>();
            if (shellLayout != null) shellLayout.enabled = false;
            var area = ((RectTransform)transform).rect;
            var slot = area.width / Mathf.Max(1, amounts.Count);
            for (var index = 0; index < amounts.Count; index++)
            {
                var amount = amounts[index]; var token = (RectTransform)amount.transform.parent;
                var tokenLayout = token.GetComponent<LayoutGroup>(); if (tokenLayout != null) tokenLayout.enabled = false;
                Place(token, index * slot, 0f, slot, area.height);
                var icon = token.Find("Icon") as RectTransform;
                var hasIcon = icon != null && icon.gameObject.activeSelf;
                var iconSize = Mathf.Min(32f, slot - 4f, area.height * 0.55f);
                if (hasIcon) Place(icon, (slot - iconSize) / 2f, 0f, iconSize, iconSize);
                Place(amount.rectTransform, 2f, hasIcon ? area.height * 0.56f : 0f, slot - 4f, hasIcon ? area.height * 0.42f : area.height);
                amount.fontSize = amount.fontSizeMax = area.width < 90f ? 14 : 17; amount.alignment = TextAlignmentOptions.Center;
            }
        }

        private static void Place(RectTransform target, float x, float y, float width, float height)
        {
            // Anchors and pivot sit at the top-left corner, so y grows downward and is negated;
            // negative sizes are clamped to zero.
            target.anchorMin = target.anchorMax = target.pivot = new Vector2(0f, 1f);
            target.anchoredPosition = new Vector2(x, -y);
            target.sizeDelta = new Vector2(Mathf.Max(0f, width), Mathf.Max(0f, height));
        }
    }
}
