/*
 * Draws a turn-based fight as UI figures on a stage, for either a solo run or a party foray, and
 * keeps them in step with each incoming snapshot. RenderSolo and RenderForay go through Present,
 * which keys the run, and then PresentSnapshot, which splits the cursor's feedback cues at
 * encounter boundaries. ShowAndPlay captures where figures stood, runs ShowSolo or ShowForay to
 * rebuild the ordered list through RenderFigure, and then hands the cues to ComicCombatFeedback.
 * Figures are kept by actor id and reused across renders. End destroys any figure a render
 * skipped, lays out the rest and feeds the turn portraits. LateUpdate replays renders that were
 * deferred while feedback played, then re-measures name rows and lays the figures out again when
 * needed.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    /// <summary>
    /// All figure GameObjects are built at runtime under actorsHost and destroyed by this
    /// component. Nothing is expected to be authored inside that host.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CombatWorldStage : MonoBehaviour
    {
        [SerializeField] private RawImage environment;
        [SerializeField] private RectTransform actorsHost;
        [SerializeField] private TextMeshProUGUI currentTurn;
        [SerializeField] private Image deadlineFill;
        [SerializeField] private TMP_FontAsset labelFont;
        [SerializeField] private string currentTurnCaption = "Current turn";
        [SerializeField] private string resolvingCaption = "Resolving the clash...";
        [SerializeField] private string completedCaption = "Combat complete";

        /// <summary>
        /// While a serialized caption still equals its built-in default, the localized text is
        /// looked up. Any value changed in the inspector is used exactly as typed.
        /// </summary>
        private string CurrentTurnCaption => currentTurnCaption == "Current turn"
            ? UiText.Get("combat.turn.current", "Current turn") : currentTurnCaption;
        private string ResolvingCaption => resolvingCaption == "Resolving the clash..."
            ? UiText.Get("combat.turn.resolving", "Resolving the clash...") : resolvingCaption;
        private string CompletedCaption => completedCaption == "Combat complete"
            ? UiText.Get("combat.turn.completed", "Combat complete") : completedCaption;

        /// <summary>
        /// Reuses a CombatTurnPortraits on the same object or adds one, and gives it this stage and
        /// the turn label before any render can reach it.
        /// </summary>
        private void Awake()
        {
            turnPortraits = TryGetComponent(out CombatTurnPortraits existingCombatTurnPortraits) ? existingCombatTurnPortraits : gameObject.AddComponent<CombatTurnPortraits>();
            turnPortraits.Configure(this, currentTurn);
        }
        /// <summary>
        /// Figures persist across renders, keyed by actor id with ordinal matching, so one actor
        /// keeps the same GameObjects. The ordered list is rebuilt on every show in render order,
        /// and that order sets each figure's slot in PlaceFigures. A figure missing from it after a
        /// show is destroyed in End.
        /// </summary>
        private readonly Dictionary<string, Figure> figures = new Dictionary<string, Figure>(StringComparer.Ordinal);
        private readonly List<Figure> ordered = new List<Figure>();
        private string runIdentity;
        private string actorId;
        /// <summary>
        /// The deadline uses the same clock as the now values passed in. observedRemaining is the
        /// time left when this actor and deadline pair was first seen, and it serves as the full
        /// length of the countdown bar.
        /// </summary>
        private double deadline;
        private double observedRemaining;
        private bool deadlineObserved;
        private bool soloFormation;
        /// <summary>
        /// Turns successive snapshots into feedback cues. It is reset only by Clear, so cues stay
        /// relative to the last snapshot of the current run.
        /// </summary>
        private readonly CombatFeedbackCursor feedbackCursor = new CombatFeedbackCursor();
        private ComicCombatFeedback feedback;
        private CombatTurnPortraits turnPortraits;
        private string[] publicTurnOrder;
        private CombatTurnMarker[] publicTurnProgress;
        /// <summary>
        /// nextEncounter holds the show for a new encounter while the previous encounter's feedback
        /// finishes. pendingRender holds only the latest render request made while presenting, so
        /// earlier ones are dropped.
        /// </summary>
        private Action nextEncounter;
        private Action pendingRender;

        public ComicCombatFeedback Feedback => feedback;
        /// <summary>
        /// Becomes true when a render leaves feedback events queued. It goes back to false in
        /// AdvancePresentation once both deferred actions have run and no events remain.
        /// </summary>
        public bool IsPresenting { get; private set; }
        private bool FeedbackPlaying => feedback != null && feedback.PendingEventCount > 0;
        public event Action PresentationFinished;
        public event Action<string> TargetSelected;
        public int ActorCount => figures.Count;
        public string CurrentActorId => actorId;
        public string CurrentTurnText => currentTurn != null ? currentTurn.text : string.Empty;
        public float DeadlineFraction => deadlineFill != null ? deadlineFill.fillAmount : 0f;
        /// <summary>
        /// Adds each figure's rows beyond the base layout: name height over the 26 baseline, 30 for
        /// conditions, 20 for the status note and 24 per equipment row. For example, a 40-high name
        /// with conditions and two rows gives 14 + 30 + 48 = 92, so the result is 336 unless the
        /// portraits need more.
        /// </summary>
        public float MinimumHeight
        {
            get
            {
                float nameRow = 0f;
                foreach (Figure figure in ordered)
                    nameRow = Mathf.Max(
                        nameRow,
                        figure.NameRowHeight - 26f
                        + (figure.StatusEffects.ConditionCount > 0 ? 30f : 0f)
                        + (figure.Status.gameObject.activeSelf ? 20f : 0f)
                        + figure.EquipmentRowCount * EquipmentRowHeight);
                return Mathf.Max(
                    244f + nameRow,
                    turnPortraits != null ? turnPortraits.MinimumHeight : 0f);
            }
        }

        /// <summary>
        /// Returns null for an unknown id. It also returns null for figures built in solo
        /// formation, because CreateFigure adds no Button there.
        /// </summary>
        public Button TargetButton(string id)
        {
            return id != null && figures.TryGetValue(id, out Figure figure) ? figure.Target : null;
        }

        /// <summary>
        /// Only rows currently shown are matched, and the first match in render order wins.
        /// </summary>
        public Button EquipmentTargetButton(string id)
        {
            foreach (Figure figure in ordered)
                foreach (EquipmentTargetRow row in figure.EquipmentRows)
                    if (row.Id == id && row.Button.gameObject.activeSelf) return row.Button;
            return null;
        }

        public void SetTurnHint(string value)
        {
            if (currentTurn != null) currentTurn.text = value;
        }

        /// <summary>
        /// A null snapshot clears the stage. The "solo:" prefix makes a different run, or a switch
        /// from foray mode, clear all figures before drawing.
        /// </summary>
        public void RenderSolo(ExpeditionSnapshot snapshot, bool busy)
        {
            if (snapshot == null) { Clear(); return; }
            Present("solo:" + snapshot.run_id, delegate
            {
                PresentSnapshot(feedbackCursor.ObserveSolo(snapshot), delegate { ShowSolo(snapshot, busy); });
            });
        }
        /// <summary>
        /// Runs inside ShowAndPlay, after the previous figure positions have been captured for
        /// feedback.
        /// </summary>
        private void ShowSolo(ExpeditionSnapshot snapshot, bool busy)
        {
            ordered.Clear();
            soloFormation = true;
            publicTurnOrder = snapshot.turn_order;
            publicTurnProgress = snapshot.turn_progress;
            SetEnvironment(snapshot.zone_key, snapshot.daily_boss?.assets?.background);
            // The player always uses the fixed id "player", which matches the actorId set below.
            if (snapshot.player != null)
                RenderFigure("player", false, snapshot.player.name, snapshot.player.hp, snapshot.player.max_hp, PlayerArt(snapshot.player.class_key), false, 0, statuses: snapshot.player_statuses, classKey: snapshot.player.class_key, weapon: snapshot.player.weapon_appearance);
            if (snapshot.monster != null) RenderFigure(CombatFeedbackCursor.SoloMonster(snapshot), true, snapshot.monster.name, snapshot.monster.hp, snapshot.monster.max_hp,
                MonsterArt(snapshot.monster.key, snapshot.monster.assets?.portrait), false, snapshot.monster.level, statuses: snapshot.monster_statuses);
            // A turn is shown only while the player is choosing and still alive. Every other phase
            // falls through to the resolving caption.
            actorId = snapshot.phase == "player_choice" && snapshot.player?.hp > 0 ? "player" : null;
            End();
            // Solo fights never show a countdown, so the deadline state is reset and the bar is
            // hidden.
            deadline = observedRemaining = 0d;
            deadlineObserved = false;
            // Caption priority is completed first, then busy, then the player's turn, and
            // resolving otherwise.
            if (currentTurn != null)
                currentTurn.text = snapshot.IsCompleted ? CompletedCaption : busy ? ResolvingCaption :
                    actorId != null ? UiText.Get("combat.turn.actor", "{0}: {1}", CurrentTurnCaption, snapshot.player.name) : ResolvingCaption;
            if (deadlineFill != null) deadlineFill.gameObject.SetActive(false);
        }

        /// <summary>
        /// A completed snapshot is cleared unless presentCompletion is set and this same foray is
        /// already on stage. That lets the final blows play over the existing figures. Because
        /// &amp;&amp; binds tighter than ||, the completion test applies only to the IsCompleted
        /// term.
        /// </summary>
        public void RenderForay(DungeonSnapshot snapshot, string selectedTargetId, double now, bool presentCompletion = false)
        {
            if (snapshot == null || !snapshot.HasSession || snapshot.IsLobby || snapshot.IsCompleted
                    && (!presentCompletion || runIdentity != "foray:" + snapshot.id))
            { Clear(); return; }
            Present("foray:" + snapshot.id, delegate
            {
                PresentSnapshot(feedbackCursor.ObserveForay(snapshot), delegate { ShowForay(snapshot, selectedTargetId, now); });
            });
        }
        private void ShowForay(DungeonSnapshot snapshot, string selectedTargetId, double now)
        {
            ordered.Clear();
            soloFormation = false;
            publicTurnOrder = snapshot.turn_order;
            publicTurnProgress = snapshot.turn_progress;
            SetEnvironment(null, null, QuaveZoVisualCatalog.ForayBackground(snapshot.dungeon_key, snapshot.zone_key));
            // Actors with no id, or on a team other than player or enemy, are never drawn.
            foreach (DungeonActor actor in snapshot.actors ?? Array.Empty<DungeonActor>())
            {
                if (actor == null || string.IsNullOrEmpty(actor.id) || actor.team != "player" && actor.team != "enemy") continue;
                bool enemy = actor.team == "enemy";
                // The target highlight is shown only on a living actor, even if a dead one is
                // still selected.
                RenderFigure(actor.id, enemy, actor.name, actor.hp, actor.max_hp,
                    enemy ? MonsterArt(actor.key, null) : PlayerArt(actor.class_key), actor.id == selectedTargetId && actor.hp > 0, actor.level, statuses: actor.statuses, classKey: actor.class_key, weapon: actor.weapon_appearance);
                // RenderFigure may add nothing, for example when actorsHost is unset, so the
                // figure is looked up again before the foray details are applied.
                if (!figures.TryGetValue(actor.id, out Figure figure)) continue;
                // Overrides RenderFigure's alive-only value so that actors who left the party also
                // count as unavailable for the turn portraits.
                figure.Available = actor.hp > 0 && !actor.departed;
                // Part rows stay clickable only while the fight is still running.
                RenderEquipmentTargets(figure, actor, selectedTargetId, !snapshot.IsCompleted);
                List<string> notes = new List<string>();
                if (actor.departed) notes.Add(UiText.Get("combat.actor.left_party", "Left party"));
                else if (actor.hp <= 0) notes.Add(UiText.Get("combat.actor.defeated", "Defeated"));
                figure.Status.text = string.Join(" | ", notes);
                figure.Status.gameObject.SetActive(notes.Count > 0);
                // Allies can be targeted only when the snapshot allows ally targeting. Dead,
                // departed or finished states are never targetable.
                figure.Target.interactable = (enemy || snapshot.AllowsAllyTargeting) && actor.hp > 0 && !actor.departed && !snapshot.IsCompleted;
                // Points the tooltip at the scene's tooltip view on every render. The text is then
                // rebuilt from the current actor state.
                figure.Tooltip.SetView(FindAnyObjectByType<HoverTooltipView>());
                // The tooltip is built from the name, level and HP line, then any notes, the
                // condition summary, the intent, and a targeting hint when the button is
                // interactable.
                figure.Tooltip.SetText(
                    UiText.Get("combat.actor.tooltip", "{0} | Level {1}\n{2} / {3} HP", actor.name, actor.level, actor.hp, actor.max_hp)
                        + (notes.Count > 0 ? "\n" + figure.Status.text : string.Empty)
                        + (!string.IsNullOrEmpty(figure.StatusEffects.Summary) ? "\n\n" + figure.StatusEffects.Summary : string.Empty)
                        + (!string.IsNullOrEmpty(actor.intent) ? "\n" + actor.intent : string.Empty)
                        + (figure.Target.interactable
                            ? "\n" + (enemy ? UiText.Get("combat.target.select", "Select this enemy as your target.") : UiText.Get("foray.target.ally", "Select this ally for Frost Ward."))
                            : string.Empty));
            }
            // Completed fights have no turn actor. An actor counts as live only when it is on a
            // known team, alive and still present.
            DungeonActor current = snapshot.IsCompleted ? null : snapshot.Actor(snapshot.turn_actor_id);
            bool liveTurn = current != null && !string.IsNullOrEmpty(current.id) &&
                (current.team == "player" || current.team == "enemy") && current.hp > 0 && !current.departed;
            string newActor = liveTurn ? snapshot.turn_actor_id : null;
            // A deadline is accepted only if it is finite and positive. Otherwise it becomes 0,
            // which hides the bar.
            double newDeadline = !snapshot.IsCompleted && Finite(snapshot.turn_deadline) &&
                                 snapshot.turn_deadline > 0d ? snapshot.turn_deadline : 0d;
            // A new actor or a new deadline starts a fresh countdown window. Re-rendering the same
            // turn keeps the original window, so the bar does not jump back to full.
            if (actorId != newActor || deadline != newDeadline)
            {
                actorId = newActor; deadline = newDeadline;
                observedRemaining = 0d; deadlineObserved = false;
            }
            // The first sighting sets the bar's full length. For example, with deadline 130 and
            // now 100, observedRemaining is 30. At now 115 the fill is (130 - 115) / 30 = 0.5.
            if (!deadlineObserved && actorId != null && deadline > 0d && Finite(now))
            {
                observedRemaining = Math.Max(0d, deadline - now);
                deadlineObserved = true;
            }
            if (currentTurn != null)
                currentTurn.text = snapshot.IsCompleted ? CompletedCaption : liveTurn ?
                    UiText.Get("combat.turn.actor", "{0}: {1}", CurrentTurnCaption, current.name) : ResolvingCaption;
            UpdateDeadline(now);
            End();
        }

        /// <summary>
        /// Can be called every frame with the current time to drain the bar between snapshots.
        /// </summary>
        public void UpdateDeadline(double now)
        {
            if (deadlineFill == null) return;
            bool visible = actorId != null && deadline > 0d && deadlineObserved && Finite(now);
            deadlineFill.gameObject.SetActive(visible);
            // If the deadline had already passed when first seen, observedRemaining is 0 and the
            // fill stays empty instead of dividing by zero.
            SetFill(deadlineFill, visible && observedRemaining > 0d ? Mathf.Clamp01((float)((deadline - now) / observedRemaining)) : 0f);
        }

        /// <summary>
        /// A new identity clears everything, including queued feedback, before drawing. While a
        /// presentation runs, the render is stored rather than run, replacing any earlier stored
        /// one. AdvancePresentation picks it up later.
        /// </summary>
        private void Present(string identity, Action render)
        {
            if (runIdentity != identity) { Clear(); runIdentity = identity; }
            if (IsPresenting) { pendingRender = render; return; }
            render();
            IsPresenting = FeedbackPlaying;
        }

        /// <summary>
        /// Cues before the first encounter_started belong to the old encounter and play over the
        /// current figures. Cues after the last encounter_started belong to the new one. Cues
        /// between those two points are dropped. For example, [hit, encounter_started, spawn,
        /// encounter_started, hit2] plays [hit] now, and [hit2] after the new figures are shown.
        /// </summary>
        private void PresentSnapshot(CombatFeedbackCursor.Cue[] cues, Action show)
        {
            int reset = Array.FindIndex(cues, cue => cue.Kind == "encounter_started");
            if (reset < 0) { ShowAndPlay(show, cues); return; }
            if (reset > 0)
                PlayFeedback(cues[..reset], Array.Empty<ComicCombatFeedback.Actor>());
            CombatFeedbackCursor.Cue[] incoming = cues[(Array.FindLastIndex(cues, cue => cue.Kind == "encounter_started") + 1)..];
            // If the old encounter's feedback is still playing, the new figures are not shown
            // until it drains.
            if (FeedbackPlaying)
                nextEncounter = delegate { ShowAndPlay(show, incoming); };
            else
                ShowAndPlay(show, incoming);
        }

        /// <summary>
        /// Positions are captured before show() so feedback can animate from the old layout to the
        /// new one. They are captured only when there are cues to play.
        /// </summary>
        private void ShowAndPlay(Action show, CombatFeedbackCursor.Cue[] cues)
        {
            ComicCombatFeedback.Actor[] previous = cues.Length > 0
                ? CaptureActors() : Array.Empty<ComicCombatFeedback.Actor>();
            show();
            if (cues.Length > 0) PlayFeedback(cues, previous);
        }

        /// <summary>
        /// Runs every LateUpdate. The deferred encounter runs first. A pending render runs only if
        /// that encounter started no feedback. PresentationFinished fires once everything has
        /// drained.
        /// </summary>
        private void AdvancePresentation()
        {
            if (!IsPresenting || FeedbackPlaying) return;
            Action encounter = nextEncounter;
            nextEncounter = null;
            encounter?.Invoke();
            if (!FeedbackPlaying && pendingRender != null)
            {
                Action render = pendingRender;
                pendingRender = null;
                render();
            }
            if (FeedbackPlaying) return;
            IsPresenting = false;
            PresentationFinished?.Invoke();
        }

        /// <summary>
        /// Any figure not re-rendered in this pass is destroyed and removed. The survivors are then
        /// laid out and passed to the portraits in render order.
        /// </summary>
        private void End()
        {
            List<string> released = new List<string>();
            foreach (KeyValuePair<string, Figure> pair in figures)
                if (!ordered.Contains(pair.Value)) released.Add(pair.Key);
            foreach (string id in released) { Release(figures[id]); figures.Remove(id); }
            PlaceFigures();
            List<CombatTurnPortraits.Actor> portraitActors = new List<CombatTurnPortraits.Actor>();
            foreach (Figure figure in ordered)
                portraitActors.Add(new CombatTurnPortraits.Actor(
                    figure.Id, figure.Name.text, figure.Art.texture, figure.Available, figure.Enemy, figure.Conditions));
            if (turnPortraits != null)
                turnPortraits.Present(portraitActors, publicTurnOrder, soloFormation, publicTurnProgress);
        }

        /// <summary>
        /// An id already rendered in this pass is ignored. Equipment rows are hidden here, and
        /// RenderEquipmentTargets shows them again for bosses with parts.
        /// </summary>
        private void RenderFigure(string id, bool enemy, string name, int hp, int maximum, Texture2D art,
            bool selected, int level = 0, StatusData[] statuses = null, string classKey = null, WeaponAppearance weapon = null)
        {
            if (actorsHost == null || ordered.Exists(value => value.Id == id)) return;
            if (!figures.TryGetValue(id, out Figure figure)) figures.Add(id, figure = CreateFigure(id));
            figure.Enemy = enemy;
            ShowEquipmentRowCount(figure, 0);
            figure.Available = hp > 0;
            figure.Conditions = statuses;
            figure.StatusEffects.Render(statuses);
            figure.StatusEffects.gameObject.SetActive(figure.StatusEffects.ConditionCount > 0);
            figure.Name.text = name ?? string.Empty;
            figure.Level.text = level > 0 ? UiText.Get("combat.actor.level_short", "Lv {0}", level) : string.Empty;
            figure.Level.gameObject.SetActive(level > 0);
            // Leaves room on the right for the level label. PlaceFigures later sets this again
            // from the label's actual visibility.
            figure.Name.rectTransform.offsetMax = new Vector2(level > 0 ? -58f : -4f, -2f);
            figure.Health.text = hp + " / " + maximum;
            // The maximum is taken as at least 1, so a zero maximum cannot divide by zero. For
            // example, hp 30 with max 0 gives 30, which SetFill clamps to 1.
            SetFill(figure.HealthFill, hp / (float)Mathf.Max(1, maximum));
            figure.Art.texture = art;
            figure.Art.enabled = art != null;
            // Defeated figures are drawn grey and partly transparent. The fallback frame copies
            // this tint below.
            figure.Art.color = hp > 0 ? Color.white : new Color(.6f, .6f, .6f, .42f);
            if (enemy) EnemyContactRig.Bind(figure.Model, art);
            else HeldWeaponRig.Bind(figure.Art, classKey, weapon?.key, weapon?.rarity);
            figure.Fallback.enabled = art == null;
            figure.Fallback.gameObject.SetActive(art == null);
            figure.Fallback.color = figure.Art.color;
            // Solo figures take no pointer input at all, since they have no target button or
            // tooltip.
            figure.Fallback.raycastTarget = !soloFormation;
            figure.HealthFill.color = enemy ? new Color32(201, 70, 59, 255) : new Color32(70, 178, 117, 255);
            figure.Nameplate.color = selected ? new Color(1f, .91f, .71f) : Color.white;
            figure.Selection.text = selected ? UiText.Get("combat.target.badge", "TARGET") : string.Empty;
            figure.Selection.transform.parent.gameObject.SetActive(selected);
            // Always starts non-interactable. ShowForay turns it back on for valid targets after
            // this call.
            if (figure.Target != null) figure.Target.interactable = false;
            figure.Art.raycastTarget = figure.Nameplate.raycastTarget = !soloFormation;
            if (soloFormation) figure.Status.gameObject.SetActive(false);
            ordered.Add(figure);
        }

        /// <summary>
        /// The first row is always the boss body under the boss id, followed by each part that has
        /// an id. Broken parts cannot be selected and show an empty bar. Skipped parts use no row
        /// index.
        /// </summary>
        private void RenderEquipmentTargets(Figure figure, DungeonActor boss, string selectedId, bool active)
        {
            if (!boss.HasEquipmentParts) return;
            int rows = 0;
            bool available = active && boss.hp > 0 && !boss.departed;
            RenderEquipmentRow(figure, rows++, boss.id, UiText.Get("foray.target.body", "Body"), boss.hp, boss.max_hp,
                available, boss.id == selectedId, broken: false);
            foreach (DungeonPart part in boss.parts)
                if (part != null && !string.IsNullOrEmpty(part.id))
                    RenderEquipmentRow(figure, rows++, part.id, part.name ?? part.kind, part.hp, part.max_hp,
                        available && part.IsIntact, part.id == selectedId, !part.IsIntact);
            ShowEquipmentRowCount(figure, rows);
        }

        /// <summary>
        /// PlaceFigures stacks the equipment rows this far apart.
        /// </summary>
        private const float EquipmentRowHeight = 24f;

        /// <summary>
        /// Rows beyond the count are hidden rather than destroyed, so they can be reused on later
        /// renders.
        /// </summary>
        private static void ShowEquipmentRowCount(Figure figure, int count)
        {
            figure.EquipmentRowCount = count;
            for (int index = 0; index < figure.EquipmentRows.Count; index++)
                figure.EquipmentRows[index].Button.gameObject.SetActive(index < count);
        }

        /// <summary>
        /// Rows are created lazily, only when the index equals the current row count. Callers must
        /// therefore number rows from 0 upward in a single pass. The click handler reads row.Id
        /// when clicked, so a reused row reports its current id.
        /// </summary>
        private void RenderEquipmentRow(Figure figure, int index, string id, string name,
            int hp, int maximum, bool available, bool selected, bool broken)
        {
            if (index == figure.EquipmentRows.Count)
            {
                RectTransform rect = Rect("EquipmentTarget", figure.Root);
                rect.anchorMin = new Vector2(.06f, 1f);
                rect.anchorMax = new Vector2(.94f, 1f);
                rect.pivot = new Vector2(.5f, 1f);
                rect.sizeDelta = new Vector2(0f, EquipmentRowHeight - 2f);
                Image track = rect.gameObject.AddComponent<Image>();
                var button = rect.gameObject.AddComponent<Button>();
                button.targetGraphic = track;
                button.transition = Selectable.Transition.None;
                Image fill = Rect("HealthFill", rect).gameObject.AddComponent<Image>();
                fill.raycastTarget = false;
                TextMeshProUGUI label = Text("TargetAndHealth", rect, 12f);
                label.textWrappingMode = TextWrappingModes.NoWrap;
                Stretch(label.rectTransform);
                label.rectTransform.offsetMin = new Vector2(4f, 0f);
                label.rectTransform.offsetMax = new Vector2(-4f, 0f);
                EquipmentTargetRow row = new EquipmentTargetRow { Track = track, Fill = fill, Label = label, Button = button };
                button.onClick.AddListener(delegate
                {
                    // Guards against clicks on rows that are hidden or not selectable.
                    if (button.IsActive() && button.interactable) TargetSelected?.Invoke(row.Id);
                });
                figure.EquipmentRows.Add(row);
            }
            EquipmentTargetRow current = figure.EquipmentRows[index];
            current.Id = id;
            current.Button.name = "EquipmentTarget-" + id;
            current.Button.interactable = available;
            // The highlight colours appear only when a row is both selected and available.
            current.Track.color = selected && available ? new Color32(102, 75, 38, 255) : new Color32(26, 29, 34, 255);
            current.Fill.color = selected && available ? new Color32(131, 94, 40, 255) : new Color32(64, 59, 54, 255);
            current.Label.fontStyle = selected && available ? FontStyles.Bold : FontStyles.Normal;
            current.Label.color = available
                ? new Color32(255, 237, 195, 255) : new Color32(169, 163, 152, 255);
            current.Label.text = broken
                ? UiText.Get("foray.target.broken", "{0} | Broken", name)
                : UiText.Get("foray.target.hp", "{0} | {1}/{2}", name, hp, maximum);
            SetFill(current.Fill, broken ? 0f : hp / (float)Mathf.Max(1, maximum));
        }

        /// <summary>
        /// One clickable HP bar for a boss body or part. It lives under the figure root and is
        /// reused across renders.
        /// </summary>
        private sealed class EquipmentTargetRow
        {
            public string Id;
            public Button Button;
            public Image Track;
            public Image Fill;
            public TextMeshProUGUI Label;
        }

        /// <summary>
        /// Holds the UI pieces for one combatant. The Measured fields remember the last width, font
        /// size and text used to measure the name, so LateUpdate measures only when one of them
        /// changes. NameRowHeight starts at the 26 baseline.
        /// </summary>
        private sealed class Figure
        {
            public string Id;
            public bool Enemy;
            public bool Available;
            public RectTransform Root, Model;
            public RawImage Art;
            public TextMeshProUGUI Name, Health, Level, Status, Selection;
            public Image HealthFill, Nameplate, Fallback;
            public Button Target;
            public HoverTooltipTrigger Tooltip;
            public CombatPortraitConditions StatusEffects;
            public float NameRowHeight = 26f;
            public float MeasuredNameWidth;
            public float MeasuredNameFont;
            public string MeasuredName;
            public int EquipmentRowCount;
            public readonly List<EquipmentTargetRow> EquipmentRows = new List<EquipmentTargetRow>();
            public StatusData[] Conditions;
        }

        /// <summary>
        /// Builds the figure's whole hierarchy once. The target Button and tooltip exist only if
        /// the stage was not in solo formation at creation time. A switch between solo and foray
        /// always clears the stage, so figures never carry over between the two modes.
        /// </summary>
        private Figure CreateFigure(string id)
        {
            Figure figure = new Figure { Id = id, Root = Rect("WorldActor-" + id, actorsHost) };
            RectTransform modelArea = Rect("ModelArea", figure.Root);
            modelArea.anchorMin = Vector2.zero; modelArea.anchorMax = Vector2.one;
            // Temporary margins for the model area. PlaceFigures replaces the top offset once the
            // nameplate height is known.
            modelArea.offsetMin = new Vector2(0f, 4f); modelArea.offsetMax = new Vector2(0f, -56f);
            figure.Model = Rect("Illustration", modelArea); figure.Model.pivot = new Vector2(.5f, 0f);
            figure.Art = figure.Model.gameObject.AddComponent<RawImage>(); figure.Art.raycastTarget = false;
            var fitter = figure.Model.gameObject.AddComponent<AspectRatioFitter>();
            fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            RectTransform fallback = Rect("Fallback", figure.Model); Stretch(fallback);
            figure.Fallback = fallback.gameObject.AddComponent<Image>();
            figure.Fallback.sprite = CombatPresentationTheme.PortraitFrame; figure.Fallback.type = Image.Type.Sliced; figure.Fallback.fillCenter = false;
            TextMeshProUGUI unknown = Text("Unknown", fallback, 64f); Stretch(unknown.rectTransform);
            unknown.text = "?"; unknown.color = CombatPresentationTheme.Brass; unknown.raycastTarget = false;
            // Hidden until RenderFigure finds that the figure has no art.
            figure.Fallback.enabled = false;
            RectTransform plate = Rect("Nameplate", figure.Root);
            plate.anchorMin = new Vector2(0f, 1f); plate.anchorMax = Vector2.one; plate.pivot = new Vector2(.5f, 1f);
            plate.anchoredPosition = Vector2.zero; plate.sizeDelta = new Vector2(0f, 48f);
            figure.Nameplate = plate.gameObject.AddComponent<Image>();
            CombatPresentationTheme.Paper(figure.Nameplate);
            figure.Nameplate.raycastTarget = false;
            figure.Name = Text("Name", plate, 14f); figure.Name.color = ParchmentUiTheme.Ink; figure.Name.fontStyle = FontStyles.Bold;
            figure.Name.rectTransform.anchorMin = new Vector2(0f, .44f); figure.Name.rectTransform.anchorMax = Vector2.one;
            figure.Name.rectTransform.offsetMin = new Vector2(4f, 0f); figure.Name.rectTransform.offsetMax = new Vector2(-4f, -2f);
            figure.Level = Text("Level", plate, 12f);
            figure.Level.color = ParchmentUiTheme.MutedInk;
            figure.Level.alignment = TextAlignmentOptions.Right;
            figure.Level.rectTransform.anchorMin = figure.Level.rectTransform.anchorMax = new Vector2(1f, 1f);
            figure.Level.rectTransform.pivot = Vector2.one;
            figure.Level.rectTransform.sizeDelta = new Vector2(52f, 26f);
            figure.Level.rectTransform.anchoredPosition = new Vector2(-14f, -2f);
            RectTransform track = Rect("HealthTrack", plate);
            track.anchorMin = new Vector2(.06f, .06f); track.anchorMax = new Vector2(.94f, .4f);
            track.offsetMin = track.offsetMax = Vector2.zero;
            Image healthTrack = track.gameObject.AddComponent<Image>();
            healthTrack.color = new Color32(10, 15, 20, 255); healthTrack.raycastTarget = false;
            RectTransform fill = Rect("Fill", track); Stretch(fill);
            figure.HealthFill = fill.gameObject.AddComponent<Image>(); figure.HealthFill.type = Image.Type.Simple; figure.HealthFill.raycastTarget = false;
            figure.Health = Text("Value", track, 12f); Stretch(figure.Health.rectTransform);
            Image trim = Rect("MeterTrim", track).gameObject.AddComponent<Image>();
            Stretch(trim.rectTransform); trim.sprite = CombatPresentationTheme.MeterFrame;
            trim.type = Image.Type.Sliced; trim.fillCenter = false; trim.raycastTarget = false;
            figure.Status = Text("Statuses", plate, 12f);
            figure.Status.rectTransform.anchorMin = Vector2.zero;
            figure.Status.rectTransform.anchorMax = new Vector2(1f, 0f);
            figure.Status.rectTransform.pivot = new Vector2(.5f, 0f);
            figure.Status.rectTransform.sizeDelta = new Vector2(-8f, 20f);
            figure.Status.rectTransform.anchoredPosition = new Vector2(0f, 2f);
            figure.Status.gameObject.SetActive(false);
            figure.Status.color = ParchmentUiTheme.MutedInk;
            RectTransform conditionBar = Rect("Conditions", plate);
            conditionBar.anchorMin = Vector2.zero;
            conditionBar.anchorMax = new Vector2(1f, 0f);
            conditionBar.pivot = new Vector2(.5f, 0f);
            conditionBar.sizeDelta = new Vector2(0f, 28f);
            conditionBar.anchoredPosition = new Vector2(0f, 2f);
            figure.StatusEffects = conditionBar.gameObject.AddComponent<CombatPortraitConditions>();
            figure.StatusEffects.Configure(labelFont, false);
            Image selectionBack = Rect("SelectionBadge", plate).gameObject.AddComponent<Image>();
            selectionBack.color = CombatPresentationTheme.Brass;
            selectionBack.raycastTarget = false;
            selectionBack.rectTransform.anchorMin = selectionBack.rectTransform.anchorMax = new Vector2(.5f, 1f);
            selectionBack.rectTransform.pivot = new Vector2(.5f, 0f);
            selectionBack.rectTransform.sizeDelta = new Vector2(58f, 14f);
            selectionBack.rectTransform.anchoredPosition = new Vector2(0f, 1f);
            figure.Selection = Text("Selection", selectionBack.rectTransform, 9f);
            figure.Selection.color = ParchmentUiTheme.Ink; figure.Selection.fontStyle = FontStyles.Bold;
            Stretch(figure.Selection.rectTransform);
            // Solo figures get no Button, so TargetButton returns null for them.
            if (!soloFormation)
            {
                figure.Target = figure.Root.gameObject.AddComponent<Button>();
                figure.Target.targetGraphic = figure.Nameplate;
                figure.Target.transition = Selectable.Transition.None;
                // Ignores clicks while the figure is inactive or not targetable.
                figure.Target.onClick.AddListener(delegate { if (figure.Target.IsActive() && figure.Target.interactable) TargetSelected?.Invoke(id); });
                figure.Tooltip = figure.Root.gameObject.AddComponent<HoverTooltipTrigger>();
            }
            return figure;
        }

        /// <summary>
        /// Lays figures out again whenever the stage is resized.
        /// </summary>
        private void OnRectTransformDimensionsChange() { PlaceFigures(); }

        /// <summary>
        /// Runs after the layout pass, so rect widths are current. The level label is hidden below
        /// 200 width. The name drops to size 12 below 165 width, except in solo formation. Name
        /// rows are re-measured only when their inputs change.
        /// </summary>
        private void LateUpdate()
        {
            AdvancePresentation();
            bool relayout = false;
            foreach (Figure figure in ordered)
            {
                bool levelVisible = !string.IsNullOrEmpty(figure.Level.text) && figure.Root.rect.width >= 200f;
                if (figure.Level.gameObject.activeSelf != levelVisible)
                {
                    figure.Level.gameObject.SetActive(levelVisible);
                    relayout = true;
                }
                float desiredNameFont = soloFormation || figure.Root.rect.width >= 165f ? 14f : 12f;
                if (figure.Name.fontSize != desiredNameFont)
                    figure.Name.fontSize = desiredNameFont;
                float availableNameWidth = figure.Name.rectTransform.rect.width;
                // Skips names not yet laid out, which are too narrow to measure meaningfully.
                if (availableNameWidth <= 20f)
                    continue;
                if (Mathf.Abs(availableNameWidth - figure.MeasuredNameWidth) <= 0.1f
                        && figure.MeasuredNameFont == desiredNameFont && figure.MeasuredName == figure.Name.text)
                    continue;
                figure.MeasuredNameWidth = availableNameWidth;
                figure.MeasuredNameFont = desiredNameFont;
                figure.MeasuredName = figure.Name.text;
                // Two-line names grow the row. For example, a preferred height of 33.2 becomes
                // ceil 34 + 4 = 38, and the row never drops below 26.
                float height = Mathf.Max(
                    26f, Mathf.Ceil(figure.Name.GetPreferredValues(
                        figure.Name.text, availableNameWidth, 0f).y) + 4f);
                if (!Mathf.Approximately(height, figure.NameRowHeight))
                {
                    figure.NameRowHeight = height;
                    relayout = true;
                }
            }
            // Layout runs again only when a level label changed visibility or a name row changed
            // height.
            if (relayout) PlaceFigures();
        }

        /// <summary>
        /// Players fill the left half and enemies the right half, each side split evenly. Width is
        /// min(.39, .44 / count × .94), and the centre is .22 plus the side offset, moved by (slot
        /// − (count − 1) / 2) × .44 / count. For example, two enemies are each .2068 wide with
        /// centres at .67 and .89, and a single player is .39 wide with its centre at .24.
        /// </summary>
        private void PlaceFigures()
        {
            int players = 0;
            foreach (Figure candidate in ordered) if (!candidate.Enemy) players++;
            int enemies = ordered.Count - players, playerSlot = 0, enemySlot = 0;
            foreach (Figure figure in ordered)
            {
                int count = figure.Enemy ? enemies : players;
                int slot = figure.Enemy ? enemySlot++ : playerSlot++;
                float width = Mathf.Min(.39f, .44f / Mathf.Max(1, count) * .94f);
                float center = (figure.Enemy ? .56f : .02f) + .22f + (slot - (count - 1) * .5f) * .44f / Mathf.Max(1, count);
                figure.Root.anchorMin = new Vector2(center - width * .5f, .03f);
                figure.Root.anchorMax = new Vector2(center + width * .5f, .93f);
                figure.Root.offsetMin = figure.Root.offsetMax = Vector2.zero;
                float statusRow = figure.Status.gameObject.activeSelf ? 20f : 0f;
                float conditionRow = figure.StatusEffects.ConditionCount > 0 ? 30f : 0f;
                // The nameplate holds the name row, 22 for the health track, and the optional
                // status and condition rows.
                float nameRow = figure.NameRowHeight + 22f + statusRow + conditionRow;
                figure.Nameplate.rectTransform.sizeDelta = new Vector2(0f, nameRow);
                ((RectTransform)figure.StatusEffects.transform).anchoredPosition
                    = new Vector2(0f, 2f + statusRow);
                bool levelVisible = figure.Level.gameObject.activeSelf;
                figure.Name.rectTransform.anchorMin = new Vector2(0f, 1f);
                figure.Name.rectTransform.pivot = new Vector2(.5f, 1f);
                figure.Name.rectTransform.offsetMin = new Vector2(4f, -figure.NameRowHeight);
                figure.Name.rectTransform.offsetMax = new Vector2(levelVisible ? -58f : -4f, -2f);
                var track = (RectTransform)figure.HealthFill.transform.parent;
                track.anchorMin = new Vector2(.06f, 1f);
                track.anchorMax = new Vector2(.94f, 1f);
                track.pivot = new Vector2(.5f, 1f);
                track.sizeDelta = new Vector2(0f, 17f);
                track.anchoredPosition = new Vector2(0f, -figure.NameRowHeight - 2f);
                // Part rows are stacked under the nameplate, and the model area is shrunk below
                // them.
                for (int index = 0; index < figure.EquipmentRowCount; index++)
                    ((RectTransform)figure.EquipmentRows[index].Button.transform).anchoredPosition
                        = new Vector2(0f, -nameRow - 3f - index * EquipmentRowHeight);
                ((RectTransform)figure.Model.parent).offsetMax
                    = new Vector2(0f, -nameRow - 8f - figure.EquipmentRowCount * EquipmentRowHeight);
                Texture texture = figure.Art.texture;
                var fit = figure.Model.GetComponent<AspectRatioFitter>();
                // Keeps the illustration's aspect ratio matched to its current texture.
                if (texture != null && fit != null) fit.aspectRatio = texture.width / (float)texture.height;
            }
        }

        /// <summary>
        /// Inside a GameShellView the stage draws no backdrop or environment. Otherwise the
        /// environment uses the supplied texture first, then an allowed explicit path, then the
        /// zone background.
        /// </summary>
        private void SetEnvironment(string zone, string explicitPath, Texture2D supplied = null)
        {
            if (environment == null) return;
            GameShellView shell = GetComponentInParent<GameShellView>();
            Image stageBackdrop = GetComponent<Image>();
            if (stageBackdrop != null) stageBackdrop.color = shell != null ? Color.clear : new Color32(13, 24, 31, 255);
            if (shell != null) { environment.texture = null; environment.enabled = false; return; }
            environment.texture = supplied ?? AllowedArt(explicitPath) ??
                (!string.IsNullOrEmpty(zone) ? QuaveZoVisualCatalog.ZoneBackground(zone) : null);
            environment.enabled = environment.texture != null;
            var fit = environment.GetComponent<AspectRatioFitter>();
            if (fit != null && environment.texture != null) fit.aspectRatio = environment.texture.width / (float)environment.texture.height;
        }

        /// <summary>
        /// Does nothing outside play mode or while disabled. Each cue batch gets the current figure
        /// positions together with the previous ones.
        /// </summary>
        private void PlayFeedback(CombatFeedbackCursor.Cue[] cues, ComicCombatFeedback.Actor[] previous)
        {
            if (!Application.isPlaying || !isActiveAndEnabled) return;
            if (feedback == null) feedback = TryGetComponent(out ComicCombatFeedback existingComicCombatFeedback) ? existingComicCombatFeedback : gameObject.AddComponent<ComicCombatFeedback>();
            feedback.Enqueue(cues, CaptureActors(), previous, actorsHost, labelFont);
        }

        /// <summary>
        /// Reads the whole dictionary, so before End runs it also includes figures that the latest
        /// show did not re-render.
        /// </summary>
        private ComicCombatFeedback.Actor[] CaptureActors()
        {
            var result = new List<ComicCombatFeedback.Actor>();
            foreach (Figure figure in figures.Values)
                if (figure.Root != null && figure.Model != null && figure.Art != null)
                    result.Add(ComicCombatFeedback.Capture(figure.Id, figure.Enemy, figure.Root, figure.Model, figure.Art));
            return result.ToArray();
        }

        /// <summary>
        /// Stops all presentation, discards deferred renders and cursor history, and destroys every
        /// figure. It runs on a new identity, on disable and on destroy.
        /// </summary>
        public void Clear()
        {
            nextEncounter = pendingRender = null;
            IsPresenting = false;
            feedbackCursor.Clear();
            if (feedback != null) feedback.Clear();
            foreach (Figure figure in figures.Values) Release(figure);
            figures.Clear(); ordered.Clear(); runIdentity = actorId = null; deadline = observedRemaining = 0d; deadlineObserved = false;
            if (environment != null) { environment.texture = null; environment.enabled = false; }
            if (currentTurn != null) currentTurn.text = string.Empty;
            if (turnPortraits != null) turnPortraits.Clear();
            if (deadlineFill != null) { SetFill(deadlineFill, 0f); deadlineFill.gameObject.SetActive(false); }
        }

        private void OnDisable() { Clear(); }

        private void OnDestroy() { Clear(); }

        /// <summary>
        /// Only paths under the fixed art prefix are loaded. Any other explicit path falls back to
        /// the catalogue.
        /// </summary>
        private static Texture2D AllowedArt(string path)
        {
            if (string.IsNullOrEmpty(path) || !path.StartsWith("QuaveZo/Art/", StringComparison.Ordinal)) return null;
            return ClientContent.Load<Texture2D>(path);
        }
        private static Texture2D MonsterArt(string key, string path) => AllowedArt(path) ?? (string.IsNullOrEmpty(key) ? null : QuaveZoVisualCatalog.MonsterPortrait(key));
        /// <summary>
        /// Only the three known class keys get a portrait. Any other key shows the question-mark
        /// fallback.
        /// </summary>
        private static Texture2D PlayerArt(string key) => key is "warrior" or "mage" or "rogue" ? QuaveZoVisualCatalog.ClassPortrait(key) : null;
        /// <summary>
        /// Rejects NaN and infinities so they cannot corrupt the deadline maths.
        /// </summary>
        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        /// <summary>
        /// Rich text is off, so names from snapshots are shown literally. Overflowing text is cut
        /// with an ellipsis.
        /// </summary>
        private TextMeshProUGUI Text(string name, RectTransform parent, float size)
        {
            TextMeshProUGUI text = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            text.font = labelFont; text.fontSize = size; text.alignment = TextAlignmentOptions.Center;
            text.color = new Color32(255, 237, 195, 255); text.raycastTarget = false; text.richText = false;
            text.textWrappingMode = TextWrappingModes.Normal; text.overflowMode = TextOverflowModes.Ellipsis;
            return text;
        }
        private static RectTransform Rect(string name, Transform parent) { var result = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); result.SetParent(parent, false); return result; }
        private static void Stretch(RectTransform rect) { rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero; }
        /// <summary>
        /// Sets the anchors as well as fillAmount, so a Simple-type image still shows the fraction
        /// by its width.
        /// </summary>
        private static void SetFill(Image fill, float value) { fill.fillAmount = Mathf.Clamp01(value); fill.rectTransform.anchorMin = Vector2.zero; fill.rectTransform.anchorMax = new Vector2(fill.fillAmount, 1f); fill.rectTransform.offsetMin = fill.rectTransform.offsetMax = Vector2.zero; }
        /// <summary>
        /// Deactivates the object first because Destroy takes effect only at the end of the frame,
        /// so the figure vanishes at once.
        /// </summary>
        private static void Release(Figure figure) { if (figure.Root == null) return; figure.Root.gameObject.SetActive(false); Destroy(figure.Root.gameObject); }

        /// <summary>
        /// Does nothing unless the stage sits inside the scroll content, is active and has a
        /// viewport with a positive height.
        /// </summary>
        public void FitHeightToViewport(ScrollRect scroll, float minimumHeight = 0f)
        {
            if (scroll == null || scroll.viewport == null || scroll.content == null
                || !transform.IsChildOf(scroll.content) || !gameObject.activeInHierarchy) return;
            float available = scroll.viewport.rect.height;
            if (available <= 0f) return;

            // Subtract padding, spacing and sibling heights of every vertical
            // layout between the stage and the scroll content.
            Transform child = transform;
            for (Transform parent = child.parent; parent != null; parent = parent.parent)
            {
                if (parent.TryGetComponent(out VerticalLayoutGroup group))
                {
                    available -= group.padding.vertical;
                    int gaps = 0;
                    for (int index = 0; index < parent.childCount; index++)
                    {
                        // Children that are inactive or ignore layout add neither height nor a
                        // gap.
                        if (parent.GetChild(index) is not RectTransform rect || !rect.gameObject.activeSelf) continue;
                        var element = rect.GetComponent<LayoutElement>();
                        if (element != null && element.ignoreLayout) continue;
                        gaps++;
                        if (rect != child) available -= LayoutUtility.GetPreferredHeight(rect);
                    }
                    // Spacing is counted once between each pair of counted children.
                    available -= Mathf.Max(0, gaps - 1) * group.spacing;
                }
                if (parent == scroll.content) break;
                child = parent;
            }

            // The result is written only to this object's own LayoutElement. Without one, the
            // measurement is discarded.
            var self = GetComponent<LayoutElement>();
            if (self == null) return;
            minimumHeight = Mathf.Max(0f, minimumHeight);
            // Height is at least 96 and at least the requested minimum. It is written back only if
            // it changes by 0.5 or more, or the minimum itself changes, which avoids repeated
            // layout rebuilds.
            float height = Mathf.Max(available, Mathf.Max(96f, minimumHeight));
            if (Mathf.Abs(self.preferredHeight - height) < 0.5f && self.minHeight == minimumHeight) return;
            self.minHeight = minimumHeight;
            self.preferredHeight = height;
            self.maxHeight = float.MaxValue;
            self.flexibleHeight = 0f;
        }
    }
}
