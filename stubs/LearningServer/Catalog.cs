/*
 * What the catalogue's filter and search ask: the names a filter offers (/data: all skill names
 * of the account's learning objects, the skill names of the caller's enrolled ones, or the tag
 * names) and the search (/search: the account's learning objects whose name, description, tags or
 * skills hold every word of the query, narrowed by the same filters as the list, best matches
 * first, as "searchResult" resources whose "model" is the learning object).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LearningServer
{
    static class Catalog
    {
        public static void Map(WebApplication app, LearningState state)
        {
            app.MapGet("/primeapi/v2/data", (HttpContext c) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                if (who == null) return error;
                var los = state.All("learningObject").Where(lo => Web.InAccount(lo, who)).ToList();
                IEnumerable<string> names;
                if (Web.Query(c, "filter.enrolled.skillName") == "true")
                {
                    names = los.Where(lo => JsonApi.Enrollment(state, LearningState.Str(lo["id"]), who.UserId) != null)
                        .SelectMany(lo => LearningObjects.SkillNames(state, lo));
                }
                else if (Web.Query(c, "filter.skillName") == "true")
                {
                    names = los.SelectMany(lo => LearningObjects.SkillNames(state, lo));
                }
                else if (Web.Query(c, "filter.tagName") == "true")
                {
                    names = los.SelectMany(lo => (lo["attributes"]?["tags"] as JsonArray ?? new JsonArray()).Select(LearningState.Str));
                }
                else
                {
                    return Web.Error(c, 400, "BAD_REQUEST", "Ask for filter.skillName, filter.enrolled.skillName or filter.tagName.");
                }
                var list = names.Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).Select(n => (JsonNode)n).ToArray();
                var data = new JsonObject { ["id"] = who.AccountId, ["type"] = "data", ["attributes"] = new JsonObject { ["names"] = new JsonArray(list) } };
                return Web.Json(c, new JsonObject { ["data"] = data });
            }));
            app.MapGet("/primeapi/v2/search", (HttpContext c) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                if (who == null) return error;
                var words = (Web.Query(c, "query") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (words.Length == 0) return Web.Error(c, 400, "BAD_REQUEST", "The query is empty.");
                var hits = LearningObjects.Filter(c, state, who)
                    .Select(lo => (Record: lo, Text: Searchable(state, lo), Name: Attr(lo, "name") ?? ""))
                    .Where(h => words.All(w => h.Text.Contains(w, StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(h => words.Count(w => h.Name.Contains(w, StringComparison.OrdinalIgnoreCase)))
                    .ThenBy(h => h.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(h => Result(state, h.Record, who)).ToList();
                return Web.Json(c, JsonApi.Page(c, state, "searchResult", hits, Web.Query(c, "include"), who));
            }));
        }

        static string Attr(JsonObject record, string name)
        {
            return LearningState.Str(record?["attributes"]?[name]);
        }

        /// <summary>
        /// The text a search looks in: name, description, tags and skill names.
        /// </summary>
        static string Searchable(LearningState state, JsonObject lo)
        {
            var tags = (lo["attributes"]?["tags"] as JsonArray ?? new JsonArray()).Select(LearningState.Str);
            return string.Join("\n", new[] { Attr(lo, "name"), Attr(lo, "description") }.Concat(tags).Concat(LearningObjects.SkillNames(state, lo)).Where(t => t != null));
        }

        /// <summary>
        /// A hit: the learning object's id, type, name and picture, the caller's progress when
        /// enrolled, and the object itself as "model".
        /// </summary>
        static JsonObject Result(LearningState state, JsonObject lo, Session who)
        {
            var id = LearningState.Str(lo["id"]);
            var attributes = new JsonObject
            {
                ["modelType"] = "learningObject",
                ["modelSubType"] = Attr(lo, "loType"),
                ["name"] = Attr(lo, "name"),
                ["description"] = Attr(lo, "description"),
                ["imageUrl"] = Attr(lo, "imageUrl")
            };
            var enrollment = JsonApi.Enrollment(state, id, who.UserId);
            if (enrollment != null)
            {
                var progress = enrollment["attributes"]?["progressPercent"];
                attributes["progressPercent"] = progress == null ? "0" : Convert.ToString(progress.GetValue<double>(), CultureInfo.InvariantCulture);
            }
            return new JsonObject
            {
                ["id"] = id,
                ["attributes"] = attributes,
                ["relationships"] = new JsonObject { ["model"] = new JsonObject { ["type"] = "learningObject", ["id"] = id } }
            };
        }
    }
}
