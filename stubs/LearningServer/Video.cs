/*
 * The video service as the app reaches it through the server (bcproxy): the metadata of a video
 * (GET /primeapi/v2/bcproxy/{context}/video/{videoId}/metadata?asset_type=&asset_id=) for an asset
 * of the caller's account (a resource, post or announcement) that names the video: its id, name
 * and sources, an MP4 file over https (the kind the app plays and downloads) and over http, each
 * with its size; and the file itself (GET /public/videos/{videoId}.mp4, a small MP4 made from the
 * video's id, for a video that an asset names). The https address is the server's second
 * listener, with a certificate made when the server starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace LearningServer
{
    static class Video
    {
        static readonly string[] AssetTables = { "resource", "post", "announcement" };

        public static void Map(WebApplication app, LearningState state)
        {
            app.MapGet("/primeapi/v2/bcproxy/{context}/video/{videoId}/metadata", (HttpContext c, string context, string videoId) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                if (who == null) return error;
                var assetId = Web.Query(c, "asset_id");
                var table = Web.Query(c, "asset_type");
                var asset = AssetTables.Contains(table)
                    ? state.All(table).FirstOrDefault(a => (LearningState.Str(a["id"]) == assetId
                        || LearningState.Str(a["attributes"]?["internalResourceId"]) == assetId) && Web.InAccount(a, who))
                    : null;
                if (asset == null || !Names(asset, videoId))
                {
                    return Web.Error(c, 404, "NOT_FOUND", "No video " + videoId + " for " + Web.Query(c, "asset_type") + " " + assetId + ".");
                }
                var size = File(videoId).Length;
                var path = "/public/videos/" + Uri.EscapeDataString(videoId) + ".mp4";
                var sources = new JsonArray();
                foreach (var server in new[] { SecureServer(c), Web.Server(c) })
                {
                    sources.Add(new JsonObject { ["src"] = server + path, ["size"] = size });
                }
                return Web.Json(c, new JsonObject
                {
                    ["id"] = videoId,
                    ["name"] = LearningState.Str(asset["attributes"]?["name"]) ?? videoId,
                    ["sources"] = sources
                }, 200, "application/json");
            }));
            app.MapGet("/public/videos/{file}", (HttpContext c, string file) => SignIn.Locked(state, () =>
            {
                var videoId = file.EndsWith(".mp4", StringComparison.Ordinal) ? file.Substring(0, file.Length - 4) : null;
                if (videoId == null || !AssetTables.Any(t => state.All(t).Any(a => Names(a, videoId))))
                {
                    return Web.Error(c, 404, "NOT_FOUND", "No video " + file + ".");
                }
                return Results.Bytes(File(videoId), "video/mp4");
            }));
        }

        /// <summary>A certificate for 127.0.0.1 and localhost, signed by itself, for the https listener.</summary>
        public static X509Certificate2 Certificate()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        }

        /// <summary>Whether a text of the record (at any depth) is the video's id.</summary>
        static bool Names(JsonNode node, string videoId)
        {
            return node switch
            {
                JsonObject o => o.Any(p => Names(p.Value, videoId)),
                JsonArray a => a.Any(v => Names(v, videoId)),
                JsonValue v => v.TryGetValue<string>(out var text) && text == videoId,
                _ => false
            };
        }

        /// <summary>The https base address of this server (its listener whose scheme is https).</summary>
        static string SecureServer(HttpContext c)
        {
            var addresses = c.RequestServices.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses;
            var secure = addresses.First(a => a.StartsWith("https:", StringComparison.Ordinal));
            return "https://127.0.0.1:" + new Uri(secure).Port;
        }

        /// <summary>An MP4 file of the video: its type box, then a free box holding the video's id.</summary>
        static byte[] File(string videoId)
        {
            var bytes = new List<byte>();
            void Box(string type, byte[] body)
            {
                var size = 8 + body.Length;
                bytes.AddRange(new[] { (byte)(size >> 24), (byte)(size >> 16), (byte)(size >> 8), (byte)size });
                bytes.AddRange(Encoding.ASCII.GetBytes(type));
                bytes.AddRange(body);
            }
            Box("ftyp", Encoding.ASCII.GetBytes("isom\0\0\u0002\0isomiso2mp41"));
            Box("free", Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat(videoId + "\n", 256))));
            return bytes.ToArray();
        }
    }
}
