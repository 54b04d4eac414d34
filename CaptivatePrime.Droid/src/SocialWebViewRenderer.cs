/*
 * Renders a SocialWebview by loading the server's PDF player page rather than the document itself,
 * with the document address passed as a query parameter. About one second after setup it clears a
 * shared already-opened flag. The Forms element's Uri is read only when a new element is attached.
 */
using System;

using Xamarin.Forms.Platform.Android;
using CaptivatePrime.Droid;
using Xamarin.Forms;
using Android.Content;
using Android.Webkit;
using System.Threading.Tasks;
using WebView = Xamarin.Forms.WebView;
using CaptivatePrime.Utils;

[assembly: ExportRenderer(typeof(SocialWebview), typeof(SocialWebViewRenderer))]
namespace CaptivatePrime.Droid
{
    public class SocialWebViewRenderer : WebViewRenderer
    {
        public SocialWebViewRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);

            if(e.NewElement != null)
            {
                var formsWebView = Element as SocialWebview;

                Control.Settings.AllowUniversalAccessFromFileURLs = false;
              
                var x = Control;
                CookieManager.Instance.SetAcceptThirdPartyCookies(x, true);

                WebSettings webSettings = x.Settings;
                webSettings.JavaScriptEnabled = true;
                webSettings.AllowFileAccessFromFileURLs = false;
                webSettings.AllowUniversalAccessFromFileURLs = false;
                webSettings.BuiltInZoomControls = true;
                x.SetWebChromeClient(new WebChromeClient());

                int i = formsWebView.Uri.IndexOf('?');

                string moduleUrl = "";
                string pdfQuery = "";
                if (i != -1)
                {
                    moduleUrl = formsWebView.Uri.Substring(0, i);
                    pdfQuery = formsWebView.Uri.Substring(i);
                }
                else
                {
                    moduleUrl = formsWebView.Uri;
                }
                Control.LoadUrl(Paths.getBLServerHostName() + "/app/pdfplayer?moduleUrl=" + System.Uri.EscapeDataString(moduleUrl) + System.Uri.EscapeDataString(pdfQuery));

                // The wait runs on a pool thread so the one-second delay does not hold up
                // rendering. The flag is reset unconditionally, whether or not the page loaded.
                Task.Run(delegate
                {
                    System.Threading.Thread.Sleep(1000); //flag isStaticDoc opened within one second
                    AndroidUtils.sIsStaticDocAlreadyOpened = false;
                });


             
                
            }
        }
    }
}
