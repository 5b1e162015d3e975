// Stand-in for the game's API server, not the server. Fixed game content as plain data: classes
// with their base stats and growth, item templates, starting kits and the few game limits.
using System.Collections.Generic;

namespace FenvoVio.GameServer
{
    public sealed record ClassInfo(string Key, string Label, int MaxHp, double Atk, double Def, double Spd, double Crit, double CritDamage,
                                   int HpPerLevel, double AtkPerLevel, double DefPerLevel, double SpdPerLevel);

    /// <summary>An item's fixed data; Store.CreateItem copies it into an Item that can then change.</summary>
    public sealed record ItemTemplate(string Key, string Name, string Slot, string Rarity, string AllowedClass, string PrototypeKey, string Description,
                                      int ItemLevel, double Atk, double Def, int Hp, double Spd, double Crit, double CritDamage,
                                      double MinDamage, double MaxDamage, double Gearscore, int Value, ItemSet Set = null);

    public sealed record SetBonus(int Pieces, string Description);

    /// <summary>An equipment set (SetInfoData); an item made from a template with a Set carries it as Item.Set.</summary>
    public sealed record ItemSet(string Key, string Label, string ClassKey, string Identity, string Specialization, int Tier, int PieceTotal, SetBonus[] Bonuses);

    public static class GameContent
    {
        public const int LevelCap = 30;
        public const int InventoryCapacity = 20;
        public const long StartingGold = 25;
        public static readonly string[] EquipmentSlots = { "weapon", "trinket", "helmet", "chestplate", "leggings" };
        public static readonly string[] Rarities = { "common", "uncommon", "rare", "epic", "legendary" };
        /// <summary>Items of this rarity rank or above ask for confirmation before they are sold.</summary>
        public const int SellConfirmationRank = 2;

        public static int XpToNext(int level) => 100 * level;

        public static readonly Dictionary<string, ClassInfo> Classes = new Dictionary<string, ClassInfo>
        {
            ["warrior"] = new ClassInfo("warrior", "Warrior", 120, 10, 8, 9, 0.05, 0.00, 12, 1.5, 1.2, 0.20),
            ["mage"]    = new ClassInfo("mage", "Mage", 85, 14, 4, 10, 0.07, 0.10, 8, 2.0, 0.6, 0.25),
            ["rogue"]   = new ClassInfo("rogue", "Rogue", 100, 12, 5, 13, 0.12, 0.15, 10, 1.8, 0.8, 0.35),
        };

        public static readonly Dictionary<string, ItemTemplate> Items = new List<ItemTemplate>
        {
            new ItemTemplate("iron_longsword", "Iron Longsword", "weapon", "common", "warrior", "longsword", "A plain blade from the town smithy.",
                             1, 3, 0, 0, 0, 0, 0, 6, 10, 12, 20),
            new ItemTemplate("ashwood_staff", "Ashwood Staff", "weapon", "common", "mage", "staff", "Light wood that hums with old sparks.",
                             1, 4, 0, 0, 0, 0.01, 0, 5, 9, 12, 20),
            new ItemTemplate("twin_daggers", "Twin Daggers", "weapon", "common", "rogue", "daggers", "Two short blades, quick in the hand.",
                             1, 3, 0, 0, 1, 0, 0, 4, 7, 12, 20),
            new ItemTemplate("leather_cap", "Leather Cap", "helmet", "common", null, "leather_cap", "Stitched leather that keeps the rain off.",
                             1, 0, 2, 5, 0, 0, 0, 0, 0, 6, 10),
            new ItemTemplate("padded_vest", "Padded Vest", "chestplate", "uncommon", null, "padded_vest", "Layers of quilted cloth.",
                             1, 0, 4, 10, 0, 0, 0, 0, 0, 9, 16),
            new ItemTemplate("travel_leggings", "Traveller's Leggings", "leggings", "common", null, "travel_leggings", "Worn by everyone on the road.",
                             1, 0, 2, 0, 0.5, 0, 0, 0, 0, 6, 10),
            new ItemTemplate("moonstone_charm", "Moonstone Charm", "trinket", "rare", null, "moonstone_charm", "A pale stone that glints before a lucky strike.",
                             1, 0, 0, 0, 0, 0.02, 0.05, 0, 0, 15, 120),
        }.ToDictionaryByKey();

        /// <summary>What a new character carries in its backpack, nothing equipped yet.</summary>
        public static readonly Dictionary<string, string[]> StartingKits = new Dictionary<string, string[]>
        {
            ["warrior"] = new[] { "iron_longsword", "leather_cap", "padded_vest", "travel_leggings", "moonstone_charm" },
            ["mage"]    = new[] { "ashwood_staff", "leather_cap", "padded_vest", "travel_leggings", "moonstone_charm" },
            ["rogue"]   = new[] { "twin_daggers", "leather_cap", "padded_vest", "travel_leggings", "moonstone_charm" },
        };

        static Dictionary<string, ItemTemplate> ToDictionaryByKey(this List<ItemTemplate> items)
        {
            var map = new Dictionary<string, ItemTemplate>();
            foreach (var item in items) map[item.Key] = item;
            return map;
        }
    }
}
