using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.Database;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using CaptivatePrime.Utils;
using Environment = Android.OS.Environment;
using Stream = System.IO.Stream;
using Uri = Android.Net.Uri;
using Xamarin.Forms;

namespace CaptivatePrime.Droid
{
    public class FilePath
    {
        /// <summary>
        /// Counters persist for the process lifetime, so numbering resumes after the highest number
        /// already issued rather than from disk contents.
        /// </summary>
        static int lrsStatementFileNo;
        static int lrsStatesFileNo;

        /// <summary>
        /// Root of all cached data under the app's external files directory; created on first use
        /// so callers can write into it at once.
        /// </summary>
        static string GetCPDirectory()
        {
            Java.IO.File rootFolder = Forms.Context.GetExternalFilesDir(null);
            string path = Path.Combine(rootFolder.ToString(), "CaptivatePrimeMobile");

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        public static string GetLRSStatementsDirectory()
        {
            string path = Path.Combine(GetCPDirectory(), "LRSStatements");

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        public static string GetLRSStatesDirectory()
        {
            string path = Path.Combine(GetCPDirectory(), "LRSStates");

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        /// <summary>
        /// Returns an unused numbered file path in the states directory. The counter always
        /// advances before probing, so a name is never handed out twice in one process even if the
        /// earlier file was not yet written.
        /// </summary>
        public static string getNextCachedLRSStatesFileName() {

			// Not worrying about concurrency here because if a file is found to be used by another process, there is another result will be persisted with the same content and it overwrites the old file
			// This is not an fully-fledged solution, but a very decent one since the amount of time the JSON will be in memory is probably less than 5 seconds
			// The main reason for mitigating the concurrency issue is to not adversely impact the data in this scenario rather than to guarantee success

            lrsStatesFileNo++;
            var directory = GetLRSStatesDirectory();
			var newFilePath = Path.Combine(directory, lrsStatesFileNo.ToString());

			// Skips numbers already on disk, e.g. after a restart the counter is 1 again while
			// files 1 to 3 remain, so this returns 4.
			while (File.Exists(newFilePath))
            {
                lrsStatesFileNo++;
                newFilePath = Path.Combine(directory, lrsStatesFileNo.ToString());
			}

			return newFilePath;
		}

		/// <summary>
		/// Same numbering scheme as the states variant, but with its own counter and directory.
		/// </summary>
		public static string getNextCachedLRSStatementFileName() {


			// Not worrying about concurrency here (for same reasons as the method getNextCachedLRSStatesFileName above)
			lrsStatementFileNo++;
			var directory = GetLRSStatementsDirectory();
			var newFilePath = Path.Combine(directory, lrsStatementFileNo.ToString());

			while (File.Exists(newFilePath))
			{
				lrsStatementFileNo++;
				newFilePath = Path.Combine(directory, lrsStatementFileNo.ToString());
			}

			return newFilePath;
        }

        /// <summary>
        /// Built with "/" rather than Path.Combine; the player paths below depend on this prefix.
        /// </summary>
        public static string getLocalPlayerParent() =>  GetCPDirectory() + "/playerfordevice";

        public static string getLocalPlayerDirectory() => GetCPDirectory() + "/playerfordevice/embedplayer"; 

        /// <summary>
        /// Relative to the assets root, not the external files directory.
        /// </summary>
        public static string getLocalLearnerAppDirectory() => "www";

        public static string getLocalVideoPlayerDirectory() => getLocalPlayerParent() +  "/BrightcovePlayer";
        public static string getLocalMediaPlayerDirectory() => "cdn/mediaelementplayer";


		public static string getLocalPDFPlayerDirectory() => getLocalPlayerParent() + "/BoxViewer";


        public static string getAssetsDirectory()=> "file:///android_asset";

		public static string getLocalLearnerAPPPath() => getAssetsDirectory() + "/www/device.html";


		/// <summary>
		/// Maps a remote URL onto a local directory by swapping the remote prefix and dropping the
		/// query string. Returns null when the URL does not start with remoteDirectory.
		/// </summary>
		public static String getLocalPath(string url, string remoteDirectory, string localDirectory)
		{
			if (url.StartsWith(remoteDirectory, StringComparison.InvariantCulture))
			{
				String common = url.Substring(remoteDirectory.Length);
				// Splits on both '\\' and '?', since each character is a separator. Example:
				// "/a/b.js?v=2" gives "/a/b.js".
				common = common.Split("\\?".ToCharArray())[0];
				return (localDirectory) + common;

			}
			else
			{
				return null;
			}
        }

        /// <summary>
        /// Only "content:" URIs are resolved; any other string is returned unchanged.
        /// </summary>
        public static string ResolvePath(string path)
        {
            if (!path.StartsWith("content:", StringComparison.InvariantCulture))
                return path;

            return GetDataColumn(Uri.Parse(path));
        }

        /// <summary>
        /// Reads the "_data" column of the first row; assumes the provider exposes that column and
        /// returns at least one row.
        /// </summary>
        private static string GetDataColumn(Uri uri)
        {
            string column = "_data";
            string[] projection = {
                column
            };

            using (ICursor cursor = Android.App.Application.Context.ContentResolver.Query(uri, projection, null, null, null))
            {
                cursor.MoveToFirst();
                return cursor.GetString(cursor.GetColumnIndex(column));
            }
        }
    }
}
