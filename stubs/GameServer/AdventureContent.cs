// Stand-in for the game's API server, not the server. Fixed adventure content as plain data: the
// map with its brackets and zones, the monsters met in them, the combat rules of the abilities,
// the daily boss with its tiers and set rewards, and the loot templates (made with
// Store.CreateItem(template)). The abilities themselves are the ability book's (AbilityContent);
// this file only gives them their combat numbers.
using System.Collections.Generic;
using System.Linq;

namespace FenvoVio.GameServer
{
    public sealed record MonsterInfo(string Key, string Name, int Level, int Hp, double Atk, double Def, double Spd, int Xp, int Gold, string AttackLabel);

    /// <summary>Loot entries are template keys; "class_weapon" stands for the class's starting weapon.</summary>
    public sealed record ZoneInfo(string Key, string Label, string Blurb, string Theme, string[] Palette, double[] Position,
                                  string[] Monsters, string[] Loot, int CompletionXp, int CompletionGold);

    /// <summary>A level bracket; one of its zones is active at a time, rotating every RotationHours.</summary>
    public sealed record BracketInfo(string Key, string Label, int MinLevel, int MaxLevel, ZoneInfo[] Zones);

    /// <summary>A status an ability puts on its user (OnSelf) or on the monster. Stat and Multiplier
    /// change numbers (damage_taken on the defender, damage_dealt and defense on the owner); a "dot"
    /// ticks TickPower × the hit's base each monster turn.</summary>
    public sealed record StatusInfo(string Id, string Label, string Description, string Kind, string Stat, double Multiplier,
                                    string Dot, double TickPower, int Turns, bool OnSelf);

    public sealed record AbilityInfo(string Id, string Label, string Description, string Category, int Cooldown, double Power, StatusInfo Status);

    public sealed record BossTier(int Tier, int MinLevel, int BossLevel, int Hp, double Atk, double Def, double Spd, int Xp, int Gold);

    public static class AdventureContent
    {
        public const string MapKey = "emberwild_reach";
        public const string MapLabel = "The Emberwild Reach";
        public const int RotationHours = 6;
        public const int DailyBoostedRuns = 3;
        public const int BonusBankCapacity = 6;
        /// <summary>A boosted run's xp and gold are multiplied by this.</summary>
        public const double BoostMultiplier = 1.5;

        public static readonly double[] BossPosition = { 0.52, 0.18 };
        public static readonly (string Key, string Label, double[] Position) NextTown = ("town2_frostmere", "Frostmere", new[] { 0.88, 0.9 });

        public static readonly Dictionary<string, MonsterInfo> Monsters = new List<MonsterInfo>
        {
            new MonsterInfo("forest_wolf", "Forest Wolf", 1, 20, 5, 0, 8, 15, 4, "Bite"),
            new MonsterInfo("thornback_boar", "Thornback Boar", 2, 20, 6, 0, 6, 15, 4, "Gore"),
            new MonsterInfo("cinder_imp", "Cinder Imp", 6, 70, 14, 6, 11, 40, 10, "Ember Claw"),
            new MonsterInfo("ash_golem", "Ash Golem", 8, 110, 17, 12, 5, 55, 14, "Slam"),
            new MonsterInfo("barrow_wight", "Barrow Wight", 7, 85, 15, 8, 9, 45, 12, "Grave Touch"),
            new MonsterInfo("frost_troll", "Frost Troll", 14, 190, 28, 18, 7, 90, 22, "Club"),
            new MonsterInfo("ice_wraith", "Ice Wraith", 15, 160, 32, 14, 12, 95, 24, "Chill Grasp"),
            new MonsterInfo("glacier_drake", "Glacier Drake", 17, 240, 35, 22, 10, 120, 30, "Frost Breath"),
        }.ToDictionary(monster => monster.Key);

        public static readonly BracketInfo[] Brackets =
        {
            new BracketInfo("greenwood_frontier", "Greenwood Frontier", 1, 5, new[]
            {
                new ZoneInfo("whispering_woods", "Whispering Woods", "Old trees, young wolves and a boar with a temper.", "forest",
                             new[] { "#2f5d3a", "#8fb573" }, new[] { 0.22, 0.32 },
                             new[] { "forest_wolf", "thornback_boar" }, new[] { "leather_cap", "travel_leggings", "padded_vest", "class_weapon" }, 20, 6),
            }),
            new BracketInfo("ashen_hills", "Ashen Hills", 6, 12, new[]
            {
                new ZoneInfo("ember_crags", "Ember Crags", "Smouldering cliffs where imps tend the fires.", "volcanic",
                             new[] { "#5a2a1c", "#e0793a" }, new[] { 0.45, 0.55 },
                             new[] { "cinder_imp", "ash_golem", "cinder_imp" }, new[] { "ember_helm", "ember_cuirass", "ember_greaves", "ember_weapon" }, 60, 18),
                new ZoneInfo("cinder_barrows", "Cinder Barrows", "Burial mounds under a grey sky, not as quiet as they look.", "barrow",
                             new[] { "#3d3a3a", "#a39b8b" }, new[] { 0.6, 0.45 },
                             new[] { "barrow_wight", "ash_golem", "barrow_wight" }, new[] { "ember_helm", "ember_cuirass", "ember_greaves", "ember_weapon" }, 60, 18),
            }),
            new BracketInfo("frozen_north", "Frozen North", 13, 30, new[]
            {
                new ZoneInfo("frostpeak_pass", "Frostpeak Pass", "A narrow pass where trolls collect a toll.", "tundra",
                             new[] { "#30475e", "#cfe3f2" }, new[] { 0.7, 0.78 },
                             new[] { "frost_troll", "ice_wraith", "glacier_drake" }, new[] { "frost_helm", "frost_plate", "frost_greaves", "frost_weapon" }, 140, 40),
                new ZoneInfo("glacier_hollow", "Glacier Hollow", "Blue ice caves that hum at night.", "glacier",
                             new[] { "#1f3b57", "#9fd0f0" }, new[] { 0.82, 0.64 },
                             new[] { "ice_wraith", "frost_troll", "glacier_drake" }, new[] { "frost_helm", "frost_plate", "frost_greaves", "frost_weapon" }, 140, 40),
            }),
        };

        public static IEnumerable<ZoneInfo> Zones => Brackets.SelectMany(bracket => bracket.Zones);
        public static BracketInfo BracketOf(ZoneInfo zone) => Brackets.First(bracket => bracket.Zones.Contains(zone));

        // ---- combat rules of the ability book's abilities (AbilityContent): an attack hits for
        // 1 + 0.15 × its cooldown; a listed ability also puts a status on its user or the monster;
        // an unlisted utility guards its user (damage taken × 0.8 for 2 enemy turns).

        static StatusInfo Self(string id, string label, string description, string stat, double multiplier, int turns) =>
            new StatusInfo(id, label, description, multiplier < 1 == (stat == "damage_taken") ? "buff" : "debuff", stat, multiplier, null, 0, turns, true);
        static StatusInfo Foe(string id, string label, string description, string stat, double multiplier, int turns) =>
            new StatusInfo(id, label, description, multiplier < 1 == (stat == "damage_taken") ? "buff" : "debuff", stat, multiplier, null, 0, turns, false);
        static StatusInfo Dot(string id, string label, string dot, int turns) =>
            new StatusInfo(id, label, "Takes damage at the start of each of its turns.", "dot", null, 0, dot, 0.3, turns, false);

        public static readonly StatusInfo Guarded = Self("guarded", "Guarded", "Takes 20% less damage.", "damage_taken", 0.8, 2);

        public static readonly Dictionary<string, StatusInfo> AbilityEffects = new Dictionary<string, StatusInfo>
        {
            ["warrior_sunder"] = Foe("sundered", "Sundered", "Defense lowered by 30%.", "defense", 0.7, 2),
            ["warrior_steadfast"] = Self("steadfast", "Steadfast", "Takes 30% less damage.", "damage_taken", 0.7, 1),
            ["warrior_fortify"] = Self("fortified", "Fortified", "Defense raised by 25%.", "defense", 1.25, 3),
            ["warrior_iron_bulwark"] = Self("iron_bulwark", "Iron Bulwark", "Takes 80% less damage.", "damage_taken", 0.2, 1),
            ["warrior_blood_cut"] = Dot("bleed", "Bleed", "bleed", 3),
            ["warrior_recklessness"] = Self("recklessness", "Recklessness", "Deals 30% more damage.", "damage_dealt", 1.3, 3),
            ["mage_arcane_ward"] = Self("arcane_ward", "Arcane Ward", "Takes 40% less damage.", "damage_taken", 0.6, 2),
            ["mage_hex"] = Foe("hexed", "Hexed", "Deals 20% less damage.", "damage_dealt", 0.8, 2),
            ["mage_flame_ward"] = Self("flame_ward", "Flame Ward", "Takes 25% less damage.", "damage_taken", 0.75, 2),
            ["mage_frost_ward"] = Self("frost_ward", "Frost Ward", "Takes 30% less damage.", "damage_taken", 0.7, 2),
            ["mage_pyroclasm"] = Dot("burn", "Burn", "burn", 2),
            ["mage_deep_chill"] = Foe("chilled", "Chilled", "Speed lowered by 20%.", "speed", 0.8, 2),
            ["rogue_evasion"] = Self("evasion", "Evasion", "Takes 90% less damage.", "damage_taken", 0.1, 1),
            ["rogue_feint"] = Self("feint", "Feint", "Deals 50% more damage.", "damage_dealt", 1.5, 2),
            ["rogue_venom_strike"] = Dot("poison", "Poison", "poison", 3),
            ["rogue_distill"] = Self("distilled", "Distilled", "Deals 25% more damage.", "damage_dealt", 1.25, 3),
            ["rogue_hamstring"] = Foe("hamstrung", "Hamstrung", "Speed lowered by 20%.", "speed", 0.8, 2),
            ["rogue_expose_weakness"] = Foe("exposed", "Exposed", "Takes 20% more damage.", "damage_taken", 1.2, 2),
            ["rogue_adrenaline"] = Self("adrenaline", "Adrenaline", "Speed raised by 30%.", "speed", 1.3, 2),
        };

        public static AbilityInfo Combat(BookAbility ability)
        {
            bool attack = ability.Category != "utility";
            var status = AbilityEffects.GetValueOrDefault(ability.Id) ?? (attack ? null : Guarded);
            return new AbilityInfo(ability.Id, ability.Label, ability.Description, ability.Category, ability.Cooldown,
                                   attack ? 1 + 0.15 * ability.Cooldown : 0, status);
        }

        // ---- daily boss

        public const string BossKey = "eclipse_warden";
        public const string BossLabel = "Eclipse Warden";
        public const string BossTheme = "A sentinel of the dark sun who guards the ridge above the Reach.";
        public const string BossStrategy = "Strike steadily. When the Warden prepares Event Horizon, raise your defensive ability before it lands.";
        public const string BossEntryNote = "One victory per day. The set piece you win is saved; collect it in the shop.";
        public static readonly (string Id, string Label, string Description, double Power)[] BossAbilities =
        {
            ("eclipse_strike", "Eclipse Strike", "A plain sweep of the Warden's glaive.", 1.0),
            ("event_horizon", "Event Horizon", "Announced one turn ahead, then strikes for double damage.", 2.0),
        };
        public static readonly BossTier[] BossTiers =
        {
            new BossTier(1, 1, 3, 50, 7, 2, 7, 60, 30),
            new BossTier(2, 10, 12, 220, 20, 10, 9, 200, 90),
            new BossTier(3, 20, 22, 480, 38, 20, 11, 420, 180),
        };
        /// <summary>The day's reward slot turns through these.</summary>
        public static readonly string[] BossRewardSlots = { "helmet", "chestplate", "leggings" };

        /// <summary>The boss's set for each class: label, specialization, identity, bonuses.</summary>
        static readonly Dictionary<string, (string Label, string Specialization, string Identity, string[] Bonuses)> BossSetInfo =
            new Dictionary<string, (string, string, string, string[])>
        {
            ["warrior"] = ("Eclipse Bulwark", "tank_thorns", "Plate for a warrior who holds the line.", new[] { "+10% defense", "Take 10% less damage from telegraphed attacks" }),
            ["mage"] = ("Eclipse Sage", "fire", "Robes that drink the dark sun's light.", new[] { "+8% attack", "Abilities recover one turn sooner" }),
            ["rogue"] = ("Eclipse Shade", "poison", "Leathers that move with the shadows.", new[] { "+5% critical chance", "Poison ticks 20% harder" }),
        };

        /// <summary>The boss set of a class at a tier (ItemSet, so its pieces carry set_info).</summary>
        public static ItemSet BossSet(string classKey, int tier)
        {
            var info = BossSetInfo[classKey];
            return new ItemSet("eclipse_" + classKey + "_t" + tier, info.Label, classKey, info.Identity, info.Specialization, tier,
                               BossRewardSlots.Length, info.Bonuses.Select((text, index) => new SetBonus(index + 2, text)).ToArray());
        }

        /// <summary>The set piece the boss gives a class at a tier for a slot.</summary>
        public static ItemTemplate BossSetPiece(string classKey, string slot, int tier)
        {
            var set = BossSet(classKey, tier);
            var boss = BossTiers.First(value => value.Tier == tier);
            string piece = slot == "helmet" ? "Helm" : slot == "chestplate" ? "Hauberk" : "Greaves";
            return new ItemTemplate(set.Key + "_" + slot, set.Label + " " + piece, slot, "epic", classKey, "eclipse_" + slot,
                "A piece of the " + set.Label + " set, won from the " + BossLabel + ".", boss.BossLevel,
                0, 4 * tier, 10 * tier, 0, 0.01 * tier, 0, 0, 0, 30 * tier, 150 * tier, set);
        }

        /// <summary>Boss tokens a victory over the daily boss adds to Character.Tokens (the shop spends them).</summary>
        public const int BossTokensPerVictory = 3;
        public static string BossTokenKey(int tier) => "boss_token_t" + tier;

        // ---- loot templates of the upper zones (the lowest zone drops GameContent's starting items)

        public static readonly Dictionary<string, ItemTemplate> Items = LootTemplates().ToDictionary(template => template.Key);

        static IEnumerable<ItemTemplate> LootTemplates()
        {
            ItemTemplate Armor(string key, string name, string slot, string rarity, int level, double def, int hp, double spd, double gearscore, int value) =>
                new ItemTemplate(key, name, slot, rarity, null, key, "Found on an expedition.", level, 0, def, hp, spd, 0, 0, 0, 0, gearscore, value);
            ItemTemplate Weapon(string key, string name, string classKey, string prototype, string rarity, int level, double atk, double min, double max, double gearscore, int value) =>
                new ItemTemplate(key, name, "weapon", rarity, classKey, prototype, "Found on an expedition.", level, atk, 0, 0, 0, 0, 0, min, max, gearscore, value);

            yield return Armor("ember_helm", "Ember Helm", "helmet", "uncommon", 8, 6, 12, 0, 24, 40);
            yield return Armor("ember_cuirass", "Ember Cuirass", "chestplate", "uncommon", 8, 10, 25, 0, 28, 48);
            yield return Armor("ember_greaves", "Ember Greaves", "leggings", "uncommon", 8, 6, 10, 1, 24, 40);
            yield return Weapon("ember_weapon_warrior", "Ember Blade", "warrior", "longsword", "uncommon", 8, 8, 14, 20, 30, 55);
            yield return Weapon("ember_weapon_mage", "Ember Rod", "mage", "staff", "uncommon", 8, 10, 12, 18, 30, 55);
            yield return Weapon("ember_weapon_rogue", "Ember Fangs", "rogue", "daggers", "uncommon", 8, 8, 9, 14, 30, 55);
            yield return Armor("frost_helm", "Frostguard Helm", "helmet", "rare", 15, 12, 25, 0, 48, 90);
            yield return Armor("frost_plate", "Frostguard Plate", "chestplate", "rare", 15, 20, 50, 0, 56, 110);
            yield return Armor("frost_greaves", "Frostguard Greaves", "leggings", "rare", 15, 12, 20, 1.5, 48, 90);
            yield return Weapon("frost_weapon_warrior", "Frost Cleaver", "warrior", "longsword", "rare", 15, 16, 26, 36, 60, 130);
            yield return Weapon("frost_weapon_mage", "Frost Scepter", "mage", "staff", "rare", 15, 20, 22, 32, 60, 130);
            yield return Weapon("frost_weapon_rogue", "Frost Stilettos", "rogue", "daggers", "rare", 15, 16, 17, 25, 60, 130);
        }

        public static ItemTemplate Template(string key) => Items.TryGetValue(key, out var template) ? template : GameContent.Items[key];

        /// <summary>The zone's loot keys a character of this class can use, in table order.</summary>
        public static List<string> LootFor(ZoneInfo zone, string classKey) => zone.Loot
            .Select(key => key == "class_weapon" ? GameContent.StartingKits[classKey][0] : key.EndsWith("_weapon") ? key + "_" + classKey : key)
            .Where(key => Template(key).AllowedClass == null || Template(key).AllowedClass == classKey)
            .ToList();
    }
}
