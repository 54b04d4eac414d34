/*
 * Makes the page that an address stands for, for the home screen's cards and menu: "settings" is
 * the settings page, a web address is a web page (modal, closed by its back button, or pushed).
 * Other addresses have no page here and give null.
 */
using System;
using System.Threading.Tasks;
using Splat;
using CaptivatePrime.ViewModels;
using Xamarin.Forms;

namespace CaptivatePrime
{
    public static class URLHelpers
    {
        public static Task<Page> ParseURLandcreatePage(string url, bool modal = false)
        {
            BaseViewModel viewModel = null;
            if (string.Equals(url, "settings", StringComparison.OrdinalIgnoreCase))
            {
                viewModel = new SettingsPageViewModel();
            }
            else if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                viewModel = modal
                    ? (BaseViewModel)new SocialWebpageViewModel(url, uri.AbsolutePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    : new WKWebPageViewModel(url);
            }
            if (viewModel == null)
            {
                return Task.FromResult<Page>(null);
            }
            var navService = Locator.Current.GetService<INavigationService>();
            return Task.FromResult(navService.InstantiateView(viewModel) as Page);
        }
    }
}
