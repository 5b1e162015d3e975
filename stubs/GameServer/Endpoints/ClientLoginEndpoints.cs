// Stand-in for the game's API server, not the server. Website sign-in (S256 proof): the client
// starts a request, the website approves it with the account's credentials (one stand-in endpoint,
// the website's part), and the client redeems it with the poll token and the code verifier.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenvoVio.GameServer.Endpoints
{
    public static class ClientLoginEndpoints
    {
        public sealed record StartBody(string code_challenge, string code_challenge_method);
        public sealed record ApproveBody(string request_id, string username, string password);
        public sealed record RedeemBody(string request_id, string poll_token, string code_verifier);

        public static void Map(WebApplication app, Store store)
        {
            app.MapPost("/api/auth/client-login/start", async (HttpContext http) =>
            {
                var body = await Api.Body<StartBody>(http);
                if (body?.code_challenge_method != "S256" || string.IsNullOrEmpty(body.code_challenge) || body.code_challenge.Length != 43)
                    return Api.Invalid("An S256 code challenge is required.");
                var website = store.Settings.WebsiteUrl ?? http.Request.Scheme + "://" + http.Request.Host;
                lock (store.Sync)
                {
                    var login = new ClientLogin
                    {
                        RequestId = Store.NewToken(16), PollToken = Store.NewToken(), CodeChallenge = body.code_challenge,
                        DisplayCode = DisplayCode(),
                        ExpiresAt = DateTime.UtcNow.AddSeconds(store.Settings.ClientLoginLifetimeSeconds),
                    };
                    store.ClientLogins[login.RequestId] = login;
                    return Api.Ok(new
                    {
                        request_id = login.RequestId,
                        poll_token = login.PollToken,
                        display_code = login.DisplayCode,
                        verification_uri = website + "/account/manage#client_login=" + login.RequestId,
                        expires_in = store.Settings.ClientLoginLifetimeSeconds,
                        interval = store.Settings.ClientLoginIntervalSeconds,
                    });
                }
            });

            // The website's part: a signed-in player confirms the request shown in the browser.
            app.MapPost("/api/auth/client-login/approve", async (HttpContext http) =>
            {
                var body = await Api.Body<ApproveBody>(http);
                if (string.IsNullOrEmpty(body?.request_id) || string.IsNullOrWhiteSpace(body.username) || string.IsNullOrEmpty(body.password))
                    return Api.Invalid("request_id, username and password are required.");
                lock (store.Sync)
                {
                    var login = Live(store, body.request_id);
                    if (login == null) return Api.NotFound("This sign-in request is unknown or has expired.");
                    var account = store.FindAccount(body.username);
                    if (account == null || !account.CheckPassword(body.password))
                        return Api.Fail(401, "INVALID_CREDENTIALS", "The username or password is incorrect.");
                    login.ApprovedAccountId = account.Id;
                    return Api.Ok(new { request_id = login.RequestId, display_code = login.DisplayCode, state = "approved", account = Shapes.Account(account) });
                }
            });

            app.MapPost("/api/auth/client-login/redeem", async (HttpContext http) =>
            {
                var body = await Api.Body<RedeemBody>(http);
                if (string.IsNullOrEmpty(body?.request_id) || string.IsNullOrEmpty(body.poll_token) || string.IsNullOrEmpty(body.code_verifier))
                    return Api.Invalid("request_id, poll_token and code_verifier are required.");
                lock (store.Sync)
                {
                    if (!store.ClientLogins.TryGetValue(body.request_id, out var login))
                        return Api.NotFound("This sign-in request is unknown or was already used.");
                    if (!Same(body.poll_token, login.PollToken) || !Same(Challenge(body.code_verifier), login.CodeChallenge))
                        return Api.Fail(400, "CLIENT_LOGIN_INVALID", "The sign-in proof does not match this request.");
                    if (DateTime.UtcNow >= login.ExpiresAt)
                    {
                        store.ClientLogins.Remove(login.RequestId);
                        return Api.Ok(new { state = "expired" });
                    }
                    var account = login.ApprovedAccountId > 0 ? store.Accounts.GetValueOrDefault(login.ApprovedAccountId) : null;
                    if (account == null) return Api.Ok(new { state = "pending" });
                    store.ClientLogins.Remove(login.RequestId);
                    return Api.Ok(new { state = "authorized", token = store.IssueToken(account), account = Shapes.Account(account) });
                }
            });
        }

        /// <summary>An unexpired request; an expired one is dropped.</summary>
        static ClientLogin Live(Store store, string requestId)
        {
            if (!store.ClientLogins.TryGetValue(requestId, out var login)) return null;
            if (DateTime.UtcNow < login.ExpiresAt) return login;
            store.ClientLogins.Remove(requestId);
            return null;
        }

        /// <summary>base64url(SHA-256(ASCII verifier)) without padding, as ClientLoginProof.Challenge.</summary>
        public static string Challenge(string verifier) =>
            Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        static bool Same(string a, string b) =>
            CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a ?? string.Empty), Encoding.UTF8.GetBytes(b ?? string.Empty));

        static string DisplayCode()
        {
            const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            var code = Enumerable.Range(0, 8).Select(_ => letters[RandomNumberGenerator.GetInt32(letters.Length)]).ToArray();
            return new string(code, 0, 4) + "-" + new string(code, 4, 4);
        }
    }
}
