/*
 * Shows the URL passed in the "url" intent extra in a WebView, and closes at once when the extra
 * is missing or empty. A value that contains ".pdf" and starts with "/" is treated as a local
 * file. For that case, file access is enabled and the page at Paths.getOfflinePDFJsPlayerPath
 * opens with the file URL as its file parameter.
 */
using Android.App;
using Android.OS;
using Android.Widget;
using Android.Webkit;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using CaptivatePrime.Droid;
using CaptivatePrime.Utils;
using CaptivatePrime.Resources;

namespace CaptivatePrime.Droid
{
    [Activity]
    public class WebViewActivity : Activity
    {
        /// <summary>
        /// Must match the extra key that SharePageRenderer.PostUrlClicked sets.
        /// </summary>
        private static string URL = "url";

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            string url = Intent.GetStringExtra(URL);
            if (string.IsNullOrEmpty(url))
            {
                Finish();
                return;
            }

            SetContentView(Resource.Layout.WebView);

            Android.Webkit.WebView webView = (Android.Webkit.WebView)FindViewById(Resource.Id.webView);
            webView.Settings.JavaScriptEnabled = true;
            // With a WebViewClient attached, links load inside this WebView and are not handed to
            // another app.
            webView.SetWebViewClient(new WebViewClient());

            if (url.Contains(".pdf") && url.StartsWith("/"))
            {
                webView.Settings.AllowFileAccess = true;
                webView.Settings.AllowFileAccessFromFileURLs = true;
                webView.Settings.AllowUniversalAccessFromFileURLs = true;
                webView.Settings.SetPluginState(WebSettings.PluginState.On);
                url = Paths.getOfflinePDFJsPlayerPath() + "?file=file://" + Android.Net.Uri.Encode(url, "/");
            }

            try
            {
                webView.LoadUrl(url);
            }
            catch (System.Exception E)
            {

            }
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }
    }
}
