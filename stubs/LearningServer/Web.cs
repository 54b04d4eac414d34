/*
 * What every endpoint shares: the server's own base URL (written into answers in place of
 * "{server}"), JSON and text answers, errors with a "code" as the app reads them, the query
 * values, and the check of the "Authorization: oauth TOKEN" header that gives the caller's user and
 * account.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

using Microsoft.AspNetCore.Http;

namespace LearningServer
{
    /// <summary>
    /// The signed-in caller of a request.
    /// </summary>
    public sealed class Session
    {
        public JsonObject User;
        public JsonObject Account;
        public string UserId => LearningState.Str(User["id"]);
        public string AccountId => LearningState.Str(Account["id"]);
    }

    static class Web
    {
        public const string JsonApiType = "application/vnd.api+json";

        static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static string Server(HttpContext c)
        {
            return c.Request.Scheme + "://" + c.Request.Host.Value;
        }

        public static IResult Json(HttpContext c, JsonNode body, int status = 200, string contentType = JsonApiType)
        {
            var text = body.ToJsonString(Plain).Replace("{server}", Server(c));
            return Results.Text(text, contentType, Encoding.UTF8, status);
        }

        /// <summary>The request's JSON body; null when it is empty or not JSON.</summary>
        public static JsonNode Body(HttpContext c)
        {
            using var reader = new System.IO.StreamReader(c.Request.Body, Encoding.UTF8);
            var text = reader.ReadToEndAsync().GetAwaiter().GetResult();
            try
            {
                return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public static IResult Text(HttpContext c, string text)
        {
            return Results.Text(text.Replace("{server}", Server(c)), "text/plain", Encoding.UTF8, 200);
        }

        public static IResult Error(HttpContext c, int status, string code, string detail)
        {
            return Json(c, new JsonObject { ["status"] = status, ["code"] = code, ["title"] = code, ["detail"] = detail }, status);
        }

        /// <summary>
        /// A query value; repeated values (an include sent twice) are joined with commas.
        /// </summary>
        public static string Query(HttpContext c, string name)
        {
            var values = c.Request.Query[name];
            return values.Count == 0 ? null : string.Join(",", values.Where(v => !string.IsNullOrEmpty(v)));
        }

        public static int QueryInt(HttpContext c, string name, int fallback)
        {
            return int.TryParse(Query(c, name), out var value) ? value : fallback;
        }

        /// <summary>
        /// The caller of the request, or null with the 401 answer in error: the token is unknown or
        /// past its expiry, or the user is no longer active.
        /// </summary>
        public static Session Auth(HttpContext c, LearningState state, out IResult error)
        {
            error = null;
            var header = c.Request.Headers.Authorization.ToString();
            var parts = header.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var token = parts.Length == 2 && (parts[0].Equals("oauth", StringComparison.OrdinalIgnoreCase)
                || parts[0].Equals("bearer", StringComparison.OrdinalIgnoreCase)) ? parts[1].Trim() : null;
            if (token == null || !state.AccessTokens.TryGetValue(token, out var grant))
            {
                error = Error(c, 401, "UNAUTHORIZED", "The access token is missing or unknown.");
                return null;
            }
            if (grant.Expires <= DateTimeOffset.UtcNow)
            {
                error = Error(c, 401, "TOKEN_EXPIRED", "The access token has expired.");
                return null;
            }
            var user = state.Find("user", grant.UserId);
            var account = state.Find("account", grant.AccountId);
            if (user == null || account == null || LearningState.Str(user["state"]) != "ACTIVE")
            {
                error = Error(c, 401, "USER_STATE_INVALID", "The user is no longer active.");
                return null;
            }
            return new Session { User = user, Account = account };
        }

        /// <summary>
        /// Whether a record is visible to the caller's account: records without an "account" are
        /// shared (instances, modules, resources).
        /// </summary>
        public static bool InAccount(JsonObject record, Session who)
        {
            var account = LearningState.Str(record["account"]);
            return account == null || account == who.AccountId;
        }
    }
}
