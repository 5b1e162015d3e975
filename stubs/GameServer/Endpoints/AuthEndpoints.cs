// Stand-in for the game's API server, not the server. Password accounts: register, login (with the
// X-FenvoVio-Login-Device marker), me and logout.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenvoVio.GameServer.Endpoints
{
    public static class AuthEndpoints
    {
        public const string LoginDeviceHeader = "X-FenvoVio-Login-Device";
        static readonly Regex LoginDevicePattern = new Regex(@"\A[A-Za-z0-9_.-]{1,128}\z");

        public sealed record RegisterBody(string username, string email, string password);
        public sealed record LoginBody(string username, string password);

        public static void Map(WebApplication app, Store store)
        {
            app.MapPost("/api/auth/register", async (HttpContext http) =>
            {
                var body = await Api.Body<RegisterBody>(http);
                if (string.IsNullOrWhiteSpace(body?.username) || string.IsNullOrEmpty(body.password))
                    return Api.Invalid("Enter a username and a password.");
                lock (store.Sync)
                {
                    if (store.FindAccount(body.username) != null) return Api.Conflict("USERNAME_TAKEN", "That username is already taken.");
                    var account = store.CreateAccount(body.username, body.email, body.password);
                    return Api.Ok(new
                    {
                        message = "Account created. Check your email to verify it, then sign in.",
                        dev_verification_token = account.VerificationToken,
                        account = Shapes.Account(account),
                    });
                }
            });

            app.MapPost("/api/auth/login", async (HttpContext http) =>
            {
                var body = await Api.Body<LoginBody>(http);
                if (string.IsNullOrWhiteSpace(body?.username) || string.IsNullOrEmpty(body.password))
                    return Api.Invalid("Enter your username and password.");
                lock (store.Sync)
                {
                    var account = store.FindAccount(body.username);
                    if (account == null || !account.CheckPassword(body.password))
                        return Api.Fail(401, "INVALID_CREDENTIALS", "The username or password is incorrect.");
                    string presented = http.Request.Headers[LoginDeviceHeader];
                    if (presented != null && !LoginDevicePattern.IsMatch(presented)) presented = null;
                    http.Response.Headers[LoginDeviceHeader] = store.IssueLoginDevice(account, presented);
                    return Api.Ok(new { token = store.IssueToken(account), account = Shapes.Account(account) });
                }
            });

            app.MapGet("/api/auth/me", (HttpContext http) =>
                Api.ForAccount(http, store, account => Api.Ok(new { account = Shapes.Account(account) })));

            app.MapPost("/api/auth/logout", (HttpContext http) =>
                Api.ForAccount(http, store, account =>
                {
                    store.RevokeToken(Api.BearerToken(http));
                    return Api.Ok(new { message = "Signed out." });
                }));
        }
    }
}
