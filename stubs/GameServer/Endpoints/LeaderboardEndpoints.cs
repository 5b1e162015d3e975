// Stand-in for the game's API server, not the server. Leaderboards ranked from every character in
// the store (by level or by gearscore), and the public view of one character. Any signed-in account
// may read them.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenvoVio.GameServer.Endpoints
{
    public static class LeaderboardEndpoints
    {
        public const int MaxEntries = 100;

        public static void Map(WebApplication app, Store store)
        {
            app.MapGet("/api/leaderboards", (HttpContext http) =>
                Api.ForAccount(http, store, account =>
                {
                    string mode = http.Request.Query["mode"];
                    mode = string.IsNullOrEmpty(mode) ? "level" : mode;
                    if (mode != "level" && mode != "gearscore") return Api.Invalid("mode is level or gearscore.");
                    var ranked = Rank(store.Characters.Values, mode).Take(MaxEntries).ToList();
                    return Api.Ok(new
                    {
                        mode,
                        entries = ranked.Select((c, index) => new
                        {
                            rank = index + 1, character_id = c.Id, portrait_key = c.ClassKey, name = c.Name, class_key = c.ClassKey,
                            class_label = c.Class.Label, level = c.Level, gearscore = Math.Round(c.Gearscore, 4),
                        }).ToArray(),
                    });
                }));

            app.MapGet("/api/leaderboards/characters/{id:int}", (HttpContext http, int id) =>
                Api.ForAccount(http, store, account =>
                {
                    if (!store.Characters.TryGetValue(id, out var c)) return Api.NotFound("That traveller could not be found.");
                    return Api.Ok(new
                    {
                        character = new
                        {
                            character_id = c.Id, portrait_key = c.ClassKey, name = c.Name, class_key = c.ClassKey, class_label = c.Class.Label,
                            level = c.Level, gearscore = Math.Round(c.Gearscore, 4),
                            stats = new
                            {
                                max_hp = c.MaxHp, atk = Math.Round(c.Atk, 4), def = Math.Round(c.Def, 4), hp = Math.Min(c.Hp, c.MaxHp),
                                spd = Math.Round(c.Spd, 4), crit = Math.Round(c.Crit, 4), crit_damage = Math.Round(c.CritDamage, 4),
                                defense_mitigation = Math.Round(c.DefenseMitigation, 4),
                            },
                            equipment = Shapes.Equipment(c), weapon_damage = Shapes.WeaponDamage(c),
                        },
                    });
                }));
        }

        /// <summary>Level mode: level, then experience, then gearscore; gearscore mode: gearscore, then level.
        /// Ties go to the older character.</summary>
        static IEnumerable<Character> Rank(IEnumerable<Character> characters, string mode) =>
            mode == "gearscore"
                ? characters.OrderByDescending(c => c.Gearscore).ThenByDescending(c => c.Level).ThenBy(c => c.Id)
                : characters.OrderByDescending(c => c.Level).ThenByDescending(c => c.Xp).ThenByDescending(c => c.Gearscore).ThenBy(c => c.Id);
    }
}
