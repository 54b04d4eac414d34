/*
 * The app-wide holder of the HTML wrappers that HtmlLabel.Html puts around its text:
 * the opening wrapper sets the text direction and alignment of the current UI language (mirrored
 * for right-to-left languages), and the closing one ends it.
 */
using System.Globalization;

namespace CaptivatePrime.Helpers.LanguageManager
{
    public static class CaptivateApplication
    {
        public static string LeftMirrorCSS
        {
            get
            {
                return CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft
                    ? "<div dir=\"rtl\" style=\"text-align:right\">"
                    : "<div dir=\"ltr\" style=\"text-align:left\">";
            }
        }

        public static string RightMirrorCSS
        {
            get { return "</div>"; }
        }
    }
}
