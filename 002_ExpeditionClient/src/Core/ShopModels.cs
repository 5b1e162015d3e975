/*
 * Describes the token shop catalog, purchases, and boss-reward collection, with checks that
 * catalog replies are whole and commands are well formed. ShopCatalogData.IsComplete validates
 * every category and offer, and each offer in turn validates its set data. Offers and purchase
 * commands both require a quote_revision of exactly 64 characters. ShopPurchaseResultData.Matches
 * ties a reply back to its request by request id and offer key.
 */
using System;
using System.Collections.Generic;

namespace Expedition.Client.Core
{
    [Serializable]
    public sealed class ShopCategoryData
    {
        public string key;
        public string label;
        public string description;
    }

    [Serializable]
    public sealed class TokenBalanceData
    {
        public string key;
        public int amount;
        /// <summary>
        /// Ordinal, case-sensitive prefix test; a null key gives false.
        /// </summary>
        public bool IsBossToken => key?.StartsWith("boss_token_", StringComparison.Ordinal) == true;
    }

    [Serializable]
    public sealed class ShopCostData
    {
        public string currency_key;
        public string label;
        public int amount;
    }

    [Serializable]
    public sealed class ShopOfferData
    {
        public string key;
        public string category;
        public string label;
        public string slot;
        public string class_key;
        public string rarity;
        public string icon;
        public string block_reason;
        public string quote_revision;
        public string prototype_key;
        public int tier;
        public int item_level;
        public int min_level;
        public int currency_available;
        public bool available;
        public bool eligible;
        public bool affordable;
        public bool can_buy;
        public SetInfoData set;
        public ShopCostData cost;

        /// <summary>
        /// Besides the required text and positive numbers, the set must be complete and share the
        /// offer's tier and class key. Because a complete set needs a non-blank class key, the
        /// offer's class_key must be that same value. An offer flagged can_buy while unaffordable,
        /// ineligible or unavailable makes the whole offer incomplete.
        /// </summary>
        public bool IsComplete =>
            !string.IsNullOrWhiteSpace(key)
            && !string.IsNullOrWhiteSpace(category)
            && !string.IsNullOrWhiteSpace(label)
            && !string.IsNullOrWhiteSpace(slot)
            && tier > 0
            && item_level > 0
            && min_level > 0
            && currency_available >= 0
            && cost != null
            && cost.amount > 0
            && !string.IsNullOrWhiteSpace(cost.currency_key)
            && set != null
            && set.IsComplete
            && set.tier == tier
            && set.class_key == class_key
            && quote_revision is { Length: 64 }
            && (!can_buy || (available && eligible && affordable));
    }

    [Serializable]
    public sealed class ShopCatalogData
    {
        public int character_id;
        public ShopCategoryData[] categories;
        public ShopOfferData[] offers;
        public TokenBalanceData[] materials;

        public bool IsComplete
        {
            get
            {
                // materials is not validated and may be null.
                if (character_id <= 0 || categories == null || offers == null) return false;
                var categoryKeys = new HashSet<string>();
                var offerKeys = new HashSet<string>();
                foreach (var category in categories)
                {
                    // HashSet.Add returns false for a repeated key, so duplicate category keys
                    // reject the whole catalog.
                    if (category == null || string.IsNullOrWhiteSpace(category.key)
                        || string.IsNullOrWhiteSpace(category.label)
                        || !categoryKeys.Add(category.key)) return false;
                }
                foreach (var offer in offers)
                {
                    // Every offer must name a category listed above and have a key not used by an
                    // earlier offer; an empty offers array passes.
                    if (offer == null || !offer.IsComplete || !categoryKeys.Contains(offer.category)
                        || !offerKeys.Add(offer.key)) return false;
                }
                return true;
            }
        }
    }

    [Serializable]
    public sealed class ShopCommandData
    {
        public string kind;
        public string request_id;
        public string offer_key;
        public string quote_revision;
        public string run_id;
        public int character_id;

        /// <summary>
        /// A purchase needs an offer key and a 64-character quote_revision; a collect needs only a
        /// GUID run id. Unknown kinds fail.
        /// </summary>
        public bool IsValid =>
            character_id > 0
            && Guid.TryParse(request_id, out _)
            && kind switch
            {
                "purchase" => !string.IsNullOrWhiteSpace(offer_key)
                    && quote_revision is { Length: 64 },
                "collect" => Guid.TryParse(run_id, out _),
                _ => false
            };
    }

    [Serializable]
    public sealed class ShopResponse : ApiEnvelope
    {
        public ShopCatalogData shop;
    }

    [Serializable]
    public sealed class ShopPurchaseRequest
    {
        public string offer_key;
        public string quote_revision;
        public string request_id;
    }

    [Serializable]
    public sealed class ShopPurchaseResultData
    {
        public string request_id;
        public string offer_key;
        public int currency_remaining;
        public InventoryItemData item;
        public ShopCostData cost;

        /// <summary>
        /// Requires identical request and offer ids, an item with a positive id, and complete set
        /// info. Cost and currency_remaining are not checked.
        /// </summary>
        public bool Matches(ShopPurchaseRequest request) =>
            request != null && request_id == request.request_id
            && offer_key == request.offer_key && item is { id: > 0 }
            && item.set_info is { IsComplete: true };
    }

    [Serializable]
    public sealed class ShopPurchaseResponse : ApiEnvelope
    {
        public ShopPurchaseResultData result;
    }

    [Serializable]
    public sealed class BossCollectionRequest
    {
        public string request_id;
    }

    [Serializable]
    public sealed class BossCollectionResultData
    {
        public string run_id;
        public string request_id;
        public bool already_delivered;
        public InventoryItemData[] loot;
    }

    [Serializable]
    public sealed class BossCollectionResponse : ApiEnvelope
    {
        public BossCollectionResultData result;
    }
}
