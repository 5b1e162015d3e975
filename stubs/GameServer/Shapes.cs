// Stand-in for the game's API server, not the server. Turns the store's objects into the JSON
// shapes the client reads (Core/ApiModels.cs, InventoryModels.cs, CurrencyModels.cs): snake_case,
// every field the client checks present.
using System;
using System.Linq;

namespace FenvoVio.GameServer
{
    public static class Shapes
    {
        static double R(double value) => Math.Round(value, 4);

        /// <summary>AccountData.</summary>
        public static object Account(Account a) => new
        {
            id = a.Id, username = a.Username, email = a.Email, email_verified = a.EmailVerified,
            google_linked = false, has_password = true,
        };

        /// <summary>CurrencyData: gold as total, gold and one balance.</summary>
        public static object Currency(long gold) => new
        {
            total = gold, gold,
            balances = new[] { new { key = "gold", label = "Gold", amount = gold } },
        };

        public static object Damage(double minimum, double maximum) => new { minimum = R(minimum), maximum = R(maximum) };

        /// <summary>InventoryItemData; equipped tells whether it is worn.</summary>
        public static object Item(Item i, bool equipped) => new
        {
            id = i.Id, item_level = i.ItemLevel, stat_rolls = Array.Empty<string>(),
            atk = R(i.Atk), def = R(i.Def), hp = i.Hp, spd = R(i.Spd), crit = R(i.Crit), crit_damage = R(i.CritDamage),
            gearscore = R(i.Gearscore), base_gearscore = R(i.BaseGearscore), target_gearscore = R(i.Gearscore), rolled_budget = 0,
            value = i.Value, sell_value = i.SellValue, rarity_rank = i.RarityRank, upgrade_level = i.UpgradeLevel, generation_version = 1,
            prototype_key = i.PrototypeKey, allowed_class = i.AllowedClass ?? string.Empty,
            name = i.Name, rarity = i.Rarity, rarity_key = i.Rarity, slot = i.Slot, description = i.Description,
            equipped, requires_sell_confirmation = i.RequiresSellConfirmation,
            stats = new { max_hp = i.Hp, atk = R(i.Atk), def = R(i.Def), hp = i.Hp, spd = R(i.Spd), crit = R(i.Crit), crit_damage = R(i.CritDamage), defense_mitigation = 0 },
            rolls = Array.Empty<object>(),
            weapon_damage = i.IsWeapon ? Damage(i.MinDamage, i.MaxDamage) : null,
            set_info = i.Set == null ? null : SetInfo(i.Set, null),
        };

        /// <summary>SetInfoData; with a wearer, the pieces it has equipped and which bonuses are active
        /// (without one, piece_total is 0 and the client shows no counts).</summary>
        public static object SetInfo(ItemSet s, Character wearer)
        {
            int worn = wearer == null ? 0 : wearer.Equipped.Count(item => item.Set?.Key == s.Key);
            return new
            {
                key = s.Key, label = s.Label, class_key = s.ClassKey, identity = s.Identity, specialization = s.Specialization, tier = s.Tier,
                equipped_pieces = worn, piece_total = wearer == null ? 0 : s.PieceTotal,
                bonuses = s.Bonuses.Select(b => new { pieces = b.Pieces, description = b.Description, active = wearer != null && worn >= b.Pieces }).ToArray(),
            };
        }

        /// <summary>EquipmentData: one field per slot, an empty slot left out.</summary>
        public static object Equipment(Character c) => GameContent.EquipmentSlots
            .Where(c.Equipment.ContainsKey)
            .ToDictionary(slot => slot, slot => Item(c.Equipment[slot], true));

        public static object WeaponDamage(Character c) => Damage(c.WeaponDamage.Min, c.WeaponDamage.Max);

        /// <summary>CharacterData, with its equipment and weapon damage.</summary>
        public static object Character(Character c) => new
        {
            id = c.Id, level = c.Level, level_cap = GameContent.LevelCap, max_level = c.MaxLevel,
            hp = Math.Min(c.Hp, c.MaxHp), max_hp = c.MaxHp, xp = c.Xp, xp_to_next = c.MaxLevel ? 0 : GameContent.XpToNext(c.Level),
            atk = R(c.Atk), def = R(c.Def), spd = R(c.Spd), crit = R(c.Crit), crit_damage = R(c.CritDamage),
            crit_multiplier = R(c.CritMultiplier), defense_mitigation = R(c.DefenseMitigation),
            name = c.Name, class_key = c.ClassKey, class_label = c.Class.Label,
            currency = Currency(c.Gold), gearscore = R(c.Gearscore),
            equipment = Equipment(c), weapon_damage = WeaponDamage(c), active_sets = Array.Empty<object>(),
        };

        /// <summary>CharacterInventoryData: the backpack (worn items are in equipment).</summary>
        public static object Inventory(Character c) => new
        {
            items = c.Backpack.Select(item => Item(item, false)).ToArray(),
            capacity = c.InventoryCapacity, used_slots = c.Backpack.Count,
        };

        /// <summary>CharacterStateData.</summary>
        public static object State(Character c) => new
        {
            character = Character(c), equipment = Equipment(c), weapon_damage = WeaponDamage(c), inventory = Inventory(c),
        };
    }
}
