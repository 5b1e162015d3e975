// Stand-in for the game's API server, not the server. GET /api/version and the compatibility rule:
// the client's X-FenvoVio-Client-Version must be at least the minimum and its X-FenvoVio-API-Version
// the one the server speaks; otherwise /version answers update_required and every other /api call 426.
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenvoVio.GameServer.Endpoints
{
    public static class VersionEndpoints
    {
        public const string ClientVersionHeader = "X-FenvoVio-Client-Version";
        public const string ApiVersionHeader = "X-FenvoVio-API-Version";

        public static void Map(WebApplication app, Store store)
        {
            app.MapGet("/api/version", (HttpContext http) =>
            {
                var settings = store.Settings;
                return Api.Ok(new
                {
                    service = "fenvovio-api",
                    version = settings.Version,
                    compatibility = new
                    {
                        status = IsCompatible(http, settings) ? "ok" : "update_required",
                        latest_version = LatestVersion(settings),
                        minimum_client_version = settings.MinimumClientVersion,
                        api_version = settings.ApiVersion,
                    },
                });
            });
        }

        /// <summary>A header that is absent is not held against the caller; one that is present must pass.</summary>
        public static bool IsCompatible(HttpContext http, GameServerSettings settings)
        {
            string client = http.Request.Headers[ClientVersionHeader];
            string api = http.Request.Headers[ApiVersionHeader];
            if (client != null && (!TryVersion(client, out var clientVersion) || !TryVersion(settings.MinimumClientVersion, out var minimum) || clientVersion < minimum))
                return false;
            return api == null || api.Trim() == settings.ApiVersion.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>426 CLIENT_UPDATE_REQUIRED for an incompatible client on any /api path but /api/version; else null.</summary>
        public static IResult RejectIncompatible(HttpContext http, Store store)
        {
            var path = http.Request.Path;
            if (!path.StartsWithSegments("/api") || path.StartsWithSegments("/api/version") || IsCompatible(http, store.Settings)) return null;
            return Api.Fail(426, "CLIENT_UPDATE_REQUIRED", "This version of the game is no longer supported. Update it to continue.");
        }

        /// <summary>The server's version, or the minimum client version when that is higher.</summary>
        static string LatestVersion(GameServerSettings settings) =>
            TryVersion(settings.Version, out var version) && TryVersion(settings.MinimumClientVersion, out var minimum) && minimum > version
                ? settings.MinimumClientVersion : settings.Version;

        static bool TryVersion(string text, out Version version) =>
            Version.TryParse(text?.Trim(), out version) && text.Split('.').Length == 3;
    }
}
