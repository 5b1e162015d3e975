// Stand-in for the game's API server, not the server. Fixed ability-book content as plain data:
// per class four basic abilities (two attack, two utility), two specializations with their own
// abilities, and a three-row talent tree per specialization. Ability ids are the ones the client's
// combat art names (UI/CombatStrikeGraphic.cs, UI/HeldWristMesh.cs); specialization keys are the
// ones UI/TalentChoiceView.cs colours.
using System.Collections.Generic;
using System.Linq;

namespace FenvoVio.GameServer
{
    /// <summary>One ability. Specialization is null for a class basic, which is always in combat and never equipped.</summary>
    public sealed record BookAbility(string Id, string ClassKey, string Specialization, string Label, string Category, int Cooldown, string Description)
    {
        public bool Basic => Specialization == null;
    }

    public sealed record BookSpecialization(string Key, string ClassKey, string Label, string Description);

    /// <summary>A talent; row 0 needs nothing, a later row needs RequiredPreviousPoints ranks in the row above of the same specialization.</summary>
    public sealed record BookTalent(string Key, string Specialization, string Label, string Description, int Row, int MaxRank, int RequiredPreviousPoints);

    public static class AbilityContent
    {
        /// <summary>The book format the client accepts (AbilityBookData.IsComplete wants exactly 4).</summary>
        public const int ContentVersion = 4;
        public const int AttackSlots = 2, UtilitySlots = 2;

        /// <summary>One talent point per character level.</summary>
        public static int PointsEarned(int level) => level;
        /// <summary>The level that brings the next point, 0 at the level cap.</summary>
        public static int NextPointLevel(int level) => level >= GameContent.LevelCap ? 0 : level + 1;

        public static readonly BookSpecialization[] Specializations =
        {
            new BookSpecialization("tank_thorns", "warrior", "Thornguard", "Enemies that strike you take 10% of the damage back."),
            new BookSpecialization("berserker", "warrior", "Berserker", "Gain 1% attack for every 10% of health you are missing."),
            new BookSpecialization("fire", "mage", "Fire", "Your fire abilities leave a burn for 2 turns."),
            new BookSpecialization("frost", "mage", "Frost", "Your frost abilities slow the target's next turn."),
            new BookSpecialization("poison", "rogue", "Poison", "Your poisons stack one more time."),
            new BookSpecialization("assassin", "rogue", "Assassin", "Critical strikes deal 15% more damage."),
        };

        const string A = "attack", U = "utility";

        public static readonly BookAbility[] Abilities =
        {
            new BookAbility("warrior_slash", "warrior", null, "Slash", A, 0, "A clean cut with your weapon."),
            new BookAbility("warrior_sunder", "warrior", null, "Sunder", A, 2, "A heavy blow that lowers the target's defense for 2 turns."),
            new BookAbility("warrior_steadfast", "warrior", null, "Steadfast", U, 3, "Brace yourself: take 30% less damage until your next turn."),
            new BookAbility("warrior_fortify", "warrior", null, "Fortify", U, 4, "Raise your defense by 25% for 3 turns."),
            new BookAbility("warrior_shield_slam", "warrior", "tank_thorns", "Shield Slam", A, 2, "Strike with your shield; damage grows with your defense."),
            new BookAbility("warrior_shield_breaker", "warrior", "tank_thorns", "Shield Breaker", A, 3, "Break the target's guard, removing its defense buffs."),
            new BookAbility("warrior_crushing_reprisal", "warrior", "tank_thorns", "Crushing Reprisal", A, 4, "Return the damage you took last turn as one crushing blow."),
            new BookAbility("warrior_iron_bulwark", "warrior", "tank_thorns", "Iron Bulwark", U, 4, "Block the next hit entirely and reflect half of it."),
            new BookAbility("warrior_blood_cut", "warrior", "berserker", "Blood Cut", A, 2, "A deep cut that bleeds the target for 3 turns."),
            new BookAbility("warrior_reckoning", "warrior", "berserker", "Reckoning", A, 4, "A wild swing that deals more damage the lower your health."),
            new BookAbility("warrior_recklessness", "warrior", "berserker", "Recklessness", U, 4, "Raise your attack by 30% and lower your defense by 15% for 3 turns."),
            new BookAbility("warrior_blood_oath", "warrior", "berserker", "Blood Oath", U, 5, "Spend 10% of your health to heal 5% per hit for 3 turns."),

            new BookAbility("mage_firebolt", "mage", null, "Firebolt", A, 0, "Hurl a bolt of fire at the target."),
            new BookAbility("mage_arcane_blast", "mage", null, "Arcane Blast", A, 2, "A burst of raw arcane force."),
            new BookAbility("mage_arcane_ward", "mage", null, "Arcane Ward", U, 3, "A ward that absorbs damage equal to 20% of your maximum health."),
            new BookAbility("mage_hex", "mage", null, "Hex", U, 4, "Curse the target: it deals 20% less damage for 2 turns."),
            new BookAbility("mage_cinder_lance", "mage", "fire", "Cinder Lance", A, 2, "A fast lance of cinders that pierces the target's defense."),
            new BookAbility("mage_pyroclasm", "mage", "fire", "Pyroclasm", A, 4, "An eruption of flame that hits hard and burns."),
            new BookAbility("mage_kindle", "mage", "fire", "Kindle", A, 1, "A small flame that makes the target's burns last a turn longer."),
            new BookAbility("mage_flame_ward", "mage", "fire", "Flame Ward", U, 4, "A ward of fire that burns whoever strikes you."),
            new BookAbility("mage_ice_lance", "mage", "frost", "Ice Lance", A, 2, "A lance of ice; deals more damage to slowed targets."),
            new BookAbility("mage_shatter", "mage", "frost", "Shatter", A, 4, "Shatter the frost on the target for a heavy hit."),
            new BookAbility("mage_deep_chill", "mage", "frost", "Deep Chill", U, 3, "Chill the target, slowing it for 2 turns."),
            new BookAbility("mage_frost_ward", "mage", "frost", "Frost Ward", U, 4, "A ward of ice that absorbs damage and slows attackers."),

            new BookAbility("rogue_quick_strike", "rogue", null, "Quick Strike", A, 0, "A fast jab with your blade."),
            new BookAbility("rogue_backstab", "rogue", null, "Backstab", A, 2, "Strike a weak spot with a higher chance to crit."),
            new BookAbility("rogue_evasion", "rogue", null, "Evasion", U, 3, "Dodge the next attack made against you."),
            new BookAbility("rogue_feint", "rogue", null, "Feint", U, 3, "Misdirect the target: your next hit is a sure critical."),
            new BookAbility("rogue_venom_strike", "rogue", "poison", "Venom Strike", A, 2, "A poisoned cut that deals damage over 3 turns."),
            new BookAbility("rogue_rupture", "rogue", "poison", "Rupture", A, 4, "Burst every poison on the target for its remaining damage."),
            new BookAbility("rogue_toxic_guard", "rogue", "poison", "Toxic Guard", U, 4, "Poison whoever strikes you for 3 turns."),
            new BookAbility("rogue_distill", "rogue", "poison", "Distill", U, 4, "Refine your poisons: they deal 25% more damage for 3 turns."),
            new BookAbility("rogue_hamstring", "rogue", "assassin", "Hamstring", A, 3, "Cut the target's legs, slowing it for 2 turns."),
            new BookAbility("rogue_flurry", "rogue", "assassin", "Flurry", A, 4, "Three quick strikes in one turn."),
            new BookAbility("rogue_expose_weakness", "rogue", "assassin", "Expose Weakness", U, 4, "Mark the target: it takes 20% more damage for 2 turns."),
            new BookAbility("rogue_adrenaline", "rogue", "assassin", "Adrenaline", U, 5, "Act again at once and gain speed for 2 turns."),
        };

        public static readonly BookTalent[] Talents =
        {
            new BookTalent("thorns_bramble_hide", "tank_thorns", "Bramble Hide", "+2 defense per rank.", 0, 3, 0),
            new BookTalent("thorns_stout_heart", "tank_thorns", "Stout Heart", "+8 maximum health per rank.", 0, 3, 0),
            new BookTalent("thorns_barbed_plate", "tank_thorns", "Barbed Plate", "Reflect 3% more damage per rank.", 1, 3, 3),
            new BookTalent("thorns_shield_mastery", "tank_thorns", "Shield Mastery", "Shield abilities deal 6% more damage per rank.", 1, 2, 3),
            new BookTalent("thorns_unbroken", "tank_thorns", "Unbroken", "Once per fight, survive a killing blow with 1 health.", 2, 1, 2),
            new BookTalent("berserker_bloodlust", "berserker", "Bloodlust", "+2% attack per rank.", 0, 3, 0),
            new BookTalent("berserker_thick_skull", "berserker", "Thick Skull", "+6 maximum health per rank.", 0, 3, 0),
            new BookTalent("berserker_deep_wounds", "berserker", "Deep Wounds", "Bleeds deal 8% more damage per rank.", 1, 3, 3),
            new BookTalent("berserker_frenzy", "berserker", "Frenzy", "+3% critical chance per rank below half health.", 1, 2, 3),
            new BookTalent("berserker_rampage", "berserker", "Rampage", "Killing an enemy resets Reckoning.", 2, 1, 2),

            new BookTalent("fire_searing_heat", "fire", "Searing Heat", "Fire abilities deal 3% more damage per rank.", 0, 3, 0),
            new BookTalent("fire_ember_skin", "fire", "Ember Skin", "+1 defense and +4 maximum health per rank.", 0, 3, 0),
            new BookTalent("fire_wildfire", "fire", "Wildfire", "Burns deal 8% more damage per rank.", 1, 3, 3),
            new BookTalent("fire_quick_spark", "fire", "Quick Spark", "+2% critical chance per rank for fire abilities.", 1, 2, 3),
            new BookTalent("fire_phoenix", "fire", "Phoenix", "Once per fight, a killing blow instead leaves you at 20% health.", 2, 1, 2),
            new BookTalent("frost_biting_cold", "frost", "Biting Cold", "Frost abilities deal 3% more damage per rank.", 0, 3, 0),
            new BookTalent("frost_glacial_mind", "frost", "Glacial Mind", "Wards absorb 5% more per rank.", 0, 3, 0),
            new BookTalent("frost_permafrost", "frost", "Permafrost", "Slows last longer: 1 more turn at rank 3.", 1, 3, 3),
            new BookTalent("frost_brittle", "frost", "Brittle", "Slowed targets take 4% more damage per rank.", 1, 2, 3),
            new BookTalent("frost_ice_age", "frost", "Ice Age", "Shatter slows every enemy it hits.", 2, 1, 2),

            new BookTalent("poison_virulence", "poison", "Virulence", "Poisons deal 3% more damage per rank.", 0, 3, 0),
            new BookTalent("poison_antidote", "poison", "Antidote", "+1 defense and +4 maximum health per rank.", 0, 3, 0),
            new BookTalent("poison_lingering", "poison", "Lingering Toxins", "Poisons last 1 more turn at rank 3.", 1, 3, 3),
            new BookTalent("poison_corrosion", "poison", "Corrosion", "Poisoned targets lose 3% defense per rank.", 1, 2, 3),
            new BookTalent("poison_plague", "poison", "Plague", "Rupture spreads the target's poisons to another enemy.", 2, 1, 2),
            new BookTalent("assassin_keen_edge", "assassin", "Keen Edge", "+2% critical chance per rank.", 0, 3, 0),
            new BookTalent("assassin_light_feet", "assassin", "Light Feet", "+0.5 speed per rank.", 0, 3, 0),
            new BookTalent("assassin_lethality", "assassin", "Lethality", "+8% critical damage per rank.", 1, 3, 3),
            new BookTalent("assassin_ambush", "assassin", "Ambush", "Your first attack in a fight deals 10% more damage per rank.", 1, 2, 3),
            new BookTalent("assassin_death_mark", "assassin", "Death Mark", "Expose Weakness also makes the target's next hit against you miss.", 2, 1, 2),
        };

        public static BookSpecialization[] SpecializationsOf(string classKey) => Specializations.Where(s => s.ClassKey == classKey).ToArray();
        public static BookAbility[] AbilitiesOf(string classKey) => Abilities.Where(a => a.ClassKey == classKey).ToArray();
        public static BookAbility Ability(string id) => Abilities.FirstOrDefault(a => a.Id == id);

        public static BookTalent[] TalentsOf(string classKey)
        {
            var specs = SpecializationsOf(classKey).Select(s => s.Key).ToHashSet();
            return Talents.Where(t => specs.Contains(t.Specialization)).ToArray();
        }

        /// <summary>As the client's MeetsTalentRequirements (without legacy talents): every key known,
        /// no rank above its maximum, and each later-row talent held only with enough ranks in the row above.</summary>
        public static bool MeetsTalentRequirements(string classKey, IReadOnlyList<string> ranks)
        {
            var talents = TalentsOf(classKey);
            if (ranks.Any(key => !talents.Any(t => t.Key == key))) return false;
            foreach (var t in talents)
            {
                int rank = ranks.Count(key => key == t.Key);
                if (rank > t.MaxRank) return false;
                if (rank == 0 || t.Row == 0) continue;
                int prior = ranks.Count(key => talents.Any(o => o.Key == key && o.Specialization == t.Specialization && o.Row == t.Row - 1));
                if (prior < t.RequiredPreviousPoints) return false;
            }
            return true;
        }
    }
}
