/*
 * The client's start as the player runs it: the four ways it can end, then the rules it rests on
 * (the release identity, the accepted server addresses, failure reading and routing, the route
 * catalogue and SceneFlowController's route guards).
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Expedition.Client.Core;
using FenvoVio.GameServer;
using UnityEngine;
using Xunit;

namespace Expedition.Client.Tests
{
    /// <summary>
    /// Most tests build a fresh ClientRun inside a using declaration, so it is disposed when the
    /// test ends; each test therefore boots from its own start and checks its own request log.
    /// TheReleaseIdentity and TheRouteCatalogue tests need no running client.
    /// </summary>
    public sealed class StartTests
    {
        [Fact]
        public void WithNoStoredSessionTheVersionIsCheckedAndTheMainMenuOpens()
        {
            using var run = new ClientRun();
            // Boot with no argument starts without a stored token, so no session restore is
            // expected.
            run.Boot();
            Assert.True(run.At(GameRoute.MainMenu));
            // Assert.Equal on sequences compares count and order, so any extra request, such as
            // /auth/me, fails the test.
            Assert.Equal(new[] { "GET " + ClientRun.Api + "/version" }, run.Requests);
        }

        [Fact]
        public void AServerAskingForAnUpdateOpensLoginWithTheUpdateMessageAndNothingMoreIsSent()
        {
            // The server demands a minimum client version of 2.0.0, and the test expects this
            // client's own version to fall below it.
            using var run = new ClientRun(new GameServerSettings { MinimumClientVersion = "2.0.0" });
            // A real token is supplied so that a session restore would follow if the version check
            // passed; the assertions below show it does not.
            run.Boot(ClientRun.SignIn("updater"));
            Assert.True(run.At(GameRoute.Login));
            Assert.Equal(run.Flow.Api.CompatibilityMessage, run.Flow.StartupError);
            Assert.False(run.Session.IsAuthenticated);
            ApiResult<MeResponse> later = run.Send<MeResponse>(done => run.Flow.Api.Get("/auth/me", null, done));
            Assert.Equal("CLIENT_UPDATE_REQUIRED", later.Failure.Code);
            Assert.Single(run.Requests);
        }

        [Fact]
        public void AStoredSessionRestoresTheAccountAndOpensTheRoster()
        {
            using var run = new ClientRun();
            run.Boot(ClientRun.SignIn("ranger"));
            Assert.True(run.At(GameRoute.Roster));
            Assert.Equal("ranger", run.Session.Account.username);
            // The restore path makes three calls in this order: the version check, the account
            // lookup that fills Session.Account, then the roster list.
            Assert.Equal(new[] { "/version", "/auth/me", "/characters" }.Select(path => "GET " + ClientRun.Api + path), run.Requests);
        }

        [Fact]
        public void AStartInAnotherScenePassesThroughBootstrapOnceAndStillRestoresTheSession()
        {
            using var run = new ClientRun();
            // Starting in Town instead of the bootstrap scene must still route through the same
            // startup and end on Roster.
            run.Boot(ClientRun.SignIn("pathfinder"), GameRoute.Town);
            run.Until(() => run.At(GameRoute.Roster));
            run.Frames(30);
            Assert.True(run.At(GameRoute.Roster));
            Assert.Equal(new[] { "/version", "/auth/me", "/characters" }.Select(path => "GET " + ClientRun.Api + path), run.Requests);
        }

        [Fact]
        public void ARevokedSessionOpensLoginWithTheServersMessage()
        {
            using var run = new ClientRun();
            string token = ClientRun.SignIn("revoked");
            // The session is revoked on the server before the client boots with the same token.
            ClientRun.Call("POST", "/auth/logout", null, token);
            string message = ClientRun.Call("GET", "/auth/me", null, token).GetProperty("error").GetProperty("message").GetString();
            run.Boot(token);
            Assert.True(run.At(GameRoute.Login));
            Assert.Equal(message, run.Flow.StartupError);
            Assert.False(run.Session.IsAuthenticated);
            // The stored token preference is cleared to an empty string, so the next start behaves
            // as a start with no stored session.
            Assert.Equal(string.Empty, PlayerPrefs.GetString(GameSession.TokenPreferenceKey));
        }

        /// <summary>
        /// Accepted rows are "1.2.3" and "0.10.0" (a two-digit part is fine). Refused rows are a
        /// leading zero ("01"), two parts, a trailing newline, a missing api_version, truncated
        /// JSON and an empty string.
        /// </summary>
        [Theory]
        [InlineData("{\"version\":\"1.2.3\",\"api_version\":1}", true)]
        [InlineData("{\"version\":\"0.10.0\",\"api_version\":2}", true)]
        [InlineData("{\"version\":\"01.2.3\",\"api_version\":1}", false)]
        [InlineData("{\"version\":\"1.2\",\"api_version\":1}", false)]
        [InlineData("{\"version\":\"1.2.3\\n\",\"api_version\":1}", false)]
        [InlineData("{\"version\":\"1.2.3\"}", false)]
        [InlineData("{\"version\":\"1.2.3\",", false)]
        [InlineData("", false)]
        public void TheReleaseIdentityNeedsACanonicalVersionAndAnApiVersion(string json, bool accepted)
        {
            Assert.Equal(accepted, ClientReleaseIdentity.TryParse(json, out ClientReleaseIdentity identity));
            // identity must be non-null exactly when TryParse returns true, and null on every
            // refusal.
            Assert.Equal(accepted, identity != null);
            // This check ignores the row's data and runs for every row. An otherwise accepted
            // document is refused once 4096 trailing spaces are appended.
            Assert.False(ClientReleaseIdentity.TryParse("{\"version\":\"1.2.3\",\"api_version\":1}" + new string(' ', 4096), out _));
        }

        [Fact]
        public void OnlyAnHttpsOrLoopbackAddressEndingInApiIsAccepted()
        {
            using var run = new ClientRun();
            run.Boot();
            ExpeditionApiClient api = run.Flow.Api;
            (string address, string accepted)[] cases =
            {
                ("http://localhost:5180/api/", "http://localhost:5180/api"),
                ("https://play.example.org/api", "https://play.example.org/api"),
                ("http://play.example.org/api", null),
                ("https://play.example.org/api/v1", null),
                ("https://play.example.org/api?x=1", null),
                ("https://user@play.example.org/api", null),
                ("not an address", null),
            };
            foreach (var (address, accepted) in cases)
            {
                // The loopback case shows that a trailing slash is trimmed. Plain http is accepted
                // only for localhost, and any path past /api, a query or user info is refused.
                api.SetApiBaseUrl(address);
                Assert.Equal(accepted != null, api.IsConfigured);
                Assert.Equal(accepted ?? string.Empty, api.ApiBaseUrl);
            }
            // Without an address the packaged configuration applies, with the website taken from it.
            api.SetApiBaseUrl(null);
            Assert.Equal(ClientRun.Api, api.ApiBaseUrl);
            Assert.Equal("https://localhost:5181", api.WebsiteBaseUrl);
            // A refused address leaves the client unconfigured. The request below then fails with
            // SERVER_NOT_CONFIGURED instead of being sent.
            api.SetApiBaseUrl("http://play.example.org/api");
            ApiResult<MeResponse> refused = run.Send<MeResponse>(done => api.Get("/auth/me", null, done));
            Assert.Equal("SERVER_NOT_CONFIGURED", refused.Failure.Code);
        }

        /// <summary>
        /// Routing follows the envelope's code, not the status. A 426 with OUTDATED sets nothing,
        /// while CLIENT_UPDATE_REQUIRED both flags the update and signs out. An unreadable body, or
        /// success:false without an error object, becomes REQUEST_FAILED.
        /// </summary>
        [Theory]
        [InlineData(502, "<html>Bad gateway</html>", "REQUEST_FAILED", false, false)]
        [InlineData(200, "{\"success\":false}", "REQUEST_FAILED", false, false)]
        [InlineData(409, "{\"success\":false,\"error\":{\"code\":\"CONFLICT\",\"message\":\"Busy.\"}}", "CONFLICT", false, false)]
        [InlineData(426, "{\"success\":false,\"error\":{\"code\":\"OUTDATED\",\"message\":\"Old.\"}}", "OUTDATED", false, false)]
        [InlineData(426, "{\"success\":false,\"error\":{\"code\":\"CLIENT_UPDATE_REQUIRED\",\"message\":\"Old.\"}}", "CLIENT_UPDATE_REQUIRED", true, true)]
        [InlineData(401, "{\"success\":false,\"error\":{\"code\":\"auth_required\",\"message\":\"Gone.\"}}", "auth_required", false, true)]
        public void FailuresAreReadFromTheEnvelopeAndRouted(int status, string body, string code, bool update, bool signedOut)
        {
            using var run = new ClientRun();
            run.Boot(ClientRun.SignIn("router"));
            // A local listener stands in for the server. It answers exactly one request with the
            // row's status and body; GetContext blocks the background task until that request
            // arrives.
            using var fake = new HttpListener();
            fake.Prefixes.Add("http://localhost:5182/");
            fake.Start();
            Task.Run(() =>
            {
                HttpListenerContext context = fake.GetContext();
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            });
            // An http loopback address is accepted, as the address test shows, so the request goes
            // to the listener.
            run.Flow.Api.SetApiBaseUrl("http://localhost:5182/api");
            ApiResult<MeResponse> result = run.Send<MeResponse>(done => run.Flow.Api.Get("/auth/me", null, done));
            Assert.Equal(code, result.Failure.Code);
            // The HTTP status is kept on the failure even when it is 200 and only the body reports
            // failure.
            Assert.Equal(status, result.Failure.StatusCode);
            if (code == "REQUEST_FAILED") Assert.Equal("The result could not be confirmed. Please try again.", result.Failure.Message);
            Assert.Equal(update, run.Flow.Api.IsUpdateRequired);
            Assert.Equal(!signedOut, run.Session.IsAuthenticated);
            // Sign-outs must also move the client to Login, not just clear the session.
            if (signedOut) run.Until(() => run.At(GameRoute.Login));
        }

        [Fact]
        public void TheRouteCatalogueNamesScenesAndClassifiesRoutes()
        {
            GameRoute[] needCharacter =
            {
                GameRoute.Town, GameRoute.Character, GameRoute.Adventure, GameRoute.Inventory, GameRoute.Equipment, GameRoute.Combat,
                GameRoute.Results, GameRoute.Dungeons, GameRoute.Leaderboard, GameRoute.AbilityBook, GameRoute.Talents, GameRoute.Forge, GameRoute.Shop
            };
            GameRoute[] frontEnd = { GameRoute.MainMenu, GameRoute.Options, GameRoute.Login, GameRoute.Roster, GameRoute.Recruit };
            // Every enum value is checked, so a new route added to neither list must answer false
            // to both classifications.
            foreach (GameRoute route in Enum.GetValues(typeof(GameRoute)))
            {
                Assert.Equal(needCharacter.Contains(route), GameRouteCatalog.RequiresCharacter(route));
                Assert.Equal(frontEnd.Contains(route), GameRouteCatalog.IsFrontEnd(route));
                // Lower-casing the scene name before lookup shows the lookup ignores case, and the
                // round trip shows each route has its own scene name.
                Assert.True(GameRouteCatalog.TryFromSceneName(GameRouteCatalog.SceneName(route).ToLowerInvariant(), out GameRoute parsed));
                Assert.Equal(route, parsed);
            }
            Assert.False(GameRouteCatalog.TryFromSceneName("Tavern", out _));
        }

        [Fact]
        public void RouteGuardsFollowSignInSelectionAndTheCombatLock()
        {
            using var run = new ClientRun();
            string token = ClientRun.SignIn("guard");
            // The character exists on the server, but the client boots without a session and so
            // does not know about it.
            int id = ClientRun.CreateCharacter(token, "Warden");
            run.Boot();
            // Signed out, a character route resolves to Login.
            Assert.True(run.Flow.Navigate(GameRoute.Town));
            run.Until(() => run.At(GameRoute.Login));
            // Signed in without a character, it resolves to the roster; MainMenu does too.
            run.Session.BeginAuthenticatedSession(token, new AccountData { id = 1, username = "guard" });
            Assert.True(run.Flow.Navigate(GameRoute.Town));
            run.Until(() => run.At(GameRoute.Roster));
            // A running expedition locks every route but Combat and Options.
            Assert.True(run.Session.TrySelectCharacter(new CharacterData { id = id, name = "Warden" }));
            // A snapshot in the player_choice phase is enough for the session to count the
            // expedition as running.
            run.Session.ApplyExpeditionSnapshot(new ExpeditionSnapshot { run_id = "run", phase = "player_choice", revision = 1 });
            // A refused navigation returns false and records its message in Rejections, which the
            // next line reads.
            Assert.False(run.Flow.Navigate(GameRoute.Town));
            Assert.Equal("Finish the current adventure before leaving combat.", run.Rejections.Last());
            Assert.True(run.Flow.Navigate(GameRoute.Options));
            run.Until(() => run.At(GameRoute.Options));
        }
    }
}
