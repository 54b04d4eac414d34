/*
 * The web view of a social post's document (SocialWebpage): Uri holds the document's address,
 * which the Android SocialWebViewRenderer opens in the server's PDF player.
 */
using Xamarin.Forms;

namespace CaptivatePrime
{
    public class SocialWebview : WebView
    {
        public static readonly BindableProperty UriProperty =
            BindableProperty.Create(nameof(Uri), typeof(string), typeof(SocialWebview), null);

        public string Uri
        {
            get { return (string)GetValue(UriProperty); }
            set { SetValue(UriProperty, value); }
        }
    }
}
