/*
 * Push messages: the app registers its device's push token for the signed-in user (POST
 * appNotifications) and removes it (DELETE, same body); and a stand-in of the push service that
 * the server sends through. POST /push/send queues a message (a JSON:API document of one
 * userNotification under the data key "message", as the app's messaging service reads it) for
 * the registrations of a user or for one token; GET /push/inbox/{token} hands a device its queued
 * messages once. The registrations are kept as "appNotification" records of the state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LearningServer
{
    static class Push
    {
        static readonly Dictionary<string, List<JsonObject>> Outbox = new Dictionary<string, List<JsonObject>>();
        static int sent;

        public static void Map(WebApplication app, LearningState state)
        {
            app.MapPost("/primeapi/v2/appNotifications", async (HttpContext c) =>
            {
                var body = await Fields(c);
                return SignIn.Locked(state, () =>
                {
                    var who = Web.Auth(c, state, out var error);
                    if (who == null) return error;
                    var token = body.GetValueOrDefault("registrationId");
                    if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(body.GetValueOrDefault("appName")))
                    {
                        return Web.Error(c, 400, "MISSING_FIELD", "appName and registrationId are required.");
                    }
                    // A token belongs to the one user last signed in on that device.
                    var table = state.Table("appNotification");
                    foreach (var old in table.OfType<JsonObject>().Where(r => LearningState.Str(r["id"]) == token).ToList()) table.Remove(old);
                    table.Add(new JsonObject
                    {
                        ["id"] = token,
                        ["user"] = who.UserId,
                        ["account"] = who.AccountId,
                        ["attributes"] = new JsonObject
                        {
                            ["appName"] = body["appName"],
                            ["platform"] = body.GetValueOrDefault("platform"),
                            ["certification"] = body.GetValueOrDefault("certification")
                        }
                    });
                    return Results.NoContent();
                });
            });
            app.MapDelete("/primeapi/v2/appNotifications", async (HttpContext c) =>
            {
                var body = await Fields(c);
                return SignIn.Locked(state, () =>
                {
                    var who = Web.Auth(c, state, out var error);
                    if (who == null) return error;
                    var token = body.GetValueOrDefault("registrationId");
                    var table = state.Table("appNotification");
                    var registration = table.OfType<JsonObject>().FirstOrDefault(r => LearningState.Str(r["id"]) == token && LearningState.Str(r["user"]) == who.UserId);
                    if (registration == null) return Web.Error(c, 404, "NOT_FOUND", "No registration " + token + " of this user.");
                    table.Remove(registration);
                    return Results.NoContent();
                });
            });
            app.MapPost("/push/send", async (HttpContext c) =>
            {
                var body = await JsonNode.ParseAsync(c.Request.Body) as JsonObject ?? new JsonObject();
                return SignIn.Locked(state, () => Send(c, state, body));
            });
            app.MapGet("/push/inbox/{token}", (HttpContext c, string token) => SignIn.Locked(state, () =>
            {
                var messages = Outbox.Remove(token, out var queued) ? queued : new List<JsonObject>();
                return Web.Json(c, new JsonArray(messages.Select(m => (JsonNode)m).ToArray()), 200, "application/json");
            }));
        }

        /// <summary>
        /// Body: "registrationId" (one device) or "user" (each of the user's devices), and either
        /// "notification" (the id of one of the user's notifications) or the notification's
        /// attributes (channel, message, modelIds, modelNames, modelTypes). Answers how many
        /// devices the message was queued for.
        /// </summary>
        static IResult Send(HttpContext c, LearningState state, JsonObject body)
        {
            var registrations = state.Table("appNotification").OfType<JsonObject>().Where(r => body["registrationId"] != null
                ? LearningState.Str(r["id"]) == LearningState.Str(body["registrationId"])
                : LearningState.Str(r["user"]) == LearningState.Str(body["user"])).ToList();
            JsonObject notification;
            if (body["notification"] != null)
            {
                notification = state.Find("pushNotificationData", LearningState.Str(body["notification"]));
                if (notification == null) return Web.Error(c, 404, "NOT_FOUND", "No notification " + LearningState.Str(body["notification"]) + ".");
                registrations = registrations.Where(r => LearningState.Str(r["user"]) == LearningState.Str(notification["user"])).ToList();
            }
            else
            {
                var attributes = new JsonObject
                {
                    ["dateCreated"] = LearningState.Now(),
                    ["read"] = false,
                    ["actionTaken"] = false
                };
                foreach (var name in new[] { "channel", "message", "modelIds", "modelNames", "modelTypes" })
                {
                    attributes[name] = body[name]?.DeepClone();
                }
                notification = new JsonObject { ["id"] = "push:" + (++sent), ["attributes"] = attributes };
            }
            var document = new JsonObject
            {
                ["data"] = new JsonArray(new JsonObject
                {
                    ["id"] = LearningState.Str(notification["id"]),
                    ["type"] = "userNotification",
                    ["attributes"] = notification["attributes"].DeepClone()
                })
            };
            foreach (var registration in registrations)
            {
                var token = LearningState.Str(registration["id"]);
                if (!Outbox.TryGetValue(token, out var queue)) Outbox[token] = queue = new List<JsonObject>();
                queue.Add(new JsonObject { ["message"] = document.ToJsonString() });
            }
            return Web.Json(c, new JsonObject { ["sent"] = registrations.Count }, 200, "application/json");
        }

        /// <summary>The request's fields: a form, or a JSON object of strings.</summary>
        static async System.Threading.Tasks.Task<Dictionary<string, string>> Fields(HttpContext c)
        {
            var fields = new Dictionary<string, string>();
            if (c.Request.HasFormContentType)
            {
                foreach (var pair in await c.Request.ReadFormAsync()) fields[pair.Key] = pair.Value.ToString();
                return fields;
            }
            var text = await new StreamReader(c.Request.Body).ReadToEndAsync();
            try
            {
                if (JsonNode.Parse(text) is JsonObject json)
                {
                    foreach (var pair in json) fields[pair.Key] = LearningState.Str(pair.Value);
                }
            }
            catch (System.Text.Json.JsonException)
            {
            }
            return fields;
        }
    }
}
