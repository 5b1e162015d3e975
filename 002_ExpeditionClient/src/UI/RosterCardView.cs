/*
 * Shows one character of the roster as a card: portrait, name, and class with level. The card's
 * button reports the character through Selected, and its delete button through DeleteRequested.
 * Render stores the character the events carry, SetBusy blocks both buttons while a request runs,
 * SetCompact hides the portrait on short views, and PreferredHeight measures the card at a given
 * width for the roster grid.
 */
using System;
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class RosterCardView : MonoBehaviour
    {
        [SerializeField] private Button button;
        [SerializeField] private Button deleteButton;
        [SerializeField] private Image background;
        [SerializeField] private RawImage portrait;
        [SerializeField] private TextMeshProUGUI characterName;
        [SerializeField] private TextMeshProUGUI details;

        private CharacterData character;
        private bool compact;

        public event Action<CharacterData> Selected;
        public event Action<CharacterData> DeleteRequested;
        public CharacterData Character => character;
        public Button Button => button;
        public Button DeleteButton => deleteButton;

        private void Awake()
        {
            if (button != null) button.onClick.AddListener(Select);
            if (deleteButton != null) deleteButton.onClick.AddListener(RequestDelete);
        }

        private void OnDestroy()
        {
            if (button != null) button.onClick.RemoveListener(Select);
            if (deleteButton != null) deleteButton.onClick.RemoveListener(RequestDelete);
        }

        public void Render(CharacterData value, bool selected)
        {
            character = value;
            Set(characterName, value?.name);
            // {0} takes the level and {1} the class label, or the capitalized class key when the
            // server sends no label.
            Set(details, value == null ? string.Empty : UiText.Get("frontdoor.roster_card", "Level {0} {1}", value.level,
                string.IsNullOrEmpty(value.class_label) ? ItemPresentation.Capitalize(value.class_key) : value.class_label));
            if (portrait != null) portrait.texture = value != null ? QuaveZoVisualCatalog.ClassPortrait(value.class_key) : null;
            // The selected character's card keeps a warm tint; every other card stays plain.
            if (background != null) background.color = selected ? new Color(1f, 0.86f, 0.6f) : Color.white;
        }

        public void SetBusy(bool busy)
        {
            if (button != null) button.interactable = !busy;
            if (deleteButton != null) deleteButton.interactable = !busy;
        }

        public void SetCompact(bool value)
        {
            compact = value;
            if (portrait != null) portrait.gameObject.SetActive(!value);
        }

        /// <summary>
        /// The portrait takes 280 (compact cards show none), the name and details wrap over the
        /// width less 32 of padding, and the delete row adds 56.
        /// </summary>
        public float PreferredHeight(float width)
        {
            float textWidth = Mathf.Max(1f, width - 32f);
            return (compact ? 0f : 280f) + TextHeight(characterName, textWidth) + TextHeight(details, textWidth) + 56f + 32f;
        }

        private static float TextHeight(TextMeshProUGUI label, float width)
        {
            if (label == null || string.IsNullOrEmpty(label.text)) return 0f;
            return Mathf.Ceil(label.GetPreferredValues(label.text, width, 0f).y);
        }

        private void Select() { if (character != null) Selected?.Invoke(character); }
        private void RequestDelete() { if (character != null) DeleteRequested?.Invoke(character); }
        private static void Set(TextMeshProUGUI label, string value) { if (label != null) label.text = value ?? string.Empty; }
    }
}
