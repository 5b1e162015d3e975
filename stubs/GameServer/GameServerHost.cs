// Stand-in for the game's API server, not the server. Starts the in-memory stand-in on a loopback
// URL (in-process for tests, or in the foreground through Main) and registers every endpoint module.
using System;
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using FenvoVio.GameServer.Endpoints;

namespace FenvoVio.GameServer
{
    public sealed class GameServerSettings
    {
        /// <summary>The service's version; also answered as latest_version.</summary>
        public string Version { get; set; } = "1.0.0";
        /// <summary>Clients below this X-FenvoVio-Client-Version get update_required.</summary>
        public string MinimumClientVersion { get; set; } = "1.0.0";
        /// <summary>The one X-FenvoVio-API-Version this server speaks; any other gets update_required.</summary>
        public int ApiVersion { get; set; } = 1;
        /// <summary>Origin of the website in verification links, as the client's packaged configuration
        /// names it (the client accepts only HTTPS links); null means the request's own origin.</summary>
        public string WebsiteUrl { get; set; } = "https://localhost:5181";
        public int MaxCharacterSlots { get; set; } = 4;
        public int ClientLoginLifetimeSeconds { get; set; } = 300;
        public int ClientLoginIntervalSeconds { get; set; } = 3;
        /// <summary>Writes one console line per request (the foreground run turns it on).</summary>
        public bool LogRequests { get; set; }
    }

    public static class GameServerHost
    {
        public const string DefaultUrl = "http://localhost:5180";

        /// <summary>Every endpoint group, each a file under Endpoints/. A new module adds one line here.</summary>
        static readonly Action<WebApplication, Store>[] Modules =
        {
            VersionEndpoints.Map,
            AuthEndpoints.Map,
            ClientLoginEndpoints.Map,
            CharacterEndpoints.Map,
            InventoryEndpoints.Map,
            ExpeditionEndpoints.Map,
            DungeonEndpoints.Map,
            ShopEndpoints.Map,
            LeaderboardEndpoints.Map,
            AbilityBookEndpoints.Map, ForgeEndpoints.Map,
        };

        /// <summary>
        /// Builds, starts and returns the app, already listening on url (default http://localhost:5180).
        /// Stop it with app.StopAsync() and/or app.DisposeAsync(). Its Store is app.Services.GetRequiredService&lt;Store&gt;().
        /// </summary>
        public static WebApplication Start(string url, GameServerSettings settings = null)
        {
            settings ??= new GameServerSettings();
            var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.WebHost.UseKestrelCore();
            builder.Services.AddRoutingCore();
            var store = new Store(settings);
            builder.Services.AddSingleton(store);
            var app = builder.Build();
            app.Urls.Add(string.IsNullOrWhiteSpace(url) ? DefaultUrl : url);

            app.Use(async (http, next) =>
            {
                try
                {
                    var rejected = VersionEndpoints.RejectIncompatible(http, store);
                    if (rejected != null) await rejected.ExecuteAsync(http);
                    else await next(http);
                }
                catch (ApiException failure) when (!http.Response.HasStarted)
                {
                    await Api.Fail(failure.Status, failure.Code, failure.Message).ExecuteAsync(http);
                }
                catch (Exception error) when (!http.Response.HasStarted)
                {
                    Console.Error.WriteLine("[GameServer] " + http.Request.Method + " " + http.Request.Path + " failed: " + error);
                    await Api.Fail(500, "INTERNAL_ERROR", "The server could not complete the request.").ExecuteAsync(http);
                }
                if (settings.LogRequests)
                    Console.WriteLine("[GameServer] " + http.Request.Method + " " + http.Request.Path + " -> " + http.Response.StatusCode);
            });
            app.UseRouting();
            foreach (var map in Modules) map(app, store);
            app.MapFallback(() => Api.Fail(404, "NOT_FOUND", "No such endpoint."));

            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        public static int Main(string[] args)
        {
            var settings = new GameServerSettings { LogRequests = true };
            string url = DefaultUrl;
            for (int i = 0; i < args.Length; i++)
            {
                // "--name value" or "--name=value".
                string option = args[i], value = i + 1 < args.Length ? args[i + 1] : null;
                int equals = option.IndexOf('=');
                bool inline = option.StartsWith("--") && equals > 0;
                if (inline) { value = option.Substring(equals + 1); option = option.Substring(0, equals); }
                if (option == "--help" || option == "-h")
                {
                    Console.WriteLine("GameServer [--urls URL] [--server-version X.Y.Z] [--minimum-client-version X.Y.Z] [--api-version N]\n" +
                                      "           [--website-url URL] [--max-character-slots N] [--client-login-lifetime SECONDS] [--quiet]");
                    return 0;
                }
                if (option == "--quiet") { settings.LogRequests = false; continue; }
                if (value == null) { Console.Error.WriteLine("Missing value for " + option); return 2; }
                if (!inline) i++;
                switch (option)
                {
                    case "--urls": case "--url": url = value.Split(';')[0]; break;
                    case "--server-version": settings.Version = value; break;
                    case "--minimum-client-version": settings.MinimumClientVersion = value; break;
                    case "--api-version": settings.ApiVersion = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--website-url": settings.WebsiteUrl = value.TrimEnd('/'); break;
                    case "--max-character-slots": settings.MaxCharacterSlots = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--client-login-lifetime": settings.ClientLoginLifetimeSeconds = int.Parse(value, CultureInfo.InvariantCulture); break;
                    default: Console.Error.WriteLine("Unknown option " + option); return 2;
                }
            }

            var app = Start(url, settings);
            Console.WriteLine("FenvoVio game server stand-in " + settings.Version + " listening on " + url +
                              " (minimum client " + settings.MinimumClientVersion + ", API " + settings.ApiVersion + "). Ctrl+C stops it.");
            app.WaitForShutdownAsync().GetAwaiter().GetResult();
            app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            return 0;
        }
    }
}
