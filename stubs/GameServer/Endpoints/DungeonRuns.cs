// Stand-in for the game's API server, not the server. Group dungeons ("forays"): the fixed catalog
// and class abilities, the per-store runs (a run is a lobby first, then the party fight) and the
// simple fight rules: players act in join order, then every living enemy strikes the healthiest
// hero; two encounters, a pack and then a boss with one breakable shield (halves the damage to its
// body while intact) that telegraphs a double-damage slam every second strike. A missed turn
// guards automatically. DungeonEndpoints.cs answers the client's calls with these.
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenvoVio.GameServer.Endpoints
{
    public sealed record ForayEnemy(string Key, string Name, int Hp, int Damage);

    /// <summary>One dungeon: encounter 1 is Pack, encounter 2 the boss with its part.</summary>
    public sealed record ForayInfo(string Key, string Label, string Description, string ZoneKey, int Level, int MinLevel, int RecommendedLevel,
                                   int BossLevel, ForayEnemy[] Pack, ForayEnemy Boss, string PartName, int PartHp, int Xp, int Gold, string LootTemplate)
    {
        public const int EncounterCount = 2;
    }

    /// <summary>Kind "attack" deals Power × the hero's damage; "heal" restores Power × the target's
    /// maximum health; "guard" multiplies the target's damage taken by Power until the round ends.</summary>
    public sealed record ForayAbility(string Id, string Label, string Description, string Category, string Target, int Cooldown, string Kind, double Power)
    {
        public bool CanTargetAlly => Target == "ally";
    }

    public sealed class ForayPart
    {
        public string Id, Name, Kind;
        public int Hp, MaxHp;
        public bool Broken => Hp <= 0;
    }

    public sealed class ForayStatus
    {
        public string Id, Label, Description;
        public double Multiplier;
    }

    public sealed class ForayFighter
    {
        public string Id, Team, Key, Name, ClassKey, Intent;
        public int CharacterId, Level, Hp, MaxHp, Damage, TurnCount;
        /// <summary>A hero's damage before the ability's power: attack plus the weapon's average.</summary>
        public double Strength, Mitigation;
        public bool IsBoss, Departed;
        public Item Weapon;
        public ForayPart Part;
        public ForayStatus Status;
        public bool Alive => Hp > 0 && !Departed;
    }

    public sealed class ForayMember
    {
        public int CharacterId, Level;
        public string Name, ClassKey;
        public bool Ready, Departed, Acknowledged;
        /// <summary>Set when the run starts.</summary>
        public ForayFighter Actor;
        public readonly Dictionary<string, int> Cooldowns = new Dictionary<string, int>();
        /// <summary>The ExpeditionResultData shape, set when the run completes.</summary>
        public object Result;
        public bool Present => !Departed && !Acknowledged;
        public int CooldownOf(string abilityId) => Cooldowns.GetValueOrDefault(abilityId);
    }

    public sealed class ForayRun
    {
        public int Id, Revision = 1, HostCharacterId, EncounterIndex, Round, NextEventId;
        public string Phase = "lobby", Outcome = "", TurnActorId;
        public double TurnDeadline;
        public ForayInfo Info;
        public readonly List<ForayMember> Members = new List<ForayMember>();
        public readonly List<ForayFighter> Enemies = new List<ForayFighter>();
        public readonly List<object> Events = new List<object>();

        public IEnumerable<ForayFighter> Players => Members.Where(m => m.Actor != null).Select(m => m.Actor);
        public IEnumerable<ForayFighter> Actors => Players.Concat(Enemies);
        /// <summary>The character's membership while it still belongs to the run (not left, not acknowledged).</summary>
        public ForayMember Member(int characterId) => Members.FirstOrDefault(m => m.CharacterId == characterId && m.Present);
        public ForayFighter Actor(string id) => Actors.FirstOrDefault(a => a.Id == id);
    }

    /// <summary>Per-store state (store.Module&lt;DungeonState&gt;()).</summary>
    public sealed class DungeonState
    {
        public readonly Dictionary<int, ForayRun> Runs = new Dictionary<int, ForayRun>();
        public int NextRunId;

        public ForayRun RunOf(int characterId) => Runs.Values.FirstOrDefault(run => run.Member(characterId) != null);
    }

    public static class ForayRules
    {
        public const int PartySize = 3, TurnSeconds = 60, EventsKept = 24;

        public static readonly ForayInfo[] Dungeons =
        {
            new ForayInfo("whispering_crypt", "The Whispering Crypt", "A collapsed crypt under the old woods. Its bone warden still guards the gate.",
                          "whispering_woods", 3, 1, 3, 4, new[] { new ForayEnemy("crypt_rat", "Crypt Rat", 20, 8) },
                          new ForayEnemy("bone_warden", "Bone Warden", 40, 12), "Bone Shield", 10, 60, 40, "moonstone_charm"),
            new ForayInfo("drowned_hollow", "The Drowned Hollow", "Flooded caves where the marsh hag keeps her brood.",
                          "venom_marsh", 8, 5, 8, 9, new[] { new ForayEnemy("bog_lurker", "Bog Lurker", 45, 14), new ForayEnemy("bog_lurker", "Bog Lurker", 45, 14) },
                          new ForayEnemy("marsh_hag", "Marsh Hag", 120, 20), "Hex Totem", 30, 180, 120, "moonstone_charm"),
        };

        static readonly ForayAbility Guard = new ForayAbility("dungeon_guard", "Guard", "Brace yourself: take half damage until the round ends.",
                                                              "utility", "self", 0, "guard", 0.5);

        public static readonly Dictionary<string, ForayAbility[]> ClassAbilities = new Dictionary<string, ForayAbility[]>
        {
            ["warrior"] = new[]
            {
                new ForayAbility("warrior_slash", "Slash", "A steady cut at one enemy or a boss part.", "attack", "enemy", 0, "attack", 1.0),
                new ForayAbility("warrior_shield_slam", "Shield Slam", "A heavy blow for 180% damage.", "attack", "enemy", 2, "attack", 1.8),
                new ForayAbility("warrior_fortify", "Fortify", "Restore 30% of your health.", "utility", "self", 3, "heal", 0.3),
                Guard,
            },
            ["mage"] = new[]
            {
                new ForayAbility("mage_firebolt", "Firebolt", "A bolt of fire at one enemy or a boss part.", "attack", "enemy", 0, "attack", 1.0),
                new ForayAbility("mage_ice_lance", "Ice Lance", "A piercing lance for 180% damage.", "attack", "enemy", 2, "attack", 1.8),
                new ForayAbility("mage_frost_ward", "Frost Ward", "Ward a hero (or yourself): half damage until the round ends.", "utility", "ally", 3, "guard", 0.5),
                Guard,
            },
            ["rogue"] = new[]
            {
                new ForayAbility("rogue_quick_strike", "Quick Strike", "A fast stab at one enemy or a boss part.", "attack", "enemy", 0, "attack", 1.0),
                new ForayAbility("rogue_backstab", "Backstab", "Strike from the shadows for 180% damage.", "attack", "enemy", 2, "attack", 1.8),
                new ForayAbility("rogue_evasion", "Evasion", "Take a quarter of the damage until the round ends.", "utility", "self", 3, "guard", 0.25),
                Guard,
            },
        };

        public static ForayInfo Find(string key) => Dungeons.FirstOrDefault(info => info.Key == key);
        public static ForayAbility[] AbilitiesOf(string classKey) => ClassAbilities.GetValueOrDefault(classKey ?? string.Empty) ?? new[] { Guard };
        static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d;

        // ---- target rules, as the client's DungeonSnapshot.TargetOwner and DungeonAbility.AcceptsTargetId

        public static ForayFighter TargetOwner(ForayRun run, string targetId, out ForayPart part)
        {
            part = null;
            if (string.IsNullOrEmpty(targetId)) return null;
            var actor = run.Actor(targetId);
            if (actor != null) return actor;
            var owner = run.Enemies.FirstOrDefault(enemy => enemy.IsBoss && enemy.Part != null && enemy.Part.Id == targetId);
            part = owner?.Part;
            return owner;
        }

        public static bool AcceptsTarget(ForayAbility ability, ForayFighter caster, ForayFighter candidate)
        {
            if (candidate == null || candidate.Hp <= 0 || candidate.Departed) return false;
            if (ability.CanTargetAlly) return candidate.Team == "player";
            if (ability.Target == "self") return candidate.Id == caster?.Id;
            return candidate.Team == "enemy";
        }

        public static bool AcceptsTargetId(ForayRun run, ForayAbility ability, ForayFighter caster, string targetId)
        {
            var owner = TargetOwner(run, targetId, out var part);
            return AcceptsTarget(ability, caster, owner) && (part == null || (!ability.CanTargetAlly && ability.Target != "self" && !part.Broken));
        }

        // ---- the run

        public static void Start(Store store, ForayRun run)
        {
            foreach (var member in run.Members)
            {
                var c = store.Characters.GetValueOrDefault(member.CharacterId);
                member.Actor = new ForayFighter
                {
                    Id = "p" + member.CharacterId, Team = "player", Key = member.ClassKey, Name = member.Name, ClassKey = member.ClassKey,
                    CharacterId = member.CharacterId, Level = c?.Level ?? member.Level, MaxHp = c?.MaxHp ?? 100,
                    Mitigation = c?.DefenseMitigation ?? 0, Strength = c == null ? 10 : c.Atk + (c.WeaponDamage.Min + c.WeaponDamage.Max) / 2,
                    Weapon = c?.Equipment.GetValueOrDefault("weapon"),
                };
                member.Actor.Hp = member.Actor.MaxHp;
                member.Cooldowns.Clear();
            }
            run.Phase = "player_turn";
            run.Round = 1;
            StartEncounter(run, 1);
            GiveTurn(run, run.Players.First(p => p.Alive));
        }

        static void StartEncounter(ForayRun run, int index)
        {
            var info = run.Info;
            run.EncounterIndex = index;
            run.Enemies.Clear();
            if (index < ForayInfo.EncounterCount)
                for (int i = 0; i < info.Pack.Length; i++) run.Enemies.Add(Enemy(info.Pack[i], "e" + index + "_" + (i + 1), info.Level));
            else
            {
                var boss = Enemy(info.Boss, "boss", info.BossLevel);
                boss.IsBoss = true;
                boss.Part = new ForayPart { Id = "boss_shield", Name = info.PartName, Kind = "shield", Hp = info.PartHp, MaxHp = info.PartHp };
                run.Enemies.Add(boss);
            }
            Event(run, "encounter_started", null, null, null, "Encounter " + index + " of " + ForayInfo.EncounterCount + ": " +
                  string.Join(", ", run.Enemies.Select(e => e.Name)) + ".");
        }

        static ForayFighter Enemy(ForayEnemy e, string id, int level) => new ForayFighter
        {
            Id = id, Team = "enemy", Key = e.Key, Name = e.Name, Level = level, Hp = e.Hp, MaxHp = e.Hp, Damage = e.Damage, Mitigation = 0,
        };

        static void GiveTurn(ForayRun run, ForayFighter player)
        {
            run.TurnActorId = player.Id;
            run.TurnDeadline = Math.Round(Now + TurnSeconds, 3);
        }

        /// <summary>The turn actor uses an ability (already checked by the caller), then play moves on.</summary>
        public static void Act(Store store, ForayRun run, ForayMember member, ForayAbility ability, string targetId)
        {
            var actor = member.Actor;
            member.Cooldowns[ability.Id] = ability.Cooldown;
            actor.TurnCount++;
            var owner = TargetOwner(run, targetId, out var part);
            string targetName = part?.Name ?? owner.Name;
            Event(run, "action_used", actor.Id, targetId, ability, actor.Name + " uses " + ability.Label + (owner == actor ? "." : " on " + targetName + "."));
            if (ability.Kind == "attack")
            {
                int amount = (int)Math.Max(1, Math.Round(actor.Strength * ability.Power, MidpointRounding.AwayFromZero));
                if (part != null)
                {
                    amount = Math.Min(amount, part.Hp);
                    part.Hp -= amount;
                    Event(run, "damage", actor.Id, part.Id, ability, targetName + " takes " + amount + " damage" + (part.Broken ? " and breaks!" : "."), amount);
                }
                else
                {
                    if (owner.Part != null && !owner.Part.Broken) amount = Math.Max(1, amount / 2);
                    amount = Math.Min(amount, owner.Hp);
                    owner.Hp -= amount;
                    Event(run, "damage", actor.Id, owner.Id, ability, owner.Name + " takes " + amount + " damage" + (owner.Hp <= 0 ? " and falls." : "."), amount);
                }
            }
            else if (ability.Kind == "heal")
            {
                int amount = Math.Min(owner.MaxHp - owner.Hp, (int)Math.Round(owner.MaxHp * ability.Power));
                owner.Hp += amount;
                Event(run, "healed", actor.Id, owner.Id, ability, owner.Name + " recovers " + amount + " health.", amount);
            }
            else
            {
                owner.Status = new ForayStatus { Id = ability.Id, Label = ability.Label, Description = ability.Description, Multiplier = ability.Power };
                Event(run, "status_applied", actor.Id, owner.Id, ability, owner.Name + " is protected by " + ability.Label + ".", 0, owner.Status);
            }
            Advance(store, run, actor);
        }

        /// <summary>After `previous` has acted (or left): next encounter, victory, the next hero, or the enemies' strike.</summary>
        static void Advance(Store store, ForayRun run, ForayFighter previous)
        {
            if (!run.Enemies.Any(e => e.Alive))
            {
                if (run.EncounterIndex >= ForayInfo.EncounterCount) { Complete(store, run, "victory"); return; }
                EndRound(run);
                StartEncounter(run, run.EncounterIndex + 1);
                GiveTurn(run, run.Players.First(p => p.Alive));
                return;
            }
            var players = run.Players.ToList();
            var next = players.Skip(players.IndexOf(previous) + 1).FirstOrDefault(p => p.Alive);
            if (next != null) { GiveTurn(run, next); return; }
            EnemiesAct(run);
            if (!run.Players.Any(p => p.Alive)) { Complete(store, run, "defeat"); return; }
            EndRound(run);
            GiveTurn(run, run.Players.First(p => p.Alive));
        }

        static void EnemiesAct(ForayRun run)
        {
            foreach (var enemy in run.Enemies.Where(e => e.Alive))
            {
                var target = run.Players.Where(p => p.Alive).OrderByDescending(p => p.Hp).FirstOrDefault();
                if (target == null) return;
                bool slam = enemy.IsBoss && !string.IsNullOrEmpty(enemy.Intent);
                string label = slam ? "Grave Slam" : "Strike";
                double factor = (slam ? 2 : 1) * (1 - target.Mitigation) * (target.Status?.Multiplier ?? 1);
                int amount = Math.Min(target.Hp, (int)Math.Max(1, Math.Round(enemy.Damage * factor, MidpointRounding.AwayFromZero)));
                target.Hp -= amount;
                enemy.TurnCount++;
                string actionId = slam ? "boss_grave_slam" : "enemy_strike";
                Event(run, "action_used", enemy.Id, target.Id, null, enemy.Name + " uses " + label + " on " + target.Name + ".", 0, null, actionId, label);
                Event(run, "damage", enemy.Id, target.Id, null, target.Name + " takes " + amount + " damage" + (target.Hp <= 0 ? " and falls." : "."),
                      amount, null, actionId, label);
                if (enemy.IsBoss) enemy.Intent = slam ? null : "Grave Slam: double damage next round. Guard!";
            }
        }

        /// <summary>Round over: guards end and every cooldown counts down by one.</summary>
        static void EndRound(ForayRun run)
        {
            run.Round++;
            foreach (var actor in run.Actors) actor.Status = null;
            foreach (var member in run.Members)
                foreach (var key in member.Cooldowns.Keys.ToList())
                    if (member.Cooldowns[key] > 0) member.Cooldowns[key]--;
        }

        static void Complete(Store store, ForayRun run, string outcome)
        {
            run.Phase = "completed";
            run.Outcome = outcome;
            run.TurnActorId = null;
            run.TurnDeadline = 0;
            foreach (var actor in run.Actors) actor.Status = null;
            Event(run, "dungeon_completed", null, null, null, outcome == "victory" ? "The party defeated " + run.Info.Boss.Name + "!" : "The party has fallen.");
            foreach (var member in run.Members.Where(m => !m.Departed)) member.Result = Reward(store, run, member, outcome == "victory");
        }

        /// <summary>Victory: the dungeon's xp and gold and one item into the backpack (sold when full).</summary>
        static object Reward(Store store, ForayRun run, ForayMember member, bool victory)
        {
            var c = store.Characters.GetValueOrDefault(member.CharacterId);
            var loot = new List<object>();
            var sold = new List<object>();
            int gold = 0, xp = 0, overflowGold = 0;
            int[] levels = Array.Empty<int>();
            if (victory && c != null)
            {
                gold = run.Info.Gold;
                xp = run.Info.Xp;
                c.Gold += gold;
                levels = c.AddXp(xp).ToArray();
                var item = store.CreateItem(run.Info.LootTemplate);
                if (c.Backpack.Count < c.InventoryCapacity)
                {
                    c.Backpack.Add(item);
                    loot.Add(Shapes.Item(item, false));
                }
                else
                {
                    overflowGold = item.SellValue;
                    c.Gold += overflowGold;
                    sold.Add(new { name = item.Name, rarity = item.Rarity, slot = item.Slot, value = item.SellValue });
                }
            }
            return new
            {
                survived_all = victory && member.Actor?.Hp > 0, gold_gained = gold, xp_gained = xp, levels_gained = levels,
                abilities_unlocked = Array.Empty<string>(), ability_unlocks = Array.Empty<object>(),
                loot = loot.ToArray(), overflow_sold = sold.ToArray(), overflow_gold = overflowGold,
            };
        }

        /// <summary>A member leaves. In the lobby the host passes on; in the fight the hero departs
        /// (and the turn moves on); after it, leaving is acknowledging. An emptied run is dropped.</summary>
        public static void Leave(Store store, DungeonState state, ForayRun run, ForayMember member)
        {
            if (run.Phase == "lobby")
            {
                run.Members.Remove(member);
                if (run.HostCharacterId == member.CharacterId && run.Members.Count > 0) run.HostCharacterId = run.Members[0].CharacterId;
            }
            else if (run.Phase == "player_turn")
            {
                member.Departed = true;
                member.Actor.Departed = true;
                Event(run, "departed", member.Actor.Id, null, null, member.Name + " left the party.");
                if (run.TurnActorId == member.Actor.Id) Advance(store, run, member.Actor);
                else if (!run.Players.Any(p => p.Alive)) Complete(store, run, "defeat");
            }
            else member.Acknowledged = true;
            run.Revision++;
            if (!run.Members.Any(m => m.Present)) state.Runs.Remove(run.Id);
        }

        /// <summary>A turn not taken by its deadline guards automatically.</summary>
        public static void Tick(Store store, ForayRun run)
        {
            for (int guard = 0; guard <= PartySize && run.Phase == "player_turn" && Now > run.TurnDeadline; guard++)
            {
                var member = run.Members.First(m => m.Actor?.Id == run.TurnActorId);
                Act(store, run, member, AbilitiesOf(member.ClassKey).First(a => a.Id == Guard.Id), member.Actor.Id);
                run.Revision++;
            }
        }

        static void Event(ForayRun run, string type, string actor, string target, ForayAbility ability, string text,
                          int amount = 0, ForayStatus status = null, string actionId = null, string actionLabel = null)
        {
            run.Events.Add(new
            {
                id = ++run.NextEventId, type, actor, target, text, action_id = ability?.Id ?? actionId, action_label = ability?.Label ?? actionLabel,
                status_id = status != null ? status.Id : null, amount, critical = false, status = status != null ? StatusShape(status) : null,
            });
            if (run.Events.Count > EventsKept) run.Events.RemoveAt(0);
        }

        /// <summary>StatusData.</summary>
        public static object StatusShape(ForayStatus s) => new
        {
            id = s.Id, label = s.Label, description = s.Description, remaining_turns = 1, remaining = 1, source_ability_id = s.Id,
            kind = "buff", stat = "damage_taken", multiplier = s.Multiplier, stacks = 1, tick_damage = 0, capacity = 0,
        };
    }
}
