/*
 * Defines the daily boss challenge, its reward descriptions and the solo commands for starting or
 * acting in a run, with completeness checks on server replies. The checks nest:
 * DailyBossData.HasEncounterDetails requires a complete reward, a set_piece reward requires a
 * complete set, and a complete set requires valid bonuses. SoloCommandData.IsValid checks that a
 * command is well formed. Matches then decides whether a returned ExpeditionSnapshot answers that
 * command.
 */
using System;
using System.Globalization;

namespace Expedition.Client.Core
{
    [Serializable]
    public sealed class SetBonusData
    {
        public int pieces;
        public string description;
        public bool active;
    }

    [Serializable]
    public sealed class SetInfoData
    {
        public string key;
        public string label;
        public string class_key;
        public string identity;
        public string specialization;
        public string appearance_prototype_key;
        public int tier;
        public int equipped_pieces;
        public int piece_total;
        public SetBonusData[] bonuses;

        /// <summary>
        /// Requires key, label and class key, a positive tier, and at least one bonus. Every bonus
        /// must be non-null, with a positive piece count and a description. Identity,
        /// specialization and the piece counts are not checked.
        /// </summary>
        public bool IsComplete =>
            !string.IsNullOrWhiteSpace(key)
            && !string.IsNullOrWhiteSpace(label)
            && !string.IsNullOrWhiteSpace(class_key)
            && tier > 0
            && bonuses != null
            && bonuses.Length > 0
            && Array.TrueForAll(bonuses, bonus =>
                bonus != null && bonus.pieces > 0 && !string.IsNullOrWhiteSpace(bonus.description));
    }

    [Serializable]
    public sealed class DailyBossRewardData
    {
        public string kind;
        public string set_id;
        public string slot;
        public string currency_key;
        public string label;
        public string appearance;
        public string prototype_key;
        public int tier;
        public int amount;
        public SetInfoData set;

        /// <summary>
        /// Token rewards need a positive amount and a currency key. Set_piece rewards need a slot
        /// and a complete set whose key equals set_id and whose tier equals this reward's tier. Any
        /// other kind fails. Example: kind "set_piece" with tier 3 and set.tier 2 is incomplete.
        /// </summary>
        public bool IsComplete =>
            tier > 0
            && !string.IsNullOrWhiteSpace(label)
            && (kind == "token"
                ? (amount > 0 && !string.IsNullOrWhiteSpace(currency_key))
                : kind == "set_piece"
                    && !string.IsNullOrWhiteSpace(slot)
                    && set != null
                    && set.IsComplete
                    && set.key == set_id
                    && set.tier == tier);
    }

    [Serializable]
    public sealed class BossAssetsData
    {
        public string background;
        public string portrait;
        public string icon;
        public string map_portrait;
    }

    [Serializable]
    public sealed class BossAbilityData
    {
        public string id;
        public string label;
        public string description;
        public string icon;
    }

    [Serializable]
    public sealed class BossIntentData
    {
        public string key;
        public string label;
        public string description;
        public int remaining;
    }

    [Serializable]
    public sealed class PendingBossRewardData
    {
        public string run_id;
        public string day;
        public int tier;
        public InventoryItemData item;
        public bool can_collect;
        /// <summary>
        /// run_id must parse as a GUID. The item's set_info must be complete and have the same tier
        /// as this pending reward.
        /// </summary>
        public bool IsComplete =>
            Guid.TryParse(run_id, out _) && tier > 0 && item != null && item.set_info != null
                && item.set_info.IsComplete && item.set_info.tier == tier;
    }
    [Serializable]
    public class DailyBossData
    {
        public string day;
        public string server_time;
        public string resets_at;
        public string boss_key;
        public string label;
        public string theme;
        public string strategy;
        public string entry_note;
        public string block_reason;
        public int character_id;
        public int tier;
        public int min_level;
        public int boss_level;
        public bool unlocked;
        public bool available;
        public bool claimed;
        public BossAssetsData assets;
        public BossAbilityData[] abilities;
        public DailyBossRewardData reward;
        public PendingBossRewardData[] pending_rewards;

        /// <summary>
        /// boss_level must be at least min_level: min 20 with boss 20 passes, boss 19 fails.
        /// resets_at must parse as a date, with a missing offset read as UTC. The reward must be
        /// complete and match the challenge tier, and every ability needs an id, label and
        /// description. Assets, pending rewards and the availability flags are not checked.
        /// </summary>
        public bool HasEncounterDetails =>
            tier > 0
            && min_level > 0
            && boss_level >= min_level
            && !string.IsNullOrWhiteSpace(boss_key)
            && !string.IsNullOrWhiteSpace(label)
            && !string.IsNullOrWhiteSpace(strategy)
            && DateTimeOffset.TryParse(
                resets_at,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out _
            )
            && reward != null
            && reward.IsComplete
            && reward.tier == tier
            && abilities != null
            && abilities.Length > 0
            && Array.TrueForAll(abilities, ability =>
                ability != null
                && !string.IsNullOrWhiteSpace(ability.id)
                && !string.IsNullOrWhiteSpace(ability.label)
                && !string.IsNullOrWhiteSpace(ability.description));
    }

    [Serializable]
    public sealed class DailyBossResponse : ApiEnvelope
    {
        public DailyBossData daily_boss;
    }

    [Serializable]
    public sealed class DailyBossStartRequest
    {
        public int      tier;
        public string   request_id;
    }

    [Serializable]
    public sealed class BossCompletionData
    {
        public int              tier;
        public string           day;
        public string           boss_key;
        public string           run_id;
        public bool             delivery_pending;
        public DailyBossRewardData reward;
    }

    [Serializable]
    public sealed class SoloCommandData
    {
        public string kind;
        public string request_id;
        public string run_id;
        public string action_id;
        public int character_id;
        public int tier;
        public int revision;

        /// <summary>
        /// Every command needs a positive character id and a GUID request id. boss_start also needs
        /// a positive tier. An action needs a GUID run id, a positive revision and an action id.
        /// Unknown kinds are invalid.
        /// </summary>
        public bool IsValid =>
            character_id > 0
            && Guid.TryParse(request_id, out _)
            && kind switch
            {
                "boss_start" => tier > 0,
                "action" => Guid.TryParse(run_id, out _) && revision > 0
                    && !string.IsNullOrWhiteSpace(action_id),
                _ => false
            };

        /// <summary>
        /// Snapshots without a GUID run_id never match. A boss_start is answered by any daily_boss
        /// snapshot of the same tier, and the command's run_id is not compared. Other kinds need
        /// the same run id and a strictly higher revision: sent 4 matches snapshot revision 5 but
        /// not 4.
        /// </summary>
        public bool Matches(ExpeditionSnapshot snapshot)
        {
            if (snapshot == null || !Guid.TryParse(snapshot.run_id, out _)) return false;
            return kind switch
            {
                "boss_start" => snapshot.activity_kind == "daily_boss"
                    && snapshot.daily_boss?.tier == tier,
                _ => snapshot.run_id == run_id && snapshot.revision > revision
            };
        }
    }
}
