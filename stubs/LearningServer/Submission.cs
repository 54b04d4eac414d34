/*
 * File submissions: a learner enrolled in a learning object sends the address of a file uploaded
 * to the store (PATCH learningObjects/{loId}/loResources/{loResourceId}, data.attributes.
 * submissionUrl) for a module of the enrolled instance that takes submissions. The server keeps
 * it as a "submission" record of that learner, pending approval, and shows its state and address
 * on that module (submissionState, submissionUrl) to that learner only.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LearningServer
{
    static class Submission
    {
        public static void Map(WebApplication app, LearningState state)
        {
            app.MapMethods("/primeapi/v2/learningObjects/{loId}/loResources/{loResourceId}", new[] { "PATCH" },
                (HttpContext c, string loId, string loResourceId) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                if (who == null) return error;
                var enrollment = JsonApi.Enrollment(state, loId, who.UserId);
                var instance = state.Find("learningObjectInstance", LearningState.Str(enrollment?["relationships"]?["loInstance"]));
                var modules = (instance?["relationships"]?["loResources"] as JsonArray ?? new JsonArray()).Select(LearningState.Str);
                var module = modules.Contains(loResourceId) ? state.Find("learningObjectResource", loResourceId) : null;
                if (module == null) return Refused(c, 404, "No enrolled module " + loResourceId + " of " + loId + ".");
                if (module["attributes"]?["submissionEnabled"]?.GetValue<bool>() != true) return Refused(c, 400, "This module takes no submission.");
                var url = LearningState.Str(Web.Body(c)?["data"]?["attributes"]?["submissionUrl"]);
                if (!Uploaded(state, who, url)) return Refused(c, 400, "The submission names no uploaded file.");
                var submission = Of(state, loResourceId, who.UserId);
                if (submission == null)
                {
                    submission = new JsonObject
                    {
                        ["id"] = "submission:" + who.UserId + "_" + loResourceId,
                        ["user"] = who.UserId,
                        ["relationships"] = new JsonObject { ["learningObject"] = loId, ["loResource"] = loResourceId, ["enrollment"] = LearningState.Str(enrollment["id"]) }
                    };
                    state.Table("submission").Add(submission);
                }
                submission["attributes"] = new JsonObject
                {
                    ["submissionUrl"] = url,
                    ["submissionState"] = "PENDING_APPROVAL",
                    ["dateSubmitted"] = LearningState.Now()
                };
                return Web.Json(c, JsonApi.One(state, "learningObjectResource", module, Web.Query(c, "include"), who));
            }));
        }

        /// <summary>The caller's submission state and address on a module, as the module's attributes show them.</summary>
        public static void Show(LearningState state, JsonObject attributes, string loResourceId, Session who)
        {
            var submission = who == null ? null : Of(state, loResourceId, who.UserId);
            if (submission != null)
            {
                attributes["submissionState"] = LearningState.Str(submission["attributes"]["submissionState"]);
                attributes["submissionUrl"] = LearningState.Str(submission["attributes"]["submissionUrl"]);
            }
        }

        static JsonObject Of(LearningState state, string loResourceId, string userId)
        {
            return state.All("submission").FirstOrDefault(s => LearningState.Str(s["user"]) == userId
                && LearningState.Str(s["relationships"]["loResource"]) == loResourceId);
        }

        /// <summary>Whether the address names a file the caller uploaded to the store (its key and the upload's id: a name uploaded again is kept again).</summary>
        static bool Uploaded(LearningState state, Session who, string url)
        {
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out var address)) return false;
            var key = Uri.UnescapeDataString(address.AbsolutePath.TrimStart('/'));
            return key.StartsWith("uploads/" + who.AccountId + "/" + who.UserId + "/") && state.All("upload").Any(u => LearningState.Str(u["id"]) == key
                && address.Query.Contains("uploadId=" + LearningState.Str(u["attributes"]["uploadId"])));
        }

        /// <summary>An error the app shows: its text in source.info.</summary>
        static IResult Refused(HttpContext c, int status, string info)
        {
            return Web.Json(c, new JsonObject { ["status"] = status, ["title"] = status == 404 ? "NOT_FOUND" : "BAD_REQUEST", ["detail"] = info, ["source"] = new JsonObject { ["info"] = info } }, status);
        }
    }
}
