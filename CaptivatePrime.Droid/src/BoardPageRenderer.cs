/*
 * Renders a board page natively on Android. On first attach it inflates a layout with a header, a
 * post list, a pull-to-refresh container and a spinner, and subscribes to the page's ShowPosts and
 * ShowEmptyMessage events, which the view model raises after loading. ShowPosts fills the header,
 * runs the helper's Iframely and video lookups for the posts, then rebuilds or extends the list
 * adapter. A nested scroll listener reads and writes the renderer's loader, prevItemCount and
 * viewModel to ask the view model for the next page once per list length. Visibility callbacks
 * restyle the action bar from the account's brand color and lock portrait orientation.
 */
using System;
using Android.Content;
using Android.Content.Res;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using CaptivatePrime.ViewModels;
using System.Threading;
using Android.App;
using System.Linq;
using System.Threading.Tasks;
using CaptivatePrime.Utils;
using System.Collections.Generic;
using System.Net.Http;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using CaptivatePrime.Model;
using Newtonsoft.Json.Linq;
using Color = Android.Graphics.Color;
using View = Android.Views.View;
using ListView = Android.Widget.ListView;
using ProgressBar = Android.Widget.ProgressBar;
using ActionBar = Android.App.ActionBar;
using Android.Graphics.Drawables;
using Plugin.DownloadManager;
using Plugin.DownloadManager.Abstractions;
using Android.Content.PM;
using Xamarin.Forms.Platform.Android.FastRenderers;
using Android.Graphics;
using AndroidX.SwipeRefreshLayout.Widget;
using Splat;
using CaptivatePrime.Services;
using Android.Webkit;
using System.ComponentModel;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;
using Xamarin.Forms.Platform.Android.AppCompat;

[assembly: ExportRenderer(typeof(BoardPage), typeof(CaptivatePrime.Droid.BoardPageRenderer))]
namespace CaptivatePrime.Droid
{
    /// <summary>
    /// Native board screen: header, post list with pull-to-refresh and paged loading, and bitmap
    /// release for scrapped rows.
    /// </summary>
    public class BoardPageRenderer : PageRenderer, Android.Widget.AbsListView.IRecyclerListener
    {
        /// <summary>
        /// Root of the inflated BoardLayout; the header, list and button lookups go through it.
        /// </summary>
        View view;
		Activity activity;

		/// <summary>
		/// This page's own values; its scroll listener reaches them through the renderer, so a
		/// second board page keeps its own.
		/// </summary>
		public ViewModels.BoardViewModel viewModel;
		/// <summary>
		/// Its visibility doubles as the busy flag the scroll listener checks: Gone means no load
		/// is running.
		/// </summary>
		public ProgressBar loader;
		/// <summary>
		/// The totalItemCount at which the last next-page request was made.
		/// </summary>
		public int prevItemCount = 0;
		/// <summary>
		/// Number of posts already handed to the adapter; the append path starts copying at this
		/// index.
		/// </summary>
		public int prevCount = 0;

		ListView postlist;
		BoardsScrollListener boardsScrollListener;
		SwipeRefreshLayout refreshLayout;

		/// <summary>
		/// Used when the Java side creates the managed peer; it sets no fields.
		/// </summary>
		public BoardPageRenderer(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) { }

		public BoardPageRenderer(Context context) : base(context)
		{ }
		
	
        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);
			// Wires up only on the first attach; a re-parent or detach does nothing.
			if (e.OldElement != null || this.Element == null)
				return;

			if (this.Element != null)
			{
				(this.Element as BoardPage).ShowPosts += ShowPosts;
				(this.Element as BoardPage).ShowEmptyMessage += ShowEmptyMessage;
				// Read before the layout exists; ShowPosts, ShowEmptyMessage and the scroll
				// listener all use this reference.
				viewModel = (this.Element as BoardPage).ViewModel;
			}

			try
            {
                activity = this.Context as Activity;
                // Inflated with attachToRoot false and added below with AddView, so the renderer
                // has one child for OnLayout to size.
                view = activity.LayoutInflater.Inflate(Resource.Layout.BoardLayout, this, false);
				loader = view.FindViewById<ProgressBar>(Resource.Id.boardProgress);
				// Starts visible, so the scroll listener cannot request a page until ShowPosts or
				// ShowEmptyMessage hides it.
				loader.Visibility = ViewStates.Visible;
				refreshLayout = view.FindViewById<SwipeRefreshLayout>(Resource.Id.refresh_layout);
				refreshLayout.Refresh += RefreshLayout_Refresh;
				AddView(view);
			}
			catch(System.Exception)
            {}

			postlist = view.FindViewById<ListView>(Resource.Id.postlist);
			// Created here but only attached in ShowPosts, so paging cannot start before the first
			// posts arrive.
			boardsScrollListener = new BoardsScrollListener(this);
			view.FindViewById<ImageView>(Resource.Id.createPost).Click += CreateNewPost_Click;
        }

        private void RefreshLayout_Refresh(object sender, System.EventArgs e)
        {
#pragma warning disable 4014
			// The command runs on a pool thread under the shared helper token; a token already
			// cancelled keeps it from starting.
			Task.Run(() =>
			{
				// Runs the view model's reload command; ShowPosts later turns off the spinner.
				Observable.Return(Unit.Default).InvokeCommand(viewModel.GetBoardPosts);
			}, Helper.Instance.TokenSource.Token);
#pragma warning restore 4014
		}

        private void CreateNewPost_Click(object sender, System.EventArgs e)
        {
            // Opens post creation as a modal for this board, with null as the second argument.
            Locator.CurrentMutable.GetService<INavigationService>().PushModalAsync(new CreatePostViewModel(viewModel.boardId, null));
		}

        private void populateBoardDetails(Board board)
		{
            try
            {
				TextView Boardname = view.FindViewById<TextView>(Resource.Id.boardName);
				TextView skills = view.FindViewById<TextView>(Resource.Id.boardSkills);
				TextView description = view.FindViewById<TextView>(Resource.Id.boardDescription);
                // Removing before adding keeps one handler per view, since this method runs on
                // every ShowPosts and ShowEmptyMessage call.
                description.Click -= onBoardDescriptionClicked;
                description.Click += onBoardDescriptionClicked;
                Boardname.Click -= onBoardNameClicked;
                Boardname.Click += onBoardNameClicked;

				Boardname.Text = board?.Name;
				skills.Text = Helper.Instance.PopulateSkills(board?.Skills);
				description.Text = board?.Description;
				// Hides the description only when it is present and empty.
				if (board?.Description?.Length == 0)
				{
					description.Visibility = ViewStates.Gone;
				}
				ImageView createPost = view.FindViewById<ImageView>(Resource.Id.createPost);
				// A null board or a null flag leaves the button visible; no branch makes it
				// visible again once hidden.
				if (board?.PostingAllowed == false)
                {
					createPost.Visibility = ViewStates.Gone;
				}
			}
			catch(System.Exception)
            {}
		}

        private void onBoardNameClicked(object sender, System.EventArgs e)
        {
			var titleTextView = view.FindViewById<TextView>(Resource.Id.boardName);
			// A two-line title expands to 100 lines; any other MaxLines value collapses it to two.
			if (titleTextView.MaxLines == 2)
				titleTextView.SetMaxLines(100);
			else
				titleTextView.SetMaxLines(2);
		}

		private void onBoardDescriptionClicked(object sender, System.EventArgs e)
		{
			// Same two-line and 100-line toggle as the board name.
			var descriptionTextView = view.FindViewById<TextView>(Resource.Id.boardDescription);
			if (descriptionTextView.MaxLines == 2)
				descriptionTextView.SetMaxLines(100);
			else
				descriptionTextView.SetMaxLines(2);
		}

        private async void ShowPosts(object sender, System.EventArgs e)
        {
			try
			{
				// Stops the pull spinner before the empty check, so a refresh that returns nothing
				// still ends it.
				if (refreshLayout != null && refreshLayout.Refreshing)
				{
					refreshLayout.Refreshing = false;
				}
				// Returns with the loader still visible; the empty case is left to
				// ShowEmptyMessage.
				if (viewModel.board == null || viewModel.ListItemSource.IsEmpty)
					return;

				loader.Visibility = ViewStates.Gone;
				populateBoardDetails(viewModel.board);
				var emptyMessage = FindViewById<TextView>(Resource.Id.empty_message);
				postlist.Visibility = ViewStates.Visible;
				emptyMessage.Visibility = ViewStates.Gone;
				// A copy, so counts and ranges below stay fixed while ListItemSource may change
				// during the awaits.
				var data = new List<Post>(viewModel.ListItemSource) as List<Post>;

				// Set on every call; each set replaces the previous listener.
				postlist.SetOnScrollListener(boardsScrollListener);
				postlist.SetRecyclerListener(this);

				// Both lookups finish before the adapter is given the posts.
				await Helper.Instance.GetIframelyForPosts(data);

				await Helper.Instance.GetVideosFromVideoID(data);

				// Ten posts or fewer is a first page or a refresh, so the adapter is rebuilt; more
				// than ten appends only the posts after prevCount.
				if (data.Count <= 10)
				{
					// The first adapter is built from ListItemSource itself; later refreshes clear
					// it and copy in the snapshot.
					if (postlist.Adapter == null)
						postlist.Adapter = new PostViewAdapter(activity, 100, viewModel.ListItemSource);

					else
					{
						var Count = data.Count;
						(postlist.Adapter as PostViewAdapter).Clear();
						(postlist.Adapter as PostViewAdapter).AddAll(data.GetRange(0, Count));
						(postlist.Adapter as PostViewAdapter).NotifyDataSetChanged();
					}
					prevCount = data.Count;
					// Resets so the scroll listener may ask for the next page again.
					prevItemCount = 0;
					return;
				}

				// With prevCount 10 and 20 posts, range is 10, so posts 10 to 19 are appended.
				var range = data.Count - prevCount;
				(postlist.Adapter as PostViewAdapter).AddAll(data.GetRange(prevCount, range));
				(postlist.Adapter as PostViewAdapter).NotifyDataSetChanged();
				prevCount = data.Count;
			}
			catch(System.Exception)
            {}
        }

		/// <summary>
		/// Hides the spinner even when posts exist; the rest runs only for an empty list.
		/// </summary>
		private async void ShowEmptyMessage(object sender, System.EventArgs e)
        {
			loader.Visibility = ViewStates.Gone;
			if (viewModel.ListItemSource.IsEmpty)
			{
				if (viewModel.board == null)
				{
					// With no posts and no loaded board, the header is filled from the stored
					// "board"+id entry, refreshed through the network.
					populateBoardDetails(await DataStore.Instance.GetObjectAndUpdate<Board>("board" + viewModel.boardId,
						FuncExtensions.Partial<string, CancellationToken, Task<HttpResponseMessage>>(FetchFunctions.GetBoard, viewModel.boardId, Helper.Instance.TokenSource.Token),
						false, false));
				}
				else
				{
					populateBoardDetails(viewModel.board);
				}
				// Looked up on the renderer rather than view, which works because view is its
				// child.
				var postList = FindViewById<ListView>(Resource.Id.postlist);
				var emptyMessage = FindViewById<TextView>(Resource.Id.empty_message);
				emptyMessage.Text = CaptivatePrime.Resources.Strings.EmptyPosts;
				postList.Visibility = ViewStates.Gone;
				emptyMessage.Visibility = ViewStates.Visible;
			}
		}

		protected override void OnVisibilityChanged(View changedView, [GeneratedEnum] ViewStates visibility)
		{
			base.OnVisibilityChanged(changedView, visibility);
			ActionBar actionBar = ((Activity)this.Context).ActionBar;
			if (visibility == ViewStates.Visible)
			{
				actionBar.SetDisplayHomeAsUpEnabled(true);
				actionBar.SetHomeAsUpIndicator(Resource.Drawable.BackButton);
				// Falls back to the static sContext when this context is not a MainActivity.
				MainActivity mainActivity = this.Context as MainActivity;
				if (mainActivity == null)
					mainActivity = MainActivity.sContext as MainActivity;

				// Account info comes from the page first, then from storage; with neither, the bar
				// keeps its background.
				var accountInfo = (this.Element as CustomContentPage)?.accountInfo;
				if (accountInfo == null)
				{
					accountInfo = Helper.Instance.getStoredAccountInfo();
				}
				if (accountInfo != null)
				{
					var colorDrawable = new ColorDrawable(getThemeColor(accountInfo.ThemeData));
					mainActivity.ActionBar.SetBackgroundDrawable(colorDrawable);
				}

				// Applies the custom dashboard action bar layout each time the page becomes
				// visible.
				mainActivity.ActionBar.SetCustomView(Resource.Layout.DashboardActionBarLayout);
				mainActivity.ActionBar.SetDisplayShowCustomEnabled(true);
			}
		}

		/// <summary>
		/// Turns the brand color into an Rgb value, falling back to white on any parse error.
		/// </summary>
		private Color getThemeColor(string themeData)
		{
			try
			{
				// A missing brandColor key throws here and yields white through the catch.
				string brand = (JObject.Parse(themeData)["brandColor"]).ToString();
				int R, G, B;
				// Short form doubles each digit: "#abc" gives aa, bb, cc, so 170, 187, 204;
				// "#1E90FF" reads pairs as 30, 144, 255.
				if (brand.Length < 7)
				{
					R = Convert.ToInt32(brand[1].ToString() + brand[1].ToString(), 16);
					G = Convert.ToInt32(brand[2].ToString() + brand[2].ToString(), 16);
					B = Convert.ToInt32(brand[3].ToString() + brand[3].ToString(), 16);
				}
				else
				{
					R = Convert.ToInt32(brand.Substring(1, 2), 16);
					G = Convert.ToInt32(brand.Substring(3, 2), 16);
					B = Convert.ToInt32(brand.Substring(5, 2), 16);
				}
				return Color.Rgb(R, G, B);
			}
			catch (System.Exception) 
			{
				return Color.ParseColor("#FFFFFF");
			}
		}

		protected override void OnWindowVisibilityChanged(ViewStates visibility) 
		{
			base.OnWindowVisibilityChanged(visibility);

			Activity activity = (Activity)this.Context;
			if (visibility == ViewStates.Visible)
			{
				// Locks portrait each time the window shows; nothing here restores another
				// orientation.
				activity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Portrait;
			}
		}

		/// <summary>
		/// Picks black or white text for the brand color by weighted brightness; unlike
		/// getThemeColor, a parse failure gives black.
		/// </summary>
		private Color SetTitleColor(string themeData)
		{
			try
			{
				string brand = (JObject.Parse(themeData)["brandColor"]).ToString();
				int R, G, B;
				if (brand.Length < 7)
				{
					R = Convert.ToInt32(brand[1].ToString() + brand[1].ToString(), 16);
					G = Convert.ToInt32(brand[2].ToString() + brand[2].ToString(), 16);
					B = Convert.ToInt32(brand[3].ToString() + brand[3].ToString(), 16);
				}
				else
				{
					R = Convert.ToInt32(brand.Substring(1, 2), 16);
					G = Convert.ToInt32(brand.Substring(3, 2), 16);
					B = Convert.ToInt32(brand.Substring(5, 2), 16);
				}
				// "#FFFFFF" scores 255 and returns black; "#000080" scores 128 × 0.114 ≈ 14.6 and
				// returns white.
				if ((R * 0.299 + G * 0.587 + B * 0.114) >= 128)
					return Color.ParseColor("#000000");

				return Color.ParseColor("#FFFFFF");
			}
			catch(System.Exception){ return Color.ParseColor("#000000");}

		}

		/// <summary>
		/// Sizes the inflated layout to exactly this renderer's bounds, since Forms does not
		/// measure native children.
		/// </summary>
		protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);
            // Exact specs of the renderer's own width and height; the child is then laid out at
            // 0,0 in local coordinates.
            int msw = MeasureSpec.MakeMeasureSpec(r - l, MeasureSpecMode.Exactly);
            int msh = MeasureSpec.MakeMeasureSpec(b - t, MeasureSpecMode.Exactly);

            view.Measure(msw, msh);
            view.Layout(0, 0, r - l, b - t);

		}

		public void OnMovedToScrapHeap(View view)
		{
			// Called for rows the list scraps, because ShowPosts registers this renderer as
			// recycler listener; their bitmaps are released.
			AndroidUtils.Instance.RecycleBitmaps(view);
		}

		/// <summary>
		/// Holds the renderer so it can read and update the shared paging state.
		/// </summary>
		private class BoardsScrollListener : Java.Lang.Object, Android.Widget.AbsListView.IOnScrollListener
		{
			readonly BoardPageRenderer renderer;

			public BoardsScrollListener(BoardPageRenderer renderer)
			{
				this.renderer = renderer;
			}

			public void OnScroll(Android.Widget.AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount)
			{
				// First visible 12 with 8 visible gives 20; with totalItemCount 20 the end of the
				// list is showing.
				var lastItem = firstVisibleItem + visibleItemCount;
				// Zero means nothing is visible, as with an empty list.
				if (lastItem == 0)
					return;

				// Loads more only at the list end, with no load running, not for a count already
				// asked, and when the count is a nonzero multiple of 10; a short page means no
				// more posts.
				if ((lastItem == totalItemCount) && (renderer.loader.Visibility == ViewStates.Gone) && (renderer.prevItemCount != totalItemCount)
					&& (renderer.viewModel.ListItemSource.Count % 10 == 0) && (renderer.viewModel.ListItemSource.Count != 0))
				{
					// Recorded before the request, so further scroll events at the same count do
					// nothing.
					renderer.prevItemCount = totalItemCount;
					// Blocks more requests until ShowPosts hides the spinner again.
					renderer.loader.Visibility = ViewStates.Visible;
#pragma warning disable 4014
					Task.Run(() =>
					{
						Observable.Return(Unit.Default).InvokeCommand(renderer.viewModel.FetchMoreData);
					}, Helper.Instance.TokenSource.Token);
#pragma warning restore 4014
				}
			}

			/// <summary>
			/// Required by the interface; scroll state changes are not used.
			/// </summary>
			public void OnScrollStateChanged(Android.Widget.AbsListView view, [GeneratedEnum] Android.Widget.ScrollState scrollState)
			{}
		}
	}
}
