/*
 * The home screen's feeds (see Home.cs): the masthead announcements, the user's notifications
 * (unread announcements among them, each with its announcement), the recent posts of the boards,
 * the calendar of classroom sessions, the list of catalogues and the account's catalogue page that
 * the immersive home reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LearningServer
{
    static partial class Home
    {
        /// <summary>
        /// Post attributes that the app reads as strings of JSON; the data file writes them as
        /// objects.
        /// </summary>
        static readonly string[] PostJsonText = { "otherData", "pollStats" };

        static void MapFeeds(WebApplication app, LearningState state)
        {
            Get(app, state, "/primeapi/v2/announcements", (c, who) =>
                Web.Json(c, JsonApi.Page(c, state, "announcement", Mastheads(c, state, who), Web.Query(c, "include"), who)));
            Get(app, state, "/primeapi/v2/users/{userId}/userNotifications", (c, who) =>
            {
                if (c.Request.RouteValues["userId"]?.ToString() != who.UserId) return Web.Error(c, 403, "FORBIDDEN", "Only your own notifications are served.");
                return Web.Json(c, JsonApi.Page(c, state, "userNotification", Notifications(c, state, who), Web.Query(c, "include"), who));
            });
            Get(app, state, "/primeapi/v2/posts", (c, who) =>
            {
                var document = JsonApi.Page(c, state, "post", Posts(c, state, who), Web.Query(c, "include"), who);
                foreach (var resource in Resources(document).Where(r => LearningState.Str(r["type"]) == "post"))
                {
                    foreach (var name in PostJsonText)
                    {
                        if (resource["attributes"]?[name] is JsonNode value && value is not JsonValue) resource["attributes"][name] = value.ToJsonString();
                    }
                }
                return Web.Json(c, document);
            });
            Get(app, state, "/primeapi/v2/users/{userId}/calendar", (c, who) =>
            {
                if (c.Request.RouteValues["userId"]?.ToString() != who.UserId) return Web.Error(c, 403, "FORBIDDEN", "Only your own calendar is served.");
                return Web.Json(c, JsonApi.Page(c, state, "userCalendar", Calendar(c, state, who), Web.Query(c, "include"), who));
            });
            Get(app, state, "/primeapi/v2/catalogs", (c, who) =>
            {
                var catalogs = state.All("catalog").Where(k => Web.InAccount(k, who))
                    .Where(k => Web.Query(c, "omitDeprecated") != "true" || k["attributes"]?["status"]?.GetValue<bool>() != false);
                return Web.Json(c, JsonApi.Page(c, state, "catalog", Sorted(catalogs, Web.Query(c, "sort")), Web.Query(c, "include"), who));
            });
            app.MapGet("/public/accounts/{accountId}/catalogs", (HttpContext c, string accountId) => SignIn.Locked(state, () =>
                Results.Text(CatalogPage(state, accountId), "text/html", Encoding.UTF8)));
        }

        /// <summary>
        /// The account's catalogue page (its clientCatalogUrl): one table of class "box" per
        /// listable catalogue, each cell a labelled value (dt, dd; a name as a list item).
        /// </summary>
        static string CatalogPage(LearningState state, string accountId)
        {
            string Cell(string label, string html) => "<td><div><dl><dt>" + label + "</dt><dd>" + html + "</dd></dl></div></td>";
            var page = new StringBuilder("<html><body>");
            foreach (var catalog in state.All("catalog").Where(k => LearningState.Str(k["account"]) == accountId && k["attributes"]?["isListable"]?.GetValue<bool>() != false))
            {
                page.Append("<table class=\"box\"><tbody><tr>")
                    .Append(Cell("Catalog ID:", WebUtility.HtmlEncode(LearningState.Str(catalog["id"]))))
                    .Append(Cell("Catalog Name:", "<ul><li>" + WebUtility.HtmlEncode(Attr(catalog, "name")) + "</li></ul>"))
                    .Append(Cell("Description:", WebUtility.HtmlEncode(Attr(catalog, "description") ?? "")))
                    .Append("</tr></tbody></table>");
            }
            return page.Append("</body></html>").ToString();
        }

        static IEnumerable<JsonObject> Resources(JsonObject document)
        {
            return (document["data"] as JsonArray ?? new JsonArray()).Concat(document["included"] as JsonArray ?? new JsonArray()).OfType<JsonObject>();
        }

        /// <summary>
        /// Whether an announcement is live: its live date has come and, unless expired ones are
        /// asked for, its expiry date has not.
        /// </summary>
        static bool Live(JsonObject announcement, bool omitExpired)
        {
            var now = DateTimeOffset.UtcNow;
            var live = Date(Attr(announcement, "liveDate"));
            var expiry = Date(Attr(announcement, "expiryDate"));
            return (live == null || live <= now) && (!omitExpired || expiry == null || expiry > now);
        }

        /// <summary>
        /// The account's live announcements of filter.announcementTypes (MASTHEAD by default: the
        /// list is the home masthead's), sorted (sort=-liveDate: newest first); omitDeprecated
        /// drops the expired ones.
        /// </summary>
        static List<JsonObject> Mastheads(HttpContext c, LearningState state, Session who)
        {
            var types = Set(c, "filter.announcementTypes") ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "MASTHEAD" };
            var omitExpired = Web.Query(c, "omitDeprecated") == "true";
            var announcements = state.All("announcement").Where(a => Web.InAccount(a, who) && types.Contains(Attr(a, "announcementType") ?? "") && Live(a, omitExpired));
            return Sorted(announcements, Web.Query(c, "sort"));
        }

        /// <summary>
        /// The caller's notifications, newest first: read=true/false keeps the read or unread
        /// ones, announcementsOnly=true the announcements (channel "announcement::…"),
        /// userSelectedChannels the channels named (a name matches a channel or its group, as
        /// "social" matches "social::commentedOnPost"). An announcement's notification carries the
        /// announcement under "announcement" and its fields beside its own; one whose
        /// announcement has expired or is not live yet is left out.
        /// </summary>
        static List<JsonObject> Notifications(HttpContext c, LearningState state, Session who)
        {
            var read = Web.Query(c, "read");
            var announcementsOnly = Web.Query(c, "announcementsOnly") == "true";
            var channels = Set(c, "userSelectedChannels");
            var list = new List<JsonObject>();
            foreach (var note in state.All("pushNotificationData").Where(n => LearningState.Str(n["user"]) == who.UserId))
            {
                var channel = Attr(note, "channel") ?? "";
                var isAnnouncement = channel.StartsWith("announcement::");
                if ((read == "true" || read == "false") && (note["attributes"]?["read"]?.GetValue<bool>() == true) != (read == "true")) continue;
                if (announcementsOnly && !isAnnouncement) continue;
                if (channels != null && !channels.Contains(channel) && !channels.Contains(channel.Split("::")[0])) continue;
                var copy = note.DeepClone().AsObject();
                if (isAnnouncement)
                {
                    var announcement = state.Find("announcement", LearningState.Str((note["attributes"]?["modelIds"] as JsonArray)?.FirstOrDefault()));
                    if (announcement == null || !Web.InAccount(announcement, who) || !Live(announcement, true)) continue;
                    var fields = AnnouncementFields(announcement);
                    foreach (var pair in fields.Where(f => f.Key != "id")) copy["attributes"][pair.Key] = pair.Value?.DeepClone();
                    copy["attributes"]["announcement"] = fields;
                }
                list.Add(copy);
            }
            return list.OrderByDescending(n => Attr(n, "dateCreated"), StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// What the app reads of an announcement: its text, dates (sentDate: when it went live),
        /// content (the first of its content items when it has several), learning object and
        /// whether it sticks.
        /// </summary>
        static JsonObject AnnouncementFields(JsonObject announcement)
        {
            var a = announcement["attributes"] as JsonObject ?? new JsonObject();
            var content = (a["contentMetaData"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault();
            var fields = new JsonObject
            {
                ["id"] = LearningState.Str(announcement["id"]),
                ["description"] = a["description"]?.DeepClone(),
                ["sentDate"] = a["liveDate"]?.DeepClone(),
                ["expiryDate"] = a["expiryDate"]?.DeepClone(),
                ["contentType"] = (a["contentType"] ?? content?["contentType"])?.DeepClone(),
                ["contentUrl"] = (a["contentUrl"] ?? content?["contentUrl"])?.DeepClone(),
                ["sticky"] = a["sticky"]?.GetValue<bool>() == true
            };
            if (a["loId"] != null) fields["loId"] = a["loId"].DeepClone();
            if (a["loName"] != null) fields["loName"] = a["loName"].DeepClone();
            return fields;
        }

        /// <summary>
        /// The posts of the account's boards: filter.board.category=myBoards keeps the boards the
        /// caller created (allBoards: all), filter.state and filter.board.state the states given,
        /// excludePostBy drops a user's posts; sorted (by default sort=-dateUpdated: newest first).
        /// </summary>
        static List<JsonObject> Posts(HttpContext c, LearningState state, Session who)
        {
            var postStates = Set(c, "filter.state");
            var boardStates = Set(c, "filter.board.state");
            var myBoards = Web.Query(c, "filter.board.category") == "myBoards";
            var excluded = Web.Query(c, "excludePostBy");
            var posts = state.All("post").Where(p =>
            {
                var board = state.Find("board", Rel(p, "parent"));
                return Web.InAccount(p, who) && board != null && Web.InAccount(board, who)
                    && (postStates == null || postStates.Contains(Attr(p, "state") ?? ""))
                    && (boardStates == null || boardStates.Contains(Attr(board, "state") ?? ""))
                    && (!myBoards || Rel(board, "createdBy") == who.UserId)
                    && (excluded == null || Rel(p, "createdBy") != excluded);
            });
            return Sorted(posts, Web.Query(c, "sort") ?? "-dateUpdated");
        }

        static IEnumerable<string> Ids(JsonObject record, string rel)
        {
            return (record?["relationships"]?[rel] as JsonArray ?? new JsonArray()).Select(LearningState.Str);
        }

        /// <summary>
        /// The dated sessions (classroom and virtual classroom) of the account's courses, one
        /// entry per session and instance, by start date: the course, whether the caller is
        /// enrolled in that instance (itself or through a program's instance that holds it), and
        /// the learning program or certification the caller is enrolled in that holds the course
        /// (containerLO). omitDeprecated drops retired courses and instances.
        /// </summary>
        static List<JsonObject> Calendar(HttpContext c, LearningState state, Session who)
        {
            var omitDeprecated = Web.Query(c, "omitDeprecated") == "true";
            var mine = Enrolments(state, who).Where(x => !(Attr(x.Enrollment, "state") ?? "").StartsWith("PENDING")).ToList();
            var entries = new List<JsonObject>();
            foreach (var course in state.All("learningObject").Where(lo => Web.InAccount(lo, who) && Attr(lo, "loType") == "course"))
            {
                if (omitDeprecated && Attr(course, "state") == "Retired") continue;
                var courseId = LearningState.Str(course["id"]);
                var container = mine.Select(x => x.Lo).FirstOrDefault(lo => Ids(lo, "subLOs").Contains(courseId));
                foreach (var instanceId in Ids(course, "instances"))
                {
                    var instance = state.Find("learningObjectInstance", instanceId);
                    if (instance == null || (omitDeprecated && Attr(instance, "state") == "Retired")) continue;
                    var enrolled = mine.Select(x => Rel(x.Enrollment, "loInstance"))
                        .Any(id => id == instanceId || Ids(state.Find("learningObjectInstance", id), "subLoInstances").Contains(instanceId));
                    foreach (var loResource in Ids(instance, "loResources").Select(id => state.Find("learningObjectResource", id)).Where(r => r != null))
                    {
                        foreach (var resource in Ids(loResource, "resources").Select(id => state.Find("resource", id)))
                        {
                            var start = Date(Attr(resource, "dateStart"));
                            if (start == null) continue;
                            var relationships = new JsonObject { ["course"] = new JsonObject { ["type"] = "learningObject", ["id"] = courseId } };
                            if (container != null) relationships["containerLO"] = new JsonObject { ["type"] = "learningObject", ["id"] = LearningState.Str(container["id"]) };
                            entries.Add(new JsonObject
                            {
                                ["id"] = instanceId + "_" + LearningState.Str(resource["id"]),
                                ["attributes"] = new JsonObject
                                {
                                    ["courseName"] = Attr(course, "name"),
                                    ["courseType"] = Attr(loResource, "loResourceType"),
                                    ["dateStart"] = Iso(start.Value),
                                    ["enrolled"] = enrolled,
                                    ["month"] = start.Value.UtcDateTime.Month,
                                    ["quarter"] = (start.Value.UtcDateTime.Month + 2) / 3
                                },
                                ["relationships"] = relationships
                            });
                        }
                    }
                }
            }
            return entries.OrderBy(e => Attr(e, "dateStart"), StringComparer.Ordinal).ToList();
        }
    }
}
