/*
 * Holds the general request and response shapes for accounts, characters, inventory, leaderboards
 * and solo expeditions. Unity JsonUtility reads and writes public fields by name, so field names
 * match the JSON keys exactly. Responses derive from ApiEnvelope and add their payload fields.
 * ExpeditionSnapshot is the state that SoloCommandData.Matches compares a sent command against.
 */
using System;

namespace Expedition.Client.Core
{
    [Serializable]
    public class CombatTurnMarker
    {
        public string actor_id;
        public float progress;
        public float speed;
        public int turn_count;
    }

    [Serializable]
    public class ExpeditionSnapshot
    {
        public string run_id;
        public string activity_kind;
        /// <summary>
        /// SoloCommandData.Matches reads this together with activity_kind: a boss_start is answered
        /// only when daily_boss is present with the same tier.
        /// </summary>
        public DailyBossData daily_boss;
        /// <summary>
        /// A snapshot answers an action command only when this revision is strictly greater than
        /// the one the command carried.
        /// </summary>
        public int    revision;
        public int    encounter_index;
        public int    encounter_count;
        public string zone_key;
        public string zone;
        public string phase;
        public CombatantData player;
        public string[] turn_order;
        public CombatTurnMarker[] turn_progress;
        public CombatantData monster;
        public StatusData[]   player_statuses;
        public StatusData[]   monster_statuses;
        public AbilityData[]  actions;
        public CombatEventData[] events;
        public ExpeditionResultData result;

        /// <summary>
        /// Case-insensitive, unlike DungeonSnapshot.IsCompleted, so "Completed" also counts; a null
        /// phase gives false.
        /// </summary>
        public bool IsCompleted => string.Equals(phase, "completed", StringComparison.OrdinalIgnoreCase);
    }

    [Serializable] public class MeResponse          : ApiEnvelope { public AccountData account; }
    [Serializable] public class LoginResponse       : ApiEnvelope { public string token; public AccountData account; }
    [Serializable] public class RegisterResponse    : ApiEnvelope { public string message; public string dev_verification_token; public AccountData account; }
    [Serializable] public class CharactersResponse  : ApiEnvelope { public CharacterData[] characters; public int max_slots; }
    [Serializable] public class CharacterResponse   : ApiEnvelope { public CharacterData character; public CharacterStateData state; }
    [Serializable] public class SellItemResponse    : ApiEnvelope { public CharacterData character; public InventoryItemData item; public CharacterStateData state; }
    [Serializable] public class InventoryResponse   : ApiEnvelope { public InventoryItemData[] inventory; public int capacity; public int used_slots; }
    /// <summary>
    /// Same item, capacity and used_slots fields as InventoryResponse, but without the envelope, so
    /// it can nest inside CharacterStateData.
    /// </summary>
    [Serializable] public class CharacterInventoryData { public InventoryItemData[] items; public int capacity; public int used_slots; }
    /// <summary>
    /// The bundled character state returned by CharacterResponse, SellItemResponse and
    /// CharacterStateResponse.
    /// </summary>
    [Serializable]
    public class CharacterStateData
    {
        public CharacterData character;
        public EquipmentData equipment;
        public DamageRangeData weapon_damage;
        public CharacterInventoryData inventory;
    }
    [Serializable] public class CharacterStateResponse : ApiEnvelope { public CharacterStateData state; }
    [Serializable]
    public class LeaderboardEntryData
    {
        public int rank;
        public int character_id;
        public string portrait_key;
        public string name;
        public string class_key;
        public string class_label;
        public int level;
        public float gearscore;
    }
    [Serializable]
    public class LeaderboardResponse : ApiEnvelope
    {
        public string mode;
        public LeaderboardEntryData[] entries;
    }
    /// <summary>
    /// Another character's public view: the leaderboard fields plus stats, equipment and weapon
    /// damage, with no inventory.
    /// </summary>
    [Serializable]
    public class PublicCharacterData
    {
        public int character_id;
        public string portrait_key;
        public string name;
        public string class_key;
        public string class_label;
        public int level;
        public float gearscore;
        public ItemStatsData stats;
        public EquipmentData equipment;
        public DamageRangeData weapon_damage;
    }
    [Serializable]
    public class PublicCharacterResponse : ApiEnvelope { public PublicCharacterData character; }
    [Serializable] public class ExpeditionResponse  : ApiEnvelope { public ExpeditionSnapshot expedition; }

    // request bodies (sent as JSON)
    [Serializable] public class LoginRequest        { public string username; public string password; }
    [Serializable] public class RegisterRequest     { public string username; public string email; public string password; }
    [Serializable] public class CreateCharacterRequest { public string name; public string class_key; }
    [Serializable] public class StartExpeditionRequest { public string zone_key; }
    /// <summary>
    /// Carries the same run id, request id, revision and action id that SoloCommandData.IsValid
    /// requires for an action command.
    /// </summary>
    [Serializable] public class CombatActionRequest {
        public string action_id;
        public string run_id;
        public string request_id;
        public int revision;
    }
    [Serializable] public class EquipItemRequest   { public int inventory_id; }
    [Serializable] public class UnequipItemRequest { public string slot; }
    [Serializable] public class DeleteCharacterRequest { public string confirmation_name; }
    [Serializable] public class DeleteCharacterResponse : ApiEnvelope { public int deleted_character_id; }
}
