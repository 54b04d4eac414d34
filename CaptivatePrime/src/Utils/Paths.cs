/*
 * Builds the server URLs and local file paths the app uses to reach its business-logic server,
 * content server, upload store and player files, and rewrites requests for the online player into
 * file URLs for a copy installed on the device. Host names are cached in static fields that are
 * filled on first use. The business-logic host comes from the logged-in user's server. The content
 * host comes from the platform service, with a fixed backup host when that lookup is empty. Fixed
 * hosts pass through Server, so one environment setting can replace them. ShouldUseLocalPlayer and
 * ConvertOnlinePlayerToLocalPlayerCall apply the same URL tests, so the first tells whether the
 * second will try a rewrite.
 */
using System;
using System.IO;
using CaptivatePrime.Services;
using CaptivatePrime.Utils;
using Xamarin.Forms;
using Splat;
using CaptivatePrime.Services.Api;
using HtmlAgilityPack;
using System.Net.NetworkInformation;

namespace CaptivatePrime.Utils
{
    public sealed class Paths
    {
        /// <summary>
        /// While true, getBLServerHostName returns the sign-in host instead of the cached user
        /// server; nothing in this class sets it back to false.
        /// </summary>
        public static bool shouldUseLoginApi = false;
        /// <summary>
        /// Null or empty means not yet resolved; getBLServerHostNameForOther fills it once and then
        /// reuses it, so a change of the user's server is only seen after this is reset to null or
        /// empty.
        /// </summary>
        public static string BLServerHostName = null;
        /// <summary>
        /// Empty string marks a host not yet looked up; it must not be null, because
        /// getContentServerHostName calls Equals on it.
        /// </summary>
        public static string ContentServerHostName = "";

        /// <summary>
        /// A server named by the CAPTIVATEPRIME_SERVER setting takes the place of every fixed host
        /// below, so that the app can be pointed at a server of its own.
        /// </summary>
        static string Server(string fixedHost)
        {
            var server = Environment.GetEnvironmentVariable("CAPTIVATEPRIME_SERVER");
            return string.IsNullOrEmpty(server) ? fixedHost : server.TrimEnd('/');
        }

        public static string getBLServerHostName()
        {

            if (shouldUseLoginApi)
                return getBLServerHostNameForLogin();

                return getBLServerHostNameForOther(); 
        }

        public static string getBLServerHostNameForLogin()
        {            
            return Server("https://signin.learning.example");
        }

        public static string  getBLServerForAzure()
        {
            return Server("https://cloud.learning.example");
        }

        public static string  getBLServerHostNameForOther()
        {
            // The user's server is looked up only when nothing is cached; if that lookup gives
            // null or empty, the next call tries again.
            if (string.IsNullOrEmpty(BLServerHostName))
            {
                BLServerHostName = Authorize.Instance.getUserLoggedInServer();
            }
            return BLServerHostName;           
        }

        public static string getDefaultBLServer()
        {
            return Server("https://portal.learning.example");
        }

        public static string getBLServerForEU()
        {
            return Server("https://portal-eu.learning.example");
        }

        public static string getBLServerForROW()
        {
            return getDefaultBLServer();
        }

        public static string getContentServerHostName()
        {            
            if (ContentServerHostName.Equals(""))
                ContentServerHostName = DependencyService.Get<IPlatformServices>().getContentServerHostname();
            // Checked a second time because the platform lookup can itself return empty; the
            // backup host is then returned but not stored, so later calls ask the platform again.
            if (!ContentServerHostName.Equals(""))
                return ContentServerHostName;
            else
                return getBackupContentServerHostName();
        }

        /// <summary>The file store's host for an upload bucket.</summary>
        public static string getUploadHostName(string bucket)
        {
            // This also goes through Server, so when the setting is present it replaces the bucket
            // host and the bucket name plays no part.
            return Server("https://" + bucket + ".s3.amazonaws.com");
        }

        public static string getBackupContentServerHostName()
        {
            return Server("https://media.learning.example"); 
        }

        public static string getOnlinePlayerDirectory()
        {
            return getBLServerHostName() + "/app/player";
        }

        public static string getOnlineVideoPlayerDirectory()
        {
            return getContentServerHostName() + "/public/player/videoplayer";
        }

        public static string getOfflineVideoPlayerDirectory()
        {
            // Gives <root>/playerfordevice/player.
            return Path.Combine(getOfflinePlayersDirectory(), "player");
        }

        public static string getOfflinePlayersDirectory()
        {
            return Path.Combine(DependencyService.Get<IPlatformServices>().getCPRootFolder(), "playerfordevice");
        }

        public static string getOfflinePDFJsPlayerPath()
        {
            var service = DependencyService.Get<IPlatformServices>();
                    // Takes the first .html file listed in player/pdfjsplayer and turns its path
                    // into a file URI; an empty listing throws here, as nothing catches it.
                    return new System.Uri( service.GetDirectoryListing(Path.Combine(getOfflinePlayersDirectory(), "player/pdfjsplayer"), "*.html")[0]).AbsoluteUri;
                
        }

        public static string getOfflineBoxViewerPath()
        {
            IPlatformServices service = DependencyService.Get<IPlatformServices>();

            // Same lookup as for the PDF.js player, but in player/pdfplayer.
            return new System.Uri(service.GetDirectoryListing(Path.Combine(getOfflinePlayersDirectory(), "player/pdfplayer"), "*.html")[0]).AbsoluteUri;
        }        
        
        public static string getOfflinePlayerFilePath()
        {
            IPlatformServices service = DependencyService.Get<IPlatformServices>();
            try
            {

                // Returns a plain local path, not a file URI; any failure, including an empty
                // folder, gives null instead.
                return new System.Uri(service.GetDirectoryListing(Path.Combine(getOfflinePlayersDirectory(), "prime-player"), "*.html")[0]).LocalPath;
            }
            catch (Exception e)
            {
                return null;
            }
        }
        public static bool ShouldUseLocalPlayer(string call)
        {
            bool success = false;
            // A call qualifies only if it contains the prime-player prefix on the content server
            // and is either the page request with device=true, a vendor script or the app bundle
            // script; for example "<content>/public/prime-player/js/app.x.js" passes the third
            // test.
            if (call.Contains(getOnlinePlayerPrefix()))
            {
                if (call.Contains("html?device=true"))
                {
                    success = true;
                }
                else if ((call.Contains("vendor") || call.Contains("js/chunk-vendors.")) && call.EndsWith(".js"))
                    success = true;
                else if ((call.Contains("bundle") || call.Contains("js/app.")) && call.EndsWith(".js"))
                    success = true;
            }
            return success;
        }
        public static string ConvertOnlinePlayerToLocalPlayerCall(string call)
        {
            bool success = false;
            // Records which case matched: 1 for the HTML page, 2 for the vendor script, 3 for the
            // app script.
            int num = 0;
            // Starts as the original call, so a request that matches no case is handed back
            // unchanged.
            string newCall = call;
            if (call.Contains(getOnlinePlayerPrefix()))
            {
                if (call.Contains("html?device=true"))
                {
                    success = true;
                    num = 1;
                }
                else if ((call.Contains("vendor") || call.Contains("js/chunk-vendors.")) && call.EndsWith(".js"))
                {
                    success = true;
                    num = 2;
                }
                else if ((call.Contains("bundle") || call.Contains("js/app.")) && call.EndsWith(".js"))
                {
                    success = true;
                    num = 3;

                }
            }
            if (success)
            {
                IPlatformServices service = DependencyService.Get<IPlatformServices>();
                try
                {
                    if (num == 1)
                    {
                        string[] call1 = new string[0];


                        call1 = service.GetDirectoryListing(Path.Combine(getOfflinePlayersDirectory(), "prime-player"), "*.html");

                        newCall = "file://" + new System.Uri(call1[0]).LocalPath;
                        var call2 = call.Substring(call.IndexOf("?"));
                        newCall = newCall + call2;
                    }
                    else
                    {
                        string callType = "";
                        string[] call1 = service.GetDirectoryListing(Path.Combine(getOfflinePlayersDirectory(), "prime-player"), "*.js");
                        // Vendor requests look for a file whose path contains "chunk-vendors" and
                        // app requests for one containing "app"; if several match, the last one
                        // listed wins, and if none match the call stays unchanged.
                        callType = (num == 2) ? "chunk-vendors" : "app";
                        foreach (var jscall1 in call1)
                        {
                            if (jscall1.Contains(callType))
                            {
                                newCall = "file://" + jscall1;
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    // Any error from the platform service or the lookups returns whatever newCall
                    // held at that point.
                    return newCall;
                }
            }

            return newCall;
        }

        public static string getOnlinePlayerPrefix()
        {
            // ShouldUseLocalPlayer and the converter both match calls against this prefix, so it
            // follows whichever content host is resolved at that moment.
            return (getContentServerHostName() + "/public/prime-player");
        }
        public static string getOnlinePDFPlayerDirectory()
        {
            return getContentServerHostName() + "/public/player/pdfplayer";
        }


        public static string getOnlinePlayerAPICall(){
            // Builds the same URL as getOnlinePlayerDirectory.
            return getBLServerHostName() + "/app/player";
        }
    }
}
