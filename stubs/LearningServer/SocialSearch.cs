/*
 * The social search (/social/search): with filter.socialTypes=post, the active posts of the
 * caller's account whose text holds every word of the query, newest first (include=
 * model.createdBy,model.parent brings their authors and boards); else the board picker's search:
 * the account's active boards whose name holds every word, by name (include=model.skills brings
 * the board's skills). Each hit is a "socialSearch" resource whose "model" is the post or board.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LearningServer
{
    static class SocialSearch
    {
        public static void Map(WebApplication app, LearningState state)
        {
            app.MapGet("/primeapi/v2/social/search", (HttpContext c) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                if (who == null) return error;
                var types = Web.Query(c, "filter.socialTypes");
                var words = (Web.Query(c, "query") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (words.Length == 0) return Web.Error(c, 400, "BAD_REQUEST", "The query is empty.");
                if (types != null && types.Split(',').Contains("post"))
                {
                    var posts = state.All("post")
                        .Where(p => Web.InAccount(p, who) && (Attr(p, "state") ?? "ACTIVE") == "ACTIVE")
                        .Where(p => words.All(w => (Attr(p, "text") ?? "").Contains(w, StringComparison.OrdinalIgnoreCase)))
                        .OrderByDescending(p => Attr(p, "dateCreated"), StringComparer.Ordinal)
                        .Select(p => Result(p, "post")).ToList();
                    return Social.Posts(c, state, who, JsonApi.Page(c, state, "socialSearch", posts, Web.Query(c, "include"), who));
                }
                if (types != null && !types.Split(',').Contains("board"))
                {
                    return Web.Error(c, 400, "BAD_REQUEST", "Posts and boards are searched here.");
                }
                var hits = state.All("board")
                    .Where(b => Web.InAccount(b, who) && (Attr(b, "state") ?? "ACTIVE") == "ACTIVE")
                    .Where(b => words.All(w => (Attr(b, "name") ?? "").Contains(w, StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(b => Attr(b, "name"), StringComparer.OrdinalIgnoreCase)
                    .Select(b => Result(b, "board")).ToList();
                return Web.Json(c, JsonApi.Page(c, state, "socialSearch", hits, Web.Query(c, "include"), who));
            }));
        }

        static JsonObject Result(JsonObject model, string type)
        {
            var id = LearningState.Str(model["id"]);
            return new JsonObject
            {
                ["id"] = id,
                ["attributes"] = new JsonObject
                {
                    ["modelType"] = type,
                    ["modelSubType"] = Attr(model, type == "board" ? "visibility" : "postingType"),
                    ["name"] = Attr(model, type == "board" ? "name" : "text"),
                    ["state"] = Attr(model, "state")
                },
                ["relationships"] = new JsonObject { ["model"] = new JsonObject { ["type"] = type, ["id"] = id } }
            };
        }

        static string Attr(JsonObject record, string name)
        {
            return LearningState.Str(record?["attributes"]?[name]);
        }
    }
}
