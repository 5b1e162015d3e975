// Stand-in for the game's API server, not the server. Group dungeons. For now only the restore
// read: no character is ever in a dungeon, so GET /characters/{id}/dungeon succeeds without a
// dungeon field, which DungeonSnapshot.Normalize turns into "none". The dungeons module replaces
// this with real lobbies and runs.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenvoVio.GameServer.Endpoints
{
    public static class DungeonEndpoints
    {
        public static void Map(WebApplication app, Store store)
        {
            app.MapGet("/api/characters/{id:int}/dungeon", (HttpContext http, int id) =>
                Api.ForCharacter(http, store, id, (account, character) => Api.Ok()));
        }
    }
}
