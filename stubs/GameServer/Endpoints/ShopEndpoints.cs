// Stand-in for the game's API server, not the server. The shop: a fixed catalog of class set pieces
// (tier 1 for gold, tier 2 for tier 1 boss tokens) whose quote_revision is the SHA-256 of the offers
// and prices, and purchases that spend the currency, put the item in the backpack and answer a
// repeated request_id with the same result.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenvoVio.GameServer.Endpoints
{
    public static class ShopEndpoints
    {
        public sealed record PurchaseBody(string offer_key, string quote_revision, string request_id);

        /// <summary>A category sells the sets of one tier for one currency.</summary>
        sealed record Category(string Key, string Label, string Description, string CurrencyKey, string CurrencyLabel,
                               int Tier, int ItemLevel, int MinLevel, string Rarity);

        /// <summary>One piece of a set; stats are tier 1's, scaled up for higher tiers.</summary>
        sealed record Piece(string Slot, string Name, string PrototypeKey, double Atk, double Def, int Hp, double Spd, double Crit,
                            double CritDamage, double MinDamage, double MaxDamage, double Gearscore, int GoldPrice, int TokenPrice);

        /// <summary>An offer: one set piece (its item template) at one price.</summary>
        public sealed record Offer(string Key, string Category, string CurrencyKey, string CurrencyLabel, int Price, int MinLevel, ItemTemplate Item);

        /// <summary>Purchase results by character and request_id, so a repeated request answers the same result.</summary>
        public sealed class ShopState
        {
            public readonly Dictionary<(int CharacterId, string RequestId), (string OfferKey, object Result)> Purchases =
                new Dictionary<(int, string), (string, object)>();
        }

        static readonly Category[] Categories =
        {
            new Category("outfitter", "Wayfarer Outfitter", "Tier 1 set pieces, paid in gold.", "gold", "Gold", 1, 3, 1, "uncommon"),
            new Category("boss_vault", "Boss Vault", "Tier 2 set pieces, paid in tier 1 boss tokens.", "boss_token_t1", "Boss token t1", 2, 10, 8, "epic"),
        };

        static readonly ItemSet[] Sets =
        {
            new ItemSet("wayfarer_vanguard", "Wayfarer Vanguard", "warrior", "A shield-wall soldier's road kit.", "guardian", 1, 5,
                new[] { new SetBonus(2, "+3 defense"), new SetBonus(4, "+15 max HP") }),
            new ItemSet("wayfarer_adept", "Wayfarer Adept", "mage", "Travelling robes stitched with warding thread.", "elementalist", 1, 5,
                new[] { new SetBonus(2, "+3 attack"), new SetBonus(4, "+5% critical chance") }),
            new ItemSet("wayfarer_stalker", "Wayfarer Stalker", "rogue", "Soft leathers for quiet roads.", "assassin", 1, 5,
                new[] { new SetBonus(2, "+1 speed"), new SetBonus(4, "+10% critical damage") }),
            new ItemSet("pass_warden", "Warden of the Pass", "warrior", "Plate forged from a fallen boss's hoard.", "guardian", 2, 5,
                new[] { new SetBonus(2, "+8 defense"), new SetBonus(4, "+40 max HP") }),
            new ItemSet("stormglass_conclave", "Stormglass Conclave", "mage", "Vestments that crackle with stored storms.", "elementalist", 2, 5,
                new[] { new SetBonus(2, "+8 attack"), new SetBonus(4, "+10% critical chance") }),
            new ItemSet("nightglass_blades", "Nightglass Blades", "rogue", "Dark gear cut from a boss's obsidian lair.", "assassin", 2, 5,
                new[] { new SetBonus(2, "+2 speed"), new SetBonus(4, "+20% critical damage") }),
        };

        /// <summary>The weapon's name and prototype by class; the other pieces are the same for every class.</summary>
        static readonly Dictionary<string, (string Name, string PrototypeKey)> Weapons = new Dictionary<string, (string, string)>
        {
            ["warrior"] = ("Longsword", "longsword"), ["mage"] = ("Staff", "staff"), ["rogue"] = ("Daggers", "daggers"),
        };

        static readonly Piece[] Pieces =
        {
            new Piece("weapon", null, null, 4, 0, 0, 0, 0, 0, 7, 11, 16, 20, 6),
            new Piece("helmet", "Helm", "leather_cap", 0, 3, 8, 0, 0, 0, 0, 0, 9, 12, 3),
            new Piece("chestplate", "Chestguard", "padded_vest", 0, 5, 14, 0, 0, 0, 0, 0, 12, 18, 5),
            new Piece("leggings", "Greaves", "travel_leggings", 0, 3, 0, 0.6, 0, 0, 0, 0, 9, 12, 3),
            new Piece("trinket", "Charm", "moonstone_charm", 0, 0, 0, 0, 0.02, 0.05, 0, 0, 14, 24, 6),
        };

        static readonly Offer[] Offers = BuildOffers();

        static Offer[] BuildOffers()
        {
            var offers = new List<Offer>();
            foreach (var category in Categories)
                foreach (var set in Sets.Where(s => s.Tier == category.Tier))
                    foreach (var p in Pieces)
                    {
                        double m = category.Tier == 1 ? 1 : 2.5;
                        var key = set.Key + "_" + p.Slot;
                        var name = set.Label + " " + (p.Slot == "weapon" ? Weapons[set.ClassKey].Name : p.Name);
                        var prototype = p.Slot == "weapon" ? Weapons[set.ClassKey].PrototypeKey : p.PrototypeKey;
                        int price = category.CurrencyKey == "gold" ? p.GoldPrice : p.TokenPrice;
                        var item = new ItemTemplate(key, name, p.Slot, category.Rarity, set.ClassKey, prototype, set.Identity, category.ItemLevel,
                            p.Atk * m, p.Def * m, (int)(p.Hp * m), p.Spd * m, p.Crit * m, p.CritDamage * m, p.MinDamage * m, p.MaxDamage * m,
                            p.Gearscore * m, p.GoldPrice * category.Tier * category.Tier, set);
                        offers.Add(new Offer(key, category.Key, category.CurrencyKey, category.CurrencyLabel, price, category.MinLevel, item));
                    }
            return offers.ToArray();
        }

        public static void Map(WebApplication app, Store store)
        {
            app.MapGet("/api/characters/{id:int}/shop", (HttpContext http, int id) =>
                Api.ForCharacter(http, store, id, (account, character) => Api.Ok(new { shop = Catalog(character) })));

            app.MapPost("/api/characters/{id:int}/shop", async (HttpContext http, int id) =>
            {
                var body = await Api.Body<PurchaseBody>(http);
                return Api.ForCharacter(http, store, id, (account, character) =>
                {
                    if (string.IsNullOrWhiteSpace(body?.request_id) || body.request_id.Length > 64 || string.IsNullOrWhiteSpace(body.offer_key))
                        return Api.Invalid("A purchase needs an offer_key, a quote_revision and a request_id.");
                    var purchases = store.Module<ShopState>().Purchases;
                    if (purchases.TryGetValue((character.Id, body.request_id), out var earlier))
                        return earlier.OfferKey == body.offer_key
                            ? Api.Ok(new { result = earlier.Result })
                            : Api.Conflict("REQUEST_ID_REUSED", "This request id was already used for another purchase.");

                    var offer = OffersFor(character).FirstOrDefault(o => o.Key == body.offer_key);
                    if (offer == null) return Api.NotFound("That offer is not in the shop.");
                    if (body.quote_revision != Revision(character))
                        return Api.Conflict("QUOTE_STALE", "The shop's offers have changed. Refresh the shop and try again.");
                    var blocked = Block(offer, character);
                    if (blocked != null) return Api.Conflict(blocked.Value.Code, blocked.Value.Message);

                    Spend(character, offer.CurrencyKey, offer.Price);
                    var item = store.CreateItem(offer.Item);
                    character.Backpack.Add(item);
                    var result = new
                    {
                        request_id = body.request_id, offer_key = offer.Key, currency_remaining = Balance(character, offer.CurrencyKey),
                        item = Shapes.Item(item, false), cost = Cost(offer),
                    };
                    purchases[(character.Id, body.request_id)] = (offer.Key, result);
                    return Api.Ok(new { result });
                });
            });
        }

        /// <summary>ShopCatalogData: the offers for the character's class, and its boss tokens.</summary>
        static object Catalog(Character c)
        {
            var revision = Revision(c);
            return new
            {
                character_id = c.Id,
                categories = Categories.Select(k => new { key = k.Key, label = k.Label, description = k.Description }).ToArray(),
                offers = OffersFor(c).Select(o => OfferShape(o, c, revision)).ToArray(),
                materials = new[] { "boss_token_t1" }.Union(c.Tokens.Keys).OrderBy(key => key, StringComparer.Ordinal)
                    .Select(key => new { key, amount = c.Tokens.GetValueOrDefault(key) }).ToArray(),
            };
        }

        static IEnumerable<Offer> OffersFor(Character c) => Offers.Where(o => o.Item.AllowedClass == c.ClassKey);

        /// <summary>64 lowercase hex: SHA-256 of the character's offer list and prices.</summary>
        static string Revision(Character c)
        {
            var text = string.Concat(OffersFor(c).Select(o => o.Key + "|" + o.Category + "|" + o.CurrencyKey + "|" + o.Price + "|" +
                                                             o.MinLevel + "|" + o.Item.ItemLevel + "\n"));
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        static object OfferShape(Offer o, Character c, string revision)
        {
            var t = o.Item;
            var blocked = Block(o, c);
            int balance = Balance(c, o.CurrencyKey);
            return new
            {
                key = o.Key, category = o.Category, label = t.Name, slot = t.Slot, class_key = t.AllowedClass, rarity = t.Rarity,
                block_reason = blocked?.Message, quote_revision = revision, prototype_key = t.PrototypeKey,
                tier = t.Set.Tier, item_level = t.ItemLevel, min_level = o.MinLevel, currency_available = balance,
                available = c.Backpack.Count < c.InventoryCapacity, eligible = c.Level >= o.MinLevel, affordable = balance >= o.Price,
                can_buy = blocked == null, set = Shapes.SetInfo(t.Set, c), cost = Cost(o),
            };
        }

        static object Cost(Offer o) => new { currency_key = o.CurrencyKey, label = o.CurrencyLabel, amount = o.Price };

        /// <summary>Why the character cannot buy the offer now (level, full backpack, currency), or null.</summary>
        static (string Code, string Message)? Block(Offer o, Character c)
        {
            if (c.Level < o.MinLevel) return ("LEVEL_TOO_LOW", "Requires level " + o.MinLevel + ".");
            if (c.Backpack.Count >= c.InventoryCapacity) return ("INVENTORY_FULL", "Your backpack is full.");
            int balance = Balance(c, o.CurrencyKey);
            if (balance < o.Price) return ("INSUFFICIENT_CURRENCY", "Not enough " + o.CurrencyLabel + ": it costs " + o.Price + " and you have " + balance + ".");
            return null;
        }

        static int Balance(Character c, string currencyKey) =>
            currencyKey == "gold" ? (int)Math.Min(int.MaxValue, c.Gold) : c.Tokens.GetValueOrDefault(currencyKey);

        static void Spend(Character c, string currencyKey, int amount)
        {
            if (currencyKey == "gold") c.Gold -= amount;
            else c.Tokens[currencyKey] = c.Tokens.GetValueOrDefault(currencyKey) - amount;
        }
    }
}
