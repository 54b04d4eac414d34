/*
 * Renders the boards page natively on Android. It inflates a layout with two tabs (My Boards and
 * All Boards), a swipe-to-refresh list of posts and an empty/offline message, and it restyles the
 * activity's action bar from the account's theme data. The tab handlers and the refresh gesture
 * run view model commands, and the Xamarin.Forms page later raises ShowMyPosts, ShowAllPosts or
 * ShowEmptyMessage. The matching Show handler copies the view model's posts, enriches them, groups
 * them into header/post/footer rows and fills the list adapter. The active tab is tracked by
 * showingMyBoard and by which tab label is disabled, and paging state lives in static fields
 * shared with the nested scroll listener.
 */
using System;
using Android.App;
using Android.Content;
using AndroidX.SwipeRefreshLayout.Widget;
using System.Collections.Generic;
using Android.Runtime;
using Android.Media;
using Android.OS;
using System.Linq;
using System.Threading.Tasks;
using CaptivatePrime.Model;
using CaptivatePrime.ViewModels;
using Splat;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using CaptivatePrime.Utils;
using Page = Xamarin.Forms.Page;
using Android.Webkit;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;
using Android.Content.PM;
using Plugin.DownloadManager;
using ModernHttpClient;
using Android.Content.Res;

using System.Net.Http;
using TextView = Android.Widget.TextView;
using View = Android.Views.View;
using Color = Android.Graphics.Color;
using ListView = Android.Widget.ListView;
using ProgressBar = Android.Widget.ProgressBar;
using RelativeLayout = Android.Widget.RelativeLayout;
using Android.Widget;
using Android.Views;
using CaptivatePrime.Services;
using Android.Graphics.Drawables;
using Android.Graphics;
using System.Reactive.Linq;
using System.Reactive;
using Newtonsoft.Json.Linq;
using ReactiveUI;

[assembly: ExportRenderer(typeof(MyBoardsPage), typeof(CaptivatePrime.Droid.MyBoardsPageRenderer))]
namespace CaptivatePrime.Droid
{
    public class MyBoardsPageRenderer: PageRenderer, AbsListView.IRecyclerListener
    {
        View view;
        Context currentContext;
        Activity activity;
        /// <summary>
        /// Static so the nested BoardsScrollListener can reach the view model without a reference
        /// to the renderer; it is set on each OnElementChanged.
        /// </summary>
        public static MyBoardsViewModel viewModel;
        /// <summary>
        /// Static for the same reason as viewModel. A visible loader also means a fetch is in
        /// progress, and the scroll listener uses it to avoid asking for another page.
        /// </summary>
        public static ProgressBar loader;
        /// <summary>
        /// List length (totalItemCount) at which the scroll listener last asked for more posts. It
        /// stops a repeat request while the user stays at the same end of the list, and it is reset
        /// to 0 when a first page is rendered.
        /// </summary>
        public static int prevItemCount;
        /// <summary>
        /// Number of rows the adapter held after the last render. Paging uses it to find the
        /// trailing footer row and the first new row to append.
        /// </summary>
        public static int prevCount;
        /// <summary>
        /// Posts of the active tab with synthetic header and footer rows inserted by ArragePosts.
        /// It is null right after a tab switch, until the new posts arrive.
        /// </summary>
        List<Model.Post>  arrangedPosts;
        private TextView myboards;
        private TextView allboards;
        private TextView explore;
        private TextView noboards;
        private ImageView offlineImage;
        private View myboardsLiner;
        private View allboardsLiner;
        private ListView boardslist;
        private BoardsScrollListener boardsScrollListener;
        /// <summary>
        /// True while the My Boards tab is active. It is static so the scroll listener can pick
        /// which source and fetch command to use.
        /// </summary>
        public static bool showingMyBoard;
        private SwipeRefreshLayout refreshLayout;
        /// <summary>
        /// Guards the three MessagingCenter subscriptions so a second OnElementChanged on the same
        /// renderer does not register them twice.
        /// </summary>
        bool _messageSubscribed;

        /// <summary>
        /// Set by SetCustomActionBar when the unread announcement count is above zero. It decides
        /// whether the announcement icon gets its image and click handler.
        /// </summary>
        bool _showAnnButton;
        /// <summary>
        /// Text values that mark the synthetic rows ArragePosts inserts before and after each
        /// board's run of posts.
        /// </summary>
        private readonly string BOARD_HEADER = "Board Header";
        private readonly string BOARD_FOOTER = "Board Footer";
        /// <summary>
        /// Icon asset names that SetCustomActionBar switches to the white variants when the title
        /// text is drawn white on a dark brand color.
        /// </summary>
        private string searchIcon = "searchBlack.png";
        private string annIcon = "announcement_topbar_black.png";

        /// <summary>
        /// Constructor that the Android runtime uses to wrap an existing Java object. It sets no
        /// fields, so currentContext stays null on such an instance.
        /// </summary>
        public MyBoardsPageRenderer(IntPtr a, JniHandleOwnership b)
        {

        }

        public MyBoardsPageRenderer(Context context): base(context)
        {
            currentContext = context;
        }

        /// <summary>
        /// Sets the renderer up once for a newly attached page. It hooks the page's events,
        /// inflates the native layout, asks the view model to load, applies the initial My Boards
        /// tab styling and subscribes to the action bar messages.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);
            var ctc = Context as MainActivity;
           
            // Returns when an old element is being replaced or the renderer is being detached, so
            // handlers are only attached for a fresh page.
            if (e.OldElement != null || Element == null)
            {
                return;
            }
            if (Element!=null)
            {
                (this.Element as MyBoardsPage).ShowMyPosts += ShowMyPosts;
                (this.Element as MyBoardsPage).ShowAllPosts += ShowAllPosts;
                (this.Element as MyBoardsPage).ShowEmptyMessage += ShowEmptyMessage;
                // Copied into the static field before Refresh runs below, because the Show
                // handlers and the scroll listener read it from there.
                viewModel = (Element as MyBoardsPage).ViewModel;
            }
            
            try
            {
                activity = Context as Android.App.Activity;
                // The layout is inflated without attaching (false) and then added as a child with
                // AddView. It is sized by hand in OnLayout.
                view = activity.LayoutInflater.Inflate(Resource.Layout.MyBoardsPageLayout, this, false);
                loader= view.FindViewById<ProgressBar>(Resource.Id.Loader);
                refreshLayout = view.FindViewById<SwipeRefreshLayout>(Resource.Id.paginationRefreshBoard);
                refreshLayout.Refresh += RefreshLayout_Refresh;
                this.AddView(view);
                // Starts loading only after the layout exists, so the Show handlers raised when
                // the data arrives find the loader and list already in place.
                viewModel?.Refresh();   
            }
            catch (Exception)
            {
             
            }
            
            // The view lookups below depend on the inflate above having set view.
            var newPost = view.FindViewById<ImageView>(Resource.Id.createNewPost);

            myboards = view.FindViewById<TextView>(Resource.Id.myboards);
            allboards = view.FindViewById<TextView>(Resource.Id.allboard);
            explore = view.FindViewById<TextView>(Resource.Id.explore);
            offlineImage= view.FindViewById<ImageView>(Resource.Id.oImage);
            myboardsLiner = view.FindViewById<View>(Resource.Id.myboardsLiner);
            allboardsLiner = view.FindViewById<View>(Resource.Id.allboardsLiner);
            boardslist = view.FindViewById<ListView>(Resource.Id.boardsList);
            boardsScrollListener = new BoardsScrollListener();
            noboards = view.FindViewById<TextView>(Resource.Id.noBoards);
            Typeface tf_semibold = Typeface.CreateFromAsset(currentContext.Assets, "SourceSansPro-Semibold.ttf");
            myboards.SetTypeface(tf_semibold, Android.Graphics.TypefaceStyle.Normal);
            myboards.TextSize = 16f;
            myboards.SetTextColor(Color.Rgb(0, 0, 0));
            Typeface tf_regular = Typeface.CreateFromAsset(currentContext.Assets, "SourceSansPro-Regular.ttf");
            allboards.SetTypeface(tf_regular, Android.Graphics.TypefaceStyle.Normal);
            allboards.TextSize = 16f;
            allboards.SetTextColor(Color.Rgb(137, 137, 137));
            myboards.Text = CaptivatePrime.Resources.Strings.MyBoards;
            allboards.Text = CaptivatePrime.Resources.Strings.AllBoards;
            myboards.Click += GoToMyBoards;
            allboards.Click += GoToAllBoards;
            explore.Click += GoToAllBoards;
            newPost.Click += CreateNewPost_Click;
            // Starting state: My Boards is the selected tab. Its label is disabled so tapping it
            // does nothing, and ShowMyPosts (which checks !myboards.Enabled) will render.
            myboards.Enabled = false;
            offlineImage.Visibility = ViewStates.Gone;
            allboards.Enabled = true;
            showingMyBoard = true;
            if (!_messageSubscribed)
            {

                // The handler captures ctc, the MainActivity from this element change, and looks
                // the icon up in that activity's views. The lookup can return null when the custom
                // action bar is not inflated, which is why the result is checked.
                MessagingCenter.Subscribe<string>(this, "ShowAnnOnHeader", (sender) =>
                {
                    var annouIcon = (ImageView)((Activity)ctc).FindViewById(Resource.Id.announcementIcon);
                    if (annouIcon != null)
                    { annouIcon.Visibility = ViewStates.Visible;
                        annouIcon.Clickable = true; }
                });

               
                // Hiding the icon also replaces the search icon's layout parameters with a
                // match-parent width and end gravity, so the search icon moves to the end of the
                // bar.
                MessagingCenter.Subscribe<string>(this, "HideAnnFromHeader", (sender) =>
                {
                    var annouIcon = (ImageView)((Activity)ctc).FindViewById(Resource.Id.announcementIcon);
                    if (annouIcon != null)
                    {
                        annouIcon.Visibility = ViewStates.Invisible;
                        annouIcon.Clickable = false;
                        // Match-parent width and wrap-content height for the search icon once the
                        // announcement icon is hidden.
                        RelativeLayout.LayoutParams nlp = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                        var searchParent = (ImageView)((Activity)ctc).FindViewById(Resource.Id.searchParent);
                        if (searchParent != null)
                        {
                            searchParent.SetForegroundGravity(GravityFlags.End);
                            searchParent.LayoutParameters = nlp;
                        }
                    }
                });

                // Lets other code ask for the action bar to be rebuilt, for example after account
                // or theme data changes. Errors are swallowed so a failed restyle does not crash
                // the message dispatch.
                MessagingCenter.Subscribe<string>(this, "SetActionBar", (sender) =>
                {
                    try
                    {
                        SetCustomActionBar();
                    }
                    catch (Exception)
                    {
                        
                    }
                });


            }
            // Set after the block so it stays true for this renderer's lifetime; Dispose removes
            // the subscriptions.
            _messageSubscribed = true;

        }

        /// <summary>
        /// A page that is gone (popped, or left behind at sign-out) no longer answers the
        /// messages, as CustomBrandPageRenderer does for SetActionBar.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Unsubscribes all three messages that OnElementChanged subscribed, keyed on this
            // renderer as the subscriber.
            MessagingCenter.Unsubscribe<string>(this, "ShowAnnOnHeader");
            MessagingCenter.Unsubscribe<string>(this, "HideAnnFromHeader");
            MessagingCenter.Unsubscribe<string>(this, "SetActionBar");
            base.Dispose(disposing);
        }

        /// <summary>
        /// Pull-to-refresh reloads the first page of whichever tab is active. The spinner is turned
        /// off by the Show handler when the data arrives.
        /// </summary>
        private void RefreshLayout_Refresh(object sender, EventArgs e)
        {
            if(showingMyBoard)
            {
                // The command runs on a thread-pool task with the shared Helper token, so a
                // cancelled token keeps the task from starting.
                Task.Run(() => Observable.Return(Unit.Default).InvokeCommand(viewModel.GetMyPosts), Helper.Instance.TokenSource.Token);
            }
            else
            {
                Task.Run(() => Observable.Return(Unit.Default).InvokeCommand(viewModel.GetAllPosts), Helper.Instance.TokenSource.Token);
            }
            
        }
        private void CreateNewPost_Click(object sender, EventArgs e)
        {
            // Opens the post editor modally, with both constructor arguments null.
            Splat.Locator.CurrentMutable.GetService<INavigationService>().PushModalAsync(new CreatePostViewModel(null, null));
        }

        /// <summary>
        /// Renders My Boards posts when the page reports they are loaded. With 10 or fewer source
        /// posts it treats the data as a first page and replaces the adapter contents. Otherwise it
        /// treats it as a longer list and appends only the rows past what is already shown.
        /// </summary>
        private async void ShowMyPosts(object sender, EventArgs e)
        {
            // The refresh spinner is stopped even when the other tab is active, because this event
            // also ends a pull-to-refresh.
            if (refreshLayout != null && refreshLayout.Refreshing)
            {
                refreshLayout.Refreshing = false;
            }
            // A disabled My Boards label means that tab is selected. If All Boards is showing,
            // this result is ignored.
            if (!myboards.Enabled)
            {
                loader.Visibility = ViewStates.Gone;
                boardslist.SetOnScrollListener(boardsScrollListener);
                // Row recycling for the list is registered here, so bitmaps of rows that scroll
                // off are freed by OnMovedToScrapHeap.
                boardslist.SetRecyclerListener(this);
                // Works on a copy so the awaited enrichment below does not depend on the view
                // model's collection staying the same.
                List<Model.Post> listitemSource = new List<Model.Post>();
                listitemSource.AddRange(viewModel.MyPostsItemSource);
                // Fills in link previews and video data on the copied posts before they become
                // rows. Both calls are awaited, so the tab may change meanwhile.
                await Helper.Instance.GetIframelyForPosts(listitemSource);
                await Helper.Instance.GetVideosFromVideoID(listitemSource);
                // Checked again after the awaits: if the user switched to All Boards during
                // enrichment, these posts would overwrite the other tab's list.
                if (myboards.Enabled)
                {
                    return;
                }
                ArragePosts(listitemSource);
                // The test uses the source post count, not the arranged row count. So a first page
                // of up to 10 posts is shown whole, and larger lists go through the append branch,
                // which expects an adapter already filled with the earlier rows.
                if (listitemSource.Count <= 10)
                {
                    // First render creates the adapter over arrangedPosts, passing 100 as the
                    // second argument.
                    if (boardslist.Adapter == null)
                    {
                        boardslist.Adapter = new PostViewAdapter(activity, 100, arrangedPosts);
                    }
                    else
                    {
                        // A later first-page render clears and refills the existing adapter, so
                        // the ListView keeps the same adapter instance.
                        int count = arrangedPosts.Count;
                        ((PostViewAdapter)boardslist.Adapter).Clear();
                        ((PostViewAdapter)boardslist.Adapter).AddAll(arrangedPosts.GetRange(0, count));
                        ((PostViewAdapter)boardslist.Adapter).NotifyDataSetChanged();
                    }
                    // Records the row count for the append branch and resets the scroll listener's
                    // marker, so reaching the end of this page can trigger a fetch again.
                    prevCount = arrangedPosts.Count;
                    // Without this reset, a new list of the same length as the old one would never
                    // trigger a fetch when scrolled to the end.
                    prevItemCount = 0;
                }
                else
                {
                    // Append path. Example: a first page of boards A (5 posts) and B (5 posts)
                    // gives 14 rows (H,5,F,H,5,F), so prevCount is 14. If 10 more B posts arrive,
                    // there are 24 rows, so the row at 13 (B's old footer) is removed and rows
                    // 13..23 (11 rows: 10 posts and a new footer) are appended, giving 24.
                    int size = arrangedPosts.Count;
                    // Appends only when the new arrangement is at least as long as the shown rows
                    // minus the footer. It relies on the earlier rows being an unchanged prefix of
                    // the new arrangement.
                    if (size > (prevCount - 1))
                    {
                        // prevCount - 1 is the final footer row of the previous render. It is
                        // removed because ArragePosts puts the footer after the new posts instead.
                        Post lastPost = ((PostViewAdapter)boardslist.Adapter).GetItem(prevCount - 1);
                        ((PostViewAdapter)boardslist.Adapter).Remove(lastPost);
                        ((PostViewAdapter)boardslist.Adapter).AddAll(arrangedPosts.GetRange(prevCount - 1, size - prevCount + 1));
                        ((PostViewAdapter)boardslist.Adapter).NotifyDataSetChanged();
                        // The next page appends from here.
                        prevCount = arrangedPosts.Count;
                    }
                }
                // Tab labels stay clickable; which tab is active is controlled through Enabled.
                myboards.Clickable = true;
              
            }
        }
        /// <summary>
        /// Mirror of ShowMyPosts for the All Boards tab. It reads AllPostsItemSource and renders
        /// only while the All Boards label is disabled (selected). Unlike ShowMyPosts, it does not
        /// register the recycler listener.
        /// </summary>
        private async void ShowAllPosts(object sender, EventArgs e)
        {
            if (refreshLayout != null && refreshLayout.Refreshing)
            {
                refreshLayout.Refreshing = false;
            }
            // A disabled All Boards label means that tab is selected. If My Boards is showing,
            // this result is ignored.
            if (!allboards.Enabled)
            {
                loader.Visibility = ViewStates.Gone;
                boardslist.SetOnScrollListener(boardsScrollListener);
                // Copy of the view model's posts, enriched in place below. Link previews and video
                // data are fetched before the tab is checked again.
                List<Model.Post> listitemSource = new List<Model.Post>();
                listitemSource.AddRange(viewModel.AllPostsItemSource);
                await Helper.Instance.GetIframelyForPosts(listitemSource);
                await Helper.Instance.GetVideosFromVideoID(listitemSource);
                // Drops the result if the user switched to My Boards during the awaited
                // enrichment.
                if (allboards.Enabled)
                {
                    return;
                }
                // Same threshold as in ShowMyPosts: 10 or fewer source posts replace the list,
                // more are appended after the old footer row.
                ArragePosts(listitemSource);
                if (listitemSource.Count <= 10)
                {
                    if (boardslist.Adapter == null)
                    {
                        boardslist.Adapter = new PostViewAdapter(activity, 100, arrangedPosts);
                    }
                    else
                    {
                        int count = arrangedPosts.Count;
                        ((PostViewAdapter)boardslist.Adapter).Clear();
                        ((PostViewAdapter)boardslist.Adapter).AddAll(arrangedPosts.GetRange(0, count));
                        ((PostViewAdapter)boardslist.Adapter).NotifyDataSetChanged();
                    }
                    prevCount = arrangedPosts.Count;
                    prevItemCount = 0;
                }
                else
                {
                    // Append path, with the same arithmetic as in ShowMyPosts: drop the old final
                    // footer at prevCount - 1, then add every row from that index on.
                    int size = arrangedPosts.Count;
                    if(size > (prevCount - 1))
                    {
                        Post lastPost = ((PostViewAdapter)boardslist.Adapter).GetItem(prevCount - 1);
                        ((PostViewAdapter)boardslist.Adapter).Remove(lastPost);
                        ((PostViewAdapter)boardslist.Adapter).AddAll(arrangedPosts.GetRange(prevCount - 1, size - prevCount + 1));
                        ((PostViewAdapter)boardslist.Adapter).NotifyDataSetChanged();
                        prevCount = arrangedPosts.Count;
                    }
                }
                // All Boards stays clickable; which tab is active is controlled through Enabled.
                allboards.Clickable = true;

               
            }
        }

        /// <summary>
        /// Builds arrangedPosts by wrapping each run of consecutive posts from the same board
        /// (Parent.Id) in a synthetic header and footer post. Example: parents A, A, B give [Header
        /// A, p0, p1, Footer A, Header B, p2, Footer B]. A board whose posts are not adjacent gets
        /// a header/footer pair for each run. An empty input gives an empty list with no footer.
        /// </summary>
        private void ArragePosts(List<Model.Post> posts)
        {
            // A new list is built on every call, so the adapter's earlier rows are never changed
            // in place.
            arrangedPosts = new List<Model.Post>();
            for (int i = 0; i < posts.Count; i++)
            {
                // The first post always opens with a header for its board.
                if(i == 0)
                {
                    var post = new Post();
                    post.Parent = posts[i].Parent;
                    post.Text = BOARD_HEADER;
                    arrangedPosts.Add(post);
                    arrangedPosts.Add(posts[i]);
                }
                else if(posts[i].Parent.Id != posts[i-1].Parent.Id)
                {
                    // The footer closes the previous post's board before the header for the new
                    // board.
                    var post = new Post();
                    post.Parent = posts[i - 1].Parent;
                    post.Text = BOARD_FOOTER;
                    arrangedPosts.Add(post);
                    var header = new Post();
                    header.Parent = posts[i].Parent;
                    header.Text = BOARD_HEADER;
                    arrangedPosts.Add(header);
                    arrangedPosts.Add(posts[i]);
                }
                else
                {
                    arrangedPosts.Add(posts[i]);
                }
            }
            // Closes the last run. It is skipped when there were no posts, where posts[posts.Count
            // - 1] would not exist.
            if(arrangedPosts.Count > 0)
            {
                // The trailing footer is the row the append path removes before adding the next
                // page.
                var post = new Post();
                post.Text = BOARD_FOOTER;
                post.Parent = posts[posts.Count - 1].Parent;
                arrangedPosts.Add(post);
            }
        }
        /// <summary>
        /// Hides the loader and shows the offline message when there is no network. When online, it
        /// shows the empty-boards message with an explore link, but only if no posts have been
        /// arranged; otherwise the list is left as is.
        /// </summary>
        private void ShowEmptyMessage(object sender, EventArgs e)
        {
            loader.Visibility = ViewStates.Gone;
            // Checking the network first means offline wins even when arrangedPosts is empty.
            if (!DependencyService.Get<IPlatformServices>().CheckNetworkConnection())
            {
                boardslist.Visibility = ViewStates.Gone;
                noboards.Visibility = ViewStates.Visible;
                noboards.Text = CaptivatePrime.Resources.Strings.SocialOffline;
                offlineImage.Visibility = ViewStates.Visible;
            }
            else if (arrangedPosts == null || arrangedPosts.Count == 0)
            {
                // The explore label is attached to GoToAllBoards in OnElementChanged, so tapping
                // it switches tabs.
                boardslist.Visibility = ViewStates.Gone;
                noboards.Visibility = ViewStates.Visible;
                offlineImage.Visibility = ViewStates.Gone;
                explore.Visibility = ViewStates.Visible;
                explore.BringToFront();
                noboards.Text = CaptivatePrime.Resources.Strings.EmptyMyBoards;
                explore.Text = CaptivatePrime.Resources.Strings.ExploreAllBoards;
            }
        }
        /// <summary>
        /// Switches to My Boards. It restyles the tab labels and underline, empties the list, shows
        /// the loader and starts GetMyPosts. The ShowMyPosts raised afterwards fills the list.
        /// </summary>
        private void GoToMyBoards(object sender, EventArgs args)
        {
            if (refreshLayout != null && refreshLayout.Refreshing)
            {
                refreshLayout.Refreshing = false;
            }
            // Set before the command is started so the scroll listener and pull-to-refresh already
            // target My Boards.
            showingMyBoard = true;
            boardslist.Visibility = ViewStates.Visible;
            // Cleared so ShowEmptyMessage treats the tab as empty until ShowMyPosts arranges the
            // new posts.
            arrangedPosts = null;
            // Calls trackState1 with "MyBoardsVisited" and a null second argument.
            DependencyService.Get<IPlatformServices>().trackState1("MyBoardsVisited", null);
            Typeface tf_regular = Typeface.CreateFromAsset(currentContext.Assets, "SourceSansPro-Regular.ttf");
            Typeface tf_semibold = Typeface.CreateFromAsset(currentContext.Assets, "SourceSansPro-Semibold.ttf");
            myboards.SetTypeface(tf_semibold, Android.Graphics.TypefaceStyle.Normal);
            myboards.TextSize = 16f;
            myboards.SetTextColor(Color.Rgb(0, 0, 0));
            allboards.SetTypeface(tf_regular, Android.Graphics.TypefaceStyle.Normal);
            allboards.TextSize = 16f;
            allboards.SetTextColor(Color.Rgb(137, 137, 137));
            // The selected tab's liner gets the solid color, and the other tab's liner is made
            // transparent.
            myboardsLiner.SetBackgroundColor(Color.Rgb(243, 114, 84));
            allboardsLiner.SetBackgroundColor(Color.Transparent);
            // Clearing the adapter removes the other tab's rows while the new data loads.
            if (boardslist != null && boardslist.Adapter != null)
            {
                ((PostViewAdapter)boardslist.Adapter).Clear();
            }
            // The visible loader also stops the scroll listener from starting a page fetch during
            // the load.
            loader.Visibility = ViewStates.Visible;
            // Enabled flags are flipped before the command runs, so ShowMyPosts passes its
            // !myboards.Enabled test when the data arrives.
            myboards.Enabled = false;
            allboards.Enabled = true;
            // Runs on a thread-pool task with the shared cancellation token, as in
            // RefreshLayout_Refresh.
            Task.Run(() => Observable.Return(Unit.Default).InvokeCommand(viewModel.GetMyPosts), Helper.Instance.TokenSource.Token);
        }

        /// <summary>
        /// Switches to All Boards; it is also the click handler of the explore label. It resets the
        /// empty and offline views, restyles the tabs, clears the list, shows the loader and starts
        /// GetAllPosts.
        /// </summary>
        private void GoToAllBoards(object sender, EventArgs args)
        {
            if (refreshLayout != null && refreshLayout.Refreshing)
            {
                refreshLayout.Refreshing = false;
            }
            // Set before the fetch so the scroll listener pages through AllPostsItemSource.
            showingMyBoard = false;
            boardslist.Visibility = ViewStates.Visible;
            // Nulled so an empty-message check during the load sees no posts.
            arrangedPosts = null;
            DependencyService.Get<IPlatformServices>().trackState1("AllBoardsVisited", null);
            var boardsListView = FindViewById<ListView>(Resource.Id.boardsList);
            var tf_regular = Typeface.CreateFromAsset(currentContext.Assets, "SourceSansPro-Regular.ttf");
            var tf_semibold = Typeface.CreateFromAsset(currentContext.Assets, "SourceSansPro-Semibold.ttf");
            // Hides any empty or offline message left from My Boards, since All Boards is expected
            // to show the list.
            noboards.Visibility = ViewStates.Gone;
            offlineImage.Visibility = ViewStates.Gone;
            explore.Visibility = ViewStates.Gone;
            allboards.SetTypeface(tf_semibold, Android.Graphics.TypefaceStyle.Normal);
            allboards.TextSize = 16f;
            allboards.SetTextColor(Color.Rgb(0, 0, 0));
            myboards.SetTypeface(tf_regular, Android.Graphics.TypefaceStyle.Normal);
            myboards.TextSize = 16f;
            myboards.SetTextColor(Color.Rgb(137, 137, 137));
            allboardsLiner.SetBackgroundColor(Color.Rgb(243, 114, 84));
            myboardsLiner.SetBackgroundColor(Color.Transparent);
            // Clears the old rows so My Boards posts are not shown under the All Boards tab while
            // loading.
            if (boardsListView != null && boardsListView.Adapter != null)
            {
                ((PostViewAdapter)boardsListView.Adapter).Clear();
            }
            // The loader stays visible until ShowAllPosts or ShowEmptyMessage hides it.
            loader.Visibility = ViewStates.Visible;
            // After this flip, only ShowAllPosts will render incoming data.
            myboards.Enabled = true;
            allboards.Enabled = false;
            // Starts the first-page load for All Boards in the background.
            Task.Run(() => Observable.Return(Unit.Default).InvokeCommand(viewModel.GetAllPosts), Helper.Instance.TokenSource.Token);
        }

        /// <summary>
        /// The inflated view was added with AddView, so it is measured and positioned here to fill
        /// the renderer's bounds exactly: (r - l) by (b - t), at the origin.
        /// </summary>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);

            // Exact specs force the child to the renderer's width and height whatever its own
            // layout parameters ask for.
            var msw = MeasureSpec.MakeMeasureSpec(r - l, MeasureSpecMode.Exactly);
            var msh = MeasureSpec.MakeMeasureSpec(b - t, MeasureSpecMode.Exactly);

            view.Measure(msw, msh);
            view.Layout(0, 0, r - l, b - t);
        }

        /// <summary>
        /// The action bar belongs to the activity, so it is restyled for this page each time the
        /// page becomes visible. Failures are ignored.
        /// </summary>
        protected override async void OnVisibilityChanged(View changedView, ViewStates visibility)
        {
            base.OnVisibilityChanged(changedView, visibility);
            if (visibility == ViewStates.Visible)
            {
                try
                {
                    SetCustomActionBar();
                }
                catch (Exception)
                {
                   
                }
            }
        }


        /// <summary>
        /// Rebuilds the activity's action bar with the custom title/logo layout. It uses the stored
        /// account info, or fetches it when online, to set the brand background, the logo/name mode
        /// and the icon colors. It also wires the search icon and, when there are unread
        /// announcements, the announcement icon.
        /// </summary>
        private async void SetCustomActionBar()
        {
            // Prefers the static MainActivity reference. It falls back to the application context,
            // which gives null when that context is not a MainActivity, and then the method
            // returns below.
            MainActivity context = MainActivity.sContext as MainActivity;
            try
            {
                if (context == null)
                {
                    context = Android.App.Application.Context as MainActivity;
                }
            }
            catch (Exception)
            {
                return;
            }
            // Without an activity or an action bar there is nothing to style.
            if (((Activity)context)?.ActionBar == null || context == null)
                return;

            // The cached account info is tried first. The network fetch happens only when it is
            // missing and the device is online.
            AccountInfo result = Helper.Instance.getStoredAccountInfo();
            if (result == null)
            {
                // A null platform service counts as offline (?? false), so no fetch is attempted.
                if (DependencyService.Get<IPlatformServices>()?.CheckNetworkConnection() ?? false)
                {
                    try
                    {
                        // The fetched account info is written back with FlushObject, so the next
                        // call can read it from the store. Errors leave result null and the bar is
                        // drawn unstyled.
                        result = await DataStore.Instance.GetObjectAndUpdate<AccountInfo>("accountInfo", FetchFunctions.GetAccountInfo, false);
                        await DataStore.Instance.FlushObject("accountInfo", result);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            ((Activity)context).ActionBar.SetCustomView(Resource.Layout.actionbar_with_image_and_text);
            ((Activity)context).ActionBar.SetDisplayShowCustomEnabled(true);

            // These views exist only after SetCustomView above has inflated the custom layout into
            // the action bar.
            TextView titleTextView = (TextView)((Activity)context).FindViewById(Resource.Id.action_bar_title);
            var logo = (ImageView)((Activity)context).FindViewById(Resource.Id.logoActionBar);
            // Without account info the bar keeps the custom layout's default look, but the search
            // and announcement icons are still wired below.
            if (result != null)
            {
                // The background comes from the theme JSON's brandColor; getThemeColor returns
                // white when parsing fails.
                ColorDrawable actionBarColor = new ColorDrawable(getThemeColor(result.ThemeData));
                ((Activity)context).ActionBar.SetBackgroundDrawable(actionBarColor);

                // LOGO_NAME shows both the name and the logo. LOGO_ONLY hides the title, and
                // NAME_ONLY hides the logo. A logo download failure leaves the image unchanged.
                if (result.LogoStyling.Equals(LogoStylingType.LOGO_NAME))
                {
                    titleTextView.Text = result.Name;
                    titleTextView.SetTextColor(SetTitleColor(result.ThemeData));
                    try
                    {
                        var bm2 = await AndroidUtils.GetImageBitmap(result.LogoUrl, true);
                        logo.SetImageBitmap(bm2);
                    }
                    catch (Exception)
                    {
                    }

                }
                else if (result.LogoStyling.Equals(LogoStylingType.LOGO_ONLY))
                {
                    // Only the logo is shown in this mode.
                    titleTextView.Visibility = ViewStates.Gone;
                    try
                    {
                        var bm2 = await AndroidUtils.GetImageBitmap(result.LogoUrl, true);
                        logo.SetImageBitmap(bm2);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (result.LogoStyling.Equals(LogoStylingType.NAME_ONLY))
                {
                    // Only the name is shown; it is colored for contrast with the brand
                    // background.
                    titleTextView.Text = result.Name;
                    titleTextView.SetTextColor(SetTitleColor(result.ThemeData));
                    ((View)logo).Visibility = ViewStates.Gone;
                }
                try
                {
                    // Parsing brandColor here throws on malformed theme data, and the catch then
                    // leaves the icon names unchanged.
                    string bColor = (JObject.Parse(result.ThemeData)["brandColor"]).ToString();
                    // The icon colors follow the title color: white icons on dark brand colors,
                    // black icons otherwise.
                    if (SetTitleColor(result.ThemeData) == Color.White)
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
                catch (Exception)
                {
                }
            }

            // Decides once per rebuild whether the announcement icon is given its image and click
            // handler.
            _showAnnButton = Helper.Instance.getUnreadAnnouncementCount() > 0;

            // A new click listener is set on every rebuild, replacing the previous one.
            var searchImage = (ImageView)((Activity)context).FindViewById(Resource.Id.searchParent);
            searchImage.SetImageDrawable(ResourceManager.GetDrawable(context, searchIcon));
            searchImage.Clickable = true;
            searchImage.SetOnClickListener(new MyListener());
            // When there are no unread announcements, the icon keeps whatever state the Show/Hide
            // messages last set.
            if(_showAnnButton)
            {
                var annouIcon = (ImageView)((Activity)context).FindViewById(Resource.Id.announcementIcon);
                if(annouIcon != null)
                {
                    annouIcon.SetImageDrawable(ResourceManager.GetDrawable(context, annIcon));
                    annouIcon.Clickable = true;
                    annouIcon.SetOnClickListener(new MyAnnListener());
                    annouIcon.ContentDescription = "announcementbar";
                }
            }
        }

        /// <summary>
        /// Converts the brandColor of the theme JSON, written as "#RGB" or "#RRGGBB", into a Color.
        /// Short forms double each digit. For example, "#F80" gives r = 0xFF = 255, g = 0x88 = 136,
        /// b = 0x00 = 0, and "#1A2B3C" gives 26, 43, 60. Any parse failure gives white.
        /// </summary>
        private Android.Graphics.Color getThemeColor(string themeData)
        {
            try {
                string bColor = (JObject.Parse(themeData)["brandColor"]).ToString();
                int r, g, b;
                // Any string shorter than 7 characters is read as the 4-character short form,
                // using indices 1 to 3 after the '#'.
                if (bColor.Length < 7)
                {
                    // Concatenating the character with itself turns one hex digit into a two-digit
                    // byte, so "F" becomes "FF".
                    r = Convert.ToInt32(bColor[1] + "" + bColor[1], 16);
                    g = Convert.ToInt32(bColor[2] + "" + bColor[2], 16);
                    b = Convert.ToInt32(bColor[3] + "" + bColor[3], 16);
                }
                else
                {
                    // The long form reads two hex digits each from positions 1, 3 and 5; any
                    // characters after position 6 are ignored.
                    r = Convert.ToInt32(bColor.Substring(1, 2), 16);
                    g = Convert.ToInt32(bColor.Substring(3, 2), 16);
                    b = Convert.ToInt32(bColor.Substring(5, 2), 16);
                }
                return Color.Rgb(r, g, b);
            } catch(Exception)
            {
                // White is also the background used when the theme data is missing or malformed.
                return Color.ParseColor("#FFFFFF");
            }
        }
        /// <summary>
        /// Chooses the title color that contrasts with the brand color. It parses the color the
        /// same way as getThemeColor, then weighs the channels by the standard luma weights 0.299,
        /// 0.587 and 0.114. Brightness under 128 gives white text, and anything else gives black.
        /// </summary>
        private Android.Graphics.Color SetTitleColor(string themeData)
        {
            try {
                string bColor = (JObject.Parse(themeData)["brandColor"]).ToString();
                int r, g, b;
                if (bColor.Length < 7)
                {
                    r = Convert.ToInt32(bColor[1] + "" + bColor[1], 16);
                    g = Convert.ToInt32(bColor[2] + "" + bColor[2], 16);
                    b = Convert.ToInt32(bColor[3] + "" + bColor[3], 16);
                }
                else
                {
                    r = Convert.ToInt32(bColor.Substring(1, 2), 16);
                    g = Convert.ToInt32(bColor.Substring(3, 2), 16);
                    b = Convert.ToInt32(bColor.Substring(5, 2), 16);
                }

                // Example: "#1A2B3C" gives 26*0.299 + 43*0.587 + 60*0.114 = 7.774 + 25.241 + 6.84
                // = 39.855, which is under 128, so the text is white. "#FFFFFF" gives 255, so the
                // text is black.
                var result = (r * 0.299) + (g * 0.587) + (b * 0.114);
                if (result < 128)
                {
                    return new Color(255, 255, 255);
                }
                return new Color(0, 0, 0);
            } catch (Exception)
            {
                // On a parse failure the text is black, which matches the white background that
                // getThemeColor falls back to.
                return new Color(0, 0, 0);
            }
        }

        /// <summary>
        /// Called by the ListView when a row leaves the screen and goes to the recycler's scrap
        /// heap. It frees the row's bitmaps before the view is reused. This is registered only in
        /// ShowMyPosts.
        /// </summary>
        public void OnMovedToScrapHeap(View view)
        {
            AndroidUtils.Instance.RecycleBitmaps(view);
        }

        /// <summary>
        /// Click listener for the action bar's search icon. It derives from Java.Lang.Object so it
        /// can implement the Java listener interface.
        /// </summary>
        public class MyListener : Java.Lang.Object, View.IOnClickListener
        {
            public void OnClick(View v)
            {
                Helper.Instance.openSearchPage();
            }
        }

        /// <summary>
        /// Click listener for the action bar's announcement icon. It opens the announcement page
        /// modally.
        /// </summary>
        public class MyAnnListener : Java.Lang.Object, View.IOnClickListener
        {
            public void OnClick(View v)
            {
                // The view model is created with null and the string "Auto Popup" as its
                // arguments.
                Locator.CurrentMutable.GetService<INavigationService>().PushModalAsync(new AnnouncementPageViewModel(null, "Auto Popup"));
            }
        }


        /// <summary>
        /// Drives infinite scrolling for both tabs through the renderer's static fields. When the
        /// list end is visible, no load is running, no request was made at this length, and the
        /// tab's post count is a nonzero multiple of 10, it requests the next page.
        /// </summary>
        private class BoardsScrollListener : Java.Lang.Object, AbsListView.IOnScrollListener
        {
            public void OnScroll(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount)
            {

                // Index just past the last visible row; it equals totalItemCount when the list end
                // is on screen.
                int lastItem = firstVisibleItem + visibleItemCount;
                // showingMyBoard selects which post source and which fetch-more command to use.
                if (showingMyBoard)
                {

                    int postslistCount = viewModel.MyPostsItemSource.Count;

                    // lastItem != 0 skips the callback the ListView makes while it is still empty.
                    if (lastItem != 0 && lastItem == totalItemCount)
                    {
                        // It is last item
                        if (loader.Visibility == ViewStates.Gone)
                        {
                            // Only one request is made per list length. prevItemCount is reset
                            // when a first page renders.
                            if (prevItemCount != totalItemCount)
                            {
                                // The count is of posts, not rows. A multiple of 10 (for example
                                // 20) suggests full pages, so more may exist; a count like 23
                                // means the last page was short, so no fetch is made.
                                if (postslistCount != 0 && (postslistCount % 10 == 0))
                                {
                                    // Recording the length and showing the loader before the fetch
                                    // blocks duplicate requests from the many OnScroll calls
                                    // during a fling.
                                    prevItemCount = totalItemCount;
                                    loader.Visibility = ViewStates.Visible;
                                    // The fetch runs in the background. The loader is hidden again
                                    // when ShowMyPosts renders the appended posts.
                                    Task.Run(() => Observable.Return(Unit.Default).InvokeCommand(viewModel.FetchMoreMyPosts), Helper.Instance.TokenSource.Token);
                                    // Fire another call to load new data
                                }
                            }
                        }
                    }

                }
                else
                {
                    // Same paging logic for All Boards, counting AllPostsItemSource and calling
                    // FetchMoreAllPosts.
                    int postslistCount = viewModel.AllPostsItemSource.Count;
                    if (lastItem != 0 && lastItem == totalItemCount)
                    {
                        // It is last item
                        if (loader.Visibility == ViewStates.Gone)
                        {
                            if (prevItemCount != totalItemCount)
                            {
                                if (postslistCount != 0 && (postslistCount % 10 == 0))
                                {
                                    prevItemCount = totalItemCount;
                                    loader.Visibility = ViewStates.Visible;
                                    Task.Run(() => Observable.Return(Unit.Default).InvokeCommand(viewModel.FetchMoreAllPosts), Helper.Instance.TokenSource.Token);
                                    // Fire another call to load new data
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Not used; paging is decided entirely in OnScroll.
            /// </summary>
            public void OnScrollStateChanged(AbsListView view, [GeneratedEnum] ScrollState scrollState)
            {
            }
        }
    }
}
