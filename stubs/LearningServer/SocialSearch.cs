/*
 * The social search that picks a board (/social/search): the caller's account's active boards
 * whose name holds every word of the query, by name, as "socialSearch" resources whose "model" is
 * the board (include=model.skills brings the board's skills).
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
                if (types != null && !types.Split(',').Contains("board"))
                {
                    return Web.Error(c, 400, "BAD_REQUEST", "Only boards are searched here.");
                }
                var words = (Web.Query(c, "query") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (words.Length == 0) return Web.Error(c, 400, "BAD_REQUEST", "The query is empty.");
                var hits = state.All("board")
                    .Where(b => Web.InAccount(b, who) && (Attr(b, "state") ?? "ACTIVE") == "ACTIVE")
                    .Where(b => words.All(w => (Attr(b, "name") ?? "").Contains(w, StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(b => Attr(b, "name"), StringComparer.OrdinalIgnoreCase)
                    .Select(Result).ToList();
                return Web.Json(c, JsonApi.Page(c, state, "socialSearch", hits, Web.Query(c, "include"), who));
            }));
        }

        static JsonObject Result(JsonObject board)
        {
            var id = LearningState.Str(board["id"]);
            return new JsonObject
            {
                ["id"] = id,
                ["attributes"] = new JsonObject
                {
                    ["modelType"] = "board",
                    ["modelSubType"] = Attr(board, "visibility"),
                    ["name"] = Attr(board, "name"),
                    ["state"] = Attr(board, "state")
                },
                ["relationships"] = new JsonObject { ["model"] = new JsonObject { ["type"] = "board", ["id"] = id } }
            };
        }

        static string Attr(JsonObject record, string name)
        {
            return LearningState.Str(record?["attributes"]?[name]);
        }
    }
}
