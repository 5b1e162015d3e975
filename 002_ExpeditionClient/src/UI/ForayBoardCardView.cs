/*
 * Shows one card that the foray board reuses in three roles: a dungeon destination with artwork
 * and a create-lobby button, an open lobby with its member list and a join button, or a party
 * member with host and ready state and no button. Each Render method sets every text field and
 * shows or hides the description, artwork and button itself, so one instance can switch roles
 * between calls. The callback passed to the latest Render replaces the previous one, and the
 * button invokes it through Select.
 */
using System;
using System.Collections.Generic;
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class ForayBoardCardView : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI title;
        [SerializeField] private TextMeshProUGUI details;
        [SerializeField] private TextMeshProUGUI description;
        [SerializeField] private RawImage artwork;
        [SerializeField] private Button actionButton;
        [SerializeField] private TextMeshProUGUI actionLabel;

        /// <summary>
        /// Callback from the latest Render call; RenderMember clears it so a stale action cannot
        /// fire.
        /// </summary>
        private Action selected;

        public Button ActionButton { get { return actionButton; } }
        public string Title { get { return title == null ? string.Empty : title.text; } }

        private void Awake() { if (actionButton != null) { actionButton.onClick.AddListener(Select); } }
        private void OnDestroy() { if (actionButton != null) { actionButton.onClick.RemoveListener(Select); } }

        private void OnRectTransformDimensionsChange()
        {
            if (artwork != null)
            {
                // Artwork is cropped again on every size change, as well as when a destination is
                // rendered.
                RawImageCrop.Apply(artwork);
            }
        }

        public void RenderDestination(DungeonDefinition definition, bool eligible, Action onSelect)
        {
            selected = onSelect;
            Set(title, definition == null ? string.Empty : definition.label);
            Set(details, definition == null ? string.Empty : UiText.Get("foray.destination.details", "Fixed level {0} | Recommended {1} | Entry level {2} | Boss level {3} | {4} encounters", definition.level, definition.recommended_level, definition.min_level, definition.boss_level, definition.encounter_count));
            Set(description, definition == null ? string.Empty : definition.description);
            if (description != null) { description.gameObject.SetActive(true); }
            // Background is chosen by the definition's key and zone key, then cropped to the
            // frame.
            if (artwork != null) { artwork.gameObject.SetActive(true); artwork.texture = definition == null ? null : QuaveZoVisualCatalog.ForayBackground(definition.key, definition.zone_key); RawImageCrop.Apply(artwork); }
            if (actionButton != null) { actionButton.gameObject.SetActive(true); actionButton.interactable = eligible; }
            // An ineligible card names the entry level instead, or 0 when there is no definition.
            Set(actionLabel, eligible ? UiText.Get("foray.lobby.create", "Create public lobby") : UiText.Get("foray.lobby.requires_level", "Requires level {0}", definition == null ? 0 : definition.min_level));
        }

        public void RenderLobby(DungeonSnapshot lobby, bool eligible, Action onSelect)
        {
            selected = onSelect;
            Set(title, lobby == null ? string.Empty : UiText.Get("foray.lobby.title", "{0} | Level {1}", lobby.label, lobby.level));
            List<string> members = new List<string>();
            // A null lobby or members array yields an empty list, giving details of " | 0/3
            // heroes".
            foreach (DungeonMember member in lobby?.members ?? new DungeonMember[0])
            {
                if (member != null)
                {
                    // Each entry is the member's name followed by their level in parentheses.
                    members.Add(member.name + " (" + member.level + ")");
                }
            }
            string memberText = string.Join(", ", members);
            // The count covers non-null members only and is shown against a fixed three heroes.
            Set(details, UiText.Get("foray.lobby.members", "{0} | {1}/3 heroes", memberText, members.Count));
            Set(description, string.Empty);
            if (description != null) { description.gameObject.SetActive(false); }
            if (artwork != null) { artwork.gameObject.SetActive(false); }
            if (actionButton != null) { actionButton.gameObject.SetActive(true); actionButton.interactable = eligible; }
            Set(actionLabel, UiText.Get("foray.lobby.join", "Join party"));
        }

        public void RenderMember(DungeonMember member, bool host)
        {
            selected = null;
            Set(title, member == null ? string.Empty : host ? UiText.Get("foray.member.host", "{0} | Host", member.name) : member.name);
            // Class key is capitalized for display, followed by level and either Ready or
            // Preparing.
            Set(details, member == null ? string.Empty : member.ready ? UiText.Get("foray.member.ready", "{0} | Level {1} | Ready", ItemPresentation.Capitalize(member.class_key), member.level) : UiText.Get("foray.member.preparing", "{0} | Level {1} | Preparing", ItemPresentation.Capitalize(member.class_key), member.level));
            Set(description, string.Empty);
            if (description != null) { description.gameObject.SetActive(false); }
            if (artwork != null) { artwork.gameObject.SetActive(false); }
            if (actionButton != null) { actionButton.gameObject.SetActive(false); }
        }

        /// <summary>
        /// Does nothing when no callback is set, as for member cards.
        /// </summary>
        private void Select() { if (selected != null) { selected(); } }
        /// <summary>
        /// Null text is shown as empty, and missing labels are skipped.
        /// </summary>
        private static void Set(TextMeshProUGUI label, string value) { if (label != null) { label.text = value ?? string.Empty; } }
    }
}
