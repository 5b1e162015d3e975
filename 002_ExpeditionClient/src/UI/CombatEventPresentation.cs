/*
 * Turns one combat event into a readable battle-log sentence. The acting side is resolved first.
 * The event type then picks a UiText template with a built-in English default and fills in
 * amounts, labels and names. Missing or blank labels fall back through First to generic wording,
 * so every case returns a complete sentence. An unknown type gives a generic line and a null event
 * gives an empty string.
 */
using Expedition.Client.Core;

namespace Expedition.Client.UI
{
    public static class CombatEventPresentation
    {
        public static string Format(CombatEventData combatEvent)
        {
            if (combatEvent == null) return string.Empty;
            // "player" always reads as "You". Any other actor uses its own label, then the monster
            // name, then "The enemy". For example, a blank actor_label with monster_name "Cave
            // Goblin" gives "Cave Goblin".
            string actor = combatEvent.actor == "player"
                ? UiText.Get("combat.actor.you", "You")
                : First(combatEvent.actor_label, combatEvent.monster_name, UiText.Get("combat.actor.enemy", "The enemy"));
            switch (combatEvent.type)
            {
                // Boss lines name the prepared action, falling back to generic wording such as "a
                // dangerous attack" when action_label is blank.
                case "boss_telegraph":
                    return UiText.Get("combat.event.telegraph", "{0} prepares {1}.", actor,
                        First(combatEvent.action_label, null, UiText.Get("combat.action.dangerous", "a dangerous attack")));
                case "boss_waiting":
                    return UiText.Get("combat.event.waiting", "{0} continues preparing {1}.", actor,
                        First(combatEvent.action_label, null, UiText.Get("combat.action.attack", "an attack")));
                case "boss_phase":
                    // The phase line uses the event's own label as the whole sentence, with a
                    // period added.
                    return UiText.Get("combat.event.phase", "{0}.", First(combatEvent.label, null, UiText.Get("combat.event.phase_fallback", "The enemy changes its pattern")));
                case "boss_recovery_prevented":
                    return UiText.Get("combat.event.recovery_prevented", "Ongoing damage prevents the enemy recovery.");
                case "boss_effect_prevented":
                    return UiText.Get("combat.event.effect_prevented", "Your protection prevents an additional effect of {0}.",
                        First(combatEvent.action_label, null, UiText.Get("combat.action.enemy_attack", "the enemy attack")));
                // Set lines use second-person wording for the player and the resolved actor name
                // otherwise. For example, actor label "Warden" with amount 12 gives "Warden's set
                // echoes 12 damage to another foe."
                case "set_echo":
                    return combatEvent.actor == "player"
                        ? UiText.Get("combat.event.your_set_echo", "Your set echoes {0} damage to another foe.", combatEvent.amount)
                        : UiText.Get("combat.event.enemy_set_echo", "{0}'s set echoes {1} damage to another foe.", actor, combatEvent.amount);
                case "set_spread":
                    return combatEvent.actor == "player"
                        ? UiText.Get("combat.event.your_set_spread", "Your set spreads an ongoing effect to another foe.")
                        : UiText.Get("combat.event.enemy_set_spread", "{0}'s set spreads an ongoing effect to another foe.", actor);
                case "set_followup":
                    return UiText.Get("combat.event.set_followup", "The Speed set triggers a follow-up hit.");
                case "set_bleed_tick":
                    return UiText.Get("combat.event.set_bleed_tick", "The Berserker set triggers an extra Bleed tick.");
                case "shield_absorbed":
                    return UiText.Get("combat.event.shield_absorbed", "A shield absorbs {0} damage.", combatEvent.amount);
                case "shield_broken":
                    return UiText.Get("combat.event.shield_broken", "A shield breaks.");
                case "action_used":
                    return UiText.Get("combat.event.action", "{0} used {1}.", actor,
                        First(combatEvent.action_label, null, UiText.Get("combat.action.ability", "an ability")));
                case "damage":
                    return UiText.Get("combat.event.damage", "{0} dealt {1} damage.", actor, combatEvent.amount);
                // Ongoing-damage lines name the dot as stored, or "A status" when it is blank. For
                // example, dot "poison" with amount 4 gives "poison deals 4 damage."
                case "dot_damage":
                    return UiText.Get("combat.event.dot_damage", "{0} deals {1} damage.",
                        First(combatEvent.dot, null, UiText.Get("combat.status.fallback", "A status")), combatEvent.amount);
                case "dot_consumed":
                    return UiText.Get("combat.event.dot_consumed", "{0} is consumed for {1} damage.",
                        First(combatEvent.dot, null, UiText.Get("combat.status.fallback", "A status")), combatEvent.amount);
                case "reflection":
                    return UiText.Get("combat.event.reflection", "{0} damage is reflected back.", combatEvent.amount);
                case "health_cost":
                    return UiText.Get("combat.event.health_cost", "{0} spent {1} HP.", actor, combatEvent.amount);
                // Healing and defeat lines depend on the target rather than the actor. Target
                // "player" gives the second-person line and any other target gives the enemy line.
                case "healed":
                    return combatEvent.target == "player"
                        ? UiText.Get("combat.event.player_healed", "You recover {0} HP.", combatEvent.amount)
                        : UiText.Get("combat.event.enemy_healed", "The enemy recovers {0} HP.", combatEvent.amount);
                case "status_refreshed":
                    // Status lines use the nested status label whenever a status object is
                    // present, and "A status" only when it is null.
                    return UiText.Get("combat.event.status_refreshed", "{0} is refreshed.",
                        combatEvent.status != null ? combatEvent.status.label : UiText.Get("combat.status.fallback", "A status"));
                case "critical":
                    return UiText.Get("combat.event.critical", "A critical hit lands!");
                case "status_applied":
                    return UiText.Get("combat.event.status_applied", "{0} takes hold.",
                        combatEvent.status != null ? combatEvent.status.label : UiText.Get("combat.status.fallback", "A status"));
                case "status_expired":
                    // Only this exact combination of action id, target and status id gets the
                    // mark-consumed wording. Every other expiry gets the generic line.
                    return combatEvent.action_id == "event_horizon" && combatEvent.target == "player" && combatEvent.status_id == "monster:eclipse_mark"
                        ? UiText.Get("combat.event.mark_consumed", "{0} consumes your {1}.",
                            First(combatEvent.action_label, null, UiText.Get("combat.action.event_horizon", "Event Horizon")),
                            First(combatEvent.label, null, UiText.Get("combat.status.mark", "Mark")))
                        : UiText.Get("combat.event.status_expired", "A status fades away.");
                case "defeated":
                    return combatEvent.target == "player"
                        ? UiText.Get("combat.event.player_defeated", "You are defeated.")
                        : UiText.Get("combat.event.enemy_defeated", "The enemy is defeated.");
                case "encounter_started":
                    return UiText.Get("combat.event.encounter", "{0} enters the fray.",
                        First(combatEvent.monster_name, null, UiText.Get("combat.actor.new_foe", "A new foe")));
                case "expedition_completed":
                    return UiText.Get("combat.event.completed", "The expedition is complete.");
                // Unrecognised types still produce a line rather than an empty string.
                default:
                    return UiText.Get("combat.event.fallback", "The battle shifts.");
            }
        }

        /// <summary>
        /// Returns the first argument that has non-whitespace text, then the second, then the
        /// fallback. For example, ("  ", null, "The enemy") gives "The enemy". Callers pass null as
        /// the second argument when there is only one candidate.
        /// </summary>
        private static string First(string first, string second, string fallback)
        {
            return string.IsNullOrWhiteSpace(first) ? (string.IsNullOrWhiteSpace(second) ? fallback : second) : first;
        }
    }
}
