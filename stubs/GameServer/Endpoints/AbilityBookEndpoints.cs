// Stand-in for the game's API server, not the server. The ability book and talents: GET and POST
// /characters/{id}/ability-book answer {book} (the client's AbilityBookData). A save carries the
// primary specialization, the equipped abilities and the talent ranks (one key per rank) with the
// revision it was made from; it is checked against the same rules the client checks, applied, and
// the revision raised. A stale revision is refused (409); a repeated request_id answers the book
// again without applying twice.
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenvoVio.GameServer.Endpoints
{
    /// <summary>A character's saved build.</summary>
    public sealed class AbilityBuild
    {
        public int Revision = 1;
        public string Specialization;
        public readonly List<string> Equipped = new List<string>();
        /// <summary>One entry per rank, as the client sends them.</summary>
        public readonly List<string> Talents = new List<string>();
        public readonly HashSet<string> AppliedRequests = new HashSet<string>();
    }

    /// <summary>Per-store builds (store.Module&lt;AbilityBookState&gt;()); call it under store.Sync.</summary>
    public sealed class AbilityBookState
    {
        readonly Dictionary<int, AbilityBuild> builds = new Dictionary<int, AbilityBuild>();

        /// <summary>The character's build; a new one has its class's first specialization with that
        /// specialization's first attack and first utility ability equipped.</summary>
        public AbilityBuild Build(Character c)
        {
            if (builds.TryGetValue(c.Id, out var build)) return build;
            var spec = AbilityContent.SpecializationsOf(c.ClassKey)[0].Key;
            build = new AbilityBuild { Specialization = spec };
            foreach (var category in new[] { "attack", "utility" })
                build.Equipped.Add(AbilityContent.Abilities.First(a => a.Specialization == spec && a.Category == category).Id);
            builds[c.Id] = build;
            return build;
        }

        /// <summary>The abilities the character equipped in the book, in saved order (never the basics).</summary>
        public IReadOnlyList<BookAbility> EquippedAbilities(Character c) => Build(c).Equipped.Select(AbilityContent.Ability).ToList();

        /// <summary>What the character can use in combat: the class's four basics, then the equipped abilities.</summary>
        public IReadOnlyList<BookAbility> CombatAbilities(Character c) =>
            AbilityContent.AbilitiesOf(c.ClassKey).Where(a => a.Basic).Concat(EquippedAbilities(c)).ToList();
    }

    public static class AbilityBookEndpoints
    {
        public sealed record SaveBody(string specialization, string[] equipped, string[] talents, int expected_revision, string request_id);

        public static void Map(WebApplication app, Store store)
        {
            app.MapGet("/api/characters/{id:int}/ability-book", (HttpContext http, int id) =>
                Api.ForCharacter(http, store, id, (account, character) =>
                    Api.Ok(new { book = Book(character, store.Module<AbilityBookState>().Build(character)) })));

            app.MapPost("/api/characters/{id:int}/ability-book", async (HttpContext http, int id) =>
            {
                var body = await Api.Body<SaveBody>(http);
                return Api.ForCharacter(http, store, id, (account, character) =>
                {
                    if (body == null || string.IsNullOrEmpty(body.request_id) || string.IsNullOrEmpty(body.specialization) ||
                        body.equipped == null || body.talents == null)
                        return Api.Invalid("A build needs a specialization, equipped abilities, talents, expected_revision and request_id.");
                    var build = store.Module<AbilityBookState>().Build(character);
                    if (build.AppliedRequests.Contains(body.request_id)) return Api.Ok(new { book = Book(character, build) });
                    if (body.expected_revision != build.Revision)
                        return Api.Conflict("BUILD_REVISION_STALE", "Your build was changed since this book was opened. Reload it and try again.");

                    var error = Check(character, body);
                    if (error != null) return Api.Invalid(error);
                    build.Specialization = body.specialization;
                    build.Equipped.Clear();
                    build.Equipped.AddRange(body.equipped);
                    build.Talents.Clear();
                    build.Talents.AddRange(body.talents);
                    build.Revision++;
                    build.AppliedRequests.Add(body.request_id);
                    return Api.Ok(new { book = Book(character, build) });
                });
            });
        }

        /// <summary>The first rule the build breaks, or null.</summary>
        static string Check(Character c, SaveBody body)
        {
            if (!AbilityContent.SpecializationsOf(c.ClassKey).Any(s => s.Key == body.specialization))
                return "Choose one of your class's two paths.";
            if (body.equipped.Distinct().Count() != body.equipped.Length) return "An ability can be equipped only once.";
            var abilities = AbilityContent.AbilitiesOf(c.ClassKey);
            foreach (var id in body.equipped)
            {
                var ability = abilities.FirstOrDefault(a => a.Id == id);
                if (ability == null) return "That ability is not in your book.";
                if (ability.Basic) return ability.Label + " is a class basic and is always available; it cannot be equipped.";
            }
            int attacks = body.equipped.Count(id => abilities.First(a => a.Id == id).Category == "attack");
            if (attacks > AbilityContent.AttackSlots) return "Only " + AbilityContent.AttackSlots + " attack abilities can be equipped.";
            if (body.equipped.Length - attacks > AbilityContent.UtilitySlots) return "Only " + AbilityContent.UtilitySlots + " utility abilities can be equipped.";
            if (body.talents.Length > AbilityContent.PointsEarned(c.Level)) return "You do not have enough talent points for these ranks.";
            if (!AbilityContent.MeetsTalentRequirements(c.ClassKey, body.talents))
                return "These talents break a rank limit or an earlier row's requirement.";
            return null;
        }

        /// <summary>AbilityBookData. Every ability is a starter ability, so all are unlocked; there are no
        /// legacy talents, and a respec costs nothing.</summary>
        public static object Book(Character c, AbilityBuild build)
        {
            int earned = AbilityContent.PointsEarned(c.Level);
            var specs = AbilityContent.SpecializationsOf(c.ClassKey);
            var abilities = AbilityContent.AbilitiesOf(c.ClassKey);
            return new
            {
                character_id = c.Id, class_key = c.ClassKey, revision = build.Revision, content_version = AbilityContent.ContentVersion,
                specialization = build.Specialization, equipped = build.Equipped.ToArray(), talents = build.Talents.ToArray(),
                legacy_talents = new string[0], legacy_point_floor = 0,
                unlocked = abilities.Select(a => a.Id).ToArray(),
                points_earned = earned, points_remaining = earned - build.Talents.Count, respec_cost = 0,
                ability_slots = new { attack = AbilityContent.AttackSlots, utility = AbilityContent.UtilitySlots },
                next_point_level = AbilityContent.NextPointLevel(c.Level),
                can_modify = true,
                specializations = specs.Select(s => new
                {
                    key = s.Key, class_key = s.ClassKey, label = s.Label, description = s.Description,
                    abilities = abilities.Where(a => a.Specialization == s.Key).Select(a => a.Id).ToArray(),
                }).ToArray(),
                abilities = abilities.Select(a => new
                {
                    id = a.Id, label = a.Label, description = a.Description, category = a.Category, cooldown = a.Cooldown,
                    cooldown_remaining = 0, available = true,
                    class_key = a.ClassKey, specialization = a.Specialization ?? string.Empty, basic = a.Basic,
                    base_description = a.Description,
                    build_description = a.Basic ? "Always ready in combat beside the abilities you equip." : "Equip it in an open " + a.Category + " slot.",
                    unlocked = true, equipped = build.Equipped.Contains(a.Id), victories = 0,
                    unlock = new { kind = "starter", label = a.Basic ? "Class basic" : "Starter ability", count = 0 },
                }).ToArray(),
                talent_choices = AbilityContent.TalentsOf(c.ClassKey).Select(t =>
                {
                    int rank = build.Talents.Count(key => key == t.Key);
                    return new
                    {
                        key = t.Key, specialization = t.Specialization, label = t.Label, description = t.Description,
                        selected = rank > 0, rank, max_rank = t.MaxRank, row = t.Row, required_previous_points = t.RequiredPreviousPoints,
                    };
                }).ToArray(),
            };
        }
    }
}
