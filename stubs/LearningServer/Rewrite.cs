/*
 * Puts each request's URL into plain form before routing, as the app's client sends it:
 * - a path that the client escaped whole (a paging link passed as one route value:
 *   "/primeapi%2Fv2%2FlearningObjects%3Fpage..." or "/http%3A%2F%2Fhost%2F...") is unescaped and
 *   split again into path and query, dropping a leading scheme and host;
 * - a query value that carries escaped parameters of its own ("include=a%26page%5Blimit%5D%3D10")
 *   is split into those parameters;
 * - the path prefix of an account's host ("{server}/eu" → "/eu") is dropped, so that every host
 *   reaches the same endpoints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebUtilities;

namespace LearningServer
{
    static class Rewrite
    {
        static readonly Regex Smuggled = new Regex(@"&[A-Za-z][\w.\[\]]*=");

        public static Task Run(HttpContext c, LearningState state, Func<Task> next)
        {
            var raw = c.Features.Get<IHttpRequestFeature>()?.RawTarget ?? (c.Request.PathBase + c.Request.Path + c.Request.QueryString);
            var mark = raw.IndexOf('?');
            var rawPath = mark < 0 ? raw : raw.Substring(0, mark);
            var rawQuery = mark < 0 ? "" : raw.Substring(mark + 1);
            var path = c.Request.Path.Value ?? "/";
            var pairs = new List<KeyValuePair<string, string>>();
            if (rawPath.Contains("%2F", StringComparison.OrdinalIgnoreCase) || rawPath.Contains("%3F", StringComparison.OrdinalIgnoreCase))
            {
                var decoded = Uri.UnescapeDataString(rawPath);
                var at = decoded.IndexOf('?');
                path = at < 0 ? decoded : decoded.Substring(0, at);
                if (at >= 0) pairs.AddRange(Split(decoded.Substring(at + 1)));
                var absolute = Regex.Match(path, @"/https?:/+[^/]+(?<rest>/.*)?$");
                if (absolute.Success) path = absolute.Groups["rest"].Success ? absolute.Groups["rest"].Value : "/";
            }
            pairs.AddRange(Split(rawQuery));
            foreach (var prefix in state.HostPrefixes())
            {
                if (path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase)) path = path.Substring(prefix.Length);
            }
            c.Request.Path = new PathString(path);
            c.Request.QueryString = QueryString.Create(pairs);
            return next();
        }

        /// <summary>
        /// The parameters of a query string, with a value that decodes to further "&amp;name="
        /// parameters split into them.
        /// </summary>
        static IEnumerable<KeyValuePair<string, string>> Split(string query)
        {
            foreach (var pair in QueryHelpers.ParseQuery(query))
            {
                foreach (var value in pair.Value)
                {
                    var text = value ?? "";
                    if (!Smuggled.IsMatch(text))
                    {
                        yield return new KeyValuePair<string, string>(pair.Key, text);
                        continue;
                    }
                    var parts = text.Split('&');
                    yield return new KeyValuePair<string, string>(pair.Key, parts[0]);
                    foreach (var part in parts.Skip(1).Where(p => p.Length > 0))
                    {
                        var eq = part.IndexOf('=');
                        yield return eq < 0 ? new KeyValuePair<string, string>(part, "")
                            : new KeyValuePair<string, string>(part.Substring(0, eq), part.Substring(eq + 1));
                    }
                }
            }
        }
    }
}
