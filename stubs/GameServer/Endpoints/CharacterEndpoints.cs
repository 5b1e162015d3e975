// Stand-in for the game's API server, not the server. The account's characters: list, create,
// read and delete (the typed name must match exactly).
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenvoVio.GameServer.Endpoints
{
    public static class CharacterEndpoints
    {
        public const int NameMinLength = 3, NameMaxLength = 16;

        public sealed record CreateBody(string name, string class_key);
        public sealed record DeleteBody(string confirmation_name);

        public static void Map(WebApplication app, Store store)
        {
            app.MapGet("/api/characters", (HttpContext http) =>
                Api.ForAccount(http, store, account => Api.Ok(new
                {
                    characters = store.CharactersOf(account).Select(Shapes.Character).ToArray(),
                    max_slots = store.Settings.MaxCharacterSlots,
                })));

            app.MapPost("/api/characters", async (HttpContext http) =>
            {
                var body = await Api.Body<CreateBody>(http);
                return Api.ForAccount(http, store, account =>
                {
                    var name = body?.name?.Trim() ?? string.Empty;
                    if (name.Length < NameMinLength || name.Length > NameMaxLength || !name.All(char.IsLetter))
                        return Api.Invalid("A name is " + NameMinLength + " to " + NameMaxLength + " letters, without spaces, digits or symbols.");
                    if (body.class_key == null || !GameContent.Classes.ContainsKey(body.class_key))
                        return Api.Invalid("Choose a class: warrior, mage or rogue.");
                    if (store.CharactersOf(account).Count >= store.Settings.MaxCharacterSlots)
                        return Api.Conflict("CHARACTER_LIMIT", "All " + store.Settings.MaxCharacterSlots + " character slots are in use.");
                    var character = store.CreateCharacter(account, name, body.class_key);
                    return Api.Ok(new { character = Shapes.Character(character), state = Shapes.State(character) });
                });
            });

            app.MapGet("/api/characters/{id:int}", (HttpContext http, int id) =>
                Api.ForCharacter(http, store, id, (account, character) =>
                    Api.Ok(new { character = Shapes.Character(character), state = Shapes.State(character) })));

            app.MapDelete("/api/characters/{id:int}", async (HttpContext http, int id) =>
            {
                var body = await Api.Body<DeleteBody>(http);
                return Api.ForCharacter(http, store, id, (account, character) =>
                {
                    if (body?.confirmation_name != character.Name)
                        return Api.Fail(400, "CONFIRMATION_MISMATCH", "Type the character's name exactly to delete it.");
                    store.DeleteCharacter(character);
                    return Api.Ok(new { deleted_character_id = character.Id });
                });
            });
        }
    }
}
