/*
 * Sign-in: the account lookup by e-mail (both routes the app's interfaces declare), the authorize
 * page that redirects to the client's registered URL (the app's scheme) with a one-time code, the
 * token endpoint (authorization_code and refresh_token grants) and the revocation of tokens.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LearningServer
{
    static class SignIn
    {
        static readonly string[] LookupFields = { "name", "subDomain", "host", "loginUrl", "logoUrl", "logoStyling", "loginInBrowser", "disabledApps" };

        public static void Map(WebApplication app, LearningState state)
        {
            app.MapGet("/primeapi/v2/users/{email}/accounts", (HttpContext c, string email) =>
                Locked(state, () => Accounts(c, state, email, false, true)));
            app.MapGet("/login-app/accounts", (HttpContext c) => Locked(state, () =>
                Accounts(c, state, Web.Query(c, "email"), Web.Query(c, "onlyActive") == "true", Web.Query(c, "socialEnabledAccounts") != "false", true)));
            app.MapGet("/oauth/o/authorize", (HttpContext c) => Locked(state, () => Authorize(c, state)));
            app.MapPost("/oauth/token", async (HttpContext c) =>
            {
                var form = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : null;
                return Locked(state, () => Token(c, state, form));
            });
            app.MapPost("/oauth/o/revoke", async (HttpContext c) =>
            {
                JsonNode body = null;
                try
                {
                    body = await JsonNode.ParseAsync(c.Request.Body);
                }
                catch (System.Text.Json.JsonException)
                {
                }
                return Locked(state, () => Revoke(c, state, body as JsonObject));
            });
        }

        public static IResult Locked(LearningState state, Func<IResult> answer)
        {
            lock (state.Gate)
            {
                return answer();
            }
        }

        /// <summary>
        /// The accounts in which the e-mail has a user, as account resources with the fields the
        /// account picker shows; onlyActive drops inactive accounts and users, social=false drops
        /// the accounts that sign in through a social network.
        /// </summary>
        static IResult Accounts(HttpContext c, LearningState state, string email, bool onlyActive, bool social, bool domains = false)
        {
            email = (email ?? "").Trim();
            var users = state.All("user").Where(u => string.Equals(LearningState.Str(u["email"]), email, StringComparison.OrdinalIgnoreCase))
                .Where(u => !onlyActive || LearningState.Str(u["state"]) == "ACTIVE");
            var accountIds = users.Select(u => LearningState.Str(u["account"])).ToHashSet();
            var accounts = state.All("account").Where(a => accountIds.Contains(LearningState.Str(a["id"])))
                .Where(a => !onlyActive || LearningState.Str(a["state"]) == "ACTIVE")
                .Where(a => social || a["socialLogin"]?.GetValue<bool>() != true);
            var data = new JsonArray();
            foreach (var account in accounts)
            {
                var attributes = new JsonObject();
                foreach (var field in LookupFields)
                {
                    if (account["attributes"]?[field] is JsonNode value) attributes[field] = value.DeepClone();
                }
                data.Add(domains
                    ? new JsonObject
                    {
                        ["id"] = LearningState.Str(account["id"]), ["name"] = attributes["name"]?.DeepClone(), ["host"] = attributes["host"]?.DeepClone(),
                        ["login"] = attributes["loginUrl"]?.DeepClone(), ["logo"] = attributes["logoUrl"]?.DeepClone(),
                        ["loginInBrowser"] = attributes["loginInBrowser"]?.DeepClone(), ["disabledApps"] = attributes["disabledApps"]?.DeepClone()
                    }
                    : new JsonObject { ["id"] = LearningState.Str(account["id"]), ["type"] = "account", ["attributes"] = attributes });
            }
            // The sign-in host's common form is a plain array of domain records.
            return domains ? Web.Json(c, data) : Web.Json(c, new JsonObject { ["data"] = data });
        }

        /// <summary>
        /// The sign-in page: for a known client, account and active user of that e-mail it
        /// redirects (302) to the client's registered URL with a code; an unknown user gets the
        /// redirect with error=access_denied, a wrong request a 400 page.
        /// </summary>
        static IResult Authorize(HttpContext c, LearningState state)
        {
            var client = state.Client(Web.Query(c, "client_id"));
            var redirect = LearningState.Str(client?["redirectUri"]);
            if (client == null || redirect == null)
            {
                return Results.Content("<html><body><h1>Sign-in failed</h1><p>Unknown client.</p></body></html>", "text/html", null, 400);
            }
            if (!string.Equals(Web.Query(c, "response_type"), "code", StringComparison.OrdinalIgnoreCase))
            {
                return Results.Content("<html><body><h1>Sign-in failed</h1><p>Unsupported response type.</p></body></html>", "text/html", null, 400);
            }
            // The user is taken from the account and email query values alone, with no password or
            // sign-in form. A real authorization server authenticates the user before it issues a
            // code. Only a user who does not exist or is inactive is refused, with the
            // access_denied redirect.
            var accountId = Web.Query(c, "account");
            var email = Web.Query(c, "email") ?? "";
            var account = state.Find("account", accountId);
            var user = state.All("user").FirstOrDefault(u => LearningState.Str(u["account"]) == accountId
                && string.Equals(LearningState.Str(u["email"]), email, StringComparison.OrdinalIgnoreCase));
            var separator = redirect.Contains('?') ? "&" : "?";
            var passOn = Web.Query(c, "state") is string s ? "&state=" + Uri.EscapeDataString(s) : "";
            if (account == null || user == null || LearningState.Str(user["state"]) != "ACTIVE" || LearningState.Str(account["state"]) != "ACTIVE")
            {
                return Results.Redirect(redirect + separator + "error=access_denied" + passOn);
            }
            var code = LearningState.NewSecret();
            state.Codes[code] = new Grant
            {
                UserId = LearningState.Str(user["id"]),
                AccountId = accountId,
                ClientId = LearningState.Str(client["id"]),
                Expires = DateTimeOffset.UtcNow.AddSeconds(state.Setting("codeLifetimeSeconds", 600))
            };
            return Results.Redirect(redirect + separator + "code=" + code + passOn);
        }

        static IResult Token(HttpContext c, LearningState state, IFormCollection form)
        {
            if (form == null) return OAuthError(c, 400, "invalid_request", "The request is not a form post.");
            var clientId = form["client_id"].ToString();
            // The client is checked by client_id alone: a client_secret in the form is ignored,
            // and no redirect_uri is compared with the one the code was issued for. A real OAuth
            // token endpoint authenticates a confidential client and, where the authorize request
            // carried a redirect_uri, requires the same one here.
            if (state.Client(clientId) == null) return OAuthError(c, 401, "invalid_client", "Unknown client.");
            var grantType = form["grant_type"].ToString();
            Grant from;
            string refresh;
            if (grantType == "authorization_code")
            {
                var code = form["code"].ToString();
                if (!state.Codes.Remove(code, out from) || from.ClientId != clientId || from.Expires <= DateTimeOffset.UtcNow)
                {
                    return OAuthError(c, 400, "invalid_grant", "The code is unknown, used or expired.");
                }
                refresh = LearningState.NewSecret();
                state.RefreshTokens[refresh] = new Grant { UserId = from.UserId, AccountId = from.AccountId, ClientId = clientId };
            }
            else if (grantType == "refresh_token")
            {
                refresh = form["refresh_token"].ToString();
                if (!state.RefreshTokens.TryGetValue(refresh, out from) || from.ClientId != clientId)
                {
                    return OAuthError(c, 400, "invalid_grant", "The refresh token is unknown or revoked.");
                }
            }
            else
            {
                return OAuthError(c, 400, "unsupported_grant_type", "Only authorization_code and refresh_token are served.");
            }
            if (LearningState.Str(state.Find("user", from.UserId)?["state"]) != "ACTIVE")
            {
                return OAuthError(c, 400, "invalid_grant", "The user is no longer active.");
            }
            var lifetime = state.Setting("tokenLifetimeSeconds", 3600);
            var access = LearningState.NewSecret();
            state.AccessTokens[access] = new Grant
            {
                UserId = from.UserId,
                AccountId = from.AccountId,
                ClientId = clientId,
                RefreshToken = refresh,
                Expires = DateTimeOffset.UtcNow.AddSeconds(lifetime)
            };
            return Web.Json(c, new JsonObject
            {
                ["access_token"] = access,
                ["refresh_token"] = refresh,
                ["expires_in"] = lifetime,
                ["token_type"] = "oauth",
                ["user_id"] = from.UserId,
                ["account_id"] = from.AccountId
            }, 200, "application/json");
        }

        /// <summary>
        /// Drops the access token of the body and, with refresh_token=true in the query, its
        /// refresh token and every access token made from it. Unknown tokens are no error.
        /// </summary>
        static IResult Revoke(HttpContext c, LearningState state, JsonObject body)
        {
            var access = LearningState.Str(body?["access_token"]);
            var refresh = LearningState.Str(body?["refresh_token"]);
            if (access != null && state.AccessTokens.Remove(access, out var grant) && refresh == null) refresh = grant.RefreshToken;
            if (Web.Query(c, "refresh_token") == "true" && refresh != null && state.RefreshTokens.Remove(refresh))
            {
                foreach (var token in state.AccessTokens.Where(t => t.Value.RefreshToken == refresh).Select(t => t.Key).ToList())
                {
                    state.AccessTokens.Remove(token);
                }
            }
            return Web.Json(c, new JsonObject { ["revoked"] = true }, 200, "application/json");
        }

        static IResult OAuthError(HttpContext c, int status, string error, string description)
        {
            return Web.Json(c, new JsonObject { ["error"] = error, ["error_description"] = description }, status, "application/json");
        }
    }
}
