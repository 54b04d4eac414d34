/*
 * Stand-in for the file store that posts and submissions upload to (an S3-style multipart upload
 * signed with AWS Signature Version 4) and for the learning server's two calls behind it: the
 * upload info (key id, bucket, key prefix, region) and the signer, which signs the string the app
 * builds with the secret that only the server holds. The store checks each request's signature
 * and each part's Content-MD5, and keeps a completed file as an "upload" record (its bytes in
 * base64) under /uploads/..., where it is served again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace LearningServer
{
    static class Posting
    {
        const string AwsKey = "AKIALEARNINGSTANDIN";
        const string Secret = "learning-server-stand-in-secret";
        const string Bucket = "learning-uploads";
        const string Region = "us-east-1";

        static readonly ConcurrentDictionary<string, SortedDictionary<int, byte[]>> Started = new ConcurrentDictionary<string, SortedDictionary<int, byte[]>>();

        public static void Map(WebApplication app, LearningState state)
        {
            app.MapGet("/primeapi/v2/uploadInfo", (HttpContext c) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                if (who == null) return error;
                return Web.Json(c, new JsonObject
                {
                    ["awsKey"] = AwsKey,
                    ["bucket"] = Bucket,
                    ["key"] = "uploads/" + who.AccountId + "/" + who.UserId,
                    ["region"] = Region
                }, 200, "application/json");
            }));
            app.MapGet("/primeapi/v2/uploadSigner", (HttpContext c) => SignIn.Locked(state, () =>
            {
                var who = Web.Auth(c, state, out var error);
                var toSign = Web.Query(c, "to_sign");
                var date = Web.Query(c, "datetime");
                if (who == null) return error;
                if (string.IsNullOrEmpty(toSign) || date == null || date.Length < 8) return Web.Error(c, 400, "BAD_REQUEST", "to_sign and datetime are required.");
                return Results.Text(Sign(toSign, date.Substring(0, 8)), "text/plain");
            }));
            app.MapMethods("/uploads/{**rest}", new[] { "POST", "PUT" }, async (HttpContext c) =>
            {
                var body = new MemoryStream();
                await c.Request.Body.CopyToAsync(body);
                return SignIn.Locked(state, () => Store(c, state, body.ToArray()));
            });
            app.MapGet("/uploads/{**rest}", (HttpContext c) => SignIn.Locked(state, () =>
            {
                var upload = state.Find("upload", c.Request.Path.Value.TrimStart('/'));
                return upload == null ? Results.NotFound()
                    : Results.Bytes(Convert.FromBase64String(LearningState.Str(upload["attributes"]["data"])), "application/octet-stream");
            }));
        }

        /// <summary>Start (?uploads), a part (?partNumber&amp;uploadId) or completion (?uploadId) of an upload.</summary>
        static IResult Store(HttpContext c, LearningState state, byte[] body)
        {
            var raw = c.Features.Get<IHttpRequestFeature>()?.RawTarget ?? c.Request.Path.Value;
            var path = raw.Split('?')[0];
            var query = raw.Contains('?') ? raw.Substring(raw.IndexOf('?') + 1) : "";
            // The Host header of the request is not used: the canonical host is always the
            // bucket's virtual-hosted name, and header values go in untrimmed, while S3's
            // Signature Version 4 takes the request's own Host and trims each value.
            var headers = new SortedDictionary<string, string>(StringComparer.Ordinal) { ["host"] = Bucket + ".s3.amazonaws.com" };
            var auth = c.Request.Headers.Authorization.ToString();
            var signed = Field(auth, "SignedHeaders=")?.Split(';') ?? new string[0];
            foreach (var name in signed.Where(n => n != "host"))
            {
                headers[name] = name == "content-type" ? c.Request.ContentType : name == "content-md5"
                    ? c.Request.Headers["Content-MD5"].ToString() : c.Request.Headers[name].ToString();
            }
            var date = headers.TryGetValue("x-amz-date", out var d) ? d : "";
            var payload = c.Request.Headers["x-amz-content-sha256"].ToString();
            // The query goes into the canonical request as received, with only a bare "uploads"
            // given its "=", whereas Signature Version 4 sorts the parameters by name and
            // URI-encodes them, so S3 would accept other orders that this stub refuses.
            var canonical = c.Request.Method + "\n" + path + "\n" + (query == "uploads" ? "uploads=" : query) + "\n"
                + string.Join("\n", headers.Select(h => h.Key + ":" + h.Value)) + "\n\n" + string.Join(";", headers.Keys) + "\n" + payload;
            var toSign = "AWS4-HMAC-SHA256\n" + date + "\n" + date.Substring(0, Math.Min(8, date.Length)) + "/" + Region + "/s3/aws4_request\n" + Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
            // The x-amz-date value is never compared with the clock, unlike S3, which refuses a
            // request signed more than fifteen minutes away from its own time.
            if (date.Length < 8 || !auth.Contains("Credential=" + AwsKey + "/") || Field(auth, "Signature=") != Sign(toSign, date.Substring(0, 8)))
            {
                return Results.Text("<Error><Code>SignatureDoesNotMatch</Code></Error>", "application/xml", Encoding.UTF8, 403);
            }
            var key = Uri.UnescapeDataString(path.TrimStart('/'));
            var uploadId = c.Request.Query["uploadId"].ToString();
            if (query == "uploads")
            {
                uploadId = Guid.NewGuid().ToString("N");
                Started[uploadId] = new SortedDictionary<int, byte[]>();
                return Results.Text("<InitiateMultipartUploadResult><Key>" + key + "</Key><UploadId>" + uploadId + "</UploadId></InitiateMultipartUploadResult>", "application/xml");
            }
            if (!Started.TryGetValue(uploadId, out var parts))
            {
                return Results.Text("<Error><Code>NoSuchUpload</Code></Error>", "application/xml", Encoding.UTF8, 404);
            }
            if (c.Request.Method == "PUT")
            {
                // Every part must carry a matching Content-MD5 here, while S3 takes an UploadPart
                // without one; the x-amz-content-sha256 of a part is not checked at all, though S3
                // checks it on each signed request.
                if (Convert.ToBase64String(MD5.HashData(body)) != c.Request.Headers["Content-MD5"].ToString()
                    || !int.TryParse(c.Request.Query["partNumber"], out var number))
                {
                    return Results.Text("<Error><Code>BadDigest</Code></Error>", "application/xml", Encoding.UTF8, 400);
                }
                lock (parts)
                {
                    parts[number] = body;
                }
                c.Response.Headers.ETag = "\"" + Hex(MD5.HashData(body)) + "\"";
                return Results.Ok();
            }
            if (Hex(SHA256.HashData(body)) != payload)
            {
                return Results.Text("<Error><Code>XAmzContentSHA256Mismatch</Code></Error>", "application/xml", Encoding.UTF8, 400);
            }
            Started.TryRemove(uploadId, out _);
            // Completion ignores the part list in the request body and joins every stored part in
            // part-number order, with no size check; S3 joins only the listed parts, checks their
            // ETags and refuses any part but the last under 5 MiB.
            var file = parts.Values.SelectMany(p => p).ToArray();
            state.Table("upload").Add(new JsonObject
            {
                ["id"] = key,
                ["attributes"] = new JsonObject { ["name"] = Path.GetFileName(key), ["size"] = file.Length, ["uploadId"] = uploadId, ["data"] = Convert.ToBase64String(file) }
            });
            return Results.Text("<CompleteMultipartUploadResult><Key>" + key + "</Key></CompleteMultipartUploadResult>", "application/xml");
        }

        /// <summary>The value after name in an Authorization header, up to the next comma.</summary>
        static string Field(string auth, string name)
        {
            var at = auth.IndexOf(name, StringComparison.Ordinal);
            return at < 0 ? null : auth.Substring(at + name.Length).Split(',')[0].Trim();
        }

        /// <summary>AWS Signature Version 4: the signing key for the day, region and service, over the text.</summary>
        static string Sign(string toSign, string day)
        {
            var key = Encoding.UTF8.GetBytes("AWS4" + Secret);
            foreach (var part in new[] { day, Region, "s3", "aws4_request" })
            {
                key = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(part));
            }
            return Hex(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(toSign)));
        }

        static string Hex(byte[] bytes)
        {
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }
    }
}
