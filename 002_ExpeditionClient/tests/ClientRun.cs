/*
 * One run of the client as the example start joins it: the game server stand-in on the loopback
 * port the packaged configuration names, a fresh player prefs folder, and the engine stand-in
 * booted on Bootstrap with every route's scene in its build list. The engine is process-wide, so
 * the tests run one at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using Expedition.Client.Core;
using Expedition.Client.UI;
using FenvoVio.GameServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Expedition.Client.Tests
{
    internal sealed class ClientRun : IDisposable
    {
        public const string Api = "http://localhost:5180/api";
        private static readonly HttpClient Http = new HttpClient();
        private readonly WebApplication server;
        private readonly string prefs = Path.Combine(Path.GetTempPath(), "fenvovio-tests-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Requests = new List<string>();
        public readonly List<string> Rejections = new List<string>();
        /// <summary>Exceptions the client logged; a run that logged one fails when it ends.</summary>
        private readonly List<string> exceptions = new List<string>();

        public ClientRun(GameServerSettings settings = null)
        {
            // The port is the packaged configuration's; a run in another process holding it is
            // waited for, so test runs on one machine take turns.
            for (DateTime deadline = DateTime.UtcNow.AddMinutes(5); server == null; Thread.Sleep(250))
                try { server = GameServerHost.Start(null, settings); }
                catch (IOException) when (DateTime.UtcNow < deadline) { }
            Directory.CreateDirectory(prefs);
            StandInPlayer.PersistentDataPath = prefs;
            PlayerPrefs.ResetCache();
            StandInPlayer.BuildScenes = Enum.GetNames(typeof(GameRoute));
            StandInPlayer.ClockRate = 4;
            UnityWebRequest.Sent += Record;
            UnityEngine.Debug.Logged += RecordException;
        }

        public Store Store => server.Services.GetRequiredService<Store>();
        public SceneFlowController Flow => SceneFlowController.Instance;
        public GameSession Session => GameSession.Instance;

        /// <summary>
        /// Boots the player, on Bootstrap as a build does or on another route's scene as Play in
        /// the editor can, and runs frames until the first page is ready.
        /// </summary>
        public void Boot(string token = null, GameRoute scene = GameRoute.Bootstrap)
        {
            if (token != null)
            {
                // Saved before the boot, as a session from an earlier run of the game would be.
                PlayerPrefs.SetString(GameSession.TokenPreferenceKey, token);
                PlayerPrefs.Save();
            }
            StandInPlayer.Boot(GameRouteCatalog.SceneName(scene), typeof(GameSession).Assembly);
            Flow.RouteRejected += Rejections.Add;
            Until(() => Flow.CurrentRoute != GameRoute.Bootstrap && Flow.IsPageReady);
        }

        public void Until(Func<bool> condition, float seconds = 15f) =>
            Assert.True(StandInPlayer.RunUntil(condition, seconds), "The condition did not hold in time.");

        public void Frames(int count) { for (int i = 0; i < count; i++) StandInPlayer.RunFrame(); }

        public bool At(GameRoute route) => Flow.CurrentRoute == route && Flow.IsPageReady;

        /// <summary>
        /// Clicks the first card of the roster as it loads after a boot on a stored session; the
        /// selection's restore then opens Town, or the activity that still runs.
        /// </summary>
        public void SelectFirstCharacter()
        {
            RosterPageView roster = Pages.Find<RosterPageView>();
            Until(() => roster.Cards.Count > 0);
            Pages.Click(roster.Cards[0].Button);
        }

        /// <summary>Runs a client request to its end and returns what it reported.</summary>
        public ApiResult<T> Send<T>(Func<Action<ApiResult<T>>, IEnumerator> request) where T : class
        {
            ApiResult<T> result = null;
            Flow.StartCoroutine(request(value => result = value));
            Until(() => result != null);
            return result;
        }

        /// <summary>Calls the server directly, as another device or the website would.</summary>
        public static JsonElement Call(string method, string path, object body = null, string token = null)
        {
            var message = new HttpRequestMessage(new HttpMethod(method), Api + path);
            message.Headers.Add(ClientReleaseIdentity.VersionHeader, "9.9.9");
            message.Headers.Add(ClientReleaseIdentity.ApiVersionHeader, "1");
            if (token != null) message.Headers.Add("Authorization", "Bearer " + token);
            if (body != null) message.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var response = Http.Send(message);
            return JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement.Clone();
        }

        /// <summary>Registers an account and returns a signed-in token for it.</summary>
        public static string SignIn(string username, string password = "secret-pass")
        {
            Call("POST", "/auth/register", new { username, email = username + "@example.org", password });
            return Call("POST", "/auth/login", new { username, password }).GetProperty("token").GetString();
        }

        public static int CreateCharacter(string token, string name, string classKey = "warrior") =>
            Call("POST", "/characters", new { name, class_key = classKey }, token).GetProperty("character").GetProperty("id").GetInt32();

        private void Record(string request) => Requests.Add(request);
        private void RecordException(string kind, string text) { if (kind == "Exception") exceptions.Add(text); }

        public void Dispose()
        {
            UnityWebRequest.Sent -= Record;
            UnityEngine.Debug.Logged -= RecordException;
            StandInPlayer.SceneBuilders.Clear();
            server.StopAsync().GetAwaiter().GetResult();
            server.DisposeAsync().AsTask().GetAwaiter().GetResult();
            try { Directory.Delete(prefs, true); } catch (IOException) { }
            Assert.Empty(exceptions);
        }
    }
}
