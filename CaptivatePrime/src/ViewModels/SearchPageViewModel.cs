/*
 * Runs the catalogue search screen as a reactive pipeline: changes to SearchText are split into
 * short and long streams with different throttles, merged with recent-search picks and the search
 * button, and each surviving value starts a formal search (GetSearchResults) or a social search
 * (GetMyPosts), depending on which tab is shown. Results land in SearchListItemSource or
 * MyPostsItemSource, and the many visibility flags that drive the view are recomputed from them.
 * The load-more commands reuse the stored paginated objects (PaginatedLO, MyPostsPaginatedLO) to
 * fetch later pages. All network work shares the cancellation token source on Helper.Instance,
 * which SearchForResults cancels and replaces before each new search, and the searchcancel subject
 * drops any result that arrives afterwards. Picking an item opens it, or enrols in it first if it
 * is a job aid, after checking whether it is available offline.
 */
using Xamarin.Forms;
using System.Collections.Generic;
using System.Net.Http;
using System;
using System.Net.Http.Headers;
using System.IO;
using System.Threading.Tasks;

using Splat;
using CaptivatePrime.Utils;
using CaptivatePrime.Services;
using System.Linq;
using CaptivatePrime.Model;
using CaptivatePrime.Services.Api;
using Newtonsoft.Json;
using CaptivatePrime.Resources;
using System.Globalization;
using System.Threading;

using ReactiveUI;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;


namespace CaptivatePrime.ViewModels
{
    /// <summary>
    /// Keeps all screen state in reactive properties so bindings update through
    /// RaiseAndSetIfChanged, and caches the last text searched on each tab so switching tabs does
    /// not repeat a request.
    /// </summary>
    public class SearchPageViewModel : BaseViewModel
    {
        bool _isSearchResultVisible;
        public bool IsSearchResultVisible
        {
            get { return _isSearchResultVisible; }
            set { this.RaiseAndSetIfChanged(ref _isSearchResultVisible, value); }
        }

        bool _shouldShowSearchResultInfo;
        public bool ShouldShowSearchResultInfo
        {
            get { return _shouldShowSearchResultInfo; }
            set { this.RaiseAndSetIfChanged(ref _shouldShowSearchResultInfo, value); }
        }
        string _searchText;
        public string SearchText
        {
            get { return _searchText; }
            set { this.RaiseAndSetIfChanged(ref _searchText, value); }
        }

        string _searchInfo;
        public string SearchInfo
        {
            get { return _searchInfo; }
            set { this.RaiseAndSetIfChanged(ref _searchInfo, value); }
        }


        IObservable<string> localStream;
        IList<string> _recentListItemSource;

        public IList<string> RecentListItemSource
        {
            get { return _recentListItemSource; }
            set { this.RaiseAndSetIfChanged(ref _recentListItemSource, value); }
        }
        string _recentSelectedItem;
        public string RecentSelectedItem
        {
            get { return _recentSelectedItem; }
            set { this.RaiseAndSetIfChanged(ref _recentSelectedItem, value); }
        }
        /// <summary>
        /// Boundary between the two typing streams: text of 3 characters or fewer waits 1 second of
        /// quiet before searching, and longer text waits 0.3 seconds.
        /// </summary>
        public const int SEARCH_LENGTH = 3;
        IEnumerable<SearchObject> _searchListItemSource;
        public IEnumerable<SearchObject> SearchListItemSource
        {
            get { return _searchListItemSource; }
            set { this.RaiseAndSetIfChanged(ref _searchListItemSource, value); }
        }
        SearchObject _searchSelectedItem;
        public SearchObject SearchSelectedItem
        {
            get { return _searchSelectedItem; }
            set { this.RaiseAndSetIfChanged(ref _searchSelectedItem, value); }
        }

        bool _isFilterVisible;
        public bool IsFilterVisible
        {
            get { return _isFilterVisible; }
            set { this.RaiseAndSetIfChanged(ref _isFilterVisible, value); }
        }
        readonly ObservableAsPropertyHelper<bool> _isTransparentBoxVisible;
        public bool IsTransparentBoxVisible => _isTransparentBoxVisible.Value;


        bool _isCatalogFilterVisible;
        public bool IsCatalogFilterVisible
        {
            get { return _isCatalogFilterVisible; }
            set { this.RaiseAndSetIfChanged(ref _isCatalogFilterVisible, value); }
        }

        bool _isRecentSearchVisible;
        public bool IsRecentSearchVisible
        {
            get { return _isRecentSearchVisible; }
            set { this.RaiseAndSetIfChanged(ref _isRecentSearchVisible, value); }
        }

        bool _disableView;
        public bool DisableView
        {
            get
            {
                return _disableView;
            }
            set { this.RaiseAndSetIfChanged(ref _disableView, value); }
        }

        public IObservable<string> smallTextstream;
        public IObservable<string> largeTextstream;
        public IObservable<string> searchTextStream;
        public IObservable<string> recentstream;
        bool _isEmptyState;

        public bool IsEmptyState
        {
            get { return _isEmptyState; }
            set { this.RaiseAndSetIfChanged(ref _isEmptyState, value); }
        }

        /// <summary>
        /// Id of the item that last triggered a load-more request. It is cleared on every new
        /// search so that the same last row cannot start a second fetch for one page.
        /// </summary>
        string _lastloid;
        /// <summary>
        /// Subscription that waits for an empty result list to be filled. SearchForResults disposes
        /// it so that a late fill from an older search cannot change the screen state.
        /// </summary>
        public IDisposable searchdisp;
        SearchObject _jobAidParam;
        string[] _langArray;
        string _langParam;

        /// <summary>
        /// Whether the last formal or social search returned anything. The tab-switch commands read
        /// these when the text has not changed since that tab last searched.
        /// </summary>
        bool _haveFormalResults;
        bool _haveSocialResults;

        bool _isLoading;
        public bool IsLoading
        {
            get { return _isLoading; }
            set { this.RaiseAndSetIfChanged(ref _isLoading, value); }
        }

        bool _isSocialLoading;
        public bool IsSocialLoading
        {
            get { return _isSocialLoading; }
            set { this.RaiseAndSetIfChanged(ref _isSocialLoading, value); }
        }

        bool _illFormedUrl;
        public bool IllFormedUrl
        {
            get { return _illFormedUrl; }
            set { this.RaiseAndSetIfChanged(ref _illFormedUrl, value); }
        }
        /// <summary>
        /// Holds the first page of the current formal search. FetchMoreData reads its Next link and
        /// passes it to getNextData, and a null Next means there are no more pages.
        /// </summary>
        public PaginatedObject<SearchObject> PaginatedLO = null;
        ReactiveUI.ObservableAsPropertyHelper<bool> _isRefreshing;
        public bool IsRefreshing => _isRefreshing.Value;

        public SearchObject JobAidParam
        {
            get => _jobAidParam;
            set => this.RaiseAndSetIfChanged(ref _jobAidParam, value);
        }
        bool _isNavigating;
        private IPlatformServices platfromServices;
        /// <summary>
        /// Emitting on this subject ends every in-flight formal search and load-more sequence
        /// through their TakeUntil, so their results are discarded.
        /// </summary>
        public Subject<Unit> searchcancel;
        bool _showFormalSearch;
        public bool ShowFormalSearch
        {
            get { return _showFormalSearch; }
            set { this.RaiseAndSetIfChanged(ref _showFormalSearch, value); }
        }
        bool _showSocialSearch;
        public bool ShowSocialSearch
        {
            get { return _showSocialSearch; }
            set { this.RaiseAndSetIfChanged(ref _showSocialSearch, value); }
        }

        string _searchMessage;
        public string SearchMessage
        {
            get { return _searchMessage; }
            set { this.RaiseAndSetIfChanged(ref _searchMessage, value); }
        }

        public ReactiveCommand<Unit, string> SearchButton { get; protected set; }
        public ReactiveCommand<string, PaginatedObject<SearchObject>> GetSearchResults { get; protected set; }
        public ReactiveCommand<string, LearningObject> GetLO { get; protected set; }
        public ReactiveCommand<Unit, Unit> FilterCommand { get; protected set; }
        public ReactiveCommand<Unit, Unit> CatalogFilterCommand { get; protected set; }
        public ReactiveCommand<SearchObject, ReactiveList<SearchObject>> FetchMoreData { get; protected set; }
        public ReactiveCommand<string, LearningObjectInstanceEnrollment> EnrollJobAid { get; protected set; }
        public ReactiveCommand<string, LearningObjectInstanceEnrollment> UnenrollJobAid { get; protected set; }
        public ReactiveCommand<SearchObject, Unit> JobAidAddRemove { get; protected set; }
        public ReactiveCommand<Unit, Unit> RefreshCommand { get; protected set; }
        public ReactiveCommand<Unit, Unit> SwitchToFormalSearch { get; protected set; }
        public ReactiveCommand<Unit, Unit> SwitchToSocialSearch { get; protected set; }

        //new properties for post instance
        bool _showMyPosts;
        public bool ShowMyPosts
        {
            get { return _showMyPosts; }
            set { this.RaiseAndSetIfChanged(ref _showMyPosts, value); }
        }
        /// <summary>
        /// Default type filter sent with every formal search. RefreshPage replaces it when the
        /// filter page returns a non-empty value and always appends the enhanced-learning-path flag
        /// again.
        /// </summary>
        private string _searchFilterParam = "&filter.loTypes=course,learningProgram,certification,jobAid" +
               "&filter.ignoreEnhancedLP=false";

        /// <summary>
        /// Catalogue filter query, appended after the type filter. It starts empty, so the default
        /// search has no catalogue restriction.
        /// </summary>
        private string _catalogFilterParam = "";
        /// <summary>
        /// Last text sent to each tab. When SearchText still equals it, switching to that tab
        /// reuses the earlier outcome and does not call the API again.
        /// </summary>
        private string prevSocialSearch = "";
        private string prevFormalSearch = "";

        bool _noInternetConnection;
        public bool NoInternetConnection
        {
            get { return _noInternetConnection; }
            set { this.RaiseAndSetIfChanged(ref _noInternetConnection, value); }
        }
        bool _showEmptyMessage;
        public bool ShowEmptyMessage { get => _showEmptyMessage; set => this.RaiseAndSetIfChanged(ref _showEmptyMessage, value); }

        bool _removeSocialLoader;
        public bool RemoveSocialLoader
        {
            get { return _removeSocialLoader; }
            set { this.RaiseAndSetIfChanged(ref _removeSocialLoader, value); }
        }
        public string MyPostsKey { get => _myPostsKey; set => this.RaiseAndSetIfChanged(ref _myPostsKey, value); }
        public string AllPostsKey { get => _allPostsKey; set => this.RaiseAndSetIfChanged(ref _allPostsKey, value); }
        ReactiveList<Post> _myPostsItemSource = new ReactiveList<Post>();
        ReactiveList<Post> _allPostsItemSource = new ReactiveList<Post>();
        string _myPostsKey;
        string _allPostsKey;

        public ReactiveList<Post> MyPostsItemSource { get => _myPostsItemSource; set => this.RaiseAndSetIfChanged(ref _myPostsItemSource, value); }
        public ReactiveList<Post> AllPostsItemSource { get => _allPostsItemSource; set => this.RaiseAndSetIfChanged(ref _allPostsItemSource, value); }
        private PaginatedObject<SocialSearchPostObject> _myPostsPaginatedLO;
        private PaginatedObject<Post> _allPostsPaginatedLO;

        public PaginatedObject<SocialSearchPostObject> MyPostsPaginatedLO { get => _myPostsPaginatedLO; set => this.RaiseAndSetIfChanged(ref _myPostsPaginatedLO, value); }
        public PaginatedObject<Post> AllPostsPaginatedLO { get => _allPostsPaginatedLO; set => this.RaiseAndSetIfChanged(ref _allPostsPaginatedLO, value); }

        public ReactiveCommand<string, PaginatedObject<SocialSearchPostObject>> GetMyPosts { get; protected set; }
        public ReactiveCommand<Unit, ReactiveList<SocialSearchPostObject>> FetchMoreMyPosts { get; protected set; }

        /// <summary>
        /// Picks the starting tab and wires every stream and command. The order matters:
        /// SearchButton and the text streams must exist before the merge that subscribes to them,
        /// and EnrollJobAid is created later but is only used from callbacks that run after
        /// construction.
        /// </summary>
        public SearchPageViewModel(bool socialSearchRequested = false)
        {
            searchcancel = new Subject<Unit>();
            // Exactly one of the two tab flags is true, and SearchForResults uses ShowFormalSearch
            // to decide which API to call.
            if (socialSearchRequested == true)
            {

                ShowFormalSearch = false;
                ShowSocialSearch = true;
            }
            else
            {
                ShowFormalSearch = true;
                ShowSocialSearch = false;
            }
            // When the device starts offline, the screen opens in the empty state with the offline
            // message rather than an empty list.
            platfromServices = DependencyService.Get<IPlatformServices>();
            if (!platfromServices.CheckNetworkConnection())
            {
                SearchMessage = Strings.SearchOffline;
                IsEmptyState = true;
            }
            // The dimming box is shown while either filter panel is open, for example true when
            // only IsCatalogFilterVisible is true.
            _isTransparentBoxVisible = this
                .WhenAnyValue(x => x.IsFilterVisible, y => y.IsCatalogFilterVisible,
                    (x, y) => (x || y))
                .ToProperty(this, x => x.IsTransparentBoxVisible);

            // The Where tests the property rather than the emitted value, which has the same
            // effect here: a null selection, such as clearing the pick, starts no search.
            recentstream = this.WhenAnyValue(x => x.RecentSelectedItem)
                                .Where(x => RecentSelectedItem != null);

            this._langParam = string.Empty;

            // Builds the language list for the search request from the user UI locale, the device
            // culture, the account locale and a fixed English fallback. Empty entries are removed
            // and the full names are de-duplicated before each is cut to two letters, so "fr-FR",
            // "fr-CA", "de-DE", "en-US" becomes "fr,fr,de,en".
            _langArray = new[] { DataStore.Instance.getUserUILocale(), CultureInfo.CurrentUICulture.Name, DataStore.Instance.getAccountLocale(), "en-US" };
            var uniqueLangArray = _langArray
                .Where(x => !String.IsNullOrEmpty(x))
                .Distinct()
                .Select(x =>
                {
                    String ret = x.Length >= 2 ? x.Substring(0, 2) : x;
                    x = ret;
                    return ret;
                }
                );
            _langParam = string.Join(",", uniqueLangArray);


            // Opens a non-job-aid result. The _isNavigating guard stops a second selection from
            // starting a navigation while one is still running, and job aids take the subscription
            // below.
            this.WhenAnyValue(x => x.SearchSelectedItem).Where(x => SearchSelectedItem != null && !x.IsJobAid && !_isNavigating).Subscribe(async x =>
            {

                // Returns false, and sets the error state, when the device is offline and the item
                // was never downloaded.
                if (!shouldOpen(x.Id))
                    return;

                try
                {

                    // Loads the item from local storage when offline and downloaded, otherwise
                    // from the API, so the enhanced-learning-path check below works in both cases.
                    var lo = await GetLOD(x.Id);	//we verify for offline availibility

                    // if Enhanced LP , display a message and return;
                    if (lo.IsEnhancedLP)
                    {
                        await platfromServices.ShowAlert(Strings.Alert, Strings.EnhancedLPNotSupported,
                                                                        Strings.Ok, "");
                        IsLoading = false;
                        return;
                    }
                    else
                    {
                        // The view is disabled and the loader shown for the whole navigation.
                        // _isNavigating is cleared after NavigateToPage completes, and an exception
                        // also clears it and enables the view again.
                        DisableView = true;
                        _isNavigating = true;
                        IsLoading = true;
                        var dic = new Dictionary<string, string>();
                        dic["LOType"] = lo.LoType.ToString();
                        platfromServices.trackState1("LOPageVisited", dic);
                        await Helper.Instance.NavigateToPage(lo.Id, lo, false,false,false);
                        _isNavigating = false;
                        IsLoading = false;
                    }
                }
                catch (Exception)
                {
                    ErrorHandling = true;
                    IsLoading = false;
                    _isNavigating = false;
                    DisableView = false;
                }
            });

            // Opens a job aid. An item without an enrolment is enrolled first, and an enrolled one
            // is opened through JobAidNavigation.
            this.WhenAnyValue(x => x.SearchSelectedItem).Where(x => SearchSelectedItem != null && x.IsJobAid).Subscribe(async x =>
            {

                if (!shouldOpen(x.Id))
                    return;

                try
                {
                    IsLoading = true;
                    var lo = await GetLOD(x.Id);	//we verify for offline availability

                    // Enrolment runs through EnrollJobAid. Its result is written back into
                    // lo.EnrolledLO when the command emits, and that command also refreshes the
                    // search on success.
                    if (lo.EnrolledLO == null)
                    {
                        EnrollJobAid.Execute(lo.Id).ObserveOn(RxApp.MainThreadScheduler).Subscribe(p =>
                        {
                            lo.EnrolledLO = p;
                        }, ex => { });
                    }
                    else
                    {
                        var dic = new Dictionary<string, string>();
                        dic["LOType"] = lo.LoType.ToString();
                        platfromServices.trackState1("LOPageVisited", dic);
                        JobAidNavigation(lo);
                    }
                    if (lo.EnrolledLO != null && lo.EnrolledLO.EnrolledLOInstance.LOResources[0].ModuleResource.ContentType != "OTHER")
                    {
                        Task.Run(() => { Observable.Return(SearchText).InvokeCommand(GetSearchResults); }, Helper.Instance.TokenSource.Token);
                    }
                }
                catch (Exception)
                {
                    ErrorHandling = true;
                }
                IsLoading = false;
            });

            // A picked recent search becomes the new SearchText and is saved again. The same value
            // also reaches the merged search stream below.
            recentstream.Subscribe(z =>
            {
                SearchText = z;
                Helper.Instance.SaveRecentSearches(z);

            });

            //Button command

            SearchButton = ReactiveCommand.CreateFromObservable(() => Observable.Return(SearchText));

            // Saves the text at the moment the button was pressed. The same value also flows into
            // the merged stream, which starts the search.
            SearchButton.Subscribe(z =>
            {
                Helper.Instance.SaveRecentSearches(z);
            });

            //This is basically api service which when invoked gets called
            GetSearchResults = ReactiveCommand.CreateFromObservable((string text) =>
            {
                // Starts a formal search for the given text. Clearing _lastloid resets the
                // load-more guard for the new result set, and the combined type and catalogue
                // filters plus the language list are sent with the request.
                IsLoading = true;
                _lastloid = "";
                IsEmptyState = false;

                // The request uses the shared token source, and TakeUntil drops the reply if
                // navigation cancels or a newer search emits on searchcancel.
                return Observable.StartAsync(() => DataStore.Instance.getSearchResults(text, (this._searchFilterParam + this._catalogFilterParam), _langParam, Helper.Instance.TokenSource))

                                     .TakeUntil(Observable.Merge(_navService.CancelSubscrption, searchcancel));
            });

            GetLO = ReactiveCommand.CreateFromTask(async (string loid) =>
            {
                return await GetLOD(loid);
            });


            // Stores the first page for paging, fills the list, then reports analytics. The count
            // is bucketed: 0 gives "No Search Result", 7 gives "7", and 25 gives "10 or more".
            GetSearchResults.Subscribe(x =>
            {
                PaginatedLO = x;
                // The server's answer is final: an empty one is no results (nothing fills it later).
                PopulateList(x?.Data?.Count > 0 ? x.Data : null);
                int totalSearchResults = x?.Data?.ToList()?.Count ?? 0;
                Dictionary<string, string> dic = new Dictionary<string, string>()
                {
                    {"SearchTextLength", SearchText?.Length.ToString() } ,
                    {"SearchResultsCount", totalSearchResults == 0 ? "No Search Result" : totalSearchResults < 10 ? totalSearchResults.ToString() : "10 or more"},
                    {"SearchType", "FORMAL" }
                };
                platfromServices.trackAction1("Search", dic);
            });

            // Clearing the search box cancels any pending search, hides results and shows the
            // saved recent searches, but only when there is at least one.
            this.WhenAnyValue(x => x.SearchText).Where(y => string.IsNullOrEmpty(y))
                    .Subscribe(y =>
                    {
                        searchcancel.OnNext(Unit.Default);
                        IsSearchResultVisible = false;
                        RecentListItemSource = Helper.Instance.GetRecentSearches();
                        if (RecentListItemSource != null && RecentListItemSource.Count > 0)
                        {
                            IsSearchResultVisible = false;
                            IsRecentSearchVisible = true;
                        }

                    });


            // Must run before the merge below, which subscribes to smallTextstream and
            // largeTextstream.
            addObserverToSearchStream();

            //Search when after smalltextstream and largetextstream are returned
            Observable.Merge(recentstream, smallTextstream, largeTextstream, SearchButton, this.WhenAnyValue(x => x.SearchText).Skip(1).Where(y => y == "").Select(_ => (string)null)).DistinctUntilChanged()
                      .Subscribe((x) =>
                      {
                          // DistinctUntilChanged on the merged sources makes the same text from
                          // two sources search only once. A box cleared to "" goes in as null, so
                          // the same text typed or searched again after it searches again. The
                          // equality check skips values that no longer match the box, such as a
                          // throttled value overtaken by further typing, and the null itself.
                          if (x == SearchText)
                          {
                              localStream = this.WhenAnyValue(y => y.SearchText).Where(y => y != x);
                              SearchForResults(x);
                          }

                      });


            // Loads the next formal page when the row passed in is the last one shown. Nothing is
            // returned when there is no first page or no Next link.
            FetchMoreData = ReactiveCommand.CreateFromObservable((SearchObject so) =>
            {

                if (PaginatedLO == null || PaginatedLO.Next == null)
                {
                    return Observable.Empty<ReactiveList<SearchObject>>();
                }

                // A fetch starts only when the list holds a whole number of pages of 10, the row
                // is the last one, and that row has not already asked for more. For example, with
                // 20 rows, row 20 fetches once and row 19 does nothing.
                if (SearchListItemSource.Count() > 0 &&
                    SearchListItemSource.Count() % 10 == 0 &&
                    SearchListItemSource.ToList().FindIndex(z => z.Id == so.Id) == SearchListItemSource.Count() - 1
                    && _lastloid != so.Id
                    )
                {
                    IsLoading = true;
                    _lastloid = so.Id;

                    // Both cancellation sources also end paging, so a page requested before a new
                    // search cannot be appended to the new results.
                    return Observable.StartAsync(() => DataStore.Instance.getNextData<SearchObject>(PaginatedLO, "search", Helper.Instance.TokenSource, true))
                                     .TakeUntil(Observable.Merge(_navService.CancelSubscrption, searchcancel));
                }
                else
                {
                    return Observable.Empty<ReactiveList<SearchObject>>();
                }
            });


            // The list may come back already filled or fill later. A filled list is added at once,
            // and an empty one is added on its first ShouldReset event, with the two flags making
            // sure the page is added only once.
            FetchMoreData.Where(x => x != null).Subscribe(async x =>
            {
                bool alreadyReset = false;
                bool alreadyAdded = false;
                IDisposable fetchmore = null;

                if (!x.IsEmpty)
                {
                    alreadyAdded = true;
                    var finalx = new ReactiveList<SearchObject>(x);
                    ShowMoreSearchResults(finalx);
                    checkGCNeeded();
                }

                // The subscription disposes itself after the single add, and TakeUntil ends it
                // early if a new search or navigation cancels.
                fetchmore = x.ShouldReset.TakeUntil(Observable.Merge(_navService.CancelSubscrption, searchcancel)).Subscribe(async z =>
                {

                    if (!alreadyReset && !alreadyAdded)
                    {
                        alreadyReset = true;
                        var finalx = new ReactiveList<SearchObject>(x);
                        ShowMoreSearchResults(finalx);
                        checkGCNeeded();
                        fetchmore?.Dispose();
                    }
                    return;
                });

            });

            // Pull-to-refresh only recomputes visibility from connectivity: online shows the
            // recent and result views again, and offline switches to the empty state with the
            // offline message.
            RefreshCommand = ReactiveCommand.Create(() =>
            {
                IsRecentSearchVisible = IsSearchResultVisible = IsOnline;
                if (!IsOnline)
                {
                    SearchMessage = Strings.SearchOffline;
                }
                IsEmptyState = !IsOnline;
            });

            // IsRefreshing is true while RefreshCommand runs, which lets the list's refresh
            // spinner stop as soon as the command ends.
            _isRefreshing =
               RefreshCommand.IsExecuting
               .ToProperty(this, x => x.IsRefreshing, initialValue: false);

            // Switches to the formal tab and restores its result banner. The "No results" text
            // keeps the banner hidden.
            SwitchToFormalSearch = ReactiveCommand.Create(() =>
            {
                IsGCNeeded = false;
                ShowFormalSearch = true;
                ShowSocialSearch = false;
                // IsEmptyState still reflects the previous tab at this point, and the text check
                // further down overwrites it.
                if (!IsEmptyState)
                {
                    //Regular formal search with some result found
                    IsSearchResultVisible = true;
                    if (SearchInfo != null)
                    {
                        if (!SearchInfo.Equals(Strings.NoResults))
                        {
                            ShouldShowSearchResultInfo = true;
                        }
                        else
                        {
                            ShouldShowSearchResultInfo = false;
                        }
                    }
                }
                else
                {
                    SearchMessage = Strings.NoResultSearchFormal;
                    IsSearchResultVisible = false;
                    ShouldShowSearchResultInfo = false;
                }

                //Allow formal request if required
                if (SearchText != null && !SearchText.Equals(""))
                {
                    // Same text as the last formal search: the stored outcome is reused. New text:
                    // it is recorded and a fresh formal search runs.
                    if (prevFormalSearch.Equals(SearchText))
                    {
                        if (_haveFormalResults)
                            IsEmptyState = false;
                        else
                        {
                            IsEmptyState = true;
                            SearchMessage = IsSocialEnabled ? Strings.NoResultSearchFormal : Strings.NoResults;
                        }
                    }
                    else
                    {
                        prevFormalSearch = SearchText;
                        IsEmptyState = false;
                        Task.Run(() => { Observable.Return(SearchText).InvokeCommand(GetSearchResults); }, Helper.Instance.TokenSource.Token);
                    }

                }

            });

            // Switches to the social tab and hides the formal result list and banner, then reuses
            // or reruns the social search in the same way as the formal tab.
            SwitchToSocialSearch = ReactiveCommand.Create(() =>
            {
                IsGCNeeded = false;
                ShowSocialSearch = true;
                ShowFormalSearch = false;
                IsSearchResultVisible = false;
                ShouldShowSearchResultInfo = false;
                if (IsEmptyState)
                {
                    SearchMessage = Strings.NoResultSearchSocial;
                }
                //Allow social request if required
                if (SearchText != null && !SearchText.Equals(""))
                {
                    // prevSocialSearch is updated only when a new request is sent, so returning to
                    // this tab with unchanged text shows the stored outcome.
                    if (prevSocialSearch.Equals(SearchText))
                    {
                        if (_haveSocialResults)
                            IsEmptyState = false;
                        else
                        {
                            SearchMessage = Strings.NoResultSearchSocial;
                            IsEmptyState = true;
                        }

                    }
                    else
                    {
                        prevSocialSearch = SearchText;
                        IsEmptyState = false;
                        Task.Run(() => { Observable.Return(SearchText).InvokeCommand(GetMyPosts); }, Helper.Instance.TokenSource.Token);
                    }
                }
            });

            // Enrols in a job aid in two calls: it loads the job aid to learn its first instance,
            // then posts the enrolment for that instance. IsLoading stays true if either call
            // throws, and the error subscription below resets it.
            EnrollJobAid = ReactiveCommand.CreateFromTask(async (string loid) =>
            {
                IsLoading = true;

                var enrollService = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();
                var convertService = Locator.Current.GetService<IJsonApiConverter>();
                var response = await enrollService.UserInitiated.GetJobAidForEnrollment(loid, Authorize.Instance.getAuthForHeader());
                var lo = await convertService.Convert<LearningObject>(response);

                // Only the first learning object instance is used, so a job aid with no instances
                // throws here.
                var resp = await enrollService.UserInitiated.PostEnroll(lo.Id, lo.LearningObjInstance[0].Id, null, Authorize.Instance.getAuthForHeader());
                var leo = await convertService.Convert<LearningObjectInstanceEnrollment>(resp);

                IsLoading = false;

                // A successful enrolment reruns the current search so that the enrolled state
                // shown in the list is current.
                if (leo != null)
                    Task.Run(() => { Observable.Return(SearchText).InvokeCommand(GetSearchResults); }, Helper.Instance.TokenSource.Token);

                return leo;
            });

            // Leaves a job aid by loading it to get its enrolment id and deleting that enrolment.
            // The search reruns only on a success status code.
            UnenrollJobAid = ReactiveCommand.CreateFromTask(async (string loid) =>
            {
                IsLoading = true;

                var enrollService = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();
                var convertService = Locator.Current.GetService<IJsonApiConverter>();
                var response = await enrollService.UserInitiated.GetJobAidForEnrollment(loid, Authorize.Instance.getAuthForHeader());
                var lo = await convertService.Convert<LearningObject>(response);

                var resp = await enrollService.UserInitiated.DeleteEnroll(lo.EnrolledLO.Id, Authorize.Instance.getAuthForHeader());

                IsLoading = false;

                if (resp.IsSuccessStatusCode)
                    Task.Run(() => { Observable.Return(SearchText).InvokeCommand(GetSearchResults); }, Helper.Instance.TokenSource.Token);

                // Always returns null, since an unenrolment has no enrolment to return.
                return (LearningObjectInstanceEnrollment)null;
            });


            // Toggles enrolment from the row's IsEnrolled flag. The lambda parameter shadows the
            // JobAidParam property, so the property is not read here.
            JobAidAddRemove = ReactiveCommand.Create<SearchObject>(JobAidParam =>
            {
                if (!JobAidParam.LearningObjectInfo.IsEnrolled)
                    Observable.Return(JobAidParam.Id).InvokeCommand(EnrollJobAid);
                else
                    Observable.Return(JobAidParam.Id).InvokeCommand(UnenrollJobAid);
            });



            BackButton = ReactiveCommand.Create(() =>
            {
                _navService.PopAsync(true);
            });

            // Records the filter event, marks the panel open so the dimming box appears, and shows
            // the filter page as a cached modal. RefreshPage handles the values it returns.
            FilterCommand = ReactiveCommand.Create(() =>
            {
                var dic = new Dictionary<string, string>();
                dic["FilterType"] = "NormalFilter";
                platfromServices.trackState1("FilterApplied", dic);
                IsFilterVisible = true;
                _navService.PushCachedModalAsync(typeof(FilterPageViewModel), "SearchFilter");
            });

            CatalogFilterCommand = ReactiveCommand.Create(() =>
            {
                // The catalogue filter applies only to formal search, so on the social tab the
                // command does nothing.
                if (!ShowFormalSearch)
                {
                    return;
                }
                var dic = new Dictionary<string, string>();
                dic["FilterType"] = "CatalogFilter";
                platfromServices.trackState1("FilterApplied", dic);
                IsCatalogFilterVisible = true;
                _navService.PushCachedModalAsync(typeof(CatalogFilterPageViewModel), "SearchCatalogFilter");
            });

            // A failure in a formal search, a formal load-more or either job-aid command switches
            // the page to its error state and stops the loader.
            Observable.Merge(
                GetSearchResults.ThrownExceptions,
                FetchMoreData.ThrownExceptions,
                EnrollJobAid.ThrownExceptions,
                UnenrollJobAid.ThrownExceptions
                )
                .Subscribe(ex =>
                {
                    ErrorHandling = true;
                    IsLoading = false;
                });

            // Runs a social search. The text and the shared token are bound into the fetch
            // function, and the first page is stored under the key "SocialSearch_0", which every
            // query shares, so it is not read back (no cache). Only navigation cancellation ends
            // this request; searchcancel does not.
            GetMyPosts = ReactiveCommand.CreateFromObservable((string x) =>
            {
                IsSocialLoading = true;
                return Observable.StartAsync(() => DataStore.Instance
                .GetPaginatedObjectAndUpdate<SocialSearchPostObject>(getMyPostsKey(fromLoadMore: false), string.Empty,
                FuncExtensions.Partial<string, CancellationToken, Task<HttpResponseMessage>>(FetchFunctions.GetSearchResultsForSocial, x, Helper.Instance.TokenSource.Token), Helper.Instance.TokenSource, null, false))
                .TakeUntil(Observable.Merge(new[] { _navService.CancelSubscrption }));
            });

            // Reports the social search and either shows the empty state or replaces the posts
            // list with the first page.
            GetMyPosts.Subscribe(x =>
            {
                Dictionary<string, string> dic = new Dictionary<string, string>()
                {
                    {"SearchTextLength", SearchText?.Length.ToString() } ,
                    {"SearchType", "SOCIAL" }
                };
                // A null reply and an empty page are handled the same way, and _haveSocialResults
                // records the outcome for later tab switches.
                if (x == null || x.Data.IsEmpty)
                {
                    dic.Add("SearchResultsCount", "No Search Result");
                    platfromServices.trackAction1("Search", dic);
                    this.ShowEmptyMessage = true;
                    IsSearchResultVisible = false;
                    SearchInfo = Strings.NoResults;
                    ShouldShowSearchResultInfo = false;
                    SearchMessage = Strings.NoResultSearchSocial;
                    IsEmptyState = true;
                    _haveSocialResults = false;
                }
                else
                {
                    IsSearchResultVisible = false;
                    IsEmptyState = false;
                    _haveSocialResults = true;

                    // The list shows the Post inside each search result. Clear and AddRange keep
                    // the same collection instance, and MyPostsPaginatedLO keeps the page for
                    // load-more.
                    var postsList = x.Data.Select(l => l.Post).ToList();
                    int totalSearchResults = postsList.Count;
                    dic.Add("SearchResultsCount", totalSearchResults == 0 ? "No Search Result" : totalSearchResults < 10 ? totalSearchResults.ToString() : "10 or more");
                    platfromServices.trackAction1("Search", dic);


                    MyPostsPaginatedLO = x;
                    MyPostsItemSource.Clear();
                    MyPostsItemSource.AddRange(postsList);
                    ShowMyPosts = true;
                }
            });

            // Loads the next social page. When there is no first page or no Next link it signals
            // the view to drop its loader and returns nothing.
            FetchMoreMyPosts = ReactiveCommand.CreateFromObservable((Unit async) =>
            {

                IsSocialLoading = true;
                IsEmptyState = false;
                ShouldShowSearchResultInfo = false;
                if (MyPostsPaginatedLO == null || MyPostsPaginatedLO.Next == null)
                {
                    RemoveSocialLoader = true;
                    return Observable.Empty<ReactiveList<SocialSearchPostObject>>();
                }
                // The storage key is built from the current post count, so each page is cached
                // under its own number.
                return Observable.StartAsync(() => DataStore.Instance.getNextData<SocialSearchPostObject>(MyPostsPaginatedLO, getMyPostsKey(), Helper.Instance.TokenSource, true))
                                 .TakeUntil(Observable.Merge(new[] { _navService.CancelSubscrption }));
            });

            // A failure in a social search or load-more shows the error state. A cancelled request
            // is ignored, since a newer search has replaced it.
            Observable.Merge(
                GetMyPosts.ThrownExceptions,
                FetchMoreMyPosts.ThrownExceptions
                )
                .Subscribe(ex =>
                {
                    if (ex is OperationCanceledException)
                        return;
                    RemoveSocialLoader = true;
                    ErrorHandling = true;
                });

            // An empty page shows the end-of-results message. Otherwise a new combined list is
            // assigned, which raises a property change for the whole collection.
            FetchMoreMyPosts.Subscribe(async x =>
            {
                ShouldShowSearchResultInfo = false;
                if (x == null || x.IsEmpty)
                {
                    ShowEmptyMessage = true;
                    return;
                }
                var postsList = new List<Post>(x.Select(l => l.Post).ToList());
                var currentList = new ReactiveList<Post>();
                currentList.AddRange(MyPostsItemSource);
                currentList.AddRange(postsList);
                MyPostsItemSource = currentList;
                ShowMyPosts = true;
                checkGCNeeded();
            });

        }

        /// <summary>
        /// Sets each new row's offline flag, merges the rows into the list, and shows the results
        /// banner. Only job aids are checked against downloads; every other type is marked
        /// available.
        /// </summary>
        async Task ShowMoreSearchResults(ReactiveList<SearchObject> x)
        {
            foreach (var so in x)
            {
                // Job aids count as offline when their download key, the id followed by
                // "_downloaded", has a count above zero.
                if (so.ModelSubType != LearningObjectType.jobAid)
                    so.IsAvailableOffline = true;
                else
                    so.IsAvailableOffline = await DataStore.Instance.GetDownloadCount(so.Id + "_downloaded") > 0 ? true : false;

            }
            // Merging by id keeps a reloaded job aid in its old position instead of showing it
            // twice.
            CheckAndAdd(x);

            SearchInfo = Strings.Showing + Strings.Results;
            ShouldShowSearchResultInfo = true;
            IsEmptyState = false;
            IsLoading = false;
        }

        /// <summary>
        /// Builds the typing streams from non-empty, changed SearchText values. The view model's
        /// constructor depends on this having run first.
        /// </summary>
        public void addObserverToSearchStream()
        {
            searchTextStream = this.WhenAnyValue(x => x.SearchText).
                                         Where(y => !string.IsNullOrEmpty(y))
                                         .DistinctUntilChanged();


            // 1000 * 1000 * 10 ticks is 1 second, so short text searches only after a one-second
            // pause. The final Where drops a value that no longer matches the box.
            smallTextstream = searchTextStream.Where(x => x.Length <= SEARCH_LENGTH)
                                              .DistinctUntilChanged()
                                              .Throttle(new TimeSpan(1000 * 1000 * 10))
                                              .Where(y => y == SearchText);

            // 300 * 1000 * 10 ticks is 0.3 seconds, so longer, more specific text searches sooner.
            largeTextstream = searchTextStream.Where(x => x.Length > SEARCH_LENGTH)
                                              .DistinctUntilChanged()
                                              .Throttle(new TimeSpan(300 * 1000 * 10))
                                              .Where(y => y == SearchText);
        }

        /// <summary>
        /// Applies the value returned by a filter page. resetSource set to true stores the filter
        /// without searching, and popModal closes the filter page.
        /// </summary>
        public void RefreshPage(string filterParam, Type viewType, bool popModal, bool resetSource)
        {
            if (viewType.Equals(typeof(FilterPageViewModel)))
            {
                // An empty value keeps the current type filter, and a new one always gets the
                // enhanced-learning-path flag again.
                if (filterParam != "")
                    _searchFilterParam = filterParam + "&filter.ignoreEnhancedLP=false";

                if (!resetSource)
                {
                    IsLoading = true;
                    Task.Run(() => { Observable.Return(SearchText).InvokeCommand(GetSearchResults); }, Helper.Instance.TokenSource.Token);
                }
            }
            else if (viewType.Equals(typeof(CatalogFilterPageViewModel)))
            {
                // The catalogue filter triggers a new search only when it actually changed.
                if (filterParam != _catalogFilterParam)
                {
                    _catalogFilterParam = filterParam;
                    if (!resetSource)
                    {
                        IsLoading = true;
                        Task.Run(() => { Observable.Return(SearchText).InvokeCommand(GetSearchResults); }, Helper.Instance.TokenSource.Token);
                    }
                }
            }

            if (popModal)
                _navService.PopModalAsync();
        }


        /// <summary>
        /// Shows a fresh formal result set and sets the empty state, banner and _haveFormalResults.
        /// A null list means no results, a filled list is handled at once, and an empty list may
        /// still be filled later.
        /// </summary>
        public void PopulateList(ReactiveList<SearchObject> x)
        {
            IsRecentSearchVisible = false;
            IsSearchResultVisible = true;
            SearchListItemSource = x;
            if (x == null)
            {
                SearchInfo = Strings.NoResults;
                ShouldShowSearchResultInfo = false;
                IsLoading = false;
                SearchMessage = IsSocialEnabled ? Strings.NoResultSearchFormal : Strings.NoResults;
                IsEmptyState = true;
                _haveFormalResults = false;
                return;
            }


            if (x.Count() != 0)
            {
                //Fast path
                SearchInfo = x.Count() != 0 ? Strings.Showing + Strings.Results : Strings.NoResults;
                ShouldShowSearchResultInfo = true;
                IsLoading = false;
                IsEmptyState = false;
                _haveFormalResults = true;
                return;
            }
            else
            {
                // An empty list is watched for its first ShouldReset event, which decides between
                // no results and results. The subscription then disposes itself, and a new search
                // or navigation also ends it.
                this.searchdisp = x?.ShouldReset.TakeUntil(Observable.Merge(_navService.CancelSubscrption, searchcancel)).Subscribe(y =>
                {
                    SearchInfo = x.Count() != 0 ? Strings.Showing + Strings.Results : Strings.NoResults;
                    if (x.Count() == 0)
                    {
                        ShouldShowSearchResultInfo = false;
                        IsLoading = false;
                        IsEmptyState = true;
                        _haveFormalResults = false;
                        SearchMessage =IsSocialEnabled? Strings.NoResultSearchFormal : Strings.NoResults;
                        IsSearchResultVisible = false;
                    }
                    else
                    {
                        ShouldShowSearchResultInfo = true;
                        IsLoading = false;
                        IsEmptyState = false;
                        _haveFormalResults = true;
                    }
                    searchdisp?.Dispose();
                });

            }
        }

        /// <summary>
        /// Merges new rows into the current list by Id: a matching row is replaced in place and any
        /// other row is appended. For example, [A, B] plus [B', C] gives [A, B', C].
        /// SearchListItemSource must not be null here.
        /// </summary>
        void CheckAndAdd(IEnumerable<SearchObject> x)
        {
            List<SearchObject> searchListItemSource = SearchListItemSource.ToList();
            List<SearchObject> searchNewData = x.ToList();

            foreach (var item in searchNewData)
            {
                int foundIndex = searchListItemSource.FindIndex(y => y.Id == item.Id);
                if (foundIndex != -1) //Then the JobAid is already there
                {
                    //So we update it
                    searchListItemSource[foundIndex] = item;
                }
                else  //We add the JobAid
                {
                    searchListItemSource.Add(item);
                }
            }
            // Assigning a new list raises the property change, so the view redraws the merged
            // rows.
            SearchListItemSource = searchListItemSource;
        }

        /// <summary>
        /// Loads a learning object. It reads from local storage only when the device is offline and
        /// the item has been downloaded; in every other case, including offline without a download,
        /// it calls the API for the minimal object.
        /// </summary>
        async Task<LearningObject> GetLOD(string loid)
        {
            bool offline = !platfromServices.CheckNetworkConnection();
            bool isLOAvailableOffline = await DataStore.Instance.GetDownloadCount(loid + "_downloaded") > 0 ? true : false;

            if (offline && isLOAvailableOffline)
            {
                return await Helper.Instance.FetchLO(loid);
            }
            var loaderService = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();
            var convertService = Locator.Current.GetService<IJsonApiConverter>();
            var response = await loaderService.UserInitiated.GetMinimalLearningObject(loid, Authorize.Instance.getAuthForHeader());
            return await convertService.Convert<LearningObject>(response);
        }
        /// <summary>
        /// Starts a search for the given text on the visible tab, after ending everything still in
        /// progress.
        /// </summary>
        public void SearchForResults(string x)
        {
            //Cancel prevoius searches
            searchcancel.OnNext(Unit.Default);
            searchdisp?.Dispose();

            //There is api call either for Regular search, Resent Search, Filter
            //The above mentioned Three functions has their separate paginated objects
            //which means even though you change the searchText there could be 
            //an inflight response coming from a different Api
            //this part cancel all the pending api calls and will update only when
            //SearchText is not null

            if (Helper.Instance.TokenSource != null)
            {
                // The old source is cancelled, disposed and replaced before the new task starts,
                // so the new request runs on the new token while the earlier requests are
                // cancelled.
                if (!Helper.Instance.TokenSource.IsCancellationRequested)
                    Helper.Instance.TokenSource.Cancel(true);
                Helper.Instance.TokenSource.Dispose();
                Helper.Instance.TokenSource = new CancellationTokenSource(); //Just in case a new token is needed
            }
            IsEmptyState = false;
            // _showFormalSearch decides the API: a formal catalogue search or a social posts
            // search.
            if (_showFormalSearch)
            {
                prevFormalSearch = x;
                Task.Run(() => { Observable.Return(x).InvokeCommand(GetSearchResults); }, Helper.Instance.TokenSource.Token);
            }
            else
            {
                prevSocialSearch = x;
                Task.Run(() => { Observable.Return(x).InvokeCommand(GetMyPosts); }, Helper.Instance.TokenSource.Token);
            }
        }

        /// <summary>
        /// Opens an enrolled job aid from its first resource. Content with a type other than
        /// "OTHER" opens in the in-app web view, and "OTHER" content is opened as an external link.
        /// </summary>
        void JobAidNavigation(LearningObject y)
        {
            //URL CHECK
            if (y.EnrolledLO.EnrolledLOInstance.LOResources[0].ModuleResource.ContentType != "OTHER")
            {
                var downloadCountTask = Task.Run(async () => await DataStore.Instance.GetDownloadCount(y.Id + "_downloaded"));
                downloadCountTask.Wait();
                bool isLOAvailableOffline = downloadCountTask.Result > 0;

                // In-app content needs a connection or a downloaded copy, and otherwise the error
                // state is shown.
                if (!IsOnline && !isLOAvailableOffline)
                {
                    ErrorHandling = true;
                    return;
                }

                DisableView = true;
                _navService.PushAsync(new WebViewPageViewModel(y.Id, y.LearningObjInstance[0].LOResources[0].Id, true, "", "", false));
                return;
            }
            // On Android the platform service reports whether the link opened. Elsewhere a link
            // that cannot be parsed or opened throws, and both cases set IllFormedUrl.
            if (Xamarin.Forms.Device.RuntimePlatform == "Android")
                IllFormedUrl = !platfromServices.OpenUrl(y.EnrolledLO.EnrolledLOInstance.LOResources[0].ModuleResource.Location);
            else
            {
                try
                {
                    Xamarin.Forms.Device.OpenUri(new Uri(y.EnrolledLO.EnrolledLOInstance.LOResources[0].ModuleResource.Location));
                }
                catch (Exception)
                {
                    IllFormedUrl = true;
                }
            }
        }

        /// <summary>
        /// Blocks until the download count is known, then allows opening only when the device is
        /// online or the item has been downloaded, setting ErrorHandling otherwise.
        /// </summary>
        bool shouldOpen(string loid)
        {
            var downloadCountTask = Task.Run(async () => await DataStore.Instance.GetDownloadCount(loid + "_downloaded"));
            downloadCountTask.Wait();
            bool isLOAvailableOffline = downloadCountTask.Result > 0;

            //Handle Offline
            if (!IsOnline && !isLOAvailableOffline)
            {
                ErrorHandling = true;
                return false;
            }
            return true;
        }




        /// <summary>
        /// Builds the storage key for a social page from the posts already shown, in pages of 10.
        /// With 25 posts loaded the key is "SocialSearch_2", and a first search passes false to get
        /// "SocialSearch_0". The key is also published through MyPostsKey.
        /// </summary>
        string getMyPostsKey(bool fromLoadMore = true)
        {
            MyPostsKey = "SocialSearch_" + (fromLoadMore ? (MyPostsItemSource.Count / 10).ToString() : "0");
            return MyPostsKey;
        }



    }
}
