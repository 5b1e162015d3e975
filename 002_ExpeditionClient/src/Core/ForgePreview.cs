/*
 * Holds forge preview and attempt data parsed from server responses, and decides whether each
 * record is consistent enough to show or apply. The preview check separates an upgradable item,
 * which must offer exactly the next level with a positive cost and a gearscore gain, from one at
 * its cap, which must carry no target, chance or cost but a reason. The attempt check ties a
 * result to the request that produced it. The response types extend ApiEnvelope, so one body
 * yields both the success flag and the payload.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Expedition.Client.Core
{
    [Serializable]
    public sealed class ForgeCostData
    {
        public int gold;
        public bool IsComplete => gold > 0;
    }

    [Serializable]
    public sealed class ForgeWeaponData
    {
        public float minimum;
        public float maximum;
        public float power;
        public SpecializationAffixData affix;
        /// <summary>
        /// Needs a positive minimum no larger than the maximum and positive power; a NaN in any of
        /// them makes this false.
        /// </summary>
        public bool HasDamage => minimum > 0 && maximum >= minimum && power > 0;
        public bool HasAffix => !string.IsNullOrEmpty(affix?.id);
    }

    [Serializable]
    public sealed class ForgePreviewData
    {
        public int character_id;
        public int item_id;
        public bool eligible;
        public string reason;
        public int current_upgrade;
        public int target_upgrade;
        public int maximum_upgrade;
        public float success_chance;
        public ForgeCostData cost;
        public ItemStatsData current_stats;
        public ItemStatsData target_stats;
        public ItemStatsData stat_change;
        public float current_gearscore;
        public float target_gearscore;
        public ForgeWeaponData current_weapon;
        public ForgeWeaponData target_weapon;
        public bool affordable;
        public long gold_available;
        public bool can_modify;
        public string modification_block_reason;
        /// <summary>
        /// For example, an eligible item at level 3 of 10 must target 4, with a chance in (0, 1]
        /// and a target gearscore above the current one. An ineligible preview passes only at the
        /// cap, with target 0, zero chance and no gold cost. A weapon may not gain or lose damage
        /// across the upgrade.
        /// </summary>
        public bool IsComplete => character_id > 0 && item_id > 0
            && maximum_upgrade > 0 && current_upgrade >= 0 && current_upgrade <= maximum_upgrade
            && ValidStats(current_stats) && Finite(current_gearscore) && current_gearscore > 0 && gold_available >= 0
            && (can_modify || !string.IsNullOrEmpty(modification_block_reason)) && ValidWeapon(current_weapon)
            && (eligible
                ? current_upgrade < maximum_upgrade && target_upgrade == current_upgrade + 1
                    && Finite(success_chance) && success_chance > 0 && success_chance <= 1
                    && cost != null && cost.IsComplete && ValidStats(target_stats)
                    && stat_change != null && Finite(target_gearscore) && target_gearscore > current_gearscore
                    && ValidWeapon(target_weapon) && (current_weapon?.HasDamage == true) == (target_weapon?.HasDamage == true)
                : current_upgrade == maximum_upgrade && target_upgrade == 0 && success_chance == 0 && (cost == null || cost.gold == 0)
                    && !string.IsNullOrEmpty(reason));
        internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// hp is an int, so only its sign is checked; the five float stats must also be finite.
        /// </summary>
        internal static bool ValidStats(ItemStatsData value) =>
            value != null && value.hp >= 0 && new[] { value.atk, value.def, value.spd, value.crit, value.crit_damage }.All(number => Finite(number) && number >= 0);
        /// <summary>
        /// Accepts no weapon data, an all-zero block without an affix, or finite damage whose
        /// optional affix has a label and a finite, non-negative strength.
        /// </summary>
        private static bool ValidWeapon(ForgeWeaponData value) =>
            value == null || (value.minimum == 0 && value.maximum == 0 && value.power == 0 && !value.HasAffix) ||
            (Finite(value.minimum) && Finite(value.maximum) && Finite(value.power) && value.HasDamage &&
             (!value.HasAffix || (!string.IsNullOrEmpty(value.affix.label) && Finite(value.affix.strength) && value.affix.strength >= 0)));
    }

    [Serializable]
    public sealed class ForgeAttemptData
    {
        public int item_id;
        public string request_id;
        public bool succeeded;
        public int current_upgrade;
        public int new_upgrade;
        public ForgeCostData cost;
        public ItemStatsData stats;
        public float gearscore;
        /// <summary>
        /// The result must echo the request id and expected level, and the new level is one higher
        /// on success and unchanged on failure, so expected 4 gives 5 or 4. A positive cost is
        /// required either way, and gearscore may be zero.
        /// </summary>
        public bool Matches(ForgeAttemptRequest request, int itemId) => request != null
            && item_id == itemId && request_id == request.request_id
            && current_upgrade == request.expected_upgrade && new_upgrade == current_upgrade + (succeeded ? 1 : 0)
            && cost != null && cost.IsComplete && ForgePreviewData.ValidStats(stats) && ForgePreviewData.Finite(gearscore) && gearscore >= 0;
    }

    [Serializable]
    public sealed class ForgePreviewResponse : ApiEnvelope
    {
        public ForgePreviewData preview;
    }

    [Serializable]
    public sealed class ForgeAttemptResponse : ApiEnvelope
    {
        public ForgeAttemptData result;
    }

    [Serializable]
    public sealed class ForgeAttemptRequest
    {
        public int expected_upgrade;
        /// <summary>
        /// Echoed in the attempt result, where Matches compares it with this request.
        /// </summary>
        public string request_id;
    }
}
