/*
 * The QR codes' actions (POST /qrCodeAction/...), as the app's scanner sends them with the
 * learner's token. A code printed for a course names it in its path (".../account/{accountId}
 * /course/{courseId}/courseInstance/{instanceId}", the instance as the part after the course's id)
 * and what it does in s_qp_val: Enrollment enrols the learner in that instance, Completion (the
 * default) completes the learner's enrolment and all its modules, EnrollmentAndCompletion both.
 * A classroom's attendance code is sent as ".../course/{c}/courseInstance/{i}/moduleId/{m}/scan"
 * and completes that module. A refusal carries the learner's message in "userMsg".
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LearningServer
{
    static class Qr
    {
        public static void Map(WebApplication app, LearningState state)
        {
            app.MapPost("/qrCodeAction/{**rest}", (HttpContext c, string rest) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                return who == null ? error : Act(c, state, who, (rest ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries));
            }));
        }

        static IResult Act(HttpContext c, LearningState state, Session who, string[] path)
        {
            string After(string name)
            {
                var at = Array.IndexOf(path, name);
                return at >= 0 && at + 1 < path.Length ? path[at + 1] : null;
            }
            var account = After("account");
            var lo = state.Find("learningObject", "course:" + After("course"));
            if (lo == null || !Web.InAccount(lo, who) || (account != null && account != who.AccountId))
            {
                return Refuse(c, 404, "This QR code is not for a course of your account.");
            }
            var loId = LearningState.Str(lo["id"]);
            var name = LearningState.Str(lo["attributes"]?["name"]);
            var instances = (lo["relationships"]?["instances"] as JsonArray ?? new JsonArray()).Select(LearningState.Str).ToList();
            var enrollment = JsonApi.Enrollment(state, loId, who.UserId);
            var instanceId = After("courseInstance") is string part ? loId + "_" + part
                : LearningState.Str(enrollment?["relationships"]?["loInstance"]) ?? instances.FirstOrDefault();
            var instance = instances.Contains(instanceId) ? state.Find("learningObjectInstance", instanceId) : null;
            if (instance == null)
            {
                return Refuse(c, 404, "This QR code names no instance of " + name + ".");
            }
            var modules = (instance["relationships"]?["loResources"] as JsonArray ?? new JsonArray()).Select(LearningState.Str).ToList();
            if (path.LastOrDefault() == "scan")
            {
                var prefix = instanceId + "_" + After("moduleId");
                var module = modules.FirstOrDefault(m => m == prefix || m.StartsWith(prefix + "_", StringComparison.Ordinal));
                if (module == null) return Refuse(c, 404, "This QR code names no module of " + name + ".");
                if (!InInstance(enrollment, instanceId)) return Refuse(c, 403, "Enroll in " + name + " before scanning its QR code.");
                Complete(state, enrollment, module);
                return Results.NoContent();
            }
            var action = Web.Query(c, "s_qp_val") ?? "Completion";
            if (action.StartsWith("Enrollment", StringComparison.Ordinal) && enrollment == null)
            {
                if (LearningState.Str(instance["attributes"]?["state"]) != "Active")
                {
                    return Refuse(c, 400, name + " cannot be enrolled in now.");
                }
                enrollment = new JsonObject
                {
                    ["id"] = "enr:" + who.UserId + "_" + loId.Substring(loId.IndexOf(':') + 1) + "_" + LearningState.NewSecret().Substring(0, 6),
                    ["user"] = who.UserId,
                    ["attributes"] = new JsonObject { ["state"] = "ENROLLED", ["progressPercent"] = 0, ["dateEnrolled"] = LearningState.Now(), ["dateCompleted"] = null },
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
            if (!InInstance(enrollment, instanceId))
            {
                return Refuse(c, 403, "Enroll in " + name + " before scanning its QR code.");
            }
            if (action != "Enrollment")
            {
                modules.ForEach(m => Complete(state, enrollment, m));
                var attributes = (JsonObject)enrollment["attributes"];
                attributes["state"] = "COMPLETED";
                attributes["progressPercent"] = 100;
                attributes["dateCompleted"] ??= LearningState.Now();
            }
            return Results.NoContent();
        }

        static bool InInstance(JsonObject enrollment, string instanceId)
        {
            return enrollment != null && LearningState.Str(enrollment["relationships"]?["loInstance"]) == instanceId;
        }

        /// <summary>Gives the enrolment's grade of the module (made if missing) its completion.</summary>
        static void Complete(LearningState state, JsonObject enrollment, string module)
        {
            var grades = enrollment["relationships"]["loResourceGrades"] as JsonArray;
            if (grades == null)
            {
                grades = new JsonArray();
                enrollment["relationships"]["loResourceGrades"] = grades;
            }
            var grade = grades.Select(g => state.Find("loResourceGrade", LearningState.Str(g)))
                .FirstOrDefault(g => g != null && LearningState.Str(g["relationships"]?["loResource"]) == module);
            if (grade == null)
            {
                var gradeId = "grade:" + LearningState.Str(enrollment["id"]).Substring(4) + "_" + module;
                grade = new JsonObject
                {
                    ["id"] = gradeId,
                    ["attributes"] = new JsonObject { ["dateStarted"] = LearningState.Now(), ["score"] = 0 },
                    ["relationships"] = new JsonObject { ["loResource"] = module }
                };
                state.Table("loResourceGrade").Add(grade);
                grades.Add(gradeId);
            }
            var attributes = (JsonObject)grade["attributes"];
            attributes["dateCompleted"] ??= LearningState.Now();
            attributes["dateSuccess"] ??= attributes["dateCompleted"].DeepClone();
            attributes["hasPassed"] = true;
            attributes["progressPercent"] = 100;
        }

        static IResult Refuse(HttpContext c, int status, string message)
        {
            return Web.Json(c, new JsonObject { ["status"] = status, ["code"] = "QR_CODE_REFUSED", ["title"] = "QR_CODE_REFUSED", ["detail"] = message, ["userMsg"] = message }, status);
        }
    }
}
