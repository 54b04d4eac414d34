/*
 * Answers the player's web requests from what was saved for offline use: the server answers and
 * module files that CourseDownloader stored for the running course (DataStore), the module files
 * under the app's Modules folder, and the local copy of the player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Webkit;
using CaptivatePrime.Services;
using CaptivatePrime.Utils;
using Xamarin.Forms;

namespace CaptivatePrime.Droid
{
    public class OfflineDataHandler
    {
        const string ContentMarker = "/content/";

        static readonly Dictionary<string, string> moreMimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["js"] = "application/javascript", ["css"] = "text/css", ["json"] = "application/json",
            ["svg"] = "image/svg+xml", ["xml"] = "text/xml", ["woff"] = "font/woff", ["woff2"] = "font/woff2",
            ["ttf"] = "font/ttf", ["mpd"] = "application/dash+xml", ["m3u8"] = "application/vnd.apple.mpegurl"
        };

        /// <summary>
        /// The downloaded file of a module (a video or audio module is one file), or null when the
        /// module is not downloaded.
        /// </summary>
        public string getOfflineVideoPath(string lo, string lores, string res)
        {
            string root = DependencyService.Get<IPlatformServices>().getCPRootFolder();
            string folder = Path.Combine(root, "Modules", lo, lores, res);
            if (!Directory.Exists(folder))
            {
                return null;
            }
            return Directory.GetFiles(folder).FirstOrDefault(f => Path.GetFileName(f) != "ContentStructureInfoJsonFile");
        }

        /// <summary>
        /// 0 when the request is not served from the device; 1 for the page of the online player
        /// and 2 for one of its scripts, when the local copy of the player is there to serve it.
        /// </summary>
        public int ShouldHandleOffline(string host, string url)
        {
            if (!Paths.ShouldUseLocalPlayer(url) || Paths.getOfflinePlayerFilePath() == null)
            {
                return 0;
            }
            Uri content;
            if (!Uri.TryCreate(Paths.getContentServerHostName(), UriKind.Absolute, out content)
                || !string.Equals(content.Host, host, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            return url.Contains("html?device=true") ? 1 : 2;
        }

        /// <summary>
        /// The saved answer for a request: None for a local file (the web view reads it), a string
        /// for a saved server answer, a stream for a saved file, or null when nothing is saved.
        /// With fromCourse, the data saved for the running course is searched too.
        /// </summary>
        public async Task<OfflineResponse> handleRequest(string method, Uri uri, bool fromCourse)
        {
            string url = uri.OriginalString;
            string mimeType = MimeTypeOf(url);
            if (uri.IsFile)
            {
                return new OfflineResponse(OfflineResponse.ResponseType.None, mimeType);
            }
            if (method != null && !method.Equals("GET", StringComparison.OrdinalIgnoreCase)
                && !method.Equals("HEAD", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            string courseId = fromCourse ? Helper.Instance.getCurrentRunningOfflineLOId() ?? "" : "";
            try
            {
                string key = Helper.Instance.RemoveAccessToken(url);
                string bareKey = Helper.Instance.RemoveJwtToken(key);
                string value = await DataStore.Instance.GetObject(key, courseId)
                    ?? await DataStore.Instance.GetObject(bareKey, courseId)
                    ?? await ContentFile(bareKey, courseId);
                if (value == null)
                {
                    return null;
                }
                if (!Path.IsPathRooted(value) || value.Contains('\n'))
                {
                    string trimmed = value.TrimStart();
                    bool json = trimmed.StartsWith("{") || trimmed.StartsWith("[");
                    return new OfflineResponse(OfflineResponse.ResponseType.String, json ? "application/json" : mimeType) { DataStr = value };
                }
                if (!File.Exists(value))
                {
                    return new OfflineResponse(OfflineResponse.ResponseType.Unknown, mimeType);
                }
                return new OfflineResponse(OfflineResponse.ResponseType.RawDataStream, MimeTypeOf(value)) { Data = File.OpenRead(value) };
            }
            catch (Exception)
            {
                return new OfflineResponse(OfflineResponse.ResponseType.Failure, mimeType);
            }
        }

        /// <summary>
        /// The local file of an address inside a module's package (".../content/a/b.js"): the
        /// module's folder comes from the saved mapping of ".../content", else from the course
        /// entry of another file of the same package, whose value is its local path.
        /// </summary>
        async Task<string> ContentFile(string key, string courseId)
        {
            int at = key.IndexOf(ContentMarker, StringComparison.Ordinal);
            if (at < 0)
            {
                return null;
            }
            string prefix = key.Substring(0, at + ContentMarker.Length);
            string relative = Uri.UnescapeDataString(key.Substring(prefix.Length).Split('?')[0]);

            string folder = await DataStore.Instance.getMappingPath(key);
            if (string.IsNullOrEmpty(folder) && courseId != "")
            {
                var courseData = await DataStore.Instance.GetCourseData(courseId) ?? new Dictionary<string, string>();
                foreach (var entry in courseData)
                {
                    string saved = entry.Key.StartsWith(prefix, StringComparison.Ordinal) ? entry.Key.Substring(prefix.Length) : null;
                    if (saved != null && entry.Value != null && entry.Value.EndsWith(saved, StringComparison.Ordinal))
                    {
                        folder = entry.Value.Substring(0, entry.Value.Length - saved.Length);
                        break;
                    }
                }
            }
            return string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, relative);
        }

        static string MimeTypeOf(string url)
        {
            string extension = MimeTypeMap.GetFileExtensionFromUrl(url);
            string type = MimeTypeMap.Singleton.GetMimeTypeFromExtension(extension);
            if (type == null && !moreMimeTypes.TryGetValue(extension ?? "", out type))
            {
                type = "application/octet-stream";
            }
            return type;
        }
    }
}
