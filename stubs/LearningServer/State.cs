/*
 * The learning server's state: the data file (settings, OAuth clients, and the resources grouped
 * by JSON:API type under "resources") and what sign-in adds in memory (authorization codes, access
 * and refresh tokens). Requests work on it under one lock; changes stay until the server stops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace LearningServer
{
    /// <summary>
    /// What a code or token was given for: the user, the account, the client and, for an access
    /// token, the refresh token it came from.
    /// </summary>
    public sealed class Grant
    {
        public string UserId;
        public string AccountId;
        public string ClientId;
        public string RefreshToken;
        public DateTimeOffset Expires;
    }

    public sealed class LearningState
    {
        public readonly object Gate = new object();

        public JsonObject Data { get; }

        public Dictionary<string, Grant> Codes { get; } = new Dictionary<string, Grant>();

        public Dictionary<string, Grant> AccessTokens { get; } = new Dictionary<string, Grant>();

        public Dictionary<string, Grant> RefreshTokens { get; } = new Dictionary<string, Grant>();

        public LearningState(string dataFile)
        {
            Data = JsonNode.Parse(File.ReadAllText(dataFile)).AsObject();
        }

        public int Setting(string name, int fallback)
        {
            return Data["settings"]?[name] is JsonValue value && value.TryGetValue<int>(out var number) ? number : fallback;
        }

        public string SettingText(string name)
        {
            return Str(Data["settings"]?[name]);
        }

        public IEnumerable<JsonObject> All(string type)
        {
            return (Data["resources"]?[type] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();
        }

        public JsonObject Find(string type, string id)
        {
            return id == null ? null : All(type).FirstOrDefault(r => Str(r["id"]) == id);
        }

        /// <summary>The resources of a type, a list made when the first one is written.</summary>
        public JsonArray Table(string type)
        {
            var resources = (JsonObject)Data["resources"];
            if (!(resources[type] is JsonArray table))
            {
                table = new JsonArray();
                resources[type] = table;
            }
            return table;
        }

        public JsonObject Client(string clientId)
        {
            return (Data["clients"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(c => Str(c["id"]) == clientId);
        }

        /// <summary>
        /// The path prefixes of the accounts' hosts: a host "{server}/eu" is answered under "/eu".
        /// </summary>
        public IEnumerable<string> HostPrefixes()
        {
            return All("account").Select(a => Str(a["attributes"]?["host"]) ?? "")
                .Where(h => h.StartsWith("{server}/")).Select(h => h.Substring("{server}".Length).TrimEnd('/'))
                .Distinct();
        }

        public static string Str(JsonNode node)
        {
            if (node == null) return null;
            return node is JsonValue value && value.TryGetValue<string>(out var text) ? text : node.ToJsonString();
        }

        /// <summary>Now, as the data's dates are written.</summary>
        public static string Now()
        {
            return DateTimeOffset.UtcNow.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string NewSecret()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        }
    }
}
