// Stand-in for the game's API server, not the server. A character's state, and the item moves:
// equip (backpack to slot), unequip (slot to backpack), sell (backpack item for its gold).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenvoVio.GameServer.Endpoints
{
    public static class InventoryEndpoints
    {
        public sealed record EquipBody(int inventory_id);
        public sealed record UnequipBody(string slot);

        public static void Map(WebApplication app, Store store)
        {
            app.MapGet("/api/characters/{id:int}/state", (HttpContext http, int id) =>
                Api.ForCharacter(http, store, id, (account, character) => Api.Ok(new { state = Shapes.State(character) })));

            app.MapPost("/api/characters/{id:int}/equip", async (HttpContext http, int id) =>
            {
                var body = await Api.Body<EquipBody>(http);
                return Api.ForCharacter(http, store, id, (account, character) =>
                {
                    if (body == null || body.inventory_id <= 0) return Api.Invalid("Choose an item to equip.");
                    var item = character.FindItem(body.inventory_id);
                    if (item == null) return Api.NotFound("That item is not in your backpack.");
                    if (character.Equipment.ContainsValue(item)) return Api.Conflict("ALREADY_EQUIPPED", item.Name + " is already equipped.");
                    character.Equip(item);
                    return Api.Ok(new { character = Shapes.Character(character), state = Shapes.State(character) });
                });
            });

            app.MapPost("/api/characters/{id:int}/unequip", async (HttpContext http, int id) =>
            {
                var body = await Api.Body<UnequipBody>(http);
                return Api.ForCharacter(http, store, id, (account, character) =>
                {
                    var slot = NormalizeSlot(body?.slot);
                    if (System.Array.IndexOf(GameContent.EquipmentSlots, slot) < 0) return Api.Invalid("Choose an equipment slot.");
                    character.Unequip(slot);
                    return Api.Ok(new { character = Shapes.Character(character), state = Shapes.State(character) });
                });
            });

            app.MapPost("/api/characters/{id:int}/inventory/{itemId:int}/sell", (HttpContext http, int id, int itemId) =>
                Api.ForCharacter(http, store, id, (account, character) =>
                {
                    var item = character.FindItem(itemId);
                    if (item == null) return Api.NotFound("That item is not in your backpack.");
                    character.Sell(item);
                    return Api.Ok(new { character = Shapes.Character(character), item = Shapes.Item(item, false), state = Shapes.State(character) });
                }));
        }

        /// <summary>As the client's ItemPresentation.NormalizeSlot: lower case, armor/armour are the chestplate.</summary>
        public static string NormalizeSlot(string slot)
        {
            var value = (slot ?? string.Empty).Trim().ToLowerInvariant();
            return value == "armor" || value == "armour" ? "chestplate" : value;
        }
    }
}
