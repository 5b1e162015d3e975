/*
 * Turns successive server snapshots into display cues and reports each combat event at most once.
 * ObserveSolo and ObserveForay share one cursor. The first snapshot of a run takes a baseline that
 * swallows the events already present. Later snapshots with a higher revision yield only events
 * whose id exceeds the highest one consumed, and Clear or a different run key starts over. The
 * solo path also tracks the foreground monster so that "monster" actors map to a specific
 * encounter. It silently consumes a batch when its encounter_started events do not account for the
 * monster change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Expedition.Client.Core;

namespace Expedition.Client.UI
{
    public sealed class CombatFeedbackCursor
    {
        /// <summary>
        /// One display event: Kind is the server event type, and the other fields are copied from
        /// the event, its status and the matching ability entry, staying null or zero when absent.
        /// </summary>
        public sealed class Cue
        {
            public int EventId;
            public int Amount;
            public string Kind;
            public string ActorId;
            public string TargetId;
            public string ActionId;
            public string StatusId;
            public string Label;
            public string Icon;
            public string Category;
            public bool Critical;
            public string Dot;
            public string Stat;
        }

        /// <summary>
        /// Run key with a "solo:" or "foray:" prefix, so switching mode or run forces a new
        /// baseline.
        /// </summary>
        private string identity;
        /// <summary>
        /// What "monster" actor references resolve to; null while events belong to a passed-over
        /// encounter.
        /// </summary>
        private string monsterId;
        private int revision;
        /// <summary>
        /// Highest event id consumed so far; only ids above it are reported.
        /// </summary>
        private int eventId;
        private int encounterIndex;
        private bool initialized;
        public int LastEventId => eventId;

        /// <summary>
        /// Keeps the last encounter in the foreground once a run is finished and won: with
        /// encounter_count 3 and encounter_index 4 this returns 3, while any other state returns
        /// encounter_index unchanged.
        /// </summary>
        public static int SoloEncounter(ExpeditionSnapshot snapshot)
        {
            return snapshot.IsCompleted &&
                snapshot.result?.survived_all == true &&
                snapshot.encounter_count > 0 &&
                snapshot.encounter_index == snapshot.encounter_count + 1
                    ? snapshot.encounter_count
                    : snapshot.encounter_index;
        }

        public static string SoloMonster(ExpeditionSnapshot snapshot)
        {
            // Combines encounter number and monster key, so encounter 2 with key wolf gives
            // "monster:2:wolf". The same key in a later encounter therefore counts as a change.
            return snapshot.monster == null
                ? null
                : "monster:" + SoloEncounter(snapshot) + ":" + snapshot.monster.key;
        }

        public Cue[] ObserveSolo(ExpeditionSnapshot snapshot)
        {
            // A snapshot with no run or no positive revision drops all state, so the next valid
            // one takes a fresh baseline.
            if (snapshot == null || string.IsNullOrEmpty(snapshot.run_id) || snapshot.revision <= 0)
            {
                Clear();
                return Array.Empty<Cue>();
            }
            var foreground = SoloEncounter(snapshot);
            var foregroundMonster = SoloMonster(snapshot);
            var events = snapshot.events ?? Array.Empty<CombatEventData>();
            // On a new run the events already present count as seen, so joining mid-run shows
            // nothing retroactively.
            if (Baseline("solo:" + snapshot.run_id, snapshot.revision, events.Where(value => value != null).Select(value => value.id)))
            {
                monsterId = foregroundMonster;
                encounterIndex = foreground;
                return Array.Empty<Cue>();
            }
            // Stale or repeated revisions are ignored without consuming events, which stay
            // available to a later revision.
            if (snapshot.revision <= revision) return Array.Empty<Cue>();

            var ordered = events
                .Where(value => value != null && value.id > eventId && value.id > 0)
                .OrderBy(value => value.id)
                .ToArray();
            var starts = ordered.Count(value => value.type == "encounter_started");
            var changedMonster = monsterId != foregroundMonster;
            // Resynchronises when the start events cannot explain the monster state. A changed
            // monster needs exactly foreground minus encounterIndex starts, so from encounter 1
            // two starts must land on 3, and an unchanged monster must see none. Otherwise the
            // batch is consumed with no cues.
            if ((changedMonster && (starts == 0 || foreground != encounterIndex + starts)) ||
                (!changedMonster && starts > 0))
            {
                foreach (var value in ordered) Advance(value.id);
                revision = snapshot.revision;
                monsterId = foregroundMonster;
                encounterIndex = foreground;
                return Array.Empty<Cue>();
            }

            var cues = new List<Cue>();
            foreach (var value in ordered)
            {
                if (!Advance(value.id)) continue;
                if (value.type == "encounter_started")
                {
                    // Only the last start in the batch brings in the foreground monster; earlier
                    // starts set null so events of skipped encounters get a null monster actor.
                    monsterId = --starts == 0 ? foregroundMonster : null;
                    cues.Add(new Cue { EventId = value.id, Kind = value.type });
                    continue;
                }
                // Unsupported types have already been consumed by Advance, so they are skipped for
                // good.
                if (!Supported(value.type)) continue;
                // Ability metadata is matched on action_id in the snapshot's action list; no match
                // leaves Icon and Category null.
                var catalogue = (snapshot.actions ?? Array.Empty<AbilityData>())
                    .FirstOrDefault(entry => entry?.id == value.action_id);
                cues.Add(new Cue
                {
                    EventId = value.id,
                    Kind = value.type,
                    ActorId = SoloActor(value.actor),
                    TargetId = SoloActor(value.target),
                    ActionId = value.action_id ?? value.status?.source_ability_id,
                    Amount = value.amount,
                    Critical = value.critical,
                    Label = value.type == "action_used" ? value.action_label : value.status?.label,
                    Dot = value.status?.dot,
                    Stat = value.status?.stat,
                    Icon = catalogue?.icon,
                    Category = catalogue?.category,
                    StatusId = value.status != null ? value.status.id : value.status_id
                });
            }
            revision = snapshot.revision;
            monsterId = foregroundMonster;
            encounterIndex = foreground;
            return cues.ToArray();
        }

        /// <summary>
        /// Follows the same cursor rules as ObserveSolo but without monster tracking: actor ids
        /// pass through, and targets resolve to their owner's id via TargetOwner, falling back to
        /// the raw target.
        /// </summary>
        public Cue[] ObserveForay(DungeonSnapshot snapshot)
        {
            if (snapshot == null || !snapshot.HasSession) { Clear(); return Array.Empty<Cue>(); }
            var events = snapshot.events ?? Array.Empty<DungeonEvent>();
            if (Baseline("foray:" + snapshot.id, snapshot.revision, events.Where(value => value != null).Select(value => value.id)))
                return Array.Empty<Cue>();
            if (snapshot.revision <= revision) return Array.Empty<Cue>();
            var cues = new List<Cue>();
            // Ids at or below eventId are filtered by Advance here rather than by the query.
            foreach (var value in events.Where(value => value != null).OrderBy(value => value.id))
            {
                if (!Advance(value.id)) continue;
                if (value.type == "encounter_started") { cues.Add(new Cue { EventId = value.id, Kind = value.type }); continue; }
                if (!Supported(value.type)) continue;
                var catalogue = (snapshot.actions ?? Array.Empty<DungeonAbility>())
                    .FirstOrDefault(entry => entry?.id == value.action_id);
                cues.Add(new Cue
                {
                    EventId = value.id,
                    Kind = value.type,
                    ActorId = value.actor,
                    TargetId = snapshot.TargetOwner(value.target, out _)?.id ?? value.target,
                    ActionId = value.action_id ?? value.status?.source_ability_id,
                    Amount = value.amount,
                    Critical = value.critical,
                    StatusId = value.status != null ? value.status.id : value.status_id,
                    Label = value.type == "action_used" ? value.action_label : value.status?.label,
                    Dot = value.status?.dot,
                    Stat = value.status?.stat,
                    Icon = catalogue?.icon,
                    Category = catalogue?.category
                });
            }
            revision = snapshot.revision;
            return cues.ToArray();
        }

        private string SoloActor(string value)
        {
            // Only "player" and "monster" are mapped; any other actor value becomes null.
            return value == "player" ? "player" : value == "monster" ? monsterId : null;
        }

        private bool Baseline(string value, int nextRevision, IEnumerable<int> identifiers)
        {
            // Returns true only when a baseline is taken, that is after Clear or on a different
            // run key, and only then is the identifier sequence evaluated.
            if (initialized && identity == value) return false;
            identity = value;
            initialized = true;
            revision = nextRevision;
            // DefaultIfEmpty keeps Max from throwing on an empty list, and the clamp stops
            // negative ids from pulling the cursor below zero.
            eventId = Math.Max(0, identifiers.DefaultIfEmpty(0).Max());
            return true;
        }

        private bool Advance(int value)
        {
            // Ids must strictly increase, so duplicates, older ids and non-positive ids are
            // rejected.
            if (value <= eventId || value <= 0) return false;
            eventId = value;
            return true;
        }

        private static bool Supported(string kind)
        {
            return kind == "action_used" ||
                kind == "damage" ||
                kind == "dot_damage" ||
                kind == "dot_consumed" ||
                kind == "reflection" ||
                kind == "health_cost" ||
                kind == "healed" ||
                kind == "revived" ||
                kind == "status_applied" ||
                kind == "status_refreshed" ||
                kind == "status_expired" ||
                kind == "defeated" ||
                kind == "boss_telegraph" ||
                kind == "boss_phase" ||
                kind == "boss_enraged";
        }

        /// <summary>
        /// Both observers call this on an invalid snapshot, and the next observation then takes a
        /// fresh baseline.
        /// </summary>
        public void Clear()
        {
            identity = monsterId = null;
            initialized = false;
            revision = eventId = encounterIndex = 0;
        }
    }
}
