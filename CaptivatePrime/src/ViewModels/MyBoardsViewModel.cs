using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using ReactiveUI;
using Splat;
using Xamarin.Forms;
using System.Net.Http;
using CaptivatePrime.Views;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Utils;

namespace CaptivatePrime.ViewModels
{
	/// <summary>
	/// Drives two paginated post lists, the user's own posts and all posts, each with its own
	/// first-page load and load-more command.
	/// </summary>
	public class MyBoardsViewModel:BaseViewModel
	{
		private bool _showMyPosts;

		/// <summary>
		/// Gets or sets a value indicating whether this 
		/// <see cref="T:CaptivatePrime.ViewModels.MyBoardsViewModel"/> show my posts.
		/// </summary>
		/// <value><c>true</c> if show my posts; otherwise, <c>false</c>.</value>
		public bool ShowMyPosts {
			get {
				return _showMyPosts;
			}
			set {
				this.RaiseAndSetIfChanged (ref _showMyPosts, value);
			}
		}

		private bool _showAllPosts;

		/// <summary>
		/// Gets or sets a value indicating whether this 
		/// <see cref="T:CaptivatePrime.ViewModels.MyBoardsViewModel"/> show all posts.
		/// </summary>
		/// <value><c>true</c> if show all posts; otherwise, <c>false</c>.</value>
		public bool ShowAllPosts {
			get {
				return _showAllPosts;
			}
			set {
				this.RaiseAndSetIfChanged (ref _showAllPosts, value);
			}
		}

		private bool _stopRefreshAnimating;

		/// <summary>
		/// Gets or sets a value indicating whether this 
		/// <see cref="T:CaptivatePrime.ViewModels.MyBoardsViewModel"/> stop refresh animating.
		/// </summary>
		/// <value><c>true</c> if stop refresh animating; otherwise, <c>false</c>.</value>
		public bool StopRefreshAnimating {
			get {
				return _stopRefreshAnimating;
			}
			set {
				this.RaiseAndSetIfChanged (ref _stopRefreshAnimating, value);
			}
		}

		private bool _noInternetConnection;

		/// <summary>
		/// Gets or sets a value indicating whether this 
		/// <see cref="T:CaptivatePrime.ViewModels.MyBoardsViewModel"/> no internet connection.
		/// </summary>
		/// <value><c>true</c> if no internet connection; otherwise, <c>false</c>.</value>
		public bool NoInternetConnection {
			get {
				return _noInternetConnection;
			}
			set {
				this.RaiseAndSetIfChanged (ref _noInternetConnection, value);
			}
		}

		private bool _showEmptyMessage;

		/// <summary>
		/// Gets or sets a value indicating whether this 
		/// <see cref="T:CaptivatePrime.ViewModels.MyBoardsViewModel"/> show empty message.
		/// </summary>
		/// <value><c>true</c> if show empty message; otherwise, <c>false</c>.</value>
		public bool ShowEmptyMessage
		{
			get
			{
				return _showEmptyMessage;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _showEmptyMessage, value);
			}
		}

		private string _myPostsKey;

		/// <summary>
		/// Gets or sets my posts key.
		/// </summary>
		/// <value>My posts key.</value>
		public string MyPostsKey {
			get {
				return _myPostsKey;
			}
			set {
				this.RaiseAndSetIfChanged (ref _myPostsKey, value);
			}
		}
		private string _allPostsKey;

		/// <summary>
		/// Gets or sets all posts key.
		/// </summary>
		/// <value>All posts key.</value>
		public string AllPostsKey {
			get {
				return _allPostsKey;
			}
			set {
				this.RaiseAndSetIfChanged (ref _allPostsKey, value);
			}
		}

		private ReactiveList<CaptivatePrime.Model.Post> _myPostsItemSource = new ReactiveList<CaptivatePrime.Model.Post>();
		public ReactiveList<CaptivatePrime.Model.Post> MyPostsItemSource {
			get {
                return _myPostsItemSource;
			}
			set {
				this.RaiseAndSetIfChanged (ref _myPostsItemSource, value);
			}
		}

        private ReactiveList<CaptivatePrime.Model.Post> _allPostsItemSource = new ReactiveList<CaptivatePrime.Model.Post>();
        public ReactiveList<CaptivatePrime.Model.Post> AllPostsItemSource
        {
			get {
                return _allPostsItemSource;
			}
			set {
				this.RaiseAndSetIfChanged (ref _allPostsItemSource, value);
			}
		}

		private CaptivatePrime.Model.PaginatedObject<CaptivatePrime.Model.Post> _myPostsPaginatedLO;

		/// <summary>
		/// Gets or sets the paginated list of my posts.
		/// </summary>
		/// <value>The LO paginated list.</value>
		public CaptivatePrime.Model.PaginatedObject<CaptivatePrime.Model.Post> MyPostsPaginatedLO {
			get {
				return _myPostsPaginatedLO;
			}
			set {
				this.RaiseAndSetIfChanged (ref _myPostsPaginatedLO, value);
			}
		}
		private CaptivatePrime.Model.PaginatedObject<CaptivatePrime.Model.Post> _allPostsPaginatedLO;

		/// <summary>
		/// Gets or sets the paginated list of all posts.
		/// </summary>
		/// <value>The LO paginated list.</value>
		public CaptivatePrime.Model.PaginatedObject<CaptivatePrime.Model.Post> AllPostsPaginatedLO {
			get {
				return _allPostsPaginatedLO;
			}
			set {
				this.RaiseAndSetIfChanged (ref _allPostsPaginatedLO, value);
			}
		}

		/// <summary>
		/// Gets the posts list.
		/// </summary>
		/// <value>The list of posts.</value>
		public ReactiveCommand<System.Reactive.Unit, CaptivatePrime.Model.PaginatedObject<CaptivatePrime.Model.Post>> GetMyPosts {
			get;
			protected set;
		}

		/// <summary>
		/// Gets all posts.
		/// </summary>
		/// <value>All posts.</value>
		public ReactiveCommand<System.Reactive.Unit, CaptivatePrime.Model.PaginatedObject<CaptivatePrime.Model.Post>> GetAllPosts
		{
			get;
			protected set;
		}

		/// <summary>
		/// Gets the fetch more my posts.
		/// </summary>
		/// <value>The fetch more my posts.</value>
		public ReactiveCommand<System.Reactive.Unit, ReactiveList<CaptivatePrime.Model.Post>> FetchMoreMyPosts { get; protected set; }

		/// <summary>
		/// Gets the fetch more all posts.
		/// </summary>
		/// <value>The fetch more all posts.</value>
		public ReactiveCommand<System.Reactive.Unit, ReactiveList<CaptivatePrime.Model.Post>> FetchMoreAllPosts
		{
			get;
			protected set;
		}

		public MyBoardsViewModel()
		{	
			// The first-page loads cache under the key page "0". Both use TakeUntil on the
			// navigation cancel signal so that leaving the page drops the pending result.
			GetMyPosts = ReactiveCommand.CreateFromObservable(() => {				
				IsGCNeeded = false;
				return Observable.StartAsync(() => DataStore.Instance.GetPaginatedObjectAndUpdate<CaptivatePrime.Model.Post>(getMyPostsKey(false), string.Empty, () => FetchFunctions.GetMyPosts(), Helper.Instance.TokenSource,null,false)).TakeUntil (_navService.CancelSubscrption);
			});

			GetMyPosts.Subscribe((x) => {
				// A null or empty first page clears the list and shows the empty message. It does
				// not reset ShowMyPosts, so a list shown earlier stays visible.
				if(x==null||x.Data.IsEmpty)
				{					
					MyPostsPaginatedLO=x;
					MyPostsItemSource.Clear();
					ShowEmptyMessage=true;
				}
				else
				{
					// The paginated object is kept so that FetchMoreMyPosts can follow its Next
					// link.
					MyPostsPaginatedLO=x;
					MyPostsItemSource.Clear();

					 MyPostsItemSource.AddRange(x.Data);
					
					ShowMyPosts=true;
				}
			});

			
			GetAllPosts = ReactiveCommand.CreateFromObservable(() => {				
				return Observable.StartAsync(() => DataStore.Instance.GetPaginatedObjectAndUpdate<CaptivatePrime.Model.Post>(getAllPostsKey(false), string.Empty, () => FetchFunctions.GetAllPosts(), Helper.Instance.TokenSource,null,false)).TakeUntil (_navService.CancelSubscrption);
			});

			GetAllPosts.Subscribe((x) => {
				if(x==null||x.Data.IsEmpty){					
					AllPostsPaginatedLO=x;
					AllPostsItemSource.Clear();
					ShowEmptyMessage=true;
				}
				else
				{
					AllPostsPaginatedLO=x;
					AllPostsItemSource.Clear();

					AllPostsItemSource.AddRange(x.Data);
					ShowAllPosts=true;
				}
			});

			#region Logic for fetching more content
			FetchMoreMyPosts = ReactiveCommand.CreateFromObservable((System.Reactive.Unit @async)=> {				
				// When there is no first page yet, or Next is null, the observable completes with
				// no value, so the subscriber is not called and nothing is appended.
				return MyPostsPaginatedLO!=null&&MyPostsPaginatedLO.Next!=null?Observable.StartAsync(() => DataStore.Instance.getNextData<Post>(MyPostsPaginatedLO,getMyPostsKey(true),Helper.Instance.TokenSource,true)).TakeUntil (_navService.CancelSubscrption):
					Observable.Empty<ReactiveList<Post>>();
			}
			);
			FetchMoreMyPosts.ThrownExceptions.Subscribe(ex =>
			{
			});
			FetchMoreMyPosts.Subscribe(async (x) => {

				// An empty next page shows the empty message even though earlier pages stay in the
				// list.
				if(x==null||x.IsEmpty)
				{
					ShowEmptyMessage=true;
					return;
				}
					// A new ReactiveList is built and swapped in rather than appended to in place,
					// so the bound view gets one property change instead of one per added item.
					var list = new List<Post>(x);		
					ReactiveList<Post> list1 = new ReactiveList<Post>();
					list1.AddRange(MyPostsItemSource);
					list1.AddRange(list);
				MyPostsItemSource=list1;
				ShowMyPosts=true;
				checkGCNeeded();
			});
			
			FetchMoreAllPosts = ReactiveCommand.CreateFromObservable((System.Reactive.Unit @async)=> {				
				return AllPostsPaginatedLO!=null&&AllPostsPaginatedLO.Next!=null?Observable.StartAsync(() => DataStore.Instance.getNextData<Post>(AllPostsPaginatedLO,getAllPostsKey(true),Helper.Instance.TokenSource,true)).TakeUntil (_navService.CancelSubscrption):
					Observable.Empty<ReactiveList<Post>>();
			}
			);
			FetchMoreAllPosts.ThrownExceptions.Subscribe(ex =>
			{
			});
			FetchMoreAllPosts.Subscribe(async (x) => {

				if(x==null||x.IsEmpty)
				{
					ShowEmptyMessage=true;
					return;
				}
				var list = new List<Post>(x);		
				ReactiveList<Post> list1 = new ReactiveList<Post>();
				list1.AddRange(AllPostsItemSource);
				list1.AddRange(list);
				AllPostsItemSource=list1;
				ShowAllPosts=true;
				checkGCNeeded();
			});
			#endregion
		}

		/// <summary>
		/// The cache key is the page number derived from the current item count at ten items per
		/// page. For example, with 25 posts loaded the key is "MyPosts_2" (25 / 10 = 2 by integer
		/// division). The key only matches the page number while pages really hold ten items.
		/// </summary>
		private string getMyPostsKey(Boolean useListSize = true)
		{
			// This sets the bound MyPostsKey property as a side effect of building the key.
			MyPostsKey =
				"MyPosts_" + (useListSize ? (MyPostsItemSource.Count / 10).ToString() : "0");
			return MyPostsKey;
		}
		private string getAllPostsKey(Boolean useListSize = true)
		{
			AllPostsKey =
				"AllPosts_" + (useListSize ? (AllPostsItemSource.Count / 10).ToString() : "0");
			return AllPostsKey;
		}

		public override void Refresh ()
		{
			// Refresh reloads only the user's own posts, not all posts. It does so through
			// GetMyPosts, so the same subscriber updates the list.
			Task.Run (() => {
				Observable.Return(System.Reactive.Unit.Default).InvokeCommand(GetMyPosts);
			},Helper.Instance.TokenSource.Token);
		}
	
	}
}
