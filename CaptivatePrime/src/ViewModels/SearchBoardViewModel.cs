/*
 * Runs a debounced text search for a social board and pages through the results. SearchText
 * changes flow through searchTextStream into two throttled streams, one for short text and one for
 * long. Their merged output calls SearchForResults, which cancels any search in flight and invokes
 * GetSearchResults. That command's handler replaces SearchResult and PaginatedLO. FetchMoreData
 * follows PaginatedLO.Next and appends the next page. The token source on Helper.Instance is
 * shared by both data store calls and is cancelled and replaced on each new search.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Reactive.Threading;
using System.Threading.Tasks;
using System.Threading;
using Akavache;
using ReactiveUI;
using CaptivatePrime.Model;
using Xamarin.Forms;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using CaptivatePrime.Utils;

namespace CaptivatePrime.ViewModels
{
    public class SearchBoardViewModel : BaseViewModel
    {
		string _searchText;
        CreatePostViewModel _postViewModel;
		SharePageViewModel _shareViewModel;
		/// <summary>
		/// Created once and changed in place by Clear and AddRange, so bindings to this list see
		/// updates without a property change.
		/// </summary>
		ReactiveList<SocialSearchObject> _searchResult = new ReactiveList<SocialSearchObject> ();
		PaginatedObject<SocialSearchObject> _paginatedLO;
        bool _showSearchResult = false;

        public IObservable<string> smallTextstream;
        public IObservable<string> largeTextstream;
        public IObservable<string> searchTextStream;
        /// <summary>
        /// Texts up to this length wait 1000 ms of quiet before searching; longer texts wait 300
        /// ms.
        /// </summary>
        public const int SEARCH_LENGTH = 3;
		/// <summary>
		/// Emitting here ends any running GetSearchResults observable through its TakeUntil.
		/// </summary>
		public Subject<Unit> searchcancel;
    


        public string SearchText
        {
            get
            {
                return _searchText;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _searchText, value);
       
            }
        }

        public ReactiveList<SocialSearchObject> SearchResult
        {
            get
            {
                return _searchResult;
            }
            set
            {
				this.RaiseAndSetIfChanged(ref _searchResult, value);
            }
        }

        public CreatePostViewModel PostViewModel
        {
            get
            {
                return _postViewModel;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _postViewModel, value);
            }
        }
        
        public SharePageViewModel ShareViewModel
        {
            get
            {
                return _shareViewModel;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _shareViewModel, value);
            }
        }
		
		public PaginatedObject<SocialSearchObject> PaginatedLO
		{
			get
			{
				return _paginatedLO;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _paginatedLO, value);

			}
		}

        public bool ShowSearchResult
        {
            get
            {
                return _showSearchResult;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _showSearchResult, value);

            }
        }
        

        public ReactiveCommand<string, PaginatedObject<SocialSearchObject>> GetSearchResults
        {
            get;
            protected set;
        }
        public ReactiveCommand<Unit, ReactiveList<SocialSearchObject>> FetchMoreData
		{
			get;
			protected set;
		}

        public SearchBoardViewModel(CreatePostViewModel postViewModel, SharePageViewModel shareViewModel)
        {
            PostViewModel = postViewModel;
            ShareViewModel = shareViewModel;

			
			searchcancel = new Subject<Unit>();
			GetSearchResults = ReactiveCommand.CreateFromObservable((string text) =>
            {
                // The request ends early, with no result, when either the navigation service's
                // CancelSubscrption stream or searchcancel emits; a new search always emits
                // searchcancel first.
                return Observable.StartAsync(() =>
                {
                    return DataStore.Instance.GetSocialSearchResults(text, Helper.Instance.TokenSource);
                }).TakeUntil(_navService.CancelSubscrption.Merge(searchcancel));

            });

            GetSearchResults.Subscribe(x =>
            {
                PaginatedLO = x;
                // Each search replaces the list rather than appending to it; a null result leaves
                // it empty.
                SearchResult.Clear();
                if (x != null)
                {
                    SearchResult.AddRange(x.Data);
                }
                ShowSearchResult = true;
            });


            // Empty or null text never triggers a search, so clearing the box keeps the last
            // results.
            searchTextStream = this.WhenAnyValue(x => x.SearchText)
                .Where(y => !string.IsNullOrEmpty(y));

            // The trailing equality check drops a throttled value if SearchText has since changed.
            // For example, when typing "abcd", "abc" reaches this stream, but after 1000 ms
            // SearchText is "abcd", so only the long stream searches.
            smallTextstream = searchTextStream
                .Where(x => x.Length <= SEARCH_LENGTH)
                .Throttle(TimeSpan.FromMilliseconds(1000))
                .Where(y => y == SearchText);

            largeTextstream = searchTextStream
                .Where(x => x.Length > SEARCH_LENGTH)
                .Throttle(TimeSpan.FromMilliseconds(300))
                .Where(y => y == SearchText);

            smallTextstream.Merge(largeTextstream).Subscribe(x =>
            {
                // Checked again because the merged value can arrive after further typing.
                if (x == SearchText)
                {
                    SearchForResults(x);
                }
            });

            //Exceptions thrown from commands will invoke this observable
            Observable.Merge(GetSearchResults.ThrownExceptions)
                .Subscribe(ex =>
                {
                    // A failed search shows an empty list and drops the page cursor, so
                    // FetchMoreData does nothing until the next successful search.
                    PaginatedLO = null;
                    SearchResult.Clear();
                    ShowSearchResult = true;
                });


			FetchMoreData = ReactiveCommand.CreateFromObservable((Unit async) =>
            {
                // Without a next-page link the command returns an empty observable, which
                // completes with no value, so the handler below does not run.
                return PaginatedLO != null && PaginatedLO.Next != null ? Observable.StartAsync(() =>
                {
                    return DataStore.Instance.getNextData<SocialSearchObject>(PaginatedLO, GetKey(), Helper.Instance.TokenSource, true);
                }).TakeUntil(Observable.Merge(_navService.CancelSubscrption)) : Observable.Empty<ReactiveList<SocialSearchObject>>();
            });

            // A failed or cancelled page load leaves the loaded results as they are.
            FetchMoreData.ThrownExceptions.Subscribe(ex => { });

            FetchMoreData.Subscribe(async x =>
           {
               // Pages are appended, unlike search results, which replace the list.
               if (x != null)
               {
                   List<SocialSearchObject> list = new List<SocialSearchObject>(x);
				   SearchResult.AddRange(list);
               }
               ShowSearchResult = true;
           });

        }


		/// <summary>
		/// Builds a cache key from the search text and the loaded result count divided by ten. For
		/// example, "cat" with 25 results gives SocialBoardResults_cat_2; with useListSize false
		/// the suffix is 0.
		/// </summary>
		private string GetKey(bool useListSize = true)
		{
			return "SocialBoardResults_" + SearchText + "_" + (useListSize ? (SearchResult.Count/10).ToString() : "0");
		}

		private void SearchForResults(string x)
        {
            // Ends the previous request's observable first, so its late result cannot overwrite
            // this search.
            searchcancel.OnNext(Unit.Default);
            // The shared token source is cancelled, disposed and replaced only when one already
            // exists.
            if (Helper.Instance.TokenSource != null)
            {
                if (!Helper.Instance.TokenSource.IsCancellationRequested)
                {
                    Helper.Instance.TokenSource.Cancel(true);
                }

                Helper.Instance.TokenSource.Dispose();
                Helper.Instance.TokenSource = new CancellationTokenSource();
            }

            // The command is invoked from a task started with the current token, so if that token
            // is cancelled before the task starts, this search is skipped.
            Task.Run(() =>
            {
                Observable.Return(x).InvokeCommand(GetSearchResults);
            }, Helper.Instance.TokenSource.Token);
        }



    }
}
