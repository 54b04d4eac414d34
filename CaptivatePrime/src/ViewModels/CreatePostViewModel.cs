/*
 * Drives a debounced social board search while composing a post. Changes to SearchText are
 * throttled by length, then SearchForResults cancels any running request and runs
 * GetSearchResults, whose result replaces PaginatedLO and refills SearchResult. FetchMoreData
 * later uses PaginatedLO to append the next page to the same list. Both requests use
 * Helper.Instance.TokenSource and stop early when the navigation service's CancelSubscrption
 * fires.
 */
#pragma warning disable RCS1213, IDE1006
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using CaptivatePrime.Model;
using CaptivatePrime.Utils;
using ReactiveUI;
namespace CaptivatePrime.ViewModels
{
    public class CreatePostViewModel : BaseViewModel
    {
        SocialSearchObject _selectedBoard;
        public SocialSearchObject SelectedBoard
        {
            get => _selectedBoard;
            set => this.RaiseAndSetIfChanged(ref _selectedBoard, value);
        }
        bool _updateSelectedBoard;
        public bool UpdateSelectedBoard { get => _updateSelectedBoard; set => this.RaiseAndSetIfChanged(ref _updateSelectedBoard, value); }

        string _boardId;
        public string BoardId
        {
            get => _boardId;
            set => this.RaiseAndSetIfChanged(ref _boardId, value);
        }

        Post _post;
        public Post Post { get => _post; set => this.RaiseAndSetIfChanged(ref _post, value); }

        bool _captureMedia;
        public bool CaptureMedia { get => _captureMedia; set => this.RaiseAndSetIfChanged(ref _captureMedia, value); }
        public CreatePostViewModel(string boardId, Post post)
        {
            BoardId = boardId;
            Post = post;
            // SearchForResults signals this subject so that a search still in flight ends through
            // TakeUntil without delivering its result.
            searchcancel = new Subject<System.Reactive.Unit>();
            GetSearchResults = ReactiveCommand.CreateFromObservable(
                (string text) =>
                 Observable.StartAsync(() => DataStore.Instance.GetSocialSearchResults(text, Helper.Instance.TokenSource))
                .TakeUntil(_navService.CancelSubscrption.Merge(searchcancel))
            );
            GetSearchResults
                .Subscribe(x =>
                {
                    // The whole page object is kept so FetchMoreData can follow its Next link
                    // later; a null result still clears the list and sets ShowSearchResult.
                    PaginatedLO = x;
                    SearchResult.Clear();
                    if (x != null)
                    {
                        SearchResult.AddRange(x.Data);
                    }
                    ShowSearchResult = true;
                });
            // Null or empty text never starts a search, and the previous results stay as they are.
            searchTextStream = this.WhenAnyValue(x => x.SearchText)
               .Where(y => !string.IsNullOrEmpty(y));
            // Queries of up to SEARCH_LENGTH characters wait for 1000 ms without typing, longer
            // ones only 300 ms; "ca" waits a second, "cats" 300 ms. The trailing Where drops a
            // value that SearchText has since moved past.
            smallTextstream = searchTextStream
                                     .Where(x => x.Length <= SEARCH_LENGTH)
                                     .Throttle(TimeSpan.FromMilliseconds(1000))
                                     .Where(y => y == SearchText);
            largeTextstream = searchTextStream
                                    .Where(x => x.Length > SEARCH_LENGTH)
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
            // Observing ThrownExceptions keeps ReactiveUI from sending command failures to its
            // default exception handler; a failed search changes nothing here.
            Observable.Merge(GetSearchResults.ThrownExceptions).Subscribe(ex =>
            {
            });
            // With no PaginatedLO or no Next page, the command returns an empty observable, so the
            // subscriber below never runs.
            FetchMoreData = ReactiveCommand.CreateFromObservable(
                (System.Reactive.Unit async) =>
                     PaginatedLO != null && PaginatedLO.Next != null ?
                     Observable.StartAsync(() => DataStore.Instance.getNextData(PaginatedLO, GetKey(), Helper.Instance.TokenSource)).TakeUntil(Observable.Merge(_navService.CancelSubscrption)) : Observable.Empty<ReactiveList<SocialSearchObject>>());
            FetchMoreData.ThrownExceptions.Subscribe(ex =>
            {
            });
            FetchMoreData.Subscribe(
                async x =>
                {
                    if (x != null)
                    {
                        // Next-page results are appended after the existing ones rather than
                        // replacing them.
                        var results = new List<SocialSearchObject>(x);
                        SearchResult.AddRange(results);
                    }
                    ShowSearchResult = true;
                });
        }
        /// <summary>
        /// Integer division counts full pages of ten already loaded: with SearchText "cat" and 25
        /// results the key is "SocialBoardResults_cat_2", and with useListSize false it is
        /// "SocialBoardResults_cat_0".
        /// </summary>
        private string GetKey(bool useListSize = true)
        {
            return "SocialBoardResults_" + SearchText + "_" + (useListSize ? (SearchResult.Count / 10).ToString() : "0");
        }

        public ReactiveCommand<string, PaginatedObject<SocialSearchObject>> GetSearchResults { get; protected set; }
        public IObservable<string> smallTextstream;
        public IObservable<string> largeTextstream;
        public IObservable<string> searchTextStream;

        public ReactiveCommand<System.Reactive.Unit, ReactiveList<SocialSearchObject>> FetchMoreData { get; protected set; }
        void SearchForResults(string x)
        {
            // Ends the previous search first, then cancels and replaces the shared token source so
            // a request started with the old token is cancelled too. The new search runs on the
            // thread pool with the fresh token.
            searchcancel.OnNext(System.Reactive.Unit.Default);
            if (Helper.Instance.TokenSource != null)
            {
                if (!Helper.Instance.TokenSource.IsCancellationRequested)
                {
                    Helper.Instance.TokenSource.Cancel(true);
                }
                Helper.Instance.TokenSource.Dispose();
                Helper.Instance.TokenSource = new CancellationTokenSource();
            }
            _ = System.Threading.Tasks.Task.Run(() =>
              Observable.Return(x).InvokeCommand(GetSearchResults), Helper.Instance.TokenSource.Token);
        }

        private ReactiveList<SocialSearchObject> _searchResult = new ReactiveList<SocialSearchObject>();
        /// <summary>
        /// Boundary between the slow and fast throttled search streams.
        /// </summary>
        public const int SEARCH_LENGTH = 3;
        public Subject<System.Reactive.Unit> searchcancel;
        string _searchText;
        public string SearchText { get => _searchText; set => this.RaiseAndSetIfChanged(ref _searchText, value); }

        public ReactiveList<SocialSearchObject> SearchResult { get => _searchResult; set => this.RaiseAndSetIfChanged(ref _searchResult, value); }

        PaginatedObject<SocialSearchObject> _paginatedLO;
        public PaginatedObject<SocialSearchObject> PaginatedLO { get => _paginatedLO; set => this.RaiseAndSetIfChanged(ref _paginatedLO, value); }

        bool _showSearchResult;
        public bool ShowSearchResult { get => _showSearchResult; set => this.RaiseAndSetIfChanged(ref _showSearchResult, value); }
    }
}
