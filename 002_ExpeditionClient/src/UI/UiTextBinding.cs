/*
 * Keeps a TextMeshPro label showing the localized text for its key, refreshing when enabled, when
 * reconfigured, and on every locale change while enabled.
 */
using TMPro;
using UnityEngine;

namespace Expedition.Client.UI
{
    /// <summary>Localizes an existing TextMeshPro label while retaining its serialized English context.</summary>
    [DisallowMultipleComponent]
    public sealed class UiTextBinding : MonoBehaviour
    {
        [SerializeField] private TMP_Text target;
        [SerializeField] private string key;
        [SerializeField, TextArea] private string englishFallback;
        public string Key => key;
        public string EnglishFallback => englishFallback;

        public void Configure(TMP_Text label, string textKey, string fallback)
        {
            target = label;
            key = textKey;
            englishFallback = fallback;
            Refresh();
        }

        private void OnEnable() { UiText.Changed += Refresh; Refresh(); }
        private void OnDisable() { UiText.Changed -= Refresh; }

        public void Refresh()
        {
            // Falls back to a TMP_Text on the same object when none is assigned; an empty key
            // leaves the label's existing text untouched.
            if (target == null) target = GetComponent<TMP_Text>();
            if (target != null && !string.IsNullOrEmpty(key)) target.text = UiText.Get(key, englishFallback);
        }
    }
}
