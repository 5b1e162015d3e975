// Stand-in for the game's API server, not the server. Solo expeditions. For now only the restore
// read: nothing ever runs, so GET /characters/{id}/expedition answers NO_ACTIVE_EXPEDITION, which
// SceneFlowController.RestoreSelectedActivity takes as "go to Town". The adventure/combat module
// replaces this with real runs.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenvoVio.GameServer.Endpoints
{
    public static class ExpeditionEndpoints
    {
        public static void Map(WebApplication app, Store store)
        {
            app.MapGet("/api/characters/{id:int}/expedition", (HttpContext http, int id) =>
                Api.ForCharacter(http, store, id, (account, character) =>
                    Api.Fail(404, "NO_ACTIVE_EXPEDITION", "This character is not on an expedition.")));
        }
    }
}
