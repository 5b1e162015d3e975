// Stand-in for the game's API server, not the server. Group dungeons: the catalog, the open lobbies,
// a character's current dungeon, and the lobby and fight commands (create, join, sync, ready, start,
// actions, leave, acknowledge). Every command on an existing dungeon carries the revision of the
// snapshot it acted on (a stale one is refused with STALE_REVISION) and is answered with the next
// snapshot (Core/DungeonModels.cs DungeonSnapshot); leave and acknowledge answer without a dungeon,
// as does the character read when it is in none. The rules are in DungeonRuns.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenvoVio.GameServer.Endpoints
{
    public static class DungeonEndpoints
    {
        /// <summary>The client's DungeonRequest.</summary>
        public sealed record DungeonBody(int character_id, int revision, string dungeon_key, string action_id, string target_id, bool ready);

        /// <summary>True while the character belongs to a lobby, a fight or an unacknowledged result
        /// (for other modules, e.g. refusing an expedition with DUNGEON_IN_PROGRESS). Call under store.Sync.</summary>
        public static bool InDungeon(Store store, int characterId) => store.Module<DungeonState>().RunOf(characterId) != null;

        public static void Map(WebApplication app, Store store)
        {
            app.MapGet("/api/dungeons", (HttpContext http) =>
                Api.ForAccount(http, store, account => Api.Ok(new { dungeons = ForayRules.Dungeons.Select(Definition).ToArray() })));

            app.MapGet("/api/dungeon-lobbies", (HttpContext http) =>
                Api.ForAccount(http, store, account => Api.Ok(new
                {
                    lobbies = store.Module<DungeonState>().Runs.Values.Where(run => run.Phase == "lobby").OrderBy(run => run.Id)
                        .Select(run => Snapshot(run, 0)).ToArray(),
                })));

            app.MapGet("/api/characters/{id:int}/dungeon", (HttpContext http, int id) =>
                Api.ForCharacter(http, store, id, (account, character) =>
                {
                    var run = store.Module<DungeonState>().RunOf(character.Id);
                    if (run == null) return Api.Ok();
                    ForayRules.Tick(store, run);
                    return Api.Ok(new { dungeon = Snapshot(run, character.Id) });
                }));

            app.MapPost("/api/dungeon-lobbies", async (HttpContext http) =>
            {
                var body = await Api.Body<DungeonBody>(http);
                if (body == null || body.character_id <= 0) return Api.Invalid("Choose a character.");
                return Api.ForCharacter(http, store, body.character_id, (account, character) =>
                {
                    var state = store.Module<DungeonState>();
                    var info = ForayRules.Find(body.dungeon_key);
                    if (info == null) return Api.NotFound("No such dungeon.");
                    Admit(state, info, character);
                    var run = new ForayRun { Id = ++state.NextRunId, Info = info, HostCharacterId = character.Id };
                    run.Members.Add(NewMember(character));
                    state.Runs[run.Id] = run;
                    return Api.Ok(new { dungeon = Snapshot(run, character.Id) });
                });
            });

            app.MapPost("/api/dungeon-lobbies/{id:int}/join", async (HttpContext http, int id) =>
            {
                var body = await Api.Body<DungeonBody>(http);
                if (body == null || body.character_id <= 0) return Api.Invalid("Choose a character.");
                return Api.ForCharacter(http, store, body.character_id, (account, character) =>
                {
                    var state = store.Module<DungeonState>();
                    if (!state.Runs.TryGetValue(id, out var run)) return NotFound();
                    if (run.Phase != "lobby") return Api.Conflict("LOBBY_CLOSED", "That party has already set out.");
                    if (run.Members.Count >= ForayRules.PartySize) return Api.Conflict("LOBBY_FULL", "That party is full.");
                    Admit(state, run.Info, character);
                    run.Members.Add(NewMember(character));
                    return Next(run, character);
                });
            });

            Command(app, store, "sync", false, (run, member, character, body) => Api.Ok(new { dungeon = Snapshot(run, character.Id) }));

            Command(app, store, "ready", true, (run, member, character, body) =>
            {
                if (run.Phase != "lobby") return Api.Conflict("LOBBY_CLOSED", "The party has already set out.");
                member.Ready = body.ready;
                return Next(run, character);
            });

            Command(app, store, "start", true, (run, member, character, body) =>
            {
                if (run.Phase != "lobby") return Api.Conflict("LOBBY_CLOSED", "The party has already set out.");
                if (run.HostCharacterId != character.Id) return Api.Fail(403, "NOT_HOST", "Only the party's host can start the dungeon.");
                if (run.Members.Any(m => !m.Ready)) return Api.Conflict("PARTY_NOT_READY", "Every hero must be ready first.");
                ForayRules.Start(store, run);
                return Next(run, character);
            });

            Command(app, store, "actions", true, (run, member, character, body) =>
            {
                if (run.Phase != "player_turn") return Api.Conflict("NOT_IN_COMBAT", "The party is not fighting.");
                var actor = member.Actor;
                if (actor == null || !actor.Alive) return Api.Conflict("HERO_DOWN", "You are down and cannot act.");
                if (run.TurnActorId != actor.Id) return Api.Conflict("NOT_YOUR_TURN", "It is not your turn yet.");
                var ability = ForayRules.AbilitiesOf(member.ClassKey).FirstOrDefault(a => a.Id == body.action_id);
                if (ability == null) return Api.Invalid("You do not know that ability.");
                if (member.CooldownOf(ability.Id) > 0) return Api.Conflict("ABILITY_ON_COOLDOWN", ability.Label + " is not ready yet.");
                if (!ForayRules.AcceptsTargetId(run, ability, actor, body.target_id))
                    return Api.Fail(400, "INVALID_TARGET", ability.Label + " cannot target that.");
                ForayRules.Act(store, run, member, ability, body.target_id);
                return Next(run, character);
            });

            Command(app, store, "leave", true, (run, member, character, body) =>
            {
                ForayRules.Leave(store, store.Module<DungeonState>(), run, member);
                return Api.Ok(new { message = "You left the party." });
            });

            Command(app, store, "acknowledge", true, (run, member, character, body) =>
            {
                if (run.Phase != "completed") return Api.Conflict("DUNGEON_NOT_COMPLETED", "The dungeon is not finished yet.");
                ForayRules.Leave(store, store.Module<DungeonState>(), run, member);
                return Api.Ok(new { message = "Welcome back to town." });
            });
        }

        /// <summary>POST /api/dungeon-lobbies/{id}/{verb} for a current member of that dungeon.</summary>
        static void Command(WebApplication app, Store store, string verb, bool checkRevision, Func<ForayRun, ForayMember, Character, DungeonBody, IResult> command)
        {
            app.MapPost("/api/dungeon-lobbies/{id:int}/" + verb, async (HttpContext http, int id) =>
            {
                var body = await Api.Body<DungeonBody>(http);
                if (body == null || body.character_id <= 0) return Api.Invalid("Choose a character.");
                return Api.ForCharacter(http, store, body.character_id, (account, character) =>
                {
                    var run = store.Module<DungeonState>().Runs.GetValueOrDefault(id);
                    var member = run?.Member(character.Id);
                    if (member == null) return NotFound();
                    ForayRules.Tick(store, run);
                    if (checkRevision && body.revision != run.Revision)
                        return Api.Conflict("STALE_REVISION", "The dungeon has moved on since then. Showing the latest state.");
                    return command(run, member, character, body);
                });
            });
        }

        static IResult NotFound() => Api.Fail(404, "DUNGEON_NOT_FOUND", "That dungeon party no longer exists.");

        static IResult Next(ForayRun run, Character viewer)
        {
            run.Revision++;
            return Api.Ok(new { dungeon = Snapshot(run, viewer.Id) });
        }

        /// <summary>Throws unless the character may enter this dungeon now.</summary>
        static void Admit(DungeonState state, ForayInfo info, Character character)
        {
            if (state.RunOf(character.Id) != null)
                throw new ApiException(409, "DUNGEON_IN_PROGRESS", character.Name + " is already in a dungeon party.");
            if (character.Level < info.MinLevel)
                throw new ApiException(409, "LEVEL_TOO_LOW", info.Label + " requires level " + info.MinLevel + ".");
        }

        static ForayMember NewMember(Character c) => new ForayMember { CharacterId = c.Id, Name = c.Name, ClassKey = c.ClassKey, Level = c.Level };

        /// <summary>DungeonDefinition.</summary>
        static object Definition(ForayInfo d) => new
        {
            key = d.Key, label = d.Label, description = d.Description, zone_key = d.ZoneKey, level = d.Level, min_level = d.MinLevel,
            recommended_level = d.RecommendedLevel, boss_level = d.BossLevel, encounter_count = ForayInfo.EncounterCount,
        };

        /// <summary>DungeonSnapshot as the viewer sees it (its abilities and result); viewer 0 for the lobby list.</summary>
        static object Snapshot(ForayRun run, int viewer)
        {
            var member = run.Member(viewer);
            bool fighting = run.Phase == "player_turn";
            var order = fighting ? TurnOrder(run) : Array.Empty<ForayFighter>();
            return new
            {
                id = run.Id, revision = run.Revision, level = run.Info.Level, min_level = run.Info.MinLevel, host_character_id = run.HostCharacterId,
                encounter_index = run.EncounterIndex, encounter_count = ForayInfo.EncounterCount, round = run.Round, phase = run.Phase,
                dungeon_key = run.Info.Key, label = run.Info.Label, zone_key = run.Info.ZoneKey, turn_actor_id = run.TurnActorId ?? string.Empty,
                outcome = run.Outcome, turn_deadline = run.TurnDeadline,
                turn_order = order.Select(a => a.Id).ToArray(),
                turn_progress = order.Select((a, rank) => new { actor_id = a.Id, progress = Math.Round(1 - (double)rank / order.Length, 3), speed = 1, turn_count = a.TurnCount }).ToArray(),
                members = run.Members.Where(m => m.Present).Select(m => new { character_id = m.CharacterId, level = m.Level, name = m.Name, class_key = m.ClassKey, ready = m.Ready }).ToArray(),
                actors = run.Actors.Select(Actor).ToArray(),
                actions = member == null ? Array.Empty<object>() : ForayRules.AbilitiesOf(member.ClassKey).Select(a => Ability(a, member)).ToArray(),
                events = run.Events.ToArray(),
                result = run.Phase == "completed" ? member?.Result : null,
            };
        }

        /// <summary>Who acts from now on: the turn hero and the heroes after it, the enemies, then the heroes before it.</summary>
        static ForayFighter[] TurnOrder(ForayRun run)
        {
            var players = run.Players.ToList();
            int current = Math.Max(0, players.FindIndex(p => p.Id == run.TurnActorId));
            return players.Skip(current).Concat(run.Enemies).Concat(players.Take(current)).Where(a => a.Alive).ToArray();
        }

        /// <summary>DungeonActor.</summary>
        static object Actor(ForayFighter a) => new
        {
            id = a.Id, team = a.Team, key = a.Key, name = a.Name, class_key = a.ClassKey ?? string.Empty, intent = a.Alive ? a.Intent ?? string.Empty : string.Empty,
            character_id = a.CharacterId, level = a.Level, hp = a.Hp, max_hp = a.MaxHp, defense_mitigation = Math.Round(a.Mitigation, 4),
            is_boss = a.IsBoss, departed = a.Departed,
            weapon_appearance = a.Weapon != null ? new { key = a.Weapon.PrototypeKey, rarity = a.Weapon.Rarity } : null,
            statuses = a.Status != null ? new object[] { ForayRules.StatusShape(a.Status) } : Array.Empty<object>(),
            parts = a.Part != null
                ? new object[] { new { id = a.Part.Id, name = a.Part.Name, kind = a.Part.Kind, hp = a.Part.Hp, max_hp = a.Part.MaxHp, broken = a.Part.Broken } }
                : Array.Empty<object>(),
        };

        /// <summary>DungeonAbility with the member's cooldown.</summary>
        static object Ability(ForayAbility a, ForayMember member)
        {
            int remaining = member.CooldownOf(a.Id);
            return new
            {
                id = a.Id, label = a.Label, description = a.Description, category = a.Category, cooldown = a.Cooldown, cooldown_remaining = remaining,
                available = remaining == 0 && (member.Actor == null || member.Actor.Alive), target = a.Target, can_target_ally = a.CanTargetAlly,
            };
        }
    }
}
