// Stand-in for the game's API server, not the server. The envelope helpers every endpoint module
// uses: success {"success":true, <payload fields>}, failure {"success":false,"error":{code,message}},
// request bodies, and the bearer-token and character-ownership checks.
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace FenvoVio.GameServer
{
    /// <summary>Thrown anywhere inside a handler (the store's lock is released as it unwinds); the host
    /// answers it as a failure envelope with this status, code and message.</summary>
    public sealed class ApiException : Exception
    {
        public int Status { get; }
        public string Code { get; }
        public ApiException(int status, string code, string message) : base(message) { Status = status; Code = code; }
    }

    public static class Api
    {
        /// <summary>Names are written as given (the shapes are already snake_case); nulls are left out,
        /// so Unity's JsonUtility keeps its default for them; text is plain UTF-8, not \u-escaped.</summary>
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary>{"success":true} followed by the payload's own fields (an anonymous object or a class).</summary>
        public static IResult Ok(object payload = null)
        {
            var body = new JsonObject { ["success"] = true };
            if (payload != null && JsonSerializer.SerializeToNode(payload, Json) is JsonObject fields)
                foreach (var pair in fields.ToList())
                {
                    fields.Remove(pair.Key);
                    body[pair.Key] = pair.Value;
                }
            return Write(200, body);
        }

        public static IResult Fail(int status, string code, string message) =>
            Write(status, new JsonObject
            {
                ["success"] = false,
                ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
            });

        public static IResult Invalid(string message) => Fail(400, "VALIDATION_ERROR", message);
        public static IResult AuthRequired() => Fail(401, "AUTH_REQUIRED", "Your session has ended. Please sign in again.");
        public static IResult NotFound(string message = "Not found.") => Fail(404, "NOT_FOUND", message);
        public static IResult Conflict(string code, string message) => Fail(409, code, message);

        static IResult Write(int status, JsonNode body) =>
            Results.Text(body.ToJsonString(Json), "application/json", Encoding.UTF8, status);

        /// <summary>The JSON body as T, or null when it is absent or not valid JSON for T.</summary>
        public static async Task<T> Body<T>(HttpContext http) where T : class
        {
            try { return await JsonSerializer.DeserializeAsync<T>(http.Request.Body, Json); }
            catch (JsonException) { return null; }
        }

        /// <summary>The token from "Authorization: Bearer TOKEN", or null.</summary>
        public static string BearerToken(HttpContext http)
        {
            string header = http.Request.Headers.Authorization;
            return header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? header.Substring(7).Trim() : null;
        }

        /// <summary>Runs action under the store's lock with the signed-in account, or answers AUTH_REQUIRED.</summary>
        public static IResult ForAccount(HttpContext http, Store store, Func<Account, IResult> action)
        {
            lock (store.Sync)
            {
                var account = store.AccountForToken(BearerToken(http));
                return account == null ? AuthRequired() : action(account);
            }
        }

        /// <summary>Runs action under the store's lock with the account's own character id, or answers
        /// AUTH_REQUIRED (no valid token) or NOT_FOUND (no such character on this account).</summary>
        public static IResult ForCharacter(HttpContext http, Store store, int characterId, Func<Account, Character, IResult> action) =>
            ForAccount(http, store, account =>
            {
                var character = store.CharacterOf(account, characterId);
                return character == null ? NotFound("Character not found.") : action(account, character);
            });
    }
}
