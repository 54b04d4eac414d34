/*
 * Drives the learner's "my learning" screen, which holds two paged lists: enrolled learning
 * objects on one tab and enrolled job aids on the other. Each tab switch cancels the other tab's
 * in-flight work through learnercancel or jobaidcancel. It then asks DataStore for the first page
 * under a key built from the active filters, and loads more pages as the view reports which item
 * it has reached. Pending counts from GetPendingLOCount set flags that CheckUserStatus reads to
 * pick the blank-state message. Selecting an item routes it by type to navigation, a web view or
 * an external URL, while the job aid commands unenroll, download or delete offline copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CaptivatePrime.Model;
using CaptivatePrime.Services;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Resources;
using CaptivatePrime.Utils;
using Newtonsoft.Json;
using ReactiveUI;
using Splat;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using IPlatformServices = CaptivatePrime.Services.IPlatformServices;

namespace CaptivatePrime.ViewModels
{
    /// <summary>
    /// Exposes bindable screen state and commands; all wiring happens in the constructor, so the
    /// commands exist as soon as the instance is built.
    /// </summary>
    public class LearnerPageViewModel : BaseViewModel
    {
        private LearningObject _loselectedItem;
        private bool _learningBarVisible;
        private bool _isFilterVisible;
        private bool _isCatalogFilterVisible;
        private bool _isListVisible;
        private bool _isPendingListVisible;
        private bool _isNewUserVisible;
        public bool TileVisible;
        /// <summary>
        /// Query for the learning tab, replaced by RefreshPage; it is part of every learning cache
        /// key, so each filter set keeps its own cached pages.
        /// </summary>
        private string _learnerFilterParam;
        private string _orgParam;
        /// <summary>
        /// Catalog filter suffix: appended to the learning query and sent alone for job aids; empty
        /// means no catalog filter is active.
        /// </summary>
        private string _catalogFilterParam;
        /// <summary>
        /// Ids of the items that last triggered each paging command (list and tile, learning and
        /// job aid); a repeated report for the same item is ignored, and tab switches reset them to
        /// empty.
        /// </summary>
        private string _lastloid;
        private string _lasttileid;
        private string _lastjobaid;
        private string _lastjobaidtile;
        private LearningObject _jobAidParam;
        /// <summary>
        /// Emitting on learnercancel ends learning-tab page loads and reset handlers through
        /// TakeUntil, and the job aid tab fires it when it takes over; jobaidcancel plays the same
        /// role for the job aid tab.
        /// </summary>
        public Subject<Unit> learnercancel;
        public Subject<Unit> jobaidcancel;
        public bool _isRefreshed;
        /// <summary>
        /// Handles to the one-shot reset subscriptions of the current learning page, job aid page
        /// and count list; each disposes itself after its first handled reset.
        /// </summary>
        public IDisposable learnerdisp;
        public IDisposable jobaiddisp;
        public IDisposable countdisp;
        private PaginatedObject<LearningObject> _paginatedLO;
        private PaginatedObject<LearningObject> _paginatedJobAid;
        private IPlatformServices _platfromServices;
        private readonly ObservableAsPropertyHelper<bool> _filterBarVisible;
        private string _showingLO;
        private UserInfo _userObjInfo;
        private bool _disableView;
        /// <summary>
        /// Static, so it is shared by every instance; RefreshPage sets it when a filter is applied,
        /// and CheckUserStatus clears it after one empty result has shown the generic message.
        /// </summary>
        private static bool isfilterapplied = false;
        private bool _saveJobAidPopup;
        private bool _removeJobAidPopup;
        /// <summary>
        /// Set by SetLOCounts: pendingloFlag stays true when no count entry has safe, due or
        /// overdue items, and newuserFlag stays true when no entry has any items, completed ones
        /// included.
        /// </summary>
        private bool pendingloFlag = false;
        private bool newuserFlag = false;
        private ObservableAsPropertyHelper<bool> _isRefreshing;
        private string _blankStateMessage;
        /// <summary>
        /// When true, the next tab-load handler leaves IsLoading on and clears the flag, so a
        /// single load keeps the spinner visible.
        /// </summary>
        public bool SwitchToOnline = false;
        private string _parent;
        private bool _listScrolled;
        private bool _jobaidScrolled;
        private bool _tileScrolled;
        private bool _jobaidTileScrolled;
        private bool _isLoading;
        private readonly ObservableAsPropertyHelper<bool> isEmptyState;
        private string _showingLearner;
        private ReactiveList<Count> _loCount;
        private bool _listViewVisible;
        /// <summary>
        /// Both lists start empty rather than null, so getKey, getJobAidKey and the paging checks
        /// can read Count before the first load finishes.
        /// </summary>
        private ReactiveList<LearningObject> _listItemSource = new ReactiveList<LearningObject>();
        private ReactiveList<LearningObject> _jobAidItemSource = new ReactiveList<LearningObject>();
        private bool _downloadFailed;
        private bool _illFormedUrl;
        private readonly ObservableAsPropertyHelper<bool> _isRightListVisible;

        public UserInfo UserObjInfo
        {
            get => _userObjInfo;
            set{ this.RaiseAndSetIfChanged(ref _userObjInfo, value); }
        }
        
        public bool LearningBarVisible
        {
            get => _learningBarVisible;
            set { this.RaiseAndSetIfChanged(ref _learningBarVisible, value); }
        }
        
        /// <summary>
        /// True only while the learning tab is active and the device is online.
        /// </summary>
        public bool FilterBarVisible => _filterBarVisible.Value;

        public bool DisableView
        {
            get => _disableView;
            set { this.RaiseAndSetIfChanged(ref _disableView, value); }
        }
        
        public bool ListScrolled
        {
            get => _listScrolled;
            set{ this.RaiseAndSetIfChanged(ref _listScrolled, value); }
        }
        
        public bool JobaidScrolled
        {
            get => _jobaidScrolled;
            set{ this.RaiseAndSetIfChanged(ref _jobaidScrolled, value); }
        }
        
        public bool TileScrolled
        {
            get => _tileScrolled;
            set{ this.RaiseAndSetIfChanged(ref _tileScrolled, value); }
        }
        
        public bool JobaidTileScrolled
        {
            get => _jobaidTileScrolled;
            set{ this.RaiseAndSetIfChanged(ref _jobaidTileScrolled, value); }
        }

        public bool IsRefreshing => _isRefreshing.Value;
        
        public ReactiveList<LearningObject> ListItemSource
        {
            get => _listItemSource;
            set { this.RaiseAndSetIfChanged(ref _listItemSource, value); }
        }
        
        public ReactiveList<LearningObject> JobAidItemSource
        {
            get => _jobAidItemSource;
            set { this.RaiseAndSetIfChanged(ref _jobAidItemSource, value); }
        }
       
        public LearningObject LoSelectedItem {
            get => _loselectedItem;
            set { this.RaiseAndSetIfChanged(ref _loselectedItem, value); }
        }

        public ReactiveCommand<Unit, UserInfo> GetUserInfo { get; protected set; }
        public ReactiveCommand<Unit, PaginatedObject<LearningObject>> SwitchToLearnerTab { get; protected set; }
        public ReactiveCommand<string, LearningObject> GetCompleteLO { get; protected set; }
        public ReactiveCommand<string, SkillLevel> GetSkillLevel { get; protected set; }
        public ReactiveCommand<Unit, PaginatedObject<LearningObject>> SwitchToJobAidsTab { get; protected set; }
        public ReactiveCommand<Unit, Unit> FilterCommand { get; set; }
        public ReactiveCommand<Unit, Unit> CatalogFilterCommand { get; set; }
        public ReactiveCommand<LearningObject, ReactiveList<LearningObject>> FetchMoreData { get; set; }
        public ReactiveCommand<LearningObject, ReactiveList<LearningObject>> FetchMoreTiles { get; set; }
        public ReactiveCommand<LearningObject, ReactiveList<LearningObject>> FetchMoreJobAids { get; protected set; }
        public ReactiveCommand<LearningObject, ReactiveList<LearningObject>> FetchMoreJobAidTiles { get; protected set; }

        public ReactiveCommand<LearningObject, Unit> ItemTappedCommand { get; set; }
        public ReactiveCommand<Unit, Unit> RefreshCommand { get; set; }
        public bool IsListVisible
        {
            get => _isListVisible;
            set { this.RaiseAndSetIfChanged(ref _isListVisible, value); }
        }
        
        public bool IsPendingListVisible
        {
            get => _isPendingListVisible;
            set { this.RaiseAndSetIfChanged(ref _isPendingListVisible, value); }
        }
        
        public bool IsNewUserVisible
        {
            get => _isNewUserVisible;
            set { this.RaiseAndSetIfChanged(ref _isNewUserVisible, value); }
        }

        public bool IsFilterVisible
        {
            get => _isFilterVisible;
            set { this.RaiseAndSetIfChanged(ref _isFilterVisible, value); }
        }

        public bool IsCatalogFilterVisible
        {
            get => _isCatalogFilterVisible;
            set { this.RaiseAndSetIfChanged(ref _isCatalogFilterVisible, value); }
        }

        public string BlankStateMessage
        {
            get => _blankStateMessage;
            set { this.RaiseAndSetIfChanged(ref _blankStateMessage, value); }
        }
        
        public PaginatedObject<LearningObject> PaginatedLO
        {
            get => _paginatedLO;
            set { this.RaiseAndSetIfChanged(ref _paginatedLO, value); }
        }
        
        public PaginatedObject<LearningObject> PaginatedJobAid
        {
            get => _paginatedJobAid;
            set { this.RaiseAndSetIfChanged(ref _paginatedJobAid, value);}
        }
        
        public string ShowingLO
        {
            get => _showingLO;
            set { this.RaiseAndSetIfChanged(ref _showingLO, value); }
        }
        
        public bool IsLoading
        {
            get => _isLoading;
            set { this.RaiseAndSetIfChanged(ref _isLoading, value); }
        }
        
        /// <summary>
        /// Always the inverse of IsListVisible, derived in the constructor.
        /// </summary>
        public bool IsEmptyState => isEmptyState.Value;
        
        public string ShowingLearner
        {
            get => _showingLearner;
            set { this.RaiseAndSetIfChanged(ref _showingLearner, value); }
        }
        
        public ReactiveList<Count> LOCount
        {
            get => _loCount;
            set { this.RaiseAndSetIfChanged(ref _loCount, value); }
        }
        
        public bool ListViewVisible
        {
            get => _listViewVisible;
            set { this.RaiseAndSetIfChanged(ref _listViewVisible, value); }
        }

        public string Parent
        {
            get => _parent;
            set { this.RaiseAndSetIfChanged(ref _parent, value); }
        }
        
        /// <summary>
        /// Two tile columns on tablets, one elsewhere.
        /// </summary>
        public int TileColCount 
        {
            get
            {
                if (IsDeviceTablet)
                    return 2;
                return 1;
            }
        }
        
        public LearningObject JobAidParam
        {
            get => _jobAidParam;
            set { this.RaiseAndSetIfChanged(ref _jobAidParam, value); }
        }
        
        public bool DownloadFailed
        {
            get => _downloadFailed;
            set{ this.RaiseAndSetIfChanged(ref _downloadFailed, value); }
        }
        
        public bool IllFormedUrl
        {
            get => _illFormedUrl;
            set{ this.RaiseAndSetIfChanged(ref _illFormedUrl, value); }
        }
        
        public bool SaveJobAidPopup
        {
            get => _saveJobAidPopup;
            set{ this.RaiseAndSetIfChanged(ref _saveJobAidPopup, value); }
        }

        public bool RemoveJobAidPopup
        {
            get => _removeJobAidPopup;
            set{ this.RaiseAndSetIfChanged(ref _removeJobAidPopup, value); }
        }

        /// <summary>
        /// True on tablets while the list is shown and ListViewVisible is false.
        /// </summary>
        public bool IsRightListVisible => _isRightListVisible.Value;
        public ReactiveCommand<LearningObject, Unit> JobAidAddRemove { get; protected set; }
        public ReactiveCommand<LearningObject, Unit> JobAidDownload { get; protected set; }
        public ReactiveCommand<LearningObject, LearningObjectInstanceEnrollment> UnenrollJobAid { get; protected set; }
        public ReactiveCommand<LearningObject, Unit> DownloadButton { get; protected set; }
        public ReactiveCommand<LearningObject, Unit> SaveJobAid { get; protected set; }
        public ReactiveCommand<LearningObject, Unit> RemoveJobAid { get; protected set; }
        
        public ReactiveCommand<Unit, ReactiveList<Count>> GetPendingLOCount { get; protected set; }

        public ReactiveCommand<Unit, Unit> SwitchToJobAidsTabWithoutNetworkCall { get; set; }

        /// <summary>Opens the downloads page (the toolbar item of the page).</summary>
        public ReactiveCommand<Unit, Unit> OpenDownloads { get; protected set; }
        public ReactiveCommand<Unit, Unit> SwitchToLearnerTabWithoutNetworkCall { get; set; }
        public bool IsDeviceTablet => Device.Idiom == TargetIdiom.Tablet;

        private bool _isGridViewSelected;
        private string _emptyImageIcon = "blankstate.png";

        /// <summary>
        /// Tile view chosen (true) or list view; the page saves it as the learner's choice.
        /// </summary>
        public bool IsGridViewSelected
        {
            get => _isGridViewSelected;
            set { this.RaiseAndSetIfChanged(ref _isGridViewSelected, value); }
        }

        /// <summary>
        /// Show the items as a list, or as tiles.
        /// </summary>
        public ICommand ListViewSelectedCommand { get; }
        public ICommand TileViewSelectedCommand { get; }

        /// <summary>
        /// Subscriptions made for the page (set) and for its filters (FilterSet); Flush disposes
        /// them.
        /// </summary>
        public ReactiveList<IDisposable> set { get; } = new ReactiveList<IDisposable>();
        public ReactiveList<IDisposable> FilterSet { get; } = new ReactiveList<IDisposable>();

        /// <summary>
        /// The parts of the applied learner filter, as RefreshPage last stored it; the page's
        /// filter icon turns blue while one is selected. The hard copy is what the page saves.
        /// </summary>
        public ReactiveList<FilterItem> PageFilterItems { get; } = new ReactiveList<FilterItem> { ChangeTrackingEnabled = true };
        public List<FilterItem> PageFilterItemsHardCopy { get; set; }
        public bool FilterHasBeenApplied { get; set; }

        /// <summary>
        /// Names of the parts of the applied filter, e.g. "filter.loTypes".
        /// </summary>
        public ReactiveList<string> FilterSubjects { get; } = new ReactiveList<string>();

        /// <summary>
        /// Loads counts and the active tab again (InitializeData).
        /// </summary>
        public ReactiveCommand<Unit, Unit> SyncDataCalls { get; }

        /// <summary>
        /// A subscription that refreshes tiles, disposed with the page.
        /// </summary>
        public IDisposable TilesToBeRefreshed { get; set; }

        public int FlowColumnCount => TileColCount;

        /// <summary>
        /// Failures of the job aid load; the page retries with RefreshCommand.
        /// </summary>
        public IObservable<Exception> JobAidsError => SwitchToJobAidsTab.ThrownExceptions;

        /// <summary>
        /// Raised when a job aid has been saved for offline use.
        /// </summary>
        public event EventHandler VideoDownloaded;

        /// <summary>
        /// A job aid page has loaded, so the job aid rows are built again; a job aid was saved,
        /// so the rows are built again and refreshed.
        /// </summary>
        public IObservable<Unit> PerformDataTemplateLoad => SwitchToJobAidsTab.Select(_ => Unit.Default);
        public IObservable<Unit> DataTemplateReload =>
            Observable.FromEventPattern(h => VideoDownloaded += h, h => VideoDownloaded -= h).Select(_ => Unit.Default);

        /// <summary>
        /// Thumbnail sides of medium and small tiles, in pixels, as the page last sized them.
        /// </summary>
        public double MediumThumbImageWidthHeight { get; set; }
        public double SmallThumbImageWidthHeight { get; set; }

        public string EmptyImageIcon
        {
            get => _emptyImageIcon;
            set { this.RaiseAndSetIfChanged(ref _emptyImageIcon, value); }
        }

        public LearnerPagePresenterModel PresenterModel { get; } = new LearnerPagePresenterModel(Strings.Learning, Strings.JobAids);

        /// <summary>
        /// The page puts a subject here while it shows; a value scrolls it to the top. A new
        /// load with InitializeData sends one.
        /// </summary>
        public Subject<bool> ScrollToTop { get; set; }

        /// <summary>
        /// Open the search page as soon as the page shows.
        /// </summary>
        public bool LaunchSearch { get; set; }

        /// <summary>
        /// Starts on the learning tab with the pending-items caption; the default query asks for
        /// enrolled or started courses, learning programs and certifications sorted by due date.
        /// </summary>
        public LearnerPageViewModel()
        {
            ShowingLearner = Strings.ShowingPendingLO;
            learnercancel = new Subject<Unit>();
            jobaidcancel = new Subject<Unit>();
            _learnerFilterParam = "sort=dueDate&filter.loTypes=course,learningProgram,certification&filter.learnerState=enrolled,started&showLoContentSource=true&filter.ignoreEnhancedLP=false";
            _catalogFilterParam = "";
            _learningBarVisible = true;
            IsListVisible = true;
            IsNewUserVisible = true;
            IsPendingListVisible = true;
            _listViewVisible = true;
            isfilterapplied = false;
            ListViewSelectedCommand = new Command(() =>
            {
                ListViewVisible = true;
                IsGridViewSelected = false;
            });
            TileViewSelectedCommand = new Command(() =>
            {
                ListViewVisible = false;
                IsGridViewSelected = true;
            });
            pendingloFlag = false;
            newuserFlag = false;
            // IsEmptyState follows IsListVisible, so any code that hides the list also turns on
            // the empty state.
            isEmptyState = this.WhenAnyValue(x => x.IsListVisible, x => !x)
                .ToProperty(this, x => x.IsEmptyState);

            _platfromServices = DependencyService.Get<IPlatformServices>();
            // FilterBarVisible recomputes whenever either the active tab or connectivity changes.
            _filterBarVisible = this.WhenAnyValue(x => x.LearningBarVisible, y => y.IsOnline, (x, y) => x && y)
                .ToProperty(this, x=> x.FilterBarVisible);
            
            _isRightListVisible = this.WhenAnyValue(x => x.IsDeviceTablet, y => y.IsListVisible, z => z.ListViewVisible,
                    (x, y, z) => x && y && !z)
                .ToProperty(this, x => x.IsRightListVisible);
            
            // The filter drops the null emitted when a selection is cleared; every subscription
            // below that acts on an item clears LoSelectedItem afterwards so the same item can be
            // tapped again.
            var listItemSelected = this.WhenAnyValue(x => x.LoSelectedItem).Where(x => x != null);
           
                
            // Enrolled courses open their page once shouldOpen allows it; DisableView is set
            // before navigating so further taps are blocked.
            listItemSelected.Where(x => x.EnrolledLO != null).Where(x => x.LoType == LearningObjectType.course).Subscribe(
                x =>
                {
                    if (!shouldOpen(x.Id))
                        return;
                    DisableView = true;
                    Helper.Instance.NavigateToPage(x.Id, null, false, false, false);
                    LoSelectedItem = null;
                });

            // Enrolled items that are neither courses nor job aids go to the same navigation,
            // except enhanced learning programs, which only show an alert and clear the selection.
            listItemSelected.Where(x => x.EnrolledLO != null).Where(x => x.LoType != LearningObjectType.jobAid && x.LoType != LearningObjectType.course).Subscribe(async
                x =>
                {
                    if (!shouldOpen(x.Id))
                        return;
                    if (x.IsEnhancedLP)
                    {
                        await _platfromServices.ShowAlert(Strings.Alert,Strings.EnhancedLPNotSupported,Strings.Ok,"");
                        LoSelectedItem = null;
                        return;
                    }
                    DisableView = true;
                    Helper.Instance.NavigateToPage(x.Id, null, false, false,false);
                    LoSelectedItem = null;
                });
            
            // Job aids whose first resource has a content type other than "OTHER" open in a web
            // view, given the item id and the id of its first resource.
            listItemSelected.Where(x => x.LoType == LearningObjectType.jobAid 
                                        && x.EnrolledLO.EnrolledLOInstance.LOResources[0].ModuleResource.ContentType != "OTHER")
                .Subscribe(x=>
                {
                    if (!shouldOpen(x.Id))
                        return;
                    DisableView = true;
                    _navService.PushAsync(new WebViewPageViewModel(x.Id, x.LearningObjInstance[0].LOResources[0].Id, true,"","", false));
                    LoSelectedItem = null;
                });

                // "OTHER" job aids open their resource Location outside the app: on Android the
                // platform service reports failure by returning false, and elsewhere a Uri that
                // fails to parse or open lands in the catch; both cases set IllFormedUrl.
                listItemSelected.Where(x =>x.LoType == LearningObjectType.jobAid 
                                           && x.EnrolledLO.EnrolledLOInstance.LOResources[0].ModuleResource.ContentType == "OTHER").Subscribe(x =>
                {
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        IllFormedUrl = !_platfromServices.OpenUrl(x.EnrolledLO.EnrolledLOInstance.LOResources[0].ModuleResource.Location);
                    }
                    else
                    {
                        try
                        {
                            Device.OpenUri(new Uri(x.EnrolledLO.EnrolledLOInstance.LOResources[0].ModuleResource.Location));
                        }
                        catch (Exception)
                        {
                            IllFormedUrl = true;
                        }
                    }
                    LoSelectedItem = null;
                });
            // Records a page-visit event tagged with the item type for every enrolled selection.
            listItemSelected.Where(x => x.EnrolledLO != null).Subscribe(x =>
            {
                Dictionary<string, string> m = new Dictionary<string, string>()
                    {{"LOType", x.LoType.ToString()}};
                _platfromServices.trackState1("LOPageVisited", m);
                LoSelectedItem = null;
            });
            
            // Only sets the selection; the routing subscriptions above do the opening.
            ItemTappedCommand = ReactiveCommand.Create((LearningObject param) =>
            {
                LoSelectedItem = param;
            });
            // The user record is cached under the user id followed by "_user".
            GetUserInfo = ReactiveCommand.CreateFromTask(() => DataStore.Instance.GetObjectAndUpdate<UserInfo>(Authorize.Instance.getUserID() + "_user",
                FetchFunctions.GetUserInfo, true, false));
            
            GetUserInfo.Where(x => x != null).Subscribe(x => { UserObjInfo = x; });

            // Loads the first learning page: it stops job aid work, resets scroll flags and paging
            // anchors, then fetches using the combined learning and catalog filters.
            SwitchToLearnerTab = ReactiveCommand.CreateFromObservable(() =>
            {
                IsGCNeeded = false;
                LearningBarVisible = true;
                jobaidcancel.OnNext(Unit.Default);
                jobaiddisp?.Dispose();
                IsLoading = true;
                IsListVisible = true;
                ListScrolled = false;
                TileScrolled = false;
                // Empty anchors let FetchMoreData and FetchMoreTiles fire again for any item after
                // a reload.
                _lastloid = "";
                _lasttileid = "";
                // getKey with useListSize false always ends in "_0", so the first page is cached
                // as "mylearning" plus both filters plus "_0"; Partial binds the query and
                // cancellation token to GetMyLearning.
                return Observable
                    .StartAsync(() =>
                        DataStore.Instance.GetPaginatedObjectAndUpdate<LearningObject>(getKey( "mylearning", false), _learnerFilterParam + _catalogFilterParam,
                            new Func<string, CancellationToken, Task<HttpResponseMessage>>(FetchFunctions.GetMyLearning).Partial(_learnerFilterParam + _catalogFilterParam, Helper.Instance.TokenSource.Token), Helper.Instance.TokenSource, "MyOfflineLearning", true));
                        
            });
            // Builds ListItemSource from the first page and arms a one-shot reset handler; a null
            // result goes straight to the blank-state logic.
            SwitchToLearnerTab.Subscribe(x =>
            {
                IsListVisible = true;
                // Replacing the list up front clears the previous filter's items before the new
                // page is shown.
                ListItemSource = new ReactiveList<LearningObject>();
                bool alreadyReset = false;
                IsListVisible = true;
                ShowingLO = ShowingLearner;
                if (x != null)
                {
                    PaginatedLO = x;
                    // An empty first page lets CheckUserStatus choose between the new-user,
                    // no-pending and no-items messages.
                    if (x.Data.Count == 0)
                    {
                       CheckUserStatus();
                    }

                    ReactiveList<LearningObject> list = new ReactiveList<LearningObject>();
                    list.AddRange(x.Data);
                    // Offline, only courses, learning programs and certifications are kept; if
                    // none remain the blank state is shown instead of an empty list.
                    if (!IsOnline)
                    {
                        var shrinkList = list.Where(y => y.LoType == LearningObjectType.course
                                                         || y.LoType == LearningObjectType.learningProgram
                                                         || y.LoType ==
                                                         LearningObjectType.certification).ToList();
                        if (shrinkList.Count == 0)
                            CheckUserStatus();
                        else
                            Helper.Instance.PopulateUpdatedData( shrinkList, ListItemSource);
                    }
                    else
                        ListItemSource = list;

                    // When the page's data list signals a reset, its contents are merged into
                    // ListItemSource once (guarded by alreadyReset), loading ends and the
                    // subscription disposes itself; learnercancel or leaving the page cuts it off
                    // earlier.
                    learnerdisp = x.Data.ShouldReset.TakeUntil(_navService.CancelSubscrption.Merge(learnercancel))
                        .Subscribe(y =>
                        {
                            if (!alreadyReset)
                            {
                                alreadyReset = true;
                                var eomlist = x.Data.ToList();
                                Helper.Instance.PopulateUpdatedData(eomlist, ListItemSource);
                                if (ListItemSource.IsEmpty)
                                {
                                   CheckUserStatus();
                                }
                                else
                                {
                                    IsListVisible = true;
                                }
                                IsLoading = false;
                                learnerdisp?.Dispose();   
                            }                               
                        });
                }
                else
                {
                    CheckUserStatus();
                }

                // SwitchToOnline keeps the spinner on for exactly one load, then reverts to normal
                // behaviour.
                if (SwitchToOnline == true)
                    SwitchToOnline = false;
                else
                    IsLoading = false;
            });
            // Loads the first job aid page after stopping learning-tab work; only the catalog
            // filter is sent, and the fetch itself is cut off by jobaidcancel or page
            // cancellation.
            SwitchToJobAidsTab = ReactiveCommand.CreateFromObservable(() =>
            {
                IsGCNeeded = false;
                _platfromServices.trackState1("MyJobAidPageVisited", null);
                LearningBarVisible = false;
                learnercancel.OnNext(Unit.Default);
                learnerdisp?.Dispose();
                IsLoading = true;
                JobaidScrolled = false;
                JobaidTileScrolled = false;
                IsListVisible = true;
                _lastjobaid = "";
                _lastjobaidtile = "";
                // getJobAidKey with useListSize false gives "myjobaids" plus the catalog filter
                // plus "_0".
                return Observable.StartAsync(() => DataStore.Instance.GetPaginatedObjectAndUpdate<LearningObject>(getJobAidKey("myjobaids", false),
                    string.Empty,new Func<string, CancellationToken, Task<HttpResponseMessage>>(FetchFunctions.GetMyJobAids).Partial(_catalogFilterParam, Helper.Instance.TokenSource.Token),
                    Helper.Instance.TokenSource, "MyOfflineJobAid", true)).TakeUntil(_navService.CancelSubscrption.Merge(jobaidcancel));
            });
            // Mirrors the learning handler, except that empty results show the plain no-items
            // message and unenrolled job aids are filtered out.
            SwitchToJobAidsTab.Subscribe(x =>
            {
                IsListVisible = true;
                JobAidItemSource = new ReactiveList<LearningObject>();
                IsListVisible = true;
                bool alreadyReset = false;
                if (x != null)
                {
                    ShowingLO = Strings.ShowingLO;
                    PaginatedJobAid = x;
                    if (x.Data.IsEmpty)
                    {
                        IsListVisible = false;
                        BlankStateMessage = Strings.NoItems;
                    }

                    ReactiveList<LearningObject> list = new ReactiveList<LearningObject>();
                    // ToList copies the data first, so CheckForEnrollment trims the copy and
                    // x.Data keeps every item.
                    list.AddRange(CheckForEnrollment(x.Data.ToList()));
                    JobAidItemSource = list;

                    jobaiddisp = x.Data.ShouldReset.TakeUntil(_navService.CancelSubscrption.Merge(jobaidcancel))
                        .Subscribe(z =>
                        {
                            if (!alreadyReset)
                            {
                                alreadyReset = true;
                                var eomlist = x.Data.ToList();
                                Helper.Instance.PopulateUpdatedData(CheckForEnrollment(eomlist),
                                    JobAidItemSource);
                                if (!JobAidItemSource.IsEmpty)
                                {
                                    IsListVisible = true;
                                }
                                IsLoading = false;
                                jobaiddisp?.Dispose();
                            }
                        });
                }
                else
                {
                    IsListVisible = false;
                    BlankStateMessage = Strings.NoItems;
                }

                if (SwitchToOnline == true)
                    SwitchToOnline = false;
                else
                    IsLoading = false;
            });
            
            // Fetches the pending-item counts under the fixed key "locounts"; only page
            // cancellation stops it.
            GetPendingLOCount = ReactiveCommand.CreateFromObservable(() => Observable
                .StartAsync(() => DataStore.Instance.GetObjectListAndUpdate<Count>("locounts",
                    FetchFunctions.GetPendingLOCount, Helper.Instance.TokenSource)).TakeUntil(Observable.Merge(new IObservable<Unit>[] {_navService.CancelSubscrption})));

            GetPendingLOCount.Subscribe(x =>
            {
                bool alreadyReset = false;
                // Counts are applied only when exactly three entries arrive, both now and on the
                // later reset; any other size leaves the flags unchanged.
                if (x.Count == 3)
                {
                    SetLOCounts(x.ToList());
                }
                // A reset of the count list reapplies the counts once and then disposes the
                // subscription.
                countdisp = x.ShouldReset.TakeUntil(Observable.Merge(new IObservable<Unit>[] {_navService.CancelSubscrption})).Subscribe(y =>
                {
                    if (x.Count == 3 && !alreadyReset)
                    {
                        alreadyReset = true;
                        var eomlist = x.ToList();
                        SetLOCounts(eomlist);
                        countdisp?.Dispose();
                    }
                });
            });

            // Reloads whichever tab is active, using LearningBarVisible to tell which one.
            RefreshCommand = ReactiveCommand.Create(() =>
            {
                if (LearningBarVisible)
                {
                    Observable.Return(Unit.Default).InvokeCommand(SwitchToLearnerTab);
                }
                else
                {
                    Observable.Return(Unit.Default).InvokeCommand(SwitchToJobAidsTab);
                }
            });
            // IsRefreshing follows only RefreshCommand's own execution, which ends as soon as the
            // tab command has been invoked, not when its load finishes.
            _isRefreshing = RefreshCommand.IsExecuting.ToProperty(this, x => x.IsRefreshing);
                       
            // Loads the next learning page when the view reports the last item of a list whose
            // size is a multiple of ten; for example, with 20 items, reaching index 19 fetches
            // page 2, and a repeated report for that item is ignored through _lastloid.
            FetchMoreData = ReactiveCommand.CreateFromObservable((LearningObject lo) =>
            {
                // On iOS, paging waits until the list has actually been scrolled; no next link
                // means there are no more pages.
                if (PaginatedLO.Next == null || (Device.RuntimePlatform == Device.iOS && ListScrolled == false))
                    return Observable.Empty<ReactiveList<LearningObject>>();
                if (ListItemSource.Count() > 0 && ListItemSource.Count() % 10 == 0 &&
                    ListItemSource.ToList().FindIndex(z => z.Id == lo.Id) == ListItemSource.Count() - 1 &&
                    _lastloid != lo.Id)
                {
                    IsLoading = true;
                    // Cancels any job aid work so that only the learning tab keeps loading.
                    jobaidcancel.OnNext(Unit.Default);
                    _lastloid = lo.Id;
                    // getKey with useListSize true uses the item count divided by ten, so 20 items
                    // give the suffix "_2" as the cache key for the next page.
                    return Observable.StartAsync(() =>
                            DataStore.Instance.getNextData<LearningObject>(PaginatedLO, getKey("mylearning", true),
                                Helper.Instance.TokenSource, true))
                        .TakeUntil(_navService.CancelSubscrption.Merge(learnercancel));
                }

                return Observable.Empty<ReactiveList<LearningObject>>();
            });

            // Appends a fetched page after marking each item's offline availability; if the page
            // arrives empty, the reset handler appends the data once it becomes available.
            FetchMoreData.Subscribe(async x =>
            {
                bool alreadyReset = false;
                IDisposable fetchmore = null;
                bool alreadyAdded = false;
                if (!x.IsEmpty)
                {
                    alreadyAdded = true;
                    var list =x.ToList();
                    // An item counts as available offline when DataStore holds a nonzero download
                    // count under its id followed by "_downloaded".
                    foreach (var lo in list ?? Enumerable.Empty<LearningObject>())
                    {
                        var doc = await DataStore.Instance.GetDownloadCount( lo.Id + "_downloaded");
                        lo.IsAvailableOffline = doc > 0;
                    }

                    // A new list instance is assigned rather than appended to, so bindings receive
                    // a whole replacement.
                    var mylist = new ReactiveList<LearningObject>();
                    mylist.AddRange(ListItemSource);
                    mylist.AddRange(list);
                    ListItemSource = mylist;
                    IsLoading = false;
                    checkGCNeeded();
                }
                // alreadyAdded stops this handler from appending a page that was already added
                // above; otherwise it appends once when the data resets and then disposes itself.
                fetchmore = x.ShouldReset.TakeUntil(_navService.CancelSubscrption.Merge(learnercancel)).Subscribe(async z =>
                {
                    if (!alreadyReset && !alreadyAdded)
                    {
                        alreadyReset = true;
                        var eomlist = x.ToList();
                        foreach (var lo in eomlist ?? Enumerable.Empty<LearningObject>())
                        {
                            var doc = await DataStore.Instance.GetDownloadCount(lo.Id + "_downloaded");
                            lo.IsAvailableOffline = doc > 0;
                        }
                        var mylist = new ReactiveList<LearningObject>();
                        mylist.AddRange(ListItemSource);
                        mylist.AddRange(eomlist);
                        ListItemSource = mylist;
                        fetchmore?.Dispose();
                        IsLoading = false;
                    }
                });
                
            });

            // Tile version of FetchMoreData: paging fires at the second-to-last item instead of
            // the last, for example index 18 of 20, guarded by TileScrolled on iOS and by
            // _lasttileid.
            FetchMoreTiles = ReactiveCommand.CreateFromObservable((LearningObject lo) =>
            {
                if (PaginatedLO.Next == null || (Device.RuntimePlatform == Device.iOS && TileScrolled == false))
                    return Observable.Empty<ReactiveList<LearningObject>>();
                if (ListItemSource.Count() > 0 && ListItemSource.Count() % 10 == 0 &&
                    ListItemSource.ToList().FindIndex(z => z.Id == lo.Id) == ListItemSource.Count() - 2
                    && _lasttileid != lo.Id)
                {
                    IsLoading = true;
                    jobaidcancel.OnNext(Unit.Default);
                    _lasttileid = lo.Id;
                    return Observable.StartAsync(() =>
                            DataStore.Instance.getNextData<LearningObject>(PaginatedLO, getKey("mylearning", true),
                                Helper.Instance.TokenSource, true))
                        .TakeUntil(_navService.CancelSubscrption.Merge(learnercancel));
                }

                return Observable.Empty<ReactiveList<LearningObject>>();
            });
            FetchMoreTiles.Subscribe(async x =>
            {
                bool alreadyReset = false;
                IDisposable fetchmore = null;
                bool alreadyAdded = false;
                if (!x.IsEmpty)
                {
                    alreadyAdded = true;
                    var list =x.ToList();
                    foreach (var lo in list ?? Enumerable.Empty<LearningObject>())
                    {
                        var doc = await DataStore.Instance.GetDownloadCount( lo.Id + "_downloaded");
                        lo.IsAvailableOffline = doc > 0;
                    }

                    // Tiles append to the existing list in place instead of replacing it.
                    ListItemSource.AddRange(list);
                    IsLoading = false;
                    checkGCNeeded();
                }
                fetchmore = x.ShouldReset.TakeUntil(_navService.CancelSubscrption.Merge(learnercancel)).Subscribe(async z =>
                {
                    if (!alreadyReset && !alreadyAdded)
                    {
                        alreadyReset = true;
                        var eomlist = x.ToList();
                        foreach (var lo in eomlist ?? Enumerable.Empty<LearningObject>())
                        {
                            var doc = await DataStore.Instance.GetDownloadCount(lo.Id + "_downloaded");
                            lo.IsAvailableOffline = doc > 0;
                        }
                        ListItemSource.AddRange(eomlist);
                        fetchmore?.Dispose();
                        IsLoading = false;
                    }
                });
            });
            
            // Job aid paging at the last item; on iOS only phones wait for JobaidScrolled, while
            // iOS tablets page without it.
            FetchMoreJobAids = ReactiveCommand.CreateFromObservable((LearningObject jobaid) =>
            {
                if (PaginatedJobAid.Next == null || (Device.RuntimePlatform == Device.iOS && Device.Idiom != TargetIdiom.Tablet && JobaidScrolled == false))
                    return Observable.Empty<ReactiveList<LearningObject>>();
                if (JobAidItemSource.Count() > 0 && JobAidItemSource.Count() % 10 == 0 &&
                    JobAidItemSource.ToList().FindIndex(z => z.Id == jobaid.Id) == JobAidItemSource.Count() - 1 &&
                    _lastjobaid != jobaid.Id)
                {
                    IsLoading = true;
                    // Cancels learning-tab work so that only the job aid tab keeps loading.
                    learnercancel.OnNext(Unit.Default);
                    _lastjobaid = jobaid.Id;
                    return Observable.StartAsync(() => DataStore.Instance.getNextData<LearningObject>(PaginatedJobAid,
                            getJobAidKey("myjobaids", true),
                                Helper.Instance.TokenSource, true))
                        .TakeUntil(_navService.CancelSubscrption.Merge(jobaidcancel));
            }            
                    return Observable.Empty<ReactiveList<LearningObject>>();
               
            });
            FetchMoreJobAids.Subscribe(async x =>
            {
                bool alreadyReset = false;
                IDisposable fetchmore = null;
                bool alreadyAdded = false;
                if (!x.IsEmpty)
                {
                    alreadyAdded = true;
                    var list =x.ToList();
                    foreach (var lo in list ?? Enumerable.Empty<LearningObject>())
                    {
                        var doc = await DataStore.Instance.GetDownloadCount( lo.Id + "_downloaded");
                        lo.IsAvailableOffline = doc > 0;
                    }
                    var mylist = new ReactiveList<LearningObject>();
                    mylist.AddRange(JobAidItemSource);
                    // Unenrolled job aids are dropped before appending, which also lowers the
                    // count read by the multiple-of-ten check and by getJobAidKey.
                    mylist.AddRange(CheckForEnrollment(list));
                    JobAidItemSource = mylist;
                    IsLoading = false;
                    checkGCNeeded();
                }
                fetchmore = x.ShouldReset.TakeUntil(_navService.CancelSubscrption.Merge(jobaidcancel)).Subscribe(async z =>
                {
                    if (!alreadyReset && !alreadyAdded)
                    {
                        alreadyReset = true;
                        var eomlist = x.ToList();
                        foreach (var lo in eomlist ?? Enumerable.Empty<LearningObject>())
                        {
                            var doc = await DataStore.Instance.GetDownloadCount( lo.Id + "_downloaded");
                            lo.IsAvailableOffline = doc > 0;
                        }
                        JobAidItemSource.AddRange(CheckForEnrollment(eomlist));
                        fetchmore?.Dispose();
                        IsLoading = false;
                    }
                });
            });

            // Job aid tile paging at the second-to-last item, guarded by JobaidTileScrolled on iOS
            // and by _lastjobaidtile.
            FetchMoreJobAidTiles = ReactiveCommand.CreateFromObservable((LearningObject jobaid) =>
            {
                if (PaginatedJobAid.Next == null || (Device.RuntimePlatform == Device.iOS && JobaidTileScrolled == false))
                    return Observable.Empty<ReactiveList<LearningObject>>();
                if (JobAidItemSource.Count() > 0 && JobAidItemSource.Count() % 10 == 0 &&
                    JobAidItemSource.ToList().FindIndex(z => z.Id == jobaid.Id) == JobAidItemSource.Count() - 2 &&
                    _lastjobaidtile != jobaid.Id)
                {
                    IsLoading = true;
                    learnercancel.OnNext(Unit.Default);
                    _lastjobaidtile = jobaid.Id;
                    return Observable.StartAsync(() => DataStore.Instance.getNextData<LearningObject>(PaginatedJobAid,
                            getJobAidKey("myjobaids",true),
                            Helper.Instance.TokenSource, true))
                        .TakeUntil(_navService.CancelSubscrption.Merge(jobaidcancel));
                }

                return Observable.Empty<ReactiveList<LearningObject>>();
            });
            FetchMoreJobAidTiles.Subscribe(async x =>
            {
                bool alreadyReset = false;
                IDisposable fetchmore = null;
                bool alreadyAdded = false;
                if (!x.IsEmpty)
                {
                    alreadyAdded = true;
                    var list =x.ToList();
                    foreach (var lo in list ?? Enumerable.Empty<LearningObject>())
                    {
                        var doc = await DataStore.Instance.GetDownloadCount( lo.Id + "_downloaded");
                        lo.IsAvailableOffline = doc > 0;
                    }
                    JobAidItemSource.AddRange(CheckForEnrollment(list));
                    IsLoading = false;
                    checkGCNeeded();
                }
                fetchmore = x.ShouldReset.TakeUntil(_navService.CancelSubscrption.Merge(jobaidcancel)).Subscribe(async z =>
                {
                    if (!alreadyReset && !alreadyAdded)
                    {
                        alreadyReset = true;
                        var eomlist = x.ToList();
                        foreach (var lo in eomlist ?? Enumerable.Empty<LearningObject>())
                        {
                            var doc = await DataStore.Instance.GetDownloadCount(lo.Id + "_downloaded");
                            lo.IsAvailableOffline = doc > 0;
                        }
                        JobAidItemSource.AddRange(CheckForEnrollment(eomlist));
                        fetchmore?.Dispose();
                        IsLoading = false;
                    }
                });
            });
            // Deletes the enrollment by the enrollment's own id, not the item id, after dropping
            // the cached first learning page; it always emits null, so subscribers use the
            // emission only as a completion signal.
            UnenrollJobAid = ReactiveCommand.CreateFromTask<LearningObject, LearningObjectInstanceEnrollment>(async (LearningObject x) =>
            {
                var id = x.EnrolledLO.Id;
                await DataStore.Instance.removeCatalogFromCache(getKey("mylearning",false));
                var bearer = Authorize.Instance.getAuthForHeader(false);
                await Splat.Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>().UserInitiated.DeleteEnroll(id, bearer);
                return null;
            }); 
            
            // Starts the unenroll and reacts to its own result by clearing the item's enrollment
            // and removing it from JobAidItemSource; a failure reaches ThrownExceptions.
            JobAidAddRemove = ReactiveCommand.Create((LearningObject JobAidParam) =>
            {
                    UnenrollJobAid.Execute(JobAidParam).ObserveOn(RxApp.MainThreadScheduler).Subscribe(p =>
                    {
                        JobAidParam.EnrolledLO = null;
                        JobAidItemSource.Remove(JobAidParam);
                    }, ex => { });
            });

            // Clears the cached first job aid page, stores the item in JobAidParam for the popup,
            // then asks to remove it if an offline copy exists or to save it if not.
            JobAidDownload = ReactiveCommand.CreateFromTask(async (LearningObject JobAidParam) =>
            {
                await DataStore.Instance.removeMyJobAidFromCache(getJobAidKey("myjobaids", false));
                this.JobAidParam = JobAidParam;
                if (JobAidParam.IsAvailableOffline)
                {
                    RemoveJobAidPopup = true;
                }
                else
                {
                    SaveJobAidPopup = true;
                }
            });
            
            // Downloads a job aid for offline use: it reads the item's module resources, sizes
            // them for the tracking event, starts the download and follows its progress.
            SaveJobAid = ReactiveCommand.CreateFromTask(async (LearningObject JobAidParam) =>
            {
                var lolist =
                    (await DataStore.Instance.GetObjectAndUpdate<LearningObject>(Helper.Instance.CreateKey(JobAidParam.Id), 
                        new Func<string, Task<HttpResponseMessage>>(FetchFunctions.GetModules).Partial(JobAidParam.Id), false, false)).EnrolledLO.EnrolledLOInstance
                    .LOResources;
                var offlinedetails = await Helper.Instance.GetOfflineModuleDetails(lolist);
                var size = Helper.Instance.GetTotalModuleSize(offlinedetails);
                Dictionary<string, string> extraInfo = new Dictionary<string, string>
                    {{"DownloadLOType", JobAidParam.LoType.ToString()}, {"DownloadModuleCount", "1"}, {"DownloadModuleType", JobAidParam.JobAidImage}, {"DownloadLOSize", size.ToString()}};
                _platfromServices.trackState1("DownloadLO", extraInfo);
                // The downloader returns a progress stream; the percentage is reset to zero before
                // subscribing so the display starts from empty.
                JobAidParam.DownloadProgress= await CrossPlatformDownloader.Instance.Download(JobAidParam.Id, JobAidParam.LoType, false, false);
                JobAidParam.DownloadPercentageProgress = 0;
                // Progress values are treated as percentages, so 45 becomes 0.45, applied on the
                // main thread; an error sets DownloadFailed, and completion marks the item
                // available offline.
                JobAidParam.DownloadProgress.Subscribe(x =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        JobAidParam.DownloadPercentageProgress = (x / 100.0);
                    });
                }, exception =>
                {
                    DownloadFailed = true;
                }, () =>
                {
                    JobAidParam.IsAvailableOffline = true;
                    VideoDownloaded?.Invoke(this, EventArgs.Empty);
                });
                
            });
            
            // Deletes the offline copy and clears its progress; offline, the item is also removed
            // from the list because it can no longer be opened.
            RemoveJobAid = ReactiveCommand.CreateFromTask(async (LearningObject JobAidParam) =>
            {
                await CrossPlatformDownloader.Instance.DeleteCourse(JobAidParam.Id, JobAidParam.LoType);
                JobAidParam.IsAvailableOffline = false;
                JobAidParam.DownloadProgress = null;
                if (!IsOnline)
                    JobAidItemSource.Remove(JobAidParam);
            });

            // Failures anywhere in SaveJobAid, including the module fetch, surface as
            // DownloadFailed instead of the general error state.
            SaveJobAid.ThrownExceptions.Subscribe(ex =>
            {
                DownloadFailed = true;
            });
            // Records the filter event and opens the learner filter modal; the chosen filter comes
            // back through RefreshPage.
            FilterCommand = ReactiveCommand.Create(() =>
            {
                Dictionary<string, string> m = new Dictionary<string, string>()
                    {{"FilterType", "NormalFilter"}};
                _platfromServices.trackState1("FilterApplied", m);
                IsFilterVisible = true;
                _navService.PushCachedModalAsync(typeof(FilterPageViewModel), "LearnerFilter");
            });
            
            // Same as FilterCommand for the catalog filter modal.
            CatalogFilterCommand = ReactiveCommand.Create(() =>
            {
                Dictionary<string, string> m = new Dictionary<string, string>()
                    {{"FilterType", "CatalogFilter"}};
                _platfromServices.trackState1("FilterApplied", m);
                IsCatalogFilterVisible = true;
                _navService.PushCachedModalAsync(typeof(CatalogFilterPageViewModel), "LearnerCatalogFilter");
            });
            
            // Switches to the learning tab without a fetch when it already holds items, applying
            // the same resets as SwitchToLearnerTab; an empty list falls back to a full load.
            SwitchToLearnerTabWithoutNetworkCall = ReactiveCommand.Create(() =>
            {
                if(ListItemSource == null || ListItemSource?.Count == 0)
                    Observable.Return(Unit.Default).InvokeCommand(SwitchToLearnerTab);
                else
                {
                    IsGCNeeded = false;
                    LearningBarVisible = true;
                    jobaidcancel.OnNext(Unit.Default);
                    jobaiddisp?.Dispose();
                    IsLoading = false;
                    IsListVisible = true;
                    ListScrolled = false;
                    TileScrolled = false;
                    _lastloid = "";
                    _lasttileid = "";
                }
            });
            
            // Job aid counterpart: it reuses loaded items, and an empty list triggers
            // SwitchToJobAidsTab.
            SwitchToJobAidsTabWithoutNetworkCall = ReactiveCommand.Create(() =>
            {
                if(JobAidItemSource == null || JobAidItemSource?.Count == 0)
                    Observable.Return(Unit.Default).InvokeCommand(SwitchToJobAidsTab);
                else
                {
                    IsGCNeeded = false;
                    _platfromServices.trackState1("MyJobAidPageVisited", null);
                    LearningBarVisible = false;
                    learnercancel.OnNext(Unit.Default);
                    learnerdisp?.Dispose();
                    IsLoading = false;
                    JobaidScrolled = false;
                    JobaidTileScrolled = false;
                    IsListVisible = true;
                    _lastjobaid = "";
                    _lastjobaidtile = "";
                }
            });

            OpenDownloads = ReactiveCommand.CreateFromTask(() => _navService.PushAsyncTemp(new DownloadPageViewModel()));

            // Either overview or course pages can request a learning reload through "RefreshData";
            // the reload runs only when online.
            SyncDataCalls = ReactiveCommand.CreateFromTask(InitializeData);

            MessagingCenter.Subscribe<LearningObjectOverviewViewModel>(this, "RefreshData", (sender) =>
            {
                if (IsOnline)
                {
                    Observable.Return(Unit.Default).InvokeCommand(SwitchToLearnerTab);
                }
            });
            
            MessagingCenter.Subscribe<CoursePageViewModel>(this, "RefreshData", (sender) =>
            {
                if (IsOnline)
                {
                    Observable.Return(Unit.Default).InvokeCommand(SwitchToLearnerTab);
                }
            });
            // Failures of these commands end loading and raise the shared error state; SaveJobAid
            // is handled separately above.
            FilterCommand.ThrownExceptions.Merge(SwitchToLearnerTab.ThrownExceptions).Merge(SwitchToJobAidsTab.ThrownExceptions)
                .Merge(GetUserInfo.ThrownExceptions).Merge(FetchMoreData.ThrownExceptions)
                .Merge(FetchMoreTiles.ThrownExceptions).Merge(FetchMoreJobAids.ThrownExceptions)
                .Merge(FetchMoreJobAidTiles.ThrownExceptions).Merge(GetPendingLOCount.ThrownExceptions)
                .Merge(RemoveJobAid.ThrownExceptions)
                .Merge(UnenrollJobAid.ThrownExceptions)
                .Subscribe(ex =>
                {
                    IsLoading = false;
                    ErrorHandling = true;
                });
        }

        /// <summary>
        /// Derives the blank-state flags from the count entries; for example, one entry with only
        /// completed items clears newuserFlag but leaves pendingloFlag true.
        /// </summary>
        private void SetLOCounts(List<Count> countList)
        {
            newuserFlag = true;
            pendingloFlag = true;
            // All with a predicate that always returns true visits every entry; null buckets count
            // as empty because of the null-conditional comparisons.
            countList.All(item =>
            {
                if (item.Completed?.IsEmpty == false || item.Safe?.IsEmpty == false || item.Due?.IsEmpty == false ||
                    item.Overdue?.IsEmpty == false)
                {
                    newuserFlag = false;
                }
                return true;
            });
            countList.All(item =>
            {
                if (item.Safe?.IsEmpty == false || item.Due?.IsEmpty == false || item.Overdue?.IsEmpty == false)
                {
                    pendingloFlag = false;
                }
                return true;
            });
        }

        /// <summary>
        /// Hides the list and chooses the message: with no filter applied, a new user wins over
        /// no-pending, which wins over no items; after a filtered empty result the generic message
        /// is shown and the filter flag is cleared.
        /// </summary>
        private void CheckUserStatus()
        {
            if (isfilterapplied == false)
            {
                if (newuserFlag == true)
                {
                    IsListVisible = false;
                    BlankStateMessage = Strings.NewUserLearner;
                }
                else if (pendingloFlag == true)
                {
                    IsListVisible = false;
                    BlankStateMessage = Strings.NoItemsForPendingList;
                }
                else
                {
                    IsListVisible = false;
                    BlankStateMessage = Strings.NoItems;
                }
            }
            else
            {
                IsListVisible = false;
                isfilterapplied = false;
                BlankStateMessage = Strings.NoItems;
            }
        }

        /// <summary>
        /// Builds a cache key from the prefix, both filters and a page index; for example, 30
        /// loaded items and useListSize true give prefix+filters+"_3", while false always gives
        /// "_0".
        /// </summary>
        private string getKey(string prefix, bool useListSize = true)
        {
            return prefix + _learnerFilterParam + _catalogFilterParam + "_" + (useListSize ? (ListItemSource.Count()/10).ToString() : "0");
        }
        
        /// <summary>
        /// Job aid keys use only the catalog filter, with the same page-index rule as getKey.
        /// </summary>
        private string getJobAidKey(string prefix, bool useListSize = true)
        {
            return prefix + _catalogFilterParam + "_" + (useListSize ? (JobAidItemSource.Count()/10).ToString() : "0");
        }
        
        /// <summary>
        /// Removes unenrolled items from the given list in place and returns that same list, so
        /// callers pass copies when the source must stay intact.
        /// </summary>
        List<LearningObject> CheckForEnrollment(List<LearningObject> _list)
        {
            _list.RemoveAll(item => item.EnrolledLO == null);
            return _list;
        }
        /// <summary>
        /// Stores a filter chosen in a filter modal; it does not reload, so the learning list
        /// changes only on the next tab load.
        /// </summary>
        public void RefreshPage(string filterParam, Type viewType, bool filterapplied, bool popModal)
        {
            if (viewType.Equals(typeof(FilterPageViewModel)))
            {
                // An empty filter is ignored; the stored value carries the enhanced-program
                // suffix, so "sort=name" is stored as "sort=name&filter.ignoreEnhancedLP=false".
                if (filterParam != "" && filterParam != _learnerFilterParam)
                {
                    isfilterapplied = filterapplied;
                    _learnerFilterParam = filterParam + "&filter.ignoreEnhancedLP=false";
                    ShowingLearner = Strings.ShowingFilter;
                    SetFilterItems(filterParam, filterapplied);
                }
            }
            else if (viewType.Equals(typeof(CatalogFilterPageViewModel)))
            {
                // Any different value is accepted here, including empty, which clears the catalog
                // filter.
                if (filterParam != _catalogFilterParam)
                {
                    _catalogFilterParam = filterParam;
                    ShowingLearner = Strings.ShowingFilter;
                }
            }
            // When the modal is not popped, the caption goes back to pending items.
            if(popModal)
                _navService.PopModalAsync();
            else
                ShowingLearner = Strings.ShowingPendingLO;
        }

        /// <summary>
        /// Refreshes the counts first, then the active tab; both are queued with the shared token,
        /// so a cancelled token stops them from starting.
        /// </summary>
        public override async void Refresh()
        {
            try
            {
                await Task.Run(() =>
                {
                    Observable.Return(Unit.Default).InvokeCommand(GetPendingLOCount);
                }, Helper.Instance.TokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            _ = Task.Run(() =>
            {
                if(LearningBarVisible)
                    Observable.Return(Unit.Default).InvokeCommand(SwitchToLearnerTab);
                else
                    Observable.Return(Unit.Default).InvokeCommand(SwitchToJobAidsTab);
            }, Helper.Instance.TokenSource.Token);
        }

        /// <summary>
        /// Decides whether an item may open: online, it always may, while offline it needs a local
        /// download, and otherwise the error state is raised.
        /// </summary>
        private bool shouldOpen( string loid)
        {
            // Waits synchronously for the download count because the selection handlers that call
            // this are not awaited.
            var task = Task.Run(async () => await DataStore.Instance.GetDownloadCount( loid + "_downloaded"));
            task.Wait();
            bool count = task.Result > 0;
            if (!IsOnline)
            {
                if (!count)
                {
                    ErrorHandling = true;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Keeps the parts of an applied filter ("a=b&amp;c=d" gives a=b and c=d), selected when
        /// the filter counts as applied.
        /// </summary>
        private void SetFilterItems(string filterParam, bool filterapplied)
        {
            var items = filterParam.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Split(new[] { '=' }, 2))
                .Select(kv => new FilterItem { Name = kv[0], Value = kv.Length > 1 ? kv[1] : "", IsSelected = filterapplied })
                .ToList();
            FilterHasBeenApplied = filterapplied;
            PageFilterItemsHardCopy = new List<FilterItem>(items);
            FilterSubjects.Clear();
            FilterSubjects.AddRange(items.Select(x => x.Name));
            PageFilterItems.Clear();
            PageFilterItems.AddRange(items);
        }

        /// <summary>
        /// Loads the pending counts, then the active tab, and waits for both; a failure goes to
        /// the commands' ThrownExceptions (the error state) and ends the wait. The list then goes
        /// back to the top.
        /// </summary>
        public async Task InitializeData()
        {
            await GetPendingLOCount.Execute().Catch(Observable.Return<ReactiveList<Count>>(null)).DefaultIfEmpty();
            if (LearningBarVisible)
                await SwitchToLearnerTab.Execute().Catch(Observable.Return<PaginatedObject<LearningObject>>(null)).DefaultIfEmpty();
            else
                await SwitchToJobAidsTab.Execute().Catch(Observable.Return<PaginatedObject<LearningObject>>(null)).DefaultIfEmpty();
            ScrollToTop?.OnNext(true);
        }

        /// <summary>
        /// The page's layout values are read again (after a size or idiom change).
        /// </summary>
        public void LoadUi()
        {
            this.RaisePropertyChanged(nameof(IsDeviceTablet));
            this.RaisePropertyChanged(nameof(TileColCount));
            this.RaisePropertyChanged(nameof(FlowColumnCount));
        }

        /// <summary>
        /// Opens an item as a tap does: the selection routes it.
        /// </summary>
        public Task Navigate(LearningObject lo)
        {
            LoSelectedItem = lo;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stops the loads under way and drops the subscriptions kept for the page.
        /// </summary>
        public void Flush()
        {
            learnercancel.OnNext(Unit.Default);
            jobaidcancel.OnNext(Unit.Default);
            learnerdisp?.Dispose();
            jobaiddisp?.Dispose();
            countdisp?.Dispose();
            foreach (var d in set.Concat(FilterSet).ToList())
                d?.Dispose();
            set.Clear();
            FilterSet.Clear();
        }

        public Task PushToNotificationsListPage()
        {
            return _navService.PushAsyncTemp(new NotificationsPageViewModel());
        }

        /// <summary>
        /// Achievements are the badges tab of the profile; the skills matrix is its skills tab.
        /// </summary>
        public Task PushToAchievementsListPage()
        {
            return _navService.PushAsyncTemp(new ProfilePageViewModel("badges", "LearnerPage"));
        }

        public Task PushToSkillsMatrixPage()
        {
            return _navService.PushAsyncTemp(new ProfilePageViewModel("skills", "LearnerPage"));
        }
    }
}
