/*
 * What the app asks at start and after sign-in: the signed-in user and other users of the account,
 * the account's settings (layout, theme, terms, locales, help links) and its additional settings
 * (video keys, a flat object of strings), the session check (ping), the lowest supported app
 * version, and the player: its download URL and the zip served there; without s_qp_folder the
 * player's address sends on to the player page of the current version (Course.cs).
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace LearningServer
{
    static class AppStart
    {
        public static void Map(WebApplication app, LearningState state)
        {
            app.MapGet("/primeapi/v2/users/{userId}", (HttpContext c, string userId) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                if (who == null) return error;
                var user = state.Find("user", userId);
                if (user == null || !Web.InAccount(user, who)) return Web.Error(c, 404, "NOT_FOUND", "No user " + userId + ".");
                return Web.Json(c, JsonApi.One(state, "user", user, Web.Query(c, "include"), who));
            }));
            app.MapGet("/primeapi/v2/user", (HttpContext c) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                return who == null ? error : Web.Json(c, JsonApi.One(state, "user", who.User, Web.Query(c, "include"), who));
            }));
            app.MapGet("/primeapi/v2/account", (HttpContext c) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                return who == null ? error : Web.Json(c, JsonApi.One(state, "account", who.Account, Web.Query(c, "include"), who));
            }));
            app.MapGet("/primeapi/v2/additionalAccountSettings", (HttpContext c) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                if (who == null) return error;
                var settings = new JsonObject();
                foreach (var pair in who.Account["additionalSettings"] as JsonObject ?? new JsonObject())
                {
                    settings[pair.Key] = LearningState.Str(pair.Value);
                }
                return Web.Json(c, settings, 200, "application/json");
            }));
            app.MapGet("/primeapi/v2/ping", (HttpContext c) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                return who == null ? error : Web.Json(c, new JsonObject { ["status"] = "OK", ["userId"] = who.UserId }, 200, "application/json");
            }));
            app.MapGet("/primeapi/v2/mobileApp/minSupportedVersion", (HttpContext c) => SignIn.Locked(state, () =>
                Web.Text(c, state.SettingText("minSupportedVersion") ?? "0")));
            app.MapGet("/app/player", (HttpContext c) => SignIn.Locked(state, () => Web.Query(c, "s_qp_folder") == "true"
                ? Web.Text(c, "{server}/public/player/player-" + (state.SettingText("playerVersion") ?? "1") + ".zip")
                : Results.Redirect(Web.Server(c) + "/public/prime-player/" + (state.SettingText("playerVersion") ?? "1") + "/index.html?device=true"
                    + c.Request.QueryString.Value.Replace('?', '&'))));
            app.MapGet("/public/player/{file}", (HttpContext c, string file) => SignIn.Locked(state, () =>
            {
                var expected = "player-" + (state.SettingText("playerVersion") ?? "1") + ".zip";
                return file == expected ? Results.File(PlayerZip(state), "application/zip", file) : Web.Error(c, 404, "NOT_FOUND", "No file " + file + ".");
            }));
        }

        /// <summary>
        /// The player package, laid out as the app reads it once unpacked: the player's start page
        /// (prime-player, the page the server shows without a launch) and the two document viewers
        /// (player/pdfjsplayer, player/pdfplayer), each a small HTML page naming the player version.
        /// </summary>
        static byte[] PlayerZip(LearningState state)
        {
            var version = state.SettingText("playerVersion") ?? "1";
            using var memory = new MemoryStream();
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            {
                foreach (var name in new[] { "prime-player/index.html", "player/pdfjsplayer/viewer.html", "player/pdfplayer/viewer.html" })
                {
                    using var writer = new StreamWriter(zip.CreateEntry(name).Open(), Encoding.UTF8);
                    writer.Write("<!DOCTYPE html><html><head><title>Player " + version + "</title></head><body data-player-version=\""
                        + version + "\"><div id=\"player\">" + (name.StartsWith("prime-player/") ? "The player is ready." : Path.GetFileName(name))
                        + "</div></body></html>");
                }
            }
            return memory.ToArray();
        }
    }
}
