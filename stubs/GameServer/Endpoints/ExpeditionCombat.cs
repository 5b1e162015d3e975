// Stand-in for the game's API server, not the server. One solo run (a zone expedition or the daily
// boss) and its plain, deterministic combat rules: the player acts, then the monster answers.
// Damage = (average weapon damage + attack) × ability power, critical when the accumulated crit
// chance reaches 1, reduced by the defender's mitigation Def / (Def + 10 + 2.5 × level) and by
// status multipliers. Cooldowns count the player's turns; statuses count the monster's turns.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenvoVio.GameServer.Endpoints
{
    /// <summary>CombatEventData (Core/InventoryModels.cs); unset fields are left out of the JSON.</summary>
    public sealed class CombatEvent
    {
        public int id { get; set; }
        public string type { get; set; }
        public string actor { get; set; }
        public string actor_label { get; set; }
        public string target { get; set; }
        public string target_label { get; set; }
        public string monster_name { get; set; }
        public string action_id { get; set; }
        public string action_label { get; set; }
        public string label { get; set; }
        public object intent { get; set; }
        public int amount { get; set; }
        public bool critical { get; set; }
        public object status { get; set; }
        public string status_id { get; set; }
        public string dot { get; set; }
    }

    public sealed class ActiveStatus
    {
        public StatusInfo Info;
        public int Remaining;
        public int TickDamage;
        public string SourceAbility;
    }

    public sealed class Fighter
    {
        public string Id, Key, Name, ClassKey;
        public int Level, Hp, MaxHp, Turns;
        public double Atk, Def, Spd, Crit, CritMultiplier, MinDamage, MaxDamage;
        public object WeaponAppearance;
        public readonly List<ActiveStatus> Statuses = new List<ActiveStatus>();

        public double Multiplier(string stat) =>
            Statuses.Where(status => status.Info.Stat == stat).Aggregate(1.0, (value, status) => value * status.Info.Multiplier);

        public double Mitigation
        {
            get
            {
                double def = Def * Multiplier("defense");
                return Math.Min(0.75, def / (def + 10 + 2.5 * Level));
            }
        }
    }

    public sealed class ExpeditionRun
    {
        public readonly string Id = Guid.NewGuid().ToString();
        /// <summary>"expedition" or "daily_boss".</summary>
        public string Kind;
        public ZoneInfo Zone;
        public BossTier Boss;
        public string Day;
        /// <summary>DailyBossData of a boss run, fixed when it starts.</summary>
        public JsonNode BossData;
        public bool Boosted;
        public MonsterInfo[] Encounters;
        public int EncounterIndex = 1;
        public int Revision = 1;
        public Fighter Player, Monster;
        public AbilityInfo[] Abilities;
        public readonly Dictionary<string, int> Cooldowns = new Dictionary<string, int>();
        /// <summary>The events of the latest step (the start, or the last action).</summary>
        public List<CombatEvent> Events = new List<CombatEvent>();
        int nextEventId;
        double critMeter;
        bool intentPending;
        public bool Completed, Survived;
        public int Xp, Gold;
        /// <summary>ExpeditionResultData, set by whoever pays the rewards once Completed.</summary>
        public object Result;

        public ExpeditionRun(string kind, Character character, AbilityInfo[] abilities, MonsterInfo[] encounters)
        {
            Kind = kind;
            Abilities = abilities;
            Encounters = encounters;
            Player = new Fighter
            {
                Id = "player", Key = "player", Name = character.Name, ClassKey = character.ClassKey, Level = character.Level,
                Hp = character.MaxHp, MaxHp = character.MaxHp, Atk = character.Atk, Def = character.Def, Spd = character.Spd,
                Crit = character.Crit, CritMultiplier = character.CritMultiplier,
                MinDamage = character.WeaponDamage.Min, MaxDamage = character.WeaponDamage.Max,
                WeaponAppearance = character.Equipment.TryGetValue("weapon", out var weapon) ? new { key = weapon.PrototypeKey, rarity = weapon.Rarity } : null,
            };
            foreach (var ability in abilities) Cooldowns[ability.Id] = 0;
            NextMonster();
        }

        public string ZoneKey => Zone?.Key ?? AdventureContent.BossKey;
        public string ZoneLabel => Zone?.Label ?? "Daily Boss · " + AdventureContent.BossLabel;

        void NextMonster()
        {
            var info = Encounters[EncounterIndex - 1];
            Monster = new Fighter
            {
                Id = "monster", Key = info.Key, Name = info.Name, Level = info.Level, Hp = info.Hp, MaxHp = info.Hp,
                Atk = info.Atk, Def = info.Def, Spd = info.Spd,
            };
            intentPending = false;
            Add(new CombatEvent { type = "encounter_started", actor = "monster", actor_label = info.Name, monster_name = info.Name, label = info.Name });
        }

        CombatEvent Add(CombatEvent value)
        {
            value.id = ++nextEventId;
            value.monster_name ??= Monster?.Name;
            Events.Add(value);
            return value;
        }

        /// <summary>Whether the player may use this ability now.</summary>
        public bool Available(AbilityInfo ability) => !Completed && Cooldowns.GetValueOrDefault(ability.Id) == 0;

        /// <summary>One player action and the monster's answer. The caller has checked the revision
        /// and that the ability is available.</summary>
        public void Act(AbilityInfo ability)
        {
            Events = new List<CombatEvent>();
            foreach (var key in Cooldowns.Keys.ToList()) Cooldowns[key] = Math.Max(0, Cooldowns[key] - 1);
            Cooldowns[ability.Id] = ability.Cooldown;
            Player.Turns++;
            bool attack = ability.Category != "utility", atMonster = attack || ability.Status is { OnSelf: false };
            Add(new CombatEvent
            {
                type = "action_used", actor = "player", actor_label = Player.Name, target = atMonster ? "monster" : "player",
                target_label = atMonster ? Monster.Name : Player.Name, action_id = ability.Id, action_label = ability.Label,
            });
            double hitBase = (Player.MinDamage + Player.MaxDamage) / 2 + Player.Atk;
            if (attack)
            {
                double raw = hitBase * ability.Power * Player.Multiplier("damage_dealt");
                critMeter += Player.Crit;
                bool critical = critMeter >= 1;
                if (critical) { critMeter -= 1; raw *= Player.CritMultiplier; }
                int amount = Damage(raw, Monster);
                Monster.Hp = Math.Max(0, Monster.Hp - amount);
                Add(new CombatEvent
                {
                    type = "damage", actor = "player", actor_label = Player.Name, target = "monster", target_label = Monster.Name,
                    action_id = ability.Id, action_label = ability.Label, amount = amount, critical = critical,
                });
            }
            if (ability.Status != null && (ability.Status.OnSelf || Monster.Hp > 0))
                Apply(ability.Status.OnSelf ? Player : Monster, ability, (int)Math.Round(hitBase * ability.Status.TickPower, MidpointRounding.AwayFromZero));
            if (Monster.Hp <= 0) MonsterDefeated();
            else MonsterTurn();
            Revision++;
        }

        static int Damage(double raw, Fighter defender) =>
            Math.Max(1, (int)Math.Round(raw * (1 - defender.Mitigation) * defender.Multiplier("damage_taken"), MidpointRounding.AwayFromZero));

        void Apply(Fighter owner, AbilityInfo ability, int tickDamage)
        {
            var existing = owner.Statuses.FirstOrDefault(status => status.Info.Id == ability.Status.Id);
            var status = existing ?? new ActiveStatus { Info = ability.Status, SourceAbility = ability.Id };
            status.Remaining = ability.Status.Turns;
            status.TickDamage = Math.Max(1, tickDamage);
            if (existing == null) owner.Statuses.Add(status);
            Add(new CombatEvent
            {
                type = existing == null ? "status_applied" : "status_refreshed", actor = "player", actor_label = Player.Name,
                target = owner.Id, target_label = owner.Name, action_id = ability.Id, action_label = ability.Label,
                status = Status(status), status_id = status.Info.Id, label = status.Info.Label, dot = status.Info.Dot,
            });
        }

        void MonsterDefeated()
        {
            var info = Encounters[EncounterIndex - 1];
            Add(new CombatEvent { type = "defeated", actor = "player", actor_label = Player.Name, target = "monster", target_label = Monster.Name });
            Xp += info.Xp;
            Gold += info.Gold;
            if (EncounterIndex < Encounters.Length)
            {
                EncounterIndex++;
                NextMonster();
            }
            else
            {
                EncounterIndex = Encounters.Length + 1;
                Finish(true);
            }
        }

        void MonsterTurn()
        {
            // Damage over time lands first and may end the monster.
            foreach (var dot in Monster.Statuses.Where(status => status.Info.Kind == "dot").ToList())
            {
                Monster.Hp = Math.Max(0, Monster.Hp - dot.TickDamage);
                Add(new CombatEvent
                {
                    type = "dot_damage", actor = "player", actor_label = Player.Name, target = "monster", target_label = Monster.Name,
                    amount = dot.TickDamage, dot = dot.Info.Dot, status = Status(dot), status_id = dot.Info.Id, label = dot.Info.Label,
                });
                if (Monster.Hp <= 0) { MonsterDefeated(); return; }
            }
            Monster.Turns++;
            string actionId = Monster.Key + "_attack", actionLabel = Encounters[EncounterIndex - 1].AttackLabel;
            double power = 1;
            if (Kind == "daily_boss")
            {
                var ability = AdventureContent.BossAbilities[intentPending ? 1 : 0];
                (actionId, actionLabel, power) = (ability.Id, ability.Label, ability.Power);
                intentPending = false;
            }
            Add(new CombatEvent
            {
                type = "action_used", actor = "monster", actor_label = Monster.Name, target = "player", target_label = Player.Name,
                action_id = actionId, action_label = actionLabel,
            });
            int amount = Damage(Monster.Atk * power * Monster.Multiplier("damage_dealt"), Player);
            Player.Hp = Math.Max(0, Player.Hp - amount);
            Add(new CombatEvent
            {
                type = "damage", actor = "monster", actor_label = Monster.Name, target = "player", target_label = Player.Name,
                action_id = actionId, action_label = actionLabel, amount = amount,
            });
            if (Player.Hp <= 0)
            {
                Add(new CombatEvent { type = "defeated", actor = "monster", actor_label = Monster.Name, target = "player", target_label = Player.Name });
                Finish(false);
                return;
            }
            // The boss announces Event Horizon on its 2nd, 5th, 8th… turn and uses it on the next.
            if (Kind == "daily_boss" && Monster.Turns % 3 == 2)
            {
                intentPending = true;
                var horizon = AdventureContent.BossAbilities[1];
                Add(new CombatEvent
                {
                    type = "boss_telegraph", actor = "monster", actor_label = Monster.Name, target = "player", target_label = Player.Name,
                    action_id = horizon.Id, action_label = horizon.Label, intent = Intent(),
                });
            }
            Expire(Player);
            Expire(Monster);
        }

        void Expire(Fighter owner)
        {
            foreach (var status in owner.Statuses.ToList())
            {
                if (--status.Remaining > 0) continue;
                owner.Statuses.Remove(status);
                Add(new CombatEvent
                {
                    type = "status_expired", actor = owner.Id, actor_label = owner.Name, target = owner.Id, target_label = owner.Name,
                    status_id = status.Info.Id, label = status.Info.Label, action_id = status.SourceAbility,
                });
            }
        }

        void Finish(bool survived)
        {
            Completed = true;
            Survived = survived;
            Add(new CombatEvent { type = "expedition_completed", actor = "player", actor_label = Player.Name });
        }

        object Intent()
        {
            if (!intentPending) return null;
            var horizon = AdventureContent.BossAbilities[1];
            return new { key = horizon.Id, label = horizon.Label, description = horizon.Description, remaining = 1 };
        }

        static object Status(ActiveStatus s) => new
        {
            id = s.Info.Id, label = s.Info.Label, description = s.Info.Description, remaining_turns = s.Remaining, remaining = s.Remaining,
            source_ability_id = s.SourceAbility, kind = s.Info.Kind, stat = s.Info.Stat, multiplier = s.Info.Multiplier, dot = s.Info.Dot,
            stacks = 1, tick_damage = s.Info.Kind == "dot" ? s.TickDamage : 0, capacity = 0,
        };

        static double Speed(Fighter f) => Math.Round(f.Spd * f.Multiplier("speed"), 2);

        object Combatant(Fighter f, bool monster) => new
        {
            key = f.Key, name = f.Name, class_key = f.ClassKey, level = f.Level, hp = f.Hp, max_hp = f.MaxHp,
            defense_mitigation = Math.Round(f.Mitigation, 4),
            weapon_appearance = f.WeaponAppearance,
            intent = monster ? Intent() : null,
            strategy = monster && Kind == "daily_boss" ? AdventureContent.BossStrategy : null,
            assets = monster && Kind == "daily_boss" ? DailyBoss.Assets() : null,
        };

        /// <summary>ExpeditionSnapshot (Core/ApiModels.cs), frozen as JSON so it can be answered again.</summary>
        public JsonNode Snapshot() => JsonSerializer.SerializeToNode(new
        {
            run_id = Id,
            activity_kind = Kind,
            daily_boss = BossData?.DeepClone(),
            revision = Revision,
            encounter_index = EncounterIndex,
            encounter_count = Encounters.Length,
            zone_key = ZoneKey,
            zone = ZoneLabel,
            phase = Completed ? "completed" : "player_choice",
            player = Combatant(Player, false),
            turn_order = Completed ? Array.Empty<string>() : new[] { "player", "monster" },
            turn_progress = Completed ? Array.Empty<object>() : new object[]
            {
                new { actor_id = "player", progress = 1.0, speed = Speed(Player), turn_count = Player.Turns },
                new { actor_id = "monster", progress = Math.Round(Math.Min(0.95, Speed(Monster) / Math.Max(1, Speed(Player)) / 2), 2), speed = Speed(Monster), turn_count = Monster.Turns },
            },
            monster = Combatant(Monster, true),
            player_statuses = Player.Statuses.Select(Status).ToArray(),
            monster_statuses = Monster.Statuses.Select(Status).ToArray(),
            actions = Abilities.Select(ability => new
            {
                id = ability.Id, label = ability.Label, description = ability.Description, category = ability.Category,
                cooldown = ability.Cooldown, cooldown_remaining = Cooldowns.GetValueOrDefault(ability.Id), available = Available(ability),
            }).ToArray(),
            events = Events.ToArray(),
            result = Result,
        }, Api.Json);
    }
}
