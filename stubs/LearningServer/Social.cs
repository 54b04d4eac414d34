/*
 * The social boards beyond the home screen's post lists (HomeFeeds.cs answers /posts): one board,
 * a board's posts, one post, a post's comments, a comment's replies, and what the caller writes
 * there (a post on a board, with a file it uploaded, a comment, a reply) votes and poll choices,
 * each caller seeing their own vote and choice; what is written stays in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LearningServer
{
    static class Social
    {
        static readonly string[] PostJsonText = { "otherData", "pollStats" };

        /// <summary>The kinds of media that the app draws, by the extensions of the files it uploads.</summary>
        static readonly Dictionary<string, string> FileKinds = new Dictionary<string, string>
        {
            { "IMAGE", "jpg,jpeg,png,bmp,gif" },
            { "VIDEO", "mp4,mpg,mpeg,m4v,mov,wmv,f4v,asf,3gp,3g2,avi,h264" },
            { "AUDIO", "mp3,amr,m4a,wav,wma,aac" }
        };

        public static void Map(WebApplication app, LearningState state)
        {
            Get(app, state, "/primeapi/v2/boards/{id}", (c, who) =>
                Find(c, state, who, "board", out var board) ?? Web.Json(c, JsonApi.One(state, "board", board, Web.Query(c, "include"), who)));
            Get(app, state, "/primeapi/v2/boards/{id}/posts", (c, who) =>
            {
                var error = Find(c, state, who, "board", out var board);
                if (error != null) return error;
                var states = Web.Query(c, "filter.state")?.Split(',');
                var posts = state.All("post").Where(p => Rel(p, "parent") == Id(board) && (states == null || states.Contains(Attr(p, "state"))));
                return Posts(c, state, who, JsonApi.Page(c, state, "post", Newest(posts), Web.Query(c, "include"), who));
            });
            Get(app, state, "/primeapi/v2/posts/{id}", (c, who) =>
                Find(c, state, who, "post", out var post) ?? Posts(c, state, who, JsonApi.One(state, "post", post, "createdBy,parent", who)));
            Get(app, state, "/primeapi/v2/comments/{id}", (c, who) =>
                Find(c, state, who, "comment", out var comment) ?? Web.Json(c, JsonApi.One(state, "comment", comment, "createdBy", who)));
            Get(app, state, "/primeapi/v2/posts/{id}/comments", (c, who) =>
                Find(c, state, who, "post", out var post) ?? Children(c, state, who, "comment", post));
            Get(app, state, "/primeapi/v2/comments/{id}/replies", (c, who) =>
                Find(c, state, who, "comment", out var comment) ?? Children(c, state, who, "reply", comment));
            Write(app, state, "/primeapi/v2/boards/{id}/posts", "board", "post", "commentCount");
            Write(app, state, "/primeapi/v2/posts/{id}/comments", "post", "comment", "commentCount");
            Write(app, state, "/primeapi/v2/comments/{id}/replies", "comment", "reply", "replyCount");
            foreach (var type in new[] { "post", "comment", "reply" })
            {
                var kind = type;
                app.MapMethods("/primeapi/v2/" + (kind == "reply" ? "replies" : kind + "s") + "/{id}/vote", new[] { "POST", "DELETE" }, (HttpContext c) => SignIn.Locked(state, () =>
                {
                    var who = Web.Auth(c, state, out var error);
                    if (who == null) return error;
                    return Find(c, state, who, kind, out var record) ?? Vote(c, state, who, kind, record);
                }));
            }
            app.MapPost("/primeapi/v2/posts/{id}/pollvote", (HttpContext c) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                if (who == null) return error;
                return Find(c, state, who, "post", out var post) ?? PollVote(c, state, who, post);
            }));
        }

        static void Get(WebApplication app, LearningState state, string pattern, Func<HttpContext, Session, IResult> answer)
        {
            app.MapGet(pattern, (HttpContext c) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                return who == null ? error : answer(c, who);
            }));
        }

        /// <summary>
        /// A new post (on a board), comment (on a post) or reply (on a comment) from the body's
        /// data.attributes, by the caller; text is required unless the post carries a resource.
        /// </summary>
        static void Write(WebApplication app, LearningState state, string pattern, string parentType, string type, string counter)
        {
            app.MapPost(pattern, async (HttpContext c) =>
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
                    if (who == null) return error;
                    error = Find(c, state, who, parentType, out var parent);
                    if (error != null) return error;
                    var given = body?["data"]?["attributes"] as JsonObject;
                    var text = LearningState.Str(given?["text"]);
                    if (given == null || (string.IsNullOrWhiteSpace(text) && given["resource"] is not JsonObject))
                    {
                        return Web.Error(c, 400, "BAD_REQUEST", "A " + type + " needs text.");
                    }
                    if (parentType == "board" && Attr(parent, "postingAllowed") == "false")
                    {
                        return Web.Error(c, 403, "FORBIDDEN", "Posting is not allowed on this board.");
                    }
                    var now = LearningState.Now();
                    var attributes = new JsonObject
                    {
                        ["text"] = text ?? "",
                        ["state"] = "ACTIVE",
                        ["dateCreated"] = now,
                        ["dateUpdated"] = now,
                        ["upVote"] = 0,
                        ["downVote"] = 0
                    };
                    if (type == "post")
                    {
                        attributes["postingType"] = LearningState.Str(given["postingType"]) ?? "DEFAULT";
                        attributes["commentCount"] = 0;
                        attributes["isCurated"] = false;
                        foreach (var name in new[] { "otherData", "resource" })
                        {
                            if (given[name] != null) attributes[name] = given[name].DeepClone();
                        }
                        if (attributes["resource"] is JsonObject resource) Uploaded(resource);
                    }
                    else if (type == "comment")
                    {
                        attributes["replyCount"] = 0;
                    }
                    var table = state.Table(type);
                    var record = new JsonObject
                    {
                        ["id"] = type + ":" + (table.Count + 1),
                        ["attributes"] = attributes,
                        ["relationships"] = new JsonObject { ["createdBy"] = who.UserId, ["parent"] = Id(parent) }
                    };
                    while (state.Find(type, Id(record)) != null)
                    {
                        record["id"] = type + ":" + Guid.NewGuid().ToString("N").Substring(0, 8);
                    }
                    if (type == "post") record["account"] = who.AccountId;
                    table.Add(record);
                    if (type != "post")
                    {
                        parent["attributes"][counter] = (int.TryParse(Attr(parent, counter), out var n) ? n : 0) + 1;
                        parent["attributes"]["dateUpdated"] = now;
                    }
                    else
                    {
                        parent["attributes"]["dateUpdated"] = now;
                    }
                    var document = JsonApi.One(state, type, record, "createdBy", who);
                    return type == "post" ? Posts(c, state, who, document, 201) : Web.Json(c, document, 201);
                });
            });
        }

        /// <summary>
        /// A file that the app uploaded to the file store (contentType FILE, its address in data)
        /// becomes the resource that the app draws by its kind: IMAGE, VIDEO, AUDIO or the
        /// document's type (PDF, DOCX, ...), with that address as its sourceUrl.
        /// </summary>
        static void Uploaded(JsonObject resource)
        {
            var address = LearningState.Str(resource["data"]);
            if (LearningState.Str(resource["contentType"]) != "FILE" || string.IsNullOrEmpty(address)) return;
            var extension = System.IO.Path.GetExtension(address.Split('?')[0]).TrimStart('.').ToLowerInvariant();
            var kind = FileKinds.FirstOrDefault(k => k.Value.Split(',').Contains(extension)).Key;
            resource["contentType"] = kind ?? (extension.Length > 0 ? extension.ToUpperInvariant() : "FILE");
            resource["sourceUrl"] = address;
        }

        /// <summary>
        /// action=up or down sets the caller's vote (POST) or takes it back (DELETE); the counts follow.
        /// </summary>
        static IResult Vote(HttpContext c, LearningState state, Session who, string type, JsonObject record)
        {
            var action = (Web.Query(c, "action") ?? "").ToLowerInvariant();
            if (action != "up" && action != "down") return Web.Error(c, 400, "BAD_REQUEST", "action is up or down.");
            var votes = record["votes"] as JsonObject;
            if (votes == null) record["votes"] = votes = new JsonObject();
            var before = LearningState.Str(votes[who.UserId]);
            if (before != null) Count(record, before, -1);
            if (c.Request.Method == "POST")
            {
                votes[who.UserId] = action;
                Count(record, action, +1);
            }
            else
            {
                votes.Remove(who.UserId);
            }
            return Web.Json(c, JsonApi.One(state, type, record, null, who));
        }

        /// <summary>
        /// optionId (1-based, as the poll's options are) is the caller's choice; a choice made
        /// before moves from its option's count to the new one's.
        /// </summary>
        static IResult PollVote(HttpContext c, LearningState state, Session who, JsonObject post)
        {
            var options = post["attributes"]["otherData"] as JsonArray;
            if (Attr(post, "postingType") != "POLL" || !int.TryParse(Web.Query(c, "optionId"), out var option) || option < 1 || option > (options?.Count ?? 0))
            {
                return Web.Error(c, 400, "BAD_REQUEST", "optionId is one of the poll's options.");
            }
            var polls = post["polls"] as JsonObject;
            if (polls == null) post["polls"] = polls = new JsonObject();
            var stats = post["attributes"]["pollStats"] as JsonObject;
            if (stats == null) post["attributes"]["pollStats"] = stats = new JsonObject();
            void Tally(string key, int by) => stats[key] = Math.Max(0, (int.TryParse(LearningState.Str(stats[key]), out var n) ? n : 0) + by).ToString();
            if (polls[who.UserId] is JsonObject before) Tally(LearningState.Str(before["optionId"]), -1);
            polls[who.UserId] = new JsonObject { ["optionId"] = option, ["dateCreated"] = LearningState.Now() };
            Tally(option.ToString(), +1);
            return Posts(c, state, who, JsonApi.One(state, "post", post, "createdBy,parent", who));
        }

        /// <summary>
        /// The caller's own vote on a post, comment or reply, as the app reads it: UPVOTE or
        /// DOWNVOTE, and no myVoteStatus when the caller has not voted.
        /// </summary>
        internal static void ShowVote(JsonObject attributes, JsonObject record, Session who)
        {
            attributes.Remove("myVoteStatus");
            var mine = who == null ? null : LearningState.Str(record["votes"]?[who.UserId]);
            if (mine != null) attributes["myVoteStatus"] = mine.ToUpperInvariant() + "VOTE";
        }

        static void Count(JsonObject record, string action, int by)
        {
            var name = action == "up" ? "upVote" : "downVote";
            record["attributes"][name] = Math.Max(0, (int.TryParse(Attr(record, name), out var n) ? n : 0) + by);
        }

        static IResult Children(HttpContext c, LearningState state, Session who, string type, JsonObject parent)
        {
            var children = state.All(type).Where(r => Rel(r, "parent") == Id(parent) && (Attr(r, "state") ?? "ACTIVE") == "ACTIVE")
                .OrderBy(r => Attr(r, "dateCreated"), StringComparer.Ordinal).ToList();
            return Web.Json(c, JsonApi.Page(c, state, type, children, Web.Query(c, "include"), who));
        }

        /// <summary>The record named by the route's id, seen from the caller's account; else a 404.</summary>
        static IResult Find(HttpContext c, LearningState state, Session who, string type, out JsonObject record)
        {
            var id = c.Request.RouteValues["id"]?.ToString();
            record = state.Find(type, id);
            var owner = record;
            if (type == "reply") owner = state.Find("comment", Rel(owner, "parent"));
            if (type == "reply" || type == "comment") owner = state.Find("post", Rel(owner, "parent"));
            if (record == null || (owner != null && !Web.InAccount(owner, who)))
            {
                record = null;
                return Web.Error(c, 404, "NOT_FOUND", "No " + type + " " + id + ".");
            }
            return null;
        }

        static List<JsonObject> Newest(IEnumerable<JsonObject> posts)
        {
            return posts.OrderByDescending(p => Attr(p, "dateUpdated"), StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// A document with posts (its data or included), their poll options and counts given as
        /// text, as the app reads them, and the caller's own poll choice.
        /// </summary>
        internal static IResult Posts(HttpContext c, LearningState state, Session who, JsonObject document, int status = 200)
        {
            var data = (document["data"] is JsonArray list ? list.OfType<JsonObject>() : new[] { document["data"] as JsonObject })
                .Concat((document["included"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>());
            foreach (var resource in data.Where(r => r != null && LearningState.Str(r["type"]) == "post"))
            {
                if (state.Find("post", Id(resource))?["polls"]?[who.UserId] is JsonObject mine) resource["attributes"]["myPoll"] = mine.DeepClone();
                foreach (var name in PostJsonText)
                {
                    if (resource["attributes"]?[name] is JsonNode value && value is not JsonValue) resource["attributes"][name] = value.ToJsonString();
                }
            }
            return Web.Json(c, document, status);
        }

        static string Id(JsonObject record)
        {
            return LearningState.Str(record?["id"]);
        }

        static string Attr(JsonObject record, string name)
        {
            return LearningState.Str(record?["attributes"]?[name]);
        }

        static string Rel(JsonObject record, string name)
        {
            return LearningState.Str(record?["relationships"]?[name]);
        }
    }
}
