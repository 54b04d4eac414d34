/*
 * Holds the bindable state of the immersive home dashboard as properties over private backing
 * fields. Each setter calls ReactiveUI's RaiseAndSetIfChanged, so bindings are notified only when
 * the new value differs from the stored one. Loading, paging, navigation and open actions are
 * ReactiveCommand properties with protected setters, so only this class or a subclass creates them
 * and the view only invokes them. Paginated results, empty-list flags and item thresholds sit
 * beside the lists they describe. Plain public fields and IDisposable handles carry state that
 * other code reads or disposes directly, without change notification.
 */
using DLToolkit.Forms.Controls;
using PanCardView;
using PanCardView.EventArgs;
using Plugin.Connectivity.Abstractions;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using Xamarin.Forms;
using XamForms.Controls;
using System.ComponentModel;
using CaptivatePrime.Model;
using CaptivatePrime.Services;
using System.Reactive;
using Unit = System.Reactive.Unit;
using System.Linq;
using System.IO;
using System.Net.Http;
using CaptivatePrime.Utils;
using System.Globalization;
using System.Threading.Tasks;
using System.Diagnostics;
using HtmlAgilityPack;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CaptivatePrime.Resources;
using CaptivatePrime.Views;
using FFImageLoading.Forms;
using Akavache;
using Acr.UserDialogs;
using CaptivatePrime.Services.Api;
using Splat;
using System.Windows.Input;
using Plugin.Connectivity;
using System.Threading;
using System.Reactive.Disposables;
using Xamarin.Forms.Internals;
using Microsoft.AppCenter.Crashes;
using IPlatformServices = CaptivatePrime.Services.IPlatformServices;
using AppResources = CaptivatePrime.Resources.Strings;
using logger = CaptivatePrime.Logger;
using BarItem = OxyPlot.Series.BarItem;

namespace CaptivatePrime.ViewModels
{
    public partial class HomeScreenImmersiveViewModel : BaseViewModel
    {
        /// <summary>
        /// Created eagerly, so a binding that reads RecentlyVisitedItemSource before any load gets
        /// an empty list, not null. Items added later raise collection-change events on this same
        /// instance, with no property-change notification.
        /// </summary>
        ReactiveUI.ReactiveList<LearningObject> _recentlyVisitedItemSource = new ReactiveList<LearningObject>();
        /// <summary>
        /// The general, peer and admin recommendation lists are separate instances, so filling or
        /// clearing one section never changes another's items.
        /// </summary>
        ReactiveUI.ReactiveList<Recommendation> _recoItemSource = new ReactiveList<Recommendation>();
        ReactiveUI.ReactiveList<Recommendation> _recoPeerItemSource = new ReactiveList<Recommendation>();
        ReactiveUI.ReactiveList<Recommendation> _recoAdminItemSource = new ReactiveList<Recommendation>();
        /// <summary>
        /// Selections for learning objects, recommendations and masthead announcements are tracked
        /// separately, and each is null until a binding or command sets it.
        /// </summary>
        LearningObject _loselectedItem;
        Recommendation _recSelectedItem;
        private MastheadAnnouncementData _selectedMastHeadItem;
        /// <summary>
        /// RaiseAndSetIfChanged writes the field and raises PropertyChanged only when the value
        /// differs under the default equality comparer. Assigning the same UserInfo instance again
        /// is silent, so in-place edits to that object do not refresh bindings.
        /// </summary>
        public UserInfo UserObjInfo { get { return _userObjInfo; } set { this.RaiseAndSetIfChanged(ref _userObjInfo, value); } }
        bool _disableView = false;
        public bool DisableView { get { return _disableView; } set { this.RaiseAndSetIfChanged(ref _disableView, value); } }

        bool _noTrainingMsgVisible = false;
        bool _showLearning = false;
        public bool ShowLearning { get { return _showLearning; } set { this.RaiseAndSetIfChanged(ref _showLearning, value); } }
        /// <summary>
        /// Two update paths reach a bound list view. Replacing the list instance raises a property
        /// change and rebinds the view, while adding to the current instance raises only the list's
        /// own collection events. Code that kept a reference to an old list will not see a
        /// replacement.
        /// </summary>
        public ReactiveUI.ReactiveList<LearningObject> RecentlyVisitedItemSource { get { return _recentlyVisitedItemSource; } set { this.RaiseAndSetIfChanged(ref _recentlyVisitedItemSource, value); } }
        public ReactiveUI.ReactiveList<LearningObject> DateSelectedItemSource { get { return _dateSelectedItemSource; } set { this.RaiseAndSetIfChanged(ref _dateSelectedItemSource, value); } }
        public ReactiveUI.ReactiveList<Recommendation> RecoItemSource { get { return _recoItemSource; } set { this.RaiseAndSetIfChanged(ref _recoItemSource, value); } }
        public ReactiveUI.ReactiveList<Recommendation> RecoPeerItemSource { get { return _recoPeerItemSource; } set { this.RaiseAndSetIfChanged(ref _recoPeerItemSource, value); } }
        public ReactiveUI.ReactiveList<Recommendation> RecoAdminItemSource { get { return _recoAdminItemSource; } set { this.RaiseAndSetIfChanged(ref _recoAdminItemSource, value); } }
        public ReactiveUI.ReactiveList<Catalog> CatalogItemSource { get { return _catalogItemSource; } set { this.RaiseAndSetIfChanged(ref _catalogItemSource, value); } }
        public ReactiveUI.ReactiveList<MastheadAnnouncementData> MastheadItemSource { get { return _mastheadItemSource; } set { this.RaiseAndSetIfChanged(ref _mastheadItemSource, value); } }
        public LearningObject LoSelectedItem { get { return _loselectedItem; } set { this.RaiseAndSetIfChanged(ref _loselectedItem, value); } }
        public Recommendation RecSelectedItem { get { return _recSelectedItem; } set { this.RaiseAndSetIfChanged(ref _recSelectedItem, value); } }
        public ReactiveUI.ReactiveList<Post> PostListSource { get { return _postListSource; } set { this.RaiseAndSetIfChanged(ref _postListSource, value); } }

        public ReactiveUI.ReactiveList<UserCalendar> CalendarEventsItemSource { get { return _calendarEventsItemSource; } set { this.RaiseAndSetIfChanged(ref _calendarEventsItemSource, value); } }
        public ReactiveUI.ReactiveList<UserInfo> UserLeaderboard { get { return _userLeaderboard; } set { this.RaiseAndSetIfChanged(ref _userLeaderboard, value); } }

        public string GamiLevelString { get { return _gamiLevelString; } set { this.RaiseAndSetIfChanged(ref _gamiLevelString, value); } }

        public bool RecoInterestEmptyList { get { return _recoInterestEmptyList; } set { this.RaiseAndSetIfChanged(ref _recoInterestEmptyList, value); } }
        public bool RecoPeerEmptyList { get { return _recoPeerEmptyList; } set { this.RaiseAndSetIfChanged(ref _recoPeerEmptyList, value); } }
        public bool RecoAdminEmptyList { get { return _recoAdminEmptyList; } set { this.RaiseAndSetIfChanged(ref _recoAdminEmptyList, value); } }
        public bool MyLearningEmptyList { get { return _myLearningEmptyList; } set { this.RaiseAndSetIfChanged(ref _myLearningEmptyList, value); } }
        public bool SocialFeedEmptyList { get { return _socialFeedEmptyList; } set { this.RaiseAndSetIfChanged(ref _socialFeedEmptyList, value); } }

        public ReactiveUI.ReactiveList<Leaderboard> LeaderboardItemSource { get { return _leaderboardItemSource; } set { this.RaiseAndSetIfChanged(ref _leaderboardItemSource, value); } }

        /// <summary>
        /// Follows the same change-only rule, so re-selecting the announcement that is already
        /// current raises nothing.
        /// </summary>
        public MastheadAnnouncementData SelectedMastHeadItem
        {
            get { return _selectedMastHeadItem; }
            set { this.RaiseAndSetIfChanged(ref _selectedMastHeadItem, value); }
        }

        bool _showMastHeadCarouselView = false;

        public bool ShowMastHeadCarouselView { get { return _showMastHeadCarouselView; } set { this.RaiseAndSetIfChanged(ref _showMastHeadCarouselView, value); } }
        public ReactiveUI.ReactiveList<Leaderboard> UserRankEntry { get { return _userRankEntry; } set { this.RaiseAndSetIfChanged(ref _userRankEntry, value); } }

        public bool ShowRankSeparately { get { return _showRankSeparately; } set { this.RaiseAndSetIfChanged(ref _showRankSeparately, value); } }
        /// <summary>
        /// Backed by the attendances field. A bound calendar learns of a new SpecialDate list only
        /// when a different instance is assigned, not when dates are added to the existing one.
        /// </summary>
        public ReactiveUI.ReactiveList<SpecialDate> Attendances
        {
            get
            {
                return attendances;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref attendances, value);
            }
        }
        public string AdminRecoLabel { get { return _adminRecoLabel; } set { this.RaiseAndSetIfChanged(ref _adminRecoLabel, value); } }
        public bool ShouldShowSocialWidget { get { return _shouldShowSocialWidget; } set { this.RaiseAndSetIfChanged(ref _shouldShowSocialWidget, value); } }

        public bool BrowseByCatalogEmptyList { get { return _browseByCatalogEmptyList; } set { this.RaiseAndSetIfChanged(ref _browseByCatalogEmptyList, value); } }

        public AdminWidgetSettings AdminWidgetSettingsModel { get { return _adminWidgetSettings; } set { this.RaiseAndSetIfChanged(ref _adminWidgetSettings, value); } }

        /// <summary>
        /// OnPropertyChanged below is the only code here that invokes this event. The
        /// null-conditional call turns raising into a no-op when nothing is subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public Command MyCommand { protected set; get; }
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #region Commands
        /// <summary>
        /// Each command is null until assigned. Subscribing to or executing one before assignment
        /// throws NullReferenceException.
        /// </summary>
        public ReactiveCommand<Unit, UserInfo> GetUserInfo { protected set; get; }
        public ReactiveCommand<Unit, Model.PaginatedObject<Post>> GetSocialPosts { protected set; get; }

        public ReactiveCommand<Unit, Model.PaginatedObject<UserCalendar>> GetCalendarEvents { protected set; get; }
        public ReactiveCommand<Unit, Model.PaginatedObject<UserInfo>> GetLeaderboard { protected set; get; }
        /// <summary>
        /// The generic arguments are parameter, then result. GetPendingLOList takes a string and
        /// yields one PaginatedObject page of learning objects. The FetchMore commands take an item
        /// and yield a whole list.
        /// </summary>
        public ReactiveCommand<string, Model.PaginatedObject<LearningObject>> GetPendingLOList { protected set; get; }
        public ReactiveCommand<LearningObject, ReactiveUI.ReactiveList<LearningObject>> FetchMoreData { protected set; get; }
        public ReactiveCommand<Recommendation, ReactiveUI.ReactiveList<Recommendation>> FetchMoreReco { protected set; get; }
        public ReactiveCommand<Unit, ReactiveUI.ReactiveList<UserInfo>> FetchMoreRanks { protected set; get; }
        public ReactiveCommand<Unit, ReactiveUI.ReactiveList<UserInfo>> FetchMoreRanksNew { protected set; get; }
        public ReactiveCommand<Unit, Model.PaginatedObject<Model.MastheadAnnouncementData>> GetMastheadAnnouncements { protected set; get; }
        public ReactiveCommand<Unit, UserBadge> GetRecentBadge { protected set; get; }
        public ReactiveCommand<Unit, UserSkill> GetRecentSkill { protected set; get; }
        /// <summary>
        /// Unit in both positions means the command takes no argument and produces no value.
        /// </summary>
        public ReactiveCommand<Unit, Unit> NextSlide { protected set; get; }
        public ReactiveCommand<Unit, Unit> PreviousSlide { protected set; get; }
        public ReactiveCommand<string, Unit> NavigateToProfilePage { protected set; get; }
        public ReactiveCommand<Unit, Unit> ScrollInProfilePage { protected set; get; }
        public ReactiveCommand<Unit, Unit> NavigateToSocialPage { protected set; get; }
        public ReactiveCommand<Unit, Unit> SeeAllLearningCommand { protected set; get; }
        public ReactiveCommand<Unit, Unit> BrowseToCatalogCommand { protected set; get; }
        public ReactiveCommand<Unit, ReactiveList<Count>> GetPendingLOCount { protected set; get; }
        /// <summary>
        /// Takes a list of strings and yields a list of strings. The element type alone does not
        /// require the output to match the input in size.
        /// </summary>
        public ReactiveCommand<List<string>, List<string>> GetDueLOs { protected set; get; }
        public ReactiveCommand<Unit, Unit> RefreshCommand { protected set; get; }
        public ReactiveCommand<Recommendation, Unit> HomeStartButton { protected set; get; }
        public ReactiveCommand<LearningObject, Unit> HomeRVStartButton { protected set; get; }
        public ReactiveCommand<LearningObject, Unit> OpenLO { protected set; get; }
        public ReactiveCommand<Recommendation, Unit> OpenRec { protected set; get; }
        public ReactiveCommand<Catalog, Unit> OpenCatalog { protected set; get; }
        public ReactiveCommand<Post, Unit> OpenPost { protected set; get; }
        public ReactiveCommand<MastheadAnnouncementData, Unit> LearnMoreButton { protected set; get; }
        /// <summary>
        /// The parameter type is PanCardView's ItemSwipedEventArgs, so the swipe event's arguments
        /// reach the command unchanged.
        /// </summary>
        public ReactiveCommand<ItemSwipedEventArgs, Unit> MastHeadItemSwiped { protected set; get; }
        public ReactiveCommand<string, Model.PaginatedObject<LearningObject>> GetRecentlyVisited { protected set; get; }
        public ReactiveCommand<string, Model.PaginatedObject<Recommendation>> GetAdminReco { protected set; get; }
        public ReactiveCommand<string, Model.PaginatedObject<Recommendation>> GetPeerBasedReco { protected set; get; }
        public ReactiveCommand<string, Model.PaginatedObject<Recommendation>> GetSkillBasedReco { protected set; get; }
        public ReactiveCommand<Unit, ReactiveUI.ReactiveList<Catalog>> GetCatalogList { protected set; get; }
        public ReactiveCommand<Unit, Unit> OpenRecentlyVisited { protected set; get; }
        public ReactiveCommand<Unit, Unit> OpenAdminReco { protected set; get; }
        public ReactiveCommand<Unit, Unit> OpenSkillReco { protected set; get; }
        public ReactiveCommand<Unit, Unit> OpenPeerReco { protected set; get; }

        public ReactiveCommand<string, Model.PaginatedObject<Recommendation>> GetHomeRecommendations { protected set; get; }
        public ReactiveCommand<string, Model.PaginatedObject<Recommendation>> GetHomePeerRecommendations { protected set; get; }
        public ReactiveCommand<string, Model.PaginatedObject<Recommendation>> GetHomeAdminRecommendations { protected set; get; }
        public ReactiveCommand<Recommendation, ReactiveUI.ReactiveList<Recommendation>> MoreRecoBasedonSkill { protected set; get; }
        public ReactiveCommand<Recommendation, ReactiveUI.ReactiveList<Recommendation>> MoreRecoBasedonPeer { protected set; get; }
        public ReactiveCommand<Recommendation, ReactiveUI.ReactiveList<Recommendation>> MoreRecoByAdmin { protected set; get; }
        /// <summary>
        /// Yields a Recommendation rather than Unit, so subscribers receive a recommendation object
        /// when enrolment completes.
        /// </summary>
        public ReactiveCommand<Recommendation, Recommendation> EnrollLO { protected set; get; }


        #endregion

        /// <summary>
        /// Null until assigned; the name is used as spelled.
        /// </summary>
        IPlatformServices _platfromServices;
        UserInfo _userObjInfo;
        bool _isLoading;

        /// <summary>
        /// Being readonly, this helper can only be assigned in a constructor. Its Value is the
        /// latest value produced by the observable it wraps.
        /// </summary>
        readonly ObservableAsPropertyHelper<bool> isEmptyState;

        /// <summary>
        /// Both ids are null until an id is stored.
        /// </summary>
        string _lastloid;
        string _lastrecid;
        bool _isListVisible;

        public bool IsLoading
        {
            get { return _isLoading; }
            set { this.RaiseAndSetIfChanged(ref _isLoading, value); }
        }

        /// <summary>
        /// Has no setter, so the flag changes only through the observable behind isEmptyState. That
        /// helper also raises the change notification for IsEmptyState.
        /// </summary>
        public bool IsEmptyState => isEmptyState.Value;
        public bool NoTrainingMsgVisible
        {
            get { return _noTrainingMsgVisible; }
            set { this.RaiseAndSetIfChanged(ref _noTrainingMsgVisible, value); }
        }
        /// <summary>
        /// Replacing the PaginatedObject notifies bindings; mutating fields of the current page
        /// object does not.
        /// </summary>
        public Model.PaginatedObject<LearningObject> PaginatedLO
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
        /// <summary>
        /// Skill, peer and admin recommendation pages live in separate fields, so paging one
        /// section keeps its own page object independent of the others.
        /// </summary>
        public Model.PaginatedObject<Recommendation> PaginatedRecoBasedOnSkill
        {
            get
            {
                return _paginatedRecoBasedOnSkill;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _paginatedRecoBasedOnSkill, value);
            }
        }
        public Model.PaginatedObject<Recommendation> PaginatedRecoBasedOnPeer
        {
            get
            {
                return _paginatedRecoBasedOnPeer;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _paginatedRecoBasedOnPeer, value);
            }
        }
        public Model.PaginatedObject<Recommendation> PaginatedRecoByAdmin
        {
            get
            {
                return _paginatedRecoByAdmin;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _paginatedRecoByAdmin, value);
            }
        }

        public Model.PaginatedObject<Recommendation> PaginatedRec
        {
            get
            {
                return _paginatedRec;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _paginatedRec, value);
            }
        }
        public Model.PaginatedObject<UserInfo> PaginatedLeaderBoard
        {
            get
            {
                return _paginatedLeaderBoard;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _paginatedLeaderBoard, value);
            }
        }

        bool _isRefreshing;
        /// <summary>
        /// Notification happens only on change. Assigning false while the flag is already false
        /// raises nothing, and a refresh indicator bound to it stays on until false is explicitly
        /// assigned after a true.
        /// </summary>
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
        bool _refreshCalendar;
        public bool RefreshCalendar
        {
            get
            {
                return _refreshCalendar;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _refreshCalendar, value);
            }
        }
        Model.PaginatedObject<LearningObject> _paginatedLO;
        Model.PaginatedObject<Recommendation> _paginatedRecoBasedOnSkill;
        Model.PaginatedObject<Recommendation> _paginatedRecoBasedOnPeer;
        Model.PaginatedObject<Recommendation> _paginatedRecoByAdmin;
        Model.PaginatedObject<Recommendation> _paginatedRec;
        Model.PaginatedObject<UserInfo> _paginatedLeaderBoard;

        /// <summary>
        /// These are plain public fields, not properties. Assigning EventListSize, translatedX or
        /// translatedY raises no change notification, so only code that reads them directly sees
        /// new values. translatedX and translatedY start at 0.
        /// </summary>
        public int EventListSize;
        public double translatedX = 0;
        public double translatedY = 0;
        bool _enableCalendarList;
        /// <summary>
        /// EnableCalendarList and EnableEmptyCalendarList are independent flags that both start
        /// false. Nothing here keeps them mutually exclusive, so code that sets one must also set
        /// the other.
        /// </summary>
        public bool EnableCalendarList
        {
            get
            {
                return _enableCalendarList;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _enableCalendarList, value);
            }
        }

        bool _enableEmptyCalendarList;
        public bool EnableEmptyCalendarList
        {
            get
            {
                return _enableEmptyCalendarList;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _enableEmptyCalendarList, value);
            }
        }
        /// <summary>
        /// Starts false, so anything bound to ShowImmersiveLayout stays hidden until it is set
        /// true.
        /// </summary>
        bool _showImmersiveLayout;
        public bool ShowImmersiveLayout
        {
            get
            {
                return _showImmersiveLayout;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _showImmersiveLayout, value);
            }
        }

        /// <summary>
        /// Each recommendation section has its own threshold, and each starts at 0 until assigned.
        /// </summary>
        int _itemThresholdRecoSkill;

        public int ItemTresholdRecoSkill
        {
            get
            {
                return _itemThresholdRecoSkill;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _itemThresholdRecoSkill, value);
            }
        }

        int _itemThresholdRecoPeer;

        public int ItemThresholdRecoPeer
        {
            get
            {
                return _itemThresholdRecoPeer;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _itemThresholdRecoPeer, value);
            }
        }
        int _itemThresholdRecoAdmin;

        public int ItemThresholdRecoAdmin
        {
            get
            {
                return _itemThresholdRecoAdmin;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _itemThresholdRecoAdmin, value);
            }
        }
        string _gamiLevelString;
        /// <summary>
        /// Public fields without notification. _DoughnutSelectedItemCount starts at 0, and changes
        /// to either field are visible only to code that reads them.
        /// </summary>
        public string slice_selected = "";
        public int _DoughnutSelectedItemCount;
        public bool _isRefreshed = false;
        /// <summary>
        /// Defaults to false.
        /// </summary>
        public bool shouldNotRefreshOnAppearing;
        /// <summary>
        /// All empty-list flags start false, so empty-state views bound to them stay hidden until a
        /// load sets a flag.
        /// </summary>
        bool _recoInterestEmptyList = false;
        bool _recoPeerEmptyList = false;
        bool _recoAdminEmptyList = false;
        bool _myLearningEmptyList = false;
        bool _socialFeedEmptyList = false;
        bool _showRankSeparately = false;
        string _adminRecoLabel="";
        bool _shouldShowSocialWidget;
        bool _browseByCatalogEmptyList = false;
        /// <summary>
        /// Starts at 0; it is private, so only members of this class change it.
        /// </summary>
        int alreadyCountedUsers = 0;

        /// <summary>
        /// Public IDisposable handles, one per dashboard section. Releasing whatever each one holds
        /// is up to the code that assigns it, by calling Dispose. Each handle is null until
        /// assigned.
        /// </summary>
        public IDisposable lodisp;
        public IDisposable recSkilllodisp;
        public IDisposable recAdminlodisp;
        public IDisposable recPeerlodisp;
        public IDisposable anndisp;
        public IDisposable caldisp;
        public IDisposable socialdisp;
        public IDisposable leaderboarddisp;
        /// <summary>
        /// Starts false.
        /// </summary>
        bool haveImmersiveDetails;
        /// <summary>
        /// Null until assigned, so reading Item1 through Item4 before assignment throws. The four
        /// flags are reached only by position.
        /// </summary>
        public Tuple<bool, bool, bool, bool> immersiveListDetails;
        public bool alreadyFocused;
        /// <summary>
        /// Defaults to Overview because a fresh enum field holds 0, and Overview is the first
        /// member.
        /// </summary>
        public ImmersiveTab currentTab;
        /// <summary>
        /// Members take values 0 to 4 in declaration order: Overview is 0, AchievementsAndLearning
        /// 1, Events 2, Social 3 and Leaderboard 4. Reordering them changes both these numbers and
        /// the default of currentTab.
        /// </summary>
        public enum ImmersiveTab
        {
            Overview,
            AchievementsAndLearning,
            Events,
            Social,
            Leaderboard

        }
        /// <summary>
        /// A plain field that starts false and raises no notification when changed.
        /// </summary>
        public bool UpdateImmersiveList;


        /// <summary>
        /// Follows the same ownership rule as the other disposable handles above: whoever assigns
        /// it is responsible for disposing it.
        /// </summary>
        public IDisposable catalogdisp;

        private AdminWidgetSettings _adminWidgetSettings = new AdminWidgetSettings();

        private ReactiveList<LearningObject> _dateSelectedItemSource = new ReactiveList<LearningObject>();
        private ReactiveList<Catalog> _catalogItemSource = new ReactiveList<Catalog>();
        private ReactiveList<MastheadAnnouncementData> _mastheadItemSource = new ReactiveList<MastheadAnnouncementData>();
        private ReactiveList<Post> _postListSource = new ReactiveList<Post>();
        private ReactiveList<UserCalendar> _calendarEventsItemSource = new ReactiveList<UserCalendar>();
        private ReactiveList<UserInfo> _userLeaderboard = new ReactiveList<UserInfo>();
        private ReactiveList<Leaderboard> _leaderboardItemSource = new ReactiveList<Leaderboard>();
        private ReactiveList<Leaderboard> _userRankEntry = new ReactiveList<Leaderboard>();
        private ReactiveList<XamForms.Controls.SpecialDate> attendances = new ReactiveList<XamForms.Controls.SpecialDate>();

        private string userId = "";
        private DateTime StartTime = DateTime.Now;

        #region Immersive View parameters

        public string FilterParam = "sort=dueDate&filter.loTypes=course,learningProgram,certification&filter.learnerState=enrolled,started";
        public string immersiveRV_param = "filter.loTypes=course%2ClearningProgram%2Ccertification%2CjobAid&include=enrollment" +
                                                        "%2Cskills.skillLevel.skill&useCache=true&filter.learnerState=enrolled%2Cstarted&sort=-dateEnrolled&page%5Blimit%5D=10&omitDeprecated=true&showLoContentSource=true&filter.ignoreEnhancedLP=false";
        public string immersiveRV_param_withoutcache = "filter.loTypes=course%2ClearningProgram%2Ccertification%2CjobAid&include=enrollment" +
                                                        "%2Cskills.skillLevel.skill&filter.learnerState=enrolled%2Cstarted&sort=-dateEnrolled&page%5Blimit%5D=10&omitDeprecated=true&showLoContentSource=true&filter.ignoreEnhancedLP=false";

        #endregion

        #region Members shared across the page
        /// <summary>
        /// Kept across page instances: where the skills carousel was scrolled to, so the page can
        /// return there, and whether the user filtered the recommendation rows.
        /// </summary>
        public static bool is_filter_applied;
        public static double xScrollPositionOfSkillsCarousel;
        public static double yScrollPositionOfSkillsCarousel;

        /// <summary>
        /// Short names for the data layer, the shared helpers and the account.
        /// </summary>
        DataStore dataStore => DataStore.Instance;
        Helper Helper => Helper.Instance;
        AccountInfo AccountInfo => DataStore.Instance.getAccountInfoIfExistsSync();

        bool _leaderboardVisible;
        public bool LeaderboardVisible { get { return _leaderboardVisible; } set { this.RaiseAndSetIfChanged(ref _leaderboardVisible, value); } }
        public Model.PaginatedObject<UserInfo> Leaderboards { get; set; }
        bool fetchLeaderboardCount;
        Command _getPoints;
        /// <summary>
        /// Recomputes the gamification level text from the user's points.
        /// </summary>
        public Command GetPoints => _getPoints ?? (_getPoints = new Command(UpdateGamificationPoints));
        public DateTime sociallastRefreshTime;
        bool shouldRefreshSocial;

        /// <summary>
        /// What the learning list page opens on when a "see all" of this page is tapped.
        /// </summary>
        public Content_Source Lo_Sources { get; set; }
        public Content_Type Tab_Type { get; set; }
        public bool IsLoadmore { get; set; }
        public bool CanLoadMore { get; set; } = true;
        public string GridToken { get; set; }
        string _recoSkillTitle;
        public string recommendationBasedOnSkillTitle { get { return _recoSkillTitle; } set { this.RaiseAndSetIfChanged(ref _recoSkillTitle, value); } }
        string _recoPeersTitle;
        public string recommendationBasedOnPeersTitle { get { return _recoPeersTitle; } set { this.RaiseAndSetIfChanged(ref _recoPeersTitle, value); } }
        bool _isFilterView;
        public bool IsFilterView { get { return _isFilterView; } set { this.RaiseAndSetIfChanged(ref _isFilterView, value); } }
        List<string> _tabList;
        public List<string> TabList { get { return _tabList; } set { this.RaiseAndSetIfChanged(ref _tabList, value); } }

        /// <summary>
        /// The client's catalog page (the account's), read for the catalog tiles, and the view
        /// that shows it.
        /// </summary>
        public string clientCatalogUrl => AccountInfo?.clientCatalogUrl;
        public WebView mycourses { get; } = new WebView();

        /// <summary>
        /// The mixed list of the home rows (recommendation block, loading row) and the category of
        /// recommendations that block shows.
        /// </summary>
        public ReactiveList<object> ItemSource { get; } = new ReactiveList<object>();
        public ReactiveList<Recommendation> RecommendationSource { get; } = new ReactiveList<Recommendation>();
        public IObservable<Model.PaginatedObject<Recommendation>> RecoDataSource;
        public string catView = "skill_based";
        public string lastFetchedRecoCategory;
        public bool isRecoFilterLoading;
        public bool testCancelLoad;
        public int maxRecords = 10;
        public IDisposable recviewlodisp;
        public bool RecentlyViewedEmptyList { get; set; }
        public bool PopularRecommendationEmptyList { get; set; }
        public bool AdminRecommendationEmptyList { get; set; }
        public bool PeerRecommendationEmptyList { get; set; }
        public bool InterestRecommendationEmptyList { get; set; }
        bool _isRecommendationLoading;
        public bool IsRecommendationLoading { get { return _isRecommendationLoading; } set { this.RaiseAndSetIfChanged(ref _isRecommendationLoading, value); } }
        Task<ReactiveList<Catalog>> CatalogDataSource;
        Task<ReactiveList<LearningObject>> RecentlyViewedDataSource;
        Task<Model.PaginatedObject<Announcement>> AnnouncementsDataSource;
        IDisposable RecoSkillDataSource;
        IDisposable RecoPeerDataSource;
        IDisposable RecoAdminDataSource;

        public ReactiveList<Announcement> Announcements { get; } = new ReactiveList<Announcement>();
        public int CurrentAnnouncementsCount { get; set; }
        bool _isAnnouncementLoading;
        public bool IsAnnouncementLoading { get { return _isAnnouncementLoading; } set { this.RaiseAndSetIfChanged(ref _isAnnouncementLoading, value); } }
        bool _isAnnouncementEmpty;
        public bool IsAnnouncementEmpty { get { return _isAnnouncementEmpty; } set { this.RaiseAndSetIfChanged(ref _isAnnouncementEmpty, value); } }
        public bool IsAnnouncementRead { get; set; }
        public bool IsFirstTimeLoad { get; set; } = true;
        /// <summary>
        /// Milliseconds since the device started, taken when announcements are applied.
        /// </summary>
        public ulong RollTotalTimestamp => (ulong)Environment.TickCount64;

        /// <summary>
        /// The first page of the user's enrolled and started learning, from the server when noCache
        /// is set, from offset on, with limit items a page (10 when limit is 0).
        /// </summary>
        IObservable<Model.PaginatedObject<LearningObject>> GetPendingLOListDetails(bool noCache, int offset, int limit)
        {
            var param = noCache ? immersiveRV_param_withoutcache : immersiveRV_param;
            if (limit > 0)
                param = param.Replace("page%5Blimit%5D=10", "page%5Blimit%5D=" + limit);
            if (offset > 0)
                param += "&page%5Boffset%5D=" + offset;
            return FetchMoreLO(param);
        }

        /// <summary>
        /// Once the user's learning is in, asks for the recommendations built on the user's skills
        /// unless that list already holds some.
        /// </summary>
        void RecommendationBasedOnSkills(Model.PaginatedObject<LearningObject> items)
        {
            if (items?.Data?.Count > 0 && RecoItemSource.Count == 0)
                Observable.Return(GridToken).InvokeCommand(GetHomeRecommendations);
        }

        void RefreshImmersive() => PerformActionOnRefresh();

        /// <summary>
        /// Drops the sections kept in Helper, so the next load of each goes to the server.
        /// </summary>
        void ClearModels() => Helper.Instance.ClearHomePageCache();

        void RefreshAppData()
        {
            ClearModels();
            RefreshImmersive();
        }

        void GetCatalogResults(ReactiveList<Catalog> catalogs) => OnCatalogListLoaded(catalogs);

        void AddToModelRanks(ReactiveList<UserInfo> users) => UpdateRankCount(users);

        void AddToModelRanksNew(ReactiveList<UserInfo> users) => UpdateRankCountNew(users);

        /// <summary>
        /// The leaderboard row of the signed-in user at the rank the server gave.
        /// </summary>
        static Leaderboard RankEntry(UserInfo user) => new Leaderboard { AvatarUrl = user.AvatarUrl, Ranking = user.currentRank + ". ", UserName = user.Name, Points = user.PointsEarned, IsCurrentUser = true };

        /// <summary>
        /// The next page of the recommendation list that details is in, at most count items.
        /// </summary>
        IObservable<ReactiveList<Recommendation>> fetchdetails_loadReco(int count, Recommendation details)
        {
            string list = RecoPeerItemSource.Contains(details) ? Content_List_Type.com_Peer_Reco
                : RecoAdminItemSource.Contains(details) ? Content_List_Type.com_Admin_Reco : (string)Content_List_Type.com_Recommended;
            return NextRecoPage(list, details, count);
        }

        IObservable<ReactiveList<Recommendation>> GetMoreRecoData(Recommendation value, Pagination paging) => NextRecoPage(value.listType, value, paging.take);

        IObservable<ReactiveList<Recommendation>> NextRecoPage(string list, Recommendation last, int max)
        {
            var page = list == Content_List_Type.com_Peer_Reco ? FetchMoreRecoBasedOnPeer(last)
                : list == Content_List_Type.com_Admin_Reco ? FetchMoreRecoByAdmin(last) : FetchMoreRecoBasedOnSkill(last);
            return page.Select(x => x != null && max > 0 && x.Count > max ? new ReactiveList<Recommendation>(x.Take(max)) : x);
        }

        /// <summary>
        /// Number of cards in the list of that type.
        /// </summary>
        int GetCount(string listType)
        {
            if (listType == Content_List_Type.com_Peer_Reco)
                return RecoPeerItemSource.Count;
            if (listType == Content_List_Type.com_Admin_Reco)
                return RecoAdminItemSource.Count;
            if (listType == Content_List_Type.com_Recently_Visited)
                return RecentlyVisitedItemSource.Count;
            return RecoItemSource.Count;
        }

        /// <summary>
        /// Appends a page of recommendations to the list of their type (admin when untyped),
        /// skipping cards already shown.
        /// </summary>
        void AddToModel(ReactiveList<Recommendation> items)
        {
            string list = items.FirstOrDefault()?.listType;
            var target = list == Content_List_Type.com_Peer_Reco ? RecoPeerItemSource
                : list == Content_List_Type.com_Recommended ? RecoItemSource : RecoAdminItemSource;
            target.AddRange(items.Where(x => !target.Contains(x)).ToList());
        }

        /// <summary>
        /// When the recommendation block now shows another category than it last fetched, empties
        /// it and fetches that category.
        /// </summary>
        void CheckCategoryToUpdateAndRefetch()
        {
            if (catView != null && catView != lastFetchedRecoCategory)
            {
                RecommendationSource.Clear();
                RecoDataGetter();
            }
        }

        /// <summary>
        /// Inserts a row into the home rows.
        /// </summary>
        public void Insert(int index, object item) => ItemSource.Insert(index, item);
        #endregion

        public HomeScreenImmersiveViewModel(bool showSkeleton = false)
        {
            RecentlyVisitedItemSource = new ReactiveList<LearningObject>();
            RecoItemSource = new ReactiveList<Recommendation>();
            RecoPeerItemSource = new ReactiveList<Recommendation>();
            RecoAdminItemSource = new ReactiveList<Recommendation>();

            RecoInterestEmptyList = true;
            RecoPeerEmptyList = true;
            RecoAdminEmptyList = true;
            SocialFeedEmptyList = true;
            MyLearningEmptyList = true;
            shouldNotRefreshOnAppearing = false;
            ItemThresholdRecoAdmin = 2;
            ItemThresholdRecoPeer = 2;
            ItemTresholdRecoSkill = 2;

            MyCommand = new Command(() => ((ICommand)RefreshCommand).Execute(null));

            _platfromServices = DependencyService.Get<IPlatformServices>();

            // A selected recommendation that wraps a learning object is resolved against the
            // recently visited list by id. If no match exists, null is passed to
            // HomeRVStartButton.
            this.WhenAnyValue(x => x.RecSelectedItem)
                            .Where(d => d != null)
                            .Where(d => d.learningObject != null)
                            .Subscribe(d =>
                            {
                                HomeRVStartButton.Execute(RecentlyVisitedItemSource.Where(x => x.id == d.learningObject.id).FirstOrDefault());
                            });

            // A recommendation with no learning object goes to the generic start handler instead.
            this.WhenAnyValue(x => x.RecSelectedItem)
                            .Where(d => d != null)
                            .Where(d => d.learningObject == null)
                            .Subscribe(d => { HomeStartButton.Execute(d); });


            // Both subscriptions below run the same command. Any item with an id opens its detail
            // page whether or not it wraps a learning object.
            this.WhenAnyValue(x => x.LoSelectedItem)
                            .Where(x => x != null && x.id != null)
                            .Where(d => d.learningObject != null)
                            .Subscribe(d => OpenLO.Execute(d));

            this.WhenAnyValue(x => x.LoSelectedItem)
                            .Where(x => x != null && x.id != null)
                            .Where(d => d.learningObject == null)
                            .Subscribe(d => OpenLO.Execute(d));



            MoreRecoBasedonSkill = ReactiveCommand.CreateFromObservable((Recommendation details) => //IObservable runs in worker thread.
              {
                  var result = fetchdetails_loadReco(_adminWidgetSettings.MoreInterestsItem, details);

                  return result;
              });

            MoreRecoBasedonSkill.Subscribe((items) =>
            {
                // Only this handler checks for null. The peer and admin handlers below call
                // AddRange and LastOrDefault on items without that check.
                if (items != null)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        RecoItemSource.AddRange(items);

                    });
                    // The empty flag is cleared, and the next page is requested right away using
                    // the last item as the anchor, while AddRange is still queued on the main
                    // thread.
                    RecoInterestEmptyList = false;
                    FetchMoreReco.Execute(items.LastOrDefault());
                    Analytics.TrackEvent("Load_Reco_Skill",
                                                  attributes: new Dictionary<string, string>()
                                                  {
                                                      {GrowthKeys.TYPE, "Recommendation" },
                                                      {GrowthKeys.SUBTYPE, "More_Interests" } }
                                               );
                }

            });

            MoreRecoBasedonPeer = ReactiveCommand.CreateFromObservable((Recommendation details) => //IObservable runs in worker thread.
                {
                    var result = fetchdetails_loadReco(_adminWidgetSettings.MorePopularItem, details);
                    return result;
                });

            MoreRecoBasedonPeer.Subscribe((items) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    RecoPeerItemSource.AddRange(items);
                });

                RecoPeerEmptyList = false;
                FetchMoreReco.Execute(items.LastOrDefault());
                Analytics.TrackEvent("Load_Reco_Skill",
                                              attributes: new Dictionary<string, string>()
                                              {
                                                      {GrowthKeys.TYPE, "Recommendation" },
                                                      {GrowthKeys.SUBTYPE, "More_Popular" } }
                                           );
            });

            MoreRecoByAdmin = ReactiveCommand.CreateFromObservable((Recommendation details) => //IObservable runs in worker thread.
            {
                var result = fetchdetails_loadReco(_adminWidgetSettings.MoreForYouItem, details);

                return result;
            });

            MoreRecoByAdmin.Subscribe((items) =>
            {
                Device.BeginInvokeOnMainThread(() =>
               {
                   RecoAdminItemSource.AddRange(items);
               });

                RecoAdminEmptyList = false;
                FetchMoreReco.Execute(items.LastOrDefault());
                Analytics.TrackEvent("Load_Reco_Skill",
                                                  attributes: new Dictionary<string, string>()
                                                  {
                                                      {GrowthKeys.TYPE, "Recommendation" },
                                                      {GrowthKeys.SUBTYPE, "More_ForYou" } }
                                               );
            });

            DateTime userInfotime = DateTime.Now;
            GetUserInfo = ReactiveCommand.CreateFromObservable(() => //IObservable runs in worker thread.
            {
                // Kept under the key that the rest of the app reads the signed-in user by.
                var cacheIndex = Authorize.Instance.getUserID() + "_user";
                Logger.WriteLine("CACHE_LOAD", "CATALOG", userInfotime.ToString(), (DateTime.Now - userInfotime).TotalSeconds.ToString());
                return dataStore.GetMeUserInfoAsync(null, cacheIndex);
            });
            GetUserInfo.Subscribe(async homedata =>
            {
                if (homedata != null)
                {
                    UserObjInfo = homedata;
                    if (homedata.acl != null && homedata.acl.acl.ViewPointsLeader == false)
                    {
                        userId = homedata.id;
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            // A short delay on the main thread before requesting the leaderboard.
                            await Task.Delay(500);
                            try
                            {
                                var recs = await dataStore.GetLeaderboardAsync(new Pagination(PaginationType.leaderboard, Pagination.FIRST_PAGE));
                                if (recs?.items?.Count > 0)
                                {
                                    // Overwrites the page size with the first-page constant, so
                                    // later paging sizes its requests from that value rather than
                                    // from the server's reply.
                                    recs.pageInfo.take = Pagination.FIRST_PAGE;
                                    Leaderboards = recs;
                                    var currentUser = recs.items.Where(x => x.userId == userId).FirstOrDefault();
                                    // Only a user with a positive rank triggers the widget
                                    // configuration check and the skill recommendations. Otherwise
                                    // the leaderboard is cleared.
                                    if (currentUser?.currentRank > 0)
                                    {
                                        LeaderboardTabWidget leaderboardWidget = new LeaderboardTabWidget();
                                        leaderboardWidget = await dataStore.GetLeaderboardConfigAsync(PaginationType.LeaderboardWidgetsettings);
                                        if (!leaderboardWidget.useAdvancedPolicy)
                                        {
                                            if (!string.IsNullOrEmpty(leaderboardWidget.loRestriction))
                                            {
                                                var reccentries = await dataStore.GetLeaderboardAsync(new Pagination(PaginationType.leaderboardentries, Pagination.FIRST_PAGE, leaderboardWidget.loRestriction));
                                                if (reccentries?.items.Count > 0)
                                                {
                                                    // When restricted entries exist, the number already
                                                    // counted is taken from the local rank list, which
                                                    // keeps FetchMoreRanks from asking for those users
                                                    // again.
                                                    alreadyCountedUsers = _userRankEntry.Count;
                                                }
                                            }
                                        }
                                        GetHomeRecommendations?.Execute(null);
                                    }
                                    else
                                    {
                                        // The count is read from the fetched page, since
                                        // Leaderboards is cleared just before.
                                        Leaderboards = null;
                                        if (currentUser != null && recs.items.Count < 3)
                                        {
                                            currentUser.currentRank = 1;
                                            _userRankEntry.Add(RankEntry(currentUser));
                                        }
                                    }
                                    LeaderboardVisible = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.WriteLine("LEADERBOARD_ERR", "EXCEPTION", ex.Message, ex.StackTrace);
                            }
                        });
                    }

                    //Get Settings for Leaderboard         
                    try
                    {
                        var data = await InstanceParametersList.GetSettings();
                        if (data != null)
                        {
                            // Only the first settings entry is examined, and only if its key
                            // mentions "leaderboard". An empty settings list makes FirstOrDefault
                            // return a default pair whose Key is null.
                            if (data.FirstOrDefault().Key.Contains("leaderboard"))
                            {
                                var leaderboardOptions = JsonConvert.DeserializeObject<LeaderBoardSettings>(data.FirstOrDefault().Value);
                                // Points are fetched only when both the instance setting and the
                                // account's home page option allow them. With only the instance
                                // setting on, the leaderboard is shown without loading points.
                                if (leaderboardOptions.showLeaderboard && AccountInfo?.showPointsOnHomePage == true)
                                {
                                    LeaderboardTabWidget leaderboardWidget = new LeaderboardTabWidget();
                                    leaderboardWidget = await dataStore.GetLeaderboardConfigAsync(PaginationType.LeaderboardWidgetsettings);
                                    GetPoints.Execute(null);
                                }
                                else if (leaderboardOptions.showLeaderboard)
                                {
                                    LeaderboardVisible = true;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.WriteLine("EXCEPTION_GET_LEADERBOARD", "GETLEADERBOARD", e.Message, e.StackTrace);
                    }

                }
            });

            ///Fetch social posts
            DateTime socialtime = DateTime.Now;
            GetSocialPosts = ReactiveCommand.CreateFromObservable<PaginatedObject<Post>>(() => //IObservable runs in worker thread.
            {
                logger.Info("CatalogViewModel." + "GetSocialPosts Executed");
                var cacheIndex = dataStore.GetAbsoluteUrl("feed?sort=-dateCreated&page%5Blimit%5D=10&page%5Boffset%5D=0&filter.targetTypes=course%2CchannelWithCustomField&include=author%2CcheckLike%2CvisibilityGroups.group");
                Logger.WriteLine("CACHE_LOAD", "SOCIAL", socialtime.ToString(), (DateTime.Now - socialtime).TotalSeconds.ToString());
                return dataStore.GetPostsAsync(null, cacheIndex);
            });

            GetSocialPosts.Subscribe(posts =>
            {
                try
                {
                    if (posts != null && posts.items != null)
                    {
                        _postListSource.Clear();
                        _postListSource.AddRange(posts.items);
                        // If a stored leaderboard tracker exists, its social post count is updated
                        // to the number of posts just loaded and written back.
                        CacheData store = App.Database.GetData("Leaderboard_Tracker");
                        if (store != null)
                        {
                            Leaderboard leaderboard = JsonConvert.DeserializeObject<Leaderboard>(store.value);
                            leaderboard.social.postcount = _postListSource?.Count ?? 0;
                            store.value = JsonConvert.SerializeObject(leaderboard);
                            App.Database.InsertUpdateData(store);
                        }
                        this.sociallastRefreshTime = DateTime.Now;
                    }
                }
                catch (Exception e)
                {
                    Logger.WriteLine("EXCEPTION_GET_POSTS", "GETPOSTS", e.Message, e.StackTrace);
                }
                finally
                {
                    // Clears the refresh flag whether the load succeeded or threw, so a failed
                    // fetch is not retried automatically on every appearance.
                    shouldRefreshSocial = false;
                }


            });

            ///Fetch Learner Calendar Events
            DateTime calendarTime = DateTime.Now;
            GetCalendarEvents = ReactiveCommand.CreateFromObservable<PaginatedObject<UserCalendar>>(() => //IObservable runs in worker thread.
            {
                logger.Info("CatalogViewModel." + "GetCalendarEvents Executed");
                var cacheIndex = dataStore.GetAbsoluteUrl("learner/calendarEvents?page%5Boffset%5D=0&filter.fromDate=" + DateTime.UtcNow.Year + "-" + DateTime.UtcNow.Month + "&filter.toDate=" + DateTime.UtcNow.Year + "-" + DateTime.UtcNow.Month + "&showCanceled=false");
                Logger.WriteLine("CACHE_LOAD", "CALENDAR", calendarTime.ToString(), (DateTime.Now - calendarTime).TotalSeconds.ToString());
                return dataStore.GetCalendarEventsAsync(null, cacheIndex);
            });

            GetCalendarEvents.Subscribe(events =>
            {
                try
                {
                    if (events != null && events.items != null)
                    {
                        _calendarEventsItemSource.Clear();
                        foreach (var ev in events.items)
                        {
                            // Keeps only events that are still ahead: those due after now, or
                            // those whose endTime is later than the current tick count. Past
                            // events are dropped before the calendar markers are built.
                            if (ev.dueDate > DateTime.Now || (ev.endTime != null && ev.endTime > DateTime.Now.Ticks))
                            {
                                _calendarEventsItemSource.Add(ev);
                            }
                        }
                    }
                    // The markers are rebuilt from scratch on every load so stale dates don't
                    // build up. This runs even when the response was null, in which case the
                    // previous event list is reused.
                    if (attendances.Any())
                        attendances.Clear();
                    //Converting Calendar UserCalendar items to SpecialDate.
                    foreach (var item in _calendarEventsItemSource)
                    {
                        SpecialDate special = new SpecialDate(item.dueDate);
                        attendances.Add(special);
                    }
                    // Today is always added as a marker, even when there are no events, so the
                    // calendar never shows an empty set.
                    attendances.Add(new SpecialDate(DateTime.Now));
                }
                catch (Exception e)
                {
                    Logger.WriteLine("EXCEPTION_GET_CALENDAR_EVENTS", "GET_CALENDAR_EVENTS", e.Message, e.StackTrace);
                }
            });


            DateTime leaderboardtime = DateTime.Now;
            GetLeaderboard = ReactiveCommand.CreateFromObservable(() =>
            {
                alreadyCountedUsers = 0;
                var orderby = Pagination.FIRST_PAGE;
                var url = dataStore.GetAbsoluteUrl("leaderboard?filter.leaderboardTypes=points&filter.users=all&page%5Blimit%5D=20&page%5Boffset%5D=0");
                Logger.WriteLine("CACHE_LOAD", "LEADERBOARD", leaderboardtime.ToString(), (DateTime.Now - leaderboardtime).TotalSeconds.ToString());
                return dataStore.GetLeaderboardAsync(new Pagination(PaginationType.leaderboard, Pagination.FIRST_PAGE), starttime: leaderboardtime, Absurl: url);
            });


            GetLeaderboard.Subscribe(rec =>
            {
                if (rec?.items?.Count > 0)
                {
                    rec.pageInfo.take = Pagination.FIRST_PAGE;
                    Leaderboards = rec;
                    CreateLeaderboardResetHandler(rec)(Unit.Default);
                    var currentUser = rec.items.Where(x => x.userId == userId).FirstOrDefault();
                    // The current user is added as a separate rank entry when they fall outside
                    // the top three, or when fewer than three leaderboard items are shown. In the
                    // second case the rank is forced to 1.
                    if (currentUser != null &&
                        ((currentUser.currentRank > 3)
                        || _leaderboardItemSource.Count < 3))
                    {
                        if (_leaderboardItemSource.Count < 3)
                        {
                            currentUser.currentRank = 1;
                        }
                        _userRankEntry.Add(RankEntry(currentUser));
                        alreadyCountedUsers++;
                    }
                    fetchLeaderboardCount = true;
                    LeaderboardVisible = true;
                }
                else if (_leaderboardItemSource.Count == 0)
                {
                    LeaderboardVisible = false;
                }
            });


            /* MastHead Announcements */
            DateTime mastheadTime = DateTime.Now;
            GetMastheadAnnouncements = ReactiveCommand.CreateFromObservable(() =>
            {
                logger.Info("MastheadAnnouncements." + "GetMastheadAnnouncements Executed");
                var cacheIndex = dataStore.GetAbsoluteUrl("learner/activity?sort=-dateCreated&filter.deleted=false&filter.verbs=AnnouncementMasthead&include=sourceObject,target");
                Logger.WriteLine("CACHE_LOAD", "MASTHEAD", mastheadTime.ToString(), (DateTime.Now - mastheadTime).TotalSeconds.ToString());
                return dataStore.GetMastheadAnnouncementsAsync(null, cacheIndex);
            });

            // Subscribe to get results when executed  
            GetMastheadAnnouncements.Subscribe(anns =>
            {
                _mastheadItemSource.Clear();

                if (anns != null && anns.items != null)
                {
                    _mastheadItemSource.AddRange(anns.items);
                }
            });

            // Catch any exceptions on the background thread 
            GetMastheadAnnouncements.ThrownExceptions.Subscribe(async ex =>
            {
                await UserDialogs.Instance.AlertAsync(ex.Message);
            });

            NavigateToSocialPage = ReactiveCommand.Create(() =>
            {
                try
                {
                    MessagingCenter.Send(Application.Current as App, CaptivatePrime.App.GO_TO_SOCIALSCREEN);
                    Analytics.TrackEvent("UnifiedSocialShareScreen", new Dictionary<string, string>
                       {
                           { GrowthKeys.ACTION , "OpenSocialPageFromCarousel" }
                       });
                }
                catch (Exception e)
                {
                    Logger.WriteLine("ERROR_IN_NAVIGATETOSOCIALPAGE", "COMMAND", e.Message, e.StackTrace);
                }

            });

            SeeAllLearningCommand = ReactiveCommand.Create(() =>
            {
                try
                {
                    MessagingCenter.Send(Application.Current as App, CaptivatePrime.App.OPEN_LEARNING_LIST);
                }
                catch (Exception e)
                {
                    Logger.WriteLine("ERROR_IN_SEEALLLEARNING", "COMMAND", e.Message, e.StackTrace);
                }
            });

            BrowseToCatalogCommand = ReactiveCommand.Create(() =>
            {
                try
                {
                    MessagingCenter.Send(Application.Current as App, CaptivatePrime.App.OPEN_CATALOG_SCREEN);
                }
                catch (Exception e)
                {
                    Logger.WriteLine("ERROR_IN_BROWSETOCATALOG", "COMMAND", e.Message, e.StackTrace);
                }
            });

            GetPendingLOList = ReactiveCommand.CreateFromObservable((string index) => //IObservable runs in worker thread.
            {
                logger.Info("HomeScreenImmersiveViewModel." + "GetPendingLOList Executed");
                var results = GetPendingLOListDetails(false, 0, 0);

                return results;
            });

            // Two subscriptions share this command. This one fills the recently visited list with
            // local content only and marks each item as mandatory. The other builds skill
            // recommendations from the same result.
            GetPendingLOList.Where(items => items != null).Subscribe(items =>
            {
                try
                {
                    if (items == null)
                    {
                        return;
                    }

                    // The channel title is computed but not used after this point.
                    string title = null;
                    if (items.includedData != null && items.includedData.references != null && items.includedData.references.channels != null)
                    {
                        title = Resources.Strings.ChannelBasedOnYourInterest + items.includedData.references.channels.name;
                    }
                    Device.BeginInvokeOnMainThread(() => //Original Item Source
                    {
                        // Each load is the first page (the home loads it again on every
                        // appearance), so it takes the place of what the list holds.
                        RecentlyVisitedItemSource.Clear();
                        RecentlyVisitedItemSource.AddRange(items.items
                        .Where(x => x.contentSource == CaptivatePrime.Model.Content_Source.localcontent_lo)
                        .Select(x => { x.IsMandatory = true; return x; }).ToList());
                        MyLearningEmptyList = false;
                    });

                }
                catch (Exception e)
                {
                    Logger.WriteLine("EXCEPTION_GET_PENDING_LO_LIST", "GET_PENDING_LO_LIST", e.Message, e.StackTrace);
                }
            });

            GetPendingLOList.Where(items => items != null).Subscribe(items =>
            {
                try
                {
                    if (items == null)
                    {
                        return;
                    }
                    Device.BeginInvokeOnMainThread(() => { RecommendationBasedOnSkills(items); });

                }
                catch (Exception e)
                {
                    Logger.WriteLine("EXCEPTION_GET_PENDING_LO_LIST", "GET_PENDING_LO_LIST", e.Message, e.StackTrace);
                }
            });

            // The my-learning spinner that FetchMoreLO starts stops when the page arrives.
            GetPendingLOList.Subscribe(PerformActionOnReceivingDataLO);

            RefreshCommand = ReactiveCommand.Create(() =>
            {
                logger.Info("HomeScreenImmersiveViewModel." + "RefreshCommand Executed");
                try
                {
                    // The immersive data is refreshed first and the models are cleared afterwards.
                    // If either step throws, IsBusy is reset so the spinner does not stick.
                    RefreshImmersive();
                    ClearModels();
                }
                catch (Exception e)
                {
                    Logger.WriteLine("ERROR_IN_REFRESH", "COMMAND", e.Message, e.StackTrace);
                    Analytics.TrackEvent("Refresh_FAILURE", new Dictionary<string, string> { { "REFRESH_HOME", e.Message } });
                    IsBusy = false;
                }
            });

						HomeStartButton = ReactiveCommand.Create((Recommendation recommendation) =>
							{
								try
								{
									// Only the learning object is copied into a new
									// recommendation, so list type and other fields are not sent
									// to the review page.
									Recommendation recommendation1 = new Recommendation() { learningObject = recommendation.learningObject };
									MessagingCenter.Send(Application.Current as App, App.REVIEW_PAGE, recommendation1);
									Analytics.TrackEvent("Event_02_Recommendation_" + recommendation.learningObject?.title, new Dictionary<string, string>
                    {
                        { GrowthKeys.LO_TYPE , recommendation.learningObject?.loType},
                        { GrowthKeys.ACTION , "Home_Start"}
                    });
								}
								catch (Exception e)
								{
									// A failure is reported as a null recommendation. If
									// recommendation itself is null, building this event throws
									// inside the catch block.
									Logger.WriteLine("ERROR_IN_STARTBUTTON", "COMMAND", e.Message, e.StackTrace);
                    Analytics.TrackEvent("Event_02_Recommendation_RECO_NULL", new Dictionary<string, string>
                    {
                        { GrowthKeys.LO_TYPE , recommendation.learningObject?.loType},
                        { GrowthKeys.ACTION , "Home_Start"}
                    });
								}
							});

            HomeRVStartButton = ReactiveCommand.Create((LearningObject learningObject) =>
            {
                try
                {
                    Recommendation recommendation1 = new Recommendation() { learningObject = learningObject, listType = Content_List_Type.com_Recently_Visited };
                    MessagingCenter.Send(Application.Current as App, App.REVIEW_PAGE, recommendation1);
                    Analytics.TrackEvent("Event_02_Recommendation_" + learningObject.title, new Dictionary<string, string>
                    {
                        { GrowthKeys.LO_TYPE ,  learningObject.loType},
                        { GrowthKeys.ACTION , "Home_Start"}
                    });
                }
                catch (Exception e)
                {
                    Logger.WriteLine("ERROR_IN_STARTBUTTON", "COMMAND", e.Message, e.StackTrace);
                }
            });

            OpenRec = ReactiveCommand.Create((Recommendation reco) =>
            {
                try
                {
                    MessagingCenter.Send(Application.Current as App, App.OPEN_LO_DETAIL_PAGE, reco.learningObject);
                    Analytics.TrackEvent("Event_02_RecommendationCard_" + reco.learningObject.title, new Dictionary<string, string>
                        {
                            { GrowthKeys.LO_TYPE , reco.learningObject.loType},
                            { GrowthKeys.SOURCE , reco.@ref}
                        });
                }
                catch (Exception e)
                {
                    Logger.WriteLine("ERROR_IN_OPENLODETAIL", "COMMAND", e.Message, e.StackTrace);
                }
            });

            OpenLO = ReactiveCommand.Create((LearningObject lo) =>
            {
                try
                {
                    MessagingCenter.Send(Application.Current as App, App.OPEN_LO_DETAIL_PAGE, lo);
                    Analytics.TrackEvent("Event_02_RecentlyVisited_" + lo.title, new Dictionary<string, string>
                        {
                            { GrowthKeys.LO_TYPE , lo.loType },
                            { GrowthKeys.EVENT , "Home Immersive" }
                        });
                }
                catch (Exception e)
                {
                    Logger.WriteLine("ERROR_IN_OPENLODETAIL", "COMMAND", e.Message, e.StackTrace);
                }
            });

            OpenCatalog = ReactiveCommand.Create((Catalog catalog) =>
            {
                MessagingCenter.Send(Application.Current as App, App.GO_TO_CATALOGDETAILS, catalog);
                Analytics.TrackEvent("Event_02_CatalogCard_" + catalog.name, new Dictionary<string, string>
                    {
                        { GrowthKeys.EVENT , "Home Immersive" }
                    });
            });

            OpenPost = ReactiveCommand.Create((Post Post) =>
            {
                try
                {
                    MessagingCenter.Send(Application.Current as App, App.GO_TO_SOCIALPOST, Post);
                    Analytics.TrackEvent("Event_06_UnifiedSocialPost PostCarouselPost", new Dictionary<string, string>
                    {
                        { GrowthKeys.USERID , Post.author.userId },
                        { GrowthKeys.OBJECTID , Post.objectId },
                        { GrowthKeys.TYPE , Post.verb },
                        { GrowthKeys.TARGET_ID , Post.target.targetId },
                        { GrowthKeys.TARGET_TYPE , Post.target.targetType }
                    });
                }
                catch (Exception e)
                {
                    Logger.WriteLine("ERROR_IN_HOMESCREEN_SOCIALPOSTS", "COMMAND", e.Message, e.StackTrace);
                }
            });

            LearnMoreButton = ReactiveCommand.Create((MastheadAnnouncementData mastheadAnnouncementData) =>
            {
                try
                {
                    // A target id routes to catalog details or to a web view, depending on the URL
                    // pages setting, and only while online. Without a target id, the plain text
                    // body is shown.
                    if (mastheadAnnouncementData.targetId != null)
                    {
                        if (!CaptivatePrime.App.AppDefinedSettings.URLPages)
                        {
                            if (DataGateway.IsConnected())
                            { //Take to catalog details
                                MessagingCenter.Send(Application.Current as App, CaptivatePrime.App.GO_TO_CATALOGDETAILS, mastheadAnnouncementData.targetId);
                            }
                            else
                            {
                                //Do nothing
                            }
                        }
                        else
                        {
                            if (DataGateway.IsConnected())
                            { //Take to webview
                                MessagingCenter.Send(Application.Current as App, App.TAPPED_ON_MASTHEAD_ANNOUNCEMENT, mastheadAnnouncementData.targetId);
                            }
                            else
                            {
                                //Do nothing
                            }
                        }
                    }
                    else
                    {
                        MessagingCenter.Send(Application.Current as App, App.TAPPED_ON_MASTHEAD_ANNOUNCEMENT_PLAINTEXT, mastheadAnnouncementData.plainTextBody);
                    }

                }
                catch (Exception e)
                {
                    Logger.WriteLine("ERROR_IN_LEARNMOREBUTTON", "COMMAND", e.Message, e.StackTrace);
                }
            });

            MastHeadItemSwiped = ReactiveCommand.Create((ItemSwipedEventArgs _) =>
            {
                MessagingCenter.Send(Application.Current as App, App.RESET_MASTHEAD_TIMER);
            });
            OpenRecentlyVisited = ReactiveCommand.Create(() =>
            {
                try
                {
                    Lo_Sources = Content_Source.localcontent_lo;
                    Tab_Type = Content_Type.com_Recently_Visited;
                    MessagingCenter.Send(Application.Current as App, App.OPEN_LEARNING_LIST, new Recommendation() { listType = Content_List_Type.com_Recently_Visited });
                    // The learning list message is sent twice, first with a recently visited
                    // recommendation and then with no payload.
                    MessagingCenter.Send(Application.Current as App, CaptivatePrime.App.OPEN_LEARNING_LIST);
                }
                catch (System.Exception e)
                {
                    Logger.WriteLine("EXCEPTION_IN_GOT_TO_LEARNINGOBJECTS", "MY_LEARNING_COMMAND", e.Message, e.StackTrace);
                }
            });

            OpenAdminReco = ReactiveCommand.Create(() =>
            {
                try
                {
                    Content_List_Type custom_header_name = Content_List_Type.com_Admin_Reco;
                    Lo_Sources = Content_Source.learningcontent_override;
                    Tab_Type = Content_Type.com_AdminList;
                    IsLoadmore = false;
                    // The list opens with paging size checks off and no preloaded items, so the
                    // next screen fetches its own data. The same setup is used for peer and skill
                    // lists.
                    Recommendation recommendation = new Recommendation() { listType = custom_header_name, items = new List<Recommendation>(), learningObject = null, checkPageSize = false };

                    MessagingCenter.Send(Application.Current as App, App.OPEN_LEARNING_LIST, recommendation);
                }
                catch (System.Exception e)
                {
                    Logger.WriteLine("EXCEPTION_IN_GOT_TO_MORE_RECO_FROM_REC_ADMIN", "ADMIN_COMMAND", e.Message, e.StackTrace);
                }

            });

            OpenPeerReco = ReactiveCommand.Create(() =>
            {
                try
                {
                    Content_List_Type custom_header_name = Content_List_Type.com_Peer_Reco;
                    Lo_Sources = Content_Source.learningcontent_override;
                    Tab_Type = Content_Type.com_PeerList;
                    IsLoadmore = false;
                    Recommendation recommendation = new Recommendation() { listType = custom_header_name, items = new List<Recommendation>(), learningObject = null, checkPageSize = false };
                    MessagingCenter.Send(Application.Current as App, App.OPEN_LEARNING_LIST, recommendation);
                }
                catch (System.Exception e)
                {
                    Logger.WriteLine("EXCEPTION_IN_GOT_TO_MORE_RECO_FROM_REC_PEER", "PEER_COMMAND", e.Message, e.StackTrace);
                }
            });

            OpenSkillReco = ReactiveCommand.Create(() =>
            {
                try
                {
                    Content_List_Type custom_header_name = Content_List_Type.com_Recommended;
                    Lo_Sources = Content_Source.learningcontent_override;
                    Tab_Type = Content_Type.com_SkillsList;
                    IsLoadmore = false;
                    Recommendation recommendation = new Recommendation() { listType = custom_header_name, items = new List<Recommendation>(), learningObject = null, checkPageSize = false };
                    MessagingCenter.Send(Application.Current as App, App.OPEN_LEARNING_LIST, recommendation);
                }
                catch (System.Exception e)
                {
                    Logger.WriteLine("EXCEPTION_IN_GOT_TO_SEE_ALL_FROM_REC_SKILLS", "RECO_SKILL COMMAND", e.Message, e.StackTrace);
                }

            });

            DateTime catalogtime = DateTime.Now;
            GetCatalogList = ReactiveCommand.CreateFromTask(async () => //Renderthread.
            {
                // Clears the source before the catalog page is loaded.
                mycourses.Source = "";
                logger.Info("HomeScreenImmersiveViewModel." + "GetCatalogList Subscribed");

                try
                {
                    HtmlWeb web = new HtmlWeb();
                    HtmlDocument document = await web.LoadFromWebAsync(clientCatalogUrl);
                    if (document == null)
                    {
                        // With no document, the current catalog list is returned unchanged.
                        return _catalogItemSource;
                    }

                    var mediaNodes = document.DocumentNode.SelectNodes("//cp-clk[@class=\"cardCategory nope\"]");

                    var rows = document.DocumentNode.SelectNodes("//table[@class=\"box\"]/tr");

                    var nodes = document.DocumentNode.SelectNodes("//table[@class=\"box\"]");
                    var NodesProcessed = new List<Catalog>();
                    var AllItems = new ReactiveList<Catalog>();


                    if (nodes != null)
                    {
                        foreach (var node in nodes)
                        {
                            // Each table starts as a placeholder "no catalogs" card with the
                            // pathway image, and is then filled from whichever labelled rows it
                            // contains.
                            Catalog current_catalog = new Catalog() { image = "ic_pathwayplans.png", name = Resources.Strings.NoCatalogsFound };
                            string catalog_type = "path";
                            var ResultDataTable = node?.SelectNodes("tbody/tr/td");
                            // SelectNodes returns null when a table has no matching cells; such a
                            // table keeps the placeholder card.
                            foreach (var sub_node in ResultDataTable ?? Enumerable.Empty<HtmlNode>())
                            {
                                var key_node = sub_node?.SelectSingleNode("div/dl/dt");
                                string key = key_node?.InnerText;
                                if (key == "Category Name:")
                                {
                                    var value = sub_node?.SelectSingleNode("div/dl/dd/ul/li");
                                    current_catalog.categoryName = value?.InnerText;
                                }
                                else if (key == "Category Type:")
                                {
                                    var value = sub_node?.SelectSingleNode("div/dl/dd");
                                    // Collapses repeated spaces and line breaks, splits on spaces
                                    // and keeps the first token that contains a letter. An empty
                                    // result becomes "".
                                    var valuesExtracted = value.InnerText?.Replace("  ", " ")?.Replace("  ", " ").Replace("\r", "").Replace("\n", "").Split(' ').Where(x => x.ToString().Any(y => Char.IsLetter(y))).FirstOrDefault() ?? "";
                                    // The first character of that token picks the icon: P for
                                    // pathway, C and L for learning programs, anything else for
                                    // courses. An empty token gives '\0', not "path".
                                    catalog_type = valuesExtracted?.FirstOrDefault().ToString() ?? "path";
                                    current_catalog.itemCount = valuesExtracted;
                                    if (catalog_type == "P")//PathwayPlan
                                    {
                                        current_catalog.image = "ic_pathwayplans.png";
                                    }
                                    else if (catalog_type == "C")//Channel
                                    {
                                        current_catalog.image = "ic_learningprograms.png";
                                    }
                                    else if (catalog_type == "L")
                                    {
                                        current_catalog.image = "ic_learningprograms.png";
                                    }
                                    else//Course
                                    {
                                        current_catalog.image = "ic_courses.png";
                                    }
                                }
                                else if (key == "Description:")
                                {
                                    var value = sub_node?.SelectSingleNode("div/dl/dd");
                                    current_catalog.description = value?.InnerText;
                                }
                                else if (key == "Catalog Metric value1:")//opencount
                                {
                                    var value = sub_node?.SelectSingleNode("div/dl/dd");
                                    current_catalog.openCount = value?.InnerText;
                                }
                                else if (key == "Catalog ID:")
                                {
                                    var value = sub_node?.SelectSingleNode("div/dl/dd");
                                    current_catalog.id = value?.InnerText;
                                }
                                else if (key == "Catalog Name:")
                                {
                                    var value = sub_node?.SelectSingleNode("div/dl/dd/ul/li");
                                    current_catalog.name = value?.InnerText;
                                    current_catalog.heading = value?.InnerText;
                                }
                                else if (key == "Catalog Type:")
                                {
                                    var value = sub_node?.SelectSingleNode("div/dl/dd");
                                    // A catalog type of "3" marks a channel.
                                    current_catalog.isChannel = value?.InnerText == "3";
                                }
                                else if (key == "View Preview:")
                                {
                                    var value = sub_node?.SelectSingleNode("div/dl/dd");
                                    current_catalog.previewPermission = value?.InnerText;
                                }
                                else if (key == "Mandatory:")
                                {
                                    var value = sub_node?.SelectSingleNode("div/dl/dd/font");
                                    current_catalog.isMandatory = value?.InnerText?.Trim() == "True";
                                }
                                else
                                {
                                    // Any unrecognised key resets the image to the pathway icon,
                                    // overriding any icon set earlier from the category type.
                                    current_catalog.image = "ic_pathwayplans.png";
                                }
                            }
                            AllItems.Add(current_catalog);
                        }
                    }
                    // Results are handed to GetCatalogResults. The command still returns
                    // _catalogItemSource, which the subscriber then assigns back to itself.
                    GetCatalogResults(AllItems);
                }
                catch (Exception e)
                {
                    Logger.WriteLine("UNABLE_TO_DOWNLOAD", "HOME_IMMERSIVE", clientCatalogUrl, e.Message);
                }
                Logger.WriteLine("CACHE_LOAD", "CATALOG", catalogtime.ToString(), (DateTime.Now - catalogtime).TotalSeconds.ToString());
                return _catalogItemSource;
            });

            GetCatalogList.ThrownExceptions.Subscribe(async ex =>
            {
                await UserDialogs.Instance.AlertAsync(ex.Message);
            });

            GetCatalogList.Subscribe((items) =>
            {
                if (items != null)
                {
                    _catalogItemSource = items;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        IsFilterView = _catalogItemSource.Count > 0;
                    });
                }
            });

            EnrollLO = ReactiveCommand.CreateFromTask(async (Recommendation recommendation) =>
            {
                try
                {
                    // The chosen pathway is always stored, even when it is null, before any
                    // enrolment is attempted.
                    await App.Database.InsertUpdateDataAsync(new CacheData() { key = "pathway_selected", value = JsonConvert.SerializeObject(recommendation?.pathwayPlan) });
                    if (recommendation?.pathwayPlan != null)
                        Analytics.TrackEvent("PathwayEnroll", new Dictionary<string, string>
                        {
                            { GrowthKeys.ID , recommendation?.learningObject?.id },
                            { GrowthKeys.TITLE , recommendation?.learningObject?.title },
                            { GrowthKeys.MEMBERSHIP_CATEGORY , recommendation?.learningObject?.previewPermission }
                        });
                    // A pathway with learning paths is enrolled as a plan. Otherwise a single
                    // learning object is enrolled.
                    if (recommendation?.pathwayPlan?.learningPaths != null && recommendation?.pathwayPlan?.learningPaths?.Count > 0)
                    {
                        string key = System.Guid.NewGuid().ToString("N");
                        var pathway = await dataStore.EnrollObject(recommendation.pathwayPlan).ConfigureAwait(false);
                        if (pathway != null)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                MessagingCenter.Send(Application.Current as App, App.OPEN_CUSTOM_PLANS, pathway);
                            });
                        }
                    }
                    else if (recommendation?.learningObject != null)
                    {
                        // For pathway list types the pathway id is enrolled, so pathwayPlan must
                        // not be null there. Otherwise the learning object id is used.
                        if (await dataStore.EnrollCatalogLO(llist: new List<string>() { (recommendation.listType == Content_List_Type.PathwayList.ToString() || recommendation.listType == "CustomPathway" ? recommendation.pathwayPlan.id : recommendation.learningObject.id) }, isCat: false, solo: (recommendation.listType == Content_List_Type.PathwayList.ToString() || recommendation.listType == "CustomPathway" ? recommendation.pathwayPlan.id : recommendation.learningObject.id)).ConfigureAwait(false))
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                MessagingCenter.Send(Application.Current as App, App.OPEN_ENROLL_ALERT, (recommendation.listType == Content_List_Type.PathwayList.ToString() || recommendation.listType == "CustomPathway" ? (recommendation.pathwayPlan.learningPathId) : (recommendation.learningObject.previewPermission == null ? "" : recommendation.learningObject.previewPermission)));
                            });

                            Analytics.TrackEvent("Enroll_Finished_" + recommendation.learningObject.id, new Dictionary<string, string>
                            {
                                { GrowthKeys.TYPE , recommendation.learningObject.loType },
                                { GrowthKeys.TARGET_ID , recommendation.learningObject.targetId },
                            });
                            // The short delay on the main thread runs before app data is reloaded
                            // and the pathway or catalog screens are told to refresh.
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await Task.Delay(100);
                                RefreshAppData();
                                if (recommendation.listType == Content_List_Type.PathwayList.ToString())
                                {
                                    MessagingCenter.Send(Application.Current as App, App.RELOAD_PATHWAYS);
                                }
                                else
                                {
                                    MessagingCenter.Send(Application.Current as App, App.RELOAD_CATALOGDETAILS);
                                }
                            });
                        }
                    }
                    return recommendation;
                }
                catch (Exception e)
                {
                    Logger.WriteLine("EXCEPTION_IN_ENROLL_LO", "ENROLL_LO", e.Message, e.StackTrace);

                    await UserDialogs.Instance.AlertAsync(e.Message);
                    return recommendation;
                }
            });

            DateTime recoskilltime = DateTime.Now;
            GetHomeRecommendations = ReactiveCommand.CreateFromObservable((string index) =>
            {
                StartTime = DateTime.Now;
                GridToken = index;
                logger.Info("HomeScreenImmersiveViewModel." + "GetHomeRecommendations Executed");
                var cacheIndex = dataStore.GetAbsoluteUrl("recommended/learningObjects?filter.recommendationType=Skill&page%5Blimit%5D=" + _adminWidgetSettings.SkillsItem + "&page%5Boffset%5D=0");
                Logger.WriteLine("CACHE_LOAD", "RECO_SKILL", recoskilltime.ToString(), (DateTime.Now - recoskilltime).TotalSeconds.ToString());
                return dataStore.GetHomeRecommendationsAsync(new CaptivatePrime.Services.Pagination(Services.PaginationType.home) { stringToken = "&page%5Boffset%5D=" }, cacheIndex);
            });

            GetHomeRecommendations.Subscribe((results) =>
            {
                if (results != null)
                {
                    if (results.pageInfo != null)
                    {
                        if (results.includedData != null && results.includedData.references != null && results.includedData.references.skills != null)
                        {
                            string title = Resources.Strings.SkillBasedOnYourInterest;
                            foreach (var item in results.includedData.references.skills)
                            {
                                title += item.name + ", ";
                            }
                            // Trims the trailing ", " left after the last skill. For example,
                            // skills A and B give "<prefix>A, B". An empty skill list leaves the
                            // prefix as it is.
                            if (results.includedData.references.skills.Count > 0)
                            {
                                title = title.Substring(0, title.Length - 2);
                            }
                            recommendationBasedOnSkillTitle = title;
                        }
                        // Records the admin-configured page size, so paging continues in steps of
                        // the skill widget size.
                        results.pageInfo.take = _adminWidgetSettings.SkillsItem;
                    }

                    // Replaces the list only when a result arrives. A null result leaves the
                    // previous recommendations on screen.
                    if (RecoItemSource.Any())
                        RecoItemSource.Clear();

                    RecoItemSource.AddRange(results.items);
                }
            });

            DateTime recopeertime = DateTime.Now;
            GetHomePeerRecommendations = ReactiveCommand.CreateFromObservable((string index) =>
            {
                StartTime = DateTime.Now;
                logger.Info("HomeScreenImmersiveViewModel." + "GetHomePeerRecommendations Executed");
                var cacheIndex = dataStore.GetAbsoluteUrl("recommended/learningObjects?filter.recommendationType=Popular&page%5Blimit%5D=" + _adminWidgetSettings.PopularItem + "&page%5Boffset%5D=0");
                Logger.WriteLine("CACHE_LOAD", "RECO_PEER", recopeertime.ToString(), (DateTime.Now - recopeertime).TotalSeconds.ToString());
                return dataStore.GetHomePeerRecommendationsAsync(new CaptivatePrime.Services.Pagination(Services.PaginationType.home) { stringToken = "&page%5Boffset%5D=" }, cacheIndex);
            });

            GetHomePeerRecommendations.Subscribe((results) =>
            {
                // Unlike the skill list, empty peer or admin results leave the existing items in
                // place instead of clearing them.
                if (results != null && results.items?.Count > 0)
                {
                    if (results.pageInfo != null)
                    {
                        if (results.includedData != null && results.includedData.references != null && results.includedData.references.peerGroup != null)
                        {
                            string title = Resources.Strings.LearnersLikeYou;
                            foreach (var item in results.includedData.references.peerGroup)
                            {
                                // Peer group titles are joined directly, with no separator between
                                // them.
                                title += item.Title;
                            }
                            recommendationBasedOnPeersTitle = title;
                        }
                        results.pageInfo.take = _adminWidgetSettings.PopularItem;
                    }
                    if (RecoPeerItemSource.Any())
                        RecoPeerItemSource.Clear();
                    RecoPeerItemSource.AddRange(results.items);
                }
            });

            DateTime recoadmintime = DateTime.Now;
            GetHomeAdminRecommendations = ReactiveCommand.CreateFromObservable((string index) =>
            {
                StartTime = DateTime.Now;
                logger.Info("HomeScreenImmersiveViewModel." + "GetHomeAdminRecommendations Executed");
                var cacheIndex = dataStore.GetAbsoluteUrl("recommended/learningObjects?filter.recommendationType=Admin&page%5Blimit%5D=" + _adminWidgetSettings.ForYouItem + "&page%5Boffset%5D=0");
                Logger.WriteLine("CACHE_LOAD", "RECO_ADMIN", recoadmintime.ToString(), (DateTime.Now - recoadmintime).TotalSeconds.ToString());
                return dataStore.GetHomeAdminRecommendationsAsync(new CaptivatePrime.Services.Pagination(Services.PaginationType.home) { stringToken = "&page%5Boffset%5D=" }, cacheIndex);
            });

            GetHomeAdminRecommendations.Subscribe((results) =>
            {
                if (results != null && results.items?.Count > 0)
                {
                    if (results.pageInfo != null)
                    {
                        results.pageInfo.take = _adminWidgetSettings.ForYouItem;

                    }
                    if (RecoAdminItemSource.Any())
                        RecoAdminItemSource.Clear();

                    RecoAdminItemSource.AddRange(results.items);
                }
            });

            FetchMoreData = ReactiveCommand.CreateFromObservable((LearningObject learningObject) =>
            {
                Logger.WriteLine("EMPTY_launch_lp", learningObject.id, learningObject.title, "empty launchLP " + learningObject.title + "(" + learningObject.id + ")");
                // Paging is blocked until the subscriber below sets CanLoadMore back to true. That
                // happens for null results as well, so a failed page never leaves scrolling
                // blocked.
                CanLoadMore = false;
                // An empty list starts at offset zero. Otherwise the next page starts at the
                // number of items already shown, for example offset 10 after 10 items.
                if (RecentlyVisitedItemSource.Count == 0)
                {
                    CaptivatePrime.Services.Pagination paging = new CaptivatePrime.Services.Pagination(Services.PaginationType.lo) { stringToken = "&page%5Boffset%5D=" };
                    return dataStore.GetHomeErollmentsLoAsync(paging, learningObject);
                }
                else
                {

                    CaptivatePrime.Services.Pagination paging = new CaptivatePrime.Services.Pagination(Services.PaginationType.lo) { stringToken = "&page%5Boffset%5D=" + RecentlyVisitedItemSource.Count };

                    return dataStore.GetHomeErollmentsLoAsync(paging, learningObject);
                }
            });

            FetchMoreData.ThrownExceptions.Subscribe(ex =>
            {
            });
            FetchMoreData.Subscribe((items) =>
            {
                if (items != null)
                {

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        var paginatedItems = items;
                        if (paginatedItems.Count > 0)
                        {
                            // Tags each appended item as recently visited, so a later tap opens it
                            // with that list type.
                            RecentlyVisitedItemSource.AddRange(paginatedItems.Select(x => { x.listType = Content_List_Type.com_Recently_Visited; return x; }));
                            Analytics.TrackEvent("Load_MyLearning_WhileScrolling");
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine("FETCHMOREDATA FAILURE");
                        }
                    });
                }

                CanLoadMore = true;
            });

            FetchMoreReco = ReactiveCommand.CreateFromObservable((Recommendation value) =>
            {
                // With no items yet for this list type, it fetches the first page of admin
                // recommendations from offset zero. Otherwise it continues from the current item
                // count of that list. No item (the page before was empty) fetches nothing.
                if (value == null)
                {
                    return Observable.Empty<ReactiveList<Recommendation>>();
                }
                if (GetCount(value.listType) == 0)
                {
                    CanLoadMore = false;
                    CaptivatePrime.Services.Pagination paging = new CaptivatePrime.Services.Pagination(PaginationType.Global_Reco) { stringToken = "&page%5Boffset%5D=" };
                    return dataStore.GetMoreRecosFromAdminAsync(paging, getRecommendationKey("null"));

                }
                else
                {
                    CaptivatePrime.Services.Pagination paging = new CaptivatePrime.Services.Pagination(PaginationType.Global_Reco) { stringToken = "&page%5Boffset%5D=" + GetCount(value.listType) };
                    return GetMoreRecoData(value, paging);
                }
            });

            FetchMoreReco.ThrownExceptions.Subscribe(ex =>
            {
            });
            FetchMoreReco.Subscribe(items =>
                                        {
                                            if (items != null)
                                            {
                                                Device.BeginInvokeOnMainThread(() =>
                                                {
                                                    AddToModel(items);
                                                    Analytics.TrackEvent("Load_More_Reco_While_Scrolling",
                                                            attributes: new Dictionary<string, string>()
                                                            {
                                                                {GrowthKeys.TYPE, "Recommendation" },
                                                                {GrowthKeys.SUBTYPE, "More_Recommendations" } }
                                                         );
                                                });
                                            }
                                        });

            FetchMoreRanks = ReactiveCommand.CreateFromObservable((Unit _) =>
                               {

                                   // Returns an empty observable when every transaction is already
                                   // counted, so the command ends with no items. Leaderboards must
                                   // be set before this runs, or the property access throws.
                                   if ((Leaderboards.pageInfo.transactionCount - alreadyCountedUsers) == 0)
                                       return Observable.Empty<ReactiveUI.ReactiveList<UserInfo>>();

                                   CanLoadMore = false;
#pragma warning disable CS0618 // Type or member is obsolete
                                   // The offset is the stored count plus one. For example, a count
                                   // of 4 gives "&page%5Boffset%5D=5". When GetData returns null,
                                   // the count is taken as zero and the token ends in "=1".
                                   CaptivatePrime.Services.Pagination paging = new CaptivatePrime.Services.Pagination(PaginationType.Global_Reco) { stringToken = "&page%5Boffset%5D=" + ((App.Database.GetData(userId)?.Count ?? 0) + 1) };
#pragma warning restore CS0618 // Type or member is obsolete
                                   // Shrinks the page to the number of entries still left once
                                   // fewer than a full first page remain. For example, 27
                                   // transactions with 20 counted gives take = 7.
                                   if (Leaderboards.pageInfo.transactionCount - alreadyCountedUsers < Pagination.FIRST_PAGE)
                                       paging.take = (Leaderboards.pageInfo.transactionCount - alreadyCountedUsers);

                                   return dataStore.GetRankEntries(paging, Leaderboards);
                               });

            FetchMoreRanks.ThrownExceptions.Subscribe(ex =>
            {
            });
            FetchMoreRanks.Subscribe(items =>
                                          {
                                              if (items != null)
                                              {
                                                  try
                                                  {
                                                      AddToModelRanks(items);
                                                  }
                                                  catch (System.Exception e)
                                                  {
                                                      Logger.WriteLine("ERROR_IN_FETCHMOREDATA", "RANKS", e.Message, e.StackTrace);
                                                      UserDialogs.Instance.AlertAsync(e.Message);
                                                  }
                                                  // The counter is reset only after a non-null batch,
                                                  // so the next page's remaining count starts again
                                                  // from zero.
                                                  alreadyCountedUsers = 0;
                                              }
                                          });

            FetchMoreRanksNew = ReactiveCommand.CreateFromObservable((Unit _) =>
            {
                if ((Leaderboards.pageInfo.transactionCount - alreadyCountedUsers) == 0)
                    return Observable.Empty<ReactiveUI.ReactiveList<UserInfo>>();

                CanLoadMore = false;
#pragma warning disable CS0618 // Type or member is obsolete
                // As in FetchMoreRanks, the offset is the stored count plus one.
                CaptivatePrime.Services.Pagination paging = new CaptivatePrime.Services.Pagination(PaginationType.Global_Reco) { stringToken = "&page%5Boffset%5D=" + ((App.Database.GetData(userId)?.Count ?? 0) + 1) };
#pragma warning restore CS0618 // Type or member is obsolete
                if (Leaderboards.pageInfo.transactionCount - alreadyCountedUsers < Pagination.FIRST_PAGE)
                    paging.take = (Leaderboards.pageInfo.transactionCount - alreadyCountedUsers);

                return dataStore.GetRankEntries(paging, Leaderboards);
            });

            FetchMoreRanksNew.ThrownExceptions.Subscribe(ex =>
            {
            });
            FetchMoreRanksNew.Subscribe(items =>
            {
                if (items != null)
                {
                    try
                    {
                        AddToModelRanksNew(items);
                    }
                    catch (System.Exception e)
                    {
                        Logger.WriteLine("ERROR_IN_FETCHMOREDATA", "RANKS", e.Message, e.StackTrace);
                        UserDialogs.Instance.AlertAsync(e.Message);
                    }
                }
            });

            GetPendingLOCount = ReactiveCommand.CreateFromObservable<ReactiveList<Count>>(() => //IObservable runs in worker thread.
            {
                logger.Info("HomeScreenImmersiveViewModel." + "GetPendingLOCount Executed");
                var cacheId = dataStore.GetAbsoluteUrl("me/learningObjects/pending/count?fields%5Bcounts%5D=mandatoryPast&filter.mandatory=true&filter.learnerState=pending,enrolled,registered,invited,started");
                return dataStore.GetLearningObjectCountsAsync(cacheId);
            });

            AccountInfo _accountInfo = DataStore.Instance.getAccountInfoIfExistsSync();
            if (_accountInfo != null)
            {
                Helper.Instance.CheckAndPopulateTerminologies(_accountInfo);

                bool ShowImmersive = true;

                if (ShowImmersive)
                {
                    UpdateImmersiveList = true;
                }

                // The immersive layout is shown only when account info exists and the device is
                // online.
                ShowImmersiveLayout = ShowImmersive && IsOnline;
            }

            if (ShowImmersiveLayout)
            {
                haveImmersiveDetails = true;
                AdminRecoLabel = _accountInfo?.Name ?? Resources.Strings.Admin;
            }

            GetUserInfo.ThrownExceptions.Subscribe(async ex =>
            {
                await UserDialogs.Instance.AlertAsync(ex.Message);
            });

            // Filter options are loaded in the background and are not awaited, so the constructor
            // does not block.
            Task.Run(async () => await DataStore.Instance.getFilterOptionsFromDB());
            InitImmersivePageState();

            // As on the classic home, a link opened before sign-in is followed.
            Helper.Instance.FollowDeepLinkAfterSignIn();

        }
        /// <summary>
        /// Builds a cache key from the prefix, the enrolled/started filter and the page number of
        /// the recently visited list, counting ten items per page. For example, 25 loaded items
        /// give page 2, and useListSize false always gives page 0.
        /// </summary>
        private string getKey(string prefix, bool useListSize = true)
        {
            return prefix + FilterParam + "_" + (useListSize ? (this.RecentlyVisitedItemSource.Count() / 10).ToString() : "0");
        }

        /// <summary>
        /// Builds a key from the prefix and the page of the skill recommendation list, at ten per
        /// page. For example, "null" with 14 items gives "null_1".
        /// </summary>
        private string getRecommendationKey(string prefix, bool useListSize = true)
        {
            return prefix + "_" + (useListSize ? (this.RecoItemSource.Count() / 10).ToString() : "0");
        }

        /// <summary>
        /// Builds a key from the prefix and the number of rank entries already counted, at ten per
        /// page. For example, 23 counted users give "_2".
        /// </summary>
        private string getLeaderboardKey(string prefix, bool useListSize = true)
        {
            return prefix + "_" + (useListSize ? (alreadyCountedUsers / 10).ToString() : "0");
        }

        public override void Refresh()
        {
            var Duration = DateTime.Now - StartTime;
           
            // A skipped refresh consumes the flag and marks the home tab current, so the next
            // appearance runs a full refresh. Nothing is loaded on the skipped call.
            if (shouldNotRefreshOnAppearing || !Helper.Instance.IsHomeTabCurrentTab)
            {
                shouldNotRefreshOnAppearing = false;
                Helper.Instance.IsHomeTabCurrentTab = true;
                return;
            }

            if (Helper.Instance.hasUserInfo)
            {
                FillAndUpdateUserInfo();
            }
            else
            {
                // Each server request is recorded in the shared task list under the shared
                // cancellation token, so pending loads can be tracked and cancelled together.
                Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetUserInfo); }, Helper.Instance.TokenSource.Token));
            }
            Observable.Return(Unit.Default).InvokeCommand(GetPendingLOCount);

            if (AdminWidgetSettingsModel?.HasCalendar ?? false)
            {
                if (Helper.Instance.hasCalendarData)
                {
                    FillAndUpdateCalendarData();
                }
                else
                {
                    // The calendar has no offline-store step; it goes straight to the server after
                    // a device-dependent wait.
                    Task.Run(() =>
                    {
                     
                        // Tablets use a longer wait so calendar loading is spread out from the
                        // other widgets.
                        if (Device.Idiom == TargetIdiom.Tablet)
                        {
                            WaitBeforeMakingNetworkCall(8000, 4000);
                        }
                        else
                        {
                            WaitBeforeMakingNetworkCall(2000, 2000);
                        }
                        Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetCalendarEvents); }, Helper.Instance.TokenSource.Token)); });
                }
            }

            if (AdminWidgetSettingsModel?.HasMastHead ?? false)
            {
                if (Helper.Instance.hasMastHeadData)
                {
                    // The masthead refill is delayed so it does not run at the same moment as the
                    // other widgets.
                    Task.Run(() => {
                        WaitBeforeMakingNetworkCall(2000, 0);
                        // The cached announcements are applied on the UI thread because they
                        // replace a bound collection.
                        Device.BeginInvokeOnMainThread(FillAndUpdateMastheadData);
                    });

                }
                else
                {
                    Task.Run(() =>
                    {
                        // The offline store is read synchronously inside this background task. The
                        // server is called only when nothing was stored.
                        if (!FilledMastheadFromDataStore().GetAwaiter().GetResult())
                        {
                            Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetMastheadAnnouncements); }, Helper.Instance.TokenSource.Token));
                        }
                    });
                }
            }

            if (AdminWidgetSettingsModel?.HasMyLearning ?? false)
            {
                if (Helper.Instance.hasMyLearning)
                {
                    FillAndUpdateMyLearningData();
                }
                else
                {
                    // The wait runs on a background task so the UI thread is not blocked.
                    Task.Run(() =>
                    {
                        WaitBeforeMakingNetworkCall(0, 1000);

                        var forceFetchMyLearning = Device.OS == TargetPlatform.iOS && Device.Idiom == TargetIdiom.Phone;
                        // On an iOS phone the server call is always made. The short-circuit also
                        // means the offline store is not read at all there.
                        if (forceFetchMyLearning || !FilledMyLearningFromDataStore().GetAwaiter().GetResult())
                        {
                            Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(immersiveRV_param).InvokeCommand(GetPendingLOList); }, Helper.Instance.TokenSource.Token));
                        }
                    });
                }
            }

            if (AdminWidgetSettingsModel?.HasSkillReco ?? false)
            {
                if (Helper.Instance.hasRecoSkill)
                {
                    FillAndUpdateRecoSkillData();
                }
                else
                {
                    Task.Run(() =>
                    {
                        // Android tablets wait 5000 before this request and all other devices wait
                        // 3000, which staggers the recommendation requests.
                        int extraWait = Device.Idiom == TargetIdiom.Tablet && Device.OS == TargetPlatform.Android ? 5000 : 3000;
                        WaitBeforeMakingNetworkCall(extraWait, 3000);
                        if (!FilledRecoSkillFromDataStore().GetAwaiter().GetResult())
                        {
                            Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return("skill_interest").InvokeCommand(GetHomeRecommendations); }, Helper.Instance.TokenSource.Token));
                        }
                    });
                }
            }

            // Peer and admin recommendations are handled together on one background task, away
            // from the UI thread.
            Task.Run(() =>
            {
                if (AdminWidgetSettingsModel?.HasPeerReco ?? false)
                {
                    if (Helper.Instance.hasRecoPeer)
                    {
                        FillAndUpdateRecoPeerData();
                    }
                    else
                    {
                        Task.Run(() =>
                        {
                            int extraWait = Device.Idiom == TargetIdiom.Tablet && Device.OS == TargetPlatform.Android ? 5000 : 3000;
                            WaitBeforeMakingNetworkCall(extraWait, 5000);

                            var forceFetchPeerReco = Device.OS == TargetPlatform.iOS && Device.Idiom == TargetIdiom.Phone;
                            var canFetchPeerReco = Device.Idiom == TargetIdiom.Tablet || Device.OS == TargetPlatform.Android;

                            // && binds tighter than ||, so an iOS phone always calls the server
                            // and skips the offline store. Tablets and Android devices call it
                            // only when the store has nothing. Any other device fetches nothing
                            // here.
                            if (forceFetchPeerReco || canFetchPeerReco && !FilledRecoPeerFromDataStore().GetAwaiter().GetResult())
                            {
                                Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return("peer_group").InvokeCommand(GetHomePeerRecommendations); }, Helper.Instance.TokenSource.Token));
                            }
                        });
                    }
                }

                if (AdminWidgetSettingsModel?.HasAdminReco ?? false)
                {
                    if (Helper.Instance.hasRecoAdmin)
                    {
                        FillAndUpdateRecoAdminData();
                    }
                    else
                    {
                        Task.Run(() =>
                        {
                            WaitBeforeMakingNetworkCall(3000, 5000);

                            var forceFetchAdminReco = Device.Idiom == TargetIdiom.Phone;

                            // Phones always fetch without reading the offline store. Tablets fetch
                            // only when the store is empty. Other idioms never load admin
                            // recommendations here.
                            if (forceFetchAdminReco || Device.Idiom == TargetIdiom.Tablet && !FilledRecoAdminFromDataStore().GetAwaiter().GetResult())
                            {
                                Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return("announcement").InvokeCommand(GetHomeAdminRecommendations); }, Helper.Instance.TokenSource.Token));
                            }
                        });
                    }
                }
            });

            if (AdminWidgetSettingsModel?.HasBrowseCatalog ?? false)
            {
                if (Helper.Instance.hasCatalogList)
                {
                    FillAndUpdateCatalogData();
                }
                else
                {
                    Task.Run(() =>
                    {
                        // Catalog, leaderboard and social feed get the longest waits, so they load
                        // after the widgets above them.
                        WaitBeforeMakingNetworkCall(4000, 6000);
                        Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetCatalogList); }, Helper.Instance.TokenSource.Token));
                    });
                }
            }

            if (AdminWidgetSettingsModel?.HasLeaderBoard ?? false)
            {
                if (Helper.Instance.hasLeaderboardData)
                {
                    FillAndUpdateLeaderboardData();
                }
                else
                {
                    Task.Run(() =>
                    {
                        WaitBeforeMakingNetworkCall(5000, 6000);
                        Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetLeaderboard); }, Helper.Instance.TokenSource.Token));
                    });
                }
            }

            // The social feed needs both the admin setting and the local visibility flag.
            if ((AdminWidgetSettingsModel?.HasSocial ?? false) && ShouldShowSocialWidget)
            {
                if (Helper.Instance.hasSocialPostData)
                {
                    FillAndUpdateSocialData();
                }
                else
                {
                    Task.Run(() =>
                    {
                        WaitBeforeMakingNetworkCall(7000, 5000);
                        Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetSocialPosts); }, Helper.Instance.TokenSource.Token));
                    });
                }
            }
           
        }

        bool shouldOpen(string loid)
        {
            // The lookup runs on the thread pool and this method blocks until it finishes. The
            // download count is keyed by the object id plus "_downloaded".
            Task<int> task = Task.Run(async () =>
            {
                return await DataStore.Instance.GetDownloadCount(loid + "_downloaded");
            });
            task.Wait();
            bool isDownloaded = task.Result > 0;
            // Opening is refused only when the device is offline and nothing is downloaded. That
            // case also raises the error flag.
            if (!IsOnline && !isDownloaded)
            {
                ErrorHandling = true;
                return false;
            }
            return true;
        }

        private void FillLeaderBoard()
        {
            var leaderboardList = new List<Leaderboard>();
            int maxItemSize = 5;
            int userSize = UserLeaderboard.Count;
            // Shows at most five entries. With 3 users size is 3; with 12 users size is 5.
            int size = (maxItemSize < userSize) ? maxItemSize : userSize;

            int currentUserRank = -1;
            userId = Authorize.Instance.getUserID();

            int i = 0;
            for (i = 0; i < size; ++i)
            {
                Leaderboard item = new Leaderboard();
                item.AvatarUrl = UserLeaderboard[i].AvatarUrl;
                item.Ranking = ((i + 1).ToString() + ". ");
                item.UserName = UserLeaderboard[i].Name;
                item.Points = UserLeaderboard[i].PointsEarned;
                // A null user id is compared as an empty string, so no entry is marked as the
                // current user.
                item.IsCurrentUser = UserLeaderboard[i].Id.Equals(userId ?? "");
                if (item.IsCurrentUser)
                {
                    // The current user is in the top five, so no separate rank row is needed.
                    ShowRankSeparately = false;
                    currentUserRank = i;
                }
                leaderboardList.Add(item);
            }

            LeaderboardItemSource.Clear();
            LeaderboardItemSource.AddRange(leaderboardList);
            // A copy of the displayed top list is stored in the shared cache for later refreshes,
            // which clear the displayed list before they refill it from the cache.
            Helper.Instance.SetLeaderboardData(new ReactiveList<Leaderboard>(leaderboardList));
            if(currentUserRank == -1)
            {
                // The search continues from where the top-five loop stopped, so i is the user's
                // real position and the rank shown is i + 1.
                for(; i < userSize; ++i)
                {
                    if (UserLeaderboard[i].Id.Equals(userId))
                    {
                        Leaderboard item = new Leaderboard();
                        item.AvatarUrl = UserLeaderboard[i].AvatarUrl;
                        item.Ranking = ((i + 1).ToString() + ". ");
                        item.UserName = UserLeaderboard[i].Name;
                        item.Points = UserLeaderboard[i].PointsEarned;
                        item.IsCurrentUser = true;
                        // The current user's rank is shown in its own row below the top list.
                        ShowRankSeparately = true;
                        UserRankEntry.Clear();
                        UserRankEntry.Add(item);
                        Helper.Instance.SetUserRankEntry(new ReactiveList<Leaderboard>(UserRankEntry));
                        return;
                    }
                }
                // The current user is not in this page of ranks. The offset grows by the whole
                // page size before the next page is requested.
                alreadyCountedUsers += userSize;
                Observable.Return(Unit.Default).InvokeCommand(FetchMoreRanks);
            }
        }

        public void AddSpecialDateWithCalendarEvent()
        {
            var attendences = new List<SpecialDate>();
            foreach (UserCalendar item in CalendarEventsItemSource)
            {
                // Event start strings are parsed with the invariant culture and shown in local
                // time, so the highlighted day can differ from the UTC date.
                var info = Convert.ToDateTime(item.DateStart, CultureInfo.InvariantCulture);
                var localTime = info.ToLocalTime();
                attendences.Add(new SpecialDate(localTime)
                {
                    BackgroundColor = Color.Gray,
                    BorderColor = Color.Gray,
                    BorderWidth = 2,
                    Selectable = true,
                    TextColor = Color.White
                });
            }

            // Today is added last in the highlight colour, after all event dates.
            attendences.Add(new SpecialDate(DateTime.Now)
            {
                BackgroundColor = Color.FromHex("306EB5"),
                BorderColor = Color.FromHex("306EB5"),
                BorderWidth = 2,
                Selectable = true,
                TextColor = Color.White
            });

            // Dates are appended, not replaced, so repeated calls add duplicate highlights.
            Attendances.AddRange(attendences);
            // Setting this flag makes the calendar view redraw with the new special dates.
            RefreshCalendar = true;
        }

        public void AddSpecialDateWithCalendar()
        {
            var attendences = new List<SpecialDate>();
            //***-Add special dates normally-***//
            attendences.Add(new SpecialDate(DateTime.Now.AddDays(2))
            {
                BackgroundColor = Color.Red,
                TextColor = Color.White,
                BorderColor = Color.DarkBlue,
                BorderWidth = 2,
                Selectable = true
            });

            attendences.Add(new SpecialDate(DateTime.Now.AddDays(3))
            {
                BackgroundColor = Color.Red,
                TextColor = Color.Blue,
                Selectable = true
            });

            //***-Add special dates with Background-Pattern-***//
            attendences.Add(new SpecialDate(DateTime.Now.AddDays(4))
            {
                Selectable = true,
                BackgroundPattern = new BackgroundPattern(1)
                {
                    Pattern = new List<Pattern>()
                        {
                            new Pattern()
                            {
                                // Two patterns, each full width and half height, split the cell
                                // into a red half and a purple half.
                                WidthPercent = 1,
                                HightPercent = 0.5f,
                                Color = Color.Red
                            },
                            new Pattern()
                            {
                                WidthPercent = 1,
                                HightPercent = 0.5f,
                                Color = Color.Purple
                            }
                        }
                },
                BackgroundImage = ImageSource.FromFile("Bronze.png") as FileImageSource
            });

            Attendances.AddRange(attendences);

        }

        public void AddEventsForSelectedDate(DateTime? selectedDate)
        {
            // The caller must pass a date. Reading Value on a null argument throws
            // InvalidOperationException.
            var date = selectedDate.Value;
            DateSelectedItemSource.Clear();
            // The list and its count are reset first, so repeated selections do not accumulate
            // events.
            EventListSize = 0;
            foreach (var calendarEvent in CalendarEventsItemSource)
            {
                var dummyDate = Convert.ToDateTime(calendarEvent.DateStart, CultureInfo.InvariantCulture);
                var localTime = dummyDate.ToLocalTime();
                // Only day and month are compared, so an event on the same calendar day of any
                // year is listed for the selected date.
                if (localTime.Day == date.Day && localTime.Month == date.Month)
                {
                    LearningObject learningObject = new LearningObject();
                    learningObject.Name = calendarEvent.CourseName;
                    learningObject.Id = calendarEvent.Course?.Id;
                    learningObject.ImageUrl = calendarEvent.Course?.ImageUrl;
                    // Enrolled events are labelled as enrolled whatever their type. Otherwise "VC"
                    // selects virtual training and any other type means classroom. A null
                    // CourseType throws here.
                    learningObject.Description = calendarEvent.Enrolled ? Strings.Enrolled : calendarEvent.CourseType.Equals("VC") ? Strings.VirtualTraining : Strings.ClassRoomTraining; ;
                    DateSelectedItemSource.Add(learningObject);
                    EventListSize += 1;
                }
            }
            if (EventListSize > 0)
            {
                EnableCalendarList = true;
            }
            else
            {
                EnableEmptyCalendarList = true;
            }
        }

        void FillAndUpdateMastheadData()
        {
            try
            {
                MastheadItemSource.Clear();
                MastheadItemSource.AddRange(Helper.Instance.GetMastheadData("MastheadAnnouncement"));
                ShowMastHeadCarouselView = true;
            }
            catch (Exception)
            {
                // If the cached data cannot be read, the flag is cleared, so the next refresh
                // loads from the offline store or the server instead.
                Helper.Instance.hasMastHeadData = false;
            }
            Task.Run(() =>
            {
            });
        }

        async Task<bool> FilledMastheadFromDataStore()
        {
            var mastheadData = await
                                DataStore.Instance.FetchFromOfflineStore<ReactiveList<MastheadAnnouncementData>>("homescreen_mashead", false);
            // A missing or default stored list counts as no data. The caller then fetches from the
            // server.
            if (mastheadData == null || mastheadData.Equals(default(ReactiveList<MastheadAnnouncementData>)))
            {
                return false;
            }
            // Stored data is shown on the UI thread, and the method returns true before this has
            // run.
            Device.BeginInvokeOnMainThread(() =>
            {
                MastheadItemSource.Clear();
                ShowMastHeadCarouselView = true;
                // The stored list replaces the bound collection instead of being copied into it.
                MastheadItemSource = mastheadData;
            });
            // After the stored data is shown, a server refresh follows if the wait check allows
            // it.
            Task.Run(() =>
            {
                if (WaitCheckIfNetworkCallShouldBeMade(10000))
                {
                    Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetMastheadAnnouncements); }, Helper.Instance.TokenSource.Token));
                }
            });
            return true;
        }

        void FillAndUpdateCalendarData()
        {
            CalendarEventsItemSource.Clear();
            try
            {
                CalendarEventsItemSource.AddRange(Helper.Instance.GetCalendarData("home_calendarEvent").AsEnumerable());
            }
            catch (Exception)
            {
                // A failed read clears the flag, but special dates are still rebuilt from whatever
                // the list holds.
                Helper.Instance.hasCalendarData = false;
            }
            // Highlights are rebuilt after the event list is filled, because they are derived from
            // it.
            AddSpecialDateWithCalendarEvent();
            Task.Run(() =>
            {
            });
        }

        async Task<bool> FilledCalendarFromDataStore()
        {
            var calendarData = await
                                DataStore.Instance.FetchFromOfflineStore<ReactiveList<UserCalendar>>("homescreen_calendar", false);
            if (calendarData == null || calendarData.Equals(default(ReactiveList<UserCalendar>)))
            {
                return false;
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                CalendarEventsItemSource.Clear();
                CalendarEventsItemSource.AddRange(calendarData.AsEnumerable());
                AddSpecialDateWithCalendarEvent();
            });

            // Stored events are shown first, and the server is queried after a shorter wait than
            // for the other widgets.
            Task.Run(() =>
            {
                if (WaitCheckIfNetworkCallShouldBeMade(5000))
                {
                    Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetCalendarEvents); }, Helper.Instance.TokenSource.Token));
                }
            });
            return true;
        }

        void FillAndUpdateCatalogData()
        {
            try
            {
                CatalogItemSource.Clear();
                CatalogItemSource.AddRange(Helper.Instance.GetCatalogData("CatalogList").AsEnumerable());
            }
            catch (Exception)
            {
                // The failure is handled only when nothing is displayed. In that case the empty
                // state is shown, the flag is cleared and a fetch is retried after the wait check.
                if (CatalogItemSource.Count == 0)
                {
                    BrowseByCatalogEmptyList = true;
                    Helper.Instance.hasCatalogList = false;
                    Task.Run(() =>
                    {
                        if (WaitCheckIfNetworkCallShouldBeMade(4000))
                        {
                            Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetCatalogList); }, Helper.Instance.TokenSource.Token));
                        }
                    });
                }
            }

            // This is reached only when the read succeeded, because the catch above clears the
            // flag. The cached catalog is then refreshed from the server.
            if (Helper.Instance.hasCatalogList)
            {
                Task.Run(() =>
                {
                    if (WaitCheckIfNetworkCallShouldBeMade(10000))
                    {
                        Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetCatalogList); }, Helper.Instance.TokenSource.Token));
                    }
                });
            }
        }

        async Task<bool> FilledCatalogFromDataStore()
        {
            var catalogData = await
                                DataStore.Instance.FetchFromOfflineStore<ReactiveList<Catalog>>("homescreen_catalog", false);
            if (catalogData == null || catalogData.Equals(default(ReactiveList<Catalog>)))
            {
                return false;
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                CatalogItemSource.Clear();
                CatalogItemSource.AddRange(catalogData.AsEnumerable());
            });

            Task.Run(() =>
            {
                // Stored catalog data waits longest before its server refresh.
                if (WaitCheckIfNetworkCallShouldBeMade(12000))
                {
                    Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetCatalogList); }, Helper.Instance.TokenSource.Token));
                }
            });
            return true;
        }

        /// <summary>
        /// Shows cached social posts synchronously. Only if reading them throws and the list is
        /// still empty is a delayed server fetch scheduled.
        /// </summary>
        void FillAndUpdateSocialData()
        {
            try
            {
                PostListSource.Clear();
                PostListSource.AddRange(Helper.Instance.GetSocialPosts("home_socialposts"));
                SocialFeedEmptyList = false;
            }
            catch (Exception)
            {
                // Earlier posts are kept if the cache read fails after Clear. Since Clear has
                // already run, in practice this count is usually zero here.
                if (PostListSource.Count == 0)
                {
                    Task.Run(() =>
                    {
                        // Marks the cache as lacking posts before the network retry, so other code
                        // consulting the flag does not expect a cached copy.
                        Helper.Instance.hasSocialPostData = false;
                        // The 4000 ms delay goes through the tab-aware wait, so no fetch happens
                        // if the user has left the home tab.
                        if (WaitCheckIfNetworkCallShouldBeMade(4000))
                        {
                            // Tracked in the shared task list with the shared token so pending
                            // refreshes can be cancelled together. The token only prevents a
                            // start; it does not stop a running command.
                            Helper.Instance.taskList.Add(Task.Run(() =>
                            {
                                Observable.Return(Unit.Default).InvokeCommand(GetSocialPosts);
                            }, Helper.Instance.TokenSource.Token));
                        }
                    });
                }
            }

            Task.Run(() =>
            {
            });
        }

        void FillAndUpdateLeaderboardData()
        {
            try
            {
                LeaderboardItemSource.Clear();
                LeaderboardItemSource.AddRange(Helper.Instance.GetLeaderboardData("homescreen_leaderboard"));
                // The separate rank row is only filled when the helper reports the user has their
                // own rank entry.
                if (Helper.Instance.hasUserRankEntry)
                {
                    UserRankEntry.Clear();
                    UserRankEntry.AddRange(Helper.Instance.GetUserRankEntry());
                    ShowRankSeparately = true;
                }
            }
            catch (Exception)
            {
                if (LeaderboardItemSource.Count == 0)
                {
                    Task.Run(() =>
                   {
                       Helper.Instance.hasLeaderboardData = false;
                       if (WaitCheckIfNetworkCallShouldBeMade(4000))
                       {
                            Helper.Instance.taskList.Add(Task.Run(() =>
                            {
                                Observable.Return(Unit.Default).InvokeCommand(GetLeaderboard);
                            }, Helper.Instance.TokenSource.Token));
                       }
                   });
                }
            }
            Task.Run(() =>
            {
            });

        }

        /// <summary>
        /// Returns false only when there is no cached leaderboard. The user-rank cache is optional
        /// and is applied only if present.
        /// </summary>
        async Task<bool> FilledLeaderboardFromDataStore()
        {
            var leaderboardData = await DataStore.Instance.FetchFromOfflineStore<ReactiveList<Leaderboard>>("homescreen_leaderboard", false);
            if (leaderboardData == null || leaderboardData.Equals(default(ReactiveList<Leaderboard>)))
            {
                return false;
            }
            var userRankData = await DataStore.Instance.FetchFromOfflineStore<ReactiveList<Leaderboard>>("homescreen_userRank", false);

            // Collections bound to the UI are modified on the main thread because this method
            // continues after awaits, possibly off that thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                LeaderboardItemSource.Clear();
                LeaderboardItemSource.AddRange(leaderboardData as IEnumerable<Leaderboard>);
                if (userRankData != null && !userRankData.Equals(default(ReactiveList<Leaderboard>)))
                {
                    UserRankEntry.Clear();
                    UserRankEntry.AddRange(userRankData as IEnumerable<Leaderboard>);
                }
            });

            Task.Run(() =>
            {
                // Even with cached data shown, a server refresh follows after 8000 ms if the home
                // tab is still open.
                if (WaitCheckIfNetworkCallShouldBeMade(8000))
                {
                    Helper.Instance.taskList.Add(Task.Run(() =>
                    {
                        Observable.Return(Unit.Default).InvokeCommand(GetLeaderboard);
                    }, Helper.Instance.TokenSource.Token));
                }
            });

            return true;
        }

        void FillAndUpdateRecoPeerData()
        {
            // Null data means the cache entry is unusable. The key is removed and a network load
            // is queued instead.
            PaginatedRecoBasedOnPeer = Helper.Instance.GetRecoPeerData(getRecommendationKey("myReco_peer_group"));
            if (PaginatedRecoBasedOnPeer != null && PaginatedRecoBasedOnPeer.Data != null)
            {
                RecoPeerItemSource = PaginatedRecoBasedOnPeer.Data;
                if (RecoPeerItemSource.Count > 0)
                    RecoPeerEmptyList = false;

                // A threshold of 2 triggers incremental loading near the list end while a next
                // page exists. A value of -1 disables it.
                ItemThresholdRecoPeer = (PaginatedRecoBasedOnPeer.Next != null) ? 2 : -1;
            }
            else
            {
                Helper.Instance.hasRecoPeer = false;
                Helper.Instance.RemoveKeyFromStore(getRecommendationKey("myReco_peer_group"));

                Task.Run(() =>
               {
                   if (WaitCheckIfNetworkCallShouldBeMade(5000))
                   {
                        Helper.Instance.taskList.Add(Task.Run(() =>
                       {
                           Observable.Return(Unit.Default).InvokeCommand(OpenPeerReco);

                       }, Helper.Instance.TokenSource.Token));
                   }
               });
            }

            Task.Run(() =>
            {
            });
        }

        /// <summary>
        /// Returns false only when no cache exists. An empty cached list still returns true, but
        /// queues an immediate fetch in addition to the delayed refresh below.
        /// </summary>
        async Task<bool> FilledRecoPeerFromDataStore()
        {
            var recoPeerData = await DataStore.Instance.FetchFromOfflineStore<PaginatedObject<Recommendation>>("homescreen_recoPeer", false);
            if (recoPeerData == null || recoPeerData.Equals(default(PaginatedObject<Recommendation>)))
            {
                return false;
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                PaginatedRecoBasedOnPeer = recoPeerData;

                RecoPeerItemSource = PaginatedRecoBasedOnPeer.Data;
                // The null-conditional guards cached objects whose Data is null. A null count
                // compares false, which leads to the immediate fetch.
                if (RecoPeerItemSource?.Count > 0)
                    RecoPeerEmptyList = false;
                else
                {
                    Helper.Instance.taskList.Add(Task.Run(() =>
                   {
                       Observable.Return(Unit.Default).InvokeCommand(OpenPeerReco);

                   }, Helper.Instance.TokenSource.Token));
                }

                ItemThresholdRecoPeer = (PaginatedRecoBasedOnPeer.Next != null) ? 2 : -1;
            });

            Task.Run(() =>
            {
                // The longer 10000 ms delay staggers this refresh behind the other sections'
                // calls.
                if (WaitCheckIfNetworkCallShouldBeMade(10000))
                {
                    Helper.Instance.taskList.Add(Task.Run(() =>
                    { Observable.Return(Unit.Default).InvokeCommand(OpenPeerReco); }, Helper.Instance.TokenSource.Token));

                }
            });


            return true;
        }

        void FillAndUpdateRecoSkillData()
        {
            PaginatedRecoBasedOnSkill = Helper.Instance.GetRecoSkillData(getRecommendationKey("myReco_skill_interest"));
            if (PaginatedRecoBasedOnSkill != null && PaginatedRecoBasedOnSkill.Data != null)
            {
                RecoItemSource = PaginatedRecoBasedOnSkill.Data;
                if (RecoItemSource.Count > 0)
                    RecoInterestEmptyList = false;

                ItemTresholdRecoSkill = (PaginatedRecoBasedOnSkill.Next != null) ? 2 : -1;
            }
            else
            {
                Helper.Instance.hasRecoSkill = false;
                Helper.Instance.RemoveKeyFromStore(getRecommendationKey("myReco_skill_interest"));
                Task.Run(() =>
               {
                   if (WaitCheckIfNetworkCallShouldBeMade(4000))
                   {
                       Helper.Instance.taskList.Add(Task.Run(() =>
                      {
                          Observable.Return(Unit.Default).InvokeCommand(OpenSkillReco);
                      }, Helper.Instance.TokenSource.Token));
                   }
               });
            }

            Task.Run(() =>
            {
            });
        }

        async Task<bool> FilledRecoSkillFromDataStore()
        {
            var recoSkillData = await DataStore.Instance.FetchFromOfflineStore<PaginatedObject<Recommendation>>("homescreen_recoSkill", false);
            if (recoSkillData == null || recoSkillData.Equals(default(PaginatedObject<Recommendation>)))
            {
                return false;
            }

            Device.BeginInvokeOnMainThread(() =>
            {

                PaginatedRecoBasedOnSkill = recoSkillData;

                RecoItemSource = PaginatedRecoBasedOnSkill.Data;
                if (RecoItemSource?.Count > 0)
                    RecoInterestEmptyList = false;
                else
                {
                    Helper.Instance.taskList.Add(Task.Run(() =>
                   {
                       Observable.Return(Unit.Default).InvokeCommand(OpenSkillReco);
                   }, Helper.Instance.TokenSource.Token));
                }

                ItemTresholdRecoSkill = (PaginatedRecoBasedOnSkill.Next != null) ? 2 : -1;
            });

            Task.Run(() =>
            {
                if (WaitCheckIfNetworkCallShouldBeMade(10000))
                {
                    Helper.Instance.taskList.Add(Task.Run(() =>
                    { Observable.Return(Unit.Default).InvokeCommand(OpenSkillReco); }, Helper.Instance.TokenSource.Token));

                }
            });


            return true;
        }

        void FillAndUpdateRecoAdminData()
        {
            PaginatedRecoByAdmin = Helper.Instance.GetRecoAdminData(getRecommendationKey("myReco_announcement"));
            if (PaginatedRecoByAdmin != null && PaginatedRecoByAdmin.Data != null)
            {
                RecoAdminItemSource = PaginatedRecoByAdmin.Data;
                if (RecoAdminItemSource.Count > 0)
                    RecoAdminEmptyList = false;

                ItemThresholdRecoAdmin = (PaginatedRecoByAdmin.Next != null) ? 2 : -1;
            }
            else
            {
                Helper.Instance.hasRecoAdmin = false;
                Helper.Instance.RemoveKeyFromStore(getRecommendationKey("myReco_announcement"));

                Task.Run(() =>
               {
                   if (WaitCheckIfNetworkCallShouldBeMade(4000))
                   {
                       Helper.Instance.taskList.Add(Task.Run(() =>
                      {
                          Observable.Return(Unit.Default).InvokeCommand(OpenAdminReco);
                      }, Helper.Instance.TokenSource.Token));
                   }
               });
            }

            Task.Run(() =>
            {
            });
        }

        async Task<bool> FilledRecoAdminFromDataStore()
        {
            var recoAdminData = await DataStore.Instance.FetchFromOfflineStore<PaginatedObject<Recommendation>>("homescreen_recoAdmin", false);
            if (recoAdminData == null || recoAdminData.Equals(default(PaginatedObject<Recommendation>)))
            {
                return false;
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                PaginatedRecoByAdmin = recoAdminData;

                RecoAdminItemSource = PaginatedRecoByAdmin.Data;
                if (RecoAdminItemSource?.Count > 0)
                    RecoAdminEmptyList = false;
                else
                {
                    Helper.Instance.taskList.Add(Task.Run(() =>
                   {
                       Observable.Return(Unit.Default).InvokeCommand(OpenAdminReco);
                   }, Helper.Instance.TokenSource.Token));
                }

                ItemThresholdRecoAdmin = (PaginatedRecoByAdmin.Next != null) ? 2 : -1;
            });

            Task.Run(() =>
            {
                if (WaitCheckIfNetworkCallShouldBeMade(7000))
                {
                    Helper.Instance.taskList.Add(Task.Run(() =>
                    { Observable.Return(Unit.Default).InvokeCommand(OpenAdminReco); }, Helper.Instance.TokenSource.Token));

                }
            });


            return true;
        }




        /// <summary>
        /// A valid cache schedules a delayed refresh. A missing one schedules a sooner uncached
        /// fetch. cacheDisableflag keeps the two from both firing.
        /// </summary>
        void FillAndUpdateMyLearningData()
        {
            bool cacheDisableflag = false;
            PaginatedLO = Helper.Instance.GetMyLearningData(getKey("mylearning_home"));
            // Created before Clear so Clear never runs on null. The list is replaced anyway when
            // cached data exists.
            if (RecentlyVisitedItemSource == null) RecentlyVisitedItemSource = new ReactiveList<LearningObject>();
            RecentlyVisitedItemSource.Clear();

            if (PaginatedLO != null && PaginatedLO.Data != null)
            {
                RecentlyVisitedItemSource = PaginatedLO.Data;
                if (RecentlyVisitedItemSource.Count > 0)
                    MyLearningEmptyList = false;
            }

            else
            {
                // Set explicitly because a stale false could remain from an earlier fill.
                MyLearningEmptyList = true;
                Helper.Instance.RemoveKeyFromStore(getKey("mylearning_home"));
                Helper.Instance.hasMyLearning = false;
                cacheDisableflag = true;

                Task.Run(() =>
                {

                    // Shortest delay of the sections, since pending courses are missing entirely.
                    if (WaitCheckIfNetworkCallShouldBeMade(2000))
                    {
                        Helper.Instance.taskList.Add(Task.Run(() =>
                      {
                          Observable.Return(immersiveRV_param_withoutcache).InvokeCommand(GetPendingLOList);
                      }, Helper.Instance.TokenSource.Token));
                    }

                });

            }


            if (!cacheDisableflag)
            {
                Task.Run(() =>
                {
                    if (WaitCheckIfNetworkCallShouldBeMade(10000))
                    {
                        Helper.Instance.taskList.Add(Task.Run(() =>
                      {
                          Observable.Return(immersiveRV_param_withoutcache).InvokeCommand(GetPendingLOList);
                      }, Helper.Instance.TokenSource.Token));

                    }
                });
            }
        }


        async Task<bool> FilledMyLearningFromDataStore()
        {
            var myLearningData = await DataStore.Instance.FetchFromOfflineStore<PaginatedObject<LearningObject>>(getKey("mylearning_home"), false);
            if (myLearningData == null || myLearningData.Equals(default(PaginatedObject<LearningObject>)))
            {
                return false;
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                PaginatedLO = myLearningData;

                RecentlyVisitedItemSource = PaginatedLO.Data;
                if (RecentlyVisitedItemSource != null && RecentlyVisitedItemSource.Count > 0)
                    MyLearningEmptyList = false;
            });

            Task.Run(() =>
            {
                // Android tablets wait 15000 ms, other devices 6000 ms. This refresh passes the
                // cache-enabled parameter, unlike the uncached fetch in
                // FillAndUpdateMyLearningData.
                int time = ((Device.Idiom == TargetIdiom.Tablet) && (Device.OS == TargetPlatform.Android)) ? 15000 : 6000;

                if (WaitCheckIfNetworkCallShouldBeMade(time))
                {
                    Helper.Instance.taskList.Add(Task.Run(() =>
                    {
                        Observable.Return(immersiveRV_param).InvokeCommand(GetPendingLOList);
                    }, Helper.Instance.TokenSource.Token));

                }
            });


            return true;
        }



        void FillAndUpdateUserInfo()
        {
            // The user cache key is the user id followed by "_user". Points are recomputed from
            // whatever object this returns, including null.
            UserObjInfo = Helper.Instance.GetUserInfo(Authorize.Instance.getUserID() + "_user");
            UpdateGamificationPoints();
            Task.Run(() =>
            {
            });
        }

        void UpdateGamificationPoints()
        {
            if (UserObjInfo != null && !string.IsNullOrEmpty(UserObjInfo.PointsEarned))
            {
                // int.Parse throws on a non-numeric or out-of-range PointsEarned. Only null and
                // empty strings are filtered above.
                int points = int.Parse(UserObjInfo.PointsEarned);
               

                // Points above 5000 fall through every band to the achieved-level string. The
                // bands are upper-inclusive: 1500 is Bronze, 1501 is Silver, 2501 is Gold and 3501
                // is Platinum.
                var Level = (points <= 5000 && points > 3500 ) ? Strings.Platinum.ToUpper()
                            : (points <= 3500 && points > 2500) ? Strings.Gold.ToUpper()
                            : (points <= 2500 && points > 1500) ? Strings.Silver.ToUpper()
                            : (points <= 1500) ? Strings.Bronze.ToUpper() 
                            : Strings.GamLevelAchieved;

                // Distance to the top of the current band. Example: 3000 points is Gold, needing
                // 3500 - 3000 = 500. Above 5000 the result is -1, which selects the level-only
                // text below.
                var NextLevel = (points <= 5000 && points > 3500) ? 5000 - points
                                : (points <= 3500 && points > 2500) ? 3500 - points
                                : (points <= 2500 && points > 1500) ? 2500 - points
                                : (points <= 1500) ? 1500 - points
                                : -1;

                // At exactly 5000 points NextLevel is 0, not -1. The "0 to next level" text is
                // therefore still shown for the top band.
                if (NextLevel == -1)
                {
                    GamiLevelString = Level;
                    return;
                }
                GamiLevelString = NextLevel.ToString() + Strings.GamNextLevel + Level;
            }
        }

        //Returns true if we should go ahead and call the network, false otherwise.
        bool WaitCheckIfNetworkCallShouldBeMade(int millisec)
        {
            // Polls the home-tab flag every 2000 ms while waiting, so leaving the tab abandons the
            // wait within one gap instead of after the full delay. Example: 5000 ms runs as 2000 +
            // 2000 + 1000 ms, with the flag checked before each slice.
            int gapCheck = 2000;
            int waitTime = millisec;
            while (waitTime > 0)
            {
                // Strict "<" means a remaining wait equal to the gap is slept in one final slice
                // by the branch below. A non-positive millisec skips the loop entirely, and the
                // result then depends only on the final tab check.
                if (Helper.Instance.IsHomeTabCurrentTab && gapCheck < waitTime)
                {
                    Task.Delay(gapCheck).Wait();
                    waitTime -= gapCheck;
                }
                else if (Helper.Instance.IsHomeTabCurrentTab)
                {
                    Task.Delay(waitTime).Wait();
                    waitTime = 0;
                }

                else
                {
                    return false;
                }
            }
            // Checked again after the last sleep because the user may have switched tabs during
            // it. A network call only fires if the home tab is still current at the end.
            if (Helper.Instance.IsHomeTabCurrentTab)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Unlike WaitCheckIfNetworkCallShouldBeMade, this returns nothing, so callers cannot tell
        /// a completed wait from one cut short by leaving the home tab. Non-Android phones return
        /// immediately without waiting at all.
        /// </summary>
        void WaitBeforeMakingNetworkCall(int androidMillisec, int iOSMillisec = 0)
        {
            int millisec = 0;
            // Android uses androidMillisec whatever the idiom. The iOS value applies only to
            // non-Android tablets.
            if (Device.OS == TargetPlatform.Android)
            {
                millisec = androidMillisec;
            }
            else if (Device.Idiom == TargetIdiom.Tablet)
            {
                millisec = iOSMillisec;
            }
            else
            {
                return;
            }

            int gapCheck = 2000;

            int waitTime = millisec;
            while (waitTime > 0)
            {
                if (Helper.Instance.IsHomeTabCurrentTab && gapCheck < waitTime)
                {
                    Task.Delay(gapCheck).Wait();
                    waitTime -= gapCheck;
                }
                else if (Helper.Instance.IsHomeTabCurrentTab)
                {
                    Task.Delay(waitTime).Wait();
                    waitTime = 0;
                }

                else
                {
                    return;
                }
            }

        }


        /// <summary>
        /// Always returns the same recommendation, with state flags set on its LO. Failures are
        /// reported through LOEnrollFailed rather than thrown.
        /// </summary>
        async Task<Recommendation> enrollLOAsync(Recommendation x)
        {

            try
            {
                // Offline enrollment fails up front, setting the error flags without any request.
                if (!IsOnline)
                {
                    x.LO.ActivityIndicatorVisible = false;
                    x.LO.LOEnrollFailed = true;
                    ErrorHandling = true;
                    return x;
                }
               
                // The tick icon means the card already shows as enrolled, so no request is made.
                if (x.LO.LOCardEnrollIcon != null && x.LO.LOCardEnrollIcon.Equals("tick.png"))
                {
                    return x;
                }

                // incase we have an enrolled instance object return it. 
                if (x.LO.EnrolledLO != null)
                {
                    return x;
                }
                // Enhanced learning paths cannot be enrolled here; the user is alerted and nothing
                // is sent.
                if (x.LO.IsEnhancedLP)
                {
                    await _platfromServices.ShowAlert(Strings.Alert, Strings.EnhancedLPNotSupported, Strings.Ok, "");
                    return x;
                }
                x.LO.ActivityIndicatorVisible = true;
                var enrollService = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
                var convertService = Locator.CurrentMutable.GetService<IJsonApiConverter>();
                // Without instance data, it is fetched first, because enrollment posts the first
                // instance's id.
                if (x.LO.LearningObjInstance == null)
                {
                    var jobAidApiResult = await enrollService.UserInitiated.GetJobAidForEnrollment(x.LO.Id, Authorize.Instance.getAuthForHeader(false));
                    var d = await convertService.Convert<LearningObject>(jobAidApiResult, null);
                    x.LO.LearningObjInstance = d.LearningObjInstance;


                }
                // Indexing [0] throws when the instance list is empty. The catch below then marks
                // the enrollment as failed.
                var LOInstApiResult = await enrollService.UserInitiated.PostEnrollWithoutResources(x.LO.Id, x.LO.LearningObjInstance[0].Id, null, Authorize.Instance.getAuthForHeader(false));
                var result = await convertService.Convert<LearningObjectInstanceEnrollment>(LOInstApiResult, null);

                x.LO.EnrolledLO = result;
                x.LO.ActivityIndicatorVisible = (x.LO.EnrolledLO != null) ? false : true;

                // If the enrollment response lacks the first resource's module, the full learning
                // object is re-fetched and its enrolled data used. LOResources[0] throws on an
                // empty resource list.
                if (result.EnrolledLOInstance == null || result.EnrolledLOInstance.LOResources == null || result.EnrolledLOInstance.LOResources[0].ModuleResource == null)
                {
                    var apiResult2 = await enrollService.UserInitiated.GetLearningObject(x.LO.Id, Authorize.Instance.getAuthForHeader(false));
                    var result2 = await convertService.Convert<LearningObject>(apiResult2, null);
                    result = result2.EnrolledLO;
                }
                x.LO.EnrolledLO = result;

                x.LO.ActivityIndicatorVisible = false;
            }
            catch (Exception)
            {
                x.LO.ActivityIndicatorVisible = false;
                x.LO.LOEnrollFailed = true;
            }

            return x;
        }

        /// <summary>
        /// The parameter is ignored; executability depends only on whether a recommendation is
        /// selected.
        /// </summary>
        bool CanOpenRecommendation(Recommendation x)
        {
            return RecSelectedItem != null;
        }


        void OpenRecommendation(Recommendation x)
        {
            if (!shouldOpen(x.LO.Id)) return;
            // Disables the view before navigating, so repeated taps cannot trigger a second
            // navigation.
            DisableView = true;
            Helper.Instance.NavigateToPage(x.LO.Id);
        }
                

        async void OpenSupportedRecommendation(Recommendation x)
        {
            // Unlike OpenRecommendation, this checks the recommendation's own Id with shouldOpen,
            // not its LO's Id.
            if (!shouldOpen(x.Id)) return;
            if (x.LO.IsEnhancedLP)
            {
                await _platfromServices.ShowAlert(Strings.Alert, Strings.EnhancedLPNotSupported, Strings.Ok, "");
                return;
            }
            DisableView = true;
           Helper.Instance.NavigateToPage(x.LO.Id);
        }


        bool CanOpenLearningObject(LearningObject x)
        {
            return LoSelectedItem != null;
        }


        void OpenLearningObject(LearningObject x)
        {
            if (!shouldOpen(x.Id)) return;
            DisableView = true;        
            Helper.Instance.NavigateToPage(x.Id);

        }

        private async void PerformActionOnLearningCardTapped(LearningObject x)
        {
            // Taps on the same item may arrive more than once; shouldOpen filters them so a single
            // tap opens at most one page.
            if (!shouldOpen(x.Id))
            {
                return;
            }
            // Enhanced learning paths cannot be shown here, so the learner gets an alert and
            // nothing is opened.
            if (x.IsEnhancedLP)
            {
                await _platfromServices.ShowAlert(Strings.Alert, Strings.EnhancedLPNotSupported, Strings.Ok);
                return;
            }

            // DisableView is set before navigating so the view stops taking further taps while the
            // page is pushed.
            DisableView = true;
            Helper.Instance.NavigateToPage(x.Id);
        }


        private IObservable<ReactiveList<Recommendation>> FetchMoreRecoBasedOnSkill(Recommendation reco)
        {
            // A null Next marks the last page. Setting the threshold to -1 stops the list from
            // asking for more items, and the empty observable completes without emitting anything.
            if (this.PaginatedRecoBasedOnSkill.Next == null)
            {
                ItemTresholdRecoSkill = -1;
                return Observable.Empty<ReactiveList<Recommendation>>();
            }

            IsLoading = true;
            // The request stops emitting once CancelSubscrption fires, so a page that finishes
            // after navigation never reaches the receiving handler.
            return
                Observable.StartAsync(() => DataStore.Instance.getNextData<Recommendation>(PaginatedRecoBasedOnSkill, this.getKey("myReco_skill_interest", true), Helper.Instance.TokenSource, true))
                         .TakeUntil(Observable.Merge(_navService.CancelSubscrption));
        }

        /// <summary>
        /// Takes one fetched page of skill-based recommendations. A page that already has items is
        /// appended at once. An empty page is appended only when its ShouldReset signal fires, and
        /// then only the first time.
        /// </summary>
        private void PerformActionOnReceivingDataRecoSkill(ReactiveList<Recommendation> x)
        {
            bool alreadyReset = false;
            bool alreadyAdded = false;
            IDisposable fetchmore = null;

            // A null page adds nothing and waits for no ShouldReset.
            if (x != null && !x.IsEmpty)
            {
                // Marks the page as added so the ShouldReset handler cannot append the same items
                // a second time.
                alreadyAdded = true;
                RecoItemSource.AddRange(x);
                IsLoading = false;
            }
            fetchmore = x?.ShouldReset
                .TakeUntil(_navService.CancelSubscrption)
                .Subscribe(async z =>
                {
                    // ShouldReset can fire more than once. These flags keep the items from being
                    // added twice.
                    if (!alreadyReset && !alreadyAdded)
                    {
                        alreadyReset = true;
                        RecoItemSource.AddRange(x);
                        // Disposes the subscription after the first delayed add. fetchmore is null
                        // only if ShouldReset fires synchronously during Subscribe, and the null
                        // check covers that case.
                        fetchmore?.Dispose();
                        IsLoading = false;

                    }
                });
            // Clears the loading flag whatever the outcome, so the spinner never stays up while an
            // empty page waits for ShouldReset.
            IsLoading = false;

        }

        private IObservable<ReactiveList<Recommendation>> FetchMoreRecoBasedOnPeer(Recommendation reco)
        {
            if (this.PaginatedRecoBasedOnPeer.Next == null)
            {
                ItemThresholdRecoPeer = -1;
                return Observable.Empty<ReactiveList<Recommendation>>();
            }

            IsLoading = true;
            return
                Observable.StartAsync(() => DataStore.Instance.getNextData<Recommendation>(PaginatedRecoBasedOnPeer, this.getKey("myReco_peer_group", true), Helper.Instance.TokenSource, true))
                         .TakeUntil(Observable.Merge(_navService.CancelSubscrption));
        }

        /// <summary>
        /// Same flow as the skill handler, but the items go into RecoPeerItemSource.
        /// </summary>
        private void PerformActionOnReceivingDataRecoPeer(ReactiveList<Recommendation> x)
        {
            bool alreadyReset = false;
            bool alreadyAdded = false;
            IDisposable fetchmore = null;

            if (x != null && !x.IsEmpty)
            {
                alreadyAdded = true;
                RecoPeerItemSource.AddRange(x);
                IsLoading = false;

            }
            fetchmore = x?.ShouldReset
                .TakeUntil(_navService.CancelSubscrption)
                .Subscribe(async z =>
                {
                    if (!alreadyReset && !alreadyAdded)
                    {
                        alreadyReset = true;
                        RecoPeerItemSource.AddRange(x);
                        fetchmore?.Dispose();
                        IsLoading = false;
                    }
                });
            IsLoading = false;
        }

        private IObservable<ReactiveList<Recommendation>> FetchMoreRecoByAdmin(Recommendation reco)
        {
            if (this.PaginatedRecoByAdmin.Next == null)
            {
                ItemThresholdRecoAdmin = -1;
                return Observable.Empty<ReactiveList<Recommendation>>();
            }

            IsLoading = true;
            return
                Observable.StartAsync(() => DataStore.Instance.getNextData<Recommendation>(PaginatedRecoByAdmin, this.getKey("myReco_admin_group", true), Helper.Instance.TokenSource, true))
                         .TakeUntil(Observable.Merge(_navService.CancelSubscrption));
        }

        /// <summary>
        /// Same flow as the skill handler, but the items go into RecoAdminItemSource. Unlike the
        /// other two handlers, it does not clear IsLoading after subscribing.
        /// </summary>
        private void PerformActionOnReceivingDataRecoAdmin(ReactiveList<Recommendation> x)
        {
            bool alreadyReset = false;
            bool alreadyAdded = false;
            IDisposable fetchmore = null;

            if (x != null && !x.IsEmpty)
            {
                alreadyAdded = true;
                RecoAdminItemSource.AddRange(x);
                IsLoading = false;

            }
            fetchmore = x?.ShouldReset
                .TakeUntil(_navService.CancelSubscrption)
                .Subscribe(async z =>
                {
                    if (!alreadyReset && !alreadyAdded)
                    {
                        alreadyReset = true;
                        RecoAdminItemSource.AddRange(x);
                        fetchmore?.Dispose();
                        IsLoading = false;
                    }
                });
        }

        private void PerformActionOnMyBoardsCardTapped()
        {
            // Logs the visit before the boards page is pushed.
            _platfromServices.trackState1("SocialPageVisited");
            _navService.PushAsync(new MyBoardsViewModel());
            // Tells the footer to refresh its selection for the boards page.
            MessagingCenter.Send(this, "UpdateFooter");           
        }

        /// <summary>
        /// ShowLearning guards this method, so repeated taps push the learner page only once while
        /// it is showing.
        /// </summary>
        private void PerformActionOnSeeAllMyLearning()
        {
            if (!ShowLearning)
            {
                ShowLearning = true;
                 _platfromServices.trackState1("SeeAllMyLearningClicked");
                _navService.PushCachedTopPageAsync(typeof(LearnerPageViewModel));
                // Resets the learner filters on the cached page so it opens without filters left
                // over from its last use.
                Helper.Instance.ResetFilterPages("LearnerFilter", "LearnerCatalogFilter", Helper.Instance.GetCachedPages(typeof(LearnerPageViewModel).ToString()) as Page);
                MessagingCenter.Send(this, "UpdateButton");
            }
        }

        private void PerformActionOnBrowseCatalogButtonTapper()
        {
            _platfromServices.trackState1("BrowseToCatalogClicked");
            _navService.PushCachedTopPageAsync(typeof(CatalogPageViewModel));
            // Resets the catalog filters on the cached page so a browse always starts unfiltered.
            Helper.Instance.ResetFilterPages("CatalogFilter", "CatalogCatalogFilter", Helper.Instance.GetCachedPages(typeof(CatalogPageViewModel).ToString()) as Page);
            MessagingCenter.Send(this, "UpdateCatalogButton");

        }
        private IObservable<PaginatedObject<LearningObject>> FetchMoreLO(string s)
        {
            // The spinner is shown only in the immersive layout and only while no my-learning data
            // is cached.
            if (ShowImmersiveLayout && !Helper.Instance.hasMyLearning)
                this.IsLoading = true;
            
            // Clearing _lastloid makes the next fetch start over from the first page.
            this._lastloid = "";
            // The fetch function has s and the cancellation token bound in advance. DataStore then
            // handles caching and updating under the mylearning_home key.
            return Observable.StartAsync(() => DataStore.Instance.GetPaginatedObjectAndUpdate<LearningObject>(this.getKey("mylearning_home", false), s, new Func<string, CancellationToken, Task<HttpResponseMessage>>(FetchFunctions.GetHomeLearning).Partial(s, Helper.Instance.TokenSource.Token), Helper.Instance.TokenSource))
                             .TakeUntil(Observable.Merge(_navService.CancelSubscrption));
        }

        private void PerformActionOnReceivingDataLO(PaginatedObject<LearningObject> x)
        {
            if(ShowImmersiveLayout)
            {
                // An empty-training message is shown only when online, because offline an empty
                // list may just mean the data could not be loaded.
                NoTrainingMsgVisible = this.IsOnline;
                IsLoading = false;
            }
        }

        /// <summary>
        /// In the immersive layout with cached my-learning data, this handler only stores the new
        /// page. Otherwise it rebuilds the recently visited list, then updates it again when the
        /// data signals a reset.
        /// </summary>
        private void PerformActionOnReceivingDataLO2(PaginatedObject<LearningObject> x) {
            if (ShowImmersiveLayout && Helper.Instance.hasMyLearning)
            {
                Helper.Instance.SetMyLearningData(this.getKey("mylearning_home", false), x);
            } else {
                bool alreadyReset = false;
                // A new list is created on every call, so items from earlier pages never carry
                // over.
                RecentlyVisitedItemSource = new ReactiveList<LearningObject>();
                if (x != null && x.Data != null)
                {
                    PaginatedLO = x;
                    RecentlyVisitedItemSource.AddRange(x.Data);
                    MyLearningEmptyList = false;

                    // lodisp keeps the subscription so it can dispose itself after handling the
                    // first reset.
                    lodisp = x.Data.ShouldReset
                                 .TakeUntil(Observable.Merge(_navService.CancelSubscrption))
                                 .Subscribe(y =>
                                 {
                                     if (!alreadyReset)
                                     {
                                         alreadyReset = true;
                                         // Copies the data to a list before merging it into the
                                         // visible list.
                                         List<LearningObject> l = x.Data.ToList();
                                         Helper.Instance.PopulateUpdatedData(l, RecentlyVisitedItemSource);

                                         if (RecentlyVisitedItemSource != null && RecentlyVisitedItemSource.Count > 0)
                                         {
                                             MyLearningEmptyList = false;
                                         }
                                         else
                                         {
                                             MyLearningEmptyList = true;
                                         }
                                         // The cached my-learning data is updated only after the
                                         // merge, so it always matches what is shown.
                                         Helper.Instance.SetMyLearningData(this.getKey("mylearning_home", false), x);
                                         if (ShowImmersiveLayout && x.Data.Count > 0)
                                             NoTrainingMsgVisible = false;

                                         lodisp?.Dispose();
                                     }
                                 });
                    if (ShowImmersiveLayout)
                    {
                        // Because x.Data is not null inside this branch, only Count == 0 can be
                        // true here.
                        if (x.Data == null || x.Data?.Count == 0)
                        {
                            NoTrainingMsgVisible = this.IsOnline;
                            MyLearningEmptyList = true;
                        }
                        else
                        {
                            NoTrainingMsgVisible = false;
                            MyLearningEmptyList = false;
                        }
                    }                        
                }
                if (ShowImmersiveLayout)
                {
                    IsLoading = false;
                }
            }          
        }

        private void PerformActionOnRefresh()
        {
            // A refresh is started only when online, but IsRefreshing is set either way, so the
            // pull indicator always gets its state.
            if (this.IsOnline)
                Refresh();

            IsRefreshing = true;
        }

        private async void PerformActionOnRecCardTapped(Recommendation RecParam)
        {
            if (RecParam != null && RecParam.LO != null)
            {
                if (RecParam.LO?.IsEnhancedLP ?? false)
                {
                    await _platfromServices.ShowAlert(Strings.Alert, Strings.EnhancedLPNotSupported, Strings.Ok);
                    return;
                }

                // When the button reads Start, the item is enrolled and then launched straight
                // away. Any other label opens the details page instead.
                if (Helper.Instance.RecoButtonValue(RecParam.LO).Equals(Strings.Start))
                {
                    await this.enrollLOAsync(RecParam);
                    // On iOS, vendor content turns off URL protocol registration before launch.
                    if (RecParam.LO.IsFromVendor && Xamarin.Forms.Device.OS == TargetPlatform.iOS)
                    {
                        Helper.Instance.ShouldRegisterUrlProtocol = false;
                    }

                    if (RecParam.LO?.AuthorNames?.Contains("LinkedIn Learning") ?? false)
                    {
                        // Finds the instance the learner is enrolled in. If there is no match,
                        // IndexOf returns -1 and the launch is skipped. If there are no instances
                        // at all, the index falls back to 0.
                        int lio_index = RecParam.LO.LearningObjInstance?.IndexOf(RecParam.LO.LearningObjInstance.Where(y => y.Id == RecParam.LO.EnrolledLO?.EnrolledLOInstance?.Id).FirstOrDefault()) ?? 0;
                        if (lio_index >= 0)
                        {
                            Helper.Instance.handleLinkedInContent(RecParam.LO.Id, RecParam.LO.LearningObjInstance?[lio_index].LOResources[0].Id, RecParam.LO.LearningObjInstance?[lio_index].LOResources[0]?.Resources[0].Id);
                        }
                    }
                    else if (RecParam.LO.EnrolledLO != null)
                    {
                        LearningObject RVParam = RecParam.LO;

                        if (RVParam?.AuthorNames?.Contains("LinkedIn Learning") ?? false)
                        {

                            // Locally held instance or resource data may be incomplete. If
                            // launching from it throws, the minimal object is fetched from the API
                            // and the launch is tried again.
                            try
                            {
                                int lio_index = RVParam.LearningObjInstance?.IndexOf(RVParam.LearningObjInstance.Where(y => y.Id == RVParam.EnrolledLO?.EnrolledLOInstance?.Id).FirstOrDefault()) ?? 0;
                                if (lio_index >= 0)
                                {
                                    Helper.Instance.handleLinkedInContent(RVParam.Id, RVParam.LearningObjInstance?[lio_index].LOResources[0].Id, RVParam.LearningObjInstance?[lio_index].LOResources[0]?.Resources[0].Id);
                                }
                            }
                            catch (Exception e)
                            {
                                var api = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();
                                var convertService = Locator.Current.GetService<IJsonApiConverter>();
                                try
                                {
                                    var result = await api.UserInitiated.GetMinimalLearningObject(RVParam.Id, Authorize.Instance.getAuthForHeader());
                                    // A failed call or status throws here, which leads to the
                                    // fallback of opening the item's details page.
                                    result.EnsureSuccessStatusCode();
                                    var res = await convertService.Convert<LearningObject>(result, null);
                                    var loResult = res as LearningObject;

                                    int lio_index = loResult.LearningObjInstance?.IndexOf(loResult.LearningObjInstance.Where(y => y.Id == loResult.EnrolledLO?.EnrolledLOInstance?.Id).FirstOrDefault()) ?? 0;
                                    if (lio_index >= 0)
                                    {
                                        Helper.Instance.handleLinkedInContent(loResult.Id, loResult.LearningObjInstance?[lio_index].LOResources[0].Id, loResult.LearningObjInstance?[lio_index].LOResources[0]?.Resources[0].Id);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    DisableView = true;
                                    Helper.Instance.NavigateToPage(RVParam.Id);
                                }

                            }


                        }
                        else
                        {
                            DisableView = true;
                            // Enrolled content that is not LinkedIn Learning opens in a web view
                            // by its id.
                            _navService.PushAsync(new WebViewPageViewModel(RecParam.LO.Id, null, false, "", "", false));
                        }
                    }
                }
                else
                {
                    Helper.Instance.NavigateToPage(RecParam.LO.Id, RecParam.LO);

                }


            }
        }

        /// <summary>
        /// Opens a recently visited card. LinkedIn Learning content launches through its enrolled
        /// instance. Any other content opens in a web view unless it is an enhanced learning path.
        /// </summary>
        private async void PerformActionOnRvCardTapped(LearningObject RVParam)
        {
            if (RVParam != null)
            {
                if (RVParam.IsFromVendor && Xamarin.Forms.Device.OS == TargetPlatform.iOS)
                {
                    Helper.Instance.ShouldRegisterUrlProtocol = false;
                }

                if (RVParam?.AuthorNames?.Contains("LinkedIn Learning") ?? false)
                {
                    try
                    {
                        int lio_index = RVParam.LearningObjInstance?.IndexOf(RVParam.LearningObjInstance.Where(y => y.Id == RVParam.EnrolledLO?.EnrolledLOInstance?.Id).FirstOrDefault()) ?? 0;
                        if (lio_index >= 0)
                        {
                            Helper.Instance.handleLinkedInContent(RVParam.Id, RVParam.LearningObjInstance?[lio_index].LOResources[0].Id, RVParam.LearningObjInstance?[lio_index].LOResources[0]?.Resources[0].Id);
                        }
                    }
                    catch (Exception e)
                    {
                        var api = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();
                        var convertService = Locator.Current.GetService<IJsonApiConverter>();
                        try
                        {
                            var result = await api.UserInitiated.GetMinimalLearningObject(RVParam.Id, Authorize.Instance.getAuthForHeader());
                            result.EnsureSuccessStatusCode();
                            var res = await convertService.Convert<LearningObject>(result, null);
                            var loResult = res as LearningObject;

                            int lio_index = loResult.LearningObjInstance?.IndexOf(loResult.LearningObjInstance.Where(y => y.Id == loResult.EnrolledLO?.EnrolledLOInstance?.Id).FirstOrDefault()) ?? 0;
                            if (lio_index >= 0)
                            {
                                Helper.Instance.handleLinkedInContent(loResult.Id, loResult.LearningObjInstance?[lio_index].LOResources[0].Id, loResult.LearningObjInstance?[lio_index].LOResources[0]?.Resources[0].Id);
                            }
                        }
                        catch (Exception ex)
                        {
                            // When the LinkedIn launch fails twice, the item's details page is
                            // opened instead, without DisableView.
                            Helper.Instance.NavigateToPage(RVParam.Id);
                        }

                    }


                }
                else
                {
                    if (RVParam.IsEnhancedLP)
                    {
                        await _platfromServices.ShowAlert(Strings.Alert, Strings.EnhancedLPNotSupported, Strings.Ok);
                        return;
                    }

                    DisableView = true;
                    _navService.PushAsync(new WebViewPageViewModel(RVParam.Id, null, false, "", "", false));
                }

            }
        }

        private async void PerformActionOnRecommendationTapped(Recommendation RecParam)
        {
            // Offline taps raise the error state instead of navigating.
            if (!IsOnline)
            {
                ErrorHandling = true;
                return;
            }
            if (RecParam != null && RecParam.LO != null)
            {
                if (RecParam.LO.IsEnhancedLP)
                {
                    await _platfromServices.ShowAlert(Strings.Alert, Strings.EnhancedLPNotSupported, Strings.Ok);
                    return;
                }

                DisableView = true;
                Helper.Instance.NavigateToPage(RecParam.LO.Id, RecParam.LO);
                // Stops the home screen from reloading when it appears again after this page is
                // closed.
                shouldNotRefreshOnAppearing = true;

            }
        }

        private async void PerformActionOncardview(LearningObject LO)
        {
            if (!IsOnline)
            {
                ErrorHandling = true;
                return;
            }

            if (LO != null)
            {
                if (LO.IsEnhancedLP)
                {
                    await _platfromServices.ShowAlert(Strings.Alert, Strings.EnhancedLPNotSupported, Strings.Ok);
                    return;
                }

                DisableView = true;
                Helper.Instance.NavigateToPage(LO.Id, LO);
                shouldNotRefreshOnAppearing = true;
            }
        }
        private void PerformActionOncatalogCardview(Catalog catalog)
        {
            if (catalog != null)
            {
                DisableView = true;
                Helper.Instance.SetBrowseByCatalogId(catalog.Id);
                _navService.PushCachedTopPageAsync(typeof(CatalogPageViewModel));
                Helper.Instance.ResetFilterPages("CatalogFilter", "CatalogCatalogFilter", Helper.Instance.GetCachedPages(typeof(CatalogPageViewModel).ToString()) as Page);
                MessagingCenter.Send(this, "UpdateCatalogButton");

            }
        }

        private void performActionOnPostCardTap(Post post)
        {
            // Also false when post is null, so a null post is ignored.
            if (post is Post)
            {
                DisableView = true;
                Helper.Instance.NavigateToViewPostPage(post.Id,false);
                shouldNotRefreshOnAppearing = true;
            }
        }

        private void PerformActionOnAnnouncementTapped(MastheadAnnouncementData ann)
        {
            if (ann != null)
            {
                _platfromServices.OpenUrl(ann.ActionUrl);
            }
        }

        private void PerformActionOnImageSwiped(ItemSwipedEventArgs ann)
        {
            // Only the first metadata entry of the selected masthead item sets its content type.
            // If there is none, the swipe does nothing.
            if(SelectedMastHeadItem?.ContentMetaData[0]?.ContentType is null)
            {
                return;
            }
            string contentType = SelectedMastHeadItem?.ContentMetaData[0]?.ContentType;

            if (contentType.Equals("VIDEO") || contentType.Equals("AUDIO"))
            {
                // Media still playing on the card being swiped away is paused.
                DependencyService.Get<IPlatformServices>()?.PauseVideos();
            }
        }

        private void performActionOnRecoRefresh()
        {
            // Re-runs the pending-list command with the stored parameter and shows the refresh
            // indicator.
            Observable.Return(this.immersiveRV_param).InvokeCommand(GetPendingLOList);
            IsRefreshing = true;
        }
        private void performActionOnRecoAdminRefresh()
        {
            Observable.Return("announcement").InvokeCommand(GetHomeAdminRecommendations);
            IsRefreshing = true;
        }
        private void performActionOnRecoPeerRefresh()
        {
            Observable.Return("peer_group").InvokeCommand(GetHomePeerRecommendations);
            IsRefreshing = true;
        }
        private void performActionOnRecoSkillRefresh()
        {
            Observable.Return("skill_interest").InvokeCommand(GetHomeRecommendations);
            IsRefreshing = true;
        }

        private void PerformActionOnNoBoardDataReceived(Exception ex) {
            // A failed boards load is shown as an empty catalog list.
            BrowseByCatalogEmptyList = true;
        }
        private async Task<Recommendation> performActionOnEnroll(Recommendation x)
        {
            return await enrollLOAsync(x);
        }

        IObservable<ReactiveList<LearningObject>> CheckForReachEndRL(LearningObject lo)
        {
            // With no paging state or no next link there is nothing more to load.
            if (PaginatedLO == null || PaginatedLO.Next == null)
                return Observable.Empty<ReactiveList<LearningObject>>();
            // More is fetched only when the list holds a whole multiple of 10 items and the item
            // shown is the last one; a short page means nothing more is expected.
            if (ShowImmersiveLayout && RecentlyVisitedItemSource.Count() > 0 && RecentlyVisitedItemSource.Count() % 10 == 0 && RecentlyVisitedItemSource.ToList().FindIndex(z => z.Id == lo.Id) == RecentlyVisitedItemSource.Count() - 1)
            {
                // Remembering the last trigger item keeps repeated appearance of the same last
                // cell from fetching the same page twice.
                if (_lastloid != lo.Id)
                {
                    IsLoading = true;
                    _lastloid = lo.Id;
                    // The fetch is abandoned when the navigation service signals cancellation, so
                    // a page arriving after leaving the screen is dropped.
                    return Observable.StartAsync(()=> DataStore.Instance.getNextData(PaginatedLO, getKey("home_mylearning", true), Helper.Instance.TokenSource, true)).TakeUntil(Observable.Merge(_navService.CancelSubscrption));
                }
            }
            return Observable.Empty<ReactiveList<LearningObject>>();
        }

        async void CheckReachedToEndRL(ReactiveList<LearningObject> x)
        {
            bool alreadyReset = false;
            bool alreadyAdded = false;
            IDisposable fetchmore = null;
            // A non-empty result is added at once; otherwise the items may arrive later and are
            // added when the list signals a reset.
            if (!x.IsEmpty)
            {
                alreadyAdded = true;
                var list = x.ToList();
                // Each item's offline flag is set from its stored download count before it is
                // shown.
                foreach (var item in list ?? Enumerable.Empty<LearningObject>())
                {
                    var count = await DataStore.Instance.GetDownloadCount(item.Id + "_downloaded");
                    item.IsAvailableOffline = count > 0 ? true : false;
                }
                RecentlyVisitedItemSource.AddRange(list);
                IsLoading = false;
            }
            fetchmore = x.ShouldReset.TakeUntil(_navService.CancelSubscrption).Subscribe(async z =>
            {
                // The two flags make sure one page is added at most once, whether it came filled
                // or arrived through the reset signal.
                if (!alreadyReset && !alreadyAdded)
                {
                    alreadyReset = true;
                    var list = x.ToList();
                    foreach (var item in list ?? Enumerable.Empty<LearningObject>())
                    {
                        var count = await DataStore.Instance.GetDownloadCount(item.Id + "_downloaded");
                        item.IsAvailableOffline = count > 0 ? true : false;
                    }
                    RecentlyVisitedItemSource.AddRange(list);
                    // Once the late items are added the reset subscription is no longer needed.
                    fetchmore?.Dispose();
                    IsLoading = false;
                }
            });
            IsLoading = false;
        }

        IObservable<ReactiveList<Recommendation>> CheckForReachEndReco(Recommendation rec)
        {
            // Matching is by the recommended object's id, while the duplicate check below uses the
            // recommendation's own id.
            if (RecoItemSource.Count() > 0 && RecoItemSource.Count() % 10 == 0 && RecoItemSource.ToList().FindIndex(z => z.LO.Id == rec.LO.Id) == RecoItemSource.Count() - 1)
            {
                if (_lastrecid != rec.Id)
                {
                    IsLoading = true;
                    _lastrecid = rec.Id;
                    return Observable.StartAsync(()=> DataStore.Instance.getNextData(PaginatedRec, getRecommendationKey("home_recommendation", true), Helper.Instance.TokenSource, true)).TakeUntil(Observable.Merge(_navService.CancelSubscrption));
                }
            }
            return Observable.Empty<ReactiveList<Recommendation>>();
        }

        void CheckReachedToEndReco(ReactiveList<Recommendation> x)
        {
            bool alreadyReset = false;
            bool alreadyAdded = false;
            IDisposable fetchmore = null;
            if (!x.IsEmpty)
            {
                alreadyAdded = true;
                // A new list holding old and new items is assigned instead of appending, so the
                // property change is raised and bindings refresh.
                var list = new ReactiveList<Recommendation>();
                list.AddRange(RecoItemSource);
                list.AddRange(x);
                this.RecoItemSource = list;
                IsLoading = false;
                // Replacing the list leaves the previous one for collection, which is why a
                // collection check follows.
                checkGCNeeded();
            }
            fetchmore = x.ShouldReset.TakeUntil(Observable.Merge(_navService.CancelSubscrption)).Subscribe(async z =>
            {
                if (!alreadyReset && !alreadyAdded)
                {
                    alreadyReset = true;
                    var list = new ReactiveList<Recommendation>();
                    list.AddRange(RecoItemSource);
                    list.AddRange(x);
                    this.RecoItemSource = list;
                    fetchmore?.Dispose();
                    IsLoading = false;
                }
            });
            IsLoading = false;
        }

        IObservable<ReactiveList<UserInfo>> LoadMoreRanksNew(Unit async)
        {
            if (PaginatedLeaderBoard == null || PaginatedLeaderBoard.Next == null)
            {
                return Observable.Empty<ReactiveList<UserInfo>>();
            }
            return Observable.StartAsync(() => DataStore.Instance.getNextData(PaginatedLeaderBoard, getLeaderboardKey("home_ranks", true), Helper.Instance.TokenSource, true)).TakeUntil(Observable.Merge(_navService.CancelSubscrption));
        }

        void UpdateRankCountNew(ReactiveList<UserInfo> x)
        {
            if (x == null || x.Count == 0)
                return;
            for (int i = 0; i < x.Count; i++)
            {
                if (x[i].Id.Equals(userId))
                {
                    Leaderboard userMe = new Leaderboard();
                    userMe.AvatarUrl = x[i].AvatarUrl;
                    // Rank is 1-based and counts every user on pages already scanned: with 20
                    // users counted and the user at index 4 of this page, the rank is 25.
                    userMe.Ranking = (alreadyCountedUsers + i + 1) + ". ";
                    userMe.UserName = x[i].Name;
                    userMe.Points = x[i].PointsEarned;
                    userMe.IsCurrentUser = true;
                    ShowRankSeparately = true;

                    UserRankEntry.Clear();
                    UserRankEntry.Add(userMe);
                    Helper.Instance.SetUserRankEntry(UserRankEntry);
                    return;
                }
            }

            // The user is not on this page, so its size is added to the running offset before the
            // next page is requested; the recursion stops when a page is empty or no next page
            // exists.
            alreadyCountedUsers += x.Count;
            // Re-entering the fetch command makes this page walk continue until the user is found,
            // which can load the whole leaderboard.
            Observable.Return(Unit.Default).InvokeCommand(FetchMoreRanksNew);
        }

        IObservable<ReactiveList<UserInfo>> LoadMoreRanks(Unit async)
        {
            if (PaginatedLeaderBoard == null || PaginatedLeaderBoard.Next == null)
            {
                return Observable.Empty<ReactiveList<UserInfo>>();
            }
            return Observable.StartAsync(() => DataStore.Instance.getNextData(PaginatedLeaderBoard, getLeaderboardKey("home_ranks", true), Helper.Instance.TokenSource, true)).TakeUntil(Observable.Merge(_navService.CancelSubscrption));
        }

        async void UpdateRankCount(ReactiveList<UserInfo> x)
        {
            if (x == null || x.Count == 0)
                return;
            for (int i = 0; i < x.Count; i++)
            {
                if (x[i].Id.Equals(userId))
                {
                    Leaderboard userMe = new Leaderboard();
                    userMe.AvatarUrl = x[i].AvatarUrl;
                    userMe.Ranking = (alreadyCountedUsers + i + 1) + ". ";
                    userMe.UserName = x[i].Name;
                    userMe.Points = x[i].PointsEarned;
                    userMe.IsCurrentUser = true;
                    ShowRankSeparately = true;
                   
                    UserRankEntry.Clear();
                    UserRankEntry.Add(userMe);
                    Helper.Instance.SetUserRankEntry(UserRankEntry);
                    return;
                }
            }

            alreadyCountedUsers += x.Count;
            Observable.Return(Unit.Default).InvokeCommand(FetchMoreRanks);
        }
       
        IObservable<ReactiveList<Count>> GetLOCountAsync()
        {
            return Observable.StartAsync(() => DataStore.Instance.GetObjectListAndUpdate<Count>("locounts", FetchFunctions.GetPendingLOCount, Helper.Instance.TokenSource)).TakeUntil(Observable.Merge(_navService.CancelSubscrption));
        }

        /// <summary>
        /// Clearing the loading flag here keeps the spinner from staying on after a failed fetch.
        /// </summary>
        void HandleErrors(Exception ex)
        {
            IsLoading = false;
            ErrorHandling = true;
        }

        private void OnCatalogListLoaded (ReactiveList<Catalog> x)
        {
            // In the immersive layout with a catalog already held by Helper, only the cached
            // catalog is replaced; the bound list and empty flag stay as they are.
            if (ShowImmersiveLayout && Helper.Instance.hasCatalogList) {
                if (x != null) {
                    Helper.Instance.SetCatalogData (x);
                }
                return;
            }
            if (x == null) {
                BrowseByCatalogEmptyList = true;
                return;
            }
            // Captured by the ShouldReset handler so it acts on the first reset only, even if the
            // subscription is not yet assigned when that reset arrives.
            bool alreadyReset = false;
            CatalogItemSource.Clear ();
            // The same lock on x is taken inside the handler, so a reset cannot copy the list
            // while the initial fill is still running.
            lock (x) {
                CatalogItemSource.AddRange (x);
                Helper.Instance.SetCatalogData (x);
                BrowseByCatalogEmptyList = false;
                // The subscription ends at the first reset or when navigation signals
                // CancelSubscrption, whichever comes first.
                catalogdisp = x.ShouldReset
                    .TakeUntil (_navService.CancelSubscrption)
                    .Subscribe (y => {
                        if (!alreadyReset) {
                            alreadyReset = true;
                            List<Catalog> updated;
                            lock (x) {
                                // Copied under the lock so the merge below iterates a snapshot
                                // rather than the live list.
                                updated = x.ToList ();
                            }
                            lock (CatalogItemSource) {
                                // Only catalogs not already shown are added; entries that vanished
                                // from x stay visible.
                                foreach (var catalog in updated) {
                                    if (!CatalogItemSource.Contains (catalog)) {
                                        CatalogItemSource.Add (catalog);
                                    }
                                }
                            }
                            Helper.Instance.SetCatalogData (x);
                            // Disposed after handling so later resets of x no longer touch this
                            // view model.
                            catalogdisp?.Dispose ();
                            if (CatalogItemSource.Count == 0) {
                                BrowseByCatalogEmptyList = true;
                                return;
                            }
                            BrowseByCatalogEmptyList = false;
                        }
                    });
            }
        }

        /// <summary>
        /// Clears _lastrecid before a fresh first page; the request is abandoned if
        /// CancelSubscrption fires before it completes.
        /// </summary>
        private IObservable<PaginatedObject<Recommendation>> GetRecoBasedOnSkill (Func<Task<PaginatedObject<Recommendation>>> request)
        {
            _lastrecid = "";
            return Observable.StartAsync (request)
                .TakeUntil (Observable.Merge<Unit> (_navService.CancelSubscrption));
        }

        private void OnRecoBasedOnSkillLoaded (PaginatedObject<Recommendation> x)
        {
            // In the immersive layout with skill recommendations already cached, only the Helper
            // copy is updated and the bound list is left untouched.
            if (ShowImmersiveLayout && Helper.Instance.hasRecoSkill) {
                if (x != null && x.Data != null) {
                    Helper.Instance.SetRecoSkillData (x);
                }
                return;
            }
            // Guards the handler below so only the first ShouldReset of x.Data rebuilds the list.
            bool alreadyReset = false;
            NoTrainingMsgVisible = false;
            // A new list replaces the old one, so the view rebinds instead of seeing individual
            // removals.
            RecoItemSource = new ReactiveList<Recommendation> ();
            if (x != null && x.Data != null) {
                PaginatedRec = x;
                PaginatedRecoBasedOnSkill = x;
                // A threshold of 2 lets the list ask for more when two items from the end; -1
                // turns that off when there is no next page.
                ItemTresholdRecoSkill = PaginatedRecoBasedOnSkill.Next != null ? 2 : -1;
                RecoItemSource.AddRange (x.Data);
                Helper.Instance.SetRecoSkillData (x);
                recSkilllodisp = x.Data.ShouldReset
                    .TakeUntil (Observable.Merge<Unit> (_navService.CancelSubscrption))
                    .Subscribe (y => {
                        if (!alreadyReset) {
                            alreadyReset = true;
                            var updated = x.Data.ToList ();
                            // If the list was still empty it is filled directly; otherwise it is
                            // cleared and rebuilt through PopulateUpdatedData from the snapshot. A
                            // reset to zero items changes nothing.
                            if (RecoItemSource.Count == 0 && x.Data.Count > 0) {
                                RecoItemSource.AddRange (x.Data);
                                RecoInterestEmptyList = false;
                                Helper.Instance.SetRecoSkillData (x);
                            } else if (x.Data.Count > 0) {
                                RecoItemSource.Clear ();
                                Helper.Instance.PopulateUpdatedData (updated, RecoItemSource);
                                RecoInterestEmptyList = false;
                                Helper.Instance.SetRecoSkillData (x);
                            }
                            recSkilllodisp?.Dispose ();
                        }
                    });
                IsLoading = false;
            }
            // Reached with a null page or an empty Data; the no-training message only shows while
            // online, so offline users do not see it for a list that simply could not load.
            if (RecoItemSource.Count == 0) {
                NoTrainingMsgVisible = IsOnline;
                RecoInterestEmptyList = true;
                return;
            }
            NoTrainingMsgVisible = false;
            RecoInterestEmptyList = false;
        }

        private IObservable<PaginatedObject<Recommendation>> GetRecoBasedOnPeer (Func<Task<PaginatedObject<Recommendation>>> request)
        {
            _lastrecid = "";
            return Observable.StartAsync (request)
                .TakeUntil (Observable.Merge<Unit> (_navService.CancelSubscrption));
        }

        /// <summary>
        /// Same flow as the skill list, writing to the peer list, its threshold and
        /// RecoPeerEmptyList.
        /// </summary>
        private void OnRecoBasedOnPeerLoaded (PaginatedObject<Recommendation> x)
        {
            if (ShowImmersiveLayout && Helper.Instance.hasRecoPeer) {
                if (x != null && x.Data != null) {
                    Helper.Instance.SetRecoPeerData (x);
                }
                return;
            }
            bool alreadyReset = false;
            NoTrainingMsgVisible = false;
            RecoPeerItemSource = new ReactiveList<Recommendation> ();
            if (x != null && x.Data != null) {
                // PaginatedRec is shared by all three recommendation lists and ends up holding
                // whichever page was loaded last.
                PaginatedRec = x;
                PaginatedRecoBasedOnPeer = x;
                ItemThresholdRecoPeer = PaginatedRecoBasedOnPeer.Next != null ? 2 : -1;
                RecoPeerItemSource.AddRange (x.Data);
                Helper.Instance.SetRecoPeerData (x);
                recPeerlodisp = x.Data.ShouldReset
                    .TakeUntil (Observable.Merge<Unit> (_navService.CancelSubscrption))
                    .Subscribe (y => {
                        if (!alreadyReset) {
                            alreadyReset = true;
                            var updated = x.Data.ToList ();
                            if (RecoPeerItemSource.Count == 0 && x.Data.Count > 0) {
                                RecoPeerItemSource.AddRange (x.Data);
                                RecoPeerEmptyList = false;
                                Helper.Instance.SetRecoPeerData (x);
                            } else if (x.Data.Count > 0) {
                                RecoPeerItemSource.Clear ();
                                Helper.Instance.PopulateUpdatedData (updated, RecoPeerItemSource);
                                RecoPeerEmptyList = false;
                                Helper.Instance.SetRecoPeerData (x);
                            }
                            recPeerlodisp?.Dispose ();
                        }
                    });
                IsLoading = false;
            }
            if (RecoPeerItemSource.Count == 0) {
                NoTrainingMsgVisible = IsOnline;
                RecoPeerEmptyList = true;
                return;
            }
            NoTrainingMsgVisible = false;
            RecoPeerEmptyList = false;
        }

        private IObservable<PaginatedObject<Recommendation>> GetRecoByAdmin (Func<Task<PaginatedObject<Recommendation>>> request)
        {
            _lastrecid = "";
            return Observable.StartAsync (request)
                .TakeUntil (Observable.Merge<Unit> (_navService.CancelSubscrption));
        }

        /// <summary>
        /// Same flow as the skill list, writing to the admin list, its threshold and
        /// RecoAdminEmptyList.
        /// </summary>
        private void OnRecoByAdminLoaded (PaginatedObject<Recommendation> x)
        {
            if (ShowImmersiveLayout && Helper.Instance.hasRecoAdmin) {
                if (x != null && x.Data != null) {
                    Helper.Instance.SetRecoAdminData (x);
                }
                return;
            }
            bool alreadyReset = false;
            NoTrainingMsgVisible = false;
            RecoAdminItemSource = new ReactiveList<Recommendation> ();
            if (x != null && x.Data != null) {
                PaginatedRec = x;
                PaginatedRecoByAdmin = x;
                ItemThresholdRecoAdmin = PaginatedRecoByAdmin.Next != null ? 2 : -1;
                RecoAdminItemSource.AddRange (x.Data);
                Helper.Instance.SetRecoAdminData (x);
                recAdminlodisp = x.Data.ShouldReset
                    .TakeUntil (Observable.Merge<Unit> (_navService.CancelSubscrption))
                    .Subscribe (y => {
                        if (!alreadyReset) {
                            alreadyReset = true;
                            var updated = x.Data.ToList ();
                            if (RecoAdminItemSource.Count == 0 && x.Data.Count > 0) {
                                RecoAdminItemSource.AddRange (x.Data);
                                RecoAdminEmptyList = false;
                                Helper.Instance.SetRecoAdminData (x);
                            } else if (x.Data.Count > 0) {
                                RecoAdminItemSource.Clear ();
                                Helper.Instance.PopulateUpdatedData (updated, RecoAdminItemSource);
                                RecoAdminEmptyList = false;
                                Helper.Instance.SetRecoAdminData (x);
                            }
                            recAdminlodisp?.Dispose ();
                        }
                    });
                IsLoading = false;
            }
            if (RecoAdminItemSource.Count == 0) {
                NoTrainingMsgVisible = IsOnline;
                RecoAdminEmptyList = true;
                return;
            }
            NoTrainingMsgVisible = false;
            RecoAdminEmptyList = false;
        }

        /// <summary>
        /// async void: exceptions from the video lookup are not returned to the caller.
        /// </summary>
        private async void OnMastheadLoaded (PaginatedObject<MastheadAnnouncementData> x)
        {
            // Unlike the other lists, cached masthead data is not refreshed here at all in the
            // immersive layout.
            if (ShowImmersiveLayout && Helper.Instance.hasMastHeadData) {
                return;
            }
            // An empty page hides the carousel, but still waits for the first reset of Data so the
            // carousel appears once cached announcements arrive.
            if (x == null || x.Data == null || x.Data.IsEmpty) {
                ShowMastHeadCarouselView = false;
                if (x?.Data != null) {
                    bool alreadyReset = false;
                    anndisp = x.Data.ShouldReset
                        .TakeUntil (Observable.Merge<Unit> (_navService.CancelSubscrption))
                        .Subscribe (async y => {
                            if (!alreadyReset) {
                                alreadyReset = true;
                                // A reset that leaves Data empty keeps the carousel hidden.
                                if (x.Data.Count > 0) {
                                    // Videos are looked up before the items are bound so the
                                    // carousel receives announcements with their videos attached.
                                    await Helper.Instance.GetVideosForMastheadAnnouncements (x.Data);
                                    MastheadItemSource.Clear ();
                                    MastheadItemSource.AddRange (x.Data);
                                    ShowMastHeadCarouselView = true;
                                    Helper.Instance.SetMastheadData (x.Data);
                                }
                                anndisp?.Dispose ();
                            }
                        });
                }
                return;
            }
            // The carousel is shown before the await, so it may briefly bind the previous items.
            ShowMastHeadCarouselView = true;
            await Helper.Instance.GetVideosForMastheadAnnouncements (x.Data);
            MastheadItemSource.Clear ();
            MastheadItemSource.AddRange (x.Data);
            Helper.Instance.SetMastheadData (x.Data);
        }

        /// <summary>
        /// Builds a one-shot ShouldReset handler; each call captures its own flag, so handlers for
        /// different pages do not share state.
        /// </summary>
        private Action<Unit> CreateSocialPostsResetHandler (PaginatedObject<Post> x)
        {
            bool alreadyReset = false;
            return async y => {
                if (!alreadyReset) {
                    alreadyReset = true;
                    // An empty reset leaves the current posts and SocialFeedEmptyList unchanged.
                    if (x.Data.Count > 0) {
                        SocialFeedEmptyList = false;
                        PostListSource.Clear ();
                        PostListSource.AddRange (x.Data);
                        Helper.Instance.SetSocialPosts (x.Data);
                    }
                    socialdisp?.Dispose ();
                }
            };
        }

        private Action<Unit> CreateCalendarResetHandler (PaginatedObject<UserCalendar> x)
        {
            bool alreadyReset = false;
            return async y => {
                if (!alreadyReset) {
                    alreadyReset = true;
                    if (x.Data.Count > 0) {
                        CalendarEventsItemSource.Clear ();
                        CalendarEventsItemSource.AddRange (x.Data);
                        // Called after the list is refilled so the special dates reflect the new
                        // events.
                        AddSpecialDateWithCalendarEvent ();
                        Helper.Instance.SetCalendarData (x.Data);
                    }
                    caldisp?.Dispose ();
                }
            };
        }

        private Action<Unit> CreateLeaderboardResetHandler (PaginatedObject<UserInfo> x)
        {
            bool alreadyReset = false;
            return async y => {
                if (!alreadyReset) {
                    alreadyReset = true;
                    if (x.Data.Count > 0) {
                        UserLeaderboard.Clear ();
                        UserLeaderboard.AddRange (x.Data);
                        // Rebuilds the leaderboard display from UserLeaderboard, so it must follow
                        // the refill.
                        FillLeaderBoard ();
                    }
                    leaderboarddisp?.Dispose ();
                }
            };
        }

		#region ENUM
        /// <summary>
        /// The order of these values matches the tile titles built in InitloUnitSkills before any
        /// reversal.
        /// </summary>
        public enum RecoTab
        {
            RecentlyVisited,
            AdminReco,
            SkillReco,
            PeerReco
        }
		#endregion
        
		#region Public Methods
		public void InitloUnitSkills(bool allowTabPosChange = true)
		{
            try
            {

                List<string> tiles = new List<string>()
            {
                AppResources.Continue_Learning,
                AppResources.Admin_Reco_Text,
                AppResources.Skillbased_Reco_Title,
                AppResources.Peer_Reco_Text
            };


                // Only the first call reverses the tiles, because the flag is cleared right after.
                // For example, the first call yields Peer, Skill, Admin, Continue, and every later
                // call yields Continue, Admin, Skill, Peer.
                if (AllowTabPositionChange)
                {
                    tiles.Reverse();
                    AllowTabPositionChange = false;
                   


                }
                TabList = tiles;
            }
            catch(Exception ex) { Crashes.TrackError(ex); }
		}
        #region property
        private bool AllowTabPositionChange { get; set; } = true;

        #endregion property
		#endregion

		#region supporting methods

		private void GetCatalog()
		{
			var alreadyReset = false;
			CatalogDataSource = DataStore.Instance.GetCatalogActivitiesAndUpdate(async (x) =>
			{
				// The callback applies only the first delivery it receives for this call to
				// GetCatalog. A later delivery to the same callback is ignored until GetCatalog
				// runs again with a fresh flag.
				if (!alreadyReset)
				{
					alreadyReset = true;
					var temp = x.ToList();
                    // The lock guards the shared collection while it is merged. Contains skips
                    // items already present, so a repeated catalog fetch adds no duplicates, as
                    // judged by Catalog's equality.
                    lock (this.CatalogItemSource)
                    {
                        foreach (Catalog item in temp)
						{
							if (!this.CatalogItemSource.Contains(item))
								this.CatalogItemSource.Add(item);
						}
                    }
					Helper.Instance.SetCatalogData(x);
					// The pending catalog subscription is disposed once the first data has been
					// applied.
					this.catalogdisp?.Dispose();

					// The empty flag is derived from the merged list, not from x. If nothing new
					// arrives but items remain from before, the flag stays false.
					if (this.CatalogItemSource.Count == 0)
					{
						this.BrowseByCatalogEmptyList = true;
					}
					else
					{
						this.BrowseByCatalogEmptyList = false;
					}
				}
			}, x => x.Id != null && x.LoType == LearningObjectType.course, false, true);
		}


		private void GetSkillReco()
		{
			var alreadyReset = false;

			CheckCategoryToUpdateAndRefetch();

			// The cache key is built from the "myReco_" prefix plus the category, so each
			// recommendation type is cached apart.
			var key = this.getRecommendationKey("myReco_" + "skill_based");
			var category = "skill_based";
            RecoSkillDataSource = DataStore.Instance.GetPaginatedObjectAndUpdate<Recommendation>(key, category, FuncExtensions.Partial(FetchFunctions.GetHomeRecommendations, category, Helper.Instance.TokenSource.Token), Helper.Instance.TokenSource ,null,true,3).Subscribe(async x =>
            {
                if (!alreadyReset)
                {
                    alreadyReset = true;
                     var temp = x.Data.ToList();
                    // On the first fill, the items are appended directly. After that, the list is
                    // cleared and rebuilt from the new data. A delivery with no items changes
                    // neither the list, the empty flag nor the stored data.
                    if(this.RecoItemSource.Count==0 && x.Data.Count>0)
                    {
                        this.RecoItemSource.AddRange(x.Data);
                        this.RecoInterestEmptyList=false;
                        Helper.Instance.SetRecoSkillData(x);
                    }
                    else if(x.Data.Count>0)
                    {
                        this.RecoItemSource.Clear();
                        Helper.Instance.PopulateUpdatedData(temp, this.RecoItemSource);
                        this.RecoInterestEmptyList=false;
                        Helper.Instance.SetRecoSkillData(x);
                    }

                    // The loader subscription is disposed after the first delivery, even when that
                    // delivery had no items.
                    this.recSkilllodisp?.Dispose();
                }
            }, x => (x != null)
              , x => (x == null));

		}

		private void GetPeerReco()
		{
			var alreadyReset = false;

			CheckCategoryToUpdateAndRefetch();

			var key = this.getRecommendationKey("myReco_" + "peer_based");
			var category = "peer_based";
            RecoPeerDataSource = DataStore.Instance.GetPaginatedObjectAndUpdate<Recommendation>(key, category, FuncExtensions.Partial(FetchFunctions.GetHomeRecommendations, category, Helper.Instance.TokenSource.Token), Helper.Instance.TokenSource,null,true,3).Subscribe(async x =>
            {
                if (!alreadyReset)
                {
                    alreadyReset = true;
                    var temp = x.Data.ToList();
                   if(this.RecoPeerItemSource.Count==0 && x.Data.Count>0)
                   {
                        this.RecoPeerItemSource.AddRange(x.Data);
                        this.RecoPeerEmptyList=false;
                        Helper.Instance.SetRecoPeerData(x);
                   }
                   else if(x.Data.Count >0)
                   {
                        this.RecoPeerItemSource.Clear();
                        Helper.Instance.PopulateUpdatedData(temp,this.RecoPeerItemSource);
                        this.RecoPeerEmptyList=false;
                       Helper.Instance.SetRecoPeerData(x);
                   }

                    this.recPeerlodisp?.Dispose();
                }
            }, x => (x != null)
              , x => (x == null));
		}

		private void FetchAdminReco()
		{
			var alreadyReset = false;

			CheckCategoryToUpdateAndRefetch();

			var key = this.getRecommendationKey("myReco_" + "admin_generated");
			var category = "admin_generated";
            RecoAdminDataSource = DataStore.Instance.GetPaginatedObjectAndUpdate<Recommendation>(key, category, FuncExtensions.Partial(FetchFunctions.GetHomeRecommendations, category, Helper.Instance.TokenSource.Token), Helper.Instance.TokenSource,false,true,3).Subscribe(async x =>
            {
                if (!alreadyReset)
                {
                    alreadyReset = true;
                    var temp = x.Data.ToList();
                    if(this.RecoAdminItemSource.Count==0 && x.Data.Count>0)
                    {
                        this.RecoAdminItemSource.AddRange(x.Data);
                        this.RecoAdminEmptyList = false;
                        Helper.Instance.SetRecoAdminData(x);
                    }
                    else if(x.Data.Count >0)
                    {
                        this.RecoAdminItemSource.Clear();
                        Helper.Instance.PopulateUpdatedData(temp, this.RecoAdminItemSource);
                        this.RecoAdminEmptyList = false;
                        Helper.Instance.SetRecoAdminData(x);
                    }

                    this.recAdminlodisp?.Dispose();
                }
            }, x => (x != null), x => (x == null));
        }

		private void RecoDataGetter()
		{
			var alreadyReset = false;
            IsRefreshing = true;
            // Do runs this side effect once per subscriber for each emitted value. The
            // alreadyReset flag limits the loading and refreshing updates to the first value, and
            // records which category was fetched last.
            this.RecoDataSource = DataStore.Instance.GetPaginatedObjectAndUpdate<Recommendation>(this.getRecommendationKey("myReco_" + this.catView), this.catView, FuncExtensions.Partial(FetchFunctions.GetHomeRecommendations, this.catView, Helper.Instance.TokenSource.Token), Helper.Instance.TokenSource, null, false, 3).Do(x => {
                if (!alreadyReset)
                {
                    if (!(this.RecommendationSource is null) && this.RecommendationSource.Count == 0)
                    {
                        IsRecommendationLoading = true;
                    }
                    else
                    {
                        IsRecommendationLoading = false;
                    }
                    IsRefreshing = false;
                    this.lastFetchedRecoCategory = this.catView;
                    alreadyReset = true;
                }
            });


            this.RecoDataSource.Subscribe(x =>
			{
                IsRefreshing = false;
				this.isRecoFilterLoading = true;

				// The recommendation container must exist at index 0 before its source list is
				// filled. It is inserted only if it is missing.
				if (!ItemSource.Where(y => y is RecommendationContainer).Any())
				{
					this.Insert(0, new RecommendationContainer());
				}

				// Null data empties the list. A non-null but empty page returns early and leaves
				// the current items and empty flags as they were.
				if (x?.Data == null) { this.RecommendationSource.Clear(); return; }
				if (x.Data.Count == 0)	return;

				// Items without an LO id, and job aids and none-typed objects, are dropped before
				// they are shown and before the empty flags are set.
				var recoitems = x.Data.Where(y => y.LO?.Id != null && y.LO.LoType != LearningObjectType.jobAid && y.LO.LoType != LearningObjectType.none);

				this.RecommendationSource.Clear();
				// A category not listed here updates no empty flag, but its items are still shown.
				switch (this.catView)
				{
					case "popular":
						if (!recoitems.Any()) {this.PopularRecommendationEmptyList = true;}
						else this.PopularRecommendationEmptyList = false;
						break;
					case "admin_generated":
						if (!recoitems.Any()) {this.AdminRecommendationEmptyList = true;}
						else this.AdminRecommendationEmptyList = false;
						break;
					case "peer_based":
						if (!recoitems.Any()) {this.PeerRecommendationEmptyList = true;}
						else this.PeerRecommendationEmptyList = false;
						break;
					case "skill_based":
						if (!recoitems.Any()) {this.InterestRecommendationEmptyList = true;}
						else this.InterestRecommendationEmptyList = false;
						break;
				}

				this.RecommendationSource.AddRange(recoitems);
				Helper.Instance.SetCategoryData(this.catView, x);

				// The trailing loading placeholder is removed once, and only if it is still the
				// last item.
				if (this.testCancelLoad)
				{
					this.testCancelLoad = false;
					if (ItemSource.Last() is LoadingPlaceholder)
						ItemSource.Remove(ItemSource.Last());
				}

				this.lodisp?.Dispose();
				// The field is set to null after disposal, so a later ?.Dispose() is a no-op.
				this.lodisp = null;
			});
		}

		private void GetRecentlyViewed()
		{
			var alreadyReset = false;
			RecentlyViewedDataSource = DataStore.Instance.GetBookmarksNotInRecoAndUpdate(async (x) =>
			{
				if (!alreadyReset)
				{
					alreadyReset = true;

					var temp = x.ToList();

					// Merges new bookmarks into a list capped at maxRecords. For instance, with a
					// cap of 5 and a full list, temp[0] goes on top and the last entry is dropped,
					// so the count stays 5.
					if (this.RecentlyVisitedItemSource.Count > 0)
					{
						if (this.RecentlyVisitedItemSource.Count == this.maxRecords)
						{
							this.RecentlyVisitedItemSource.Insert(0, temp[0]);
							this.RecentlyVisitedItemSource.RemoveAt(this.RecentlyVisitedItemSource.Count - 1);
						}
						else if (this.RecentlyVisitedItemSource.Count < this.maxRecords)
						{
							// Appends from temp, starting at the current count, until either temp
							// or the cap runs out. With 3 shown, a cap of 5 and temp holding 10,
							// temp[3] and temp[4] are added.
							var updatedListCount = this.RecentlyVisitedItemSource.Count;
							for (int i = updatedListCount; i < this.maxRecords; i++)
							{
								if (i == temp.Count || i >= this.maxRecords) { break; };
								this.RecentlyVisitedItemSource.Add(temp[i]);
							}
							// When temp itself is at the cap, the last shown entry is swapped for
							// temp[0] at the top, so the count does not grow past the cap.
							if (temp.Count == this.maxRecords)
							{
								this.RecentlyVisitedItemSource.RemoveAt(this.RecentlyVisitedItemSource.Count - 1);
								this.RecentlyVisitedItemSource.Insert(0, temp[0]);
							}
						}
					}

					// An empty list is filled with all of temp, without the cap being applied.
					if (this.RecentlyVisitedItemSource.Count == 0)
					{
						foreach (var item in temp)
						{
							this.RecentlyVisitedItemSource.Add(item);
						}
					}

					Helper.Instance.SetRecentlyViewedData(x);
					this.recviewlodisp?.Dispose();

					if (this.RecentlyVisitedItemSource.Count == 0)
					{
						this.RecentlyViewedEmptyList = true;
					}
					else
					{
						this.RecentlyViewedEmptyList = false;
					}
				}
			}, x => (x != null && x.LoType != LearningObjectType.jobAid && x.LoType != LearningObjectType.none && x.LoType != LearningObjectType.sp));
		}

		private void GetAnnouncements()
		{
			var page = 1;
			var alreadyReset = false;
            ulong antilagtimestamp = 0;
			// The first callback handles the value passed straight in, and the second handles a
			// task that is awaited first. Both apply the same rules.
			AnnouncementsDataSource = DataStore.Instance.GetAnnouncementsAndUpdate(page, async x => {
				if (!alreadyReset)
				{
					// Null data or an empty page clears the list and marks it empty without
					// setting alreadyReset, so a later delivery can still fill it.
					if (x == null)
					{
                        Announcements.Clear();
                        CurrentAnnouncementsCount = 0;
						IsAnnouncementLoading = false;

                        if (Announcements.Count == 0 && CurrentAnnouncementsCount == 0)
                        {
                            IsAnnouncementEmpty = true;
                        }
                        return;
					}

					if (x.Data.Count == 0) {
						Announcements.Clear();
                        CurrentAnnouncementsCount = 0;
                        IsAnnouncementLoading = false;
                        IsAnnouncementRead = false;

                        if (Announcements.Count == 0 && CurrentAnnouncementsCount == 0)
                        {
                            IsAnnouncementEmpty = true;
                        }
                        return;
					}

					foreach (var item in x.Data)
					{
						// A plain description is wrapped in an HTML page that links the
						// announcement stylesheet. An HtmlDescription that is already set is left
						// untouched.
						if (item.HtmlDescription == null)
						{
							item.HtmlDescription = "<html><head><link href=\"AnnouncementStyle.css\"rel=\"stylesheet\"type=\"text/css\"></head><body>" + item.Description + "</body></html>";
						}
					}

					// This is set only once there is real data to show, after the null and empty
					// checks have returned.
					alreadyReset = true;

                    if (Announcements.Count== 0 && x.Data.Count > 0)
                    {
                        Announcements.AddRange(x.Data);

                        // The first successful load marks the home masthead as seen, and does so
                        // only once per view model.
                        if (IsFirstTimeLoad is true)
                        {
                            IsFirstTimeLoad = false;
                            //Setting seen to True for DynamicMastHead from Announcements
                            Helper.Instance.homeScreenMasthead.Seen = true;
                        }

                        antilagtimestamp = this.RollTotalTimestamp;
                    }
                    else if (x.Data.Count > 0)
					{
						Announcements.Clear();
						var temp = x.Data.ToList();
                        this.Helper.PopulateUpdatedData(temp, Announcements);
                        antilagtimestamp = this.RollTotalTimestamp;

                        if (IsFirstTimeLoad is true)
                        {
                            IsFirstTimeLoad = false;
                            //Setting seen to True for DynamicMastHead from Announcements
                            Helper.Instance.homeScreenMasthead.Seen = true;
                        }
					}

					if (Announcements.Count == 0)
					{
                        CurrentAnnouncementsCount = 0;
                        IsAnnouncementEmpty = true;
                    }

					// A 150 ms pause comes before the loading indicator is cleared.
					await Task.Delay(150);

					IsAnnouncementLoading = false;

                    // If the device reports a connection but the internet test fails,
                    // GetAnnouncements starts over. The new call has its own page, flag and
                    // timestamp.
                    if (!await Helper.Instance.CheckInternetConnectionTest() && DataStore.Instance.Connectivity.IsConnected)
                    {
                        GetAnnouncements();
						return;
                    }
                }
			}, async x => {
				if (!alreadyReset)
				{
					// The fetch task is awaited here. A null result is handled the same way as a
					// null cached value.
					var feact = await x;

					if (feact == null)
					{
                        Announcements.Clear();
                        CurrentAnnouncementsCount = 0;
                        IsAnnouncementLoading = false;

                        if (Announcements.Count == 0 && CurrentAnnouncementsCount == 0)
                        {
                            IsAnnouncementEmpty = true;
                        }
                        return;
					}

					if (feact.Data.Count == 0) {
						Announcements.Clear();
                        CurrentAnnouncementsCount = 0;
                        IsAnnouncementLoading = false;
                        IsAnnouncementRead = false;

                        if (Announcements.Count == 0 && CurrentAnnouncementsCount == 0)
                        {
                            IsAnnouncementEmpty = true;

                        }
                        return;
					}

					foreach (var item in feact.Data)
					{
						if (item.HtmlDescription == null)
						{
							item.HtmlDescription = "<html><head><link href=\"AnnouncementStyle.css\"rel=\"stylesheet\"type=\"text/css\"></head><body>" + item.Description + "</body></html>";
						}
					}

					alreadyReset = true;

                    if (Announcements.Count == 0 && feact.Data.Count > 0)
                    {
                        Announcements.AddRange(feact.Data);

                        if (IsFirstTimeLoad is true)
                        {
                            IsFirstTimeLoad = false;
                            //Setting seen to True for DynamicMastHead from Announcements
                            Helper.Instance.homeScreenMasthead.Seen = true;
                        }

                        antilagtimestamp = this.RollTotalTimestamp;
                    }
                    else if (feact.Data.Count > 0)
					{
						Announcements.Clear();
						var temp = feact.Data.ToList();

                        this.Helper.PopulateUpdatedData(temp, Announcements);
                        antilagtimestamp = this.RollTotalTimestamp;
					}

					if (Announcements.Count == 0)
					{
                        CurrentAnnouncementsCount = 0;
                        IsAnnouncementEmpty = true;
                    }

					await Task.Delay(150);

					IsAnnouncementLoading = false;

                    if (!await Helper.Instance.CheckInternetConnectionTest() && DataStore.Instance.Connectivity.IsConnected)
                    {
                        GetAnnouncements();
						return;
                    }
                }
			});
        }
		#endregion

        #region Immersive page state
        // What HomeScreenImmersive binds besides the widget lists: the header and side menu, the
        // counts, the type filter and the recommendation pager. The lists whose data nothing in the
        // app provides (card positions, statements, tiles, goals, favourites, subscription days) stay empty.
        string _loggedInUserName, _loggedInUserRole, _altText, _heading, _searchMenuIcon, _backgroundImage, _noRecordmessage, _noOfDaysLeftforSubscriptionText;
        string _backgroundImagePath = "DefaultBackground.png";
        ImageSource _userImageUrl;
        bool _isSideBarPaneOpen, _isNavigationIconShown, _isNavigationIconShownMobile, _showClosingPanel, _showSearchBar = true, _showCalender, _isScanQR;
        bool _mastheadHasAction, _openAllTasks, _isLoading1 = true, _showActivities, _showActivities1, _showRecentActivity, _userEnrollmentsInProgress;
        int _kpiEnrolledCount, _assignedCount, _enrolledCount, _kpiIncompleteCount, _kpiIncompleteCount1, _kpiIncompleteCount12, _kpiPendingApprovalCount, _kpiTotalCount, _kpiUnreadCount;
        ReactiveList<AnnouncementCard> _acknowledgement = new ReactiveList<AnnouncementCard>();
        ReactiveList<string> _softSkillsItems = new ReactiveList<string>();
        ReactiveList<BarItem> _barSeries = new ReactiveList<BarItem>();
        HashSet<string> assignedIds = new HashSet<string>();

        public string loggedInUserName { get => _loggedInUserName; set => this.RaiseAndSetIfChanged(ref _loggedInUserName, value); }
        public string loggedInUserRole { get => _loggedInUserRole; set => this.RaiseAndSetIfChanged(ref _loggedInUserRole, value); }
        public ImageSource UserImageUrl { get => _userImageUrl; set { this.RaiseAndSetIfChanged(ref _userImageUrl, value); this.RaisePropertyChanged(nameof(UserImageUrlMobile)); } }
        public ImageSource UserImageUrlMobile => UserImageUrl;
        public string AltText { get => _altText; set => this.RaiseAndSetIfChanged(ref _altText, value); }
        public string Heading { get => _heading; set => this.RaiseAndSetIfChanged(ref _heading, value); }
        public string SearchMenuIcon { get => _searchMenuIcon; set => this.RaiseAndSetIfChanged(ref _searchMenuIcon, value); }
        public string BackgroundImage { get => _backgroundImage; set => this.RaiseAndSetIfChanged(ref _backgroundImage, value); }
        public string BackgroundImagePath { get => _backgroundImagePath; set => this.RaiseAndSetIfChanged(ref _backgroundImagePath, value); }
        public bool IsFirstImageAttributeAvailable => BackgroundImage != null;
        public ImageAttribute FirstImageAttribute { get; } = new ImageAttribute { SelectedCardStatus = Device.Idiom == TargetIdiom.Phone };
        public bool IsSideBarPaneOpen { get => _isSideBarPaneOpen; set => this.RaiseAndSetIfChanged(ref _isSideBarPaneOpen, value); }
        public bool IsNavigationIconShown { get => _isNavigationIconShown; set => this.RaiseAndSetIfChanged(ref _isNavigationIconShown, value); }
        public bool IsNavigationIconShownMobile { get => _isNavigationIconShownMobile; set => this.RaiseAndSetIfChanged(ref _isNavigationIconShownMobile, value); }
        public bool ShowClosingPanel { get => _showClosingPanel; set => this.RaiseAndSetIfChanged(ref _showClosingPanel, value); }
        public bool ShowSearchBar { get => _showSearchBar; set => this.RaiseAndSetIfChanged(ref _showSearchBar, value); }
        public bool ShowCalender { get => _showCalender; set => this.RaiseAndSetIfChanged(ref _showCalender, value); }
        public bool IsScanQR { get => _isScanQR; set => this.RaiseAndSetIfChanged(ref _isScanQR, value); }

        public MastheadSelection MastheadAnnouncementData { get; } = new MastheadSelection();
        public bool MastheadHasAction { get => _mastheadHasAction; set => this.RaiseAndSetIfChanged(ref _mastheadHasAction, value); }
        public ReactiveList<AnnouncementCard> Acknowledgement { get => _acknowledgement; set => this.RaiseAndSetIfChanged(ref _acknowledgement, value); }

        public int kpiEnrolledCount { get => _kpiEnrolledCount; set => this.RaiseAndSetIfChanged(ref _kpiEnrolledCount, value); }
        public int assignedCount { get => _assignedCount; set => this.RaiseAndSetIfChanged(ref _assignedCount, value); }
        public int enrolledCount { get => _enrolledCount; set => this.RaiseAndSetIfChanged(ref _enrolledCount, value); }
        public int kpiIncompleteCount { get => _kpiIncompleteCount; set => this.RaiseAndSetIfChanged(ref _kpiIncompleteCount, value); }
        public int kpiIncompleteCount1 { get => _kpiIncompleteCount1; set => this.RaiseAndSetIfChanged(ref _kpiIncompleteCount1, value); }
        public int kpiIncompleteCount12 { get => _kpiIncompleteCount12; set => this.RaiseAndSetIfChanged(ref _kpiIncompleteCount12, value); }
        public int kpiPendingApprovalCount { get => _kpiPendingApprovalCount; set => this.RaiseAndSetIfChanged(ref _kpiPendingApprovalCount, value); }
        public int kpiTotalCount { get => _kpiTotalCount; set => this.RaiseAndSetIfChanged(ref _kpiTotalCount, value); }
        public int kpiUnreadCount { get => _kpiUnreadCount; set => this.RaiseAndSetIfChanged(ref _kpiUnreadCount, value); }
        public bool isLoading1 { get => _isLoading1; set => this.RaiseAndSetIfChanged(ref _isLoading1, value); }
        public ReactiveList<BarItem> barSeries { get => _barSeries; set => this.RaiseAndSetIfChanged(ref _barSeries, value); }

        public ReactiveList<LearningObject> UserEnrollments => RecentlyVisitedItemSource;
        public ReactiveList<LearningObject> UserEnrollments1 => UserEnrollments;
        public ReactiveList<LearningObject> learningObjectSet => UserEnrollments;
        public bool UserEnrollmentsInProgress { get => _userEnrollmentsInProgress; set { this.RaiseAndSetIfChanged(ref _userEnrollmentsInProgress, value); this.RaisePropertyChanged(nameof(UserEnrollments1InProgress)); } }
        public bool UserEnrollments1InProgress => UserEnrollmentsInProgress;
        public ReactiveList<string> SoftSkillsItems { get => _softSkillsItems; set => this.RaiseAndSetIfChanged(ref _softSkillsItems, value); }
        public bool openAllTasks { get => _openAllTasks; set => this.RaiseAndSetIfChanged(ref _openAllTasks, value); }
        public bool ShowActivities { get => _showActivities; set => this.RaiseAndSetIfChanged(ref _showActivities, value); }
        public bool ShowActivities1 { get => _showActivities1; set => this.RaiseAndSetIfChanged(ref _showActivities1, value); }
        public bool ShowRecentActivity { get => _showRecentActivity; set => this.RaiseAndSetIfChanged(ref _showRecentActivity, value); }
        public string noRecordmessage { get => _noRecordmessage; set => this.RaiseAndSetIfChanged(ref _noRecordmessage, value); }
        public string NoOfDaysLeftforSubscriptionText { get => _noOfDaysLeftforSubscriptionText; set => this.RaiseAndSetIfChanged(ref _noOfDaysLeftforSubscriptionText, value); }

        public ReactiveList<object> cardPositions { get; } = new ReactiveList<object>();
        public ReactiveList<object> statementList { get; } = new ReactiveList<object>();
        public ReactiveList<object> tileData { get; } = new ReactiveList<object>();
        public ReactiveList<object> courseGoals { get; } = new ReactiveList<object>();
        public ReactiveList<object> favoritesItems { get; } = new ReactiveList<object>();

        public HomeScreenLanguage language { get; } = new HomeScreenLanguage();
        public HomeScreenFilter homeScreenFilter { get; private set; }
        public ReactiveList<FilterCategory> filterCategories { get; } = new ReactiveList<FilterCategory>();
        public RecommendationsPager recommendations { get; private set; }
        public RecommendationCarouselViewModel CarouselViewModel { get; } = new RecommendationCarouselViewModel();
        public ReactiveList<Recommendation> RecommendationsLO => RecoItemSource;
        public bool ShowPopularLoCarousel => RecoPeerItemSource.Count > 0;
        public bool IsCatalogLOCarousel => CatalogItemSource.Count > 0;
        public LearningObject LearningPathCategoryobj => GetLearningPaths().FirstOrDefault();

        /// <summary>
        /// Leaves the immersive layout for the classic home screen.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ImmersiveExit { get; private set; }

        void InitImmersivePageState()
        {
            homeScreenFilter = new HomeScreenFilter { DropdownOptions = filterCategories };
            recommendations = new RecommendationsPager { RecommendationData = RecoItemSource };
            recommendations.LoadNextPage = ReactiveCommand.CreateFromTask(LoadNextRecommendations);
            ImmersiveExit = ReactiveCommand.Create(() =>
            {
                if (Application.Current.MainPage is MasterDetailPage master)
                {
                    master.Detail = new BrandingNavigationPage(new HomeScreen(true));
                }
            });
            this.WhenAnyValue(x => x.UserObjInfo).Where(u => u != null).Subscribe(u =>
            {
                Helper.Instance.SetAvatarUrl(u);
                loggedInUserName = u.Name;
                loggedInUserRole = u.Profile;
                UserImageUrl = string.IsNullOrEmpty(u.AvatarUrl) ? null : ImageSource.FromUri(new Uri(u.AvatarUrl));
            });
            RecentlyVisitedItemSource.Changed.Subscribe(_ => UpdateEnrollmentState());
            RecoItemSource.Changed.Subscribe(_ => recommendations.IsItemsLoaded = RecoItemSource.Count > 0);
            this.WhenAnyValue(x => x.RecoInterestEmptyList).Subscribe(empty => noRecordmessage = !empty ? string.Empty : IsOnline ? Strings.NoResults : Strings.RecommendationOffline);
            this.WhenAnyValue(x => x.MyLearningEmptyList).Subscribe(empty => openAllTasks = !empty);
            Announcements.Changed.Subscribe(_ => Acknowledgement = new ReactiveList<AnnouncementCard>(Announcements.Select(a => new AnnouncementCard(a))));
            this.WhenAnyValue(x => x.MastheadItemSource).Select(list => list.Changed.Select(_ => Unit.Default).StartWith(Unit.Default)).Switch()
                .Merge(this.WhenAnyValue(x => x.SelectedMastHeadItem).Select(_ => Unit.Default))
                .Subscribe(_ => UpdateMasthead());
            GetPendingLOCount.Subscribe(UpdateCounts);
            GetPendingLOCount.ThrownExceptions.Subscribe(_ => isLoading1 = false);
        }

        /// <summary>
        /// The banner shows the selected masthead announcement, else the first; the first image
        /// among the announcements is the page's background picture.
        /// </summary>
        void UpdateMasthead()
        {
            var shown = SelectedMastHeadItem ?? MastheadItemSource.FirstOrDefault();
            MastheadAnnouncementData.Value = shown;
            MastheadHasAction = shown?.HasActionUrl == true;
            BackgroundImage = MastheadItemSource.Select(m => m.ContentMetaData?.FirstOrDefault()).FirstOrDefault(c => c?.IsImageVisible == true)?.ContentUrl;
        }

        /// <summary>
        /// The learner's mandatory learning by deadline state, from the pending counts: completed,
        /// assigned (all of it), incomplete (due, safe or overdue) and overdue.
        /// </summary>
        void UpdateCounts(ReactiveList<Count> counts)
        {
            IEnumerable<string> Ids(Func<Count, ReactiveList<string>> pick) => counts.Where(c => pick(c) != null).SelectMany(pick).Distinct();
            var completed = Ids(c => c.Completed).Count();
            var overdue = Ids(c => c.Overdue).Count();
            var open = Ids(c => c.Due).Union(Ids(c => c.Safe)).Union(Ids(c => c.Overdue)).Count();
            assignedIds = new HashSet<string>(Ids(c => c.Completed).Concat(Ids(c => c.Due)).Concat(Ids(c => c.Safe)).Concat(Ids(c => c.Overdue)));
            kpiEnrolledCount = completed;
            assignedCount = assignedIds.Count;
            kpiIncompleteCount = open;
            kpiIncompleteCount12 = overdue;
            kpiUnreadCount = Helper.Instance.getUnreadAnnouncementCount();
            barSeries = new ReactiveList<BarItem> { new BarItem(completed), new BarItem(open - overdue), new BarItem(overdue) };
            isLoading1 = false;
            UpdateEnrollmentState();
        }

        /// <summary>
        /// Counts and flags over the learner's enrolled learning: enrolled, incomplete, pending
        /// approval, in progress, the skills it teaches, and the total with the assigned learning.
        /// </summary>
        void UpdateEnrollmentState()
        {
            var enrolled = UserEnrollments.Where(lo => lo.EnrolledLO != null).ToList();
            enrolledCount = enrolled.Count;
            kpiIncompleteCount1 = enrolled.Count(lo => lo.EnrolledLO.ProgressPercent < 100);
            kpiPendingApprovalCount = enrolled.Count(lo => lo.EnrolledLO.State == "PENDING_APPROVAL");
            kpiTotalCount = assignedIds.Union(enrolled.Select(lo => lo.Id)).Count();
            UserEnrollmentsInProgress = enrolled.Any(lo => lo.EnrolledLO.ProgressPercent > 0 && lo.EnrolledLO.ProgressPercent < 100);
            SoftSkillsItems = new ReactiveList<string>(ConverterHelpers.SkillNames(UserEnrollments.Where(lo => lo.LearningObjSkills != null).SelectMany(lo => lo.LearningObjSkills)).Distinct());
            ShowActivities = assignedCount > 0;
            ShowActivities1 = !isLoading1;
            ShowRecentActivity = UserEnrollments.Count > 0;
            this.RaisePropertyChanged(nameof(UserEnrollments));
            this.RaisePropertyChanged(nameof(UserEnrollments1));
        }

        /// <summary>
        /// Fills the full recommendation list with what is loaded, then adds the next page.
        /// </summary>
        async Task LoadNextRecommendations()
        {
            if (recommendations.RecommendationAllData.Count == 0)
            {
                recommendations.RecommendationAllData.AddRange(RecoItemSource);
            }
            var last = RecoItemSource.LastOrDefault();
            if (last != null)
            {
                var page = await MoreRecoBasedonSkill.Execute(last).DefaultIfEmpty();
                if (page != null)
                {
                    recommendations.RecommendationAllData.AddRange(page);
                }
            }
        }

        /// <summary>
        /// While the page is shown, it answers what its cards send: a card opens its learning
        /// object, a Start button its content, a catalogue tile the catalogue, a post card its
        /// post, "Social" My boards and a masthead's "learn more" its link, as the banner's tap.
        /// </summary>
        public IDisposable ListenToCards()
        {
            MessagingCenter.Subscribe<App, LearningObject>(this, App.OPEN_LO_DETAIL_PAGE, (_, lo) => PerformActionOnLearningCardTapped(lo));
            MessagingCenter.Subscribe<App, Recommendation>(this, App.REVIEW_PAGE, (_, reco) =>
            {
                if (reco.listType == Content_List_Type.com_Recently_Visited)
                {
                    PerformActionOnRvCardTapped(reco.LO);
                }
                else
                {
                    PerformActionOnRecCardTapped(reco);
                }
            });
            MessagingCenter.Subscribe<App, Catalog>(this, App.GO_TO_CATALOGDETAILS, (_, catalog) => PerformActionOncatalogCardview(catalog));
            MessagingCenter.Subscribe<App, Post>(this, App.GO_TO_SOCIALPOST, (_, post) => performActionOnPostCardTap(post));
            MessagingCenter.Subscribe<App>(this, App.GO_TO_SOCIALSCREEN, _ => PerformActionOnMyBoardsCardTapped());
            MessagingCenter.Subscribe<App, string>(this, App.TAPPED_ON_MASTHEAD_ANNOUNCEMENT, (_, link) => HookDeepLink.TapHandler(link));
            return Disposable.Create(() =>
            {
                MessagingCenter.Unsubscribe<App, LearningObject>(this, App.OPEN_LO_DETAIL_PAGE);
                MessagingCenter.Unsubscribe<App, Recommendation>(this, App.REVIEW_PAGE);
                MessagingCenter.Unsubscribe<App, Catalog>(this, App.GO_TO_CATALOGDETAILS);
                MessagingCenter.Unsubscribe<App, Post>(this, App.GO_TO_SOCIALPOST);
                MessagingCenter.Unsubscribe<App>(this, App.GO_TO_SOCIALSCREEN);
                MessagingCenter.Unsubscribe<App, string>(this, App.TAPPED_ON_MASTHEAD_ANNOUNCEMENT);
            });
        }

        /// <summary>
        /// Runs on each activation of the page: a closing panel left open is closed.
        /// </summary>
        public void AlertClose()
        {
            ShowClosingPanel = false;
        }

        /// <summary>
        /// One learning object of each type among the learner's learning and recommendations.
        /// </summary>
        public IEnumerable<LearningObject> GetTypes()
        {
            return UserEnrollments.Concat(RecoItemSource.Select(r => r.LO)).Where(lo => lo != null).GroupBy(lo => lo.LoType).Select(g => g.First());
        }

        public IEnumerable<LearningObject> GetLearningPaths()
        {
            return UserEnrollments.Where(lo => lo.LoType == LearningObjectType.learningProgram);
        }

        /// <summary>
        /// Filters the home rows by type: one category for each type the learner has.
        /// </summary>
        public void filterOptions()
        {
            filterCategories.Clear();
            filterCategories.AddRange(GetTypes().Select(lo => new FilterCategory { TypeUID = lo.LoType }));
            is_filter_applied = filterCategories.Count > 0;
        }

        public void clearFilters()
        {
            filterCategories.Clear();
            is_filter_applied = false;
        }

        /// <summary>
        /// The carousel rows become the skill-based recommendations.
        /// </summary>
        public void InitializeCarouselViewModel()
        {
            CarouselViewModel.RecommendationsLO.Clear();
            CarouselViewModel.RecommendationsLO.AddRange(RecommendationsLO);
        }
        #endregion
    }
}
