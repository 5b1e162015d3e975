/*
 * Describes the group dungeon state the server sends and answers targeting questions against it.
 * DungeonSnapshot holds the actors, their breakable parts and the available abilities.
 * DungeonAbility checks a chosen target id through the snapshot's TargetOwner, which maps either
 * an actor id or a boss part id back to the actor that owns it. Normalize reduces each received
 * snapshot to either a live session or null. DungeonRequest carries a revision along with the
 * chosen action, target and ready flag.
 */
using System;

namespace Expedition.Client.Core
{
    [Serializable]
    public class DungeonDefinition
    {
        public string key;
        public string label;
        public string description;
        public string zone_key;
        public int level;
        public int min_level;
        public int recommended_level;
        public int boss_level;
        public int encounter_count;
    }

    [Serializable]
    public class DungeonMember
    {
        public int character_id;
        public int level;
        public string name;
        public string class_key;
        public bool ready;
    }

    [Serializable]
    public class DungeonActor
    {
        public string id;
        public string team;
        public string key;
        public string name;
        public string class_key;
        public string intent;
        public int character_id;
        public int level;
        public int hp;
        public int max_hp;
        public float defense_mitigation;
        public bool is_boss;
        public bool departed;
        public WeaponAppearance weapon_appearance;
        public StatusData[] statuses;
        public DungeonPart[] parts;

        /// <summary>
        /// True only for enemy bosses with at least one part that has a non-empty id. TargetOwner
        /// searches parts only on actors where this holds, so parts on players or ordinary enemies
        /// never resolve as targets.
        /// </summary>
        public bool HasEquipmentParts =>
            team == "enemy" && is_boss && parts != null && Array.Exists(parts, part =>
                part != null && !string.IsNullOrEmpty(part.id));
    }

    [Serializable]
    public class DungeonPart
    {
        public string id;
        public string name;
        public string kind;
        public int hp;
        public int max_hp;
        public bool broken;

        /// <summary>
        /// A part is intact only when it is not flagged broken and still has hp above zero. A part
        /// at 0 hp with broken still false is treated as not intact.
        /// </summary>
        public bool IsIntact => !broken && hp > 0;
    }

    [Serializable]
    public class DungeonAbility : AbilityData
    {
        public string target;
        public bool can_target_ally;

        /// <summary>
        /// Checks the actor only. Null, dead or departed candidates are rejected first. An
        /// ally-targeting ability then accepts any living player actor, including the caster. A
        /// "self" ability accepts only the caster, matched by id, and every other ability accepts
        /// only enemies. When can_target_ally and a "self" target are both set, the ally rule wins.
        /// </summary>
        public bool AcceptsTarget(DungeonActor caster, DungeonActor candidate)
        {
            if (candidate == null || candidate.hp <= 0 || candidate.departed) return false;
            if (can_target_ally) return candidate.team == "player";
            if (target == "self") return candidate.id == caster?.id;
            return candidate.team == "enemy";
        }

        public bool AcceptsTargetId(
            DungeonSnapshot dungeon,
            DungeonActor caster,
            string targetId
        )
        {
            // Part is set only when targetId named a boss part rather than an actor.
            var owner = dungeon.TargetOwner(targetId, out var part);
            // A part id is accepted only for enemy-targeting abilities and only while the part is
            // intact, so ally or self abilities can never land on a part, and a broken part cannot
            // be picked again.
            return AcceptsTarget(caster, owner) &&
                (part == null || (!can_target_ally && target != "self" && part.IsIntact));
        }

        /// <summary>
        /// Falls back to the caster's own id when the selection is rejected but the caster itself
        /// is acceptable. Example: a "self" ability with an enemy selected returns caster.id, while
        /// an enemy-only ability with a dead target selected returns null. A null caster also
        /// yields null.
        /// </summary>
        public string ResolveTargetId(DungeonSnapshot dungeon, DungeonActor caster, string selectedId)
        {
            if (AcceptsTargetId(dungeon, caster, selectedId)) return selectedId;
            return AcceptsTarget(caster, caster) ? caster.id : null;
        }

        /// <summary>
        /// Actor-level counterpart of ResolveTargetId for callers that already hold actor objects;
        /// parts are not considered here.
        /// </summary>
        public DungeonActor ResolveTarget(DungeonActor caster, DungeonActor selected)
        {
            if (AcceptsTarget(caster, selected)) return selected;
            return AcceptsTarget(caster, caster) ? caster : null;
        }
    }

    [Serializable]
    public class DungeonEvent
    {
        public int id;
        public string type;
        public string actor;
        public string target;
        public string text;
        public string action_id;
        public string action_label;
        public string status_id;
        public int amount;
        public bool critical;
        public StatusData status;
    }

    [Serializable]
    public class DungeonSnapshot
    {
        public int id;
        public int revision;
        public int level;
        public int min_level;
        public int host_character_id;
        public int encounter_index;
        public int encounter_count;
        public int round;
        public string phase;
        public string dungeon_key;
        public string label;
        public string zone_key;
        public string turn_actor_id;
        public string outcome;
        public double turn_deadline;
        public string[] turn_order;
        public CombatTurnMarker[] turn_progress;
        public DungeonMember[] members;
        public DungeonActor[] actors;
        public DungeonAbility[] actions;
        public DungeonEvent[] events;
        public ExpeditionResultData result;

        /// <summary>
        /// A snapshot counts as a live session only with a positive id and revision and one of the
        /// three listed phases; any other phase value fails.
        /// </summary>
        public bool HasSession => id > 0
            && revision > 0
            && (phase == "lobby" || phase == "player_turn" || phase == "completed");

        /// <summary>
        /// Turns a null reply, or one that fails HasSession, into null, so callers handle "no
        /// dungeon" and "unusable reply" the same way.
        /// </summary>
        public static DungeonSnapshot Normalize(DungeonSnapshot snapshot)
        {
            return snapshot != null && snapshot.HasSession ? snapshot : null;
        }

        public bool IsLobby => phase == "lobby";
        public bool IsCompleted => phase == "completed";
        /// <summary>
        /// True when at least one listed ability has can_target_ally set; null abilities are
        /// skipped, and a null array gives false.
        /// </summary>
        public bool AllowsAllyTargeting =>
            actions != null && Array.Exists(actions, action => action != null && action.can_target_ally);

        /// <summary>
        /// Linear search returning the first actor whose id matches; null entries are skipped, and
        /// a missing array gives null.
        /// </summary>
        public DungeonActor Actor(string actorId)
        {
            if (actors != null)
                foreach (var actor in actors)
                    if (actor != null && actor.id == actorId) return actor;
            return null;
        }

        /// <summary>
        /// Actor ids are checked before part ids, so an actor wins if a part shares its id. Only
        /// actors passing HasEquipmentParts have their parts searched, which also guarantees parts
        /// is non-null in the inner loop. A null or empty id returns null with part left null.
        /// </summary>
        public DungeonActor TargetOwner(string targetId, out DungeonPart part)
        {
            part = null;
            if (string.IsNullOrEmpty(targetId)) return null;
            var actor = Actor(targetId);
            if (actor != null) return actor;
            foreach (var candidate in actors ?? Array.Empty<DungeonActor>())
            {
                if (candidate?.HasEquipmentParts != true) continue;
                foreach (var candidatePart in candidate.parts)
                    if (candidatePart?.id == targetId)
                    {
                        part = candidatePart;
                        return candidate;
                    }
            }
            return null;
        }

        public string TargetName(string targetId)
        {
            var actor = TargetOwner(targetId, out var part);
            // Prefers the part's name when the id named a part, otherwise the owner's name, or
            // null when nothing matched.
            return part?.name ?? actor?.name;
        }

        public bool IsSelectableTarget(string targetId, bool allowAllies)
        {
            // Unlike DungeonAbility.AcceptsTarget, this ignores ability rules. Enemies always
            // pass, players pass only when allowAllies is true, and a part target must also be
            // intact.
            var actor = TargetOwner(targetId, out var part);
            return actor != null
                && actor.hp > 0
                && !actor.departed
                && (actor.team == "enemy" || (allowAllies && actor.team == "player"))
                && (part == null || part.IsIntact);
        }

        /// <summary>
        /// Returns only a player-team actor for the character id; enemy actors with the same
        /// character_id are ignored.
        /// </summary>
        public DungeonActor Player(int characterId)
        {
            if (actors != null)
                foreach (var actor in actors)
                    if (actor != null && actor.team == "player" && actor.character_id == characterId) return actor;
            return null;
        }
    }

    [Serializable] public class DungeonsResponse : ApiEnvelope { public DungeonDefinition[] dungeons; }
    [Serializable] public class DungeonLobbiesResponse : ApiEnvelope { public DungeonSnapshot[] lobbies; }
    [Serializable] public class DungeonResponse : ApiEnvelope { public DungeonSnapshot dungeon; }

    [Serializable]
    public class DungeonRequest
    {
        public int character_id;
        public int revision;
        public string dungeon_key;
        public string action_id;
        public string target_id;
        public bool ready;
    }
}
