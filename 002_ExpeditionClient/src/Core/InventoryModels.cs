/*
 * Serializable snake_case data for characters, equipment, items and their rolls, combat
 * participants, statuses, abilities, combat events and expedition results. The classes mostly
 * reference one another by nesting. For example, a character holds equipment, equipment holds
 * items, and items hold stats, rolls, an affix and set info. Only EquipmentData and
 * ExpeditionResultData add logic: a slot lookup by name and a null-safe count of levels gained.
 */
using System;

namespace Expedition.Client.Core
{
    [Serializable]
    public class CharacterData
    {
        public int id;
        public int level;
        public int level_cap;
        public bool max_level;
        public int hp;
        public int max_hp;
        public int xp;
        public int xp_to_next;
        public float atk;
        public float def;
        public float spd;
        public float crit;
        public float crit_damage;
        public float crit_multiplier;
        public float defense_mitigation;

        public string name;
        public string class_key;
        public string class_label;
        public CurrencyData currency;
        public float gearscore;
        public EquipmentData equipment;
        public DamageRangeData weapon_damage;
        public SetInfoData[] active_sets;
    }

    [Serializable]
    public class EquipmentData
    {
        public InventoryItemData weapon;
        public InventoryItemData trinket;
        public InventoryItemData helmet;
        public InventoryItemData chestplate;
        public InventoryItemData leggings;

        /// <summary>
        /// The lookup ignores case, and a null name is treated as empty. armour, armor and
        /// chestplate all map to the chestplate field.
        /// </summary>
        public InventoryItemData ForSlot(string slot)
        {
            InventoryItemData item;

            // ToLowerInvariant keeps the match independent of the device's culture, so a locale
            // with unusual casing rules cannot break names like WEAPON.
            switch ((slot ?? string.Empty).ToLowerInvariant())
            {
                case "weapon":
                    item = weapon;
                    break;
                case "trinket":
                    item = trinket;
                    break;
                case "helmet":
                    item = helmet;
                    break;
                case "armour":
                case "chestplate":
                case "armor":
                    item = chestplate;
                    break;
                case "leggings":
                    item = leggings;
                    break;
                // An unknown slot name returns null straight away, without the id check.
                default:
                    return null;
            }

            // A missing item and an item with an id of 0 or less both come back as null, so
            // callers see an empty slot either way. For example, ForSlot("Armor") returns null
            // when the chestplate id is 0.
            return item is { id: > 0 } ? item : null;
        }
    }

    [Serializable]
    public class ItemStatsData
    {
        public int max_hp;
        public float atk;
        public float def;
        public int hp;
        public float spd;
        public float crit;
        public float crit_damage;
        public float defense_mitigation;
    }

    [Serializable]
    public class ItemRollData
    {
        public int sequence;
        public string stat_key;
        public float base_value;
        public float effective_value;
        public float base_power;
        public float effective_power;
        public float allocated_power;
        public float quality_ratio_at_drop;
        public string quality_tier;
        public string source;
        public int duplicate_count;
    }

    [Serializable]
    public class DamageRangeData
    {
        public float minimum;
        public float maximum;
    }

    [Serializable]
    public class SpecializationAffixData
    {
        public string id;
        public string label;
        public string class_key;
        public string specialization;
        public string mechanic;
        public string description;
        public float strength;
        public float power;
        public bool requires_specialization;
    }

    /// <summary>
    /// An id above 0 is what ForSlot treats as a real item.
    /// </summary>
    [Serializable]
    public class InventoryItemData
    {
        public int id;
        public int item_level;
        public string[] stat_rolls;
        public float atk;
        public float def;
        public int hp;
        public float spd;
        public float crit;
        public float crit_damage;
        public float gearscore;
        public float base_gearscore;
        public float target_gearscore;
        public float rolled_budget;
        public int value;
        public int sell_value;
        public int rarity_rank;
        public int upgrade_level;
        public int generation_version;
        public string prototype_key;
        public string allowed_class;

        public string name;
        public string rarity;
        public string rarity_key;
        public string slot;
        public string description;
        public string icon;
        public bool equipped;
        public bool requires_sell_confirmation;
        public ItemStatsData stats;
        public ItemRollData[] rolls;
        public DamageRangeData weapon_damage;
        public SpecializationAffixData specialization_affix;
        public SetInfoData set_info;
    }

    [Serializable]
    public class WeaponAppearance
    {
        public string key;
        public string rarity;
    }

    [Serializable]
    public class CombatantData
    {
        public string key;
        public string name;
        public string class_key;
        public int level;
        public int hp;
        public int max_hp;
        public float defense_mitigation;
        public WeaponAppearance weapon_appearance;
        public BossIntentData intent;
        public string strategy;
        public BossAssetsData assets;
    }

    [Serializable]
    public class StatusData
    {
        public string id;
        public string label;
        public string description;
        public int remaining_turns;
        public int remaining;
        public string source_ability_id;
        public string kind;
        public string stat;
        public float multiplier;
        public string dot;
        public int stacks;
        public int tick_damage;
        public int capacity;
        public string icon;
    }

    /// <summary>
    /// Base class for AbilityBookEntryData. Inside a book, IsComplete requires category to be
    /// attack or utility and id to be non-empty and unique.
    /// </summary>
    [Serializable]
    public class AbilityData
    {
        public string id;
        public string label;
        public string description;
        public string category;
        public int cooldown;
        public int cooldown_remaining;
        public bool available;
        public string icon;
    }

    [Serializable]
    public class CombatEventData
    {
        public int id;
        public bool critical;
        public string type;
        public string actor;
        public string actor_label;
        public string target;
        public string target_label;
        public string monster_name;
        public string action_id;
        public string action_label;
        public string label;
        public BossIntentData intent;
        public int amount;
        public StatusData status;
        public string status_id;
        public string dot;
    }

    [Serializable]
    public class ExpeditionResultData
    {
        public bool survived_all;
        public int gold_gained;
        public int xp_gained;
        public int[] levels_gained;
        /// <summary>
        /// Gives 0 when levels_gained is null, so callers need no null check.
        /// </summary>
        public int LevelsGainedCount => levels_gained?.Length ?? 0;
        public string[] abilities_unlocked;
        public AbilityUnlockData[] ability_unlocks;
        public InventoryItemData[] loot;
        public OverflowSoldItemData[] overflow_sold;
        public int overflow_gold;
        public BossCompletionData daily_boss;
    }

    [Serializable]
    public class AbilityUnlockData
    {
        public string id;
        public string label;
    }

    [Serializable]
    public class OverflowSoldItemData
    {
        public string name;
        public string rarity;
        public string slot;
        public int value;
    }
}
