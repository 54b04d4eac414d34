/*
 * Android renderer for the search page. It puts a SearchView into the activity's action bar and
 * sends the typed and submitted text into the page's view model. When social features are enabled,
 * it also inflates a layout with a progress bar and a list, and it subscribes to page events that
 * show the loader, the posts or an empty state. Posts are grouped by board into header and footer
 * rows, then loaded into a PostViewAdapter, either as a full refresh or appended. A nested scroll
 * listener asks the view model for more posts when the list's bottom is reached, using the static
 * fields it shares with the renderer. OnElementChanged must run before any of these handlers, and
 * Dispose removes the subscriptions.
 */
#pragma warning disable CA1416
#pragma warning disable CA1417
#pragma warning disable XA1020
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.Core.View;
using AndroidX.Work;
using CaptivatePrime.Model;
using CaptivatePrime.Utils;
using CaptivatePrime.ViewModels;
using Java.Net;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AbsListView = Android.Widget.AbsListView;
using Uri = Android.Net.Uri;
using Color = Android.Graphics.Color;
using View = Android.Views.View;
using ListView = Android.Widget.ListView;
using ProgressBar = Android.Widget.ProgressBar;


namespace CaptivatePrime.Droid
{
    public partial class SearchPageRenderer : PageRenderer, View.IOnFocusChangeListener, AbsListView.IRecyclerListener
    {
        /// <summary>
        /// Both fields point to the same SearchView after AddSearchToToolBar. _searchView is the
        /// one used to detach its handlers before a new field replaces it or the renderer is
        /// disposed.
        /// </summary>
        private SearchView _searchView;
        private SearchView searchView;

        /// <summary>
        /// Taken from the CustomSearchPage if it has one, otherwise from the stored account. It is
        /// used here only to color the action bar.
        /// </summary>
        private AccountInfo accountInfo;
        /// <summary>
        /// Drawable that AddSearchToToolBar swaps in for the SearchView's built-in magnifier icon.
        /// </summary>
        private readonly int searchIcon = Resource.Drawable.ic_search_theme;
        private View view;
        private Context currentContext;
        private Activity activity;

        /// <summary>
        /// Static so that the nested SearchPostScrollListener, which has no renderer instance, can
        /// reach them. The renderer that ran setup most recently overwrites them.
        /// </summary>
        public static SearchPageViewModel viewModel;
        public static ProgressBar loader;
        /// <summary>
        /// Total list row count at the moment the last "fetch more" was triggered. It is reset to 0
        /// on a full refresh so that the next bottom-of-list scroll fires again.
        /// </summary>
        public static int prevItemCount;
        /// <summary>
        /// Number of arranged rows in the adapter after the last load. On an append, row prevCount
        /// - 1 is the old trailing footer, which gets replaced.
        /// </summary>
        public static int prevCount; //track of post got loaded
        private List<Post> arrangedPosts;

        /// <summary>
        /// Texts written into synthetic Post rows that ArragePosts inserts before and after each
        /// board's posts.
        /// </summary>
        private string BOARD_HEADER = "Board Header";
        private string BOARD_FOOTER = "Board Footer";

        private TextView noboards;
        private ListView boardslist;
        /// <summary>
        /// Set by ShowSocialSearchResults and cleared by HideSocialSearchResults. An emptied query
        /// hides the list only while this is true.
        /// </summary>
        private bool isOnSocialSearch;

        /// <summary>
        /// Constructor for a re-created Java peer. It stores no context, so currentContext stays
        /// unset on this path.
        /// </summary>
        public SearchPageRenderer(IntPtr javaReference, JniHandleOwnership transfer)
        {
        }

        public SearchPageRenderer(Context context) : base(context)
        {
            currentContext = context;
        }

        /// <summary>
        /// Runs setup only when a new element is attached and there is no previous one. Later
        /// element swaps therefore do not subscribe the page events twice.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);
            if (e?.NewElement == null || e?.OldElement != null)
                return;
            // Falls back to the static MainActivity.sContext when this renderer's Context is not a
            // MainActivity.
            var currentActivity = Context as MainActivity ?? MainActivity.sContext as MainActivity;
            accountInfo = (Element as CustomSearchPage)?.accountInfo;
            if (accountInfo == null)
            {
                accountInfo = Helper.Instance.getStoredAccountInfo();
            }

            if (accountInfo != null)
            {
                // getThemeColor turns the account's brand color into the bar background;
                // unreadable theme data gives white.
                var filledColor = new ColorDrawable(getThemeColor(accountInfo.ThemeData));
                currentActivity.ActionBar.SetBackgroundDrawable(filledColor);
            }

            if (Element != null)
            {
                // A missing view model ends setup before the search field is added.
                viewModel = (Element as SearchPage).ViewModel;
                if (viewModel == null)
                {
                    return;
                }

                // The page events are subscribed only in social mode; Dispose removes the same
                // seven handlers.
                if (viewModel.IsSocialEnabled)
                {
                    (Element as SearchPage).ShowMyPosts += ShowMyPosts;
                    (Element as SearchPage).ShowSocialSearchLoader += ShowSocialSearchLoader;
                    (Element as SearchPage).HideSocialSearchLoader += HideSocialSearchLoader;
                    (Element as SearchPage).ShowEmptyMessage += ShowEmptyMessage;
                    (Element as SearchPage).UpdateSearchBar += UpdateSearchBar;
                    (Element as SearchPage).HideSocialSearchResults += HideSocialSearchResults;
                    (Element as SearchPage).ShowSocialSearchResults += ShowSocialSearchResults;
                }
            }

            AddSearchToToolBar();
            ((Activity) Context).ActionBar.SetDisplayHomeAsUpEnabled(true);

            // Without social features, view, loader and boardslist stay null; the handlers that
            // use them are never subscribed in that case.
            if (!viewModel.IsSocialEnabled)
                return;

            try
            {
                activity = Context as Activity;
                if (activity == null)
                    return;
                // Inflated without attaching (false), then added by hand; OnLayout sizes it
                // because the Forms layout does not.
                view = activity.LayoutInflater.Inflate(Resource.Layout.SearchPage, this, false);
                loader = view.FindViewById<ProgressBar>(Resource.Id.searchProgress);
                AddView(view);
            }
            catch (Exception exception)
            {
                // On failure the error is logged and setup stops, leaving boardslist and noboards
                // unset.
                System.Diagnostics.Debug.WriteLine(exception);
                return;
            }

            boardslist = view.FindViewById<ListView>(Resource.Id.boardslist);
            noboards = view.FindViewById<TextView>(Resource.Id.noboards);

        }

        /// <summary>
        /// Other pages can replace the action bar's custom view, so the search field is rebuilt
        /// each time this page becomes visible.
        /// </summary>
        protected override void OnVisibilityChanged(View changedView, [GeneratedEnum] ViewStates visibility)
        {
            base.OnVisibilityChanged(changedView, visibility);
            var actionBar = ((Activity) Context).ActionBar;

            if (visibility == ViewStates.Visible)
            {
                AddSearchToToolBar();
                actionBar.SetDisplayHomeAsUpEnabled(true);
            }
        }

     
        

        /// <summary>
        /// Reads "brandColor" from the theme JSON as "#RGB" or "#RRGGBB". For example, "#1a8"
        /// doubles each digit to "11", "aa", "88", giving 17, 170, 136, and "#1A2B3C" gives 26, 43,
        /// 60. Invalid JSON, a missing key or bad hex falls to the catch, which returns white.
        /// </summary>
        private Color getThemeColor(string themeData)
        {
            try
            {
                var brandeColorRgb = JObject.Parse(themeData)["brandColor"].ToString();

                int brandColorRed;
                int brandColorBlue;
                int brandColorGreen;

                // Strings shorter than 7 characters are read as the three-digit shorthand, one
                // character per channel.
                if (brandeColorRgb.Length < 7)
                {
                    brandColorRed = Convert.ToInt32(brandeColorRgb[1] + brandeColorRgb[1].ToString(), 16);
                    brandColorGreen = Convert.ToInt32(brandeColorRgb[2] + brandeColorRgb[2].ToString(), 16);
                    brandColorBlue = Convert.ToInt32(brandeColorRgb[3] + brandeColorRgb[3].ToString(), 16);
                }
                else
                {
                    brandColorRed = Convert.ToInt32(brandeColorRgb.Substring(1, 2), 16);
                    brandColorGreen = Convert.ToInt32(brandeColorRgb.Substring(3, 2), 16);
                    brandColorBlue = Convert.ToInt32(brandeColorRgb.Substring(5, 2), 16);
                }

                return Android.Graphics.Color.Rgb(brandColorRed, brandColorGreen, brandColorBlue);
            }
            catch (Exception exception)
            {
                return Android.Graphics.Color.ParseColor("#FFFFFF");
            }
        }

        /* this method shows a loader aibove spinner on page*/
        private async void ShowSocialSearchLoader(object sender, EventArgs e)
        {
            // Uses the static loader, so it relies on the social layout having been inflated.
            loader.Visibility = ViewStates.Visible;
        }

        /* this method hides a loader aibove spinner on page*/
        private async void HideSocialSearchLoader(object sender, EventArgs e)
        {
            loader.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Raised by the page to rebuild the action bar search field and restore the up arrow.
        /// </summary>
        private async void UpdateSearchBar(object sender, EventArgs e)
        {
            AddSearchToToolBar();
            ((Activity) Context).ActionBar.SetDisplayHomeAsUpEnabled(true);
        }

        private void SearchIsOnline(object sender, EventArgs e)
        {
            updateSearchView();
        }

        /// <summary>
        /// Switching the input type to Null while offline stops the field from taking text; online
        /// it takes plain text again. It needs searchView, so it runs after AddSearchToToolBar
        /// creates it.
        /// </summary>
        private void updateSearchView()
        {
            if (viewModel != null)
            {
                if (!viewModel.IsOnline)
                {
                    searchView.SetInputType(InputTypes.Null);
                }
                else
                {
                    searchView.SetInputType(InputTypes.ClassText);
                }
            }
        }

        /* this shows the user posts */
        private async void ShowMyPosts(object sender, EventArgs e)
        {
            loader.Visibility = ViewStates.Gone;
            boardslist.Visibility = ViewStates.Visible;
            // A fresh scroll listener is attached on each load, so it replaces any earlier one.
            boardslist.SetOnScrollListener(new SearchPostScrollListener(boardslist));
            boardslist.SetRecyclerListener(this);
            // Copying the view model's collection keeps the awaits below working on a fixed
            // snapshot.
            List<Post> listitemSource = new List<Post>(viewModel.MyPostsItemSource);
            if (listitemSource == null || listitemSource.Count == 0)
            {
                ShowEmptyMessage(sender, e);
                return;
            }

            // The posts are enriched with embed and video data before grouping, so the adapter
            // receives completed items.
            await Helper.Instance.GetIframelyForPosts(listitemSource);
            await Helper.Instance.GetVideosFromVideoID(listitemSource);
            ArragePosts(listitemSource);
            // Up to 10 source posts counts as a first page, and the adapter contents are replaced.
            // More posts means the list grew, so only the new rows are appended. Example: the
            // first load gives 12 rows and prevCount = 12; a later load gives 20 rows, so row 11
            // (the old footer) is removed and rows 11 through 19 are added, which is GetRange(11,
            // 20 - 12 + 1).
            if (listitemSource.Count <= 10)
            {
                if (boardslist.Adapter == null)
                {
                    boardslist.Adapter = new PostViewAdapter(activity, 100, arrangedPosts);
                }
                else
                {
                    int newcount = arrangedPosts.Count;
                    ((PostViewAdapter) boardslist.Adapter).Clear();
                    ((PostViewAdapter) boardslist.Adapter).AddAll(arrangedPosts.GetRange(0, newcount));
                    ((PostViewAdapter) boardslist.Adapter).NotifyDataSetChanged();
                }

                // prevCount marks where the next append starts. prevItemCount is reset so that
                // reaching the bottom can trigger a fetch again.
                prevCount = arrangedPosts.Count;
                prevItemCount = 0;
            }
            else
            {
                var newcount = arrangedPosts.Count;
                Post removepost = ((PostViewAdapter) boardslist.Adapter).GetItem(prevCount - 1);
                ((PostViewAdapter) boardslist.Adapter).Remove(removepost);
                ((PostViewAdapter) boardslist.Adapter).AddAll(arrangedPosts.GetRange(prevCount - 1, newcount - prevCount + 1));
                ((PostViewAdapter) boardslist.Adapter).NotifyDataSetChanged();
                prevCount = arrangedPosts.Count;
            }
        }

        /* this shows the all posts */
        private async void ShowAllPosts(object sender, EventArgs e)
        {
            // Same flow as ShowMyPosts, except it reads AllPostsItemSource, skips the video lookup
            // and leaves the list's visibility unchanged.
            loader.Visibility = ViewStates.Gone;
            boardslist.SetOnScrollListener(new SearchPostScrollListener(boardslist));
            boardslist.SetRecyclerListener(this);
            List<Post> listitemSource = new List<Post>(viewModel.AllPostsItemSource);
            if (listitemSource == null || listitemSource.Count == 0)
            {
                ShowEmptyMessage(sender, e);
                return;
            }

            await Helper.Instance.GetIframelyForPosts(listitemSource);
            ArragePosts(listitemSource);
            if (listitemSource.Count <= 10)
            {
                if (boardslist.Adapter == null)
                {
                    boardslist.Adapter = new PostViewAdapter(activity, 100, arrangedPosts);
                }
                else
                {
                    int newcount = arrangedPosts.Count;
                    ((PostViewAdapter) boardslist.Adapter).Clear();
                    ((PostViewAdapter) boardslist.Adapter).AddAll(arrangedPosts.GetRange(0, newcount));
                    ((PostViewAdapter) boardslist.Adapter).NotifyDataSetChanged();
                }

                prevCount = arrangedPosts.Count;
                prevItemCount = 0;
            }
            else
            {
                var newcount = arrangedPosts.Count;
                Post removepost = ((PostViewAdapter) boardslist.Adapter).GetItem(prevCount - 1);
                ((PostViewAdapter) boardslist.Adapter).Remove(removepost);
                ((PostViewAdapter) boardslist.Adapter).AddAll(arrangedPosts.GetRange(prevCount - 1, newcount - prevCount + 1));
                ((PostViewAdapter) boardslist.Adapter).NotifyDataSetChanged();
                prevCount = arrangedPosts.Count;
            }
        }

        /// <summary>
        /// Builds arrangedPosts by wrapping each run of consecutive posts from the same board in a
        /// header and a footer row. Example: boards A, A, B give [Header A, p1, p2, Footer A,
        /// Header B, p3, Footer B]. A, B, A gives three separate groups, and posts with no Parent
        /// are dropped. An input with no parented posts yields an empty list with no footer.
        /// </summary>
        private void ArragePosts(List<Post> posts)
        {
            arrangedPosts = new List<Post>();
            int i;

            for (i = 0; i < posts.Count; i++)
            {
                if (posts[i].Parent != null)
                {
                    // The first post with a Parent opens the first board; each later post is
                    // compared with the last post that was added.
                    if (arrangedPosts.Count == 0)
                    {
                        Post headerpost = new Post();
                        headerpost.Parent = posts[i].Parent;
                        headerpost.Text = BOARD_HEADER;
                        arrangedPosts.Add(headerpost);
                        arrangedPosts.Add(posts[i]);
                    }
                    else if (posts[i].Parent.Id != arrangedPosts[arrangedPosts.Count - 1].Parent.Id)
                    {
                        Post footerpost = new Post();
                        footerpost.Parent = arrangedPosts[arrangedPosts.Count - 1].Parent;
                        footerpost.Text = BOARD_FOOTER;
                        arrangedPosts.Add(footerpost);

                        Post headerpost = new Post();
                        headerpost.Parent = posts[i].Parent;
                        headerpost.Text = BOARD_HEADER;
                        arrangedPosts.Add(headerpost);
                        arrangedPosts.Add(posts[i]);
                    }
                    else
                    {
                        arrangedPosts.Add(posts[i]);
                    }
                }
            }

            // The final footer takes its board from the last post that was added.
            if (arrangedPosts.Count > 0)
            {
                Post footerpost = new Post();
                footerpost.Text = BOARD_FOOTER;
                footerpost.Parent = arrangedPosts[arrangedPosts.Count - 1].Parent;
                arrangedPosts.Add(footerpost);
            }
        }

        private void HideSocialSearchResults(object sender, EventArgs e)
        {
            // Invisible hides the list but keeps its space in the layout.
            boardslist.Visibility = ViewStates.Invisible;
            isOnSocialSearch = false;
        }

        private void ShowSocialSearchResults(object sender, EventArgs e)
        {
            boardslist.Visibility = ViewStates.Visible;
            isOnSocialSearch = true;
        }

        /// <summary>
        /// Hides both the loader and the list; the noboards label is not changed here.
        /// </summary>
        private void ShowEmptyMessage(object sender, EventArgs e)
        {
            loader.Visibility = ViewStates.Gone;
            boardslist.Visibility = ViewStates.Invisible;
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);
            if (view == null)
                return;

            // Example: with r - l = 1080 and b - t = 1920, the inflated view is measured at
            // exactly 1080 × 1920 and placed at the renderer's origin.
            var msw = MeasureSpec.MakeMeasureSpec(r - l, MeasureSpecMode.Exactly);
            var msh = MeasureSpec.MakeMeasureSpec(b - t, MeasureSpecMode.Exactly);
            view.Measure(msw, msh);
            view.Layout(0, 0, r - l, b - t);
        }

        protected override void Dispose(bool disposing)
        {
            // Detaches the search field's handlers so the field, which lives on in the action bar,
            // no longer calls into this renderer.
            if (_searchView != null)
            {
                _searchView.QueryTextChange -= searchView_QueryTextChange;
                _searchView.QueryTextSubmit -= searchView_QueryTextSubmit;
            }

            if (disposing && Element is SearchPage page)
            {
                page.ShowMyPosts -= ShowMyPosts;
                page.ShowSocialSearchLoader -= ShowSocialSearchLoader;
                page.HideSocialSearchLoader -= HideSocialSearchLoader;
                page.ShowEmptyMessage -= ShowEmptyMessage;
                page.UpdateSearchBar -= UpdateSearchBar;
                page.HideSocialSearchResults -= HideSocialSearchResults;
                page.ShowSocialSearchResults -= ShowSocialSearchResults;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Parses the brand color like getThemeColor does, then picks a readable text color using
        /// the luma weights 0.299, 0.587 and 0.114. Example: "#FFCC00" gives 76.2 + 119.7 + 0 =
        /// 195.9, which is at least 128, so black; "#003366" gives 0 + 29.9 + 11.6 = 41.6, so
        /// white. A parse failure returns black.
        /// </summary>
        private Color SetTitleColor(string themeData)
        {
            try
            {
                var brandeColorRgb = JObject.Parse(themeData)["brandColor"].ToString();

                int brandColorRed;
                int brandColorBlue;
                int brandColorGreen;

                if (brandeColorRgb.Length < 7)
                {
                    brandColorRed = Convert.ToInt32(brandeColorRgb[1] + brandeColorRgb[1].ToString(), 16);
                    brandColorGreen = Convert.ToInt32(brandeColorRgb[2] + brandeColorRgb[2].ToString(), 16);
                    brandColorBlue = Convert.ToInt32(brandeColorRgb[3] + brandeColorRgb[3].ToString(), 16);
                }
                else
                {
                    brandColorRed = Convert.ToInt32(brandeColorRgb.Substring(1, 2), 16);
                    brandColorGreen = Convert.ToInt32(brandeColorRgb.Substring(3, 2), 16);
                    brandColorBlue = Convert.ToInt32(brandeColorRgb.Substring(5, 2), 16);
                }

                if (brandColorRed * 0.299 + brandColorGreen * 0.587 + brandColorBlue * 0.114 >= 128)
                {
                    return Android.Graphics.Color.ParseColor("#000000");
                }
                else
                {
                    return Android.Graphics.Color.ParseColor("#FFFFFF");
                }
            }
            catch (Exception exception)
            {
                return Android.Graphics.Color.ParseColor("#000000");
            }
        }

        private void searchView_QueryTextSubmit(object sender, SearchView.QueryTextSubmitEventArgs e)
        {
            if (e == null)
                return;

            var page = Element as SearchPage;

            if (page == null)
                return;

            // Submitting an empty query resets the view model's loading state, re-adds its search
            // stream observer and hides social results if they are showing.
            if (string.IsNullOrEmpty(e?.Query))
            {
                page.ViewModel.IsLoading = false;
                page.ViewModel.addObserverToSearchStream();
                if (viewModel.IsSocialEnabled && isOnSocialSearch)
                {
                    HideSocialSearchResults(this, EventArgs.Empty);
                }
            }

            // SearchText is set before the command runs, so the search uses the submitted text.
            page.ViewModel.SearchText = e?.Query;
            (page as CustomSearchPage)?.SearchCommand?.Execute(Unit.Default);
            // Marks the submit as handled so the SearchView does not run its own submit action.
            e.Handled = true;
        }

        private void searchView_QueryTextChange(object sender, SearchView.QueryTextChangeEventArgs e)
        {
            var page = Element as SearchPage;
            // Finds the SearchView's inner text field through the framework id, so its font and
            // colors can be styled.
            int id = base.Resources.GetIdentifier("android:id/search_src_text", "drawable", Android.App.Application.Context.PackageName);
            EditText textView = (EditText) searchView.FindViewById(id);

            if (page == null)
                return;

            
            // While empty, the field shows its hint in gray italic and the search state is reset,
            // as on an empty submit. Once text is typed, it switches to the regular font in black.
            if (string.IsNullOrEmpty(e?.NewText))
            {
                var txtFace = Typeface.CreateFromAsset(Context.Assets, "SourceSansPro-It.ttf");
                textView.SetTypeface(txtFace, TypefaceStyle.Normal);
                textView.SetHintTextColor(Color.Gray);
                page.ViewModel.IsLoading = false;
                page.ViewModel.addObserverToSearchStream();
                if (viewModel.IsSocialEnabled && isOnSocialSearch)
                {
                    HideSocialSearchResults(this, EventArgs.Empty);
                }
            }
            
            else
            {
                var txtFace = Typeface.CreateFromAsset(Context.Assets, "SourceSansPro-Regular.ttf");
                textView.SetTypeface(txtFace, TypefaceStyle.Normal);
                textView.SetTextColor(Color.Black);
            }
            
            // Every keystroke updates SearchText, even when the text is empty.
            page.ViewModel.SearchText = e?.NewText;
        }

        /// <summary>
        /// Registered as the query-text focus listener. While the field holds focus, focus is
        /// requested again after 200 ms; the timer callback returns false, so it runs once.
        /// </summary>
        public void OnFocusChange(View v, bool hasFocus)
        {
            if (searchView != null)
            {
                if (searchView.HasFocus)
                {
                    Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
                    {
                        searchView.RequestFocus();
                        return false;
                    });
                }
            }
        }
        /// <summary>
        /// Loads more posts when the list is scrolled to its end. It works through the renderer's
        /// static fields, because it holds no renderer reference.
        /// </summary>
        class SearchPostScrollListener : Java.Lang.Object, AbsListView.IOnScrollListener
        {

            readonly ListView super;
            public new IntPtr Handle { get { return base.Handle; } private set { } }

            public SearchPostScrollListener()
            {
            }

            public SearchPostScrollListener(IntPtr javaReference, JniHandleOwnership transfer)
            {
            }
            public SearchPostScrollListener(Context context)
            {

            }

            public SearchPostScrollListener(ListView super)
            {
                this.super = super;
            }
            public new void Dispose()
            {
                base.Dispose();
            }

            public void OnScroll(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount)
            {
                //Logic to continue loading post
                int lastInScreen = firstVisibleItem + visibleItemCount;
                // The last visible position equals the total only when the last row is on screen.
                // Example: first 15, 5 visible, total 20. The check for 0 stops an empty list from
                // triggering.
                if (lastInScreen != 0 && lastInScreen == totalItemCount)
                {
                    // A fetch starts only if none is pending (loader hidden) and the list size
                    // changed since the last trigger. This stops repeated scroll events at the
                    // same total from firing the command again.
                    if (loader.Visibility == ViewStates.Gone && prevItemCount != totalItemCount)
                    {
                        prevItemCount = totalItemCount;
                        loader.Visibility = ViewStates.Visible;
                        // The command runs on the thread pool with the helper's cancellation
                        // token; if that token is cancelled before the task starts, it never runs.
                        Task.Run(() =>
                        {
                            Observable.Return(Unit.Default).InvokeCommand(viewModel.FetchMoreMyPosts);
                        }, Helper.Instance.TokenSource.Token);
                    }
                }
            }
            public void OnScrollStateChanged(AbsListView view, [GeneratedEnum] ScrollState scrollState)
            {
            }
        }
        /// <summary>
        /// Returns false so that Device.StartTimer calls it only once.
        /// </summary>
        private bool RequestSearchFocus()
        {
            searchView.RequestFocus();
            return false;
        }

        /// <summary>
        /// Puts a search field into the action bar, with the page's current text and the search
        /// icon; it is made again each time because other pages replace the action bar's view.
        /// </summary>
        private void AddSearchToToolBar()
        {
            var actionBar = ((Activity) Context).ActionBar;
            // The old field's handlers are removed first, so the replaced SearchView does not keep
            // firing into this renderer.
            if (_searchView != null)
            {
                _searchView.QueryTextChange -= searchView_QueryTextChange;
                _searchView.QueryTextSubmit -= searchView_QueryTextSubmit;
                _searchView.Close -= searchView_Close;
            }

            searchView = new SearchView(Context);
            _searchView = searchView;
            // Starts expanded, with no collapsed icon state.
            searchView.SetIconifiedByDefault(false);
            searchView.SetQueryHint(CaptivatePrime.Resources.Strings.Search);
            // Restores the existing query with submit set to false, so no submit event fires.
            if (!string.IsNullOrEmpty(viewModel?.SearchText))
            {
                searchView.SetQuery(viewModel.SearchText, false);
            }
            int iconId = Resources.GetIdentifier("android:id/search_mag_icon", null, null);
            // The icon may not be found by id, so the null-conditional avoids a failure and keeps
            // the default icon.
            searchView.FindViewById<ImageView>(iconId)?.SetImageResource(searchIcon);

            searchView.QueryTextChange += searchView_QueryTextChange;
            searchView.QueryTextSubmit += searchView_QueryTextSubmit;
            searchView.Close += searchView_Close;
            searchView.SetOnQueryTextFocusChangeListener(this);
            // Applies the current online state to the new field's input type.
            updateSearchView();

            // The field fills the whole action bar, and the title is hidden so they do not
            // overlap.
            actionBar.SetCustomView(searchView, new ActionBar.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
            actionBar.SetDisplayShowCustomEnabled(true);
            actionBar.SetDisplayShowTitleEnabled(false);
            // Focus is requested after a 200 ms delay rather than at once.
            Device.StartTimer(TimeSpan.FromMilliseconds(200), RequestSearchFocus);
        }

        private async void searchView_Close(object sender, SearchView.CloseEventArgs e)
        {
            var page = Element as SearchPage;
            if (page.ViewModel != null)
            {
                // Closing the search field runs the view model's back command.
                Observable.Return(Unit.Default).InvokeCommand(page.ViewModel.BackButton);
            }

        }

        /// <summary>
        /// Menu-item expand listener that runs the page's back command when the item collapses.
        /// Returning true from both callbacks lets the expand and the collapse go ahead.
        /// </summary>
        class ExpandListener : Java.Lang.Object, AndroidX.Core.View.MenuItemCompat.IOnActionExpandListener
        {
            private SearchPage searchPage;

            public ExpandListener(SearchPage sPage)
            {
                searchPage = sPage;
            }

            public bool OnMenuItemActionCollapse(IMenuItem item)
            {
                Observable.Return(Unit.Default).InvokeCommand(searchPage.ViewModel.BackButton);

                return true;
            }

            public bool OnMenuItemActionExpand(IMenuItem item)
            {
                return true;
            }
        }

        /// <summary>
        /// Called because ShowMyPosts registers this renderer as the list's recycler listener. Each
        /// row moved to the scrap heap is passed to AndroidUtils.RecycleBitmaps.
        /// </summary>
        public void OnMovedToScrapHeap(View view)
        {
            AndroidUtils.Instance.RecycleBitmaps(view);
        }
    }
}
