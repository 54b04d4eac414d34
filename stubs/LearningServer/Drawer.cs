/*
 * What the drawer's pages ask beyond the home screen's feeds (Home.cs, HomeFeeds.cs): the names of
 * the skills the learner is enrolled in or has achieved (the profile page's skills, asked as
 * /primeapi/v2/data?filter.enrolled.skillName=true), and marking a notification read or unread
 * (the notifications page and the announcements' acknowledgement), which stays so.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LearningServer
{
    static partial class Home
    {
        static void MapDrawer(WebApplication app, LearningState state)
        {
            // The data endpoint answers other filters elsewhere (the catalogue's skill and tag
            // names): this one is taken before the endpoint runs, whichever was matched.
            app.Use((c, next) =>
            {
                if (c.Request.Path.Value != "/primeapi/v2/data" || Web.Query(c, "filter.enrolled.skillName") != "true") return next();
                return SignIn.Locked(state, () =>
                {
                    var who = Web.Auth(c, state, out var error);
                    return who == null ? error : Web.Json(c, EnrolledSkillNames(state, who));
                }).ExecuteAsync(c);
            });
            app.MapMethods("/primeapi/v2/users/{userId}/userNotifications/{id}", new[] { "PATCH" }, async (HttpContext c) =>
            {
                JsonNode body = null;
                try
                {
                    body = await JsonNode.ParseAsync(c.Request.Body);
                }
                catch (System.Text.Json.JsonException)
                {
                }
                return SignIn.Locked(state, () =>
                {
                    var who = Web.Auth(c, state, out var error);
                    return who == null ? error : PatchNotification(c, state, who, body?["data"]?["attributes"] as JsonObject);
                });
            });
        }

        /// <summary>
        /// The names of the skills the caller has achieved or is learning, by name.
        /// </summary>
        static JsonObject EnrolledSkillNames(LearningState state, Session who)
        {
            var names = CallerSkills(state, who).Select(s => Attr(state.Find("skill", s), "name")).Where(n => n != null)
                .Distinct().OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
            return new JsonObject
            {
                ["data"] = new JsonObject
                {
                    ["id"] = who.UserId + "_enrolledSkillNames",
                    ["type"] = "data",
                    ["attributes"] = new JsonObject { ["names"] = new JsonArray(names.Select(n => (JsonNode)n).ToArray()) }
                }
            };
        }

        /// <summary>
        /// Sets what the body gives of read and actionTaken on one of the caller's own
        /// notifications and answers it.
        /// </summary>
        static IResult PatchNotification(HttpContext c, LearningState state, Session who, JsonObject attributes)
        {
            var id = c.Request.RouteValues["id"]?.ToString();
            var note = state.Find("pushNotificationData", id);
            if (c.Request.RouteValues["userId"]?.ToString() != who.UserId || note == null || LearningState.Str(note["user"]) != who.UserId)
            {
                return Web.Error(c, 404, "NOT_FOUND", "No notification " + id + " of yours.");
            }
            if (attributes == null) return Web.Error(c, 400, "BAD_REQUEST", "The body has no data.attributes.");
            foreach (var name in new[] { "read", "actionTaken" })
            {
                if (attributes[name] is JsonValue value && value.TryGetValue<bool>(out var flag)) note["attributes"][name] = flag;
            }
            return Web.Json(c, JsonApi.One(state, "userNotification", note, null, who));
        }
    }
}
