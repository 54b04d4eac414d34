/*
 * Android renderers that restyle the shared action bar for an in-app social web page and control
 * screen orientation. CustomSocialWebPageRenderer, when its page element arrives, paints the bar
 * in the account's brand colour, swaps in the social header and wires its Done text to pop the
 * modal. When disposed it hides Done and, unless a BoardPage is on top, rebuilds the standard
 * header with title, logo and a search icon whose colour follows the brand colour's brightness.
 * Account info comes from the page or else from Helper's stored copy, and the activity from
 * Context or else MainActivity.sContext. MyListener opens the search page, and
 * WebViewContentPageRenderer frees rotation while its window shows.
 */
using System;
using Android;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using CaptivatePrime.Model;
using CaptivatePrime.Utils;
using Newtonsoft.Json.Linq;
using Xamarin.Auth;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Rect = Android.Graphics.Rect;
using Drawable = Android.Graphics.Drawables.Drawable;
using ColorDrawable=Android.Graphics.Drawables.ColorDrawable;
using Java.Lang;
using Splat;

namespace CaptivatePrime.Droid
{
    /// <summary>
    /// Renderer for the social web page: brand-coloured header with a "Done" button that closes the
    /// modal, and restores the normal header when disposed.
    /// </summary>
    public class CustomSocialWebPageRenderer : PageRenderer
    {
        /// <summary>
        /// Updated in Dispose to match the title colour; defaults to the dark icon.
        /// </summary>
        string searchIcon = "searchBlack.png";
        public CustomSocialWebPageRenderer(System.IntPtr handle, Android.Runtime.JniHandleOwnership transfer)
        {
        }


        public CustomSocialWebPageRenderer(Context context) : base(context)
        {

        }

        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);
            // The renderer's Context is tried first; MainActivity.sContext is the fallback when
            // Context is not a MainActivity.
            MainActivity context = Context as MainActivity;

            if (context == null)
            {
                context = MainActivity.sContext as MainActivity;
            }

            AccountInfo accountInfo = (this.Element as SocialWebContentPage)?.accountInfo;
            if (accountInfo == null)
            {
                // Pages without their own accountInfo fall back to the copy Helper has stored.
                accountInfo = Helper.Instance.getStoredAccountInfo();
            }
            ColorDrawable colorDrawable = null;
            if (accountInfo != null)
            {
                // Example: brandColor "#1A2B3C" paints the bar Rgb(26, 43, 60); "#abc" doubles
                // each digit to Rgb(170, 187, 204).
                colorDrawable = new ColorDrawable(getThemeColor(accountInfo.ThemeData));
                context.ActionBar.SetBackgroundDrawable(colorDrawable);
            }

            // The social header is installed whether or not account info was found; only the Done
            // wiring below depends on it.
            context.ActionBar.SetCustomView(Resource.Layout.header_layout_social);

            context.ActionBar.SetDisplayShowCustomEnabled(true);

            if (accountInfo != null)
            {
                // The done view exists only after header_layout_social has been set above, so this
                // lookup must come after SetCustomView.
                TextView done = (TextView)context.FindViewById(Resource.Id.done_textview);

                done.Text = CaptivatePrime.Resources.Strings.Done;

                done.Clickable = true;

                done.Click += Backbutton_Click;

                Android.Widget.RelativeLayout header = (Android.Widget.RelativeLayout)context.FindViewById(Resource.Id.header);


            }
        }

        /// <summary>
        /// Closes the social page by popping the modal from the navigation stack.
        /// </summary>
        private void Backbutton_Click(object sender, System.EventArgs e)
        {
            var service = Locator.CurrentMutable.GetService<INavigationService>();
            // PopModalAsync is started and not awaited, so the click handler returns before the
            // pop finishes.
            service.PopModalAsync();
        }

        /// <summary>
        /// Same #RGB/#RRGGBB parsing as in CustomContentPageRenderer; failure yields white.
        /// </summary>
        Android.Graphics.Color getThemeColor(string themeData)
        {
            try
            {
                JObject brandColorObejct = JObject.Parse(themeData);
                string color = brandColorObejct["brandColor"].ToString();

                int r, g, b;

                // Any colour shorter than seven characters is read as the short #RGB form, using
                // characters 1 to 3.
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
            catch (System.Exception ex)
            {
                return Android.Graphics.Color.ParseColor("#FFFFFF");
            }
        }

        /// <summary>
        /// On disposal, hides the Done button and puts back the standard header for the page
        /// underneath. The whole body is wrapped so that a failure here does not stop disposal.
        /// </summary>
        protected override async void Dispose(bool disposing)
        {
            // Context and Element are read before base.Dispose, and the rest of the method works
            // from these local copies.
            MainActivity context = this.Context as MainActivity;
            SocialWebContentPage socialPage = this.Element as SocialWebContentPage;
            base.Dispose(disposing);
            try
            {
                if (context == null)
                {
                    context = MainActivity.sContext as MainActivity;
                }

                // The header views are looked up on the activity, because they belong to the
                // action bar's custom view, not to this renderer.
                TextView done = (TextView)context.FindViewById(Resource.Id.done_textview);

                done.Text = "";

                done.Visibility = ViewStates.Gone;

                // The navigation service's current page decides whether the standard header is
                // restored.
                Page page = Locator.CurrentMutable.GetService<INavigationService>().GetCurrentPage();

                // With a BoardPage on top, the header is left alone after hiding Done.
                if (page != null && page is BoardPage)
                {
                    return;
                }

                AccountInfo accountInfo = socialPage.accountInfo;
                if (accountInfo == null)
                {
                    accountInfo = Helper.Instance.getStoredAccountInfo();

                }
                // When no account info is cached, it is fetched only while online and then
                // persisted for later use.
                if (accountInfo == null)
                {
                    // The ?? false makes a missing platform service count as offline.
                    bool isConnected = DependencyService.Get<Services.IPlatformServices>()?.CheckNetworkConnection() ?? false;
                    if (isConnected)
                    {

                        accountInfo = await Utils.DataStore.Instance.GetObjectAndUpdate<Model.AccountInfo>("accountInfo", FetchFunctions.GetAccountInfo);
                        await DataStore.Instance.FlushObject<AccountInfo>("accountInfo", accountInfo);
                    }
                }

                // Dispose is async void, so after the awaits above the activity may be finishing
                // or destroyed; in that case its action bar is left alone.
                if (context.IsFinishing || context.IsDestroyed)
                {
                    return;
                }

                // Switches back to the standard layout before looking up title and logo, because
                // those views belong to it.
                context.ActionBar.SetCustomView(Resource.Layout.header_layout);

                context.ActionBar.SetDisplayShowCustomEnabled(true);

                // account_name and account_logo belong to header_layout; they are fetched even
                // without account info, and then keep their layout defaults.
                TextView title = (TextView)context.FindViewById(Resource.Id.account_name);

                ImageView logo = (ImageView)context.FindViewById(Resource.Id.account_logo);
                if (accountInfo != null)
                {
                    var colorDrawable = new ColorDrawable(getThemeColor(accountInfo.ThemeData));
                    context.ActionBar.SetBackgroundDrawable(colorDrawable);


                    // Each logo styling decides whether the title, the logo, or both are shown.
                    if (accountInfo.LogoStyling == LogoStylingType.LOGO_NAME)
                    {
                        // Set Title and Text Styling
                        title.Text = accountInfo.Name;
                        // Example: brand "#1A2B3C" has a luma of about 39.9, below 128, so the
                        // title is white; "#abc" scores about 183.9 and gets black text.
                        title.SetTextColor(SetTitleColor(accountInfo.ThemeData));
                        Bitmap bitmap = await AndroidUtils.GetImageBitmap(accountInfo.LogoUrl, true);
                        // The logo load awaits, so the activity is checked again before the bitmap
                        // is applied.
                        if (context.IsFinishing || context.IsDestroyed)
                        {
                            return;
                        }
                        logo.SetImageBitmap(bitmap);
                    }
                    else if (accountInfo.LogoStyling == LogoStylingType.LOGO_ONLY)
                    {
                        // LOGO_ONLY hides the title and shows only the logo; NAME_ONLY below does
                        // the reverse.
                        title.Visibility = ViewStates.Gone;
                        Bitmap bitmap = await AndroidUtils.GetImageBitmap(accountInfo.LogoUrl, true);
                        if (context.IsFinishing || context.IsDestroyed)
                        {
                            return;
                        }
                        logo.SetImageBitmap(bitmap);
                    }
                    else if (accountInfo.LogoStyling == LogoStylingType.NAME_ONLY)
                    {
                        // Set Title
                        title.Text = accountInfo.Name;
                        title.SetTextColor(SetTitleColor(accountInfo.ThemeData));
                        // Set Image
                        logo.Visibility = ViewStates.Gone;
                    }

                    // If ThemeData is not valid JSON or lacks brandColor, the parse throws here
                    // and searchIcon keeps its current value.
                    try
                    {
                        JObject brandColorObejct = JObject.Parse(accountInfo.ThemeData);
                        string color = brandColorObejct["brandColor"].ToString();

                        // The search icon follows the title contrast, so white title text gets the
                        // white icon.
                        Android.Graphics.Color titleColor = SetTitleColor(accountInfo.ThemeData);

                        // Comparing against Color.White matches the opaque white that
                        // SetTitleColor returns for dark brands.
                        if ((titleColor == Android.Graphics.Color.White))
                        {
                            searchIcon = "searchWhite.png";
                        }
                        else
                        {
                            searchIcon = "searchBlack.png";
                        }
                    }
                    catch (System.Exception ex)
                    {
                        //nothing to do
                    }
                }

                // The search icon is set up even without account info, and then uses the field's
                // current value, which is the dark icon by default.
                ImageView search = (ImageView)context.FindViewById(Resource.Id.search_icon);
                search.SetImageDrawable(ResourceManager.GetDrawable(context, searchIcon));

                search.Clickable = true;
                // MyListener sends each tap to Helper's search page.
                search.SetOnClickListener(new MyListener());

            }
            catch (System.Exception ex)
            {

            }
        }

        protected override void OnVisibilityChanged(Android.Views.View changedView, [Android.Runtime.GeneratedEnum] ViewStates visibility)
        {
            base.OnVisibilityChanged(changedView, visibility);
            // Context is cast straight to Activity here, so unlike OnElementChanged there is no
            // sContext fallback for this actionBar.
            Android.App.ActionBar actionBar = ((Android.App.Activity)Context).ActionBar;

            if (visibility == ViewStates.Visible)
            {
                actionBar.SetDisplayHomeAsUpEnabled(true);
                // When the page becomes visible it shows an up arrow drawn with the white back
                // icon.
                actionBar.SetHomeAsUpIndicator(Resource.Drawable.backIconWhite);
                MainActivity context = Context as MainActivity;

                if (context == null)
                {
                    context = MainActivity.sContext as MainActivity;
                }

                // Casts to CustomContentPage, not SocialWebContentPage, so here the account
                // usually comes from the stored copy.
                AccountInfo accountInfo = (this.Element as CustomContentPage)?.accountInfo;
                if (accountInfo == null)
                {
                    accountInfo = Helper.Instance.getStoredAccountInfo();
                }

                if (accountInfo != null)
                {
                    // The brand colour is reapplied each time the view turns visible, because the
                    // action bar belongs to the activity and other pages also set it.
                    var colorDrawable = new ColorDrawable(getThemeColor(accountInfo.ThemeData));
                    context.ActionBar.SetBackgroundDrawable(colorDrawable);
                }
            }
        }

        protected override void OnWindowVisibilityChanged(ViewStates visibility)
        {

            base.OnWindowVisibilityChanged(visibility);
            Android.App.Activity activity = (Android.App.Activity)Context;
            if (visibility == ViewStates.Visible)
            {
                // A visible window locks the activity to portrait; other visibility values leave
                // the orientation as it is.
                activity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Portrait;
            }

        }

        protected override void OnDetachedFromWindow()
        {
            // base.OnDetachedFromWindow runs only while an Element is still set.
            if (this.Element == null)
            {
                return;
            }


            base.OnDetachedFromWindow();

        }

        /// <summary>
        /// Same luma threshold as CustomContentPageRenderer: at least 128 gives black, otherwise
        /// white; failure gives black.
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

                // The weights .299, .587 and .114 give perceived brightness on a 0 to 255 scale;
                // pure white scores 255 and pure black 0.
                if (((r * .299) + (g * .587) + (b * .114)) >= 128)
                {
                    return Android.Graphics.Color.ParseColor("#000000");
                }

                return Android.Graphics.Color.ParseColor("#FFFFFF");
            }
            catch (System.Exception)
            {
                return Android.Graphics.Color.ParseColor("#000000");
            }
        }

    }

    /// <summary>
    /// A Java-side click listener object, needed because SetOnClickListener takes an
    /// IOnClickListener rather than a C# event handler.
    /// </summary>
    public class MyListener : Java.Lang.Object, Android.Views.View.IOnClickListener
    {
        public void OnClick(Android.Views.View v)
        {
            Helper.Instance.openSearchPage();
        }
    }


    /// <summary>
    /// Lets web content rotate freely while shown, and returns to portrait once the view is gone.
    /// </summary>
    public class WebViewContentPageRenderer : PageRenderer
    {

        public WebViewContentPageRenderer(Context context) : base(context)
        {

        }

        protected override void OnWindowVisibilityChanged(ViewStates visibility)
        {
            base.OnWindowVisibilityChanged(visibility);
            Android.App.Activity activity = (Android.App.Activity)Context;
            // Only Gone restores portrait; Visible and Invisible both release the lock with
            // Unspecified, which lets the device choose.
            if (visibility == ViewStates.Gone)
            {
                // Reset orientation when view is not visible
                activity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Portrait;
            }
            else
            {
                activity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Unspecified;
            }
        }

    }



}
