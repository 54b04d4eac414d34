/*
 * Drives a share screen: it holds the incoming share intent's type, info and file name, and lets
 * the user search for boards. The first page of results is shown, and FetchMoreData appends
 * further pages. Typed text feeds two throttled streams, both ending in SearchForResults. That
 * method cancels any running search through searchcancel and the shared Helper token source, then
 * invokes GetSearchResults. Its handler stores the paginated object that FetchMoreData uses for
 * the next page. Both commands stop early when the navigation service's cancel stream fires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using CaptivatePrime.Model;
using CaptivatePrime.Utils;
using ReactiveUI;
using Xamarin.Forms;
using System.IO;

namespace CaptivatePrime.ViewModels
{
	public class SharePageViewModel : BaseViewModel
	{
		#region variables
		private SocialSearchObject _selectedBoard;
		private bool _updateSelectedBoard = false;
		private string _intentType;
		private string _intentInfo;
		private string _intentFileName;
		private string _searchText;
		private PaginatedObject<SocialSearchObject> _paginatedLO;
		/// <summary>
		/// Created once and changed in place with Clear and AddRange, so a bound list sees item
		/// changes rather than a new collection.
		/// </summary>
		private ReactiveList<SocialSearchObject> _searchResult = new ReactiveList<SocialSearchObject>();
		private bool _showSearchResult = false;
		#endregion

		#region Observable<string> Stream
		public IObservable<string> smallTextstream;
		public IObservable<string> largeTextstream;
		public IObservable<string> searchTextStream;
		/// <summary>
		/// Text up to this length waits the longer throttle: "abc" (3 characters) waits 1000 ms,
		/// while "abcd" (4) waits 300 ms.
		/// </summary>
		public const int SEARCH_LENGTH = 3;
		#endregion

		#region public variables
		public SocialSearchObject SelectedBoard
		{
			get => _selectedBoard;
			set => this.RaiseAndSetIfChanged(ref _selectedBoard, value);
		}
		public bool UpdateSelectedBoard
		{
			get => _updateSelectedBoard;
			set => this.RaiseAndSetIfChanged(ref _updateSelectedBoard, value);
		}

		public string IntentType
		{
			get => _intentType;
			set => this.RaiseAndSetIfChanged(ref _intentType, value);
		}
		public string IntentInfo
		{
			get => _intentInfo;
			set => this.RaiseAndSetIfChanged(ref _intentInfo, value);
		}
		public string IntentFileName
		{
			get => _intentFileName;
			set => this.RaiseAndSetIfChanged(ref _intentFileName, value);
		}
		public string SearchText
		{
			get => _searchText;
			set => this.RaiseAndSetIfChanged(ref _searchText, value);
		}

		public ReactiveList<SocialSearchObject> SearchResult
		{
			get => _searchResult;
			set => this.RaiseAndSetIfChanged(ref _searchResult, value);
		}

		public PaginatedObject<SocialSearchObject> PaginatedLO
		{
			get => _paginatedLO;
			set => this.RaiseAndSetIfChanged(ref _paginatedLO, value);
		}
		public bool ShowSearchResult
		{
			get => _showSearchResult;
			set => this.RaiseAndSetIfChanged(ref _showSearchResult, value);
		}


		public ReactiveCommand<string, PaginatedObject<SocialSearchObject>> GetSearchResults { get; protected set; }
		public ReactiveCommand<Unit, ReactiveList<SocialSearchObject>> FetchMoreData { get; protected set; }

		#endregion

		/// <summary>
		/// Emitting here ends the in-flight GetSearchResults observable through its TakeUntil, so a
		/// stale result is never delivered.
		/// </summary>
		public Subject<Unit> searchcancel;

		public SharePageViewModel(string intentType, string intentInfo, string intentFileName)
		{
			IntentType = intentType;
			IntentInfo = intentInfo;
			IntentFileName = intentFileName;
			searchcancel = new Subject<Unit>();
			// Runs the DataStore search with the shared token source. It completes early, with no
			// value, once navigation cancels or a new search starts, which leaves the previous
			// results in place.
			GetSearchResults = ReactiveCommand.CreateFromObservable((string text) =>
																{
																	return Observable.StartAsync(() =>
																			 DataStore.Instance.GetSocialSearchResults(text, Helper.Instance.TokenSource))
																			 .TakeUntil(_navService.CancelSubscrption.Merge(searchcancel));
																});

			// A null page still clears the list and sets ShowSearchResult, so the user sees an
			// empty result list.
			GetSearchResults.Subscribe(x =>
										{
											PaginatedLO = x;
											SearchResult.Clear();
											if (x != null)
											{
												SearchResult.AddRange(x.Data);
											}
											ShowSearchResult = true;
										});

			// Null or empty text never starts a search, so clearing the box keeps the last
			// results.
			searchTextStream = this.WhenAnyValue(x => x.SearchText).Where(y => !string.IsNullOrEmpty(y));
			// The trailing Where drops a throttled value the user has since changed. For example,
			// a pending short text is dropped once a longer one is typed, and the other stream
			// handles the longer one.
			smallTextstream = searchTextStream.Where(x => x.Length <= SEARCH_LENGTH)
												.Throttle(TimeSpan.FromMilliseconds(1000))
												.Where(y => y == SearchText);
			largeTextstream = searchTextStream.Where(x => x.Length > SEARCH_LENGTH)
												.Throttle(TimeSpan.FromMilliseconds(300))
												.Where(y => y == SearchText);

			Observable.Merge(smallTextstream, largeTextstream)
						  .Subscribe(x =>
						  {
							  if (x == SearchText)
							  {
								  SearchForResults(x);
							  }
						  });

			// A failed search resets to an empty, visible list and forgets the pagination, so
			// FetchMoreData then does nothing.
			Observable.Merge(GetSearchResults.ThrownExceptions)
							 .Subscribe(ex =>
							 {
								 PaginatedLO = null;
								 SearchResult.Clear();
								 ShowSearchResult = true;
							 });

			FetchMoreData = ReactiveCommand.CreateFromObservable((Unit async) =>
			{
				// With no page loaded or no next link, the command completes without a value, and
				// the subscriber below is not called.
				if (PaginatedLO != null && PaginatedLO.Next != null)
				{
					// The cache key from GetKey reflects how many results are loaded. The fetch
					// uses whichever token source is current at that moment.
					return Observable.StartAsync(() => DataStore.Instance.getNextData<SocialSearchObject>(this.PaginatedLO, GetKey(), Helper.Instance.TokenSource, true)).TakeUntil(Observable.Merge(_navService.CancelSubscrption));

				}
				else
				{
					return Observable.Empty<ReactiveList<SocialSearchObject>>();
				}

			});

			// A failed page load is observed here and ignored, so the list keeps what it had.
			FetchMoreData.ThrownExceptions.Subscribe(ex =>
			{
			});
			FetchMoreData.Subscribe(async x => {
				if (x != null)
				{
					var temp = new List<SocialSearchObject>(x);
					SearchResult.AddRange(temp);
				}
				ShowSearchResult = true;
			});
		}

		private string GetKey(bool useListSize = true)
		{
			// Integer division buckets the count by tens: with 25 results and text "cat", the key
			// is SocialBoardResults_cat_2. Passing false always ends the key in _0.
			return "SocialBoardResults_" + SearchText + "_" + (useListSize ? (SearchResult.Count / 10).ToString() : "0");
		}

		private void SearchForResults(string x)
		{
			// Ends the previous search's observable first. If a token source exists, it is
			// cancelled, disposed and replaced, so only the new search carries a live token.
			searchcancel.OnNext(Unit.Default);

			if (Helper.Instance.TokenSource != null)
			{
				if (!Helper.Instance.TokenSource.IsCancellationRequested)
				{
					Helper.Instance.TokenSource.Cancel(true);
				}

				Helper.Instance.TokenSource.Dispose();
				Helper.Instance.TokenSource = new CancellationTokenSource();
			}
			// The token given to Task.Run only prevents scheduling if it is already cancelled. The
			// search itself reads the token source inside GetSearchResults.
			var task = Task.Run(() => Observable.Return(x).InvokeCommand(GetSearchResults), Helper.Instance.TokenSource.Token);

		}

	}
}
