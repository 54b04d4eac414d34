/*
 * What the course page and the player ask: enrolment in an instance of a learning object (POST
 * enrollments, answered with the enrolment and its include paths) and its end (DELETE
 * enrollments/{id}); the player's launch (the address the app opens is sent on to the player page
 * of the current version, whose answer names the learning object and module and records that the
 * learner started them); the learner's notes of a learning object (listed, and added, edited and
 * deleted on a module as the player does); the L1 feedback questions of an
 * enrolment and the answers sent to it. Changes stay in the state until the server stops.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LearningServer
{
    /// <summary>
    /// Maps the enrolment, player launch, note and L1 feedback endpoints onto the shared
    /// LearningState, and every handler runs inside SignIn.Locked. All handlers except the player
    /// page identify the caller through Web.Auth; the player page instead looks up its access_token
    /// query in state.AccessTokens and rejects it once its expiry has passed. Records are
    /// JsonObjects that handlers find in state tables, add, remove or edit in place. Enroll answers
    /// an existing enrolment of the caller in the learning object as it is, without adding a second
    /// one. Launch chooses a module, sets its grade's dateStarted only when that is still null, and
    /// turns an ENROLLED enrolment into STARTED, then answers with a small HTML page whose title
    /// names the learning object and module.
    /// </summary>
    static class Course
    {
        public static void Map(WebApplication app, LearningState state)
        {
            app.MapPost("/primeapi/v2/enrollments", (HttpContext c) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                return who == null ? error : Enroll(c, state, who);
            }));
            app.MapDelete("/primeapi/v2/enrollments/{enrollmentId}", (HttpContext c, string enrollmentId) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                if (who == null) return error;
                var enrollment = state.Find("learningObjectInstanceEnrollment", enrollmentId);
                if (enrollment == null || LearningState.Str(enrollment["user"]) != who.UserId)
                {
                    return Web.Error(c, 404, "NOT_FOUND", "No enrollment " + enrollmentId + ".");
                }
                state.Table("learningObjectInstanceEnrollment").Remove(enrollment);
                return Results.NoContent();
            }));
            app.MapGet("/public/prime-player/{version}/index.html", (HttpContext c, string version) => SignIn.Locked(state, () => Launch(c, state, version)));
            app.MapGet("/primeapi/v2/learningObjects/{loId}/note", (HttpContext c, string loId) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                if (who == null) return error;
                var notes = state.All("note").Where(n => LearningState.Str(n["user"]) == who.UserId
                    && LearningState.Str(n["relationships"]?["learningObject"]) == loId).ToList();
                return Web.Json(c, JsonApi.Page(c, state, "note", notes, Web.Query(c, "include"), who));
            }));
            app.MapGet("/primeapi/v2/learningObjects/{loId}/resources/{moduleId}/note", (HttpContext c, string loId, string moduleId) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                if (who == null) return error;
                var notes = NotesOf(state, who, loId).Where(n => LearningState.Str(n["relationships"]["loResource"]["id"]) == moduleId).ToList();
                return Web.Json(c, JsonApi.Page(c, state, "note", notes, Web.Query(c, "include"), who));
            }));
            app.MapPost("/primeapi/v2/learningObjects/{loId}/resources/{moduleId}/note", (HttpContext c, string loId, string moduleId) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                if (who == null) return error;
                if (JsonApi.Enrollment(state, loId, who.UserId) == null || state.Find("learningObjectResource", moduleId) == null)
                {
                    return Web.Error(c, 404, "NOT_FOUND", "No enrolled module " + moduleId + " of " + loId + ".");
                }
                var attributes = Web.Body(c)?["data"]?["attributes"];
                var note = new JsonObject
                {
                    ["id"] = "note:" + LearningState.NewSecret().Substring(0, 10),
                    ["user"] = who.UserId,
                    ["attributes"] = new JsonObject
                    {
                        ["text"] = LearningState.Str(attributes?["text"]) ?? "",
                        ["marker"] = LearningState.Str(attributes?["marker"]) ?? "",
                        ["dateCreated"] = LearningState.Now()
                    },
                    ["relationships"] = new JsonObject
                    {
                        ["learningObject"] = loId,
                        ["loResource"] = new JsonObject { ["type"] = "learningObjectResource", ["id"] = moduleId }
                    }
                };
                state.Table("note").Add(note);
                return Web.Json(c, JsonApi.One(state, "note", note, Web.Query(c, "include"), who), 201);
            }));
            app.MapMethods("/primeapi/v2/learningObjects/{loId}/resources/{moduleId}/note/{noteId}", new[] { "PATCH", "DELETE" },
                (HttpContext c, string loId, string moduleId, string noteId) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                if (who == null) return error;
                var note = NotesOf(state, who, loId).FirstOrDefault(n => LearningState.Str(n["id"]) == noteId);
                if (note == null) return Web.Error(c, 404, "NOT_FOUND", "No note " + noteId + ".");
                if (c.Request.Method == "DELETE")
                {
                    state.Table("note").Remove(note);
                    return Results.NoContent();
                }
                var attributes = Web.Body(c)?["data"]?["attributes"];
                foreach (var name in new[] { "text", "marker" })
                {
                    if (attributes?[name] != null) note["attributes"][name] = LearningState.Str(attributes[name]);
                }
                return Web.Json(c, JsonApi.One(state, "note", note, Web.Query(c, "include"), who));
            }));
            app.MapPost("/primeapi/v2/enrollments/{enrollmentId}/l1Feedback", (HttpContext c, string enrollmentId) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                if (who == null) return error;
                var enrollment = state.Find("learningObjectInstanceEnrollment", enrollmentId);
                if (enrollment == null || LearningState.Str(enrollment["user"]) != who.UserId)
                {
                    return Web.Error(c, 404, "NOT_FOUND", "No enrollment " + enrollmentId + ".");
                }
                var body = Web.Body(c);
                var answers = body?["data"]?["attributes"] ?? body;
                ((JsonObject)enrollment["attributes"])["l1Feedback"] = answers?.DeepClone() ?? new JsonObject();
                return Results.NoContent();
            }));
        }

        /// <summary>The caller's notes on a learning object.</summary>
        static System.Collections.Generic.IEnumerable<JsonObject> NotesOf(LearningState state, Session who, string loId)
        {
            return state.All("note").Where(n => LearningState.Str(n["user"]) == who.UserId
                && LearningState.Str(n["relationships"]?["learningObject"]) == loId);
        }

        /// <summary>
        /// loId and loInstanceId: an active instance of a learning object of the caller's account
        /// that the caller is not enrolled in yet (an existing enrolment is answered as it is).
        /// </summary>
        static IResult Enroll(HttpContext c, LearningState state, Session who)
        {
            var loId = Web.Query(c, "loId");
            var instanceId = Web.Query(c, "loInstanceId");
            var lo = state.Find("learningObject", loId);
            if (lo == null || !Web.InAccount(lo, who))
            {
                return Web.Error(c, 404, "NOT_FOUND", "No learning object " + loId + ".");
            }
            var instances = (lo["relationships"]?["instances"] as JsonArray ?? new JsonArray()).Select(LearningState.Str).ToList();
            var instance = instances.Contains(instanceId) ? state.Find("learningObjectInstance", instanceId) : null;
            if (instance == null || LearningState.Str(instance["attributes"]?["state"]) != "Active")
            {
                return Web.Error(c, 400, "INSTANCE_NOT_ACTIVE", "No active instance " + instanceId + " of " + loId + ".");
            }
            var enrollment = JsonApi.Enrollment(state, loId, who.UserId);
            if (enrollment == null)
            {
                enrollment = new JsonObject
                {
                    ["id"] = "enr:" + who.UserId + "_" + loId.Substring(loId.IndexOf(':') + 1) + "_" + LearningState.NewSecret().Substring(0, 6),
                    ["user"] = who.UserId,
                    ["attributes"] = new JsonObject
                    {
                        ["state"] = "ENROLLED",
                        ["progressPercent"] = 0,
                        ["dateEnrolled"] = LearningState.Now(),
                        ["dateCompleted"] = null
                    },
                    ["relationships"] = new JsonObject
                    {
                        ["learningObject"] = loId,
                        ["loInstance"] = instanceId,
                        ["learner"] = who.UserId,
                        ["loResourceGrades"] = new JsonArray()
                    }
                };
                state.Table("learningObjectInstanceEnrollment").Add(enrollment);
            }
            return Web.Json(c, JsonApi.One(state, "learningObjectInstanceEnrollment", enrollment, Web.Query(c, "include"), who));
        }

        /// <summary>
        /// The player page. With lo_id (and access_token) it is a launch: the caller's enrolment
        /// in the learning object is needed; the module (module_id, else the first module of the
        /// enrolled instance not completed yet, else the first) gets a grade with its start, and
        /// an enrolment not started yet becomes STARTED. The page's title names what plays.
        /// </summary>
        static IResult Launch(HttpContext c, LearningState state, string version)
        {
            var current = state.SettingText("playerVersion") ?? "1";
            if (version != current) return Web.Error(c, 404, "NOT_FOUND", "No player " + version + ".");
            var loId = Web.Query(c, "lo_id");
            if (loId == null) return Page("Player " + current, "The player is ready.");
            var token = Web.Query(c, "access_token");
            if (token == null || !state.AccessTokens.TryGetValue(token, out var grant) || grant.Expires <= DateTimeOffset.UtcNow)
            {
                return Page("Player: not signed in", "The access token is missing or has expired.", 401);
            }
            var lo = state.Find("learningObject", loId);
            if (lo == null || LearningState.Str(lo["account"]) != grant.AccountId)
            {
                return Page("Player: not found", "No learning object " + loId + ".", 404);
            }
            var loName = LearningState.Str(lo["attributes"]?["name"]);
            var enrollment = JsonApi.Enrollment(state, loId, grant.UserId);
            if (enrollment == null)
            {
                return Page("Player: not enrolled", "Enrol in " + loName + " to play it.", 403);
            }
            var instance = state.Find("learningObjectInstance", LearningState.Str(enrollment["relationships"]?["loInstance"]));
            var modules = (instance?["relationships"]?["loResources"] as JsonArray ?? new JsonArray()).Select(LearningState.Str).ToList();
            var grades = JsonApi.Grades(state, enrollment);
            JsonObject GradeOf(string module) => grades.FirstOrDefault(g => LearningState.Str(g["relationships"]?["loResource"]) == module);
            var moduleId = Web.Query(c, "module_id");
            if (moduleId == null || !modules.Contains(moduleId))
            {
                moduleId = modules.FirstOrDefault(m => LearningState.Str(GradeOf(m)?["attributes"]?["dateCompleted"]) == null) ?? modules.FirstOrDefault();
            }
            var moduleName = LearningState.Str(state.Find("learningObjectResource", moduleId)?["attributes"]?["name"]);
            if (moduleId != null)
            {
                ((JsonObject)GradeOf(moduleId)["attributes"])["dateStarted"] ??= LearningState.Now();
            }
            var attributes = (JsonObject)enrollment["attributes"];
            if (LearningState.Str(attributes["state"]) == "ENROLLED") attributes["state"] = "STARTED";
            return Page("Player: " + loName + (moduleName == null ? "" : " - " + moduleName), "Playing " + (moduleName ?? loName) + ".");
        }

        static IResult Page(string title, string text, int status = 200)
        {
            var html = "<!DOCTYPE html><html><head><title>" + WebUtility.HtmlEncode(title) + "</title></head><body><div id=\"player\">"
                + WebUtility.HtmlEncode(text) + "</div></body></html>";
            return Results.Text(html, "text/html", Encoding.UTF8, status);
        }
    }
}
