/*
 * Runs the in-app sign-in web view of PasswordPage: after each page load it keeps the view's
 * back state and tells the page to drop its spinner; a back request goes back in the view; and
 * the sign-in page's redirect out of the web (to the app's own scheme, with the code) is not
 * loaded but handed to Authorize, which signs in and closes the page.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;

using CaptivatePrime.Utils;

namespace CaptivatePrime
{
    public class LoginWebViewBehavior : Behavior<LoginWebView>
    {
        protected override void OnAttachedTo(LoginWebView view)
        {
            base.OnAttachedTo(view);
            view.Navigating += OnNavigating;
            view.Navigated += OnNavigated;
            view.GoBackRequested += OnGoBackRequested;
        }

        protected override void OnDetachingFrom(LoginWebView view)
        {
            view.Navigating -= OnNavigating;
            view.Navigated -= OnNavigated;
            view.GoBackRequested -= OnGoBackRequested;
            base.OnDetachingFrom(view);
        }

        static void OnNavigating(object sender, WebNavigatingEventArgs e)
        {
            // Pages of the web load as usual; only a non-web address with a code is the redirect.
            if (!Uri.TryCreate(e.Url, UriKind.Absolute, out var uri) || uri.Scheme.StartsWith("http") || !e.Url.Contains("code="))
            {
                return;
            }
            e.Cancel = true;
            // The token exchange blocks, so it runs off the main thread.
            Task.Run(() => Authorize.Instance.handleRedirectURL(e.Url, true));
        }

        static void OnNavigated(object sender, WebNavigatedEventArgs e)
        {
            var view = (LoginWebView)sender;
            view.CustomCanGoBack = view.CanGoBack;
            view.CustomCanGoForward = view.CanGoForward;
            Helper.Instance.stopLoadingActivity();
        }

        static void OnGoBackRequested(object sender, EventArgs e)
        {
            ((LoginWebView)sender).GoBack();
        }
    }
}
