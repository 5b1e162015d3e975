/*
 * Turns batches of combat cues into a strict one-at-a-time chain of DOTween sequences that animate
 * portrait actors, spawn temporary graphics and trigger sounds. Enqueue resolves each cue's actor
 * IDs against the current portraits. Departed actors that a cue still references get rebuilt
 * "echo" copies. Each resolved cue becomes a Pending entry on a capped queue. Next dequeues one
 * entry, snapshots the animated actor's rest pose, builds a sequence through one of the Animate
 * methods and chains itself through OnComplete. The fields moving, withdrawing, atMeleeContact and
 * meleeContactPoint carry state from one event to the next, so a melee lunge can stay at contact
 * until the following strike pulls the attacker back.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI;

/// <summary>
/// Only one instance is allowed per GameObject, because PlaySound and Clear look up the audio
/// player and its AudioSource on this same GameObject.
/// </summary>
[DisallowMultipleComponent]
public sealed class ComicCombatFeedback: MonoBehaviour
{
    /// <summary>
    /// Events waiting to be presented, in cue order. Enqueue stops adding once 80 are waiting.
    /// </summary>
    private readonly Queue<Pending> pending = new();
    /// <summary>
    /// Rebuilt portraits for actors missing from the current list, keyed by Id with ordinal
    /// comparison. They stay resolvable for later batches and are destroyed only when the queue
    /// drains or Clear runs.
    /// </summary>
    private readonly Dictionary<string, Actor> echoes = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Objects spawned for the event now playing. Next destroys them all before it builds the
    /// following event.
    /// </summary>
    private readonly List<GameObject> decorations = new();
    private RectTransform host;
    private TMP_FontAsset font;
    /// <summary>
    /// The running sequence for one event. It is null between events, and PendingEventCount and
    /// Enqueue use it to tell whether playback is idle.
    /// </summary>
    private Sequence sequence;
    /// <summary>
    /// The actor whose Model the current event animates. Next refreshes its Rest* fields at the
    /// start of each event, and RestorePose snaps back to them.
    /// </summary>
    private Actor moving;
    /// <summary>
    /// An attacker left standing at melee contact by the previous event. AnimateStrike tweens it
    /// back to rest and also uses it to choose stage-level decorations.
    /// </summary>
    private Actor withdrawing;
    /// <summary>
    /// Set by AnimateMelee. It makes the next call to Next hand the attacker to withdrawing instead
    /// of restoring its pose at once.
    /// </summary>
    private bool atMeleeContact;
    /// <summary>
    /// The contact point in the defender Model's local space, set by AnimateMelee and PairedCut.
    /// AnimateStrike reads it when a withdrawing attacker exists.
    /// </summary>
    private Vector2 meleeContactPoint;
    private FantasyAudioPlayer audioPlayer;
    /// <summary>
    /// These shortcuts dereference moving, so they are only valid while an event is being built.
    /// </summary>
    private Vector2 restPosition => moving.RestPosition;

    private Vector3 restScale => moving.RestScale;
    public int PresentedEventCount { get; private set; }

    public int LastPresentedEventId { get; private set; }

    /// <summary>
    /// The running sequence counts as one pending event. With 3 queued entries and an active
    /// sequence, this returns 4.
    /// </summary>
    public int PendingEventCount => pending.Count + (sequence is {} active && active.IsActive() ? 1:0);
    /// <summary>
    /// A snapshot of one portrait. The public layout fields are copied by Capture so CreateEcho can
    /// rebuild the portrait later. The internal Rest* fields are refreshed by Next each time the
    /// actor is animated.
    /// </summary>
    public sealed class Actor
    {
        public string Id;
        public bool Enemy;
        public RectTransform Root;
        public RectTransform Model;
        public RawImage Art;
        public HeldWeaponRig Weapon;
        public EnemyContactRig ContactRig;
        public Texture Texture;
        public Vector2 AnchorMin;
        public Vector2 AnchorMax;
        public Vector2 OffsetMin;
        public Vector2 OffsetMax;
        public Vector2 ModelAnchorMin;
        public Vector2 ModelAnchorMax;
        public Vector2 ModelOffsetMin;
        public Vector2 ModelOffsetMax;
        public Vector2 ModelPivot;
        public Color RestColor;
        internal Vector2 RestPosition;
        internal Vector3 RestScale;
        internal Quaternion RestRotation;
        internal bool RestRaycast;
        /// <summary>
        /// A value of -1 means the Root was not reordered. AnimateMelee stores the real index, and
        /// RestorePose puts it back and resets the value to -1.
        /// </summary>
        internal int RestSibling = -1;
    }

    /// <summary>
    /// Copies root and model layout, tint and texture from the live objects. A ContactRig is bound
    /// only for enemies. Art must be non-null, because its components and texture are read
    /// directly.
    /// </summary>
    public static Actor Capture(string id,bool enemy,RectTransform root,RectTransform model,RawImage art)=>new()
    {
        Id=id,Enemy=enemy,Root=root,Model=model,Art=art,
        Weapon=art.GetComponent<HeldWeaponRig>(),
        ContactRig=enemy ? EnemyContactRig.Bind(model,art.texture):null,
        Texture=art.texture,AnchorMin=root.anchorMin,AnchorMax=root.anchorMax,
        OffsetMin=root.offsetMin,OffsetMax=root.offsetMax,RestColor=art.color,
        ModelAnchorMin=model.anchorMin,ModelAnchorMax=model.anchorMax,
        ModelPivot=model.pivot,ModelOffsetMin=model.offsetMin,ModelOffsetMax=model.offsetMax
    };

    /// <summary>
    /// One queued event, with its actors already resolved and its action id, spell motion and style
    /// already derived.
    /// </summary>
    private sealed class Pending
    {
        public CombatFeedbackCursor.Cue Cue;

        public Actor Source;

        public Actor Target;

        public CombatStrikeGraphic.Style Style;
        public SpellMotion Spell;

        /// <summary>
        /// True when a status cue repeats an (action, target, dot) triple already seen since the
        /// last action_used. AnimateImpact then skips the sound and shortens the aura.
        /// </summary>
        public bool RepeatApplication;
        /// <summary>
        /// True for a status cue caused by the current attack action, so AnimateImpact can pick a
        /// stat-based sound.
        /// </summary>
        public bool AttackRider;

        public string ActionId;
    }

    /// <summary>
    /// Resolves cues into Pending entries and starts playback if idle. Actors in current take
    /// priority, and echoes stand in for those only in previous. A null cues array returns after
    /// the tint refresh, but current and previous must be non-null.
    /// </summary>
    public void Enqueue(
        CombatFeedbackCursor.Cue[] cues,
        Actor[] current,
        Actor[] previous,
        RectTransform parent,
        TMP_FontAsset labelFont)
    {
        // Host and font are stored before the early return, so a later Next always uses the most
        // recent parent.
        host = parent;
        font = labelFont;
        if (host == null ||
            !isActiveAndEnabled)
        {
            return;
        }

        Dictionary<string,Actor> actors=new(System.StringComparer.Ordinal);
        foreach(Actor actor in current)
        {
            actors[actor.Id] = actor;
            // The same Model can be captured in several Actor records. Copying the fresh tint into
            // every in-flight record makes RestorePose restore the current color instead of a
            // stale one.
            if(moving?.Id == actor.Id && moving.Model == actor.Model)
            {
                moving.RestColor=actor.RestColor;
            }
            if(withdrawing != null && withdrawing.Model == actor.Model)
            {
                withdrawing.RestColor=actor.RestColor;
            }
            foreach(Pending item in pending)
            {
                if(item.Source?.Id == actor.Id && item.Source.Model == actor.Model)
                {
                    item.Source.RestColor=actor.RestColor;
                }
                if(item.Target?.Id == actor.Id && item.Target.Model == actor.Model)
                {
                    item.Target.RestColor=actor.RestColor;
                }
            }
        }
        // The tint refresh above still runs when there are no cues.
        if (cues == null ||
            cues.Length == 0)
        {
            return;
        }
        // An echo is made only for an actor that has left the current list, that some cue names as
        // actor or target, and that has a texture. CreateEcho needs the texture for its aspect
        // ratio.
        foreach(Actor departed in previous)
        {
            if(actors.ContainsKey(departed.Id) ||
                System.Array.Exists(
                    cues,
                    cue => cue.ActorId == departed.Id ||
                        cue.TargetId == departed.Id) is false ||
                departed.Texture == null)
            {
                continue;
            }

            // An existing echo is reused, so repeated batches for the same departed Id share one
            // rebuilt portrait.
            if(!echoes.TryGetValue(departed.Id,out Actor echo))
            {
                echoes.Add(departed.Id,echo=CreateEcho(departed));
            }
            actors[departed.Id]=echo;
        }
        // Echoes left from earlier batches stay resolvable, but they never override a live actor
        // with the same Id.
        foreach(KeyValuePair<string,Actor> echo in echoes)
        {
            if(!actors.ContainsKey(echo.Key))
            {
                actors[echo.Key]=echo.Value;
            }
        }
        // action holds the most recent action_used cue. applied holds the status triples seen
        // since that cue, so duplicates are detected per action.
        CombatFeedbackCursor.Cue action=null;
        HashSet<(string Action,string Target,string Damage)> applied=new();
        foreach (CombatFeedbackCursor.Cue cue in cues)
        {
            if(cue.Kind == "action_used")
            {
                action=cue;applied.Clear();
            }
            // Null ids are swapped out because Dictionary lookups throw on a null key.
            actors.TryGetValue(cue.ActorId ?? string.Empty, out Actor source);
            actors.TryGetValue(cue.TargetId ?? string.Empty, out Actor target);
            // The ternary's else branch is "target == null && source == null". So action_used
            // needs a source, other kinds need at least one actor, and damage also needs a target.
            if((cue.Kind=="action_used" ? source == null : target == null &&
                source == null) ||
                (cue.Kind =="damage" &&
                    target == null))
            {
                continue;
            }
            // The cap drops the rest of this batch rather than skipping single cues, so the later
            // cues never appear.
            if (pending.Count >= 80)
            {
                break;
            }
            string actionId=cue.ActionId;
            // Damage and status cues with no action id of their own inherit the id of the latest
            // action_used, but only when that action came from the same actor.
            if(cue.Kind=="damage" || Applied(cue.Kind))
            {
                if(string.IsNullOrEmpty(actionId) &&
                    action?.ActorId == cue.ActorId)
                {
                    actionId=action?.ActionId;
                }
            }
            SpellMotion spell=SpellMotion.For(actionId);
            pending.Enqueue(
                new Pending{
                    Cue = cue,
                    Source = source,
                    Target = target,
                    Spell=spell,
                    RepeatApplication=Applied(cue.Kind) &&
                        !applied.Add(
                            (actionId,cue.TargetId,cue.Dot)
                        ),
                    AttackRider = Applied(cue.Kind) &&
                        action?.Category is "attack" &&
                        action.ActionId == actionId,
                    ActionId = actionId,
                    Style = spell.Form != SpellForm.None ?
                        spell.Element :
                        CombatStrikeGraphic.ForAction(actionId)
                });
        }
        // Next is only started when nothing is playing. Otherwise the running sequence's
        // OnComplete reaches the new entries.
        if (sequence is not {} active ||
            !active.IsActive())
        {
            Next();
        }
    }

    /// <summary>
    /// Builds a non-interactive copy of a departed portrait under host, using the captured anchors,
    /// offsets, pivot, texture and tint. It then captures the copy as a fresh Actor.
    /// </summary>
    private Actor CreateEcho(Actor previous)
    {
        RectTransform root = Rect(
            "DepartingActor-" + previous.Id,
            host
        );
        root.anchorMin = previous.AnchorMin;
        root.anchorMax = previous.AnchorMax;
        root.offsetMin = previous.OffsetMin;
        root.offsetMax = previous.OffsetMax;
        RectTransform model = Rect("Illustration", root);
        model.pivot = previous.ModelPivot;
        model.anchorMin = previous.ModelAnchorMin;
        model.anchorMax = previous.ModelAnchorMax;
        model.offsetMin = previous.ModelOffsetMin;
        model.offsetMax = previous.ModelOffsetMax;
        RawImage image = model.gameObject.AddComponent<RawImage>();
        image.texture = previous.Texture;
        image.color = previous.RestColor;
        image.raycastTarget = false;
        AspectRatioFitter ratio = model.gameObject.AddComponent<AspectRatioFitter>();
        ratio.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
        // FitInParent keeps the texture's proportions. The caller only passes actors with a
        // texture, so this read has one.
        ratio.aspectRatio = (float)previous.Texture.width / previous.Texture.height;
        // The weapon overlay is rebound with the same class, weapon and rarity, so echoed heroes
        // still show what they held.
        if (previous.Weapon != null)
        {
            HeldWeaponRig.Bind(
                image,
                previous.Weapon.ClassKey,
                previous.Weapon.WeaponKey,
                previous.Weapon.Rarity
            );
        }
        return Capture(
            previous.Id,
            previous.Enemy,
            root,
            model,
            image
        );
    }

    /// <summary>
    /// Finishes the previous event and starts the next valid one. It calls itself again through
    /// OnComplete until the queue is empty, then destroys all echoes.
    /// </summary>
    private void Next()
    {
        // After a melee lunge, the attacker is kept at contact as withdrawing, so the following
        // strike can animate its return. In every other case both actors snap to rest here.
        if (atMeleeContact)
        {
            withdrawing=moving;
            moving=null;
            atMeleeContact=false;
        }
        else
        {
            RestoreMoving();
        }
        ClearDecorations();
        sequence = null;
        while (pending.Count > 0)
        {
            Pending value = pending.Dequeue();
            // action_used animates the user. Every other kind animates the target and falls back
            // to the source when there is none.
            bool action=value.Cue.Kind == "action_used";
            Actor actor = action ?
                value.Source :
                value.Target ?? value.Source;
            // Entries with a missing or inactive portrait are dropped. RestoreMoving also resets
            // any attacker still waiting at contact, since no strike will bring it back.
            if (actor?.Root == null ||
                !actor.Root.gameObject.activeInHierarchy ||
                actor.Model == null)
            {
                RestoreMoving();
                continue;
            }
            moving = actor;
            // The rest pose is read fresh for each event, so tweens are relative to where the
            // model sits now.
            actor.RestPosition = actor.Model.anchoredPosition;
            actor.RestScale = actor.Model.localScale;
            actor.RestRotation = actor.Model.localRotation;
            // When more than 8 events are still waiting after this one, every duration is scaled
            // to 65% to catch up.
            float tempo = pending.Count > 8 ? .65f : 1;
            // SetUpdate(true) makes the tween run on unscaled time. SetLink kills it together with
            // this GameObject.
            sequence = DOTween.Sequence().SetUpdate(true).SetLink(gameObject);
            if (action)
            {
                AnimateAction(value, tempo);
            }
            else if (value.Cue.Kind == "defeated")
            {
                AnimateDeath(actor, tempo);
            }
            else if (value.Cue.Kind == "damage")
            {
                AnimateStrike(value, tempo);
            }
            else
            {
                AnimateImpact(value, tempo);
            }
            // The counters advance when an event starts, not when its animation finishes.
            LastPresentedEventId=value.Cue.EventId;

            PresentedEventCount++;
            sequence.OnComplete(Next);
            return;
        }

        // Only reached when the queue is empty. No later cue can refer to an echo, so all of them
        // are destroyed.
        foreach(Actor echo in echoes.Values)
        {
            Release(echo.Root.gameObject);
        }
        echoes.Clear();
    }

    /// <summary>
    /// Builds the user's three-phase motion (wind-up, release, settle back) with matching rotation,
    /// weapon animation, launch sound and icon. Spell actions also get a charge and flight.
    /// Qualifying warrior or rogue hits are handed to AnimateMelee instead.
    /// </summary>
    private void AnimateAction(Pending value, float tempo)
    {
        Actor actor = moving;
        // Heroes push toward +x and enemies toward -x, so every horizontal offset below is
        // mirrored by this sign.
        float direction = actor.Enemy ? -1: 1;
        bool utility = value.Cue.Category == "utility" ||
            value.Cue.ActionId == "dungeon_guard";
        // Example: a 200-wide model gives 32. A 50-wide model gives 8, clamped up to 10. A
        // 400-wide model gives 64, clamped down to 42.
        float radius = Mathf.Clamp(
            actor.Model.rect.width * .16f,
            10,
            42
        );
        // With radius 32 for a hero, gather is (-13.76, -3) and release is (32, 4). Utility
        // actions only dip and rise vertically.
        Vector2 gather = utility ?
            Vector2.down * 4 :
            new Vector2(-direction * radius * .43f, -3);
        Vector2 release = utility ?
            Vector2.up * 7 :
            new Vector2(direction * radius, 4);
        bool arrival = CombatStrikeGraphic.Travels(value.Style);
        // A lunge needs a warrior or rogue weapon, a non-travelling style, and a next queued event
        // that is damage from this same actor to an opposing actor with a live model. The action's
        // own target must be absent or equal to that defender. TryPeek leaves the damage entry
        // queued, so it plays next as the strike.
        if (!utility &&
            !arrival &&
            (actor.Weapon?.ClassKey == "warrior" || actor.Weapon?.ClassKey == "rogue") &&
            pending.TryPeek(out Pending hit) &&
            hit.Cue.Kind == "damage" && hit.Source == actor &&
            hit.Target?.Model != null && hit.Target.Enemy != actor.Enemy &&
            (value.Target == null || value.Target == hit.Target))
        {
            AnimateMelee(value, hit, tempo);
            return;
        }
        // Travelling styles use the spell's own wind-up time. Other actions use 0.12 seconds.
        float windTime = (arrival ? value.Spell.Windup : .12f) * tempo;
        AbilityGesture gesture=AbilityGesture.For(value.ActionId);
        // A gesture with a positive ReleaseTime replaces the default offsets. Its offsets are
        // multiplied by (direction*radius, radius), so they scale with model size and mirror for
        // enemies.
        bool kit=gesture.ReleaseTime>0;
        if (kit)
        {
            Vector2 angle = new Vector2(
                direction * radius,
                radius
            );
            gather = Vector2.Scale(
                gesture.Gather.Offset,
                angle
            );
            release = Vector2.Scale(
                gesture.Release.Offset,
                angle
            );
        }
        // This duration drives the second phase, the move to the release offset. It uses the
        // gesture's ReleaseTime when one exists.
        float gatherTime = (kit ?
            gesture.ReleaseTime :
            arrival ? .1f : .055f) * tempo;
        float releaseTime = (arrival ? .22f : .16f) * tempo;
        // The phases are appended in order: wind-up to gather, then to release, then back to rest.
        // Each rotation is joined to its move, so they share timing.
        sequence.Append(
            FantasyMotion.Move(
                actor.Model,
                restPosition + gather,
                windTime
            ).SetEase(
                Ease.OutQuad
            )
        );
        sequence.Join(
            actor.Model.DOLocalRotateQuaternion(
                actor.RestRotation * Quaternion.Euler(
                    0,
                    0,
                    direction * (kit ?
                        gesture.Gather.Lean :
                        2.5f)
                ),
                windTime
            )
        );
        // The launch sound is "status" for utility, a magic cue for travelling styles, a rogue cue
        // for blade or venom, and a generic action cue otherwise.
        string launch=utility?"status":
            CombatStrikeGraphic.Travels(value.Style) ? "magic_action":
            value.Style==CombatStrikeGraphic.Style.Blade ||
                value.Style==CombatStrikeGraphic.Style.Venom ? "rogue_action":"action";
        sequence.Append(
            FantasyMotion.Move(
                actor.Model,
                restPosition + release,
                gatherTime
            ).SetEase(
                Ease.OutCubic
            )
        );
        sequence.Join(
            actor.Model.DOLocalRotateQuaternion(
                actor.RestRotation * Quaternion.Euler(
                    0,
                    0,
                    direction * (kit ?
                        gesture.Release.Lean :
                        -3.5f)
                ),
                gatherTime
            )
        );
        sequence.Append(
            FantasyMotion.Move(
                actor.Model,
                restPosition,
                releaseTime
            ).SetEase(Ease.OutBack)
        );
        sequence.Join(
            actor.Model.DOLocalRotateQuaternion(
                actor.RestRotation,
                releaseTime
            ).SetEase(Ease.OutQuad)
        );
        // The weapon rig receives the same three durations and the gesture, so the held weapon
        // moves in step with the body.
        if (actor.Weapon != null)
        {
            actor.Weapon.Animate(
                sequence,
                utility,
                windTime,
                gatherTime,
                releaseTime,
                gesture
            );
        }
        // Spells launch after both wind-up and release. Other actions fire their launch sound at
        // the end of the wind-up.
        float launchAt=arrival ? windTime+gatherTime : windTime;
        // The gather sound plays immediately, while the sequence is being built, rather than at a
        // point in the timeline.
        if(arrival)
        {
            string sound=value.Spell.Form switch
            {
                SpellForm.ArcaneBlast => "blast_gather",
                SpellForm.IceLance => "lance_gather",
                SpellForm.FrostWard or SpellForm.DeepChill => "ward_mist",
                SpellForm.ArcaneWard or SpellForm.Hex => "ward_hum",
                _ => value.Style == CombatStrikeGraphic.Style.Fire ? "fire_gather":
                    value.Style == CombatStrikeGraphic.Style.Frost ? "frost_gather":"arcane_gather"
            };
            PlaySound(sound);
        }
        sequence.InsertCallback(launchAt,()=>PlaySound(launch,value.ActionId));
        ShowActionIcon(value.Cue,actor,windTime);
        // SpellTarget may return null. ShowSpell then shows only the charge on the caster.
        if(arrival)
        {
            ShowSpell(
                actor,
                SpellTarget(actor),
                value.Spell,
                value.ActionId,
                launchAt,
                value.Spell.Flight * tempo
            );
        }
    }

    /// <summary>
    /// Builds a lunge that carries the attacker's weapon point onto a contact point on the defender
    /// and leaves the attacker there. Pole and paired weapons are sent to SpearThrust or PairedCut
    /// instead.
    /// </summary>
    private void AnimateMelee(Pending value, Pending hit, float tempo)
    {
        Actor defender=hit.Target;
        Actor attacker = moving;
        RectTransform model = attacker.Model;
        // The attacker is drawn in front and stops blocking raycasts only when both share a
        // parent. RestSibling records that this was done, so RestorePose undoes it.
        if (attacker.Root.parent == defender.Root.parent)
        {
            attacker.RestSibling = attacker.Root.GetSiblingIndex();
            attacker.Root.SetAsLastSibling();
            attacker.RestRaycast = attacker.Art.raycastTarget;
            attacker.Art.raycastTarget = false;
        }
        Rect bounds = model.rect;
        bool quick = attacker.Weapon.ClassKey == "rogue";
        bool shield = value.ActionId == "warrior_shield_slam";
        MeleeStroke motion=MeleeStroke.For(
            shield ? "shield" : attacker.Weapon.Motion
        );
        MartialAttackMotion technique = MartialAttackMotion.For(
            value.ActionId
        );
        float windUp = motion.Windup * technique.WindTime * tempo;
        // The strike point is on the attacker's own rect, to the right of center. Example: a
        // 200×300 rect centered at the origin gives (68, 18), or (80, 18) for a shield.
        Vector2 ready = bounds.center + new Vector2(
            (shield ? .4f : .34f) * bounds.width,
            .06f * bounds.height
        );
        Transform parent = model.parent;
        // The strike point is converted into the defender's local space so its height picks the
        // contact row on the defender.
        Vector3 readyWorld = model.TransformPoint(ready);
        Vector3 defenderReady =
            defender.Model.InverseTransformPoint(readyWorld);
        meleeContactPoint = CombatPortraits.ContactPoint(
            defender.Texture,
            defender.Model.rect,
            defenderReady.y,
            shield ? 0 : .8f
        );
        bool hamstring = value.ActionId == "rogue_hamstring";
        // A nonzero technique height moves the contact by that fraction of the defender's height.
        // Example: 0.1 on a 300-high defender moves it up 30.
        if (technique.Height != 0f)
        {
            meleeContactPoint = CombatPortraits.ContactPoint(
                defender.Texture,
                defender.Model.rect,
                meleeContactPoint.y + defender.Model.rect.height * technique.Height,
                0
            );
        }
        // Hamstring and shield slam aim at a named contact-rig anchor when the defender has one,
        // and this replaces the texture-based point.
        if ((hamstring || shield) &&
            defender.ContactRig != null)
        {
            meleeContactPoint=(Vector2)defender.Model.InverseTransformPoint(
                defender.ContactRig.Anchor(
                    EnemyContactRig.ForAction(value.ActionId)
                ).position
            );
        }
        Vector3 contact = defender.Model.TransformPoint(
            meleeContactPoint
        );
        // local is the world contact point in the attacker's parent space, measured from the
        // model's current local position.
        Vector2 local = parent.InverseTransformPoint(
            contact
        ) - model.localPosition;
        // Example: |local.x| = 345 and height 300 give 345/690 = 0.5, so the drive takes 82.5% of
        // the stroke's Drive time. Close targets go down to 65%.
        float reach = Mathf.Clamp01(
            Mathf.Abs(local.x) / Mathf.Max(1, bounds.height * 2.3f)
        );
        float driveTime = motion.Drive * Mathf.Lerp(
            .65f,
            1,
            reach
        ) * tempo;
        float height = defenderReady.y - meleeContactPoint.y;
        float grade = 1;
        // The slope is the height difference over the defender's height, clamped to ±0.6. Example:
        // 60 over 300 gives 0.2, which tilts the contact pose by -3.2 degrees.
        float arc = Mathf.Clamp(
            height / Mathf.Max(grade,defender.Model.rect.height),
            -.6f,
            .6f
        );
        Quaternion contactPose = attacker.RestRotation *
            Quaternion.Euler(
                0,
                0,
                motion.Lean + technique.Lean - 16 * arc - (shield ? 6 : 0)
            );
        // The pole and paired branches build their own timelines from the contact point above.
        // They still set atMeleeContact, so the following strike pulls the attacker back.
        if (!shield &&
            (attacker.Weapon.Motion == "pole" ||
            attacker.Weapon.Motion == "paired"))
        {
            if(attacker.Weapon.Motion == "pole")
            {
                SpearThrust(value,defender,tempo);
            }
            else
            {
                PairedCut(value,hit,tempo);
            }
            atMeleeContact=true;
            return;
        }
        // An armed rig adds its own wind-up and returns a grip point. That point replaces the
        // strike point, except for shield slams.
        if (attacker.Weapon.IsArmed)
        {
            Vector2 windUpReady = attacker.Weapon.WindUpMelee(
                sequence,
                windUp,
                driveTime,
                shield,
                contactPose,
                local.y
            );
            if(!shield)
            {
                ready=windUpReady;
            }
        }
        // For a shield, ready.y is solved so that the rotated and scaled point sits at the contact
        // height. The result is kept between 42% and 66% of the model's height.
        if (shield)
        {
            Vector3 offset =
                contactPose * Vector3.Scale(restScale,ready);
            float divisor = Mathf.Max(.01f, (contactPose * Vector3.up).y * restScale.y);
            ready.y = Mathf.Clamp(
                ready.y + (local.y - offset.y) / divisor,
                bounds.yMin + .42f * bounds.height,
                bounds.yMin + .66f * bounds.height
            );
        }
        // impactOffset is where the strike point lands in world space under contactPose. target is
        // the translation that puts it on the contact point.
        Vector3 impactOffset = parent.TransformPoint(
            model.localPosition + contactPose *
                Vector3.Scale(restScale, ready)
        );
        Vector2 target = (Vector2)parent.InverseTransformVector(
            contact - impactOffset
        );
        Vector2 gather = restPosition + new Vector2(
            -Mathf.Min(bounds.width * .08f, 16),
            bounds.height * technique.GatherHeight
        );
        Vector2 finish = restPosition + target;
        // The hop is 0 for hamstring and shield. Example: target.x 300 with Step 0.1 on a 300-high
        // model gives min(24, 30) = 24, and 4·rise·t(1−t) peaks at 24 when t is 0.5.
        float rise = hamstring || shield ? 0 : Mathf.Min(
            Mathf.Abs(target.x) * .08f,
            bounds.height * motion.Step
        );
        sequence.Insert(
            0,
            FantasyMotion.Move(model,gather,windUp)
                .SetEase(Ease.OutSine)
        );
        sequence.Insert(
            0,
            model.DOLocalRotateQuaternion(
                attacker.RestRotation * Quaternion.Euler(0,0,4),
                windUp
            ).SetEase(Ease.OutSine)
        );
        // Position is computed by hand, as a straight line from gather to finish plus the hop
        // parabola. LerpUnclamped lets an overshooting ease carry past the contact.
        sequence.Insert(
            windUp,
            DOVirtual.Float(0f,1,driveTime,t => {
                model.anchoredPosition = Vector2.LerpUnclamped(
                    gather,
                    finish,
                    t
                ) + Vector2.up * (4*rise*t*(1-t));
            }).SetEase(quick ? Ease.OutQuad : Ease.InOutSine)
        );
        sequence.Insert(
            windUp,
            model.DOLocalRotateQuaternion(
                contactPose,
                driveTime
            ).SetEase(Ease.InOutSine)
        );
        sequence.InsertCallback(
            windUp,
            () => PlaySound(quick ? "rogue_action":"action",value.ActionId)
        );
        ShowActionIcon(value.Cue,attacker,Mathf.Min(windUp,(windUp+driveTime)*.5f));
        // The attacker is left at finish. The next call to Next turns it into withdrawing instead
        // of restoring it.
        atMeleeContact=true;
    }

    /// <summary>
    /// Returns the anchored position that would place a model-local point, scaled by the rest scale
    /// and rotated by lean, on targetWorld. The world offset is measured from the model's current
    /// local position and added to restPosition.
    /// </summary>
    private Vector2 PlaceTip(Vector2 localTip, Vector3 targetWorld, Quaternion lean)
    {
        RectTransform model = moving.Model;
        Vector3 tip = model.parent.TransformPoint(
            model.localPosition + lean * Vector3.Scale(restScale, localTip)
        );
        return restPosition + (Vector2)model.parent.InverseTransformVector(
            targetWorld - tip
        );
    }

    /// <summary>
    /// Tweens the model from one position to another while pulling the weapon tip of the given hand
    /// toward a contact point on the target. The correction is recomputed every frame and weighted
    /// by t², so it is 25% at t = 0.5 and complete at t = 1.
    /// </summary>
    private void DriveTip(
        int hand,
        Actor target,
        Vector2 contact,
        Vector2 from,
        Vector2 to,
        float start,
        float duration,
        Ease ease)
    {
        RectTransform model = moving.Model;
        HeldWeaponRig weapon = moving.Weapon;
        sequence.Insert(
            start,
            DOVirtual.Float(0f,1,duration,t => {
                model.anchoredPosition = Vector2.LerpUnclamped(from,to,t);
                Vector2 correction = (Vector2)model.parent.InverseTransformVector(
                    target.Model.TransformPoint(contact) - weapon.TipWorld(hand)
                );
                model.anchoredPosition += correction * (t * t);
            }).SetEase(ease)
        );
    }

    /// <summary>
    /// Builds a spear thrust on the weapon's hand 0. The spear is raised during the wind-up, drawn
    /// back along the thrust axis, then driven so its tip meets meleeContactPoint.
    /// </summary>
    private void SpearThrust(Pending value, Actor target, float tempo)
    {
        RectTransform model = moving.Model;
        HeldWeaponRig rig = moving.Weapon;
        Vector3 contact=target.Model.TransformPoint(meleeContactPoint);
        const float aim=53,recoverHeight=-23;
        MartialAttackMotion technique = MartialAttackMotion.For(
            value.ActionId
        );
        float lean = -6 + technique.Lean;
        Quaternion guard = moving.RestRotation *
            Quaternion.Euler(0,0,lean);
        // This is the contact height relative to the attacker's model in its parent space, and it
        // feeds the rig's aim solve.
        float local = model.parent.InverseTransformPoint(contact).y -
            model.localPosition.y;
        float serviceHeight=rig.AimAtHeight(
            0,
            guard,
            local,
            aim,
            34
        );
        float angle = serviceHeight - rig.AimHand(
            0,
            0
        ) + lean;
        Vector2 tip = new(
            serviceHeight,
            aim
        );
        Vector2 extended = new(
            serviceHeight,
            recoverHeight
        );
        // serviceReach is the model position where the rig's tip pose, under the guard lean,
        // touches the contact.
        Vector2 serviceReach=PlaceTip(
            rig.ContactPose(0,tip.x,tip.y),
            contact,
            guard
        );
        // axis is the unit direction of the thrust angle in degrees. The body gathers back along
        // it and then drives forward along it.
        Vector2 axis=new(Mathf.Cos(angle*Mathf.Deg2Rad),
            Mathf.Sin(angle*Mathf.Deg2Rad));
        // The gather distance is the smaller of 36% of the model's height and 64% of the distance
        // from rest to the reach position.
        float readyDistance=Mathf.Min(
            model.rect.height*.36f,
            Vector2.Distance(restPosition,serviceReach)*.64f);
        Vector2 gather=serviceReach-axis*readyDistance;
        // With WindTime 1 and tempo 1, the thrust runs 0.24 wind-up, 0.09 draw-back and 0.17
        // drive, ending at 0.5.
        float windUp=.24f*technique.WindTime*tempo;
        float lower=.09f*tempo;
        float drive=.17f*tempo;
        rig.Stroke(sequence,0,0,windUp,Vector2.zero,
            new Vector2(serviceHeight,0),Ease.InOutSine);
        rig.Stroke(sequence,0,windUp,
            lower,new Vector2(serviceHeight,0),extended,Ease.OutSine);
        rig.Stroke(sequence,0,windUp+lower,drive,
            extended,tip,Ease.InQuad);
        sequence.Insert(0,FantasyMotion.Move(model,gather,windUp)
            .SetEase(Ease.InOutSine));
        sequence.Insert(0,model.DOLocalRotateQuaternion(guard,windUp)
            .SetEase(Ease.InOutSine));
        // The draw-back moves 2.7% of the model's height further back along the axis before the
        // drive.
        sequence.Insert(windUp,FantasyMotion.Move(model,gather-axis*model.rect.height*.027f,lower)
            .SetEase(Ease.OutSine));
        DriveTip(0,target,meleeContactPoint,
            gather-axis*model.rect.height*.027f,
            serviceReach,windUp+lower,drive,Ease.InQuad);
        sequence.InsertCallback(windUp+lower,() =>
            PlaySound("spear_drive"));
        ShowActionIcon(value.Cue,moving,windUp*.65f);
    }

    /// <summary>
    /// Builds a two-dagger exchange. Hand 0 cuts at a higher point, then hand 1 follows to
    /// meleeContactPoint while the lead hand follows through. A glint marks the lead contact.
    /// </summary>
    private void PairedCut(Pending value, Pending hit, float tempo)
    {
        Actor defender=hit.Target;
        Actor attacker = moving;
        HeldWeaponRig rig = attacker.Weapon;
        RectTransform model = attacker.Model;
        Rect bounds = defender.Model.rect;
        MartialAttackMotion technique = MartialAttackMotion.For(
            value.ActionId
        );
        bool hamstring = value.ActionId == "rogue_hamstring"
            && defender.ContactRig != null;
        // For hamstring with a contact rig, the lead point sits 3.5% of the defender's height
        // above the rig contact. Otherwise it is a texture contact point 5.2% above.
        Vector2 high = hamstring ?
            meleeContactPoint+new Vector2(0,bounds.height*.035f) :
            CombatPortraits.ContactPoint(
                defender.Texture,
                bounds,
                meleeContactPoint.y+bounds.height*.052f,
                0);
        // This overwrites the shared contact point, so AnimateStrike later places its impact at
        // this lowered trailing point.
        if(!hamstring)
        {
            meleeContactPoint=CombatPortraits.ContactPoint(
                defender.Texture,bounds,
                high.y-bounds.height*technique.Separation,0);
        }
        Quaternion guard = attacker.RestRotation *
            Quaternion.Euler(0,0,-8 + technique.Lean);
        Quaternion coveredGuard = attacker.RestRotation *
            Quaternion.Euler(0,0,-13 + technique.Lean);
        // Local helper that measures a defender-space point as a height relative to the attacker's
        // model.
        float local(Vector2 point)=>model.parent.InverseTransformPoint(
            defender.Model.TransformPoint(point)).y-model.localPosition.y;
        float lowLead = rig.AimAtHeight(
            0,
            guard,
            local(high),
            32,
            53
        );
        float highTrail = rig.AimAtHeight(
            1,
            coveredGuard,
            local(meleeContactPoint)+model.rect.height*.023f,
            60,
            55
        );
        Vector2 lowAim = new Vector2(lowLead, 32);
        Vector2 highAim = new Vector2(highTrail, 60);
        // The follow-through offset changes per action. It is added to the lead aim for hand 0's
        // wind-up pose and to the trail aim for hand 1's pre-strike pose.
        float followThroughHeight = value.ActionId switch
        {
            "rogue_rupture" => -42,
            "rogue_hamstring" => -26,
            "rogue_backstab" or "rogue_venom_strike" => 9,
            _ => 46
        };
        Vector2 lowFollowThrough = new Vector2(
            lowLead + followThroughHeight,
            -12
        );
        Vector2 highFollowThrough = new Vector2(
            lowLead + 24,
            -15
        );
        Vector2 highFinalAim = new Vector2(
            highTrail + followThroughHeight,
            -9
        );
        Vector2 lowContact=PlaceTip(rig.ContactPose(0,lowLead,lowAim.y),
            defender.Model.TransformPoint(high),guard);
        Vector2 highContact=PlaceTip(rig.ContactPose(1,highTrail,highAim.y),
            defender.Model.TransformPoint(meleeContactPoint),coveredGuard);
        // Example at tempo 1 with WindTime 1 for a default action: wind-up 0.13 and lead cut 0.2,
        // so the trail starts at 0.33 and ends at 0.54.
        float windUp = .13f * technique.WindTime * tempo;
        float leadCut = .2f * tempo;
        float exchange = (value.ActionId == "rogue_flurry" ? .16f :
            value.ActionId == "rogue_backstab" ? .26f:.21f) * tempo;
        float trailFrom = windUp + leadCut;
        // The body gathers 37% of the way toward the lead contact position and is raised by the
        // technique's gather height.
        Vector2 ready = Vector2.Lerp(
            restPosition,
            lowContact,
            .37f
        ) + Vector2.up * model.rect.height * technique.GatherHeight;
        rig.Stroke(sequence,0,0,windUp,Vector2.zero,
            lowFollowThrough,Ease.OutSine);
        rig.Stroke(sequence,0,windUp,leadCut,
            lowFollowThrough,lowAim,Ease.InQuad);
        rig.Stroke(sequence,0,trailFrom,exchange,
            lowAim,highFollowThrough,Ease.OutSine);
        rig.Stroke(sequence,1,0,trailFrom,Vector2.zero,
            highFinalAim,Ease.InOutSine);
        rig.Stroke(sequence,1,trailFrom,exchange,
            highFinalAim,highAim,Ease.InQuad);
        sequence.Insert(0,FantasyMotion.Move(model,ready,windUp)
            .SetEase(Ease.OutSine));
        sequence.Insert(windUp,model.DOLocalRotateQuaternion(guard,leadCut)
            .SetEase(Ease.OutSine));
        sequence.Insert(trailFrom,model.DOLocalRotateQuaternion(coveredGuard,exchange)
            .SetEase(Ease.InOutSine));
        DriveTip(0,defender,high,ready,lowContact,windUp,leadCut,Ease.InOutSine);
        DriveTip(1,defender,meleeContactPoint,lowContact,highContact,
            trailFrom,exchange,Ease.InOutSine);
        sequence.InsertCallback(windUp,() => PlaySound(
            "rogue_action",value.ActionId
        ));
        // The glint stays disabled until the trail starts. Its position is read again at that
        // moment because the defender may have moved. A zero-amount hit shows a block.
        RectTransform mark=StageDecoration("LeadingBladeContact");
        mark.position=defender.Model.TransformPoint(high);
        mark.sizeDelta=Vector2.one*Mathf.Clamp(bounds.width*.36f,36,72);
        CombatStrikeGraphic glint=mark.gameObject.AddComponent<CombatStrikeGraphic>();
        glint.Configure(hit.Cue.Amount == 0 ? CombatStrikeGraphic.Style.Block :
                value.Style == CombatStrikeGraphic.Style.Venom ?
                CombatStrikeGraphic.Style.Venom : CombatStrikeGraphic.Style.Blade,
            false,
            false);
        glint.enabled=false;
        sequence.InsertCallback(trailFrom,() =>
        {
            mark.position=defender.Model.TransformPoint(high);
            glint.enabled=true;
            PlaySound(hit.Cue.Amount == 0 ? "combat_block" : "dagger_nick");
        });
        // The glint plays over 78% of the exchange.
        sequence.Insert(trailFrom,DOVirtual.Float(0,1,exchange*.78f,
            glint.SetProgress).SetEase(Ease.Linear));
        ShowActionIcon(value.Cue,moving,windUp);
    }

    /// <summary>
    /// Looks ahead in the queue, up to the next action_used, for this caster's first damage or
    /// status cue with a target. A self-target returns null, so the spell has no flight.
    /// </summary>
    private Actor SpellTarget(Actor caster)
    {
        foreach(Pending item in pending)
        {
            if(item.Cue.Kind == "action_used")
            {
                break;
            }
            if(item.Source == caster &&
                item.Target != null &&
                (item.Cue.Kind == "damage" || Applied(item.Cue.Kind)))
            {
                return item.Target.Id==caster.Id ? null:item.Target;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns a point in host-local space. Actors with a contact rig use the action's anchor.
    /// Others use the rect center raised by 4% of height, and enemies without a rig snap it to a
    /// texture contact point.
    /// </summary>
    private Vector2 AimPoint(Actor actor, string actionId = null)
    {
        if(actor.ContactRig!=null)
        {
            return (Vector2)host.InverseTransformPoint(
                actor.ContactRig.Anchor(
                    EnemyContactRig.ForAction(actionId)
                ).position
            );
        }
        Rect bounds = actor.Model.rect;
        Vector2 aim = bounds.center + Vector2.up *
            bounds.height * .04f;
        if(actor.Enemy)
        {
            aim = CombatPortraits.ContactPoint(
                actor.Texture,bounds,aim.y,.8f
            );
        }
        return (Vector2)host.InverseTransformPoint(
            actor.Model.TransformPoint(aim)
        );
    }

    /// <summary>
    /// Grows a charge glow on the caster, then, if there is a target, flies a bolt from the charge
    /// to the target's aim point. Every timing is relative to launchAt in the current sequence.
    /// </summary>
    private void ShowSpell(
        Actor source,
        Actor target,
        SpellMotion spell,
        string actionId,
        float launchAt,
        float flightTime)
    {
        // The charge is parented to the caster's model so it follows the wind-up motion. It is
        // tracked in decorations for cleanup.
        RectTransform charge = Rect(
            "SpellCharge",
            source.Model
        );
        decorations.Add(charge.gameObject);
        // Example: a 200-high model gives 54. The size is clamped to the range 42–88.
        float size = Mathf.Clamp(
            source.Model.rect.height * .27f,
            42,
            88
        );
        // An armed caster holds the charge at the weapon tip. Otherwise it uses a fixed anchor
        // that is mirrored for enemies.
        if (source.Weapon != null &&
            source.Weapon.IsArmed)
        {
            source.Weapon.AttachAtTip(charge);
        }
        else
        {
            charge.anchorMin = charge.anchorMax = new Vector2(
                source.Enemy ? .3f : .7f,
                .79f
            );
        }
        charge.sizeDelta = Vector2.one * size;
        CombatStrikeGraphic glow = charge.gameObject
            .AddComponent<CombatStrikeGraphic>();
        glow.ConfigureCharge(spell.Element, spell.Form);
        // The glow finishes at launchAt plus 56% of the flight. The scale tweens below also reach
        // 0 at that same moment.
        sequence.Insert(
            0,
            DOVirtual.Float(
                0,
                1,
                launchAt + flightTime * .56f,
                glow.SetProgress
            ).SetEase(Ease.Linear)
        );
        charge.localScale = Vector3.one * .28f;
        sequence.Insert(0,charge.DOScale(.94f,launchAt)
            .SetEase(Ease.OutSine));
        sequence.Insert(launchAt,charge.DOScale(1.28f,
            flightTime * .16f).SetEase(Ease.OutQuad));
        sequence.Insert(
            launchAt + flightTime * .16f,
            charge.DOScale(
                0,
                flightTime * .4f
            ).SetEase(Ease.InQuad)
        );
        // With no target only the charge is shown. The bolt and flight are skipped.
        if(target?.Model==null)
        {
            return;
        }
        RectTransform rect=Rect(
            "SpellFlight",
            host
        );
        rect.anchorMin=rect.anchorMax=host.pivot;
        decorations.Add(rect.gameObject);
        rect.sizeDelta = Vector2.one * size;
        CombatStrikeGraphic bolt = rect.gameObject
            .AddComponent<CombatStrikeGraphic>();
        bolt.Configure(
            spell.Element,
            true,
            false,
            spell.Form
        );
        // floorY stays 0 unless the spell is DeepChill.
        float floorY=0;
        Vector2 from = (Vector2)host.InverseTransformPoint(
            charge.position
        );
        Vector2 to = AimPoint(target,actionId);
        Vector2 span = to - from;
        float height = Mathf.Clamp(
            span.magnitude * .14f,
            10,
            52
        );
        rect.anchoredPosition = from;
        rect.localScale = Vector3.zero;
        // The start and end points are measured again at launch, because the caster's wind-up and
        // the target may have moved since the sequence was built.
        sequence.InsertCallback(
            launchAt,
            () => {
                from = (Vector2)host.InverseTransformPoint(
                    charge.position
                );
                to = AimPoint(target,actionId);
                span = to-from;
                if (spell.Form == SpellForm.DeepChill)
                {
                    // DeepChill computes a floor height from the rig's ground anchor, or from a
                    // point 12% up the target's rect, in host space.
                    Rect targetBounds=target.Model.rect;
                    Vector2 footprint=new(
                        targetBounds.center.x,
                        targetBounds.yMin+targetBounds.height*.12f
                    );
                    floorY=host.InverseTransformPoint(
                        target.ContactRig!=null ?
                            target.ContactRig.Anchor(EnemyContactRig.Socket.Ground).position :
                            target.Model.TransformPoint(footprint)
                    ).y;
                }
            }
        );
        // FlightPosition gives both the position and the travel direction. The bolt is turned to
        // face the direction and stretched wider mid-flight through sin(πt).
        sequence.Insert(
            launchAt,
            DOTween.To(
                () => 0f,
                t => {
                    rect.anchoredPosition = spell.FlightPosition(
                        from,span,height,floorY,t,out Vector2 direction
                    );
                    rect.localRotation = Quaternion.Euler(
                        0,
                        0,
                        Mathf.Atan2(direction.y,direction.x) *
                            Mathf.Rad2Deg
                    );
                    float punctuation=Mathf.Sin(Mathf.PI*t);
                    rect.localScale = new Vector3(
                        .91f+.22f*punctuation,
                        .91f+.08f*punctuation,
                        1
                    );
                    bolt.SetProgress(t);
                },
                1,
                flightTime
            ).SetEase(spell.FlightEase)
        );
    }

    /// <summary>
    /// Both fresh and refreshed statuses count as applied for grouping, sounds and aura rendering.
    /// </summary>
    private static bool Applied(string kind)=>
        kind is "status_applied" or "status_refreshed";

    /// <summary>
    /// Floats the ability's icon above the actor and fades it out. Only icon paths under the
    /// expected art prefix and without ".." are loaded, and a failed load shows nothing.
    /// </summary>
    private void ShowActionIcon(CombatFeedbackCursor.Cue cue, Actor actor, float windTime)
    {
        if (string.IsNullOrEmpty(cue.Icon) ||
            !cue.Icon.StartsWith(
                "QuaveZo/Art/",
                System.StringComparison.Ordinal
            ) || cue.Icon.Contains(".."))
        {
            return;
        }
        Texture2D icon = ClientContent.Load<Texture2D>(cue.Icon);
        if (icon==null)
        {
            return;
        }
        RectTransform rect = Decoration(
            "AbilityFeedback",
            actor
        );
        rect.sizeDelta = new Vector2(44,44);
        rect.anchoredPosition = new Vector2(
            actor.Enemy ? -22:22,
            16
        );
        RawImage image = rect.gameObject.AddComponent<RawImage>();
        image.texture=icon;
        image.raycastTarget=false;
        // The icon rises 12 units over 1.6 wind-up times. It fades over one wind-up time starting
        // at windTime, so it is gone by twice the wind-up time.
        sequence.Insert(0,FantasyMotion.Move(
            rect,
            rect.anchoredPosition+Vector2.up*12,
            windTime*1.6f
        ));
        sequence.Insert(windTime,FantasyMotion.Fade(
            image,
            0,
            windTime
        ));
    }

    /// <summary>
    /// Animates the defender's reaction to a damage cue: an impact burst, sound, recoil and damage
    /// number. If an attacker is waiting at contact, this also tweens it back to rest.
    /// </summary>
    private void AnimateStrike(Pending value, float tempo)
    {
        Actor actor = moving;
        // A zero amount counts as evaded. It is shown as a block, never as critical, and gets no
        // number.
        bool evaded=value.Cue.Amount==0;
        bool critical=value.Cue.Critical&&!evaded;
        CombatStrikeGraphic.Style style=evaded ?
            CombatStrikeGraphic.Style.Block : value.Style;
        // The sign is the opposite of AnimateAction's, so the defender is knocked back away from
        // the attacker's push.
        float direction = actor.Enemy ? 1 : -1;
        // Example: a 200×300 model gives 124. The result is clamped to 56–127.
        float scale = Mathf.Clamp(
            Mathf.Min(actor.Model.rect.width,actor.Model.rect.height) * .62f,
            56,
            127
        );
        const string pyroclasmActionId = "mage_pyroclasm";
        bool cutsOwnContact=value.ActionId=="rogue_hamstring" ||
            value.ActionId=="warrior_shield_slam" ||
            value.ActionId==pyroclasmActionId;
        RectTransform contactAnchor = actor.ContactRig?.Anchor(
            EnemyContactRig.ForAction(value.ActionId)
        );
        // Hamstring and shield slam place the burst under their rig anchor. Pyroclasm, and any hit
        // while an attacker overlaps, use a stage-level decoration. Everything else is attached to
        // the defender's root.
        RectTransform mark = cutsOwnContact &&
            contactAnchor != null &&
            value.ActionId != pyroclasmActionId ?
            Rect("CombatImpact",contactAnchor) : value.ActionId == pyroclasmActionId || withdrawing != null
            ? StageDecoration("CombatImpact")
            : Decoration("CombatImpact",actor);
        // Objects parented to the anchor are not created through Decoration, so they must be added
        // to decorations here to be destroyed.
        if (mark.parent==contactAnchor)
        {
            decorations.Add(mark.gameObject);
        }
        // After a lunge, the burst goes where the weapon actually touched. Otherwise it goes to
        // the defender's aim point.
        Vector3 strikePoint = withdrawing != null ?
            actor.Model.TransformPoint(meleeContactPoint) :
            host.TransformPoint(AimPoint(actor,value.ActionId));
        mark.position = cutsOwnContact && contactAnchor != null
            ? contactAnchor.position
            : strikePoint;
        mark.sizeDelta = Vector2.one *
            scale * (critical ? 1.32f : 1f);
        // Flipping x mirrors the burst so it faces away from the attacker.
        mark.localScale = new Vector3(direction,1,1);
        CombatStrikeGraphic burst = mark.gameObject
            .AddComponent<CombatStrikeGraphic>();
        burst.Configure(
            style,
            false,
            critical,
            value.Spell.Form,
            value.ActionId
        );
        string sound=style switch
        {
            CombatStrikeGraphic.Style.Fire => "fire_hit",
            CombatStrikeGraphic.Style.Frost => "frost_hit",
            CombatStrikeGraphic.Style.Arcane => "arcane_hit",
            CombatStrikeGraphic.Style.Venom => "venom_hit",
            CombatStrikeGraphic.Style.Blade => "blade_hit",
            CombatStrikeGraphic.Style.Block => "combat_block",
            _ => "heavy_hit"
        };
        // Shear and pole weapons returning from contact play their own contact sound instead of
        // the style's hit sound, but only for matching styles.
        if (withdrawing?.Weapon?.Motion == "shears" &&
            (style == CombatStrikeGraphic.Style.Blade ||
            style == CombatStrikeGraphic.Style.Blunt))
        {
            PlaySound("shears_snap");
        }
        else if (withdrawing?.Weapon?.Motion == "pole" &&
            (style == CombatStrikeGraphic.Style.Steel ||
            style == CombatStrikeGraphic.Style.Blunt))
        {
            PlaySound("spear_contact");
        }
        else
        {
            PlaySound(sound,evaded ? null:value.ActionId,true);
        }
        // The defender jolts for 0.032, holds, then springs back over 0.19 with OutBack.
        float windUp = .032f * tempo;
        float recoil=(critical ? .075f:
            evaded ? .038f:.038f) * tempo;
        float recover = .19f * tempo;
        // Example: scale 124 on a normal hit gives a drift of 14.88 and an offset of (±14.88,
        // 3.42).
        float drift=scale*(evaded ? .045f : critical ? .19f:.12f);
        Vector2 offset = new(
            direction * drift,
            .23f*drift
        );
        float lean = direction * (critical ? -6f:
            evaded ? -1.5f:-3.5f);
        sequence.Append(
            FantasyMotion.Move(
                actor.Model,
                restPosition + offset,
                windUp
            ).SetEase(Ease.OutQuad)
        );
        sequence.Join(
            actor.Model.DOLocalRotateQuaternion(
                actor.RestRotation *
                    Quaternion.Euler(0, 0, lean),
                windUp
            )
        );
        sequence.AppendInterval(recoil);
        sequence.Append(
            FantasyMotion.Move(
                actor.Model,
                restPosition,
                recover
            ).SetEase(Ease.OutBack)
        );
        sequence.Join(
            actor.Model.DOLocalRotateQuaternion(
                actor.RestRotation,
                recover
                ).SetEase(Ease.OutBack)
        );
        bool forward =
            value.Spell.Form == SpellForm.ArcaneBlast ||
            value.Spell.Form is SpellForm.SingeWire or SpellForm.CinderBurst;
        float materialization = forward ? .36f : .24f;
        // Hits tied to a contact anchor show the burst immediately. Others wait until the recoil
        // has finished.
        sequence.Insert(
            cutsOwnContact ? 0 : windUp + recoil,
            DOVirtual.Float(
                0,
                1,
                materialization*tempo,
                burst.SetProgress
            ).SetEase(Ease.Linear)
        );
        if (!evaded)
        {
            // A world origin is passed only for anchor-placed bursts, since the mark's anchored
            // position there is relative to the anchor and not to the actor.
            ShowAmount(
                value.Cue.Amount,
                false,
                actor,
                tempo,
                critical,
                mark.anchoredPosition,
                cutsOwnContact ? mark.position : null
            );
        }
        if (withdrawing != null)
        {
            // The attacker starts returning 0.048 after the hit, or 0.075 on a critical or evaded
            // hit. It takes the stroke's Recovery time, and its weapon recovers in parallel.
            float withdraw=(critical||evaded ? .075f:.048f)*tempo;
            MeleeStroke defenseMotion=MeleeStroke.For(
                value.ActionId=="warrior_shield_slam" ? "shield":
                    withdrawing.Weapon.Motion);
            float return_=defenseMotion.Recovery*tempo;
            sequence.Insert(withdraw,FantasyMotion.Move(
                withdrawing.Model,withdrawing.RestPosition,return_)
                .SetEase(Ease.InOutSine));
            sequence.Insert(withdraw,withdrawing.Model
                .DOLocalRotateQuaternion(withdrawing.RestRotation,return_)
                .SetEase(Ease.OutSine));
            withdrawing.Weapon.RecoverMelee(
                sequence,withdraw,return_);
        }
    }

    /// <summary>
    /// Handles every cue kind except actions, damage and defeats. Non-physical status applications
    /// get an aura. Everything else gets a colored comic burst with a punch or pulse and an
    /// optional number.
    /// </summary>
    private void AnimateImpact(Pending value, float tempo)
    {
        CombatFeedbackCursor.Cue cue = value.Cue;
        if (Applied(cue.Kind) &&
            value.Style != CombatStrikeGraphic.Style.Blunt)
        {
            RectTransform aura = Decoration(
                "SpellEnchantment",
                moving
            );
            // The aim point is converted from host space into the actor root's space, because the
            // aura is parented to the root.
            aura.localPosition = moving.Root.InverseTransformPoint(
                host.TransformPoint(AimPoint(moving))
            );
            // Example: a model 150 wide gives an 85.5 aura, clamped to 52–118. Spell forms instead
            // use 52% of height, clamped to 66–200.
            aura.sizeDelta = Vector2.one * Mathf.Clamp(
                moving.Model.rect.width * .57f,
                52,
                118
            );
            if (value.Spell.Form != SpellForm.None)
            {
                aura.sizeDelta = Vector2.one * Mathf.Clamp(
                    moving.Model.rect.height * .52f,
                    66,
                    200
                );
            }
            CombatStrikeGraphic mark = aura.gameObject
                .AddComponent<CombatStrikeGraphic>();
            CombatStrikeGraphic.Style auraStyle=value.Style;
            SpellForm auraForm=value.Spell.Form;
            string auraAction=value.ActionId;
            string sound=null;
            string effect=cue.Dot;
            // Burn, poison and bleed replace the aura's style, form or action and pick their own
            // sound. Any other dot keeps the incoming values.
            switch (effect)
            {
                case "burn":
                    auraStyle=CombatStrikeGraphic.Style.Fire;
                    auraForm=SpellForm.Kindle;
                    sound="fire_gather";
                    break;
                case "poison":
                    auraStyle=CombatStrikeGraphic.Style.Venom;
                    auraAction="rogue_distill";
                    sound="venom_bloom";
                    break;
                case "bleed":
                    auraStyle=CombatStrikeGraphic.Style.Blade;
                    auraAction="rogue_expose_weakness";
                    sound="dagger_nick";
                    break;
            }
            // A stat rider from an attack, with no dot sound, plays a sound named after the stat
            // effect.
            if(value.AttackRider && sound == null)
            {
                effect=cue.Stat switch
                {
                    "speed" => "adrenaline_rush",
                    "defense" => "armor_fracture",
                    _ => "hit"
                };
                sound=effect;
            }
            mark.ConfigureAura(
                auraStyle,
                auraForm,
                auraAction
            );
            CanvasGroup fade = aura.gameObject
                .AddComponent<CanvasGroup>();
            aura.localScale = Vector3.one * .32f;
            // Repeated applications play no sound, so stacking statuses do not repeat the same
            // cue.
            if(!value.RepeatApplication)
            {
                sequence.AppendCallback(() => {
                    if(sound != null)
                    {
                        PlaySound(sound);
                    }
                    else
                    {
                        PlaySound("status",value.ActionId,true);
                    }
                });
            }
            // Example at tempo 1: a first non-spell aura lasts 0.46 and starts fading at 0.22 for
            // 0.24. A repeat lasts only 0.19.
            float duration = (value.RepeatApplication ? .19f : 
                value.Spell.Form == SpellForm.None ? .46f:.54f)*tempo;
            sequence.Append(
                aura.DOScale(1.1f,duration*.8f)
                    .SetEase(Ease.OutCubic)
            );
            sequence.Join(
                DOVirtual.Float(
                    0,
                    1,
                    duration,
                    mark.SetProgress
                ).SetEase(Ease.Linear)
            );
            sequence.Insert(
                duration*.48f,
                DOVirtual.Float(
                    1,
                    0,
                    duration*.52f,
                    a => fade.alpha=a
                )
            );
            return;
        }
        bool damage = cue.Kind == "dot_damage" ||
            cue.Kind == "reflection" ||
            cue.Kind == "health_cost" ||
            cue.Kind == "dot_consumed";
        bool heal = cue.Kind == "healed" ||
            cue.Kind == "revived";
        bool warning = cue.Kind is "boss_telegraph" or "boss_phase" or "boss_enraged";
        // Heal is green. Damage is orange, or gold on a critical. Boss warnings are red.
        // Everything else is blue.
        Color32 color = heal
            ? new Color32(102, 236, 154, 255)
            : damage
                ? cue.Critical
                    ? new Color32(255, 187, 64, 255)
                    : new Color32(255, 111, 64, 255)
                : warning
                    ? new Color32(237, 93, 95, 255)
                    : new Color32(104, 202, 247, 255);
        RectTransform rect = Decoration("CombatImpact",moving);
        rect.sizeDelta = new Vector2(
            cue.Critical ? 94 : 74,
            64
        );
        ComicImpactGraphic impact = rect.gameObject
            .AddComponent<ComicImpactGraphic>();
        impact.color = color;
        impact.raycastTarget = false;
        rect.localScale = Vector3.one * .65f;
        sequence.AppendCallback(() => PlaySound(
            damage ? "hit" : heal ? "heal" : warning ? "warning" : "status"
        ));
        sequence.Append(
            rect.DOScale(
                Vector3.one,
                .06f * tempo
            ).SetEase(Ease.OutBack)
        );
        if(damage)
        {
            sequence.Join(FantasyMotion.Punch(
                moving.Model,
                new Vector2(
                    moving.Enemy ? 8 : -8,
                    3
                ),
                .2f * tempo
            ));
        }
        else
        {
            // Non-damage impacts pulse the model 4.5% larger and back, because the yoyo loop runs
            // twice.
            sequence.Join(moving.Model.DOScale(
            restScale * 1.045f,
            .1f * tempo
            ).SetLoops(
                2,
                LoopType.Yoyo
            ));
        }
        sequence.Append(
            FantasyMotion.Fade(impact, 0, .18f*tempo)
        );
        // A number is shown only for a positive amount on a damage or heal kind.
        if (cue.Amount > 0 &&
            (damage || heal))
        {
            ShowAmount(
                cue.Amount,
                heal,
                moving,
                tempo
            );
        }
    }

    /// <summary>
    /// Spawns a floating number that arcs upward and sideways, then fades. It is placed at origin,
    /// or at worldOrigin when one is given, which is converted back into anchored space.
    /// </summary>
    private void ShowAmount(
        int amount,
        bool heal,
        Actor actor,
        float tempo,
        bool critical = false,
        Vector2 origin = default,
        Vector3? worldOrigin = null)
    {
        // While an attacker overlaps the defender, the number goes on the stage so it is not
        // hidden behind the attacker's raised root.
        RectTransform rect = withdrawing != null ? StageDecoration("ConfirmedAmount") : Decoration("ConfirmedAmount",actor);
        rect.sizeDelta = new Vector2(120,40);
        if(worldOrigin is {} world)
        {
            rect.position=world;
            origin=rect.anchoredPosition;
        }
        Vector2 start = origin + Vector2.up *
            (critical ? 45 : 30);
        rect.anchoredPosition = start;
        TextMeshProUGUI label = rect.gameObject
            .AddComponent<TextMeshProUGUI>();
        label.font = font;
        label.fontSize = critical ? 33 : 26;
        label.fontStyle = FontStyles.Bold;
        label.alignment = TextAlignmentOptions.Center;
        label.color = heal
            ? new Color32(182, 255, 183, 255)
            : critical
                ? new Color32(255,206,92,255)
                : new Color32(255,246,207,255);
        label.outlineColor = new Color32(18, 20, 27,255);
        label.outlineWidth = .18f;
        label.richText = false;
        label.raycastTarget = false;
        // Heals are prefixed with "+" and everything else with a minus sign.
        label.text= (heal ? "+" : "−")+amount;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        float time = .34f * tempo;
        float drift=(actor.Enemy ? 1:-1) *
            (critical ? 34:23);
        sequence.Insert(
            0,
            DOTween.To(
                () => 0f,
                t => {
                    // The height is 36t + 72t(1−t). It is 36 at t = 0.5, peaks at 40.5 when t is
                    // 0.75, and ends at 36, while x drifts 23, or 34 on a critical, away from the
                    // attacker.
                    rect.anchoredPosition = start +
                        new Vector2(
                            drift*t,
                            36*t + 72*t*(1-t)
                        );
                },
                1,
                time
            ).SetEase(Ease.Linear)
        );
        // The fade starts at 58% of the flight and ends with it.
        sequence.Insert(
            time * .58f,
            FantasyMotion.Fade(label, 0, time * .42f)
        );
    }

    /// <summary>
    /// Sinks the model 18 units, shrinks it to 86% and fades its art to 10% opacity, keeping the
    /// weapon tint in step. The next call to Next's RestorePose resets position, scale and color to
    /// the rest values.
    /// </summary>
    private void AnimateDeath(Actor actor, float tempo)
    {
        sequence.AppendCallback(() => PlaySound("death"));
        sequence.Append(
            FantasyMotion.Move(
                actor.Model,
                restPosition + Vector2.down * 18,
                .24f * tempo
            )
        );
        sequence.Join(
            actor.Model.DOScale(
                restScale * .86f,
                .24f * tempo
            )
        );
        sequence.Join(
            FantasyMotion.Fade(
                    actor.Art,
                    .1f,
                    .24f * tempo
                ).OnUpdate(() => actor.Weapon?.SyncTint())
        );
    }

    /// <summary>
    /// Creates a tracked child of the actor's root, anchored slightly above center, so it follows
    /// the root but not the model's tweens.
    /// </summary>
    private RectTransform Decoration(string name,Actor actor)
    {
        RectTransform rect = Rect(name,actor.Root);
        rect.anchorMin = rect.anchorMax = new Vector2(
            .5f,
            .56f
        );
        rect.pivot = new Vector2(.5f,.5f);
        decorations.Add(rect.gameObject);
        return rect;
    }

    /// <summary>
    /// Creates a tracked child of host, anchored at host's pivot, for graphics that must not be
    /// nested under any actor.
    /// </summary>
    private RectTransform StageDecoration(string name)
    {
        RectTransform rect=Rect(name,host);
        rect.anchorMin=rect.anchorMax=host.pivot;
        decorations.Add(rect.gameObject);
        return rect;
    }

    private static RectTransform Rect(string name,Transform parent)
    {
        RectTransform result = new GameObject(
            name,
            typeof(RectTransform)
        ).GetComponent<RectTransform>();
        // Passing false keeps the new object's local values, so it starts at its parent's origin.
        result.SetParent(parent,false);
        return result;
    }

    /// <summary>
    /// Snaps the model back to the snapshot taken in Next, undoes any sibling and raycast change
    /// from a lunge, restores the tint and resets the weapon rig. A null actor or model is ignored.
    /// </summary>
    private static void RestorePose(Actor actor)
    {
        if (actor?.Model!=null)
        {
            actor.Model.anchoredPosition =
                actor.RestPosition;
            actor.Model.localScale =
                actor.RestScale;
            actor.Model.localRotation =
                actor.RestRotation;
            if(actor.RestSibling>=0)
            {
                actor.Root.SetSiblingIndex(
                    actor.RestSibling
                );
                actor.Art.raycastTarget=
                    actor.RestRaycast;
                actor.RestSibling=-1;
            }
            if (actor.Art!=null)
            {
                actor.Art.color=actor.RestColor;
            }
            if (actor.Weapon!=null)
            {
                actor.Weapon.ResetPose();
                actor.Weapon.SyncTint();
            }
        }
    }

    /// <summary>
    /// Restores both actors and drops all cross-event melee state.
    /// </summary>
    private void RestoreMoving()
    {
        RestorePose(moving);
        RestorePose(withdrawing);
        moving=null;
        withdrawing=null;
        atMeleeContact=false;
    }

    private void ClearDecorations()
    {
        // Entries destroyed elsewhere compare equal to null in Unity, so they are skipped.
        foreach (GameObject value in decorations)
        {
            if (value!=null)
            {
                Release(value);
            }
        }
        decorations.Clear();
    }

    private static void Release(GameObject value)
    {
        if(value==null)
        {
            return;
        }
        // Deactivating first hides the object at once, because Destroy only takes effect at the
        // end of the frame.
        value.SetActive(false);
        Destroy(value);
    }

    /// <summary>
    /// Stops playback and resets everything. Passing false to Kill does not run OnComplete, so Next
    /// does not start again. Queued events, decorations and echoes are discarded, poses are
    /// restored and the audio source is stopped.
    /// </summary>
    public void Clear()
    {
        sequence?.Kill(false);
        sequence = null;
        pending.Clear();
        RestoreMoving();
        ClearDecorations();
        foreach(Actor echo in echoes.Values)
        {
            if(echo.Root != null)
            {
                Release(echo.Root.gameObject);
            }
        }
        echoes.Clear();
        FantasyAudioPlayer player = GetComponent<FantasyAudioPlayer>();
        if (player != null)
        {
            player.GetComponent<UnityEngine.AudioSource>().Stop();
        }
    }

    private void OnDisable() => Clear();

    private void OnDestroy() => Clear();

    /// <summary>
    /// Gets or adds the audio player on first use and sets its channel's base volume to 0.72. It
    /// then forwards the cue, the optional ability id and the contact flag.
    /// </summary>
    private void PlaySound(string cue,string ability=null,bool contact=false)
    {
        if (audioPlayer == null)
        {
            audioPlayer = TryGetComponent(out FantasyAudioPlayer existingFantasyAudioPlayer) ? existingFantasyAudioPlayer :
                gameObject.AddComponent<FantasyAudioPlayer>();
            audioPlayer.GetComponent<NativeAudioChannel>().BaseVolume = .72f;
        }
        audioPlayer.PlayCue(cue,ability,contact);
    }
}
