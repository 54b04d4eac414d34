/*
 * Drives the home screen: it loads the user profile, recent badge and skill, per-deadline course
 * counts and the first page of enrolled learning through DataStore-backed reactive commands, then
 * pushes the results into bindable properties. The doughnut chart and its three legends are
 * rebuilt from the OverdueLOs, DueLOs and SafeLOs id lists whenever the counts change. Choosing a
 * slice or a legend stores the slice name in _DoughnutSelectedItemState and replaces the list with
 * only that slice's items via GetDueLOs. Clearing the selection restores the cached first page.
 * While a slice is selected, paging and late cache updates leave the list alone. Every fetch stops
 * when _navService.CancelSubscrption emits, and Refresh starts all five loads together.
 * The catalogue panel has its own list (ImmersiveLos), loaded by GetLearningObjects and narrowed
 * by search, type, skill and sort; the quick-link commands navigate through _navService.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CaptivatePrime.Model;
using CaptivatePrime.Services;
using CaptivatePrime.Resources;
using CaptivatePrime.Utils;
using OxyPlot;
using OxyPlot.Series;
using Xamarin.Forms;
using System.ComponentModel;
using OxyPlot.Xamarin.Forms;
using ReactiveUI;

namespace CaptivatePrime.ViewModels
{
    /// <summary>
    /// Constructed with showSkeleton true, it shows grey placeholders until the first data arrives.
    /// Refresh must be called to start loading.
    /// </summary>
    public class HomeScreenViewModel : BaseViewModel
    {
        ReactiveList<LearningObject> _listItemSource;
        LearningObject _loselectedItem;
        /// <summary>
        /// Visibility flags for the list and the empty states. SetLOCounts resets them to true on
        /// each count update, and SetCountListStatus then clears the ones matching an empty or
        /// completed-only state.
        /// </summary>
        bool _isListVisible, _isListVisibleForPendingList, _isListVisibleForNewUser, _isGridVisible, _isNewUserImageVisible;
        /// <summary>
        /// The first page of the unfiltered list, kept so that clearing a slice filter can refill
        /// the list without a refetch. Its Next link is what FetchMoreData pages from.
        /// </summary>
        PaginatedObject<LearningObject> _paginatedLO;
        IPlatformServices _platfromServices;
        UserInfo _userObjInfo;

        bool _isLoading;

        readonly ObservableAsPropertyHelper<bool> isEmptyState;
        readonly ObservableAsPropertyHelper<bool> isEmptyStateForPendingList;
        readonly ObservableAsPropertyHelper<bool> isEmptyStateForNewUser;
        readonly ObservableAsPropertyHelper<bool> isGridVisible;

        /// <summary>
        /// Index of the badge/skill carousel: 0 is badges and 1 is skills, as read by
        /// ScrollInProfilePage.
        /// </summary>
        int _currentSlide;
        string _recentSkillName, _recentBadgeName;
        ViewResolvingPlotModel _plotModel;
        ReactiveList<DoughnutModel> _listDoughnut;

        DoughnutModel _doughnutSelectedItem;
        /// <summary>
        /// Query string for the home list: sorted by due date, limited to courses, learning
        /// programs and certifications in enrolled or started state. It is also embedded in every
        /// cache key built by getKey, so changing it also changes which cached pages are found.
        /// </summary>
        public string FilterParam = "sort=dueDate&filter.loTypes=course,learningProgram,certification&filter.learnerState=enrolled,started&filter.ignoreEnhancedLP=false";
        string _lastloid;
        /// <summary>
        /// newuserflag and pendingloflag are set by SetCountListStatus and stop the chart from
        /// being drawn. isDoughnuttapped records that a slice was selected through
        /// GetDoughnutTappedLOs, so a second tap on the same slice clears the filter.
        /// </summary>
        bool _setModel, _showSkeleton, _disableView, newuserflag, pendingloflag, isDoughnuttapped;
        public double translatedX, translatedY;

        public event PropertyChangedEventHandler PropertyChanged;

        public UserInfo UserObjInfo
        {
            get
            {
                return _userObjInfo;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _userObjInfo, value);
            }
        }

        public bool SetModel
        {
            get
            {
                return _setModel;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _setModel, value);
            }
        }

        public bool DisableView
        {
            get
            {
                return _disableView;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _disableView, value);
            }
        }

        public bool ShowLearning
        {
            get
            {
                return _showLearning;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _showLearning, value);
            }
        }

        /// <summary>
        /// Created on first access of TapCommand and reused afterwards. It receives the chart's
        /// hit-test results.
        /// </summary>
        Command<IEnumerable<HitTestResult>> tapCommand;

        public ICommand TapCommand
        {
            get
            {
                return tapCommand ?? (tapCommand = new Command<IEnumerable<HitTestResult>>(DoTapCommand));
            }
        }

        bool _isPanUpdated;
        PlotController _plotController;

        public bool IsPanUpdated
        {
            get
            {
                return _isPanUpdated;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _isPanUpdated, value);
            }
        }

        /// <summary>
        /// Set while a slice or legend selection is active. In this class only GetDoughnutTappedLOs
        /// clears it, and only when offline. While it is true, DoTapCommand and the legend
        /// subscription ignore new selections.
        /// </summary>
        public bool alreadyFocused = false;
        /// <summary>
        /// Colour tag of the last slice chosen through GetDoughnutTappedLOs ("Red", "Yellow" or
        /// "Green"). DoTapCommand compares against it to detect a repeated tap.
        /// </summary>
        public string slice_selected;

        bool _isNetConnected;
        /// <summary>
        /// Name of the selected slice (Strings.Overdue, NearingDeadline or SafeDeadline), or null
        /// when the list is unfiltered. Non-null makes the GetPendingLOList handlers skip their
        /// updates so the filtered list is kept.
        /// </summary>
        public string _DoughnutSelectedItemState;
        /// <summary>
        /// Number of ids in the selected slice when it was last fetched, or -1 after the filter is
        /// cleared. ProcessDoughnutSelectedItem compares it with fresh counts to decide on a
        /// refetch.
        /// </summary>
        public int _DoughnutSelectedItemCount;
        public bool _isRefreshed;
        bool _showLearning;
        /// <summary>
        /// Hold the one-shot ShouldReset subscriptions of the count and list loads so each can
        /// dispose itself after its first handled update. Each new load overwrites them.
        /// </summary>
        public IDisposable countdisp, lodisp, badgedisp;
        bool alreadyCalled = false;

        public bool IsNetConnected
        {
            get
            {
                return _isNetConnected;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _isNetConnected, value);
            }
        }

        public bool ShowSkeleton
        {
            get
            {
                return _showSkeleton;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _showSkeleton, value);
            }
        }

        public ReactiveList<LearningObject> ListItemSource
        {
            get
            {
                return _listItemSource;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _listItemSource, value);
            }
        }


        ReactiveList<string> _overDueLOs;
        public ReactiveList<string> OverdueLOs
        {
            get
            {
                return _overDueLOs;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _overDueLOs, value);
            }
        }

        ReactiveList<string> _dueLOs;
        public ReactiveList<string> DueLOs
        {
            get
            {
                return _dueLOs;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _dueLOs, value);
            }
        }

        ReactiveList<string> _safeLOs;
        public ReactiveList<string> SafeLOs
        {
            get
            {
                return _safeLOs;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _safeLOs, value);
            }
        }

        ReactiveList<string> _completedLOs;
        public ReactiveList<string> CompletedLOs
        {
            get
            {
                return _completedLOs;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _completedLOs, value);
            }
        }

        public Command MyCommand
        {
            get; protected set;
        }


        public LearningObject LoSelectedItem
        {
            get
            {
                return _loselectedItem;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _loselectedItem, value);
            }
        }

        public bool IsLoading
        {
            get
            {
                return _isLoading;
                
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _isLoading, value);
            }
        }

        public ViewResolvingPlotModel PlotModel
        {
            get
            {
                return _plotModel;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _plotModel, value);
            }
        }

        /// <summary>
        /// Raises the class's own PropertyChanged event. The properties above notify through
        /// RaiseAndSetIfChanged instead.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public ReactiveCommand<Unit, UserInfo> GetUserInfo
        {
            get; protected set;
        }

        public ReactiveCommand<string, PaginatedObject<LearningObject>> GetPendingLOList
        {
            get; protected set;
        }

        public ReactiveCommand<LearningObject, ReactiveList<LearningObject>> FetchMoreData
        {
            get; protected set;
        }

        public ReactiveCommand<Unit, UserBadge> GetRecentBadge
        {
            get; protected set;
        }

        public ReactiveCommand<Unit, UserSkill> GetRecentSkill
        {
            get; protected set;
        }

        public ReactiveCommand<Unit, Unit> NextSlide
        {
            get; protected set;
        }

        public ReactiveCommand<Unit, Unit> PreviousSlide
        {
            get; protected set;
        }

        public ReactiveCommand<string, Unit> NavigateToProfilePage
        {
            get; protected set;
        }

        public ReactiveCommand<Unit, Unit> ScrollInProfilePage
        {
            get; protected set;
        }

        public ReactiveCommand<Unit, Unit> SeeAllLearningCommand
        {
            get; protected set;
        }

        public ReactiveCommand<Unit, Unit> BrowseToCatalogCommand
        {
            get; protected set;
        }

        public ReactiveCommand<Unit, ReactiveList<Count>> GetPendingLOCount
        {
            get; protected set;
        }

        public ReactiveCommand<List<string>, List<string>> GetDueLOs
        {
            get; protected set;
        }

        public ReactiveCommand<Unit, Unit> RefreshCommand
        {
            get; protected set;
        }

        /// <summary>
        /// Backed by the isEmptyState helper field.
        /// </summary>
        public bool IsEmptyState
        {
            get => isEmptyState.Value;
        }


        public bool IsEmptyStateForPendingList
        {
            get => isEmptyStateForPendingList.Value;
        }

        /// <summary>
        /// Setting it sets IsListVisibleForNewUser to the opposite, which this follows.
        /// </summary>
        public bool IsEmptyStateForNewUser
        {
            get => isEmptyStateForNewUser.Value;
            set => IsListVisibleForNewUser = !value;
        }

        public bool IsListVisible
        {
            get
            {
                return _isListVisible;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _isListVisible, value);
            }
        }

        public bool IsListVisibleForPendingList
        {
            get
            {
                return _isListVisibleForPendingList;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _isListVisibleForPendingList, value);
            }
        }

        public bool IsListVisibleForNewUser
        {
            get
            {
                return _isListVisibleForNewUser;

            }

            set
            {
                this.RaiseAndSetIfChanged(ref _isListVisibleForNewUser, value);
            }
        }

        public bool IsGridVisible
        {
            get
            {
                return _isGridVisible;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _isGridVisible, value);
            }
        }

        public bool IsNewUserImageVisible
        {
            get
            {
                return _isNewUserImageVisible;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _isNewUserImageVisible, value);
            }
        }


        public PaginatedObject<LearningObject> PaginatedLO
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

        public int CurrentSlide
        {
            get
            {
                return _currentSlide;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _currentSlide, value);
            }
        }

        public string RecentSkillName
        {
            get
            {
                return _recentSkillName;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _recentSkillName, value);
            }
        }

        public string RecentBadgeName
        {
            get
            {
                return _recentBadgeName;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _recentBadgeName, value);
            }
        }

        public ReactiveList<DoughnutModel> ListDoughnut
        {
            get
            {
                return _listDoughnut;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _listDoughnut, value);
            }
        }

        public DoughnutModel DoughnutSelectedItem
        {
            get
            {
                return _doughnutSelectedItem;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _doughnutSelectedItem, value);
            }
        }

        UserSkill _userSkillObj;

        public UserSkill UserSkillObj
        {
            get
            {
                return _userSkillObj;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _userSkillObj, value);
            }
        }

        UserBadge _userBadge;

        public UserBadge UserBadgeObj
        {
            get
            {
                return _userBadge;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _userBadge, value);
            }
        }

        UserBadge _recentBadge;

        public UserBadge RecentBadge
        {
            get
            {
                return _recentBadge;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _recentBadge, value);
            }
        }

        string _badgeLabel;

        public string BadgeLabel
        {
            get
            {
                return _badgeLabel;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _badgeLabel, value);
            }
        }

        string _skillLabel;

        public string SkillLabel
        {
            get
            {
                return _skillLabel;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _skillLabel, value);
            }
        }



        string _recentBadgeImage;

        public string RecentBadgeImage
        {
            get
            {
                return _recentBadgeImage;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _recentBadgeImage, value);
            }
        }

        string _recentSkillImage;

        public string RecentSkillImage
        {
            get
            {
                return _recentSkillImage;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _recentSkillImage, value);
            }
        }

        bool _scrollList, _noItem;

        public bool ScrollList
        {
            get
            {
                return _scrollList;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _scrollList, value);
            }
        }

        public bool NoItem
        {
            get
            {
                return _noItem;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _noItem, value);
            }
        }

        bool _isRefreshing;
        public bool IsRefreshing
        {
            get
            {
                return _isRefreshing;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _isRefreshing, value);
            }
        }

        public PlotController PlotController
        {
            get
            {
                return _plotController;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _plotController, value);
            }
        }

        #region Catalogue, search and quick links

        /// <summary>
        /// The sort orders of the catalogue list; All keeps the server's order (by due date).
        /// </summary>
        public enum SortBy
        {
            All,
            AtoZ,
            ZtoA,
            DueDate,
            DatePublished
        }

        /// <summary>
        /// The label a sort or filter list shows for its default entry.
        /// </summary>
        public const string AllLabel = "ALL";

        List<LearningObject> _allLos = new List<LearningObject>();
        ReactiveList<LearningObject> _immersiveLos = new ReactiveList<LearningObject>();
        ReactiveList<RecommendedSkill> _recommendedSkills = new ReactiveList<RecommendedSkill>();
        string _immersiveLosCount, _coursesCount, _assessmentsCount, _searchText, _appliedSearch;
        string _sortText, _filterText, _skillFilter;
        ImageSource _recommendedSkillModuleUrl;
        bool _searchTermVisiblity, _isSearchExpanded, _isFilterVisible;
        IList _selectedSort, _selectedFilter;
        SortBy _selectedSortBy;
        LearningObjectType _selectedFilteredBy = LearningObjectType.none;
        ImageSource _userPic;

        /// <summary>
        /// The learning objects of the catalogue list after search, type, skill and sort.
        /// </summary>
        public ReactiveList<LearningObject> ImmersiveLos
        {
            get { return _immersiveLos; }
            set { this.RaiseAndSetIfChanged(ref _immersiveLos, value); }
        }

        public string ImmersiveLosCount
        {
            get { return _immersiveLosCount; }
            set { this.RaiseAndSetIfChanged(ref _immersiveLosCount, value); }
        }

        /// <summary>
        /// How many of the loaded learning objects are courses.
        /// </summary>
        public string CoursesCount
        {
            get { return _coursesCount; }
            set { this.RaiseAndSetIfChanged(ref _coursesCount, value); }
        }

        /// <summary>
        /// How many of the loaded learning objects are certifications, the assessed kind.
        /// </summary>
        public string AssessmentsCount
        {
            get { return _assessmentsCount; }
            set { this.RaiseAndSetIfChanged(ref _assessmentsCount, value); }
        }

        public string SearchText
        {
            get { return _searchText; }
            set { this.RaiseAndSetIfChanged(ref _searchText, value); }
        }

        /// <summary>
        /// True while the list is narrowed by a search term, so the reset link shows.
        /// </summary>
        public bool SearchTermVisiblity
        {
            get { return _searchTermVisiblity; }
            set { this.RaiseAndSetIfChanged(ref _searchTermVisiblity, value); }
        }

        public bool IsSearchExpanded
        {
            get { return _isSearchExpanded; }
            set { this.RaiseAndSetIfChanged(ref _isSearchExpanded, value); }
        }

        public bool IsFilterVisible
        {
            get { return _isFilterVisible; }
            set { this.RaiseAndSetIfChanged(ref _isFilterVisible, value); }
        }

        /// <summary>
        /// The labels of the sort choices, "ALL" first.
        /// </summary>
        public IList SelectedSort
        {
            get { return _selectedSort; }
            set { this.RaiseAndSetIfChanged(ref _selectedSort, value); }
        }

        /// <summary>
        /// The labels of the type choices, "ALL" first.
        /// </summary>
        public IList SelectedFilter
        {
            get { return _selectedFilter; }
            set { this.RaiseAndSetIfChanged(ref _selectedFilter, value); }
        }

        public SortBy SelectedSortBy
        {
            get { return _selectedSortBy; }
            set { this.RaiseAndSetIfChanged(ref _selectedSortBy, value); }
        }

        /// <summary>
        /// The learning object type the list is narrowed to; none means all types.
        /// </summary>
        public LearningObjectType SelectedFilteredBy
        {
            get { return _selectedFilteredBy; }
            set { this.RaiseAndSetIfChanged(ref _selectedFilteredBy, value); }
        }

        public string SortText
        {
            get { return _sortText; }
            set { this.RaiseAndSetIfChanged(ref _sortText, value); }
        }

        public string FilterText
        {
            get { return _filterText; }
            set { this.RaiseAndSetIfChanged(ref _filterText, value); }
        }

        /// <summary>
        /// Part of a skill name; the list keeps the learning objects with a skill that contains it.
        /// </summary>
        public string SkillFilter
        {
            get { return _skillFilter; }
            set { this.RaiseAndSetIfChanged(ref _skillFilter, value); }
        }

        /// <summary>
        /// The skills of the learner's unfinished learning, to pick up again.
        /// </summary>
        public ReactiveList<RecommendedSkill> RecommendedSkills
        {
            get { return _recommendedSkills; }
            set { this.RaiseAndSetIfChanged(ref _recommendedSkills, value); }
        }

        /// <summary>
        /// The picture of the learning object that comes first for the first recommended skill.
        /// </summary>
        public ImageSource RecommendedSkillModuleUrl
        {
            get { return _recommendedSkillModuleUrl; }
            set { this.RaiseAndSetIfChanged(ref _recommendedSkillModuleUrl, value); }
        }

        public ImageSource UserPic
        {
            get { return _userPic; }
            set { this.RaiseAndSetIfChanged(ref _userPic, value); }
        }

        public ReactiveCommand<Unit, PaginatedObject<LearningObject>> GetLearningObjects { get; protected set; }

        public ReactiveCommand<Unit, Unit> SearchCommand { get; protected set; }

        public ReactiveCommand<Unit, Unit> ExpandToggleCommand { get; protected set; }

        public ReactiveCommand<Unit, Unit> ListFilterCommand { get; protected set; }

        public ReactiveCommand<Unit, Unit> SortClearCommand { get; protected set; }

        public ReactiveCommand<Unit, Unit> FilterClearCommand { get; protected set; }

        public ReactiveCommand<Unit, Unit> SkillClearCommand { get; protected set; }

        public ReactiveCommand<Unit, Unit> ViewAllCommand { get; protected set; }

        public ReactiveCommand<Unit, Unit> LearningNavigateCommand { get; protected set; }

        public ReactiveCommand<Unit, Unit> ProfileNavigateCommand { get; protected set; }

        public ReactiveCommand<Unit, Unit> AssessmentNavigateCommand { get; protected set; }

        public ReactiveCommand<Unit, Unit> WhatsNewCommand { get; protected set; }

        public ReactiveCommand<string, Unit> RecommendationButtonCommand { get; protected set; }

        public ReactiveCommand<LearningObject, Unit> OpenCourse { get; protected set; }

        public static string SortLabel(SortBy sort)
        {
            switch (sort)
            {
                case SortBy.AtoZ:
                    return Strings.AtoZButton;
                case SortBy.ZtoA:
                    return Strings.ZtoAButton;
                case SortBy.DueDate:
                    return Strings.DueDateButton;
                case SortBy.DatePublished:
                    return Strings.DatePubButton;
                default:
                    return AllLabel;
            }
        }

        public static string FilterLabel(LearningObjectType type)
        {
            return type == LearningObjectType.none ? AllLabel : ConverterHelpers.TypeName(type);
        }

        /// <summary>
        /// Sets up the catalogue part: the choice lists, the commands and the re-filtering of
        /// ImmersiveLos whenever a choice changes.
        /// </summary>
        void InitCatalog()
        {
            SelectedSort = Enum.GetValues(typeof(SortBy)).Cast<SortBy>().Select(SortLabel).ToList();
            var types = new[] { LearningObjectType.none, LearningObjectType.course, LearningObjectType.learningProgram, LearningObjectType.certification, LearningObjectType.jobAid };
            SelectedFilter = types.Select(FilterLabel).ToList();
            SortText = SortLabel(SelectedSortBy);
            FilterText = FilterLabel(SelectedFilteredBy);
            SkillFilter = string.Empty;
            SearchText = string.Empty;

            UserPic = Helper.Instance.GetAvatarUrl();
            this.WhenAnyValue(x => x.UserObjInfo)
                .Where(x => x != null)
                .Subscribe(x =>
                {
                    Helper.Instance.SetAvatarUrl(x);
                    UserPic = Helper.Instance.GetAvatarUrl();
                });

            this.WhenAnyValue(x => x.SelectedSortBy, x => x.SelectedFilteredBy, x => x.SkillFilter)
                .Subscribe(x =>
                {
                    SortText = SortLabel(x.Item1);
                    FilterText = FilterLabel(x.Item2);
                    ApplyCatalogFilters();
                });

            var key = "immersivelos" + FilterParam + "_0";
            GetLearningObjects = ReactiveCommand.CreateFromObservable(() =>
            {
                IsLoading = true;
                return Observable.StartAsync(() => DataStore.Instance.GetPaginatedObjectAndUpdate<LearningObject>(key, FilterParam, FuncExtensions.Partial<string, CancellationToken, Task<HttpResponseMessage>>(FetchFunctions.GetHomeLearning, FilterParam, Helper.Instance.TokenSource.Token), Helper.Instance.TokenSource, null, true))
                    .TakeUntil(Observable.Merge(_navService.CancelSubscrption));
            });
            GetLearningObjects.Subscribe(x =>
            {
                IsLoading = false;
                if (x?.Data == null)
                {
                    return;
                }
                SetCatalogSource(x.Data);
                // The cached page comes first; the fresh one replaces it when it arrives.
                x.Data.ShouldReset.Take(1).TakeUntil(_navService.CancelSubscrption).Subscribe(y => SetCatalogSource(x.Data));
            });
            GetLearningObjects.ThrownExceptions.Subscribe(ex =>
            {
                IsLoading = false;
                ErrorHandling = true;
            });

            SearchCommand = ReactiveCommand.Create(() =>
            {
                _appliedSearch = SearchText?.Trim();
                ApplyCatalogFilters();
            });
            // Emptying the search box (the reset button) drops the search at once.
            this.WhenAnyValue(x => x.SearchText)
                .Where(x => string.IsNullOrEmpty(x) && !string.IsNullOrEmpty(_appliedSearch))
                .Subscribe(x =>
                {
                    _appliedSearch = null;
                    ApplyCatalogFilters();
                });

            // Opening the catalogue panel loads its list the first time.
            ExpandToggleCommand = ReactiveCommand.Create(() =>
            {
                IsSearchExpanded = !IsSearchExpanded;
                if (IsSearchExpanded && _allLos.Count == 0)
                {
                    Observable.Return(Unit.Default).InvokeCommand(GetLearningObjects);
                }
            });
            ListFilterCommand = ReactiveCommand.Create(() =>
            {
                IsFilterVisible = !IsFilterVisible;
            });
            SortClearCommand = ReactiveCommand.Create(() =>
            {
                SelectedSortBy = SortBy.All;
            });
            FilterClearCommand = ReactiveCommand.Create(() =>
            {
                SelectedFilteredBy = LearningObjectType.none;
            });
            SkillClearCommand = ReactiveCommand.Create(() =>
            {
                SkillFilter = string.Empty;
            });
            ViewAllCommand = SeeAllLearningCommand;
            LearningNavigateCommand = ReactiveCommand.Create(() =>
            {
                _platfromServices.trackState1("MyLearningClicked");
                _navService.PushCachedTopPageAsync(typeof(LearnerPageViewModel));
                MessagingCenter.Send(this, "UpdateButton");
            });
            ProfileNavigateCommand = ReactiveCommand.Create(() =>
            {
                DisableView = true;
                _platfromServices.trackState1("ProfilePageVisited");
                _navService.PushAsync(new ProfilePageViewModel("", "HomeScreen"));
                MessagingCenter.Send(this, "UpdateFooter");
            });
            // Assessments are the certifications: the catalogue list opens narrowed to them.
            AssessmentNavigateCommand = ReactiveCommand.Create(() =>
            {
                SelectedFilteredBy = LearningObjectType.certification;
                if (!IsSearchExpanded)
                {
                    Observable.Return(Unit.Default).InvokeCommand(ExpandToggleCommand);
                }
            });
            WhatsNewCommand = ReactiveCommand.Create(() =>
            {
                _platfromServices.trackState1("AnnouncementsPageVisited");
                _navService.PushModalAsync(new AnnouncementPageViewModel(null, "HomeScreen"));
            });
            RecommendationButtonCommand = ReactiveCommand.Create<string>(RecommendationButton);
            OpenCourse = ReactiveCommand.Create<LearningObject>(lo =>
            {
                // Without a learning object the button continues the latest unfinished one.
                lo = lo ?? _allLos.FirstOrDefault(IsIncomplete);
                if (lo?.Id == null || !shouldOpen(lo.Id))
                {
                    return;
                }
                DisableView = true;
                Helper.Instance.NavigateToPage(lo.Id, lo);
            });
        }

        /// <summary>
        /// Opens a recommendation's address: the page the address names, pushed modally.
        /// </summary>
        public async void RecommendationButton(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return;
            }
            _platfromServices.trackAction1("RecommendationClicked", new Dictionary<string, string> { { "url", url } });
            var page = await URLHelpers.ParseURLandcreatePage(url, true);
            if (page != null)
            {
                await Application.Current.MainPage.Navigation.PushModalAsync(page);
            }
        }

        /// <summary>
        /// The first loaded learning object (they come by due date) that teaches the skill and is
        /// not completed, or null.
        /// </summary>
        public LearningObject LatestIncompleteLearningObject(string skillName)
        {
            return _allLos.FirstOrDefault(lo => IsIncomplete(lo) && SkillNamesOf(lo).Contains(skillName));
        }

        static bool IsIncomplete(LearningObject lo)
        {
            return lo.EnrolledLO == null || lo.EnrolledLO.State != "COMPLETED";
        }

        static IList<string> SkillNamesOf(LearningObject lo)
        {
            return ConverterHelpers.SkillNames(lo.LearningObjSkills) ?? new List<string>();
        }

        void SetCatalogSource(IEnumerable<LearningObject> los)
        {
            _allLos = los.Where(lo => lo != null && lo.LoType != LearningObjectType.none).ToList();
            CoursesCount = _allLos.Count(lo => lo.LoType == LearningObjectType.course).ToString();
            AssessmentsCount = _allLos.Count(lo => lo.LoType == LearningObjectType.certification).ToString();
            var skills = _allLos.Where(IsIncomplete).SelectMany(SkillNamesOf).Distinct().ToList();
            RecommendedSkills = new ReactiveList<RecommendedSkill>(skills.Select(s => new RecommendedSkill { Name = s }));
            var moduleUrl = skills.Count > 0 ? LatestIncompleteLearningObject(skills[0])?.ImageUrl : null;
            RecommendedSkillModuleUrl = moduleUrl == null ? null : (ImageSource)moduleUrl;
            ApplyCatalogFilters();
        }

        /// <summary>
        /// Rebuilds ImmersiveLos from the loaded learning objects: the applied search term in the
        /// name, the chosen type, the skill filter, then the chosen order.
        /// </summary>
        void ApplyCatalogFilters()
        {
            IEnumerable<LearningObject> los = _allLos;
            if (!string.IsNullOrEmpty(_appliedSearch))
            {
                los = los.Where(lo => lo.Name != null && lo.Name.IndexOf(_appliedSearch, StringComparison.CurrentCultureIgnoreCase) >= 0);
            }
            if (SelectedFilteredBy != LearningObjectType.none)
            {
                los = los.Where(lo => lo.LoType == SelectedFilteredBy);
            }
            if (!string.IsNullOrWhiteSpace(SkillFilter))
            {
                los = los.Where(lo => SkillNamesOf(lo).Any(s => s.IndexOf(SkillFilter.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0));
            }
            switch (SelectedSortBy)
            {
                case SortBy.AtoZ:
                    los = los.OrderBy(lo => lo.Name, StringComparer.CurrentCultureIgnoreCase);
                    break;
                case SortBy.ZtoA:
                    los = los.OrderByDescending(lo => lo.Name, StringComparer.CurrentCultureIgnoreCase);
                    break;
                case SortBy.DueDate:
                    los = los.OrderBy(lo => ConverterHelpers.ParseDate(lo.DueDate) ?? DateTime.MaxValue);
                    break;
                case SortBy.DatePublished:
                    los = los.OrderByDescending(lo => ConverterHelpers.ParseDate(lo.DatePublished) ?? DateTime.MinValue);
                    break;
            }
            ImmersiveLos = new ReactiveList<LearningObject>(los);
            ImmersiveLosCount = ImmersiveLos.Count.ToString();
            SearchTermVisiblity = !string.IsNullOrEmpty(_appliedSearch);
        }

        #endregion

        public HomeScreenViewModel(bool showSkeleton = false)
        {


            // Lists are created before SetHomeScreenSkeleton runs, because it adds placeholder
            // rows to ListItemSource and legends to ListDoughnut.
            OverdueLOs = new ReactiveList<string>();
            DueLOs = new ReactiveList<string>();
            SafeLOs = new ReactiveList<string>();
            ListDoughnut = new ReactiveList<DoughnutModel>();
            ListItemSource = new ReactiveList<LearningObject>();
            ScrollList = false;

            CurrentSlide = 0;
            IsListVisible = true;
            IsNewUserImageVisible = true;
            IsListVisibleForPendingList = true;
            IsListVisibleForNewUser = true;
            IsGridVisible = true;
            newuserflag = false;
            pendingloflag = false;
            isDoughnuttapped = false;
            NoItem = false;
            // Only the skeleton path fills the chart here. Otherwise PlotModel stays null until
            // counts arrive and DrawPlotModel runs.
            if (showSkeleton)
            {
                SetHomeScreenSkeleton();
            }
            PlotController = new PlotController();
            MyCommand = new Command(() => { });

            // Each empty-state property is the inverse of its visibility flag. For example,
            // SetCountListStatus setting IsListVisibleForPendingList to false makes
            // IsEmptyStateForPendingList true.
            this.WhenAnyValue(x => x.IsListVisible, (x) => !x)
                .ToProperty(this, x => x.IsEmptyState, out isEmptyState);

            this.WhenAnyValue(x => x.IsListVisibleForPendingList, (x) => !x)
                .ToProperty(this, x => x.IsEmptyStateForPendingList, out isEmptyStateForPendingList);

            this.WhenAnyValue(x => x.IsListVisibleForNewUser, (x) => !x)
                .ToProperty(this, x => x.IsEmptyStateForNewUser, out isEmptyStateForNewUser);

            this.WhenAnyValue(x => x.IsGridVisible, (x) => !x)
                .ToProperty(this, x => x.IsGridVisible, out isGridVisible);

            _platfromServices = DependencyService.Get<IPlatformServices>();



            // Shared stream of non-null list selections. The two subscriptions below filter it by
            // learning object type. Skeleton rows have type none, so tapping them never navigates.
            var LoSelectedItemSeq = this.WhenAnyValue(x => x.LoSelectedItem)
                .Where(x => LoSelectedItem != null);

            LoSelectedItemSeq
                .Where(x => x.Id != null && x.LoType == LearningObjectType.course)
                .Subscribe(x =>
                {
                    // shouldOpen blocks until the download count is read. It refuses when offline
                    // with nothing downloaded, setting ErrorHandling instead of navigating.
                    if (!shouldOpen(x.Id))
                        return;
                    DisableView = true;
                    Helper.Instance.NavigateToPage(x.Id);
                });

            // Covers every type except courses, job aids and placeholders. Enhanced learning programs only
            // show an alert and are not opened.
            LoSelectedItemSeq
                .Where(x => x.Id != null && x.LoType != LearningObjectType.course && x.LoType != LearningObjectType.jobAid && x.LoType != LearningObjectType.none)
                .Subscribe(async x =>
                {
                    if (!shouldOpen(x.Id))
                        return;

                    if (x.IsEnhancedLP)
                    {
                        await _platfromServices.ShowAlert(Resources.Strings.Alert, Resources.Strings.EnhancedLPNotSupported, Resources.Strings.Ok, "");
                        return;
                    }

                    DisableView = true;
                    Helper.Instance.NavigateToPage(x.Id);
                });


            // Legend selections arrive here through DoughnutSelectedItem. Selecting a legend that
            // is already focused clears the filter. Selecting any other legend focuses it and
            // loads that slice's items.
            this.WhenAnyValue(x => x.DoughnutSelectedItem)
                .Where(x => DoughnutSelectedItem != null)
                .Subscribe(y =>
                {
                    if (DoughnutSelectedItem.IsFocused)
                    {
                        // A focused legend can only be cleared while alreadyFocused is false.
                        // Otherwise the selection is ignored.
                        if (alreadyFocused)
                            return;
                        NoItem = false;
                        DoughnutSelectedItem.IsFocused = false;
                        // Clearing the state before DrawPlotModel makes the redraw show no
                        // exploded slice, and also lets the GetPendingLOList handlers update the
                        // list again.
                        _DoughnutSelectedItemState = null;
                        _DoughnutSelectedItemCount = -1;
                        DrawPlotModel();
                        ListItemSource.Clear();

                        // Restores the unfiltered list from the cached first page when one exists.
                        // Otherwise it reloads the first page with the standard filter.
                        if (PaginatedLO == null || PaginatedLO.Data == null)
                            Observable.Return(FilterParam).InvokeCommand(GetPendingLOList);
                        else
                        {
                            ListItemSource.AddRange(PaginatedLO.Data);
                            // An empty _lastloid lets FetchMoreData page again from the restored
                            // list's last item.
                            _lastloid = "";
                        }
                        return;
                    }

                    if (alreadyFocused)
                        return;

                    alreadyFocused = true;
                    // Analytics name for the chosen legend. Any name other than NearingDeadline or
                    // Overdue is reported as the safe-deadline filter.
                    string filtername = DoughnutSelectedItem.Name.Equals(Strings.NearingDeadline) ? "NearingDeadlineLegendApplied" :
                                        DoughnutSelectedItem.Name.Equals(Strings.Overdue) ? "OverDueLegendApplied" : "SafeDeadlineLegendApplied";

                    _platfromServices.trackState1(filtername);
                    var props = new Dictionary<string, string> {
                                                                        { "FilteredAppliedOnHomePage", filtername }
                                                                         };
                    _platfromServices.trackAction1("DoughnutLegendClicked", props);
                    // All is used only to visit every legend. The lambda always returns true, so
                    // each legend is unfocused before the chosen one is focused.
                    ListDoughnut.All(item =>
                    {
                        item.IsFocused = false;
                        return true;
                    });
                    DoughnutSelectedItem.IsFocused = true;

                    _DoughnutSelectedItemState = DoughnutSelectedItem.Name;
                    string pieslice;
                    // Legend names map to the slice indexes used by GetDoughnutTappedLOs: Overdue
                    // is 0, NearingDeadline is 1 and anything else is 2. The chart and legend
                    // lists are built in that same order.
                    if (DoughnutSelectedItem.Name.Equals(Strings.Overdue))
                    {
                        _DoughnutSelectedItemCount = OverdueLOs.Count();
                        pieslice = GetDoughnutTappedLOs(0);
                    }
                    else if (DoughnutSelectedItem.Name.Equals(Strings.NearingDeadline))
                    {
                        _DoughnutSelectedItemCount = DueLOs.Count();
                        pieslice = GetDoughnutTappedLOs(1);
                    }
                    else
                    {
                        _DoughnutSelectedItemCount = SafeLOs.Count();
                        pieslice = GetDoughnutTappedLOs(2);
                    }
                    DrawPlotModel(pieslice);
                });

            // Reads the user record cached under the user id plus "_user" and refreshes it through
            // FetchFunctions.GetUserInfo. The boolean flags are passed to DataStore as they stand.
            GetUserInfo = ReactiveCommand.CreateFromObservable(() =>
            Observable.StartAsync(() => DataStore.Instance.GetObjectAndUpdate<UserInfo>(Authorize.Instance.getUserID() + "_user", FetchFunctions.GetUserInfo, true, true))
            .TakeUntil(Observable.Merge(_navService.CancelSubscrption))
        );
            GetUserInfo.Subscribe(x =>
            {
                UserObjInfo = x;
            });

            NavigateToProfilePage = ReactiveCommand.Create<string>(goToPage =>
            {
                DisableView = true;
                _platfromServices.trackAction1(goToPage + "_clicked");
                _platfromServices.trackState1("ProfilePageVisited");
                _navService.PushAsync(new ProfilePageViewModel(goToPage,"HomeScreen"));
                MessagingCenter.Send(this, "UpdateFooter");
            });

            // Opens the profile page on the tab matching the carousel. Slide 0 opens "badges",
            // slide 1 opens "skills", and any other slide passes an empty string.
            ScrollInProfilePage = ReactiveCommand.Create(() =>
            {
                DisableView = true;
                string s = "";
                if (CurrentSlide == 0)
                    s = "badges";
                else if (CurrentSlide == 1)
                    s = "skills";

                _platfromServices.trackAction1(s + "_clicked");
               
                _platfromServices.trackState1("ProfilePageVisited");
                _navService.PushAsync(new ProfilePageViewModel(s,"HomeScreen"));
                MessagingCenter.Send(this, "UpdateFooter");
            });

            // ShowLearning keeps a second tap from pushing the learner page again. This command
            // sets it but never clears it.
            SeeAllLearningCommand = ReactiveCommand.Create(() =>
            {
                if (!ShowLearning)
                {
                    ShowLearning = true;
                    _platfromServices.trackState1("SeeAllMyLearningClicked");
                    _navService.PushCachedTopPageAsync(typeof(LearnerPageViewModel));
                    MessagingCenter.Send(this, "UpdateButton");
                }
            });

            BrowseToCatalogCommand = ReactiveCommand.Create(() =>
            {
                _platfromServices.trackState1("BrowseToCatalogClicked");
                _navService.PushCachedTopPageAsync(typeof(CatalogPageViewModel)); 
                MessagingCenter.Send(this, "UpdateCatalogButton");
            });

            // Always loads page 0 of the filtered list: getKey with useListSize false ends in
            // "_0". _lastloid is reset so paging may start again from the new first page.
            GetPendingLOList = ReactiveCommand.CreateFromObservable(
          (string s) =>
          {
              IsListVisible = true;
              _lastloid = "";
              return Observable.StartAsync(()=> DataStore.Instance.GetPaginatedObjectAndUpdate<LearningObject>(getKey("mylearning", false), s, FuncExtensions.Partial<string, CancellationToken, Task<HttpResponseMessage>>(FetchFunctions.GetHomeLearning, s, Helper.Instance.TokenSource.Token), Helper.Instance.TokenSource, null, true))
              .TakeUntil(Observable.Merge(_navService.CancelSubscrption));
          }
           );

            GetPendingLOList.Subscribe((x) =>
            {
                IsListVisible = true;
                // While a slice filter is active, the filtered list is kept and the fresh
                // unfiltered page is dropped. PaginatedLO is not updated in that case.
                if (_DoughnutSelectedItemState != null)
                    return;

                bool alreadyReset = false;

                // A new list object replaces the old one instead of clearing it, so bindings
                // receive a fresh collection on every unfiltered load.
                ListItemSource = new ReactiveList<LearningObject>();
                if (x != null)
                {
                    PaginatedLO = x;
                    ListItemSource.AddRange(x.Data);

                    // Handles only the first ShouldReset emission for this page: it merges the
                    // page's current contents into ListItemSource through PopulateUpdatedData,
                    // then disposes its own subscription. Emissions after a slice is selected are
                    // ignored without disposing.
                    lodisp = x.Data.ShouldReset.TakeUntil(Observable.Merge(_navService.CancelSubscrption)).Subscribe(y =>
                              {
                                  if (_DoughnutSelectedItemState != null)
                                      return;

                                  if (!alreadyReset)
                                  {
                                      alreadyReset = true;
                                      var list = x.Data.ToList();
                                      Helper.Instance.PopulateUpdatedData<LearningObject>(list, ListItemSource);
                                      lodisp?.Dispose();
                                  }

                              });
                }
            });

            // The refresh indicator is set whether or not the app is online. Offline, nothing is
            // reloaded.
            RefreshCommand = ReactiveCommand.Create(() =>
            {
                if (IsOnline)
                    Refresh();
                IsRefreshing = true;
            }
            );

            // Fetches the learning objects for a list of ids under the "dueLOs" key. IsLoading and
            // NoItem are set before the request starts, so the list shows loading rather than an
            // empty state.
            GetDueLOs = ReactiveCommand.CreateFromObservable(
      (List<string> loList) =>
      {
          IsLoading = true;
          IsListVisible = true;
          alreadyCalled = false;
          NoItem = false;
          return Observable.StartAsync(() => DataStore.Instance.GetObjectsWithIds("dueLOs", loList, Helper.Instance.TokenSource))
          .TakeUntil(Observable.Merge(_navService.CancelSubscrption));
      }
      );

            GetDueLOs.Subscribe(x =>
            {
                if (x == null)
                    NoItem = true;


                else
                {
                    // The empty state is shown only when both the result and the selected slice
                    // count are zero. A slice that has ids but returned nothing leaves NoItem
                    // false.
                    if ((x.Count == 0) && (_DoughnutSelectedItemCount == 0))
                        NoItem = true;

                    ListItemSource.Clear();
                    // Rebuilds the list from temp-store pages keyed by their starting offset. For
                    // 25 returned objects it reads "dueLOs_0", "dueLOs_10" and "dueLOs_20". Each
                    // page is copied under a lock on the stored list before being added.
                    for (int i = 0; i < x.Count; i += 10)
                    {
                        List<LearningObject> param = null;
                        var temp = Helper.Instance.GetTempObjectFromStore<ReactiveList<LearningObject>>("dueLOs_" + i.ToString());
                        lock (temp)
                        {
                            param = temp.ToList();
                        }

                        ListItemSource.AddRange(param);
                    }

                    ScrollList = true;

                }
                IsLoading = false;
            });

            // Loads the next page only when all guards pass: no slice is selected, a Next link
            // exists, the list holds a whole number of 10-item pages, the item passed in is the
            // last one, and that item has not already triggered a fetch. For example, with 20
            // items and the item at index 19 it fetches, and getKey gives a key ending "_2". With
            // 15 items it never fetches.
            FetchMoreData = ReactiveCommand.CreateFromObservable(
          (LearningObject lo) =>
          {
              if (IsDoughnutItemSelected())
                  return Observable.Empty<ReactiveList<LearningObject>>();

              if (PaginatedLO == null || PaginatedLO.Next == null)
                  return Observable.Empty<ReactiveList<LearningObject>>();

              if (ListItemSource.Count > 0 && ListItemSource.Count % 10 == 0 && ListItemSource.ToList().FindIndex(z => z.Id == lo.Id) == ListItemSource.Count - 1 && _lastloid != lo.Id)
              {
                  IsLoading = true;
                  _lastloid = lo.Id;
                  return Observable.StartAsync(()=>DataStore.Instance.getNextData(PaginatedLO, getKey("mylearning", true), Helper.Instance.TokenSource, true))
                  .TakeUntil(Observable.Merge(_navService.CancelSubscrption));
              }
              return Observable.Empty<ReactiveList<LearningObject>>();
          }
           );

            FetchMoreData.Subscribe(async (x) =>
            {
                // alreadyAdded stops the ShouldReset handler from appending the same page a second
                // time when the first result was already non-empty.
                bool alreadyReset = false;
                bool alreadyAdded = false;
                IDisposable fetchmore = null;
                if (!x.IsEmpty)
                {
                    alreadyAdded = true;
                    var list = x.ToList();
                    if (list != null)
                        foreach (LearningObject lo1 in list)
                        {
                            // Each new item's offline flag comes from its download count stored
                            // under its id plus "_downloaded". A count above zero marks it
                            // available offline.
                            int downloadcount = await DataStore.Instance.GetDownloadCount(lo1.Id + "_downloaded");
                            lo1.IsAvailableOffline = downloadcount > 0 ? true : false;
                        }
                    ListItemSource.AddRange(list);
                    IsLoading = false;
                }

                // When the first result is empty, the page is appended on its first ShouldReset
                // emission instead, and the subscription then disposes itself.
                fetchmore = x.ShouldReset.TakeUntil(_navService.CancelSubscrption)
                .Subscribe(async z =>
                               {
                                   if (!alreadyReset && !alreadyAdded)
                                   {
                                       alreadyReset = true;
                                       var list = x.ToList();
                                       if (list != null)
                                           foreach (LearningObject lo1 in list)
                                           {
                                               int downloadcount = await DataStore.Instance.GetDownloadCount(lo1.Id + "_downloaded");
                                               lo1.IsAvailableOffline = downloadcount > 0 ? true : false;
                                           }
                                       ListItemSource.AddRange(list);
                                       fetchmore?.Dispose();
                                       IsLoading = false;
                                   }
                               });
            });

            GetPendingLOCount = ReactiveCommand.CreateFromObservable(
          () =>
          {
              return Observable.StartAsync(() => DataStore.Instance.GetObjectListAndUpdate<Count>("locounts", FetchFunctions.GetPendingLOCount, Helper.Instance.TokenSource))
              .TakeUntil(Observable.Merge(_navService.CancelSubscrption));
          }
           );

            GetPendingLOCount.Subscribe((x) =>
            {
                bool alreadyReset = false;
                // Counts are applied only when exactly three Count entries arrive. Any other size
                // leaves the chart and lists unchanged.
                if (x.Count == 3)
                    SetLOCounts(x.ToList(), true);

                countdisp = x.ShouldReset.TakeUntil(Observable.Merge(_navService.CancelSubscrption))
                .Subscribe(y =>
                {
                    if (x.Count == 3 && !alreadyReset)
                    {
                        alreadyReset = true;
                        var list = x.ToList();
                        // The later, non-cached update also rechecks the selected slice, because
                        // its id list may have changed in size.
                        SetLOCounts(list, false);
                        ProcessDoughnutSelectedItem();
                        countdisp?.Dispose();
                    }
                });
            }
           );


            GetRecentBadge = ReactiveCommand.CreateFromObservable(
          () =>
          {
              return Observable.StartAsync(() => DataStore.Instance.GetObjectAndUpdate<UserBadge>("userRecentBadge", FetchFunctions.GetRecentUserBadge, true, false))
              .TakeUntil(Observable.Merge(_navService.CancelSubscrption));
          }
           );

            GetRecentBadge.Subscribe((x) =>
            {
                RecentBadge = x;
                // No result or no badge falls back to the placeholder image and the "no badge"
                // wording. A present badge is handled by the RecentBadge.Badges subscription
                // below.
                if (x == null || x.Badges == null)
                {
                    RecentBadgeImage = "no_badges.png";
                    BadgeLabel = Helper.Instance.GetTerminology(Strings.NoBadge);
                }

            });

            // Fires whenever RecentBadge or its Badges value changes. A badge with no DateAchieved
            // gets the pending label instead of the recent one.
            this.WhenAnyValue(e => e.RecentBadge.Badges)
                .Where(e => e != null)
                .Subscribe(e =>
				{
                    RecentBadgeImage = e.ImageUrl;
                    RecentBadgeName = e.Name;
                    BadgeLabel = RecentBadge.DateAchieved != null ? Helper.Instance.GetTerminology(Strings.RecentBadge) : Helper.Instance.GetTerminology(Strings.PendingBadge);
				});

            GetRecentSkill = ReactiveCommand.CreateFromObservable(
          () =>
          {
              return Observable.StartAsync(() => DataStore.Instance.GetObjectAndUpdate<UserSkill>("userRecentSkill", FetchFunctions.GetRecentUserSkill, true, false))
              .TakeUntil(Observable.Merge(_navService.CancelSubscrption));
          }
           );

            GetRecentSkill.Subscribe((x) =>
            {
                UserSkillObj = x;

                // The placeholder is used only when a skill record arrived without a skill level.
                // A null result leaves the previous skill display untouched.
                if (x != null && x.SkillLevelObj == null)
                {
                    RecentSkillImage = "no_skills.png";
                    SkillLabel = Helper.Instance.GetTerminology(Strings.NoSkill);
                }

            });

            // Watches the full path, so it fires once a skill level with skills is present. The
            // label depends on whether DateAchieved is set.
            this.WhenAnyValue(e => e.UserSkillObj.SkillLevelObj.Skills)
                .Where(e => e != null)
                .Subscribe(e => {
                    RecentSkillImage = "skills_blue.png";
                    RecentSkillName = UserSkillObj.SkillLevelObj.Skills.Name;
                    SkillLabel = UserSkillObj.DateAchieved != null ? Helper.Instance.GetTerminology(Strings.RecentSkill) : Helper.Instance.GetTerminology(Strings.PendingSkill);
				});


            // Errors from the load commands are handled here. They stop the loading indicator and raise
            // ErrorHandling.
            Observable.Merge(GetUserInfo.ThrownExceptions, GetPendingLOList.ThrownExceptions, GetPendingLOCount.ThrownExceptions, GetRecentBadge.ThrownExceptions, GetRecentSkill.ThrownExceptions, GetDueLOs.ThrownExceptions, FetchMoreData.ThrownExceptions).Subscribe(ex =>
            {
                IsLoading = false;
                ErrorHandling = true;
            });

            Helper.Instance.FollowDeepLinkAfterSignIn();

            InitCatalog();
        }

        /// <summary>
        /// Called after fresh counts arrive. If a slice is selected and its id count differs from
        /// the count recorded at selection, the count is updated and that slice's items are fetched
        /// again. Any other state string matches no branch and does nothing.
        /// </summary>
        public void ProcessDoughnutSelectedItem()
        {
            if (_DoughnutSelectedItemState != null)
            {
                if (_DoughnutSelectedItemState.Equals(Strings.Overdue))
                {
                    if (_DoughnutSelectedItemCount != OverdueLOs.Count())
                    {
                        _DoughnutSelectedItemCount = OverdueLOs.Count();
                        GetDoughnutTappedLOs(0);
                    }
                }
                else if (_DoughnutSelectedItemState.Equals(Strings.NearingDeadline))
                {
                    if (_DoughnutSelectedItemCount != DueLOs.Count())
                    {
                        _DoughnutSelectedItemCount = DueLOs.Count();
                        GetDoughnutTappedLOs(1);
                    }

                }
                else if (_DoughnutSelectedItemState.Equals(Strings.SafeDeadline))
                {
                    if (_DoughnutSelectedItemCount != SafeLOs.Count())
                    {
                        _DoughnutSelectedItemCount = SafeLOs.Count();
                        GetDoughnutTappedLOs(2);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the four id lists with new ones built from every Count entry, updates the
        /// empty-state flags, and redraws only when the user has pending items. The redraw happens
        /// on cached data or when a pending count changed. For example, overdue going from 2 to 3
        /// ids triggers a redraw.
        /// </summary>
        private void SetLOCounts(List<Count> countList, bool cached)
        {
            IsGridVisible = true;

            newuserflag = false;
            pendingloflag = false;
            IsListVisibleForNewUser = true;
            IsListVisibleForPendingList = true;

            // Previous sizes are read before the lists are replaced so that dataSetChanged can
            // compare them afterwards. A null list counts as 0.
            int preOverDueLOs = OverdueLOs?.Count ?? 0;
            int preDueLOs = DueLOs?.Count ?? 0;
            int preSafeLOs = SafeLOs?.Count ?? 0;


            OverdueLOs = new ReactiveList<string>();
            DueLOs = new ReactiveList<string>();
            SafeLOs = new ReactiveList<string>();
            CompletedLOs = new ReactiveList<string>();

            // All is used only to visit every entry. Each non-null Overdue list is appended, so
            // ids from several Count entries are merged together.
            countList.Where(x => x.Overdue != null).Select(item => item.Overdue).All(overdue =>
            {
                OverdueLOs.AddRange(overdue);
                return true;
            });

            countList.Where(x => x.Due != null).Select(item => item.Due).All(due =>
            {
                DueLOs.AddRange(due);
                return true;
            });

            countList.Where(x => x.Safe != null).Select(item => item.Safe).All(safe =>
            {
                SafeLOs.AddRange(safe);
                return true;
            });

            countList.Where(x => x.Completed != null).Select(item => item.Completed).All(completed =>
            {
                CompletedLOs.AddRange(completed);
                return true;
            });
            SetCountListStatus();


            // Completed items are not part of the comparison, since the chart shows only the three
            // pending categories.
            bool dataSetChanged = ((preOverDueLOs != OverdueLOs.Count) || (preDueLOs != DueLOs.Count) || preSafeLOs != SafeLOs.Count);
            if (!newuserflag && !pendingloflag && (dataSetChanged || cached))
                DrawPlotModel();
        }

        /// <summary>
        /// Creates the three legends in Overdue, NearingDeadline, SafeDeadline order on first use,
        /// then updates them in place. Keeping the same objects preserves existing bindings, and
        /// slice indexes stay aligned with legend positions.
        /// </summary>
        private void LegendSelection(bool isOverDueFocused = false, bool isDueFocused = false, bool isSafeFocused = false)
        {
            if (ListDoughnut.IsEmpty || ListDoughnut.Count != 3)
            {
                ListDoughnut.Add(new DoughnutModel(Strings.Overdue, OverdueLOs.Count().ToString(), Color.FromHex("#FA5555"), "legend_red_img.png", isOverDueFocused));
                ListDoughnut.Add(new DoughnutModel(Strings.NearingDeadline, DueLOs.Count().ToString(), Color.FromHex("#F9D171"), "legend_yellow_img.png", isDueFocused));
                ListDoughnut.Add(new DoughnutModel(Strings.SafeDeadline, SafeLOs.Count().ToString(), Color.FromHex("#54BD54"), "legend_green_img.png", isSafeFocused));
            }
            else
            {
                SetLegends(ListDoughnut[0], Strings.Overdue, OverdueLOs.Count().ToString(), Color.FromHex("#FA5555"), "legend_red_img.png", isOverDueFocused);
                SetLegends(ListDoughnut[1], Strings.NearingDeadline, DueLOs.Count().ToString(), Color.FromHex("#F9D171"), "legend_yellow_img.png", isDueFocused);
                SetLegends(ListDoughnut[2], Strings.SafeDeadline, SafeLOs.Count().ToString(), Color.FromHex("#54BD54"), "legend_green_img.png", isSafeFocused);
            }
        }

        /// <summary>
        /// Copies name, count text, image and colour onto an existing legend and sets its focus.
        /// </summary>
        private void SetLegends(DoughnutModel Legend, string name, string count, Color color, ImageSource source, bool focus)
        {
            Legend.Name = name;
            Legend.Value = count;
            Legend.Fill = source;
            Legend.FillColor = color;
            Legend.IsFocused = focus;
        }

        private void DrawPlotModel(string slicename = null)
        {
            bool isOverDueFocused = false, isDueFocused = false, isSafeFocused = false;
            // The argument is replaced by the stored selection, so the exploded slice always
            // follows _DoughnutSelectedItemState. Callers must set that state before drawing.
            slicename = _DoughnutSelectedItemState != null ? _DoughnutSelectedItemState : null;
            if (slicename != null && slicename.Equals(Strings.Overdue))
            {
                isOverDueFocused = true;
            }
            else if (slicename != null && slicename.Equals(Strings.NearingDeadline))
            {
                isDueFocused = true;
            }
            else if (slicename != null && slicename.Equals(Strings.SafeDeadline))
            {
                isSafeFocused = true;
            }

            LegendSelection(isOverDueFocused, isDueFocused, isSafeFocused);
            PopulatePlotModel(ListDoughnut.ToList(), slicename);
            // Signals the view that a new PlotModel is ready.
            SetModel = true;
        }

        /// <summary>
        /// Four empty lists mean a new user: the chart is hidden and the new-user state shown. Only
        /// completed items means nothing is pending: the chart is hidden and the pending-list empty
        /// state shown. Either flag stops DrawPlotModel in SetLOCounts.
        /// </summary>
        private void SetCountListStatus()
        {
            if (CompletedLOs.IsEmpty && SafeLOs.IsEmpty && OverdueLOs.IsEmpty && DueLOs.IsEmpty)
            {
                newuserflag = true;
                IsGridVisible = false;
                IsListVisibleForNewUser = false;
                return;
            }
            if (!CompletedLOs.IsEmpty && OverdueLOs.IsEmpty && DueLOs.IsEmpty && SafeLOs.IsEmpty)
            {
                pendingloflag = true;
                IsGridVisible = false;
                IsListVisibleForPendingList = false;
            }
        }

        /// <summary>
        /// Builds a cache key from the prefix, FilterParam and a page number. For example, 30
        /// listed items with useListSize true gives "_3". With useListSize false the suffix is
        /// always "_0", which is the first page.
        /// </summary>
        string getKey(string prefix, bool useListSize = true)
        {
            return prefix + FilterParam + "_" + (useListSize ? (ListItemSource.Count() / 10).ToString() : "0");
        }

        string getBadgeKey(string prefix)
        {
            return prefix + "_0";
        }

        /// <summary>
        /// Fills the screen with placeholders: stock badge and skill images, blank text, a grey
        /// chart, and four list rows. All four rows are the same object with type none.
        /// </summary>
        private void SetHomeScreenSkeleton()
        {
            RecentBadgeImage = "no_badges.png";
            RecentSkillImage = "no_skills.png";
            RecentBadgeName = string.Empty;
            RecentSkillName = string.Empty;
            BadgeLabel = string.Empty;
            SkillLabel = string.Empty;

            SetPieSkeleton();

            LearningObject learningObject = new LearningObject();
            learningObject.LoType = LearningObjectType.none;
            ListItemSource.Add(learningObject);
            ListItemSource.Add(learningObject);
            ListItemSource.Add(learningObject);
            ListItemSource.Add(learningObject);
        }

        private void SetPieSkeleton()
        {
            ListDoughnut.Clear();
            // Legends with an empty value are drawn by PopulatePlotModel as equal fixed-size
            // slices, so the grey skeleton appears as three equal thirds.
            ListDoughnut.Add(new DoughnutModel(string.Empty, string.Empty, Color.FromHex("#D3D3D3"), "legend_grey_img.png", false));
            ListDoughnut.Add(new DoughnutModel(string.Empty, string.Empty, Color.FromHex("#D3D3D3"), "legend_grey_img.png", false));
            ListDoughnut.Add(new DoughnutModel(string.Empty, string.Empty, Color.FromHex("#D3D3D3"), "legend_grey_img.png", false));
            PopulatePlotModel(ListDoughnut.ToList());
            ShowSkeleton = true;
        }

        /// <summary>
        /// Rebuilds the chart from scratch as a full-circle doughnut, with one slice per legend in
        /// list order. The slice whose name matches name is exploded by 0.15, and the ring's inner
        /// diameter shrinks from 0.64 to 0.55 to make room.
        /// </summary>
        private void PopulatePlotModel(List<DoughnutModel> plotList, string name = null)
        {
            PlotModel = new ViewResolvingPlotModel();
            var pieSeries = new PieSeries
            {
                StrokeThickness = 2.0,
                AngleSpan = 360,
                InnerDiameter = .64
            };

            plotList.All(item =>
            {
                if (string.IsNullOrEmpty(item.Value))
                {
                    // A missing value gets a fixed weight of 10 so that placeholder slices still
                    // render.
                    pieSeries.Slices.Add(new PieSlice(item.Name, 10) { Fill = item.FillColor.ToOxyColor(), IsExploded = false });
                }
                else if (name != null && item.Name.Equals(name))
                {
                    // Values are the count strings written by LegendSelection, so they parse as
                    // whole numbers. A category with 0 ids gets a zero-size slice.
                    pieSeries.Slices.Add(new PieSlice(item.Name, double.Parse(item.Value)) { Fill = item.FillColor.ToOxyColor(), IsExploded = true });
                    pieSeries.ExplodedDistance = 0.15;
                    pieSeries.InnerDiameter = .55;
                }
                else
                    pieSeries.Slices.Add(new PieSlice(item.Name, double.Parse(item.Value)) { Fill = item.FillColor.ToOxyColor(), IsExploded = false });
                return true;
            });

            // Labels and tick marks are blanked, because the legends below the chart carry the
            // names and counts.
            pieSeries.InsideLabelFormat = string.Empty;
            pieSeries.OutsideLabelFormat = string.Empty;
            pieSeries.TickHorizontalLength = 0.0;
            pieSeries.TickRadialLength = 0.0;
            PlotModel.Series.Add(pieSeries);
        }

        /// <summary>
        /// True when any legend is focused. FetchMoreData uses it to stop paging while a slice
        /// filter is active.
        /// </summary>
        bool IsDoughnutItemSelected()
        {
            bool itemSelected = false;
            ListDoughnut.ToList().All(item =>
            {
                if (item.IsFocused == true)
                    itemSelected = true;
                return true;
            });
            return itemSelected;
        }

        /// <summary>
        /// Starts all five loads in parallel as tasks added to Helper.Instance.taskList, all under
        /// the shared cancellation token. The list always reloads its first page with FilterParam.
        /// </summary>
        public override void Refresh()
        {
            Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetUserInfo); }, Helper.Instance.TokenSource.Token));
            Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetRecentBadge); }, Helper.Instance.TokenSource.Token));
            Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetRecentSkill); }, Helper.Instance.TokenSource.Token));
            Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetPendingLOCount); }, Helper.Instance.TokenSource.Token));
            Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(FilterParam).InvokeCommand(GetPendingLOList); }, Helper.Instance.TokenSource.Token));
        }

        /// <summary>
        /// Handles chart taps. It ignores empty or null hits, negative indexes, and taps while a
        /// selection is active. Tapping a different slice, or any slice when none is selected,
        /// filters the list to it. Tapping the selected slice again clears the filter.
        /// </summary>
        public void DoTapCommand(IEnumerable<HitTestResult> results)
        {
            string pieslice = null;
            var list = results.ToArray();
            if (!list.Any())
                return;
            var r = list.First();
            if (r == null)
                return;
            int sliceindex = (int)r.Index;
            if (sliceindex < 0)
                return;
            if (alreadyFocused)
                return;

            ListDoughnut.All(item =>
            {
                item.IsFocused = false;
                return true;
            });

            var slice = PlotModel.Series.ToList();
            string sliceTapped = null;
            // Slice index maps to the tag in legend order: 0 is "Red", 1 is "Yellow", and any
            // other index is "Green". For example, a hit on index 1 loads the NearingDeadline
            // items.
            if (sliceindex == 0)
                sliceTapped = "Red";
            else if (sliceindex == 1)
                sliceTapped = "Yellow";
            else
                sliceTapped = "Green";

            if (!sliceTapped.Equals(slice_selected) || !isDoughnuttapped)
            {
                alreadyFocused = true;
                pieslice = GetDoughnutTappedLOs(sliceindex);
            }
            else
            {
                // Clearing mirrors the legend path: the state is reset, the unfiltered first page
                // is restored or refetched, and paging is re-enabled by emptying _lastloid.
                _DoughnutSelectedItemCount = -1;
                _DoughnutSelectedItemState = null;
                ListItemSource.Clear();
                if (PaginatedLO == null || PaginatedLO.Data == null)
                    Observable.Return(FilterParam).InvokeCommand(GetPendingLOList);
                else
                {
                    ListItemSource.AddRange(PaginatedLO.Data);
                    _lastloid = "";
                }
                isDoughnuttapped = false;
            }
            // On the clearing path pieslice is null, but DrawPlotModel reads the now-null state
            // anyway, so no slice is exploded.
            DrawPlotModel(pieslice);
        }

        /// <summary>
        /// Starts the id fetch for slice 0 (overdue), 1 (nearing) or any other value (safe). It
        /// records the slice's name, tag and id count, and returns the name to explode. Offline, it
        /// sets ErrorHandling, drops the selection, releases alreadyFocused and returns null.
        /// </summary>
        public string GetDoughnutTappedLOs(int dp)
        {
            if (!IsOnline)
            {
                ErrorHandling = true;
                _DoughnutSelectedItemState = null;
                alreadyFocused = false;
                return null;
            }

            if (dp == 0)
            {
                // The command is invoked on a pool thread with a snapshot copy of the ids. The
                // state fields below are therefore set before the results arrive.
                Task.Run(() => Observable.Return(OverdueLOs.ToList()).InvokeCommand(GetDueLOs), Helper.Instance.TokenSource.Token);
                isDoughnuttapped = true;
                slice_selected = "Red";
                _DoughnutSelectedItemState = Strings.Overdue;
                _DoughnutSelectedItemCount = OverdueLOs.Count();
                return Strings.Overdue;
            }
            else if (dp == 1)
            {
                Task.Run(() => Observable.Return(DueLOs.ToList()).InvokeCommand(GetDueLOs), Helper.Instance.TokenSource.Token);
                isDoughnuttapped = true;
                slice_selected = "Yellow";
                _DoughnutSelectedItemState = Strings.NearingDeadline;
                _DoughnutSelectedItemCount = DueLOs.Count();
                return Strings.NearingDeadline;

            }
            else
            {
                Task.Run(() => Observable.Return(SafeLOs.ToList()).InvokeCommand(GetDueLOs), Helper.Instance.TokenSource.Token);
                isDoughnuttapped = true;
                slice_selected = "Green";
                _DoughnutSelectedItemState = Strings.SafeDeadline;
                _DoughnutSelectedItemCount = SafeLOs.Count();
                return Strings.SafeDeadline;
            }
        }
        /// <summary>
        /// Allows opening when online, or when offline with the item downloaded (download count
        /// above 0 under its id plus "_downloaded"). The calling thread waits for the count.
        /// </summary>
        private bool shouldOpen(string loid)
        {
            var task = Task.Run(async () => await DataStore.Instance.GetDownloadCount(loid + "_downloaded"));
            task.Wait();
            var isLOdownloaded = task.Result > 0;
            if (!IsOnline && !isLOdownloaded)
            {
                ErrorHandling = true;
                return false;
            }
            return true;
        }
    }
}
