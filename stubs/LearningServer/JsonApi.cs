/*
 * Builds the JSON:API documents that the app reads: a record of the data file becomes a resource
 * {id, type, attributes, relationships}; "include" paths (a.b.c, comma-separated) pull the related
 * records into "included"; a list is cut into pages with "links.next". In the data file a
 * relationship is an id or a list of ids (the target type comes from the table below) or explicit
 * {type, id} objects; a learning object's "enrollment" is computed for the calling user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

using Microsoft.AspNetCore.Http;

namespace LearningServer
{
    static class JsonApi
    {
        static readonly Dictionary<string, string> Targets = new Dictionary<string, string>
        {
            { "learningObject.instances", "learningObjectInstance" },
            { "learningObject.skills", "learningObjectSkill" },
            { "learningObject.subLOs", "learningObject" },
            { "learningObject.supplementaryLOs", "learningObject" },
            { "learningObject.prerequisiteLOs", "learningObject" },
            { "learningObject.supplementaryResources", "resource" },
            { "learningObjectInstance.loResources", "learningObjectResource" },
            { "learningObjectInstance.subLoInstances", "learningObjectInstance" },
            { "learningObjectInstance.l1FeedbackInfo", "feedbackInfo" },
            { "learningObjectResource.resources", "resource" },
            { "learningObjectInstanceEnrollment.loInstance", "learningObjectInstance" },
            { "learningObjectInstanceEnrollment.loResourceGrades", "loResourceGrade" },
            { "learningObjectInstanceEnrollment.learner", "user" },
            { "loResourceGrade.loResource", "learningObjectResource" },
            { "skillLevel.skill", "skill" },
            { "userBadge.learner", "user" },
            { "userSkill.learner", "user" },
            { "board.createdBy", "user" },
            { "board.skills", "skill" },
            { "post.createdBy", "user" },
            { "post.parent", "board" },
            { "comment.createdBy", "user" },
            { "comment.parent", "post" },
            { "reply.createdBy", "user" },
            { "reply.parent", "comment" },
            { "recommendation.learningObject", "learningObject" }
        };

        /// <summary>
        /// Attributes that the app reads as strings of JSON; the data file writes them as objects.
        /// </summary>
        static readonly HashSet<string> JsonText = new HashSet<string> { "pageSetting", "themeData" };

        static string Target(string type, string rel)
        {
            return Targets.TryGetValue(type + "." + rel, out var target) ? target : rel;
        }

        /// <summary>
        /// The calling user's enrolment in a learning object, if any.
        /// </summary>
        public static JsonObject Enrollment(LearningState state, string loId, string userId)
        {
            return state.All("learningObjectInstanceEnrollment").FirstOrDefault(e =>
                LearningState.Str(e["user"]) == userId && LearningState.Str(e["relationships"]?["learningObject"]) == loId);
        }

        /// <summary>
        /// An enrolment's grades, one for each module of its instance in the instance's order (as
        /// the app reads them): a module without one gets a grade of its own, not started, that is
        /// kept.
        /// </summary>
        public static List<JsonObject> Grades(LearningState state, JsonObject enrollment)
        {
            var relationships = (JsonObject)enrollment["relationships"];
            if (!(relationships["loResourceGrades"] is JsonArray ids))
            {
                relationships["loResourceGrades"] = ids = new JsonArray();
            }
            var kept = ids.Select(g => state.Find("loResourceGrade", LearningState.Str(g))).Where(g => g != null).ToList();
            var instance = state.Find("learningObjectInstance", LearningState.Str(relationships["loInstance"]));
            var grades = new List<JsonObject>();
            foreach (var module in (instance?["relationships"]?["loResources"] as JsonArray ?? new JsonArray()).Select(LearningState.Str))
            {
                var grade = kept.FirstOrDefault(g => LearningState.Str(g["relationships"]?["loResource"]) == module);
                if (grade == null)
                {
                    grade = new JsonObject
                    {
                        ["id"] = "grade:" + LearningState.Str(enrollment["id"]).Substring(4) + "_" + module,
                        ["attributes"] = new JsonObject
                        {
                            ["dateStarted"] = null,
                            ["dateCompleted"] = null,
                            ["dateSuccess"] = null,
                            ["hasPassed"] = false,
                            ["progressPercent"] = 0,
                            ["score"] = 0
                        },
                        ["relationships"] = new JsonObject { ["loResource"] = module }
                    };
                    state.Table("loResourceGrade").Add(grade);
                    ids.Add(LearningState.Str(grade["id"]));
                }
                grades.Add(grade);
            }
            return grades;
        }

        /// <summary>
        /// The (type, id) pairs a relationship links to, and whether it is a list.
        /// </summary>
        static List<(string Type, string Id)> Links(LearningState state, string type, JsonObject record, string rel, Session who, out bool many)
        {
            var links = new List<(string, string)>();
            many = false;
            if (type == "learningObject" && rel == "enrollment")
            {
                var enrollment = who == null ? null : Enrollment(state, LearningState.Str(record["id"]), who.UserId);
                if (enrollment != null) links.Add(("learningObjectInstanceEnrollment", LearningState.Str(enrollment["id"])));
                return links;
            }
            if (type == "learningObjectInstanceEnrollment" && rel == "loResourceGrades")
            {
                many = true;
                links.AddRange(Grades(state, record).Select(g => ("loResourceGrade", LearningState.Str(g["id"]))));
                return links;
            }
            var node = record["relationships"]?[rel];
            many = node is JsonArray;
            var items = node is JsonArray array ? array.ToList() : new List<JsonNode> { node };
            foreach (var item in items.Where(i => i != null))
            {
                if (item is JsonObject linked) links.Add((LearningState.Str(linked["type"]), LearningState.Str(linked["id"])));
                else links.Add((Target(type, rel), LearningState.Str(item)));
            }
            return links;
        }

        static IEnumerable<string> RelationshipNames(string type, JsonObject record)
        {
            var names = (record["relationships"] as JsonObject)?.Select(p => p.Key).ToList() ?? new List<string>();
            if (type == "learningObject") names.Add("enrollment");
            return names;
        }

        public static JsonObject Resource(LearningState state, string type, JsonObject record, Session who)
        {
            var attributes = (record["attributes"] as JsonObject)?.DeepClone().AsObject() ?? new JsonObject();
            foreach (var name in attributes.Select(p => p.Key).ToList())
            {
                if (JsonText.Contains(name) && attributes[name] is JsonObject inner) attributes[name] = inner.ToJsonString();
            }
            if (type == "learningObjectResource") Submission.Show(state, attributes, LearningState.Str(record["id"]), who);
            if (type == "post" || type == "comment" || type == "reply") Social.ShowVote(attributes, record, who);
            var relationships = new JsonObject();
            foreach (var rel in RelationshipNames(type, record))
            {
                var links = Links(state, type, record, rel, who, out var many);
                if (links.Count == 0 && !many) continue;
                var linkage = links.Select(l => (JsonNode)new JsonObject { ["type"] = l.Type, ["id"] = l.Id }).ToArray();
                relationships[rel] = new JsonObject { ["data"] = many ? new JsonArray(linkage) : linkage[0] };
            }
            var resource = new JsonObject { ["id"] = LearningState.Str(record["id"]), ["type"] = type, ["attributes"] = attributes };
            if (relationships.Count > 0) resource["relationships"] = relationships;
            return resource;
        }

        /// <summary>
        /// The records that the include paths reach from the primary records, each once.
        /// </summary>
        public static JsonArray Included(LearningState state, string type, IEnumerable<JsonObject> primary, string include, Session who)
        {
            var seen = new HashSet<string>(primary.Select(p => type + "_" + LearningState.Str(p["id"])));
            var included = new JsonArray();
            var paths = (include ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var path in paths)
            {
                var current = primary.Select(p => (Type: type, Record: p)).ToList();
                foreach (var rel in path.Split('.'))
                {
                    var next = new List<(string Type, JsonObject Record)>();
                    foreach (var item in current)
                    {
                        foreach (var link in Links(state, item.Type, item.Record, rel, who, out _))
                        {
                            var record = state.Find(link.Type, link.Id);
                            if (record == null) continue;
                            if (seen.Add(link.Type + "_" + link.Id)) included.Add(Resource(state, link.Type, record, who));
                            next.Add((link.Type, record));
                        }
                    }
                    current = next;
                }
            }
            return included;
        }

        /// <summary>
        /// A document of one record, with the records its include paths reach.
        /// </summary>
        public static JsonObject One(LearningState state, string type, JsonObject record, string include, Session who)
        {
            return new JsonObject
            {
                ["data"] = Resource(state, type, record, who),
                ["included"] = Included(state, type, new[] { record }, include, who)
            };
        }

        /// <summary>
        /// A document of one page of records: page[limit] (the data file's pageLimit by default)
        /// from page[offset] (or page[cursor]), and, when more follow, "links.next": the same request
        /// from the next offset, as a path relative to the server's base URL.
        /// </summary>
        public static JsonObject Page(HttpContext c, LearningState state, string type, IList<JsonObject> records, string include, Session who)
        {
            var limit = Math.Max(1, Web.QueryInt(c, "page[limit]", state.Setting("pageLimit", 10)));
            var offset = Math.Max(0, Web.QueryInt(c, "page[offset]", Web.QueryInt(c, "page[cursor]", 0)));
            var page = records.Skip(offset).Take(limit).ToList();
            var document = new JsonObject
            {
                ["data"] = new JsonArray(page.Select(r => (JsonNode)Resource(state, type, r, who)).ToArray()),
                ["included"] = Included(state, type, page, include, who)
            };
            var links = new JsonObject { ["self"] = c.Request.Path.Value.TrimStart('/') + c.Request.QueryString.Value };
            if (offset + limit < records.Count)
            {
                var query = c.Request.Query.Where(q => q.Key != "page[offset]" && q.Key != "page[cursor]" && q.Key != "page[limit]")
                    .Select(q => new KeyValuePair<string, string>(q.Key, string.Join(",", q.Value.ToArray())))
                    .Append(new KeyValuePair<string, string>("page[offset]", (offset + limit).ToString()))
                    .Append(new KeyValuePair<string, string>("page[limit]", limit.ToString()));
                links["next"] = c.Request.Path.Value.TrimStart('/') + QueryString.Create(query).Value;
            }
            document["links"] = links;
            return document;
        }
    }
}
