/*
 * Shows the social search area on Android as an inflated layout whose list groups posts into
 * boards. OnElementChanged wires the page's events. When social search is enabled, it also
 * inflates the layout and finds the progress bar and list. On ShowMyPosts the renderer copies the
 * view model's posts, enriches them through Helper and wraps each run of same-board posts in
 * header and footer entries. It then refills the adapter or appends to it. The scroll listener
 * requests more posts at the list's bottom, and static fields carry the view model, loader and
 * counts between renderer and listener.
 */
using Android.Widget;
using CaptivatePrime.Droid;
using CaptivatePrime.Model;
using CaptivatePrime.Utils;
using CaptivatePrime.ViewModels;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Runtime;
using Android.Views;
using System.Reactive.Concurrency;
using CaptivatePrime.Views;
using View = Android.Views.View;
using ListView = Android.Widget.ListView;
using ProgressBar = Android.Widget.ProgressBar;

[assembly: ExportRenderer(typeof(CustomSocialSearchView), typeof(CustomSocialSearchViewRenderer))]
namespace CaptivatePrime.Droid
{
    public class CustomSocialSearchViewRenderer : ViewRenderer<CustomSocialSearchView, CustomSocialSearchViewRenderer>
    {
        View view;
        Android.App.Activity activity;
        /// <summary>
        /// Static so the nested scroll listener can reach it; each renderer attached to an element
        /// overwrites it, so all instances share the latest one.
        /// </summary>
        public static SearchPageViewModel viewModel = null;

        public static ProgressBar loader;
		/// <summary>
		/// List length at which the scroll listener last started a fetch; it stops a second fetch
		/// for the same length and is reset to 0 when the list is refilled from scratch.
		/// </summary>
		public static int prevItemCount;
        /// <summary>
        /// Number of arranged entries already in the adapter, trailing footer included; the append
        /// path splices at prevCount - 1.
        /// </summary>
        public static int prevCount;

        private ListView postlist;
        private ListView boardslist = null;

        private List<Post> arrangedPosts;
        /// <summary>
        /// Header and footer entries are plain Posts, told apart from real posts only by this Text
        /// value.
        /// </summary>
        private string BOARD_HEADER = "Board Header";
        private string BOARD_FOOTER = "Board Footer";
        private TextView noboards = null;

        public CustomSocialSearchViewRenderer(IntPtr javaReference, JniHandleOwnership transfer) { }

        public CustomSocialSearchViewRenderer(Android.Content.Context context) : base(context)
        {

        }

        protected override void OnElementChanged(ElementChangedEventArgs<CustomSocialSearchView> e)
        {
            base.OnElementChanged(e);

            // Handlers are wired only on the first attachment; a renderer leaving an old element,
            // or being detached, does nothing here.
            if (e.OldElement != null || Element == null)
            {
                return;
            }

            if (Element != null)
            {
                Element.searchPage.ShowMyPosts += ShowMyPosts;
                Element.searchPage.ShowSocialSearchLoader += ShowSocialSearchLoader;
                Element.searchPage.HideSocialSearchLoader += HideSocialSearchLoader;
                Element.searchPage.ShowEmptyMessage += ShowEmptyMessage;
                viewModel = Element.searchPage.ViewModel;
            }

            // With social search off, this renderer inflates nothing, though the event handlers
            // above stay subscribed.
            if (!viewModel.IsSocialEnabled)
                return;

            // Context must be an Activity to supply the LayoutInflater; any exception during
            // inflation is swallowed.
            try
            {
                activity = Context as Android.App.Activity;
                // Inflated with attachToRoot false and then added through AddView, so the renderer
                // itself hosts the layout.
                view = activity.LayoutInflater.Inflate(Resource.Layout.custom_social_search_page_layout, this, false);
                loader = view.FindViewById<ProgressBar>(Resource.Id.my_progress_bar);
                AddView(view);
            }
            catch (Exception)
            {
            }
            boardslist = view.FindViewById<ListView>(Resource.Id.boards_list);
            noboards = view.FindViewById<TextView>(Resource.Id.no_boards);
        }

        private async void ShowSocialSearchLoader(object sender, EventArgs e)
        {
            loader.Visibility = ViewStates.Visible;
        }

        private async void HideSocialSearchLoader(object sender, EventArgs e)
        {
            loader.Visibility = ViewStates.Gone;
        }

        private async void ShowMyPosts(object sender, EventArgs e)
        {
            loader.Visibility = ViewStates.Gone;
            // Each call installs a fresh listener over the same list.
            boardslist.SetOnScrollListener(new BoardsScrollListener(boardslist));
            List<Post> listitemSource = new List<Post>(viewModel.MyPostsItemSource);
            // Enrichment runs on the copy before arranging, so the adapter receives posts that
            // have already been updated.
            await Helper.Instance.GetIframelyForPosts(listitemSource);
            await Helper.Instance.GetVideosFromVideoID(listitemSource);
            ArragePosts(listitemSource);

            // Ten or fewer source posts is treated as a first page: the adapter is created or
            // fully replaced, and prevItemCount is reset so scrolling can fetch again.
            if (listitemSource.Count <= 10)
            {
                if (boardslist.Adapter == null)
                {
                    boardslist.Adapter = new PostViewAdapter(activity,
                        100, this.arrangedPosts);
                }
                else
                {
                    var c = arrangedPosts.Count;
                    ((PostViewAdapter)boardslist.Adapter).Clear();
                    ((PostViewAdapter)boardslist.Adapter).AddAll(arrangedPosts.GetRange(0, c));
                    ((PostViewAdapter)boardslist.Adapter).NotifyDataSetChanged();
                }
                prevCount = arrangedPosts.Count;
                prevItemCount = 0;
            }
            else
            {
                // Appends by replacing the old trailing footer. Example: one board of 10 posts
                // gives 12 entries, so prevCount is 12; after 20 posts in the same board there are
                // 22 entries, the item at index 11 is removed and entries 11 to 21 are added. This
                // relies on the first prevCount - 1 entries being unchanged.
                var c = arrangedPosts.Count;
                var lastitem = ((PostViewAdapter)boardslist.Adapter).GetItem(prevCount - 1);
                ((PostViewAdapter)boardslist.Adapter).Remove(lastitem);
                ((PostViewAdapter)boardslist.Adapter).AddAll(arrangedPosts.GetRange(prevCount - 1, c - prevCount + 1));
                ((PostViewAdapter)boardslist.Adapter).NotifyDataSetChanged();
                prevCount = arrangedPosts.Count;
            }
        }

        /// <summary>
        /// Same flow as ShowMyPosts over AllPostsItemSource, without the video lookup.
        /// </summary>
        private async void ShowAllPosts(object sender, EventArgs e)
        {
            loader.Visibility = ViewStates.Gone;
            boardslist.SetOnScrollListener(new BoardsScrollListener(boardslist));
            List<Post> listitemSource = new List<Post>(viewModel.AllPostsItemSource);
            await Helper.Instance.GetIframelyForPosts(listitemSource);
            ArragePosts(listitemSource);

            if (listitemSource.Count <= 10)
            {
                if (boardslist.Adapter == null)
                {
                    boardslist.Adapter = new PostViewAdapter(activity,
                        100, this.arrangedPosts);
                }
                else
                {
                    var c = arrangedPosts.Count;
                    ((PostViewAdapter)boardslist.Adapter).Clear();
                    ((PostViewAdapter)boardslist.Adapter).AddAll(arrangedPosts.GetRange(0, c));
                    ((PostViewAdapter)boardslist.Adapter).NotifyDataSetChanged();
                }
                prevCount = arrangedPosts.Count;
                prevItemCount = 0;
            }
            else
            {
                var c = arrangedPosts.Count;
                var lastitem = ((PostViewAdapter)boardslist.Adapter).GetItem(prevCount - 1);
                ((PostViewAdapter)boardslist.Adapter).Remove(lastitem);
                ((PostViewAdapter)boardslist.Adapter).AddAll(arrangedPosts.GetRange(prevCount - 1, c - prevCount + 1));
                ((PostViewAdapter)boardslist.Adapter).NotifyDataSetChanged();
                prevCount = arrangedPosts.Count;
            }
        }

        /// <summary>
        /// Builds arrangedPosts from the source order, adding a header before each run of
        /// consecutive posts with the same Parent.Id and a footer after it. Example: parents A, A,
        /// B give H(A), A1, A2, F(A), H(B), B1, F(B).
        /// </summary>
        private void ArragePosts(List<Post> posts)
        {
            arrangedPosts = new List<Post>();
            int i = 0;
            for (; i < posts.Count; i++)
            {
                // Posts without a Parent are dropped; if every post lacks one, the result is empty
                // and gets no footer.
                if (posts[i].Parent != null)
                {
                    if (arrangedPosts.Count == 0)
                    {
                        var tmpboardheader = new Post();
                        tmpboardheader.Parent = posts[i].Parent;
                        tmpboardheader.Text = BOARD_HEADER;
                        arrangedPosts.Add(tmpboardheader);
                        arrangedPosts.Add(posts[i]);
                    }
                    else
                    {
                        // The last arranged entry here is always a real post, because each header
                        // is followed at once by a post. A board that reappears after another
                        // board therefore gets a new header.
                        if (posts[i].Parent.Id != arrangedPosts[arrangedPosts.Count - 1].Parent.Id)
                        {
                            var tmpboardheader = new Post();
                            tmpboardheader.Parent = arrangedPosts[arrangedPosts.Count - 1].Parent;
                            tmpboardheader.Text = BOARD_FOOTER;
                            arrangedPosts.Add(tmpboardheader);

                            tmpboardheader = new Post();
                            tmpboardheader.Parent = posts[i].Parent;
                            tmpboardheader.Text = BOARD_HEADER;
                            arrangedPosts.Add(tmpboardheader);
                            arrangedPosts.Add(posts[i]);
                        }
                        else
                        {
                            arrangedPosts.Add(posts[i]);
                        }
                    }
                }
            }

            // Closes the last run. The footer takes the Parent of the last arranged post.
            if (arrangedPosts.Count > 0)
            {
                var tmpboardheader = new Post();
                tmpboardheader.Text = BOARD_FOOTER;
                tmpboardheader.Parent = arrangedPosts[arrangedPosts.Count - 1].Parent;
                arrangedPosts.Add(tmpboardheader);
            }
        }

        /// <summary>
        /// Only hides the loader; the list keeps its content.
        /// </summary>
        private void ShowEmptyMessage(object sender, EventArgs e)
        {
            loader.Visibility = ViewStates.Gone;
        }

		/// <summary>
		/// Loads more posts when the list is scrolled to its end, reading the renderer's static
		/// loader, counts and view model.
		/// </summary>
		private class BoardsScrollListener : Java.Lang.Object, AbsListView.IOnScrollListener
		{
            private readonly ListView super;

            public new IntPtr Handle { get { return base.Handle; } private set { } }

            public BoardsScrollListener() { }

            public BoardsScrollListener(IntPtr javaReference, JniHandleOwnership transfer) { }

            public BoardsScrollListener(Android.Content.Context context) { }

            public BoardsScrollListener(ListView super)
            {
                this.super = super;
            }

            public new void Dispose() { base.Dispose(); }

            public void OnScroll(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount)
            {
                var lastItem = firstVisibleItem + visibleItemCount;
                // The end is reached when the first visible index plus the visible count equals
                // the total. For example, 5 + 7 = 12 of 12 triggers a fetch. A visible loader
                // marks a fetch in progress, and prevItemCount blocks a repeat for the same total.
                if (lastItem != 0 && lastItem == totalItemCount && loader.Visibility == ViewStates.Gone && prevItemCount != totalItemCount)
                {
                    prevItemCount = totalItemCount;
                    loader.Visibility = ViewStates.Visible;

                    // The token only cancels the task if it is cancelled before the task starts.
                    Task.Run(delegate
                    {
                        // Runs FetchMoreMyPosts with Unit when the command can execute; the page
                        // is then expected to raise ShowMyPosts with the larger source.
                        Observable.Return(Unit.Default)
                                        .InvokeCommand(viewModel.FetchMoreMyPosts);
                    }, Helper.Instance.TokenSource.Token);
                }
            }

			public void OnScrollStateChanged(AbsListView view, [GeneratedEnum] ScrollState scrollState) { }
		}
    }
}
