/*
 * What the home screen and the drawer ask after sign-in: the learner's deadline counts (stats),
 * the recent badge and skill, recommendations (admin's, skill-based and peer-based), the points
 * leaderboard, and, in HomeFeeds.cs, masthead announcements, unread announcements and other
 * notifications, recent posts, the calendar and the catalogues. Each answer is computed from the
 * data file for the caller of the token; lists take sort, page[limit]/page[offset] and include.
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
    static partial class Home
    {
        static readonly string[] CountedTypes = { "course", "learningProgram", "certification" };

        static readonly string[] RecTypes = { "admin_generated", "skill_based", "peer_based" };

        public static void Map(WebApplication app, LearningState state)
        {
            Get(app, state, "/primeapi/v2/stats", (c, who) => Web.Json(c, Stats(c, state, who)));
            Get(app, state, "/primeapi/v2/users/{userId}/userBadges", (c, who) => OfUser(c, state, who, "userBadge"));
            Get(app, state, "/primeapi/v2/users/{userId}/userSkills", (c, who) => OfUser(c, state, who, "userSkill"));
            Get(app, state, "/primeapi/v2/recommendations", (c, who) =>
                Web.Json(c, JsonApi.Page(c, state, "recommendation", Recommendations(c, state, who), Web.Query(c, "include"), who)));
            Get(app, state, "/primeapi/v2/users", (c, who) =>
                Web.Json(c, JsonApi.Page(c, state, "user", Leaderboard(c, state, who), Web.Query(c, "include"), who)));
            MapFeeds(app, state);
            MapDrawer(app, state);
        }

        /// <summary>
        /// A GET endpoint that answers only a caller with a valid token, under the state's lock.
        /// </summary>
        static void Get(WebApplication app, LearningState state, string pattern, Func<HttpContext, Session, IResult> answer)
        {
            app.MapGet(pattern, (HttpContext c) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                return who == null ? error : answer(c, who);
            }));
        }

        static string Attr(JsonObject record, string name)
        {
            return LearningState.Str(record?["attributes"]?[name]);
        }

        static string Rel(JsonObject record, string name)
        {
            return LearningState.Str(record?["relationships"]?[name]);
        }

        static HashSet<string> Set(HttpContext c, string name)
        {
            var value = Web.Query(c, name);
            return value == null ? null : new HashSet<string>(value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.OrdinalIgnoreCase);
        }

        static DateTimeOffset? Date(string text)
        {
            return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date) ? date : null;
        }

        static string Iso(DateTimeOffset date)
        {
            return date.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// sort=NAME or -NAME on an attribute; records without the attribute come last.
        /// </summary>
        static List<JsonObject> Sorted(IEnumerable<JsonObject> records, string sort)
        {
            var list = records.ToList();
            if (string.IsNullOrEmpty(sort)) return list;
            var field = sort.TrimStart('-');
            Func<JsonObject, string> key = r => Attr(r, field);
            var present = list.Where(r => key(r) != null);
            var ordered = sort.StartsWith("-") ? present.OrderByDescending(key, StringComparer.OrdinalIgnoreCase) : present.OrderBy(key, StringComparer.OrdinalIgnoreCase);
            return ordered.Concat(list.Where(r => key(r) == null)).ToList();
        }

        /// <summary>
        /// The user of the path, when that user is of the caller's account.
        /// </summary>
        static JsonObject PathUser(HttpContext c, LearningState state, Session who)
        {
            var user = state.Find("user", c.Request.RouteValues["userId"]?.ToString());
            return user != null && Web.InAccount(user, who) ? user : null;
        }

        /// <summary>
        /// The badges or skills of a user of the account, sorted (sort=-dateAchieved: newest first,
        /// those not achieved yet last) and paged.
        /// </summary>
        static IResult OfUser(HttpContext c, LearningState state, Session who, string type)
        {
            var user = PathUser(c, state, who);
            if (user == null) return Web.Error(c, 404, "NOT_FOUND", "No user " + c.Request.RouteValues["userId"] + ".");
            var records = Sorted(state.All(type).Where(r => LearningState.Str(r["user"]) == LearningState.Str(user["id"])), Web.Query(c, "sort"));
            return Web.Json(c, JsonApi.Page(c, state, type, records, Web.Query(c, "include"), who));
        }

        /// <summary>
        /// The caller's enrolments in a learning object of the account.
        /// </summary>
        static IEnumerable<(JsonObject Enrollment, JsonObject Lo)> Enrolments(LearningState state, Session who)
        {
            foreach (var enrollment in state.All("learningObjectInstanceEnrollment").Where(e => LearningState.Str(e["user"]) == who.UserId))
            {
                var lo = state.Find("learningObject", Rel(enrollment, "learningObject"));
                if (lo != null && Web.InAccount(lo, who)) yield return (enrollment, lo);
            }
        }

        /// <summary>
        /// A completion deadline of "Nd" is N days after the enrolment; others are dates.
        /// </summary>
        static DateTimeOffset? Deadline(LearningState state, JsonObject enrollment)
        {
            var deadline = Attr(state.Find("learningObjectInstance", Rel(enrollment, "loInstance")), "completionDeadline");
            if (deadline != null && deadline.EndsWith("d") && int.TryParse(deadline.TrimEnd('d'), out var days))
            {
                return Date(Attr(enrollment, "dateEnrolled"))?.AddDays(days);
            }
            return Date(deadline);
        }

        /// <summary>
        /// The time of the client (clientDateTime, sent escaped once or twice), else now.
        /// </summary>
        static DateTimeOffset ClientNow(HttpContext c)
        {
            var text = Web.Query(c, "clientDateTime");
            for (var i = 0; i < 3 && text != null; i++)
            {
                if (DateTimeOffset.TryParse(text.Replace(' ', '+'), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date)) return date;
                text = Uri.UnescapeDataString(text);
            }
            return DateTimeOffset.UtcNow;
        }

        /// <summary>
        /// One entry per counted type (course, learning program, certification) with the ids of
        /// the caller's learning in it: completed; and, of the enrolled and started, overdue (the
        /// deadline passed), due (within the setting nearingDeadlineDays, 7 by default) and safe
        /// (later or no deadline). Enrolments waiting for approval or a seat are not counted.
        /// </summary>
        static JsonObject Stats(HttpContext c, LearningState state, Session who)
        {
            var now = ClientNow(c);
            var nearing = now.AddDays(state.Setting("nearingDeadlineDays", 7));
            var data = new JsonArray();
            foreach (var type in CountedTypes)
            {
                var lists = new Dictionary<string, JsonArray> { { "due", new JsonArray() }, { "overdue", new JsonArray() }, { "safe", new JsonArray() }, { "completed", new JsonArray() } };
                foreach (var (enrollment, lo) in Enrolments(state, who).Where(x => Attr(x.Lo, "loType") == type))
                {
                    var learnerState = Attr(enrollment, "state");
                    string list = null;
                    if (learnerState == "COMPLETED") list = "completed";
                    else if (learnerState == "ENROLLED" || learnerState == "STARTED")
                    {
                        var deadline = Deadline(state, enrollment);
                        list = deadline == null || deadline > nearing ? "safe" : deadline < now ? "overdue" : "due";
                    }
                    if (list != null) lists[list].Add(LearningState.Str(lo["id"]));
                }
                var attributes = new JsonObject { ["entityType"] = type };
                foreach (var pair in lists) attributes[pair.Key] = pair.Value;
                data.Add(new JsonObject { ["id"] = who.UserId + "_" + type, ["type"] = "stats", ["attributes"] = attributes });
            }
            return new JsonObject { ["data"] = data };
        }

        /// <summary>
        /// Skills the caller has achieved or is learning: those of their user skills and of the
        /// learning objects they are enrolled in.
        /// </summary>
        static HashSet<string> CallerSkills(LearningState state, Session who)
        {
            var levels = state.All("userSkill").Where(s => LearningState.Str(s["user"]) == who.UserId).Select(s => Rel(s, "skillLevel"))
                .Concat(Enrolments(state, who).SelectMany(x => LoSkillLevels(state, x.Lo)));
            return levels.Select(l => Rel(state.Find("skillLevel", l), "skill")).Where(s => s != null).ToHashSet();
        }

        static IEnumerable<string> LoSkillLevels(LearningState state, JsonObject lo)
        {
            return (lo["relationships"]?["skills"] as JsonArray ?? new JsonArray()).Select(id => Rel(state.Find("learningObjectSkill", LearningState.Str(id)), "skillLevel")).Where(l => l != null);
        }

        static JsonObject Recommendation(string id, string recType, string loId, params string[] reasons)
        {
            return new JsonObject
            {
                ["id"] = id,
                ["attributes"] = new JsonObject { ["recType"] = recType, ["reason"] = new JsonArray(reasons.Select(r => (JsonNode)r).ToArray()) },
                ["relationships"] = new JsonObject { ["learningObject"] = loId }
            };
        }

        /// <summary>
        /// Recommendations of filter.recType (all three kinds by default), each a learning object
        /// of the account that the caller is not enrolled in: admin_generated are the data file's
        /// recommendations for the account (to all its users or to those listed); skill_based are
        /// the objects that teach a skill of the caller; peer_based are the objects that other
        /// users of the account are enrolled in, the most enrolled first. filter.loTypes and
        /// omitDeprecated (no retired objects) narrow them.
        /// </summary>
        static List<JsonObject> Recommendations(HttpContext c, LearningState state, Session who)
        {
            var recTypes = Set(c, "filter.recType") ?? new HashSet<string>(RecTypes);
            var found = new List<JsonObject>();
            if (recTypes.Contains("admin_generated"))
            {
                found.AddRange(state.All("recommendation").Where(r => Web.InAccount(r, who)
                    && (r["users"] is not JsonArray users || users.Select(LearningState.Str).Contains(who.UserId))));
            }
            var los = state.All("learningObject").Where(lo => Web.InAccount(lo, who)).ToList();
            if (recTypes.Contains("skill_based"))
            {
                var skills = CallerSkills(state, who);
                foreach (var lo in los)
                {
                    var shared = LoSkillLevels(state, lo).Select(l => Rel(state.Find("skillLevel", l), "skill")).Where(skills.Contains).ToList();
                    if (shared.Count == 0) continue;
                    var reasons = shared.Select(s => "Builds your skill: " + Attr(state.Find("skill", s), "name")).Distinct().ToArray();
                    found.Add(Recommendation("reco:skill:" + LearningState.Str(lo["id"]), "skill_based", LearningState.Str(lo["id"]), reasons));
                }
            }
            if (recTypes.Contains("peer_based"))
            {
                var peers = state.All("user").Where(u => Web.InAccount(u, who) && LearningState.Str(u["id"]) != who.UserId && LearningState.Str(u["state"]) == "ACTIVE")
                    .Select(u => LearningState.Str(u["id"])).ToHashSet();
                var taken = state.All("learningObjectInstanceEnrollment").Where(e => peers.Contains(LearningState.Str(e["user"])))
                    .GroupBy(e => Rel(e, "learningObject")).OrderByDescending(g => g.Select(e => LearningState.Str(e["user"])).Distinct().Count());
                foreach (var group in taken.Where(g => los.Any(lo => LearningState.Str(lo["id"]) == g.Key)))
                {
                    var count = group.Select(e => LearningState.Str(e["user"])).Distinct().Count();
                    found.Add(Recommendation("reco:peer:" + group.Key, "peer_based", group.Key, count == 1 ? "1 of your peers is taking this" : count + " of your peers are taking this"));
                }
            }
            var loTypes = Set(c, "filter.loTypes");
            var omitDeprecated = Web.Query(c, "omitDeprecated") == "true";
            return found.Where(r =>
            {
                var lo = state.Find("learningObject", Rel(r, "learningObject"));
                return lo != null && Web.InAccount(lo, who) && JsonApi.Enrollment(state, LearningState.Str(lo["id"]), who.UserId) == null
                    && (loTypes == null || loTypes.Contains(Attr(lo, "loType") ?? ""))
                    && (!omitDeprecated || Attr(lo, "state") != "Retired");
            }).ToList();
        }

        /// <summary>
        /// The account's active users; with filter=gamificationAll the points leaderboard (most
        /// points first, none when the account has gamification off), else by name.
        /// </summary>
        static List<JsonObject> Leaderboard(HttpContext c, LearningState state, Session who)
        {
            var users = state.All("user").Where(u => Web.InAccount(u, who) && LearningState.Str(u["state"]) == "ACTIVE");
            if (Web.Query(c, "filter") != "gamificationAll") return users.OrderBy(u => Attr(u, "name"), StringComparer.OrdinalIgnoreCase).ToList();
            if (who.Account["attributes"]?["gamificationEnabled"]?.GetValue<bool>() != true) return new List<JsonObject>();
            return users.OrderByDescending(u => int.TryParse(Attr(u, "pointsEarned"), out var points) ? points : 0)
                .ThenBy(u => Attr(u, "name"), StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
