/*
 * Taps on the immersive home page's masthead banner: the banner's link opens, and the page learns
 * which view takes the tap.
 */
using CaptivatePrime.Model;
using CaptivatePrime.Services;
using Xamarin.Forms;

namespace CaptivatePrime
{
    public static class HookDeepLink
    {
        /// <summary>
        /// Opens the link in the phone's browser.
        /// </summary>
        public static void TapHandler(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                DependencyService.Get<IPlatformServices>()?.OpenUrl(url);
            }
        }

        /// <summary>
        /// 1 when the announcement shows an image, which then takes the tap itself; 0 when the
        /// frame around it does.
        /// </summary>
        public static int TapHandler(MastheadAnnouncementData announcement)
        {
            return announcement?.ContentMetaData?.Count > 0 && announcement.ContentMetaData[0].IsImageVisible ? 1 : 0;
        }
    }
}
