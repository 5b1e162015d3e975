// Stand-in for the game's API server, not the server. The forge: GET /characters/{id}/forge/{item}
// answers {preview} (the client's ForgePreviewData), POST with {expected_upgrade, request_id}
// answers {result} (ForgeAttemptData). An attempt costs 10 × (upgrade + 1) gold either way; it
// always succeeds below +3, and from +3 its chance is 1.2 − 0.1 × upgrade (+3: 90% … +9: 30%),
// drawn from a random source seeded once per store. A success raises the upgrade by one and every
// non-zero stat, the weapon damage and the gearscore by 10%. A repeated request_id answers the same
// result without spending again.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenvoVio.GameServer.Endpoints
{
    public sealed class ForgeState
    {
        public readonly Random Random = new Random(7177);
        /// <summary>Attempt results by character and request_id, with the item they were for.</summary>
        public readonly Dictionary<(int CharacterId, string RequestId), (int ItemId, object Result)> Attempts =
            new Dictionary<(int, string), (int, object)>();
    }

    public static class ForgeEndpoints
    {
        public const int MaximumUpgrade = 10;
        const double Step = 1.10;

        public sealed record AttemptBody(int expected_upgrade, string request_id);

        public static int Cost(int upgrade) => 10 * (upgrade + 1);
        public static double SuccessChance(int upgrade) => upgrade < 3 ? 1.0 : Math.Round(1.2 - 0.1 * upgrade, 2);

        public static void Map(WebApplication app, Store store)
        {
            app.MapGet("/api/characters/{id:int}/forge/{itemId:int}", (HttpContext http, int id, int itemId) =>
                Api.ForCharacter(http, store, id, (account, character) =>
                    Api.Ok(new { preview = Preview(character, ForgeableItem(character, itemId)) })));

            app.MapPost("/api/characters/{id:int}/forge/{itemId:int}", async (HttpContext http, int id, int itemId) =>
            {
                var body = await Api.Body<AttemptBody>(http);
                return Api.ForCharacter(http, store, id, (account, character) =>
                {
                    if (body == null || string.IsNullOrEmpty(body.request_id)) return Api.Invalid("A forge attempt needs expected_upgrade and request_id.");
                    var state = store.Module<ForgeState>();
                    if (state.Attempts.TryGetValue((character.Id, body.request_id), out var earlier))
                        return earlier.ItemId == itemId ? Api.Ok(new { result = earlier.Result })
                            : Api.Conflict("REQUEST_ID_REUSED", "This request was already used for another item.");
                    var item = ForgeableItem(character, itemId);
                    if (body.expected_upgrade != item.UpgradeLevel)
                        return Api.Conflict("FORGE_UPGRADE_STALE", item.Name + " is now " + Upgrade(item.UpgradeLevel) + ". Read the forge again before attempting.");
                    if (item.UpgradeLevel >= MaximumUpgrade)
                        return Api.Conflict("FORGE_MAXIMUM_UPGRADE", item.Name + " has reached the forge's limit.");
                    int cost = Cost(item.UpgradeLevel);
                    if (character.Gold < cost)
                        return Api.Conflict("NOT_ENOUGH_GOLD", "You need " + cost + " gold for this upgrade.");

                    int before = item.UpgradeLevel;
                    bool succeeded = state.Random.NextDouble() < SuccessChance(before);
                    character.Gold -= cost;
                    if (succeeded) Upgrade(item);
                    var result = new
                    {
                        item_id = item.Id, request_id = body.request_id, succeeded, current_upgrade = before, new_upgrade = item.UpgradeLevel,
                        cost = new { gold = cost }, stats = Stats(item), gearscore = R(item.Gearscore),
                    };
                    state.Attempts[(character.Id, body.request_id)] = (item.Id, result);
                    return Api.Ok(new { result });
                });
            });
        }

        /// <summary>The character's item (backpack or worn) that can be forged, or an ApiException.</summary>
        static Item ForgeableItem(Character c, int itemId)
        {
            var item = c.FindItem(itemId) ?? throw new ApiException(404, "NOT_FOUND", "That item is not in your equipment or backpack.");
            if (!GameContent.EquipmentSlots.Contains(item.Slot) || item.Gearscore <= 0)
                throw new ApiException(409, "ITEM_NOT_FORGEABLE", item.Name + " cannot be forged.");
            return item;
        }

        /// <summary>ForgePreviewData: the next upgrade with its chance, cost and stats, or at the limit only the current values and a reason.</summary>
        static object Preview(Character c, Item item)
        {
            bool eligible = item.UpgradeLevel < MaximumUpgrade;
            var next = eligible ? Upgraded(item) : null;
            int cost = eligible ? Cost(item.UpgradeLevel) : 0;
            return new
            {
                character_id = c.Id, item_id = item.Id, eligible,
                reason = eligible ? null : Upgrade(MaximumUpgrade) + " is the forge's limit.",
                current_upgrade = item.UpgradeLevel, target_upgrade = eligible ? item.UpgradeLevel + 1 : 0, maximum_upgrade = MaximumUpgrade,
                success_chance = eligible ? SuccessChance(item.UpgradeLevel) : 0,
                cost = new { gold = cost },
                current_stats = Stats(item), target_stats = next == null ? null : Stats(next),
                stat_change = next == null ? null : new
                {
                    max_hp = next.Hp - item.Hp, atk = R(next.Atk - item.Atk), def = R(next.Def - item.Def), hp = next.Hp - item.Hp,
                    spd = R(next.Spd - item.Spd), crit = R(next.Crit - item.Crit), crit_damage = R(next.CritDamage - item.CritDamage), defense_mitigation = 0,
                },
                current_gearscore = R(item.Gearscore), target_gearscore = next == null ? 0 : R(next.Gearscore),
                current_weapon = Weapon(item), target_weapon = next == null ? null : Weapon(next),
                affordable = eligible && c.Gold >= cost, gold_available = c.Gold, can_modify = true,
            };
        }

        /// <summary>A copy of the item's numbers one upgrade higher (only the fields the forge changes).</summary>
        static Item Upgraded(Item item)
        {
            var copy = new Item
            {
                UpgradeLevel = item.UpgradeLevel, Slot = item.Slot, Atk = item.Atk, Def = item.Def, Hp = item.Hp, Spd = item.Spd, Crit = item.Crit,
                CritDamage = item.CritDamage, MinDamage = item.MinDamage, MaxDamage = item.MaxDamage, Gearscore = item.Gearscore,
            };
            Upgrade(copy);
            return copy;
        }

        static void Upgrade(Item item)
        {
            item.UpgradeLevel++;
            item.Atk *= Step; item.Def *= Step; item.Spd *= Step; item.Crit *= Step; item.CritDamage *= Step;
            if (item.Hp > 0) item.Hp = Math.Max(item.Hp + 1, (int)Math.Round(item.Hp * Step));
            item.MinDamage *= Step; item.MaxDamage *= Step;
            item.Gearscore *= Step;
        }

        /// <summary>ItemStatsData.</summary>
        static object Stats(Item i) => new
        {
            max_hp = i.Hp, atk = R(i.Atk), def = R(i.Def), hp = i.Hp, spd = R(i.Spd), crit = R(i.Crit), crit_damage = R(i.CritDamage), defense_mitigation = 0,
        };

        /// <summary>ForgeWeaponData for a weapon with damage (power is its average hit), else null.</summary>
        static object Weapon(Item i) => i.IsWeapon && i.MinDamage > 0
            ? new { minimum = R(i.MinDamage), maximum = R(i.MaxDamage), power = R((i.MinDamage + i.MaxDamage) / 2) }
            : null;

        static string Upgrade(int level) => level == 0 ? "Base" : "+" + level;
        static double R(double value) => Math.Round(value, 4);
    }
}
