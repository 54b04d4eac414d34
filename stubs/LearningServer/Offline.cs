/*
 * What learning offline asks of the server: each resource's content (GET /public/content/{file}, a
 * small zip made from the resource's data, as its contentZipUrl names it; a name no resource has
 * is 404), and the player's state of a learner in a learning object and module
 * (users/{userId}/playerState and playerLOState, GET answers what was last sent, PUT/POST keep
 * it), which is where the progress made offline is sent back when the app is online again.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LearningServer
{
    static class Offline
    {
        public static void Map(WebApplication app, LearningState state)
        {
            app.MapGet("/public/content/{file}", (HttpContext c, string file) => SignIn.Locked(state, () =>
            {
                var resource = state.All("resource").FirstOrDefault(r =>
                    (LearningState.Str(r["attributes"]?["contentZipUrl"]) ?? "").EndsWith("/public/content/" + file, StringComparison.Ordinal));
                if (resource == null)
                {
                    return Web.Error(c, 404, "NOT_FOUND", "No content " + file + ".");
                }
                return Results.Bytes(Zip(resource, Path.GetFileNameWithoutExtension(file)), "application/zip");
            }));
            foreach (var kind in new[] { "playerState", "playerLOState" })
            {
                app.MapGet("/primeapi/v2/users/{userId}/" + kind, (HttpContext c, string userId) => SignIn.Locked(state, () =>
                {
                    var who = Web.Auth(c, state, out var error);
                    if (who == null) return error;
                    var record = state.Find("playerState", Key(c, kind, who.UserId));
                    return record == null ? Results.NoContent() : Web.Json(c, record["state"].DeepClone(), 200, "application/json");
                }));
                app.MapMethods("/primeapi/v2/users/{userId}/" + kind, new[] { "PUT", "POST" }, (HttpContext c, string userId) => SignIn.Locked(state, () =>
                {
                    var who = Web.Auth(c, state, out var error);
                    if (who == null) return error;
                    using var reader = new StreamReader(c.Request.Body, Encoding.UTF8);
                    var text = reader.ReadToEndAsync().GetAwaiter().GetResult();
                    JsonNode body;
                    try
                    {
                        body = string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text);
                    }
                    catch (System.Text.Json.JsonException)
                    {
                        return Web.Error(c, 400, "BAD_REQUEST", "The state is not JSON.");
                    }
                    var key = Key(c, kind, who.UserId);
                    var table = state.Table("playerState");
                    var record = state.Find("playerState", key);
                    if (record == null)
                    {
                        table.Add(record = new JsonObject { ["id"] = key, ["user"] = who.UserId });
                    }
                    record["state"] = body;
                    return Web.Json(c, body.DeepClone(), 200, "application/json");
                }));
            }
        }

        /// <summary>The record id of a player state: kind, user, learning object and module.</summary>
        static string Key(HttpContext c, string kind, string userId)
        {
            return kind + ":" + userId + ":" + Web.Query(c, "loId") + ":" + (Web.Query(c, "loResourceId") ?? "");
        }

        /// <summary>
        /// A zip of the resource: in a folder named as the file (as its location names it), an index
        /// page with its name and its data as JSON.
        /// </summary>
        static byte[] Zip(JsonObject resource, string folder)
        {
            var name = LearningState.Str(resource["attributes"]?["name"]) ?? LearningState.Str(resource["id"]);
            using var memory = new MemoryStream();
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            {
                Entry(zip, folder + "/index.html", "<html><head><title>" + name + "</title></head><body><h1>" + name + "</h1></body></html>");
                Entry(zip, folder + "/resource.json", resource.ToJsonString());
            }
            return memory.ToArray();
        }

        static void Entry(ZipArchive zip, string path, string text)
        {
            using var writer = new StreamWriter(zip.CreateEntry(path).Open(), new UTF8Encoding(false));
            writer.Write(text);
        }
    }
}
