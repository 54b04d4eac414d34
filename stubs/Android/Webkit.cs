/*
 * Stand-in for Android.Webkit of Mono.Android: a web view that keeps its settings, clients,
 * script interfaces and the URLs it was asked to load (a device may load them through the hook
 * WebView.PageLoader), cookies kept per URL, and the mime type table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Android.Content;
using Android.Views;

namespace Android.Webkit
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavascriptInterfaceAttribute : Attribute
    {
    }

    public class WebSettings : Java.Lang.Object
    {
        public bool JavaScriptEnabled { get; set; }
        public bool DomStorageEnabled { get; set; }
        public bool PluginsEnabled { get; set; }
        public bool AllowFileAccess { get; set; } = true;
        public bool AllowFileAccessFromFileURLs { get; set; }
        public bool AllowUniversalAccessFromFileURLs { get; set; }
        public bool BuiltInZoomControls { get; set; }
        public bool AppCacheEnabled { get; private set; }
        public PluginState Plugins { get; private set; }

        public void SetPluginState(PluginState state)
        {
            Plugins = state;
        }

        public void SetAppCacheEnabled(bool flag)
        {
            AppCacheEnabled = flag;
        }

        public enum PluginState
        {
            On,
            Off = 2
        }
    }

    /// <summary>
    /// A web view. LoadUrl keeps the URL; when the device has set PageLoader, it loads the page
    /// (and calls the clients as a browser would).
    /// </summary>
    public class WebView : Android.Widget.FrameLayout
    {
        readonly Dictionary<string, Java.Lang.Object> interfaces = new Dictionary<string, Java.Lang.Object>();

        public WebView(Context context) : base(context)
        {
        }

        /// <summary>Loads a page for a web view (set by the device).</summary>
        public static Action<WebView, string> PageLoader { get; set; }

        public WebSettings Settings { get; } = new WebSettings();

        public WebViewClient WebViewClient { get; private set; }

        public WebChromeClient WebChromeClient { get; private set; }

        public string Url { get; private set; }

        public IReadOnlyDictionary<string, Java.Lang.Object> JavascriptInterfaces => interfaces;

        public bool CacheCleared { get; private set; }

        public void SetWebViewClient(WebViewClient client)
        {
            WebViewClient = client;
        }

        public void SetWebChromeClient(WebChromeClient client)
        {
            WebChromeClient = client;
        }

        public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName)
        {
            interfaces[interfaceName] = obj;
        }

        public void LoadUrl(string url)
        {
            Url = url;
            PageLoader?.Invoke(this, url);
        }

        public void ClearCache(bool includeDiskFiles)
        {
            // This only records the call: includeDiskFiles is ignored and nothing is emptied.
            // Android clears the web view's resource cache.
            CacheCleared = true;
        }
    }

    public interface IWebResourceRequest : Android.Runtime.IJavaObject
    {
        Android.Net.Uri Url { get; }
        string Method { get; }
    }

    /// <summary>A request a page makes, for the client's callbacks.</summary>
    public class WebResourceRequest : Java.Lang.Object, IWebResourceRequest
    {
        public WebResourceRequest(string url, string method = "GET", bool isForMainFrame = true)
        {
            Url = Android.Net.Uri.Parse(url);
            Method = method;
            IsForMainFrame = isForMainFrame;
        }

        public Android.Net.Uri Url { get; }
        public string Method { get; }
        public bool IsForMainFrame { get; }
    }

    public class WebResourceResponse : Java.Lang.Object
    {
        public WebResourceResponse(string mimeType, string encoding, Stream data)
        {
            MimeType = mimeType;
            Encoding = encoding;
            Data = data;
        }

        public WebResourceResponse(string mimeType, string encoding, int statusCode, string reasonPhrase, IDictionary<string, string> responseHeaders, Stream data)
            : this(mimeType, encoding, data)
        {
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            ResponseHeaders = responseHeaders;
        }

        public int StatusCode { get; } = 200;
        public string ReasonPhrase { get; } = "OK";
        public IDictionary<string, string> ResponseHeaders { get; }
        public string MimeType { get; }
        public string Encoding { get; }
        public Stream Data { get; }
    }

    public enum ClientError
    {
        Timeout = -8
    }

    public class WebResourceError : Java.Lang.Object
    {
        public WebResourceError(ClientError errorCode, string description)
        {
            ErrorCode = errorCode;
            Description = description;
        }

        public ClientError ErrorCode { get; }
        public string Description { get; }
    }

    /// <summary>The page callbacks; each does what Android's default does.</summary>
    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            return false;
        }

        public virtual void OnPageFinished(WebView view, string url)
        {
        }

        public virtual void OnLoadResource(WebView view, string url)
        {
        }

        public virtual WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request)
        {
            return null;
        }

        public virtual void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl)
        {
        }

        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
        }
    }

    public class JsResult : Java.Lang.Object
    {
    }

    public class JsPromptResult : JsResult
    {
    }

    public class ConsoleMessage : Java.Lang.Object
    {
        public ConsoleMessage(string message, string sourceId, int lineNumber)
        {
            Text = message;
            SourceId = sourceId;
            LineNumber = lineNumber;
        }

        public string Text { get; }
        public string SourceId { get; }
        public int LineNumber { get; }
    }

    public static class GeolocationPermissions
    {
        public interface ICallback : Android.Runtime.IJavaObject
        {
            void Invoke(string origin, bool allow, bool retain);
        }
    }

    /// <summary>The browser-side callbacks; each does what Android's default does (nothing handled).</summary>
    public class WebChromeClient : Java.Lang.Object
    {
        public virtual bool OnJsAlert(WebView view, string url, string message, JsResult result)
        {
            return false;
        }

        public virtual bool OnJsPrompt(WebView view, string url, string message, string defaultValue, JsPromptResult result)
        {
            return false;
        }

        public virtual bool OnJsBeforeUnload(WebView view, string url, string message, JsResult result)
        {
            return false;
        }

        public virtual void OnCloseWindow(WebView window)
        {
        }

        public virtual bool OnConsoleMessage(ConsoleMessage consoleMessage)
        {
            return false;
        }

        public virtual void OnGeolocationPermissionsShowPrompt(string origin, GeolocationPermissions.ICallback callback)
        {
        }
    }

    /// <summary>Cookies kept per URL, as "name=value" strings.</summary>
    public class CookieManager : Java.Lang.Object
    {
        readonly Dictionary<string, Dictionary<string, string>> cookies = new Dictionary<string, Dictionary<string, string>>();

        public static CookieManager Instance { get; } = new CookieManager();

        public bool AcceptCookie { get; private set; } = true;

        public void SetAcceptCookie(bool accept)
        {
            AcceptCookie = accept;
        }

        public void SetAcceptThirdPartyCookies(WebView webview, bool accept)
        {
            // One flag here covers every web view, and the webview argument is ignored. Android
            // keeps this setting per web view.
            ThirdPartyAccepted = accept;
        }

        public bool ThirdPartyAccepted { get; private set; }

        static string HostOf(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : url;
        }

        public void SetCookie(string url, string value)
        {
            // Only the first name=value pair is kept, under the URL's host. Attributes such as
            // path, domain and expiry are dropped, while Android's cookie manager applies them.
            var pair = value.Split(';')[0];
            var equals = pair.IndexOf('=');
            var name = equals < 0 ? pair.Trim() : pair.Substring(0, equals).Trim();
            lock (cookies)
            {
                if (!cookies.TryGetValue(HostOf(url), out var set))
                {
                    cookies[HostOf(url)] = set = new Dictionary<string, string>();
                }
                set[name] = pair.Trim();
            }
        }

        public void RemoveAllCookie()
        {
            lock (cookies)
            {
                cookies.Clear();
            }
        }

        /// <summary>Cookies are kept in memory only: there is nothing to write.</summary>
        public void Flush()
        {
            Flushed = true;
        }

        public bool Flushed { get; private set; }
    }

    public class CookieSyncManager : Java.Lang.Object
    {
        public static CookieSyncManager CreateInstance(Context context)
        {
            // Each call returns a new object here. Android returns one shared instance.
            return new CookieSyncManager();
        }
    }

    /// <summary>Mime types by file extension, for the common kinds.</summary>
    public class MimeTypeMap : Java.Lang.Object
    {
        static readonly Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["jpg"] = "image/jpeg", ["jpeg"] = "image/jpeg", ["png"] = "image/png", ["gif"] = "image/gif",
            ["bmp"] = "image/bmp", ["webp"] = "image/webp", ["mp4"] = "video/mp4", ["mov"] = "video/quicktime",
            ["3gp"] = "video/3gpp", ["webm"] = "video/webm", ["mp3"] = "audio/mpeg", ["m4a"] = "audio/mp4",
            ["wav"] = "audio/x-wav", ["aac"] = "audio/aac", ["pdf"] = "application/pdf", ["txt"] = "text/plain",
            ["html"] = "text/html", ["htm"] = "text/html", ["zip"] = "application/zip",
            ["doc"] = "application/msword", ["docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ["ppt"] = "application/vnd.ms-powerpoint", ["pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            ["xls"] = "application/vnd.ms-excel", ["xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
        };

        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        public string GetMimeTypeFromExtension(string extension)
        {
            return extension != null && types.TryGetValue(extension, out var type) ? type : null;
        }

        public static string GetFileExtensionFromUrl(string url)
        {
            var path = (url ?? "").Split('?', '#')[0];
            var dot = path.LastIndexOf('.');
            return dot < 0 || dot < path.LastIndexOf('/') ? "" : path.Substring(dot + 1);
        }
    }
}
