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
    }
}
