/*
 * Hosts the app's web player in an Android WebView for every Xamarin.Forms WebView, setting up
 * cookies, JavaScript, DOM storage and file access, then loading the page's URL. OnElementChanged
 * stores the lo_id value from the URL before it creates the JavaScript bridge, because the
 * bridge's constructor and WebClient both use that stored id to check whether the content is
 * downloaded. Page script calls the bridge to reach app services and to send player data calls.
 * Online, these calls go to the server; offline, they are written to disk and queued. WebClient
 * intercepts every resource request, answers some locally, serves downloaded or local content
 * through the OfflineDataHandler it shares with the bridge, and lets the rest reach the network.
 */
using System;
using System.Reactive.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Webkit;
using CaptivatePrime.Utils;
using CaptivatePrime.Services;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using CaptivatePrime.Droid;
using Plugin.DownloadManager;
using Plugin.DownloadManager.Abstractions;
using CaptivatePrime.Resources;
using System.Collections.Generic;
using static Xamarin.Forms.Page;
using FFImageLoading.Helpers;
using Java.Interop;
using ModernHttpClient;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Threading;

[assembly: ExportRenderer(typeof(Xamarin.Forms.WebView), typeof(CustomWebViewRenderer))]
namespace CaptivatePrime.Droid
{
    /// <summary>
    /// The assembly attribute makes this renderer replace the default one for all WebViews. The
    /// element's Source must be a UrlWebViewSource, because OnElementChanged casts it.
    /// </summary>
    public class CustomWebViewRenderer : WebViewRenderer
    {
        public CustomWebViewRenderer()
        {
        }

        public CustomWebViewRenderer(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
        {
        }

        public CustomWebViewRenderer(Context context) : base(context)
        {
        }



        /// <summary>
        /// Called when the Forms element is attached. It builds or reconfigures the native control,
        /// then loads the source URL. The WebClient and the JavaScript bridge created here share
        /// one OfflineDataHandler, so both resolve offline content through the same instance.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
            base.OnElementChanged(e);
            OfflineDataHandler dataHandler = new OfflineDataHandler();
            CookieManager.Instance.SetAcceptCookie(true);

            // With no native control yet, a new one is created with full settings. Otherwise the
            // base renderer's control is adjusted in place.
            if (Control == null)
            {
                var webView = new Android.Webkit.WebView(Context);
                CookieManager.Instance.SetAcceptThirdPartyCookies(webView, true);

                webView.SetWebChromeClient(new WebChromeClient());

                // WebClient gets the renderer so that its page callbacks can check whether an
                // Element is still attached.
                webView.SetWebViewClient(new WebClient(this, dataHandler));
                webView.Settings.JavaScriptEnabled = true;
                webView.Settings.SetPluginState(Android.Webkit.WebSettings.PluginState.On);
                webView.Settings.DomStorageEnabled = true;
                webView.Settings.PluginsEnabled = true;

                webView.Settings.AllowFileAccess = true;
                webView.Settings.AllowFileAccessFromFileURLs = true;
                webView.Settings.AllowUniversalAccessFromFileURLs = true;


                // whitelist lynda mobexperience iframe.
                CookieManager cm = CookieManager.Instance;
                cm.SetAcceptCookie(true);
                cm.SetAcceptThirdPartyCookies(webView, true);
                // Sets a cookie on that host so its frame can be embedded. path=/ applies it to
                // the whole site.
                cm.SetCookie("https://www.lynda.com", "AllowFramesWhitelisted=True; path=/");

                var sdkInt = Build.VERSION.SdkInt;
                // Below API 21, CookieSyncManager must exist before cookies are synced. Later
                // versions persist cookies through CookieManager itself.
                if ((int)sdkInt < 21)
                {
                    CookieSyncManager.CreateInstance(Context);
                }

                // Hands the configured view to the renderer, which makes it Control for the rest
                // of this method.
                SetNativeControl(webView);
            }
            else
            {
                // The existing control gets the pass-through chrome client, which adds geolocation
                // handling.
                Control.SetWebChromeClient(new CustomWebViewRenderer.MyWebChromeClient());

                Control.Settings.JavaScriptEnabled = true;
                Control.Settings.DomStorageEnabled = true;
                Control.Settings.PluginsEnabled = true;

                Control.SetWebViewClient(new WebClient(this, dataHandler));

                var cookieManager = CookieManager.Instance;
                cookieManager.SetAcceptCookie(true);
                // Setting this to true because this causes an issue on 5.1+ if this is false
                cookieManager.SetAcceptThirdPartyCookies(Control, true);
            }

            // fix green tint while loading
            ((Android.Views.View)Control).SetBackgroundColor(Android.Graphics.Color.Black);

            // Throws InvalidCastException if the source is not a UrlWebViewSource.
            string url = ((UrlWebViewSource)Element.Source).Url;

            // Only authorized sessions update the stored id. Otherwise the previous value stays,
            // and the bridge and WebClient read whatever is stored.
            if (Authorize.Instance.isAuthorized())
            {
                // Captures the letters, digits and colons after lo_id=. For example,
                // ...&lo_id=abc:12&x=1 yields abc:12 as group 1.
                var regex = new Regex("[\\n\\r]*lo_id=([a-zA-Z0-9:]*)&*");
                var Match = regex.Match(url);

                if (Match.Value != null && Match.Groups.Count >= 2)
                {
                    // Must run before the bridge is created below, because its constructor looks
                    // up the download count for this id.
                    Helper.Instance.setCurrentRunningOfflineLOId(Match.Groups[1].Value);
                }
                else
                {
                    Helper.Instance.setCurrentRunningOfflineLOId("");
                }
            }

            // Disables the app cache and clears the cache, disk files included, before the page
            // loads.
            Control.Settings.SetAppCacheEnabled(false);
            Control.ClearCache(true);

            Control.Settings.AllowFileAccess = true;
            Control.Settings.AllowFileAccessFromFileURLs = true;
            Control.Settings.AllowUniversalAccessFromFileURLs = true;

            // Page script reaches MyJSInterface as window.vueJSBridge. Only members marked
            // JavascriptInterface can be called from script.
            Control.AddJavascriptInterface(new MyJSInterface(Context, dataHandler), "vueJSBridge");
            // Runs after both branches, so the plugin state ends as Off even where it was set to
            // On above.
            Control.Settings.SetPluginState(Android.Webkit.WebSettings.PluginState.Off);
            // Loading starts only after the client, bridge and settings are in place, so the first
            // requests already pass through WebClient.
            Control.LoadUrl(((UrlWebViewSource)Element.Source).Url);
        }

        /// <summary>
        /// Skips the base detach handling when no Forms element is attached.
        /// </summary>
        protected override void OnDetachedFromWindow()
        {
            if (Element == null)
            {
                return;
            }

            base.OnDetachedFromWindow();
        }

        /// <summary>
        /// Bridge object exposed to page JavaScript. Export and JavascriptInterface make each
        /// marked method visible to Java and to script. isDownloaded is fixed when the bridge is
        /// built, so a download that finishes later is not seen until a new bridge is created.
        /// </summary>
        class MyJSInterface : Java.Lang.Object, Java.Lang.IRunnable
        {
            Context context;
            OfflineDataHandler dataHandler;
            bool isDownloaded;
            Random random;

            public MyJSInterface(Context context, OfflineDataHandler dtHandler) : base()
            {
                this.context = context;
                this.dataHandler = dtHandler;

                random = new Random();

                // Blocks the constructing thread until the count arrives. Running the lookup on
                // the thread pool keeps the await from needing the blocked context.
                var task = Task.Run(async () =>
                {
                    return await DataStore.Instance.GetDownloadCount(Helper.Instance.getCurrentRunningOfflineLOId() + "_downloaded");
                });
                task.Wait();

                // A count above zero for the stored id plus "_downloaded" marks the content as
                // downloaded.
                isDownloaded = task.Result > 0;
            }

            [JavascriptInterface]
            [Export]
            public void Run()
            {
            }

            /// <summary>
            /// Closes the player, then removes every cookie in the WebView store. Flush writes the
            /// removal to persistent storage.
            /// </summary>
            [JavascriptInterface]
            [Export]
            public void exit()
            {
                Helper.Instance.closePlayer();
                CookieManager.Instance.RemoveAllCookie();
                CookieManager.Instance.Flush();
            }

            /// <summary>
            /// Script calls this when the player starts loading content, and the native loader is
            /// hidden.
            /// </summary>
            [JavascriptInterface]
            [Export]
            public void playerLoadingContent()
            {
                Helper.Instance.closeLoader();
            }

            /// <summary>
            /// A null URL is ignored. Any other URL opens through the platform service, outside
            /// this WebView.
            /// </summary>
            [JavascriptInterface]
            [Export]
            public void openUrlInBrowser(string url)
            {
                if(url == null)
                {
                    return;
                }

                DependencyService.Get<IPlatformServices>().OpenUrl(url);
            }

            /// <summary>
            /// true selects the PDF.js player path; false selects the other offline document viewer
            /// path.
            /// </summary>
            [JavascriptInterface]
            [Export]
            public string offlineDocumentPlayerPath(bool pdfJsPlayer)
            {
                return pdfJsPlayer ? Paths.getOfflinePDFJsPlayerPath() : Paths.getOfflineBoxViewerPath();
            }

            [JavascriptInterface]
            [Export]
            public string contentURLForModule(string lo, string lores, string res)
            {
                if(isDownloaded)
                {
                    string path = dataHandler.getOfflineVideoPath(lo, lores, res);
                    return "file://" + path;
                }

                return string.Empty;

            }

            /// <summary>
            /// Same handling as lrsPOSTData, but with a multi-character delimiter, which
            /// handlePlayerCall splits with Regex.Split.
            /// </summary>
            [JavascriptInterface]
            [Export]
            public string lrsNewPostForAndroid(string url, string args)
            {
                return handlePlayerCall(url, args, "__retimiled_prime__");
            }

            /// <summary>
            /// Uses a single pipe. As a regex, "|" would match empty strings, so handlePlayerCall
            /// splits single characters with string.Split instead.
            /// </summary>
            [JavascriptInterface]
            [Export]
            public string lrsPOSTData(string url, string args)
            {
                return handlePlayerCall(url, args, "|");
            }

            /// <summary>
            /// Parses args as delimited key=value pairs (type, url, data, contentType). It then
            /// forwards the request to the server or, offline, stores the data and queues it. Pairs
            /// are handled in order, so type must come before url for an offline note POST to get
            /// its id. url must come before data for the loId and loResourceId extraction to see
            /// it. Returns the server reply, a rewritten note body, or an empty string.
            /// </summary>
            string handlePlayerCall(string url, string args, string delimiter)
            {
                string[] SplitString;
                if (delimiter.Length == 1)
                {
                    SplitString = args.Split(delimiter.ToCharArray());
                }
                else
                {
                    SplitString = Regex.Split(args, delimiter);
                }

                String urlStr = string.Empty;
                String dataFilename = string.Empty;
                String contentType = string.Empty;
                String postData = string.Empty;
                String response = string.Empty;
                String httpMethod = string.Empty;

                String noteId = string.Empty;

                // Checked once per call. The same value decides URL rewriting, storage and sending
                // below.
                bool isOnline = DependencyService.Get<IPlatformServices>().CheckNetworkConnection();

                var loId = "";
                var loResId = "";


                // Any call whose url argument contains /note is reported for tracking, tagged with
                // the current online state.
                if (url.Contains("/note"))
                {
                    DependencyService.Get<IPlatformServices>().trackAction("NotedAdded", isOnline? "InOnlineMode" : "InOfflineMode");
                }

                for (int i = 0; i < SplitString.Length; i++)
                {
                    string param = SplitString[i];

                    String paramKey = "";
                    String paramValue = "";

                    // Splits at the first '=', so values may contain '='. Pieces without '=' keep
                    // an empty key and are skipped.
                    int pos = param.IndexOf('=');
                    if (pos != -1)
                    {
                        paramKey = param.Substring(0, pos);
                        paramValue = param.Substring(pos + 1);
                    }

                    if (paramKey.Length > 0)
                    {
                        if (String.Compare(paramKey, "type", StringComparison.Ordinal) == 0)
                        {
                            httpMethod = paramValue;
                        }
                        else if (String.Compare(paramKey, "url", StringComparison.Ordinal) == 0)
                        {
                            if (isOnline)
                            {
                                // Removes the server host followed by // and then by /, turning an
                                // absolute address into a relative path. The host string is used
                                // as the regex pattern.
                                urlStr = Regex.Replace(paramValue, Paths.getBLServerHostName() + "//", "");
                                urlStr = Regex.Replace(urlStr, Paths.getBLServerHostName() + "/", "");
                            } else
                            {
                                urlStr = paramValue;

                                if (urlStr.Contains("/note") && httpMethod.Equals("POST"))
                                {
                                    // Gives an offline note a random id from offlineNoteID:0 to
                                    // offlineNoteID:9999 and appends it to the URL. For example,
                                    // .../note becomes .../note/offlineNoteID:42.
                                    noteId = "offlineNoteID:" + random.Next(10000);
                                    urlStr = urlStr + "/" + noteId;
                                }
                            }
                        }
                        else if (String.Compare(paramKey, "data", StringComparison.Ordinal) == 0)
                        {
                            postData = paramValue;

                            var length = postData.Length;
                            // Only bodies longer than five characters are scanned for statements.
                            if (length > 5)
                            {
                                // Drops the first two characters and the last one, then splits
                                // between objects. For example, [{a},{b}] gives the pieces a and
                                // b}.
                                String[] arryInternal = Regex.Split(postData.Substring(2, length - 3), "},{");
                                string timestamp = "";
                                var indexLoId = urlStr.IndexOf("loId");
                                var indexLoResourceId = urlStr.IndexOf("loResourceId");

                                bool completed = false;

                                try
                                {

                                    // For ?loId=A1&loResourceId=R9, the first substring starts
                                    // after loId= and stops before the &, giving A1. Adding 13
                                    // skips loResourceId= (12 letters plus '='), giving R9. Any
                                    // exception leaves both ids empty.
                                    if (indexLoId != -1 && indexLoResourceId != -1)
                                    {
                                        // 4 denotes length of "loId"
                                        loId = urlStr.Substring(indexLoId + 4 + 1, indexLoResourceId - indexLoId - 4 - 1 - 1);
                                        loResId = urlStr.Substring(indexLoResourceId + 13);
                                    }

                                }
                                catch (Exception)
                                {
                                    loId = "";
                                    loResId = "";
                                }

                                // Each statement is checked for the completed and passed verbs.
                                // Ids and timestamp carry over from one statement to the next.
                                foreach (string item in arryInternal)
                                {

                                    // A completed statement is split on commas, so the timestamp
                                    // and result fragments are recognised only when each sits in a
                                    // single piece.
                                    if (item.Contains("\"verb\":{\"id\":\"completed\"}"))
                                    {
                                        string[] arryIndivisualNode = item.Split(',');

                                        if(indexLoId != -1 && indexLoResourceId != -1)
                                        {
                                            // 4 denotes length of "loId"
                                            loId = urlStr.Substring(indexLoId + 4 + 1, indexLoResourceId - indexLoId - 4 - 1 - 1);
                                            loResId = urlStr.Substring(indexLoResourceId + 13);
                                        }

                                        foreach (String item1 in arryIndivisualNode)
                                        {
                                            if (item1.StartsWith("\"timestamp\""))
                                            {
                                                int startIndex = "\"timestamp\":".Length;
                                                var time = item1.Substring(startIndex);
                                                // time still has its surrounding quotes.
                                                // Substring(1, Length - 2) keeps only the text
                                                // between them.
                                                timestamp = time.Substring(1, time.Length - 2);
                                                var val = Convert.ToDateTime(timestamp);
                                            }

                                            if (item1.StartsWith("\"result\""))
                                            {
                                                int startIndex = "\"result\":".Length;
                                                // Sets completed only when the exact text
                                                // {"completed":true} appears within the result
                                                // piece.
                                                if (item1.Substring(startIndex).Contains("{\"completed\":true}"))
                                                {
                                                    completed = true;
                                                }
                                            }
                                        }

                                        // Completion is recorded locally only for downloaded
                                        // content whose result is marked completed.
                                        if (isDownloaded && completed)
                                        {
                                            Helper.Instance.updateModuleCompletion(loId, loResId, timestamp);
                                        }
                                    }

                                    // Passed needs no result check. It uses whatever ids and
                                    // timestamp are set at this point, which may be empty.
                                    if(item.Contains("\"verb\":{\"id\":\"passed\"}") && isDownloaded)
                                    {
                                        Helper.Instance.updateModulePass(loId, loResId, timestamp);
                                    }
                                }
                            }

                            // Offline, the data is written to a numbered cache file so the queued
                            // request can send it later.
                            if (!isOnline)
                            {
                                if (urlStr.Contains("/note"))
                                {
                                    // For PATCH, an id containing offlineNoteID is cleared. The
                                    // re-serialized body becomes both the stored data and the
                                    // reply to the page.
                                    if (httpMethod.Equals("PATCH"))
                                    {
                                        try
                                        {
                                            JObject data = JObject.Parse(paramValue);

                                            if (data["data"]["id"].ToString().Contains("offlineNoteID"))
                                            {
                                                data["data"]["id"] = null;
                                            }

                                            paramValue = data.ToString();
                                            response = paramValue;

                                        }
                                        catch (Exception)
                                        {

                                        }
                                    }
                                    else if (httpMethod.Equals("POST"))
                                    {
                                        // For POST, the generated note id is placed in data.id in
                                        // the reply only. The stored file keeps the original body.
                                        try
                                        {
                                            JObject data = JObject.Parse(paramValue);

                                            data["data"]["id"] = noteId;

                                            response = data.ToString();
                                        }
                                        catch (Exception)
                                        {

                                        }
                                    }
                                }

                                // If the file cannot be written, the call returns an empty string
                                // at once and nothing is queued.
                                var fileName = FilePath.getNextCachedLRSStatesFileName();
                                try
                                {
                                    File.WriteAllText(fileName, paramValue);
                                }
                                catch (Exception ex)
                                {
                                    //unable to save to disk...
                                    return String.Empty;
                                }

                                dataFilename = fileName;
                            }
                        }
                        else if (String.Compare(paramKey, "dataType", StringComparison.Ordinal) != 0)
                        {
                            if (String.Compare(paramKey, "contentType", StringComparison.Ordinal) == 0)
                            {
                                contentType = paramValue;
                            }
                        }
                    }
                }

                // Online, only POST, PATCH and DELETE are sent. Any other method leaves response
                // empty.
                if (isOnline)
                {
                    Func<Task<HttpResponseMessage>> fetchFunc = null;
                    switch (httpMethod)
                    {
                        case "POST":
                            // Partial fixes urlStr and postData, leaving a parameterless function
                            // that DataStore invokes.
                            fetchFunc = new Func<string, string, Task<HttpResponseMessage>>(FetchFunctions.PostDataFromPlayer).Partial(urlStr).Partial(postData);
                            break;
                        case "PATCH":
                            fetchFunc = new Func<string, string, Task<HttpResponseMessage>>(FetchFunctions.PatchDataFromPlayer).Partial(urlStr).Partial(postData);
                            break;
                        case "DELETE":
                            fetchFunc = new Func<string, Task<HttpResponseMessage>>(FetchFunctions.DeleteDataFromPlayer).Partial(urlStr);
                            break;
                    }

                    if (fetchFunc != null)
                    {
                        // Runs on the thread pool and blocks the calling bridge thread until the
                        // server answers.
                        var responseTask = Task.Run(async () =>
                        {
                            return await DataStore.Instance.GetResponseForPlayerFromServer(fetchFunc);
                        });
                        responseTask.Wait();

                        response = responseTask.Result;
                    }
                }
                else
                {
                    // Queues the url, data file name, content type and method for later sending.
                    // dataFilename is empty when no data pair was given.
                    DataStore.Instance.SaveLRSPost(Tuple.Create(urlStr, dataFilename, contentType, httpMethod));
                    if(isDownloaded)
                    {
                        // For downloaded content, the request is also applied to the local offline
                        // data, and the call waits for it to finish.
                        if(Helper.Instance.shouldUpdateOfflineData(loId, loResId))
                        {
                            Task.Run(async () => {
                                await DataStore.Instance.UpdateOfflineData(urlStr, postData, httpMethod);
                            }).Wait();
                        }
                    }
                }

                return response;
            }
        }

        /// <summary>
        /// Passes every callback to the base class except geolocation prompts.
        /// </summary>
        class MyWebChromeClient : WebChromeClient
        {
            public MyWebChromeClient()
            {
            }

            public override bool OnJsPrompt(Android.Webkit.WebView view, String url, String message, String defaultValue, JsPromptResult result)
            {
                return base.OnJsPrompt(view, url, message, defaultValue, result);
            }

            public override void OnCloseWindow(Android.Webkit.WebView window)
            {
                base.OnCloseWindow(window);
            }

            public override bool OnConsoleMessage(ConsoleMessage consoleMessage)
            {
                return base.OnConsoleMessage(consoleMessage);
            }

            public override bool OnJsBeforeUnload(Android.Webkit.WebView view, string url, string message, JsResult result)
            {
                return base.OnJsBeforeUnload(view, url, message, result);
            }

            public override bool OnJsAlert(Android.Webkit.WebView view, string url, string message, JsResult result)
            {
                return base.OnJsAlert(view, url, message, result);
            }

            public override void OnGeolocationPermissionsShowPrompt(string origin, GeolocationPermissions.ICallback callback)
            {

                // If the app already has location permission, the origin is allowed without
                // keeping the choice (retain is false).
                if (Helper.Instance.CheckLocationPermission())
                {
                    callback.Invoke(origin, true, false);
                }
                else
                {
                    base.OnGeolocationPermissionsShowPrompt(origin, callback);
                }
            }
        }

        /// <summary>
        /// Tracks whether a page has finished loading and intercepts every resource request. It
        /// serves offline and local answers before letting other requests reach the network.
        /// </summary>
        class WebClient : WebViewClient
        {
            WebViewRenderer _renderer;
            Context _context;
            /// <summary>
            /// Set by the OnReceivedError overloads; starts as Success.
            /// </summary>
            WebNavigationResult _navigationResult = WebNavigationResult.Success;
            IPlatformServices platfromServices;
            OfflineDataHandler dataHandler;
            /// <summary>
            /// Stays false until the first page other than the asset root finishes. Until then,
            /// navigation stays inside the view.
            /// </summary>
            bool pageLoaded;

            public WebClient(WebViewRenderer renderer, OfflineDataHandler dtHandler)
            {
                if (renderer == null)
                {
                    throw new ArgumentNullException("renderer");
                }

                _renderer = renderer;
                _context = renderer.Context;
                platfromServices = DependencyService.Get<IPlatformServices>();
                dataHandler = dtHandler;
            }

            public override void OnPageFinished(Android.Webkit.WebView view, string url)
            {
                // Ignores callbacks once the element is gone, and for the asset root, which does
                // not count as a loaded page.
                if (_renderer.Element == null || url == "file:///android_asset/")
                {
                    return;
                }

                // Finishing about:blank sends a RefreshData message to subscribers before the page
                // is marked loaded.
                if(url == "about:blank")
                {
                    //Completed courses screen
                    MessagingCenter.Send<string>("", "RefreshData");     
                }

                pageLoaded = true;
                base.OnPageFinished(view, url);
            }

            public override bool ShouldOverrideUrlLoading (Android.Webkit.WebView view, IWebResourceRequest request)
            {
                if(DependencyService.Get<IPlatformServices>().CheckNetworkConnection() && Authorize.Instance.isAuthorized() && pageLoaded && request.Url.ToString().Contains("&redirectURL=")) {
                    //make popop alert
                    Task.Run(async ()=> {
						// The alert must run on the main thread. The method returns true at once,
						// so the WebView does not navigate while the user decides.
						Device.BeginInvokeOnMainThread(async () => {
                            if (await DependencyService.Get<IPlatformServices>().ShowAlertWithReturnStatus(Strings.RedirectUrlAlertTitle, Strings.RedirectUrlAlertMessage, Strings.Yes, Strings.No))
                            {
                                // Takes the text after the first marker. For example,
                                // p&redirectURL=q opens q.
                                var actualRedirectUrl = request.Url.ToString().Split("&redirectURL=")[1];
                                DependencyService.Get<IPlatformServices>().OpenUrl(actualRedirectUrl);
                            }
                        });
					});
                    return true;
                }

                // Non-file URLs go to the platform browser. When offline, the redirect check above
                // is skipped, so those URLs also end up here.
                if (Authorize.Instance.isAuthorized() && pageLoaded && !request.Url.ToString().StartsWith("file://"))
                {
                    DependencyService.Get<IPlatformServices>().OpenUrl(request.Url.ToString());
                    return true;
                }
                else
                {
                    return base.ShouldOverrideUrlLoading(view, request);
                }
             }

            [System.Obsolete]
            public override void OnReceivedError(Android.Webkit.WebView view, ClientError errorCode, string description, string failingUrl)
            {
                // Any error marks the navigation as failed, and a timeout is recorded as its own
                // result.
                _navigationResult = WebNavigationResult.Failure;

                if (errorCode == ClientError.Timeout)
                {
                    _navigationResult = WebNavigationResult.Timeout;
                }

                base.OnReceivedError(view, errorCode, description, failingUrl);
            }

            /// <summary>
            /// The overload that reports a request records the result the same way.
            /// </summary>
            public override void OnReceivedError(Android.Webkit.WebView view, IWebResourceRequest request, WebResourceError error)
            {
                _navigationResult = WebNavigationResult.Failure;

                if (error.ErrorCode == ClientError.Timeout)
                {
                    _navigationResult = WebNavigationResult.Timeout;
                }

                base.OnReceivedError(view, request, error);
            }

            public override void OnLoadResource (Android.Webkit.WebView view, string url)
            {
                base.OnLoadResource(view, url);
            }

            /// <summary>
            /// WebView calls this off the UI thread for each request, so the blocking waits below
            /// stall the loading thread, not the UI. Checks run in order: redirect alert, local
            /// answers for user info, online status and canStart, then downloaded and file
            /// handling, then the network.
            /// </summary>
            public override WebResourceResponse ShouldInterceptRequest(Android.Webkit.WebView view, IWebResourceRequest request)
            {
                bool isOnline = DependencyService.Get<IPlatformServices>().CheckNetworkConnection();

                // Unlike ShouldOverrideUrlLoading, the alert does not stop the request, which
                // continues through the checks below.
                if (isOnline && Authorize.Instance.isAuthorized() && pageLoaded && request.Url.ToString().Contains("&redirectURL="))
                {
                    //make popop alert
                    Task.Run(async () => {
                        Device.BeginInvokeOnMainThread(async () => {
                            if (await DependencyService.Get<IPlatformServices>().ShowAlertWithReturnStatus(Strings.RedirectUrlAlertTitle, Strings.RedirectUrlAlertMessage, Strings.Yes, Strings.No))
                            {
                                var actualRedirectUrl = request.Url.ToString().Split("&redirectURL=")[1];
                                DependencyService.Get<IPlatformServices>().OpenUrl(actualRedirectUrl);
                            }
                        });
                    });
                }

                String currentUrlStr = request.Url.ToString();

                // Requests whose URL contains chunk-vendors are held for four seconds before being
                // handled.
                if(currentUrlStr.Contains("chunk-vendors"))
                {
                    Thread.Sleep(4000);
                }

                if (!isOnline)
                {
                    // Offline, the access token is removed from the URL before any of the
                    // comparisons below.
                    currentUrlStr = Helper.Instance.RemoveAccessToken(currentUrlStr);
                }

                // User info is answered from the cache: always when offline, and online only when
                // the cached body has no meta error. Otherwise the request continues below.
                if(currentUrlStr.Contains(Helper.Instance.USER_INFO_WITH_ACCOUNT))
                {
                    var response = "";
                    var task = Task.Run(async () => {
                        return await DataStore.Instance.GetFromCache(Paths.getBLServerHostName() + "/" +Helper.Instance.USER_INFO_WITH_ACCOUNT, "");
                    });
                    task.Wait();
                    response = task.Result;

                    if(response != null)
                    {
                        if(!isOnline || !Helper.Instance.ContainsMetaError(response))
                        {
                            // Construct response with headers
                            Dictionary<string, string> responseHeaders = new Dictionary<string, string>
                            {
                                { "Content-Type", "application/vnd.api+json;charset=UTF-8" },
                                { "Access-Control-Allow-Origin", Paths.getContentServerHostName()},
                                { "Access-Control-Allow-Methods" , "GET, POST, DELETE, PUT, OPTIONS, PATCH"},
                                { "Access-Control-Max-Age" , "86400"},
                                { "Access-Control-Allow-Credentials" , "true"},
                                {  "Access-Control-Allow-Headers" , "accept , X-acap-caller-role,Keep-Alive,User-Agent,X-Requested-With,If-Modified-Since,Cache-Control,Content-Type, x-experience-api-version, Authorization, X-CSRF-TOKEN, X-HTTP-Method-Override"}
                            };

                            // The CORS headers name the content server as the allowed origin and
                            // permit credentials, so the player page can read this reply.
                            return new WebResourceResponse("application/json", "UTF-8", 200, "Successful", responseHeaders, new MemoryStream(Encoding.UTF8.GetBytes(response)));
                        }
                    }
                }

                // Answers the page's connectivity query locally, with a bare JSON true or false.
                if (currentUrlStr.EndsWith("device/isDeviceOnline"))
                {
                    return new WebResourceResponse("application/json", "UTF-8", new MemoryStream(Encoding.UTF8.GetBytes(isOnline ? "true" : "false")));
                }
                else if(currentUrlStr.EndsWith("canStart") || currentUrlStr.Contains("canStart?"))
                {
                    // Offline, canStart always reports true with an empty reason and the current
                    // UTC time in ISO 8601 format with milliseconds. Online, the request continues
                    // to the server.
                    if(!isOnline)
                    {
                        // Construct response with headers
                        Dictionary<string, string> responseHeaders = new Dictionary<string, string>
                        {
                            { "Content-Type", "application/vnd.api+json;charset=UTF-8" },
                            { "Access-Control-Allow-Origin", Paths.getContentServerHostName()},
                            { "Access-Control-Allow-Methods" , "GET, POST, DELETE, PUT, OPTIONS, PATCH"},
                            { "Access-Control-Max-Age" , "86400"},
                            { "Access-Control-Allow-Credentials" , "true"},
                            {  "Access-Control-Allow-Headers" , "accept , X-acap-caller-role,Keep-Alive,User-Agent,X-Requested-With,If-Modified-Since,Cache-Control,Content-Type, x-experience-api-version, Authorization, X-CSRF-TOKEN, X-HTTP-Method-Override"}
                        };


                          return new WebResourceResponse("application/json", "UTF-8", 200, "OK", responseHeaders, new MemoryStream(Encoding.UTF8.GetBytes("{\"canStart\": true,\"reason\": \"\",\"currentSysTime\": \"" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + "\"}")));
                    }
                }

                // Recomputed for each request from the currently stored id, unlike the bridge's
                // value, which is fixed when it is built.
                var result = false;
                var taskTwo = Task.Run(async () => {
                    return await DataStore.Instance.GetDownloadCount(Helper.Instance.getCurrentRunningOfflineLOId() + "_downloaded");
                });
                taskTwo.Wait();

                result = taskTwo.Result > 0;

                
                // A non-zero value marks a request that OfflineDataHandler can serve. The values 1
                // and 2 also allow the local file to be read directly below.
                var shouldHandleOffline = dataHandler.ShouldHandleOffline(request.Url.Host, currentUrlStr);

                currentUrlStr = Paths.ConvertOnlinePlayerToLocalPlayerCall(currentUrlStr);
                
                // Downloaded content, local files and offline-handled requests are answered here.
                // Everything else goes to the network at the end.
                if (result || currentUrlStr.StartsWith("file://") || shouldHandleOffline != 0)
                {

                    if (currentUrlStr.Contains("&eurl&"))
                    {
                        try
                        {
                            // Replaces the bare &eurl& marker with &eurl=<online player
                            // directory>?device=true&. For example, a&eurl&b becomes
                            // a&eurl=D?device=true&b for directory D. The reply from that URL is
                            // streamed back, and any failure falls back to the normal request.
                            var eUrlKey = Paths.getOnlinePlayerDirectory() + "?device=true";

                            var first = currentUrlStr.Substring(0, currentUrlStr.IndexOf("&eurl&"));
                            var second = currentUrlStr.Substring(currentUrlStr.IndexOf("&eurl&") + "&eurl&".Length);

                            var connection = new Java.Net.URL(first + "&eurl=" + eUrlKey + "&" + second).OpenConnection();

                            return new WebResourceResponse("application/x-www-form-urlencoded", connection.GetHeaderField("encoding"), connection.InputStream);
                        }
                        catch (Exception ex)
                        {
                            return base.ShouldInterceptRequest(view, request);
                        }
                    }

                    if (!isOnline)
                    {
                        // Offline, ping and cookie calls get a plain done reply.
                        if (currentUrlStr.EndsWith("/ping") || currentUrlStr.EndsWith("/cookie"))
                        {
                            return new WebResourceResponse("application/json", "UTF-8", new MemoryStream(Encoding.UTF8.GetBytes("done")));
                        }
                    }

                    // Offline reset of downloaded content: the reset is computed locally, its
                    // result is cached, and the call is queued as a GET so it reaches the server
                    // later.
                    if(result && !isOnline && currentUrlStr.Contains("/moduleReset?"))
                    {
                        string loId = "", loResId = "";
                        bool qpReset = false, close = false;
                        long quizPlayerStartedTime = 0;

                        // Reads the query pairs. Every pair is expected in key=value form, and
                        // unknown keys are ignored.
                        var reqKeys = currentUrlStr.Split('?')[1].Split('&');

                        foreach (var key in reqKeys)
                        {
                            var reqKey = key.Split('=')[0];
                            var reqVal = key.Split('=')[1];

                            switch(reqKey)
                            {
                                case "loId":
                                    loId = reqVal;
                                    break;
                                case "loResourceId":
                                    loResId = reqVal;
                                    break;
                                case "i_qp_reset":
                                    qpReset = reqVal.Equals("true");
                                    break;
                                case "i_qp_started_time":
                                    quizPlayerStartedTime = Convert.ToInt64(reqVal);
                                    break;
                                case "close":
                                    close = reqVal.Equals("true");
                                    break;

                            }
                        }

                        var status = 200;
                        // Blocks on handleModuleReset with the parsed values to get the body
                        // returned to the page.
                        var body = status.Equals("204") ? "done" : Helper.Instance.handleModuleReset(loId, loResId, qpReset, quizPlayerStartedTime, close).Result;

                        // Do the actual post to server.
                        var urlStr = currentUrlStr;
                        var fileName = FilePath.getNextCachedLRSStatesFileName();
                        try
                        {
                            // If writing fails, the body is still returned but nothing is queued.
                            File.WriteAllText(fileName, body);
                        }
                        catch (Exception ex)
                        {
                            //unable to save to disk...
                            return new WebResourceResponse("application/json", "UTF-8", new MemoryStream(Encoding.UTF8.GetBytes(body)));
                        }

                        var dataFilename = fileName;
                        var contentType = "text/plain; charset=utf-8";
                        var httpMethod = "GET";

                        // Queued in the same form as bridge posts, with GET as the method and the
                        // reset body as its data file.
                        DataStore.Instance.SaveLRSPost(Tuple.Create(urlStr, dataFilename, contentType, httpMethod));

                        return new WebResourceResponse("application/json", "UTF-8", new MemoryStream(Encoding.UTF8.GetBytes(body)));

                    }

                    // Blocks on the offline handler, passing the rewritten URL.
                    var response = dataHandler.handleRequest(request.Method, new System.Uri(currentUrlStr), true).Result;

                    // With no offline answer while connected, the WebView fetches the resource
                    // itself.
                    if(response == null && DependencyService.Get<IPlatformServices>().CheckNetworkConnection())
                    {
                        return base.ShouldInterceptRequest(view, request);
                    }

                    if (shouldHandleOffline != 0)
                    {
                        // A None result for values 1 or 2 is served straight from disk with the
                        // handler's MIME type. A missing or unreadable file falls back to the
                        // normal request.
                        if((response != null && response.Response == OfflineResponse.ResponseType.None) || (response != null && response.Response == OfflineResponse.ResponseType.None))
                        {
                            //only allow offline bundles
                            if (shouldHandleOffline == 1 || shouldHandleOffline == 2)
                            {
                                try
                                {
                                    // The local page's address keeps the online call's query; the file is read without it.
                                    byte[] data = File.ReadAllBytes(currentUrlStr.Substring("file://".Length-1).Split('?')[0]);
                                    if (data != null)
                                    {
                                        return new WebResourceResponse(response.MimeType, "UTF-8", new MemoryStream(data));
                                    }
                                    else
                                    {
                                        return base.ShouldInterceptRequest(view, request);
                                    }
                                }
                                catch (Exception exception)
                                {
                                    return base.ShouldInterceptRequest(view, request);
                                }
                            }
                        }
                    }

                    // Failure, None and Unknown go to the network. Stream and string results are
                    // returned with the handler's MIME type. A null response matches no case.
                    switch (response?.Response)
                    {
                        case OfflineResponse.ResponseType.Failure:
                            return base.ShouldInterceptRequest(view, request);
                        case OfflineResponse.ResponseType.None:
                            return base.ShouldInterceptRequest(view, request);
                        case OfflineResponse.ResponseType.RawDataStream:
                            return new WebResourceResponse(response.MimeType, "UTF-8", response.Data);
                        case OfflineResponse.ResponseType.String:
                            return new WebResourceResponse(response.MimeType, "UTF-8", new MemoryStream(Encoding.UTF8.GetBytes(response.DataStr)));
                        case OfflineResponse.ResponseType.Unknown:
                            return base.ShouldInterceptRequest(view, request);
                    }

                    // Reached for a null response or an unlisted type, so the page receives an
                    // empty JSON object.
                    return new WebResourceResponse("application/json", "UTF-8", new MemoryStream(Encoding.UTF8.GetBytes("{}")));
                }

                // Requests outside downloaded, local and offline-handled content load normally.
                return base.ShouldInterceptRequest(view, request);
            }

            /// <summary>
            /// Drops the renderer reference on explicit disposal so this client no longer holds it.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);

                if (disposing)
                {
                    _renderer = null;
                }
            }
        }
    }
}
