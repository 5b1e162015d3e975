/*
 * Serializable ability-book data exchanged with the server, plus a consistency check on it.
 * IsComplete rejects any book whose fields contradict each other: point totals, slot limits, and
 * the cross-references between specializations, abilities, talent choices and the equipped and
 * unlocked id lists. Its final step runs MeetsTalentRequirements on the book's own talents. That
 * method is public and accepts any list of talent keys, where each repeat of a key counts as one
 * rank.
 */
using System;
using System.Linq;

namespace Expedition.Client.Core
{
    [Serializable]
    public sealed class AbilityBookResponse : ApiEnvelope
    {
        public AbilityBookData book;
    }

    [Serializable]
    public sealed class AbilityBookData
    {
        public int character_id;
        public string class_key;
        public int revision;
        public int content_version;
        public string specialization;
        public string[] equipped;
        public string[] talents;
        public string[] legacy_talents;
        public int legacy_point_floor;
        public string[] unlocked;
        public int points_earned;
        public int points_remaining;
        public int respec_cost;
        public AbilitySlotLimitsData ability_slots;
        public int next_point_level;
        public bool can_modify;
        public string modification_block_reason;
        public SpecializationData[] specializations;
        public AbilityBookEntryData[] abilities;
        public TalentChoiceData[] talent_choices;

        /// <summary>
        /// Returns false as soon as one rule breaks. Passing needs every array present, exactly two
        /// distinctly keyed specializations with the current one among them, and points_remaining
        /// equal to points_earned minus the number of talent keys. For example, 5 points earned
        /// with 3 keys requires 2 remaining.
        /// </summary>
        public bool IsComplete
        {
            get
            {
                // content_version must be exactly 4, and each slot category must allow at least
                // one ability.
                if (character_id <= 0 || revision < 1 || content_version != 4 ||
                    string.IsNullOrEmpty(class_key) || equipped == null || talents == null ||
                    unlocked == null || specializations == null ||
                    legacy_talents == null || legacy_point_floor < 0 ||
                    specializations.Length != 2 || abilities == null ||
                    talent_choices == null || ability_slots == null ||
                    ability_slots.attack < 1 || ability_slots.utility < 1 ||
                    points_earned < 0 ||
                    points_remaining != points_earned - talents.Length ||
                    points_remaining < 0 || respec_cost < 0 || next_point_level < 0 ||
                    specializations.Any(value =>
                        value == null || string.IsNullOrEmpty(value.key) ||
                        value.class_key != class_key ||
                        string.IsNullOrEmpty(value.label) || value.abilities == null) ||
                    specializations.Select(value => value.key).Distinct().Count() != specializations.Length ||
                    !specializations.Any(value => value.key == specialization) ||
                    abilities.Any(value =>
                    {
                        // Basic abilities have no specialization, are always unlocked, are never
                        // equipped and carry both descriptions. Other abilities must name a listed
                        // specialization. The unlock kind is starter or foray_victories, and the
                        // latter needs a foray key and a count of at least 1. Each ability's
                        // unlocked and equipped flags must match the book's id arrays.
                        return value == null || string.IsNullOrEmpty(value.id) ||
                            value.class_key != class_key ||
                            (value.basic &&
                             (!string.IsNullOrEmpty(value.specialization) || !value.unlocked ||
                              value.equipped || string.IsNullOrWhiteSpace(value.base_description) ||
                              string.IsNullOrWhiteSpace(value.build_description))) ||
                            (!value.basic && !specializations.Any(spec =>
                                spec.key == value.specialization)) ||
                            (value.category != "attack" && value.category != "utility") ||
                            value.unlock == null ||
                            (value.unlock.kind != "starter" &&
                             value.unlock.kind != "foray_victories") ||
                            (value.unlock.kind == "foray_victories" &&
                             (string.IsNullOrEmpty(value.unlock.foray_key) ||
                              value.unlock.count < 1)) ||
                            value.unlocked != unlocked.Contains(value.id) ||
                            value.equipped != equipped.Contains(value.id);
                    }) ||
                    abilities.Select(value => value.id).Distinct().Count() != abilities.Length ||
                    abilities.Count(value => value.basic) != 4 ||
                    abilities.Count(value => value.basic && value.category == "attack") != 2 ||
                    abilities.Count(value => value.basic && value.category == "utility") != 2 ||
                    specializations.Any(spec => spec.abilities.Any(id =>
                        !abilities.Any(value =>
                            value.id == id && !value.basic &&
                            value.specialization == spec.key))) ||
                    talent_choices.Any(value =>
                        value == null || string.IsNullOrEmpty(value.key) ||
                        !specializations.Any(spec => spec.key == value.specialization) ||
                        value.row < 0 || value.row > 7 ||
                        value.max_rank < 1 || value.max_rank > 5 ||
                        value.required_previous_points < 0 ||
                        (value.row == 0) != (value.required_previous_points == 0) ||
                        value.rank != talents.Count(key => key == value.key) ||
                        value.selected != (value.rank > 0)) ||
                    talent_choices.Select(value => value.key).Distinct().Count() != talent_choices.Length ||
                    equipped.Distinct().Count() != equipped.Length ||
                    unlocked.Any(id => !abilities.Any(value => value.id == id)) ||
                    equipped.Any(id => !abilities.Any(value => value.id == id && !value.basic && value.unlocked)) ||
                    abilities.Count(value => value.equipped && value.category == "attack") > ability_slots.attack ||
                    abilities.Count(value => value.equipped && value.category == "utility") > ability_slots.utility ||
                    legacy_talents.Distinct().Count() != legacy_talents.Length ||
                    legacy_talents.Any(key => !talents.Contains(key)) ||
                    !MeetsTalentRequirements(talents))
                {
                    return false;
                }

                // Even a consistent book fails when it cannot be modified and gives no reason for
                // the block.
                return can_modify || !string.IsNullOrEmpty(modification_block_reason);
            }
        }

        /// <summary>
        /// Each occurrence of a key in selection is one rank of that talent.
        /// </summary>
        public bool MeetsTalentRequirements(System.Collections.Generic.IEnumerable<string> selection)
        {
            var ranks = selection.ToArray();
            // Any unknown key fails at once. This reads talent_choices and legacy_talents without
            // null checks, which IsComplete has already done by the time it calls here.
            if (ranks.Any(key => !talent_choices.Any(value => value.key == key)))
            {
                return false;
            }

            foreach (var value in talent_choices)
            {
                var rank = ranks.Count(key => key == value.key);
                if (rank > value.max_rank)
                {
                    return false;
                }
                // Row-0 talents have no prerequisite. IsComplete also requires their
                // required_previous_points to be 0.
                if (rank == 0 || value.row == 0)
                {
                    continue;
                }
                // The first rank of a legacy talent skips the row gate. A second rank is checked
                // like any other.
                if (rank == 1 && legacy_talents.Contains(value.key))
                {
                    continue;
                }

                // Counts every rank spent in the same specialization's previous row. For example,
                // a row-2 talent needing 3 points passes with the ranks A, A, B, where A and B are
                // row-1 talents of that specialization.
                var priorPoints = ranks.Count(key =>
                    talent_choices.Any(other =>
                        other.key == key && other.specialization == value.specialization &&
                        other.row == value.row - 1));
                if (priorPoints < value.required_previous_points)
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Caps on equipped abilities per category. IsComplete requires each cap to be at least 1, and
    /// only unlocked non-basic abilities may be equipped.
    /// </summary>
    [Serializable]
    public sealed class AbilitySlotLimitsData
    {
        public int attack;
        public int utility;
    }

    [Serializable]
    public sealed class SpecializationData
    {
        public string key;
        public string class_key;
        public string label;
        public string description;
        public string[] abilities;
    }

    [Serializable]
    public sealed class AbilityBookEntryData : AbilityData
    {
        public string class_key;
        public string specialization;
        public string synergy;
        public bool basic;
        public string base_description;
        public string build_description;
        public bool unlocked;
        public bool equipped;
        public int victories;
        public AbilityUnlockSourceData unlock;
    }

    [Serializable]
    public sealed class AbilityUnlockSourceData
    {
        public string kind;
        public string foray_key;
        public string label;
        public int count;
    }

    /// <summary>
    /// rank and selected are derived values. IsComplete requires rank to equal the number of times
    /// the key appears in talents, and selected to be true exactly when rank is above 0. row must
    /// be 0 to 7 and max_rank 1 to 5.
    /// </summary>
    [Serializable]
    public sealed class TalentChoiceData
    {
        public string key;
        public string specialization;
        public string label;
        public string description;
        public bool selected;
        public int rank;
        public int max_rank;
        public int row;
        public int required_previous_points;
    }

    [Serializable]
    public sealed class AbilityBookRequest
    {
        public string specialization;
        public string[] equipped;
        public string[] talents;
        public int expected_revision;
        public string request_id;
    }
}
