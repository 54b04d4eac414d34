/*
 * Reads of learning objects: the list (retired ones only to their learners; ids,
 * filter.loTypes, filter.learnerState, filter.catalogIds, filter.skillName, filter.tagName,
 * omitDeprecated, sort, paging, include) and one learning object by id with its include paths.
 * Only the caller's account's objects are seen; the "enrollment" relationship is the caller's own.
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
    static class LearningObjects
    {
        public static void Map(WebApplication app, LearningState state)
        {
            app.MapGet("/primeapi/v2/learningObjects", (HttpContext c) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                if (who == null) return error;
                var list = Sort(c, state, Filter(c, state, who).ToList(), who);
                return Web.Json(c, JsonApi.Page(c, state, "learningObject", list, Web.Query(c, "include"), who));
            }));
            app.MapGet("/primeapi/v2/learningObjects/{loId}", (HttpContext c, string loId) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                if (who == null) return error;
                var lo = state.Find("learningObject", loId);
                if (lo == null || !Web.InAccount(lo, who)) return Web.Error(c, 404, "NOT_FOUND", "No learning object " + loId + ".");
                return Web.Json(c, JsonApi.One(state, "learningObject", lo, Web.Query(c, "include"), who));
            }));
        }

        static HashSet<string> Set(HttpContext c, string name)
        {
            var value = Web.Query(c, name);
            return value == null ? null : new HashSet<string>(value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.OrdinalIgnoreCase);
        }

        static string Attr(JsonObject record, string name)
        {
            return LearningState.Str(record?["attributes"]?[name]);
        }

        internal static IEnumerable<JsonObject> Filter(HttpContext c, LearningState state, Session who)
        {
            var los = state.All("learningObject").Where(lo => Web.InAccount(lo, who));
            var ids = Web.Query(c, "ids")?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (ids != null) los = ids.Select(id => state.Find("learningObject", id)).Where(lo => lo != null && Web.InAccount(lo, who));
            // A retired object is listed only to those enrolled in it (or asked for by id).
            else los = los.Where(lo => Attr(lo, "state") != "Retired" || JsonApi.Enrollment(state, LearningState.Str(lo["id"]), who.UserId) != null);
            var types = Set(c, "filter.loTypes");
            if (types != null) los = los.Where(lo => types.Contains(Attr(lo, "loType") ?? ""));
            var learnerStates = Set(c, "filter.learnerState");
            if (learnerStates != null) los = los.Where(lo => LearnerStateMatches(learnerStates, JsonApi.Enrollment(state, LearningState.Str(lo["id"]), who.UserId)));
            var catalogs = Set(c, "filter.catalogIds");
            if (catalogs != null)
            {
                var inCatalogs = state.All("catalog").Where(k => catalogs.Contains(LearningState.Str(k["id"])))
                    .SelectMany(k => (k["learningObjects"] as JsonArray ?? new JsonArray()).Select(LearningState.Str)).ToHashSet();
                los = los.Where(lo => inCatalogs.Contains(LearningState.Str(lo["id"])));
            }
            var skills = Set(c, "filter.skillName");
            if (skills != null) los = los.Where(lo => SkillNames(state, lo).Any(skills.Contains));
            var tags = Set(c, "filter.tagName");
            if (tags != null) los = los.Where(lo => (lo["attributes"]?["tags"] as JsonArray ?? new JsonArray()).Select(LearningState.Str).Any(tags.Contains));
            if (Web.Query(c, "omitDeprecated") == "true") los = los.Where(lo => Attr(lo, "state") != "Retired");
            return los;
        }

        /// <summary>
        /// enrolled, started and completed match the enrolment's state; pending matches an
        /// enrolment that waits for approval or a seat; notenrolled matches no enrolment.
        /// </summary>
        static bool LearnerStateMatches(HashSet<string> wanted, JsonObject enrollment)
        {
            if (enrollment == null) return wanted.Contains("notenrolled");
            var state = (Attr(enrollment, "state") ?? "").ToLowerInvariant();
            return wanted.Contains(state) || (wanted.Contains("pending") && (state.StartsWith("pending") || state == "waiting"));
        }

        internal static IEnumerable<string> SkillNames(LearningState state, JsonObject lo)
        {
            foreach (var id in (lo["relationships"]?["skills"] as JsonArray ?? new JsonArray()).Select(LearningState.Str))
            {
                var loSkill = state.Find("learningObjectSkill", id);
                var level = state.Find("skillLevel", LearningState.Str(loSkill?["relationships"]?["skillLevel"]));
                var skill = state.Find("skill", LearningState.Str(level?["relationships"]?["skill"]));
                if (skill != null) yield return Attr(skill, "name");
            }
        }

        /// <summary>
        /// sort=name, date (published), dateEnrolled, dueDate (of the enrolled or first instance)
        /// or any attribute's name; a leading "-" sorts descending. Missing values come last.
        /// </summary>
        /// <summary>
        /// A deadline of "Nd" is N days after the enrolment (none without one); others are dates.
        /// </summary>
        static string DueDate(string deadline, string enrolled)
        {
            if (deadline == null || !deadline.EndsWith("d") || !int.TryParse(deadline.TrimEnd('d'), out var days)) return deadline;
            if (!DateTimeOffset.TryParse(enrolled, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date)) return null;
            return date.AddDays(days).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        }

        static List<JsonObject> Sort(HttpContext c, LearningState state, List<JsonObject> los, Session who)
        {
            var sort = Web.Query(c, "sort");
            if (string.IsNullOrEmpty(sort)) return los;
            var descending = sort.StartsWith("-");
            var field = sort.TrimStart('-');
            Func<JsonObject, string> key = lo =>
            {
                var enrollment = JsonApi.Enrollment(state, LearningState.Str(lo["id"]), who.UserId);
                switch (field)
                {
                    case "date": return Attr(lo, "datePublished");
                    case "dateEnrolled": return Attr(enrollment, "dateEnrolled");
                    case "dueDate":
                        var instanceId = LearningState.Str(enrollment?["relationships"]?["loInstance"])
                            ?? (lo["relationships"]?["instances"] as JsonArray)?.Select(LearningState.Str).FirstOrDefault();
                        return DueDate(Attr(state.Find("learningObjectInstance", instanceId), "completionDeadline"), Attr(enrollment, "dateEnrolled"));
                    default: return Attr(lo, field);
                }
            };
            var present = los.Where(lo => key(lo) != null);
            var ordered = descending ? present.OrderByDescending(key, StringComparer.OrdinalIgnoreCase) : present.OrderBy(key, StringComparer.OrdinalIgnoreCase);
            return ordered.Concat(los.Where(lo => key(lo) == null)).ToList();
        }
    }
}
