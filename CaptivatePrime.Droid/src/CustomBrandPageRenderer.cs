/*
 * Brands the Android action bar for Forms pages. On element change the renderer subscribes to
 * three MessagingCenter messages: one rebuilds the bar, and two show or hide the announcement
 * icon. On dispose it rebuilds the bar once more and then drops those subscriptions. A rebuild
 * takes the cached account info, or fetches it when online, inflates the custom bar layout, and
 * fills the title, logo and background from the JSON theme's brandColor. It then picks black or
 * white icons from that colour's brightness and wires their click listeners, while each shown page
 * locks the activity to portrait.
 */
using System;
using System.Net.Http;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using XColor = Xamarin.Forms.Color;
using RelativeLayout = Android.Widget.RelativeLayout;
using CaptivatePrime.Utils;
 
using CaptivatePrime.Model;
using System.Diagnostics;
using FFImageLoading.Work;
using CaptivatePrime.Services;
using System.Linq;
using CaptivatePrime.Droid;
using static Android.Views.ViewGroup;
using Splat; 
using CaptivatePrime.ViewModels;
  
[assembly: ExportRenderer(typeof(CaptivatePrime.CustomBrandingPage), typeof(CustomBrandPageRenderer))]
namespace CaptivatePrime.Droid
{
    /// <summary>
    /// Page renderer that brands the activity action bar from the stored account theme and toggles
    /// search and announcement icons via messages.
    /// </summary>
    public class CustomBrandPageRenderer : PageRenderer
    {
        private Drawable logo;
        bool _messageSubscribed;
        /// <summary>
        /// Recomputed on every rebuild from the unread announcement count; it only decides whether
        /// the announcement icon gets its image and listener.
        /// </summary>
        bool _showAnnButton;
        /// <summary>
        /// Both icon names start as the black variants and are swapped by SetCustomActionBar. They
        /// persist across rebuilds, so a rebuild that finds no account info or no brandColor reuses
        /// the last choice.
        /// </summary>
        string searchIcon = "searchBlack.png";
        string annIcon = "announcement_topbar_black.png";
        string pagename = "";

        /// <summary>
        /// The parameterless and context constructors let Forms create the renderer; the handle
        /// form is the Xamarin.Android signature for wrapping an existing Java peer.
        /// </summary>
        public CustomBrandPageRenderer()
        {

        }

        public CustomBrandPageRenderer(IntPtr handle, JniHandleOwnership transfer)
        {

        }

        public CustomBrandPageRenderer(Context context) : base(context)
        {

        }
       


        /// <summary>
        /// The activity found here is captured by the three message handlers, so they keep looking
        /// up icons in that activity for as long as the subscriptions live.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);

            // NewElement is null when the renderer is being detached, so the name becomes empty
            // rather than throwing.
            pagename = e.NewElement?.ToString() ?? "";

            MainActivity activity = this.Context as MainActivity;
            // Falls back to the static activity when the renderer context is not the main
            // activity.
            if (activity == null)
                activity = MainActivity.sContext as MainActivity;


            LinearLayout linear = new LinearLayout(activity);
            linear.SetGravity(GravityFlags.CenterVertical);

            // The flag keeps one set of subscriptions per renderer even when the element changes
            // repeatedly.
            if (!_messageSubscribed)
            {
                // Showing only restores visibility and clickability; the image and click listener
                // are set only by SetCustomActionBar.
                MessagingCenter.Subscribe<string>(this, "ShowAnnOnHeader", (sender) =>
                {
                    ImageView ann = activity.FindViewById<ImageView>(Resource.Id.annIcon);
                    if (ann != null)
                    {
                        ann.Visibility = Android.Views.ViewStates.Visible;
                        ann.Clickable = true;
                   }
                });

                // Invisible, unlike Gone, keeps the icon's space in the layout while taps are
                // refused.
                MessagingCenter.Subscribe<string>(this, "HideAnnFromHeader", (sender) =>
                {
                    ImageView ann = activity.FindViewById<ImageView>(Resource.Id.annIcon);
                    if (ann != null)
                    {
                        ann.Visibility = Android.Views.ViewStates.Invisible;
                        ann.Clickable = false;


                        // Announcements hidden lets the search icon take the full width at the
                        // end.
                        RelativeLayout.LayoutParams paramRule = new RelativeLayout.LayoutParams(
                                LayoutParams.MatchParent, LayoutParams.WrapContent);

                        ImageView search = activity.FindViewById<ImageView>(Resource.Id.searchIcon);
                        if (search != null)
                        {
                            search.SetForegroundGravity(GravityFlags.End);
                            search.LayoutParameters = paramRule;
                        }
                    }
                });

                // Senders post this message to ask every subscribed renderer to rebuild the bar;
                // the rebuild is async void, so the handler does not wait for it.
                MessagingCenter.Subscribe<string>(this, "SetActionBar", (sender) =>
                {
                    try
                    {
                        SetCustomActionBar();
                    }
                    catch (Exception ex)
                    {

                    }
                });
            }
            // Set after the block so that later element changes skip subscribing; Dispose
            // unsubscribes but does not reset the flag.
            _messageSubscribed = true;
        }

        /// <summary>
        /// SetActionBar and the announcement subscriptions are all unsubscribed from this
        /// renderer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                // Rebuilds the bar on dispose so the next page finds it set; it is async void, so
                // it continues after the base dispose runs.
                SetCustomActionBar();
                // Unsubscribing with this instance removes only this renderer's handlers, so other
                // live renderers keep receiving the messages.
                MessagingCenter.Unsubscribe<string>(this, "SetActionBar");
                MessagingCenter.Unsubscribe<string>(this, "ShowAnnOnHeader");
                MessagingCenter.Unsubscribe<string>(this, "HideAnnFromHeader");
            }
            catch (Exception ex)
            {

            }
            
            // The base dispose still runs when the rebuild or an unsubscribe throws, since the
            // catch above swallows the error.
            base.Dispose(disposing);
        }

        protected override void OnWindowVisibilityChanged([GeneratedEnum] ViewStates visibility)
        {
            base.OnWindowVisibilityChanged(visibility);
            // The renderer context is cast straight to an Activity here, so a context of any other
            // type throws instead of falling back as OnElementChanged does.
            Android.App.Activity ctx = (Android.App.Activity)this.Context;

            if (visibility == ViewStates.Visible)
            {
                // Every page shown through this renderer locks the activity to portrait.
                ctx.RequestedOrientation = Android.Content.PM.ScreenOrientation.Portrait;
            }
        }

        protected override void OnVisibilityChanged(Android.Views.View changedView, ViewStates visibility)
        {
            base.OnVisibilityChanged(changedView, visibility);
        }

        /// <summary>
        /// Errors are swallowed throughout, so a failure leaves the bar partly styled rather than
        /// crashing.
        /// </summary>
        private async void SetCustomActionBar()
        {
            // The static activity is tried first and the application context second; the as cast
            // turns anything that is not MainActivity into null, and a null activity or bar ends
            // the rebuild.
            MainActivity actvity = MainActivity.sContext as MainActivity;
            Android.App.ActionBar actionBar = null;
            try
            {
                if (actvity == null)
                    actvity = Android.App.Application.Context as MainActivity;

                if (actvity != null)
                    actionBar = actvity?.ActionBar;
            }
            catch (Exception)
            {
                return;
            }

            if (actionBar == null || actvity == null)
                return;

            // Zero elevation removes the shadow under the bar so it sits flush with the page.
            actionBar.Elevation = 0;

            // Cached info is used as is with no network check, so branding can come from a stale
            // copy.
            var accountInfo = Helper.Instance.getStoredAccountInfo();

            // Account info is fetched and stored only when nothing is cached and the network is
            // up; otherwise the bar gets the layout but no branding.
            if (accountInfo == null)
            {
                if (DependencyService.Get<IPlatformServices>()?.CheckNetworkConnection() ?? false)
                {
                    try
                    {
                        // The fetched value is flushed so later rebuilds find it cached. If the
                        // fetch throws, accountInfo stays null; if only the flush throws, the
                        // fetched value is still used for this rebuild.
                        accountInfo = await DataStore.Instance.GetObjectAndUpdate<AccountInfo>("accountInfo", () => FetchFunctions.GetAccountInfo(), false);
                        await DataStore.Instance.FlushObject<AccountInfo>("accountInfo", accountInfo);
                    }
                    catch (Exception)
                    {
                    }
                }
            }


            ((Android.App.Activity)actvity).ActionBar.SetCustomView(Resource.Layout.actionbar);
            ((Android.App.Activity)actvity).ActionBar.SetDisplayShowCustomEnabled(true);

            // Without account info the custom layout stays in place with its default title, logo
            // and background.
            if (accountInfo != null)
            {
                try
                {
                    TextView actionBartitle = (TextView)((Android.App.Activity)actvity).FindViewById(Resource.Id.actionBarTitle);
                    ImageView logo = (ImageView)((Android.App.Activity)actvity).FindViewById(Resource.Id.actionBarLogo);


                    // getThemeColor falls back to white, so bad theme data gives a white bar
                    // rather than skipping the background.
                    ColorDrawable colorDrawable = new ColorDrawable(getThemeColor(accountInfo.ThemeData));

                    ((Android.App.Activity)actvity).ActionBar.SetBackgroundDrawable(colorDrawable);

                    // Three logo styles decide which of title and logo show; an unknown style
                    // leaves both unchanged.
                    if (accountInfo.LogoStyling.Equals(LogoStylingType.LOGO_NAME))
                    {
                        // LOGO_NAME shows both the account name and the downloaded logo, with the
                        // title tinted for contrast against the brand colour.
                        actionBartitle.Text = accountInfo.Name;
                        actionBartitle.SetTextColor(SetTitleColor(accountInfo.ThemeData));
                        Android.Graphics.Bitmap bitmap = await AndroidUtils.GetImageBitmap(accountInfo.LogoUrl);
                        logo.SetImageBitmap(bitmap);
                    }
                    else if (accountInfo.LogoStyling.Equals(LogoStylingType.LOGO_ONLY))
                    {
                        // Gone removes the title's space, so the logo alone fills the area.
                        actionBartitle.Visibility = ViewStates.Gone;

                        Android.Graphics.Bitmap bitmap = await AndroidUtils.GetImageBitmap(accountInfo.LogoUrl);
                        logo.SetImageBitmap(bitmap);
                    }
                    else if (accountInfo.LogoStyling.Equals(LogoStylingType.NAME_ONLY))
                    {
                        actionBartitle.Text = accountInfo.Name;
                        actionBartitle.SetTextColor(SetTitleColor(accountInfo.ThemeData));
                        logo.Visibility = ViewStates.Gone;
                    }

                }
                catch (Exception ex)
                {
                    
                }


                try
                {
                    // The theme is parsed again here, and a theme without brandColor throws at
                    // ToString. That skips the icon choice and leaves the previous icon names.
                    JObject theme = Newtonsoft.Json.Linq.JObject.Parse(accountInfo.ThemeData);
                    string brandColor = theme["brandColor"].ToString();

                    // Icons switch to white variants when the title colour is white, meaning the
                    // brand colour is dark.
                    if (SetTitleColor(accountInfo.ThemeData) == Android.Graphics.Color.White)
                    {
                        searchIcon = "searchWhite.png";
                        annIcon = "announcement_topbar_white.png";
                    }
                    else
                    {
                        searchIcon = "searchBlack.png";
                        annIcon = "announcement_topbar_black.png";
                    }

                }
                catch (Exception e)
                {

                }
            }

            // The announcement icon is set up only while unread announcements exist.
            _showAnnButton = Helper.Instance.getUnreadAnnouncementCount() > 0L;

            try
            {
                ImageView search = (ImageView)((Android.App.Activity)actvity).FindViewById(Resource.Id.searchIcon);
                if (search != null)
                {
                    // The listener is replaced on every rebuild because an Android view holds a
                    // single click listener.
                    search.SetImageDrawable(ResourceManager.GetDrawable(actvity, searchIcon));
                    search.Clickable = true;
                    search.SetOnClickListener(new MyListener());
                }


                // With no unread announcements the icon is left exactly as the layout inflated it.
                if (_showAnnButton)
                {
                    ImageView ann = (ImageView)((Android.App.Activity)actvity).FindViewById(Resource.Id.annIcon);
                    // The name is set before the null check, so a missing icon throws here and the
                    // catch skips the rest.
                    ann.ContentDescription = "announcementbar";
                    if (ann != null)
                    {

                        ann.SetImageDrawable(ResourceManager.GetDrawable(actvity, annIcon));
                        ann.Clickable = true;
                        ann.SetOnClickListener(new MyAnnListener());
                    }
                }
            }
            catch (Exception ex)
            {
                
            }


        }

        /// <summary>
        /// Returns true only when a toolbar item's Name equals "Search" exactly, which is
        /// case-sensitive; a null or empty toolbar list gives false.
        /// </summary>
        private bool hasSearchItem()
        {
            var toolbarItems = Element.ToolbarItems;
            if (toolbarItems == null || toolbarItems.Count == 0)
                return false;

            return toolbarItems.Any(x => x.Name.Equals("Search"));
        }

        private void HandleAction()
        {
            Helper.Instance.openSearchPage();
        }

        /// <summary>
        /// Holds no state, so a fresh instance per rebuild is enough; each tap opens the search
        /// page through the shared helper.
        /// </summary>
        public class MyListener : Java.Lang.Object, Android.Views.View.IOnClickListener
        {
            public void OnClick(Android.Views.View v)
            {
                Helper.Instance.openSearchPage();
            }
        }

        public class MyAnnListener : Java.Lang.Object, Android.Views.View.IOnClickListener
        {
            public void OnClick(Android.Views.View v)
            {
                // The navigation service is resolved from the locator at tap time, and the modal
                // push is started without being awaited.
                Locator.Current.GetService<INavigationService>()
                                .PushModalAsync(new AnnouncementPageViewModel(null, "Auto Popup"));

            }
        }

        private class ClickListener : Java.Lang.Object, IMenuItemOnMenuItemClickListener
        {

            /// <summary>
            /// Returning true tells Android the menu click was handled, so it is not passed on.
            /// </summary>
            public bool OnMenuItemClick(IMenuItem item)
            {
                Helper.Instance.openSearchPage();
                return true;
            }
        }

        protected override void OnDetachedFromWindow()
        {
            // With no element the base detach is skipped entirely.
            if (Element == null) return;
            base.OnDetachedFromWindow();
        }

        /// <summary>
        /// Picks black or white text from perceived brightness: luma 0.299R+0.587G+0.114B,
        /// threshold 128. For #336699, 51*0.299+102*0.587+153*0.114 ≈ 92.6, so white. Bad theme
        /// data yields black.
        /// </summary>
        private Android.Graphics.Color SetTitleColor(string themeData)
        {
            try
            {
                JObject theme = Newtonsoft.Json.Linq.JObject.Parse(themeData);
                string brandColor = theme["brandColor"].ToString();

                Int32 red, green, blue;
                // Short form like #369 doubles each digit to 33, 66, 99.
                if (brandColor.Length < 7)
                {
                    // The first character is assumed to be '#' and is never read. A string shorter
                    // than four characters throws here and ends in black.
                    red = Convert.ToInt32(brandColor[1] + "" + brandColor[1], 16);
                    green = Convert.ToInt32(brandColor[2] + "" + brandColor[2], 16);
                    blue = Convert.ToInt32(brandColor[3] + "" + brandColor[3], 16);
                }
                else
                {
                    // The long form reads pairs after the '#': #336699 gives 0x33=51, 0x66=102 and
                    // 0x99=153. Characters past the seventh, such as an alpha pair, are ignored.
                    red = Convert.ToInt32(brandColor.Substring(1, 2), 16);
                    green = Convert.ToInt32(brandColor.Substring(3, 2), 16);
                    blue = Convert.ToInt32(brandColor.Substring(5, 2), 16);
                }

                // A luma of 128 or more marks a light brand colour, which gets dark text.
                if ((((red * 0.299) + (green * 0.587) + (blue * 0.114)) >= 128))
                    return new Android.Graphics.Color(0, 0, 0);

                return new Android.Graphics.Color(255, 255, 255);
            }
            catch (Exception ex)
            {

            }
            // Reached only through the catch, so parse failures give black text.
            return new Android.Graphics.Color(0, 0, 0);
        }

        /// <summary>
        /// Same parsing as the title colour; falls back to white when the theme cannot be parsed.
        /// </summary>
        private Android.Graphics.Color getThemeColor(string themeData)
        {
            try
            {
                JObject theme = Newtonsoft.Json.Linq.JObject.Parse(themeData);
                string brandColor = theme["brandColor"].ToString();

                Int32 red, green, blue;
                if (brandColor.Length < 7)
                {
                    red = Convert.ToInt32(brandColor[1] + "" + brandColor[1], 16);
                    green = Convert.ToInt32(brandColor[2] + "" + brandColor[2], 16);
                    blue = Convert.ToInt32(brandColor[3] + "" + brandColor[3], 16);
                }
                else
                {
                    red = Convert.ToInt32(brandColor.Substring(1, 2), 16);
                    green = Convert.ToInt32(brandColor.Substring(3, 2), 16);
                    blue = Convert.ToInt32(brandColor.Substring(5, 2), 16);
                }

                // Rgb builds a fully opaque colour, so the bar is never translucent whatever the
                // theme holds.
                return Android.Graphics.Color.Rgb(red, green, blue);
            }
            catch (Exception ex)
            {
            }
            return Android.Graphics.Color.ParseColor("#FFFFFF");
        }

        private void setstatusBarColor(string themeData)
        {
            try
            {
                // Uses the same brand colour as the bar background, with the same white fallback.
                var color = getThemeColor(themeData);
                Android.App.Activity context = (Android.App.Activity)base.Context;
                Android.Views.Window window = context.Window;
                // The window draws its own system bar background only with this flag set, and
                // SetStatusBarColor needs that to take effect; a non-Activity context throws and
                // is swallowed.
                window.AddFlags(Android.Views.WindowManagerFlags.DrawsSystemBarBackgrounds);
                window.SetStatusBarColor(color);

            }
            catch (Exception ex)
            {
            }
        }
    }
}
