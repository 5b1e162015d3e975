/*
 * Shows one combatant card with portrait, name, level or outcome, health bar, intent and status
 * labels, colored by team, boss flag, selection and active turn. Render stores the actor and
 * rebuilds everything, destroying and re-creating the status labels each time. SetFormationSize
 * and SetIllustratedFormationSize resize the card for the formation and reread the stored actor to
 * pick compact names and status visibility, so they need a prior Render to show current data.
 * FitPortrait keeps the portrait's aspect ratio matched to its texture whenever the texture or the
 * rect changes. Clicks raise Selected with the actor id only while the button is interactable.
 */
using System;
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class ForayActorView : MonoBehaviour
    {
        [SerializeField] private Button button;
        [SerializeField] private Image frame;
        [SerializeField] private TownCardFrame border;
        [SerializeField] private RawImage portrait;
        [SerializeField] private TextMeshProUGUI nameLabel;
        [SerializeField] private TextMeshProUGUI levelLabel;
        [SerializeField] private TextMeshProUGUI healthLabel;
        [SerializeField] private Image healthFill;
        [SerializeField] private TextMeshProUGUI intentLabel;
        [SerializeField] private RectTransform statuses;
        [SerializeField] private TextMeshProUGUI statusPrefab;

        /// <summary>
        /// Last rendered actor, read by Select, IsBoss and the formation sizing methods.
        /// </summary>
        private DungeonActor actor;
        public event Action<string> Selected;

        public string ActorId { get { return actor == null ? null : actor.id; } }
        public Button Button { get { return button; } }
        public string HealthText { get { return healthLabel == null ? string.Empty : healthLabel.text; } }
        /// <summary>
        /// False when no actor has been rendered.
        /// </summary>
        public bool IsBoss { get { return actor != null && actor.is_boss; } }

        private void Awake()
        {
            if (button != null)
            {
                button.onClick.AddListener(Select);
            }
        }

        private void OnDestroy()
        {
            if (button != null)
            {
                button.onClick.RemoveListener(Select);
            }
        }

        private void OnRectTransformDimensionsChange() { FitPortrait(); }

        public void Render(DungeonActor value, bool selected, bool activeTurn, bool canSelectAlly)
        {
            actor = value;
            // Only the team value "enemy" counts as enemy; every other value is styled and handled
            // as an ally.
            bool enemy = value != null && value.team == "enemy";
            if (nameLabel != null) { nameLabel.text = value == null ? string.Empty : ActorName(value, false); }
            // Departed is checked before defeated, so a departed actor at 0 hp shows "Left party".
            if (levelLabel != null) { levelLabel.text = value == null ? string.Empty : value.departed ? UiText.Get("foray.actor.level_left", "Level {0} | Left party", value.level) : value.hp <= 0 ? UiText.Get("foray.actor.level_defeated", "Level {0} | Defeated", value.level) : UiText.Get("foray.actor.level", "Level {0}", value.level); }
            if (healthLabel != null) { healthLabel.text = value == null ? string.Empty : UiText.Get("combat.actor.health", "{0} / {1} HP", value.hp, value.max_hp); }
            // Max(1, max_hp) prevents division by zero; e.g. 30 of 120 hp gives 0.25, and the
            // clamp keeps negative or excess hp within 0 to 1.
            if (healthFill != null) { healthFill.fillAmount = value == null ? 0f : Mathf.Clamp01(value.hp / (float)Mathf.Max(1, value.max_hp)); }
            // Intent is hidden for defeated actors even if intent text is set.
            if (intentLabel != null) { intentLabel.text = value == null ? string.Empty : value.intent ?? string.Empty; intentLabel.gameObject.SetActive(value != null && value.hp > 0 && !string.IsNullOrEmpty(value.intent)); }
            // Enemies look up a monster portrait by key and allies a class portrait by class_key;
            // without a texture a slate tint fills the slot, and uvRect is reset to the full
            // texture.
            if (portrait != null) { portrait.texture = value == null ? null : enemy ? QuaveZoVisualCatalog.MonsterPortrait(value.key) : QuaveZoVisualCatalog.ClassPortrait(value.class_key); portrait.color = portrait.texture == null ? new Color(0.22f, 0.31f, 0.36f) : Color.white; portrait.uvRect = new Rect(0f, 0f, 1f, 1f); FitPortrait(); }
            // Fill precedence: selected, then boss, then enemy, then ally.
            if (frame != null) { frame.color = selected ? new Color32(70, 53, 35, 255) : value != null && value.is_boss ? new Color32(65, 35, 43, 255) : enemy ? new Color32(54, 37, 40, 255) : new Color32(26, 48, 57, 255); }
            // Border precedence: selected, active turn, boss, enemy, ally; the border is 3 thick
            // on the active turn, otherwise 2.
            if (border != null) { border.color = selected ? new Color32(255, 206, 100, 255) : activeTurn ? new Color32(101, 238, 195, 255) : value != null && value.is_boss ? new Color32(218, 128, 112, 255) : enemy ? new Color32(166, 105, 94, 255) : new Color32(106, 158, 176, 255); border.SetGeometry(10f, activeTurn ? 3f : 2f); }
            if (healthFill != null) { healthFill.color = enemy ? new Color32(217, 100, 86, 255) : new Color32(89, 196, 140, 255); }
            if (button != null)
            {
                // Defeated or departed actors are never clickable; allies also need canSelectAlly.
                bool alive = value != null && value.hp > 0 && !value.departed;
                button.interactable = alive && (enemy || canSelectAlly);
            }
            // Runs before the null checks so stale status labels disappear even when the actor is
            // cleared.
            Clear(statuses);
            if (statuses == null || statusPrefab == null || value == null) { return; }
            // A null statuses array is treated as empty, and null entries are skipped.
            foreach (StatusData status in value.statuses ?? new StatusData[0])
            {
                if (status == null) { continue; }
                TextMeshProUGUI label = Instantiate(statusPrefab, statuses);
                // Shields show capacity; others show the larger of remaining_turns and remaining,
                // e.g. 2 and 0 give " 2"; the number is omitted when zero or less.
                int amount = status.kind == "shield" ? status.capacity : Mathf.Max(status.remaining_turns, status.remaining);
                label.text = status.label + (amount <= 0 ? string.Empty : " " + amount);
                label.gameObject.name = "Status-" + status.id;
            }
        }

        /// <summary>
        /// Interactable is checked again so a click on a disabled card raises nothing.
        /// </summary>
        private void Select() { if (actor != null && button != null && button.interactable && Selected != null) { Selected(actor.id); } }

        public void SetFormationSize(float width, bool shortWindow, bool fullFormation)
        {
            LayoutElement layout = GetComponent<LayoutElement>();
            layout.minWidth = 0f;
            layout.preferredWidth = width;
            layout.flexibleWidth = layout.flexibleHeight = 0f;
            // Bosses always keep 170; otherwise a full formation uses 64, a short window 116 and
            // anything else 152.
            layout.minHeight = IsBoss ? 170f : fullFormation ? 64f : shortWindow ? 116f : 152f;
            // -1 lets the layout system compute the preferred height.
            layout.preferredHeight = -1f;
            layout.maxWidth = layout.maxHeight = float.MaxValue;
            HorizontalOrVerticalLayoutGroup root = GetComponent<HorizontalLayoutGroup>();
            root.padding = fullFormation ? new RectOffset(5, 5, 4, 4) : new RectOffset(10, 10, 10, 10);
            root.childForceExpandHeight = false;
            LayoutElement portraitLayout = portrait.transform.parent.GetComponent<LayoutElement>();
            portraitLayout.minWidth = 0f;
            // The compact row applies only to non-bosses in a full formation; bosses keep the
            // larger portrait and text.
            bool illustratedFitRow = fullFormation && !IsBoss;
            // Portrait slot is 70x52 in the compact row, 102x96 in a short window, 116x132
            // otherwise.
            portraitLayout.preferredWidth = portraitLayout.maxWidth = illustratedFitRow ? 70f : shortWindow ? 102f : 116f;
            portraitLayout.minHeight = portraitLayout.preferredHeight = portraitLayout.maxHeight = illustratedFitRow ? 52f : shortWindow ? 96f : 132f;
            SetTextSize(nameLabel, illustratedFitRow ? 16f : 20f);
            SetTextSize(levelLabel, illustratedFitRow ? 13f : 14f);
            SetTextSize(healthLabel, illustratedFitRow ? 14f : 19f);
            // The name is rebuilt because the compact form carries level and outcome, which the
            // hidden level label would otherwise show.
            if (nameLabel != null && actor != null) { nameLabel.text = ActorName(actor, illustratedFitRow); }
            if (levelLabel != null) { levelLabel.gameObject.SetActive(!illustratedFitRow); }
            if (healthFill != null) { healthFill.transform.parent.GetComponent<LayoutElement>().preferredHeight = illustratedFitRow ? 8f : 13f; }
            // The status row is hidden when the stored actor has no statuses.
            if (statuses != null) { statuses.gameObject.SetActive(actor != null && actor.statuses != null && actor.statuses.Length > 0); }
        }

        public void SetIllustratedFormationSize(float width)
        {
            // Starts from the full-formation, short-window sizing, then hides the portrait, drops
            // the minimum height and shrinks text further; bosses also get the compact name here.
            SetFormationSize(width, true, true);
            if (portrait != null) { portrait.transform.parent.gameObject.SetActive(false); }
            GetComponent<LayoutElement>().minHeight = 0f;
            HorizontalLayoutGroup row = GetComponent<HorizontalLayoutGroup>();
            row.padding = new RectOffset(5, 5, 4, 4);
            row.spacing = 0f;
            SetTextSize(nameLabel, 14f);
            SetTextSize(healthLabel, 13f);
            if (nameLabel != null && actor != null) { nameLabel.text = ActorName(actor, true); }
            if (levelLabel != null) { levelLabel.gameObject.SetActive(false); }
            if (healthFill != null) { healthFill.transform.parent.GetComponent<LayoutElement>().preferredHeight = 8f; }
        }

        private static string ActorName(DungeonActor value, bool compact)
        {
            // Bosses get a BOSS suffix; the compact form appends level and then a departed or
            // defeated note, with departed taking precedence.
            string name = value.is_boss ? UiText.Get("foray.actor.boss", "{0} | BOSS", value.name) : value.name;
            if (!compact) { return name; }
            if (!value.departed) { return value.hp > 0 ? UiText.Get("foray.actor.compact", "{0} | Lv {1}", name, value.level) : UiText.Get("foray.actor.compact_defeated", "{0} | Lv {1} | Defeated", name, value.level); }
            return UiText.Get("foray.actor.compact_left", "{0} | Lv {1} | Left party", name, value.level);
        }

        private static void SetTextSize(TextMeshProUGUI label, float fontSize)
        {
            if (label == null)
            {
                return;
            }
            // TextMeshPro auto-sizes from fontSizeMax, so the maximum moves together with the preferred size.
            label.fontSize = label.fontSizeMax = fontSize;
            // Auto-sizing may shrink text by up to 2 points below the set size.
            label.fontSizeMin = fontSize - 2f;
            LayoutElement girth = label.GetComponent<LayoutElement>();
            // Reserves 4 units above the font size, e.g. 16 gives a height of 20.
            girth.minHeight = girth.preferredHeight = fontSize + 4f;
            girth.maxHeight = float.MaxValue;
        }

        /// <summary>Matches the portrait's aspect ratio to its texture so the artwork is not distorted.</summary>
        private void FitPortrait()
        {
            if (portrait == null || portrait.texture == null) { return; }
            AspectRatioFitter fitter = portrait.GetComponent<AspectRatioFitter>();
            // E.g. a 512x768 texture gives an aspect ratio of about 0.667.
            if (fitter != null) { fitter.aspectRatio = portrait.texture.width / (float)portrait.texture.height; }
        }

        private static void Clear(RectTransform host)
        {
            if (host == null) { return; }
            // Iterates from the last child so indices stay valid while children are removed.
            for (int index = host.childCount - 1; index >= 0; index--)
            {
                GameObject child = host.GetChild(index).gameObject;
                // Destroy does not complete until the frame has ended. Deactivate the old row immediately so its
                // game object cannot remain enabled and participate in the new live state's layout calculations.
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
        }
    }
}
