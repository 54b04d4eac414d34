/*
 * Styles the Android action bar for Xamarin.Forms pages rendered by this renderer. The page's
 * account info, or the stored account info when the page has none, supplies JSON theme data whose
 * "brandColor" hex string becomes the bar's background colour. The same styling runs when the
 * element is first attached and again whenever the view becomes visible, which also shows a white
 * back arrow. When the window becomes visible, the screen is locked to portrait, and the status
 * bar may be hidden depending on a shared helper flag.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Views;
using CaptivatePrime.Model;
using CaptivatePrime.Utils;
using Newtonsoft.Json.Linq;
using Splat;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace CaptivatePrime.Droid
{
    public class CustomContentPageRenderer : PageRenderer
    {

        public CustomContentPageRenderer(IntPtr handle, JniHandleOwnership transfer)
        {
        }


        public CustomContentPageRenderer(Context context) : base(context)
        {

        }

        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);

            // Falls back to the static MainActivity.sContext when the renderer's own Context is
            // not a MainActivity.
            MainActivity context = Context as MainActivity;

            if (context == null)
            {
                context = MainActivity.sContext as MainActivity;
            }


            // Account info set on the page takes priority over the stored account; the background
            // is only recoloured when one of them is found.
            AccountInfo accountInfo = (this.Element as CustomContentPage)?.accountInfo;
            if (accountInfo == null)
            {
                accountInfo = Helper.Instance.getStoredAccountInfo();
            }

            if (accountInfo != null)
            {
                var colorDrawable = new ColorDrawable(getThemeColor(accountInfo.ThemeData));
                context.ActionBar.SetBackgroundDrawable(colorDrawable);
            }

            // The custom header layout is applied even when no account info exists, so the bar
            // keeps its default background but still shows the header.
            context.ActionBar.SetCustomView(Resource.Layout.header_layout);

            context.ActionBar.SetDisplayShowCustomEnabled(true);

        }


        /// <summary>
        /// Converts "brandColor" to a colour. A value shorter than 7 characters is read as short
        /// hex with each digit doubled, so "#1a3" gives r=0x11=17, g=0xaa=170, b=0x33=51. Longer
        /// values read two digits per channel, so "#1A2B3C" gives 26, 43, 60. Any parse failure
        /// yields white.
        /// </summary>
        Android.Graphics.Color getThemeColor(string themeData)
        {
            try
            {
                JObject brandColorObejct = JObject.Parse(themeData);
                string color = brandColorObejct["brandColor"].ToString();

                int r, g, b;

                if (color.Length < 7)
                {
                    r = Convert.ToInt32(color[1] + "" + color[1], 16);
                    g = Convert.ToInt32(color[2] + "" + color[2], 16);
                    b = Convert.ToInt32(color[3] + "" + color[3], 16);
                }
                else
                {
                    r = Convert.ToInt32(color.Substring(1, 2), 16);
                    g = Convert.ToInt32(color.Substring(3, 2), 16);
                    b = Convert.ToInt32(color.Substring(5, 2), 16);
                }

                return Android.Graphics.Color.Rgb(r, g, b);

            }
            catch (Exception ex)
            {
                return Android.Graphics.Color.ParseColor("#FFFFFF");
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// Repeats the theming done in OnElementChanged each time the view becomes visible, and
        /// also enables the up button with a white back icon.
        /// </summary>
        protected override void OnVisibilityChanged(Android.Views.View changedView, [GeneratedEnum] ViewStates visibility)
        {
            base.OnVisibilityChanged(changedView, visibility);
            Android.App.ActionBar actionBar = ((Android.App.Activity)Context).ActionBar;

            if (visibility == ViewStates.Visible)
            {
                actionBar.SetDisplayHomeAsUpEnabled(true);
                actionBar.SetHomeAsUpIndicator(Resource.Drawable.backIconWhite);
                MainActivity context = Context as MainActivity;

                if (context == null)
                {
                    context = MainActivity.sContext as MainActivity;
                }

                AccountInfo accountInfo = (this.Element as CustomContentPage)?.accountInfo;
                if (accountInfo == null)
                {
                    accountInfo = Helper.Instance.getStoredAccountInfo();
                }

                if (accountInfo != null)
                {
                    var colorDrawable = new ColorDrawable(getThemeColor(accountInfo.ThemeData));
                    context.ActionBar.SetBackgroundDrawable(colorDrawable);
                }

                context.ActionBar.SetCustomView(Resource.Layout.header_layout);

                context.ActionBar.SetDisplayShowCustomEnabled(true);

            }
        }

        /// <summary>
        /// Only the Visible state has an effect: the activity is locked to portrait, and if
        /// Helper.Instance.ShouldHideStatus is set, the platform service hides the status bar and
        /// enables layout resizing.
        /// </summary>
        protected override void OnWindowVisibilityChanged(ViewStates visibility)
        {

            base.OnWindowVisibilityChanged(visibility);
            Android.App.Activity activity = (Android.App.Activity)Context;
            if (visibility == ViewStates.Visible)
            {
                activity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Portrait;
                if (Helper.Instance.ShouldHideStatus)
                {
                    var platformService = DependencyService.Get<Services.IPlatformServices>();
                    platformService.HideStatusBar();
                    platformService.EnableLayoutResizing(true);
                }
            }

        }

        protected override void OnDetachedFromWindow()
        {
            // Without an element, this returns before the base detach runs.
            if (this.Element == null)
            {
                return;
            }


            base.OnDetachedFromWindow();

        }

        /// <summary>
        /// Picks black or white text from the brand colour's weighted brightness, 0.299r + 0.587g +
        /// 0.114b. For #FFFFFF the score is 255, which is at least 128, so black is returned. For
        /// #000080 the score is about 14.6, so white is returned. If the value cannot be parsed,
        /// black is returned.
        /// </summary>
        Android.Graphics.Color SetTitleColor(string themeData)
        {
            try
            {
                JObject brandColorObejct = JObject.Parse(themeData);
                string color = brandColorObejct["brandColor"].ToString();

                int r, g, b;

                if (color.Length < 7)
                {
                    r = Convert.ToInt32(color[1] + "" + color[1], 16);
                    g = Convert.ToInt32(color[2] + "" + color[2], 16);
                    b = Convert.ToInt32(color[3] + "" + color[3], 16);
                }
                else
                {
                    r = Convert.ToInt32(color.Substring(1, 2), 16);
                    g = Convert.ToInt32(color.Substring(3, 2), 16);
                    b = Convert.ToInt32(color.Substring(5, 2), 16);
                }

                if (((r * .299) + (g * .587) + (b * .114)) >= 128)
                {
                    return Android.Graphics.Color.ParseColor("#000000");
                }

                return Android.Graphics.Color.ParseColor("#FFFFFF");
            }
            catch (Exception)
            {
                return Android.Graphics.Color.ParseColor("#000000");
            }
        }

    }
}
