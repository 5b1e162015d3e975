/*
 * Builds and drives a vertical turn-order rail of fighter portraits on the left edge of the combat
 * stage. Configure must run once first: it creates the strip, track and goal marker under the
 * label's parent, and every other method returns early until the strip exists. Present rebuilds
 * the portrait list from actors and turn data, reusing portraits by Id. FitRail sizes them and
 * PlacePortraits computes sorted destinations. LateUpdate then moves each portrait's Position
 * toward its destination, and RevealPortraits writes positions that are clamped so portraits don't
 * overlap.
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
    public sealed class CombatTurnPortraits : MonoBehaviour
    {
        /// <summary>
        /// Frame tints for followers; the fighter whose turn it is gets the theme's brass tint
        /// instead.
        /// </summary>
        public static readonly Color PartyColor = new Color32(93, 183, 210, 255);
        public static readonly Color EnemyColor = new Color32(233, 105, 91, 255);

        public readonly struct Actor
        {
            public readonly string Id;
            public readonly string Name;
            public readonly Texture Art;
            public readonly bool Alive;
            public readonly bool Enemy;
            /// <summary>
            /// May be null; it is passed unchanged to the conditions renderer.
            /// </summary>
            public readonly StatusData[] Conditions;

            public Actor(string id, string name, Texture art, bool alive, bool enemy, StatusData[] conditions = null)
            {
                Id = id;
                Name = name;
                Art = art;
                Alive = alive;
                Enemy = enemy;
                Conditions = conditions;
            }
        }

        public bool AnimationsEnabled { get; set; } = true;

        /// <summary>
        /// Cached delegate for ComparePortraits, so sorting doesn't allocate a new delegate each
        /// time.
        /// </summary>
        private Comparison<Portrait> comparison;
        /// <summary>
        /// Portraits in the order Present added them, one per living actor Id.
        /// </summary>
        private readonly List<Portrait> portraits = new();
        /// <summary>
        /// The same portraits sorted by ComparePortraits; RevealPortraits depends on this sorted
        /// order, so it has to be rebuilt and re-sorted whenever the portraits change.
        /// </summary>
        private readonly List<Portrait> placement = new();
        private Portrait current;
        /// <summary>
        /// Default sizes that FitRail overwrites once there are portraits.
        /// </summary>
        private float portraitHeight = 72f, spacing = 78f;
        /// <summary>
        /// Starts at -1 so that the first check after setup always reports a change.
        /// </summary>
        private float previousRailHeight = -1f;
        private CombatWorldStage source;
        private RectTransform strip, rail;
        private TextMeshProUGUI caption;
        private Image goal;
        private TextMeshProUGUI goalLabel;
        private const float RailWidth = 90f;
        private const float MinimumPortraitHeight = 44f;
        private const float MinimumGap = 4f;

        private bool RailHeightChanged => Mathf.Abs(strip.rect.height - previousRailHeight) > 0.1f;
        public int PortraitCount => portraits.Count;
        /// <summary>
        /// About 48 units per portrait plus 24 of margin; for example, 5 portraits need 264.
        /// </summary>
        public float MinimumHeight => portraits.Count * 48f + 24f;

        /// <summary>
        /// Updates source and caption on every call but builds the layout only once. A null label
        /// skips the build, so Present stays a no-op until a call with a label succeeds.
        /// </summary>
        public void Configure(CombatWorldStage stage, TextMeshProUGUI label)
        {
            source = stage;
            caption = label;
            comparison = ComparePortraits;
            if (strip != null || label == null) return;
            // The label's parent must be a RectTransform, otherwise this cast throws; that parent
            // becomes the rail.
            rail = (RectTransform)label.transform.parent;
            rail.anchorMin = Vector2.zero;
            rail.anchorMax = new Vector2(0f, 1f);
            rail.pivot = new Vector2(0f, 0.5f);
            rail.anchoredPosition = Vector2.zero;
            rail.sizeDelta = new Vector2(RailWidth, 0f);
            RectTransform deadlineTrack = rail.Find("DeadlineTrack") as RectTransform;
            if (deadlineTrack != null)
            {
                deadlineTrack.anchorMin = Vector2.zero;
                deadlineTrack.anchorMax = new Vector2(1f, 0f);
                deadlineTrack.pivot = new Vector2(0.5f, 0f);
                deadlineTrack.sizeDelta = new Vector2(0f, 4f);
                deadlineTrack.anchoredPosition = Vector2.zero;
            }
            CombatPresentationTheme.Leather(rail.GetComponent<Image>(), false);
            // Pushes the stage's World child 98 units right so that it starts past the rail.
            RectTransform world = stage.transform.Find("World") as RectTransform;
            if (world != null)
            {
                world.offsetMin = new Vector2(98f, world.offsetMin.y);
                world.offsetMax = new Vector2(world.offsetMax.x, 0f);
            }
            label.gameObject.SetActive(false);
            strip = Rect("TurnPortraits", rail);
            Stretch(strip, Vector2.zero, Vector2.zero);
            Image track = Rect("TimelineTrack", strip).gameObject.AddComponent<Image>();
            track.raycastTarget = false;
            track.color = new Color32(31, 20, 19, 255);
            track.rectTransform.anchorMax = new Vector2(0f, 1f);
            track.rectTransform.anchorMin = Vector2.zero;
            track.rectTransform.offsetMin = new Vector2(30f, 6f);
            // The track runs from x 30 to x 44 from the rail's left edge, and from 6 above the
            // bottom to 22 below the top.
            track.rectTransform.offsetMax = new Vector2(MinimumPortraitHeight, -22f);
            Outline trackOutline = track.gameObject.AddComponent<Outline>();
            trackOutline.effectColor = new Color32(219, 170, 91, 255);
            trackOutline.effectDistance = new Vector2(1f, -1f);
            goal = Rect("TurnGoal", strip).gameObject.AddComponent<Image>(); goal.raycastTarget = false; goal.color = CombatPresentationTheme.Brass;
            goal.rectTransform.anchorMin = goal.rectTransform.anchorMax = new Vector2(.5f, 1f); goal.rectTransform.pivot = new Vector2(.5f, 1f);
            goal.rectTransform.sizeDelta = new Vector2(82, 6); goal.rectTransform.anchoredPosition = new Vector2(0, -18);
            goalLabel = Rect("GoalLabel", goal.transform).gameObject.AddComponent<TextMeshProUGUI>();
            goalLabel.font = label.font; goalLabel.fontSize = 11; goalLabel.fontStyle = FontStyles.Bold;
            goalLabel.text = UiText.Get("combat.turn.badge", "TURN"); goalLabel.alignment = TextAlignmentOptions.Center;
            goalLabel.color = ParchmentUiTheme.Cream; goalLabel.raycastTarget = false;
            goalLabel.rectTransform.anchorMin = goalLabel.rectTransform.anchorMax = new Vector2(.5f, 1f);
            goalLabel.rectTransform.pivot = new Vector2(.5f, 0f); goalLabel.rectTransform.sizeDelta = new Vector2(76, 16);
            goalLabel.rectTransform.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Rebuilds the rail from scratch each call while keeping existing portrait objects, so
        /// their animation carries over. When progress is given, only actors with a marker are
        /// shown. Otherwise an empty turnOrder hides everyone, and a null turnOrder ranks actors by
        /// the order they arrive.
        /// </summary>
        public void Present(IReadOnlyList<Actor> actors, string[] turnOrder = null, bool solo = false, CombatTurnMarker[] progress = null)
        {
            if (strip == null) return;
            // Decided before the list changes: the first fill, disabled animation or a resized
            // rail snaps portraits into place instead of gliding them.
            bool initial = portraits.Count == 0 || !AnimationsEnabled || RailHeightChanged;
            string currentId = source != null ? source.CurrentActorId : null;
            goalLabel.text = UiText.Get("combat.turn.badge", "TURN");
            // Index of last call's portraits by Id; whatever is left in it after the loop belongs
            // to actors that are gone.
            var existing = new Dictionary<string, Portrait>();
            foreach (var value in portraits) existing[value.Id] = value;
            portraits.Clear();
            bool predicted = progress != null;
            var visible = new HashSet<string>();
            foreach (var item in actors)
            {
                // Skips dead actors and any repeat of an Id already seen in this call.
                if (!item.Alive || !visible.Add(item.Id)) continue;
                CombatTurnMarker value = Array.Find(progress ?? Array.Empty<CombatTurnMarker>(), turn => turn != null && Matches(item, turn.actor_id, solo));
                if (predicted && value == null) continue;
                if (!predicted && turnOrder != null && turnOrder.Length == 0) continue;
                // An Id missing from turnOrder gives -1, which is stored as int.MaxValue so that
                // actor sorts last.
                int rank = turnOrder == null ? portraits.Count : Array.FindIndex(turnOrder, id => Matches(item, id, solo));
                bool exists = existing.TryGetValue(item.Id, out Portrait value_);
                if (!exists) value_ = Create();
                else existing.Remove(item.Id);
                // True when a portrait already shown, and not the acting one, has a higher turn
                // count than before, meaning it has just taken a turn.
                bool advanced = exists && item.Id != currentId && value != null && value.turn_count > value_.Count;
                value_.Id = item.Id; value_.Enemy = item.Enemy; value_.Rank = rank < 0 ? int.MaxValue : rank;
                // Without a usable marker, progress is guessed from rank: rank 0 gives 1, rank 3
                // gives 0.5, and rank 6 or more or a missing rank gives 0.
                value_.Progress = value != null && float.IsFinite(value.progress) ? Mathf.Clamp01(value.progress)
                    : rank == 0 ? 1f : rank < 0 ? 0f : Mathf.Max(0f, 1f - rank / 6f);
                value_.Count = value != null ? value.turn_count : 0;
                value_.Art.texture = item.Art; value_.Art.enabled = item.Art != null;
                value_.Art.uvRect = CombatPortraits.Window(item.Art); value_.Conditions.Render(item.Conditions);
                // Looks the tooltip view up in the scene for every actor on every call.
                value_.Tooltip.SetView(FindAnyObjectByType<HoverTooltipView>());
                value_.Active.text = UiText.Get("combat.turn.badge", "TURN");
                value_.Tooltip.SetText((item.Enemy ? UiText.Get("combat.turn.enemy_preview", "{0} | Enemy\nNext turn preview. May change after actions or effects.", item.Name) : UiText.Get("combat.turn.party_preview", "{0} | Your party\nNext turn preview. May change after actions or effects.", item.Name))
                    + (!string.IsNullOrEmpty(value_.Conditions.Summary) ? "\n\n" + UiText.Get("combat.turn.speed_effects", "Speed effects:\n{0}", value_.Conditions.Summary) : string.Empty));
                value_.Root.gameObject.name = "TurnPortrait-" + item.Id;
                // New portraits, and ones that have just acted, restart from the bottom slot so
                // they glide up from there.
                if (!exists || advanced)
                {
                    value_.Position = new Vector2(8f, portraitHeight / 2 + MinimumGap);
                    value_.Velocity = Vector2.zero;
                }
                portraits.Add(value_);
            }
            foreach (Portrait value in existing.Values)
            {
                // Deactivated first because Destroy only takes effect at the end of the frame;
                // this stops the old portrait from showing until then.
                value.Root.gameObject.SetActive(false);
                Destroy(value.Root.gameObject);
            }
            placement.Clear();
            placement.AddRange(portraits);
            goal.gameObject.SetActive(portraits.Count > 0);
            // FitRail has to run before PlacePortraits, because destinations are computed from
            // portraitHeight and spacing.
            FitRail();
            PlacePortraits();
            if (initial) Snap();
            else RevealPortraits();
        }

        /// <summary>
        /// In solo mode the id "monster" stands for any enemy actor.
        /// </summary>
        private static bool Matches(Actor actor, string id, bool solo) => actor.Id == id || (solo && id == "monster" && actor.Enemy);

        /// <summary>
        /// Builds one portrait's hierarchy under the strip. It reads caption.font, so Configure
        /// must have received a label.
        /// </summary>
        private Portrait Create()
        {
            RectTransform root = Rect("TurnPortrait", strip);
            root.anchorMin = root.anchorMax = Vector2.zero;
            root.pivot = new Vector2(0f, .5f);
            root.sizeDelta = new Vector2(60f, 72f);
            Image frame = root.gameObject.AddComponent<Image>();
            frame.sprite = CombatPresentationTheme.PortraitFrame;
            frame.type = Image.Type.Sliced;
            frame.pixelsPerUnitMultiplier = 2f;
            Outline outline = root.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color32(18, 12, 13, 255);
            outline.effectDistance = new Vector2(2f, -2f);
            Image shade = Rect("Shade", root).gameObject.AddComponent<Image>();
            shade.color = new Color32(23, 19, 23, 255);
            shade.raycastTarget = false;
            Stretch(shade.rectTransform, new Vector2(4f, 15f), new Vector2(-4f, -5f));
            RawImage art = Rect("Portrait", root).gameObject.AddComponent<RawImage>();
            art.raycastTarget = false;
            Stretch(art.rectTransform, new Vector2(5f, 16f), new Vector2(-5f, -6f));
            // PlacePortraits finds this badge as the parent of the Active text, so Active has to
            // stay its direct child.
            var currentBadge = Rect("CurrentActorBadge", root).gameObject.AddComponent<Image>();
            currentBadge.color = CombatPresentationTheme.Brass;
            currentBadge.raycastTarget = false;
            currentBadge.rectTransform.anchorMin = Vector2.zero;
            currentBadge.rectTransform.anchorMax = new Vector2(1f, 0f);
            currentBadge.rectTransform.pivot = new Vector2(.5f, 0f);
            currentBadge.rectTransform.sizeDelta = new Vector2(-2, 14);
            TextMeshProUGUI active = Rect("CurrentActor", currentBadge.transform).gameObject.AddComponent<TextMeshProUGUI>();
            active.font = caption.font;
            active.fontSize = 10;
            active.fontStyle = FontStyles.Bold;
            active.color = ParchmentUiTheme.Ink;
            active.alignment = TextAlignmentOptions.Center;
            active.text = UiText.Get("combat.turn.badge", "TURN");
            active.raycastTarget = false;
            Stretch(active.rectTransform, Vector2.zero, Vector2.zero);
            HoverTooltipTrigger tooltip = root.gameObject.AddComponent<HoverTooltipTrigger>();
            CombatPortraitConditions conditions = root.gameObject.AddComponent<CombatPortraitConditions>();
            conditions.Configure(caption.font, true);
            return new Portrait { Root = root, Frame = frame, Shade = shade, Art = art, Active = active, Tooltip = tooltip, Conditions = conditions };
        }

        /// <summary>
        /// The acting portrait always sorts first. After that, a lower rank comes first, then
        /// higher progress, then ordinal Id, which keeps ties in a fixed order between calls.
        /// </summary>
        private int ComparePortraits(Portrait left, Portrait right)
        {
            if (ReferenceEquals(left, right)) return 0;
            if (ReferenceEquals(left, current)) return -1;
            if (ReferenceEquals(right, current)) return 1;
            return left.Rank == right.Rank
                ? left.Progress == right.Progress ? string.CompareOrdinal(left.Id, right.Id) : right.Progress.CompareTo(left.Progress)
                : left.Rank.CompareTo(right.Rank);
        }

        /// <summary>
        /// Puts the acting portrait at the top anchor. Followers are stacked up from the bottom,
        /// each offset by progress times the spare height (runway). Example: with a strip 600 high,
        /// height 72 and 3 followers, top is 540, bottom is 40, the slot is 43.2 and runway is
        /// 335.6; the first follower sits at 126.4 plus progress times 335.6.
        /// </summary>
        private void PlacePortraits()
        {
            if (strip == null || goal == null) return;
            float top = strip.rect.height - portraitHeight / 2 - 24f, bottom = portraitHeight / 2 + MinimumGap;
            current = null;
            // Picks the acting portrait fresh on every call, so ComparePortraits sees the current
            // actor.
            foreach (Portrait value in portraits) if (source != null && value.Id == source.CurrentActorId) current = value;
            placement.Sort(comparison);
            int followers = placement.Count - (current != null ? 1 : 0);
            float followerSlot = portraitHeight * 0.6f;
            // Clamped at 0, so on a short rail the followers only stack and progress no longer
            // moves them.
            float runway = Mathf.Max(0f, top - spacing - bottom - Mathf.Max(0, followers - 1) * followerSlot);
            int follower = 0;
            for (int i = 0; i < placement.Count; i++)
            {
                Portrait value = placement[i];
                bool currentPosition = ReferenceEquals(value, current);
                float y = currentPosition ? top : bottom + (followers - 1 - follower++) * followerSlot + value.Progress * runway;
                value.Destination = new Vector2(8f, y);
                value.Frame.color = currentPosition ? CombatPresentationTheme.Brass : value.Enemy ? EnemyColor : PartyColor;
                value.Art.color = currentPosition ? Color.white : new Color(.82f, .82f, .82f, 1f);
                GameObject badge = value.Active.transform.parent.gameObject;
                if (badge.activeSelf != currentPosition) badge.SetActive(currentPosition);
                // Reorders siblings to match the sorted order, so later portraits draw over
                // earlier ones; the acting portrait is then moved last so it draws on top.
                value.Root.SetAsLastSibling();
            }
            current?.Root.SetAsLastSibling();
        }

        /// <summary>
        /// Uses unscaled time, so portraits keep moving while the game's time scale is 0.
        /// </summary>
        private void LateUpdate() => AdvanceAnimation(Time.unscaledDeltaTime);

        private void AdvanceAnimation(float deltaTime)
        {
            if (strip == null || portraits.Count == 0) return;
            // A resized rail triggers a full relayout and a jump into place, skipping the
            // animation for that frame.
            if (RailHeightChanged)
            {
                FitRail();
                PlacePortraits();
                Snap();
                return;
            }
            if (!float.IsFinite(deltaTime) || deltaTime <= 0f) return;
            // Caps the step at 0.25 seconds so a long frame doesn't throw portraits past their
            // targets.
            deltaTime = Mathf.Min(deltaTime, .25f);
            bool moving = false;
            foreach (var value in portraits)
            {
                float remaining = (value.Position - value.Destination).sqrMagnitude;
                if (remaining == 0f) continue;
                // Within 0.1 units, or with animation off, the portrait lands exactly on its
                // destination so it stops being updated on later frames.
                if (!AnimationsEnabled || remaining <= 0.01f)
                {
                    value.Position = value.Destination;
                    value.Velocity = Vector2.zero;
                }
                else value.Position = Vector2.SmoothDamp(value.Position, value.Destination, ref value.Velocity,
                    0.15f, float.PositiveInfinity, deltaTime);
                moving = true;
            }
            if (moving) RevealPortraits();
        }

        private void Snap()
        {
            foreach (var value in portraits) { value.Position = value.Destination; value.Velocity = Vector2.zero; }
            RevealPortraits();
        }

        /// <summary>
        /// Walks the sorted list from the top down. Each portrait is kept at least one slot below
        /// the one placed before it, and high enough that the rest can still fit above the bottom.
        /// When these limits conflict, the floor (room for the rest) wins.
        /// </summary>
        private void RevealPortraits()
        {
            if (strip == null || portraits.Count == 0) return;
            float slot = portraitHeight * 0.6f;
            float bottom = portraitHeight / 2 + MinimumGap, topAnchor = strip.rect.height - portraitHeight / 2 - 24f;
            float ceiling = topAnchor + slot;
            for (int i = 0; i < placement.Count; i++)
            {
                Portrait value = placement[i];
                float y = Mathf.Clamp(value.Position.y, bottom, topAnchor);
                // Example with 3 portraits: index 0 can't go lower than bottom plus 2 slots, and
                // the last one can't go lower than bottom.
                y = Mathf.Max(bottom + (placement.Count - i - 1) * slot, Mathf.Min(y, ceiling - slot));
                value.Root.anchoredPosition = new Vector2(value.Position.x, y);
                ceiling = y;
            }
        }

        /// <summary>
        /// Sets portraitHeight so that all portraits fit the strip, between 44 and 72. Example: a
        /// strip 300 high with 5 portraits is under 418, so the gap is 4, and the height is 272/5
        /// minus 4, which is 50.4. It also records the strip height it used.
        /// </summary>
        private void FitRail()
        {
            if (rail == null || strip == null || portraits.Count == 0) return;
            previousRailHeight = strip.rect.height;
            float gap = strip.rect.height < portraits.Count * 78 + 28 ? MinimumGap : 6f;
            portraitHeight = Mathf.Clamp((strip.rect.height - 28f) / portraits.Count - gap, MinimumPortraitHeight, 72f);
            spacing = portraitHeight + gap;
            foreach (var value in portraits)
            {
                float width = portraitHeight - 12f;
                Vector2 size = new(width, portraitHeight);
                // Only resizes portraits whose size has actually changed.
                if ((value.Root.sizeDelta - size).sqrMagnitude < .001f) continue;
                value.Root.sizeDelta = size;
                // This always works out to 5, matching the art margins that Create uses.
                float inset = (width - (portraitHeight - 22f)) / 2f;
                Stretch(value.Art.rectTransform, new Vector2(inset, 16f), new Vector2(-inset, -6f));
                Stretch(value.Shade.rectTransform, new Vector2(inset - 1, 15f), new Vector2(1 - inset, -5f));
            }
        }

        /// <summary>
        /// Presenting an empty list destroys every portrait and hides the goal marker.
        /// </summary>
        public void Clear() => Present(Array.Empty<Actor>());
        private static void Stretch(RectTransform rect, Vector2 minimum, Vector2 maximum)
        {
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = minimum; rect.offsetMax = maximum;
        }

        private static RectTransform Rect(string name, Transform parent)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>
        /// Mutable per-actor state that is kept between Present calls; Velocity is a field because
        /// SmoothDamp updates it by reference.
        /// </summary>
        private sealed class Portrait
        {
            public RectTransform Root;
            public Image Frame;
            public RawImage Art;
            public Image Shade;
            public TextMeshProUGUI Active;
            public HoverTooltipTrigger Tooltip;
            public CombatPortraitConditions Conditions;
            public string Id;
            public bool Enemy;
            /// <summary>
            /// The turn_count seen last time, used to notice when this actor has just taken a turn.
            /// </summary>
            public int Count;
            public int Rank;
            public float Progress;
            public Vector2 Position;
            public Vector2 Destination;
            public Vector2 Velocity;
        }
    }
}
