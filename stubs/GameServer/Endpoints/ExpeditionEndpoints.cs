// Stand-in for the game's API server, not the server. The adventure map, solo expeditions, their
// combat actions and the daily boss with its saved set-piece rewards. A character has at most one
// running run; a finished run pays its xp, gold and loot at once and is no longer restorable.
// Answers to commands carrying a request_id are kept, so a repeated request_id gets the same reply.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenvoVio.GameServer.Endpoints
{
    /// <summary>Per-store state of this module: store.Module&lt;AdventureState&gt;().For(character).</summary>
    public sealed class AdventureState
    {
        public readonly Dictionary<int, AdventureRecord> Records = new Dictionary<int, AdventureRecord>();

        public AdventureRecord For(Character character)
        {
            if (!Records.TryGetValue(character.Id, out var record)) Records[character.Id] = record = new AdventureRecord();
            return record;
        }
    }

    public sealed class PendingBossReward
    {
        public string RunId, Day;
        public int Tier;
        public Item Item;
    }

    public sealed class AdventureRecord
    {
        public const int KeptAnswers = 256;
        public ExpeditionRun Active;
        /// <summary>request_id → the snapshot answered for it (start, boss start and actions).</summary>
        public readonly Dictionary<string, JsonNode> Answers = new Dictionary<string, JsonNode>();
        readonly Queue<string> answerOrder = new Queue<string>();
        /// <summary>Bracket key → when its map fragment was found (first victory in that bracket).</summary>
        public readonly Dictionary<string, DateTime> Fragments = new Dictionary<string, DateTime>();
        public bool TownAcknowledged;
        public string BonusDay;
        public int BonusUsed;
        public string BossClaimedDay;
        public readonly List<PendingBossReward> PendingRewards = new List<PendingBossReward>();
        /// <summary>run_id → the reward already moved into the backpack.</summary>
        public readonly Dictionary<string, PendingBossReward> DeliveredRewards = new Dictionary<string, PendingBossReward>();
        public int Victories;

        public JsonNode Remember(string requestId, JsonNode snapshot)
        {
            if (requestId == null) return snapshot;
            Answers[requestId] = snapshot;
            answerOrder.Enqueue(requestId);
            while (answerOrder.Count > KeptAnswers) Answers.Remove(answerOrder.Dequeue());
            return snapshot;
        }

        public bool TownUnlocked => AdventureContent.Brackets.All(bracket => Fragments.ContainsKey(bracket.Key));

        public int BonusRemaining(DateTime now)
        {
            if (BonusDay != DailyBoss.Day(now)) { BonusDay = DailyBoss.Day(now); BonusUsed = 0; }
            return Math.Max(0, AdventureContent.DailyBoostedRuns - BonusUsed);
        }
    }

    /// <summary>The daily boss: one boss, a tier by the character's level, one victory a day, and a
    /// set piece for the character's class whose slot turns with the day.</summary>
    public static class DailyBoss
    {
        public static string Day(DateTime now) => now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        public static string Time(DateTime value) => value.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        public static BossTier TierFor(Character character) =>
            AdventureContent.BossTiers.LastOrDefault(tier => tier.MinLevel <= character.Level) ?? AdventureContent.BossTiers[0];
        public static string RewardSlot(DateTime now) =>
            AdventureContent.BossRewardSlots[(int)((now.Date - DateTime.UnixEpoch).TotalDays % AdventureContent.BossRewardSlots.Length)];
        public static bool Claimed(AdventureRecord record, DateTime now) => record.BossClaimedDay == Day(now);

        public static object Assets() => new
        {
            background = "QuaveZo/Art/DailyBoss/Backgrounds/" + AdventureContent.BossKey,
            portrait = "QuaveZo/Art/DailyBoss/Portraits/" + AdventureContent.BossKey,
            icon = "QuaveZo/Art/DailyBoss/Icons/" + AdventureContent.BossKey,
            map_portrait = "QuaveZo/Art/DailyBoss/Map/" + AdventureContent.BossKey,
        };

        public static MonsterInfo Monster(BossTier tier) => new MonsterInfo(AdventureContent.BossKey, AdventureContent.BossLabel, tier.BossLevel,
            tier.Hp, tier.Atk, tier.Def, tier.Spd, tier.Xp, tier.Gold, AdventureContent.BossAbilities[0].Label);

        /// <summary>DailyBossRewardData for today: the day's set piece of the character's class and tier.</summary>
        public static object Reward(Character character, BossTier tier, DateTime now)
        {
            var piece = AdventureContent.BossSetPiece(character.ClassKey, RewardSlot(now), tier.Tier);
            return new
            {
                kind = "set_piece", set_id = piece.Set.Key, slot = piece.Slot, label = piece.Name,
                appearance = piece.PrototypeKey, prototype_key = piece.PrototypeKey, tier = tier.Tier, amount = 1,
                set = Shapes.SetInfo(piece.Set, character),
            };
        }

        public static object Pending(Character character, AdventureRecord record) => record.PendingRewards.Select(reward => new
        {
            run_id = reward.RunId, day = reward.Day, tier = reward.Tier, item = Shapes.Item(reward.Item, false),
            can_collect = character.Backpack.Count < character.InventoryCapacity,
        }).ToArray();

        /// <summary>DailyBossData (Core/DailyBossModels.cs) for this character now.</summary>
        public static JsonObject Data(Character character, AdventureRecord record, DateTime now)
        {
            var tier = TierFor(character);
            bool unlocked = character.Level >= tier.MinLevel, claimed = Claimed(record, now);
            return (JsonObject)JsonSerializer.SerializeToNode(new
            {
                day = Day(now), server_time = Time(now), resets_at = Time(now.Date.AddDays(1)),
                boss_key = AdventureContent.BossKey, label = AdventureContent.BossLabel, theme = AdventureContent.BossTheme,
                strategy = AdventureContent.BossStrategy, entry_note = AdventureContent.BossEntryNote,
                block_reason = !unlocked ? "Reach level " + tier.MinLevel + " to face the " + AdventureContent.BossLabel + "."
                    : claimed ? "Today's " + AdventureContent.BossLabel + " is defeated. A new challenge comes with the daily reset." : null,
                character_id = character.Id, tier = tier.Tier, min_level = tier.MinLevel, boss_level = tier.BossLevel,
                unlocked, available = unlocked && !claimed, claimed,
                assets = Assets(),
                abilities = AdventureContent.BossAbilities.Select(ability => new { id = ability.Id, label = ability.Label, description = ability.Description }).ToArray(),
                reward = Reward(character, tier, now),
                pending_rewards = Pending(character, record),
            }, Api.Json);
        }
    }

    public static class ExpeditionEndpoints
    {
        public sealed record StartBody(string zone_key);
        public sealed record BossStartBody(int tier, string request_id);
        public sealed record ActionBody(string action_id, string run_id, string request_id, int revision);
        public sealed record CollectBody(string request_id);

        public static void Map(WebApplication app, Store store)
        {
            app.MapGet("/api/characters/{id:int}/adventure-map", (HttpContext http, int id) =>
                Api.ForCharacter(http, store, id, (account, character) =>
                    Api.Ok(new { map = AdventureMap(character, store.Module<AdventureState>().For(character), DateTime.UtcNow) })));

            app.MapPost("/api/characters/{id:int}/progression/acknowledge-town", (HttpContext http, int id) =>
                Api.ForCharacter(http, store, id, (account, character) =>
                {
                    var record = store.Module<AdventureState>().For(character);
                    if (!record.TownUnlocked) return Api.Conflict("TOWN_NOT_DISCOVERED", "Find every map fragment before acknowledging the next town.");
                    record.TownAcknowledged = true;
                    return Api.Ok(new { progression = Progression(character, record) });
                }));

            app.MapPost("/api/characters/{id:int}/expeditions", async (HttpContext http, int id) =>
            {
                var body = await Api.Body<StartBody>(http);
                return Api.ForCharacter(http, store, id, (account, character) =>
                {
                    if (string.IsNullOrWhiteSpace(body?.zone_key)) return Api.Invalid("Choose a destination.");
                    var record = store.Module<AdventureState>().For(character);
                    var now = DateTime.UtcNow;
                    var zone = AdventureContent.Zones.FirstOrDefault(value => value.Key == body.zone_key);
                    if (zone == null) return Api.NotFound("That destination does not exist.");
                    if (record.Active != null) return InProgress();
                    if (DungeonEndpoints.InDungeon(store, character.Id)) return InDungeon();
                    var bracket = AdventureContent.BracketOf(zone);
                    if (ActiveZone(bracket, now) != zone) return Api.Conflict("ZONE_INACTIVE", zone.Label + " is not open right now. Choose the active destination of its bracket.");
                    if (character.Level < bracket.MinLevel) return Api.Conflict("ZONE_LOCKED", "Reach level " + bracket.MinLevel + " to enter " + zone.Label + ".");
                    bool boosted = record.BonusRemaining(now) > 0;
                    if (boosted) record.BonusUsed++;
                    var run = new ExpeditionRun("expedition", character, AbilitiesOf(store, character), zone.Monsters.Select(key => AdventureContent.Monsters[key]).ToArray())
                    {
                        Zone = zone, Day = DailyBoss.Day(now), Boosted = boosted,
                    };
                    record.Active = run;
                    return Api.Ok(new { expedition = run.Snapshot() });
                });
            });

            app.MapPost("/api/characters/{id:int}/daily-boss", async (HttpContext http, int id) =>
            {
                var body = await Api.Body<BossStartBody>(http);
                return Api.ForCharacter(http, store, id, (account, character) =>
                {
                    if (body == null || body.tier <= 0 || string.IsNullOrWhiteSpace(body.request_id)) return Api.Invalid("tier and request_id are required.");
                    var record = store.Module<AdventureState>().For(character);
                    if (record.Answers.TryGetValue(body.request_id, out var answered)) return Api.Ok(new { expedition = answered });
                    if (record.Active != null) return InProgress();
                    if (DungeonEndpoints.InDungeon(store, character.Id)) return InDungeon();
                    var now = DateTime.UtcNow;
                    var tier = DailyBoss.TierFor(character);
                    if (character.Level < tier.MinLevel) return Api.Conflict("DAILY_BOSS_LOCKED", "Reach level " + tier.MinLevel + " to face the " + AdventureContent.BossLabel + ".");
                    if (body.tier != tier.Tier) return Api.Conflict("DAILY_BOSS_TIER_CHANGED", "Today's challenge for you is tier " + tier.Tier + ". Reload the map.");
                    if (DailyBoss.Claimed(record, now)) return Api.Conflict("DAILY_BOSS_CLAIMED", "You have already defeated today's " + AdventureContent.BossLabel + ".");
                    var run = new ExpeditionRun("daily_boss", character, AbilitiesOf(store, character), new[] { DailyBoss.Monster(tier) })
                    {
                        Boss = tier, Day = DailyBoss.Day(now), BossData = DailyBoss.Data(character, record, now),
                    };
                    record.Active = run;
                    return Api.Ok(new { expedition = record.Remember(body.request_id, run.Snapshot()) });
                });
            });

            app.MapGet("/api/characters/{id:int}/daily-boss", (HttpContext http, int id) =>
                Api.ForCharacter(http, store, id, (account, character) =>
                    Api.Ok(new { daily_boss = DailyBoss.Data(character, store.Module<AdventureState>().For(character), DateTime.UtcNow) })));

            app.MapPost("/api/characters/{id:int}/daily-boss/rewards/{runId}", async (HttpContext http, int id, string runId) =>
            {
                var body = await Api.Body<CollectBody>(http);
                return Api.ForCharacter(http, store, id, (account, character) =>
                {
                    if (string.IsNullOrWhiteSpace(body?.request_id)) return Api.Invalid("request_id is required.");
                    var record = store.Module<AdventureState>().For(character);
                    if (record.DeliveredRewards.TryGetValue(runId, out var delivered)) return Collected(character, delivered, body.request_id, true);
                    var reward = record.PendingRewards.FirstOrDefault(value => value.RunId == runId);
                    if (reward == null) return Api.NotFound("There is no saved reward for that run.");
                    if (character.Backpack.Count >= character.InventoryCapacity) return Api.Conflict("INVENTORY_FULL", "Your backpack is full. Free a slot to collect the reward.");
                    record.PendingRewards.Remove(reward);
                    record.DeliveredRewards[runId] = reward;
                    character.Backpack.Add(reward.Item);
                    return Collected(character, reward, body.request_id, false);
                });
            });

            app.MapPost("/api/characters/{id:int}/expedition/actions", async (HttpContext http, int id) =>
            {
                var body = await Api.Body<ActionBody>(http);
                return Api.ForCharacter(http, store, id, (account, character) =>
                {
                    if (body == null || string.IsNullOrWhiteSpace(body.action_id) || string.IsNullOrWhiteSpace(body.run_id)
                        || string.IsNullOrWhiteSpace(body.request_id) || body.revision <= 0)
                        return Api.Invalid("action_id, run_id, request_id and revision are required.");
                    var record = store.Module<AdventureState>().For(character);
                    if (record.Answers.TryGetValue(body.request_id, out var answered)) return Api.Ok(new { expedition = answered });
                    var run = record.Active;
                    if (run == null || run.Id != body.run_id || run.Revision != body.revision)
                        return Api.Conflict("STALE_COMBAT_STATE", "The fight has moved on since that action was chosen.");
                    var ability = run.Abilities.FirstOrDefault(value => value.Id == body.action_id);
                    if (ability == null) return Api.Invalid("That ability cannot be used here.");
                    if (!run.Available(ability)) return Api.Conflict("ACTION_UNAVAILABLE", ability.Label + " is still recovering.");
                    run.Act(ability);
                    if (run.Completed) Complete(store, character, record, run, DateTime.UtcNow);
                    return Api.Ok(new { expedition = record.Remember(body.request_id, run.Snapshot()) });
                });
            });

            app.MapGet("/api/characters/{id:int}/expedition", (HttpContext http, int id) =>
                Api.ForCharacter(http, store, id, (account, character) =>
                {
                    var run = store.Module<AdventureState>().For(character).Active;
                    return run == null
                        ? Api.Fail(404, "NO_ACTIVE_EXPEDITION", "This character is not on an expedition.")
                        : Api.Ok(new { expedition = run.Snapshot() });
                }));
        }

        static IResult InProgress() => Api.Conflict("EXPEDITION_IN_PROGRESS", "Finish the current adventure before starting another.");
        static IResult InDungeon() => Api.Conflict("DUNGEON_IN_PROGRESS", "Leave your dungeon party before setting out alone.");

        /// <summary>True while the character has a running solo run (for other modules, e.g. refusing a
        /// dungeon with EXPEDITION_IN_PROGRESS). Call under store.Sync.</summary>
        public static bool OnExpedition(Store store, Character character) => store.Module<AdventureState>().For(character).Active != null;

        static IResult Collected(Character character, PendingBossReward reward, string requestId, bool already) =>
            Api.Ok(new { result = new { run_id = reward.RunId, request_id = requestId, already_delivered = already, loot = new[] { Shapes.Item(reward.Item, character.Equipped.Contains(reward.Item)) } } });

        /// <summary>The abilities a character fights with: the ability book's class basics and equipped
        /// abilities, with AdventureContent's combat numbers.</summary>
        public static AbilityInfo[] AbilitiesOf(Store store, Character character) =>
            store.Module<AbilityBookState>().CombatAbilities(character).Select(AdventureContent.Combat).ToArray();

        static long Period(DateTime now) => (long)((now - DateTime.UnixEpoch).TotalHours / AdventureContent.RotationHours);

        /// <summary>The bracket's open zone during this rotation window.</summary>
        public static ZoneInfo ActiveZone(BracketInfo bracket, DateTime now) => bracket.Zones[(int)(Period(now) % bracket.Zones.Length)];

        /// <summary>Pays a finished run: xp, gold, one loot item (sold if the backpack is full), the
        /// bracket's map fragment, or for the daily boss the day's claim and a saved set piece.</summary>
        static void Complete(Store store, Character character, AdventureRecord record, ExpeditionRun run, DateTime now)
        {
            int xp = run.Xp, gold = run.Gold, overflowGold = 0;
            var loot = new List<object>();
            var overflow = new List<object>();
            object bossCompletion = null;
            if (run.Survived && run.Zone != null)
            {
                xp += run.Zone.CompletionXp;
                gold += run.Zone.CompletionGold;
                var table = AdventureContent.LootFor(run.Zone, character.ClassKey);
                var item = store.CreateItem(AdventureContent.Template(table[record.Victories % table.Count]));
                if (character.Backpack.Count < character.InventoryCapacity)
                {
                    character.Backpack.Add(item);
                    loot.Add(Shapes.Item(item, false));
                }
                else
                {
                    overflow.Add(new { name = item.Name, rarity = item.Rarity, slot = item.Slot, value = item.SellValue });
                    overflowGold += item.SellValue;
                }
                record.Fragments.TryAdd(AdventureContent.BracketOf(run.Zone).Key, now);
            }
            else if (run.Survived)
            {
                record.BossClaimedDay = run.Day;
                var slot = (string)run.BossData["reward"]["slot"];
                var reward = new PendingBossReward
                {
                    RunId = run.Id, Day = run.Day, Tier = run.Boss.Tier,
                    Item = store.CreateItem(AdventureContent.BossSetPiece(character.ClassKey, slot, run.Boss.Tier)),
                };
                var token = AdventureContent.BossTokenKey(run.Boss.Tier);
                character.Tokens[token] = character.Tokens.GetValueOrDefault(token) + AdventureContent.BossTokensPerVictory;
                record.PendingRewards.Add(reward);
                bossCompletion = new
                {
                    tier = run.Boss.Tier, day = run.Day, boss_key = AdventureContent.BossKey, run_id = run.Id, delivery_pending = true,
                    reward = run.BossData["reward"].DeepClone(),
                };
            }
            if (run.Survived) record.Victories++;
            if (run.Boosted)
            {
                xp = (int)Math.Round(xp * AdventureContent.BoostMultiplier, MidpointRounding.AwayFromZero);
                gold = (int)Math.Round(gold * AdventureContent.BoostMultiplier, MidpointRounding.AwayFromZero);
            }
            character.Gold += gold + overflowGold;
            var levels = character.AddXp(xp);
            run.Result = new
            {
                survived_all = run.Survived, gold_gained = gold, xp_gained = xp, levels_gained = levels.ToArray(),
                abilities_unlocked = Array.Empty<string>(), ability_unlocks = Array.Empty<object>(),
                loot = loot.ToArray(), overflow_sold = overflow.ToArray(), overflow_gold = overflowGold,
                daily_boss = bossCompletion,
            };
            record.Active = null;
        }

        /// <summary>MapProgressionData: one fragment per bracket (the next town opens with all of them)
        /// and the character's boss tokens.</summary>
        static object Progression(Character character, AdventureRecord record) => new
        {
            map_key = AdventureContent.MapKey,
            fragment_count = AdventureContent.Brackets.Count(bracket => record.Fragments.ContainsKey(bracket.Key)),
            fragment_total = AdventureContent.Brackets.Length,
            fragments = AdventureContent.Brackets.Select(bracket => new
            {
                bracket_key = bracket.Key,
                discovered_at = record.Fragments.TryGetValue(bracket.Key, out var found) ? DailyBoss.Time(found) : null,
                obtained = record.Fragments.ContainsKey(bracket.Key),
            }).ToArray(),
            town2_unlocked = record.TownUnlocked,
            town2_acknowledged = record.TownUnlocked && record.TownAcknowledged,
            materials = character.Tokens.Where(token => token.Key.StartsWith("boss_token_")).OrderBy(token => token.Key, StringComparer.Ordinal)
                .Select(token => new { key = token.Key, amount = token.Value }).ToArray(),
        };

        /// <summary>AdventureZoneCatalog (UI/AdventureZoneModels.cs) for this character now.</summary>
        static object AdventureMap(Character character, AdventureRecord record, DateTime now)
        {
            var rotatesAt = DailyBoss.Time(DateTime.UnixEpoch.AddHours((Period(now) + 1) * AdventureContent.RotationHours));
            int remaining = record.BonusRemaining(now);
            var bonus = new
            {
                daily_remaining = remaining, banked_remaining = 0, boosted_remaining = remaining,
                bank_capacity = AdventureContent.BonusBankCapacity, reset_at = DailyBoss.Time(now.Date.AddDays(1)), playable_without_bonus = true,
            };
            var boss = DailyBoss.Data(character, record, now);
            boss["position"] = JsonSerializer.SerializeToNode(AdventureContent.BossPosition);
            return new
            {
                map_key = AdventureContent.MapKey, label = AdventureContent.MapLabel, server_time = DailyBoss.Time(now),
                assets = new
                {
                    world_map = "QuaveZo/Art/Maps/" + AdventureContent.MapKey,
                    boss_backdrop = "QuaveZo/Art/DailyBoss/Backgrounds/" + AdventureContent.BossKey,
                },
                next_town = new { key = AdventureContent.NextTown.Key, label = AdventureContent.NextTown.Label, position = AdventureContent.NextTown.Position },
                zones = AdventureContent.Brackets.SelectMany(bracket => bracket.Zones.Select(zone =>
                {
                    bool active = ActiveZone(bracket, now) == zone;
                    return new
                    {
                        key = zone.Key, label = zone.Label, blurb = zone.Blurb, bracket_key = bracket.Key, theme = zone.Theme,
                        eligibility = character.Level >= bracket.MinLevel ? "Levels " + bracket.MinLevel + "–" + bracket.MaxLevel : "Reach level " + bracket.MinLevel,
                        rotates_at = rotatesAt, palette = zone.Palette, position = zone.Position,
                        encounters = zone.Monsters.Length, min_level = bracket.MinLevel, max_level = bracket.MaxLevel,
                        active, can_enter = active && character.Level >= bracket.MinLevel, bonus,
                        possible_enemies = zone.Monsters.Distinct().Select(key => new { key, label = AdventureContent.Monsters[key].Name }).ToArray(),
                    };
                })).ToArray(),
                daily_boss = boss,
                progression = Progression(character, record),
            };
        }
    }
}
