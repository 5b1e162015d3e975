/*
 * Builds and refreshes a row or column of condition badges for one combatant. Configure creates
 * the badge objects once. Render filters the status list, then paints each badge, choosing colour
 * through IsBuff and hover text through Describe. LateUpdate resizes the portrait row to its
 * parent's width every frame, reading the ConditionCount that Render writes. Configure must run
 * before Render: until it does, speedOnly is true and the badge list is empty, so Render only
 * updates Summary and ConditionCount.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Expedition.Client.Core;

namespace Expedition.Client.UI
{
    // A portrait carries up to four condition badges, a timeline icon two; the
    // timeline shows only speed effects and the portrait everything else.
    public sealed class CombatPortraitConditions : MonoBehaviour
    {
        /// <summary>
        /// Counts every status that passed the filter, including those folded into an overflow
        /// badge, so it can exceed the number of badges.
        /// </summary>
        public int ConditionCount { get; private set; }
        public string Summary { get; private set; } = string.Empty;
        private readonly List<Badge> badges = new List<Badge>();
        /// <summary>
        /// Set from Configure's timeline argument; Render keeps a status only when its speed-effect
        /// test equals this flag.
        /// </summary>
        private bool speedOnly = true;

        public static bool IsSpeedEffect(StatusData status) =>
            status != null && status.stat == "speed";

        // A multiplier above one is a buff, except for damage taken where below one is;
        // without stat data the declared kind decides.
        public static bool IsBuff(StatusData status)
        {
            // Marks and damage-over-time effects always count as harmful, and shields and charge
            // setters as helpful, before any multiplier is checked.
            if (status == null || status.kind == "mark" || status.kind == "dot") return false;
            if (status.kind == "shield" || status.kind == "set_charge") return true;
            // A multiplier of zero or below, or one within float tolerance of 1, gives no signal,
            // so the declared kind decides. Example: damage_taken at 0.8 is a buff, while any
            // other stat at 0.8 is a debuff.
            if (!string.IsNullOrEmpty(status.stat) && status.multiplier > 0f && !Mathf.Approximately(status.multiplier, 1f))
                return status.stat == "damage_taken" ? status.multiplier < 1f : status.multiplier > 1f;
            return status.kind == "buff";
        }

        public void Configure(TMP_FontAsset font, bool timeline = true)
        {
            // Runs only once per component; a second call, even with other arguments, keeps the
            // existing badges and mode.
            if (badges.Count != 0) return;
            speedOnly = timeline;
            for (int i = 0; i < (timeline ? 2 : 4); i++)
            {
                RectTransform frame = Child("ConditionBadge-" + i, transform);
                Image image = frame.gameObject.AddComponent<Image>();
                image.sprite = CombatPresentationTheme.PortraitFrame;
                image.type = Image.Type.Sliced; image.pixelsPerUnitMultiplier = 2f;
                // Only portrait badges take pointer hits, since only they carry a tooltip and
                // button.
                image.raycastTarget = !timeline;
                image.rectTransform.anchorMin = image.rectTransform.anchorMax = timeline ? new Vector2(1, 0) : new Vector2(0.5f, 0);
                image.rectTransform.pivot = Vector2.zero;
                // Timeline badges stack upward 23 units apart from the bottom-right corner; Render
                // and LateUpdate overwrite this position for portrait badges.
                image.rectTransform.anchoredPosition = new Vector2(-3, 4 + i * 23);
                image.rectTransform.sizeDelta = new Vector2(timeline ? 22 : 26, timeline ? 22 : 26);
                Outline border = frame.gameObject.AddComponent<Outline>();
                border.effectColor = new Color32(12, 12, 18, 255); border.effectDistance = new Vector2(1, -1);
                RectTransform shadeRt = Child("Shade", frame.transform);
                Image shade = shadeRt.gameObject.AddComponent<Image>();
                Inset(shadeRt, 2f);
                shade.raycastTarget = false;
                RectTransform iconRt = Child("Icon", frame.transform);
                RawImage icon = iconRt.gameObject.AddComponent<RawImage>();
                Inset(iconRt, 3f);
                icon.raycastTarget = false;
                RectTransform glyphRt = Child("Glyph", frame.transform);
                TextMeshProUGUI glyph = glyphRt.gameObject.AddComponent<TextMeshProUGUI>();
                Inset(glyphRt, 0f); glyph.font = font; glyph.fontSize = timeline ? 11 : 13; glyph.fontStyle = FontStyles.Bold;
                glyph.alignment = TextAlignmentOptions.Center; glyph.color = ParchmentUiTheme.Cream; glyph.raycastTarget = false; glyph.richText = false;
                RectTransform durationRt = Child("Duration", frame.transform);
                TextMeshProUGUI duration = durationRt.gameObject.AddComponent<TextMeshProUGUI>();
                duration.rectTransform.anchorMin = duration.rectTransform.anchorMax = Vector2.one; duration.rectTransform.pivot = Vector2.one; duration.rectTransform.sizeDelta = new Vector2(18, 12);
                duration.font = font; duration.fontSize = 10; duration.fontStyle = FontStyles.Bold; duration.alignment = TextAlignmentOptions.BottomRight; duration.color = ParchmentUiTheme.Cream; duration.outlineColor = Color.black; duration.outlineWidth = 0.3f; duration.raycastTarget = false;
                HoverTooltipTrigger tooltip = null;
                // The button has no visual transition and targets the frame image, so the frame
                // receives the pointer events the hover tooltip needs.
                if (!timeline) { tooltip = frame.gameObject.AddComponent<HoverTooltipTrigger>(); Button b = frame.gameObject.AddComponent<Button>(); b.targetGraphic = image; b.transition = Selectable.Transition.None; }
                badges.Add(new Badge{Frame=image,Shade=shade,Icon=icon,Glyph=glyph,Duration=duration,Tooltip=tooltip});
                // Badges start hidden until Render shows as many as there are matching statuses.
                frame.gameObject.SetActive(false);
            }
        }

        public void Render(StatusData[] statuses)
        {
            List<StatusData> visible = new List<StatusData>(); StringBuilder text = new StringBuilder();
            // A null array is treated as empty, so all badges hide and Summary becomes empty.
            foreach (StatusData s in statuses ?? System.Array.Empty<StatusData>())
            {
                if (s == null || IsSpeedEffect(s) != speedOnly) continue;
                visible.Add(s); if (text.Length > 0) text.Append('\n'); text.Append(Describe(s));
            }
            Summary = text.ToString(); ConditionCount = visible.Count;
            // Looked up once per render and handed to every tooltip; it is null when no such view
            // exists in the scene.
            HoverTooltipView view = Object.FindAnyObjectByType<HoverTooltipView>();
            for (int i = 0; i < badges.Count; i++)
            {
                Badge badge = badges[i]; bool shown = i < visible.Count; badge.Frame.gameObject.SetActive(shown);
                if (!shown) continue;
                // Only the last badge can overflow, and only when more statuses match than there
                // are badges; it then stands for itself and every later status.
                bool overflow = i == badges.Count - 1 && visible.Count > badges.Count;
                StatusData s = visible[i]; bool buff = IsBuff(s);
                Color32 ring = buff ? new Color32(80,191,112,255) : new Color32(235,86,69,255), shade = buff ? new Color32(29,108,59,255) : new Color32(135,38,32,255);
                if (overflow)
                {
                    bool allBuff = true, allDebuff = true;
                    // Starts at the overflow badge's own status, so with 6 statuses and 4 badges
                    // it checks entries 3 to 5; a mix of buffs and debuffs turns the ring brass.
                    for (int hidden = i; hidden < visible.Count; hidden++)
                    {
                        allBuff &= IsBuff(visible[hidden]);
                        allDebuff &= !IsBuff(visible[hidden]);
                    }
                    if (!allBuff && !allDebuff) { ring = CombatPresentationTheme.Brass; shade = new Color32(72,45,22,255); }
                }
                // These letters appear only when no icon texture resolves.
                string glyph = s.kind == "mark" ? "M" : s.kind == "dot" ? (s.dot == "poison" ? "P" : "B") : (buff ? "+" : "-");
                badge.Frame.color = (Color)ring; badge.Shade.color = (Color)shade; badge.Icon.texture = overflow ? null : CombatConditionIcons.Resolve(s); badge.Icon.enabled = badge.Icon.texture != null;
                badge.Glyph.gameObject.SetActive(!badge.Icon.enabled);
                // Overflow shows how many statuses it covers: 6 visible with 4 badges gives "+3".
                badge.Glyph.text = overflow ? "+" + (visible.Count - i) : glyph;
                // Shields show capacity instead of turns; other statuses take the larger of the
                // two remaining-turn fields. A value of zero or less hides the counter, as does
                // overflow.
                int turns = s.kind == "shield" ? s.capacity : Mathf.Max(s.remaining, s.remaining_turns);
                badge.Duration.text = !overflow && turns > 0 ? turns.ToString() : string.Empty;
                badge.Duration.gameObject.SetActive(!string.IsNullOrEmpty(badge.Duration.text));
                // Centres the row on the anchor with 30-unit spacing, so three statuses sit at
                // -43, -13 and 17. LateUpdate later replaces this with width-based sizes.
                if (!speedOnly) badge.Frame.rectTransform.anchoredPosition = new Vector2(-Mathf.Min(visible.Count, badges.Count) * 15 + i * 30 + 2, 0);
                // The overflow tooltip lists every visible status, not just the hidden ones.
                if (badge.Tooltip != null) { badge.Tooltip.SetView(view); badge.Tooltip.SetText(overflow ? Summary : Describe(s)); }
            }
        }

        public static string Describe(StatusData status)
        {
            // The label falls back to the id and then to a localized generic name. The status must
            // not be null; Render never passes one.
            StringBuilder text = new StringBuilder(status.label ?? status.id ?? UiText.Get("combat.condition.fallback", "Condition"));
            // Uses the same turn rule as the badge counter, but shields still report turns here
            // rather than capacity.
            int duration = Mathf.Max(status.remaining, status.remaining_turns);
            if (duration > 0) text.Append(" | ").Append(duration == 1 ? UiText.Get("combat.cooldown.one", "{0} turn", duration) : UiText.Get("combat.cooldown.many", "{0} turns", duration));
            else if (status.kind == "mark") text.Append(UiText.Get("combat.condition.until_consumed", " | until consumed"));
            if (status.stacks > 1) text.Append(" | ×").Append(status.stacks);
            if (!string.IsNullOrEmpty(status.description)) text.Append('\n').Append(status.description);
            return text.ToString();
        }

        /// <summary>
        /// Timeline badges keep their fixed layout; portrait badges are resized every frame so the
        /// row fits the parent width.
        /// </summary>
        private void LateUpdate()
        {
            if (speedOnly || ConditionCount == 0) return;
            int shown = Mathf.Min(ConditionCount, badges.Count);
            // The parent must be a RectTransform, or this cast throws.
            float available = ((RectTransform)transform.parent).rect.width;
            if (available <= 20f) return;
            // Splits the width, less 8 units of margin, among the shown badges with 4 units of
            // gap, clamped to 18–26. Example: 100 wide with 4 badges gives 92/4 - 4 = 19.
            float size = Mathf.Clamp((available - 8f) / shown - 4f, 18f, 26f);
            for (int i = 0; i < shown; i++)
            {
                badges[i].Frame.rectTransform.sizeDelta = new Vector2(size, size);
                // Centres the row with a step of size+4: size 19 with 4 badges gives -46+2, so the
                // positions are -44, -21, 2 and 25.
                badges[i].Frame.rectTransform.anchoredPosition = new Vector2(-shown * (size + 4f) / 2f + i * (size + 4f) + 2f, 0);
            }
        }

        private static RectTransform Child(string name, Transform parent)
        {
            RectTransform rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            // Passing false keeps the child's local layout values instead of preserving its world
            // placement.
            rt.SetParent(parent, false);
            return rt;
        }

        private static void Inset(RectTransform rect, float padding)
        {
            // Stretches to fill the parent with equal padding on every side.
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(padding, padding); rect.offsetMax = new Vector2(-padding, -padding);
        }

        /// <summary>
        /// Holds the parts of one badge so Render can recolour and retext them without looking up
        /// children.
        /// </summary>
        private sealed class Badge
        {
            public Image Frame, Shade;
            public RawImage Icon;
            public TextMeshProUGUI Glyph, Duration;
            public HoverTooltipTrigger Tooltip;
        }
    }
}
