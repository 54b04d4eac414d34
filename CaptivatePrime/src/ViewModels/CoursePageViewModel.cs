/*
 * Drives a course detail page: it loads one learning object through a cached fetch, splits its
 * modules into prework, core content and test-out sections, and decides what tapping a module,
 * resource, job aid or the main content button does. Nearly all wiring happens in the constructor,
 * where reactive subscriptions chain LearningObjectInfo to Modules, Modules to the full
 * per-section lists, and those to the three-item visible lists. Derived properties for download
 * state, button text and the open-in-browser note are built from the same values. Shared flags
 * such as _hasResetModules, _isRefreshing and _isLinkedInContent link the offline refresh path,
 * the download commands and the LinkedIn hand-off. Every online player opening calls
 * SubscribeToRefresh first, so a later RefreshData message reloads the course through GetModules
 * and may raise a feedback prompt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Microsoft.AppCenter.Crashes;
using Plugin.Connectivity.Abstractions;
using ReactiveUI;
using Splat;
using Xamarin.Forms;
using HttpResponse = System.Net.Http.HttpResponseMessage;
using CaptivatePrime.Resources;
using CaptivatePrime.Services;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using CaptivatePrime.Model;
using FFImageLoading.Forms;
using Microsoft.AppCenter.Analytics;
using SQLite;
using FFImageLoading;
using CaptivatePrime.Utils;
namespace CaptivatePrime.ViewModels
{
    /// <summary>
    /// Built once per opened course with the course id, the index of the instance to show and
    /// whether the page sits inside another learning object. IsOnline, ErrorHandling, BackButton
    /// and _navService are used here without being declared in this class, so they come from
    /// BaseViewModel.
    /// </summary>
    public class CoursePageViewModel : BaseViewModel
    {
        /// <summary>
        /// Visible section lists bound by the page. Each holds either the first three modules of
        /// its section or the whole section, depending on the show-more toggle handled by ShowList.
        /// </summary>
        public ReactiveUI.ReactiveList<LearningObjectResource> _preworkListItemSource = null;
        public ReactiveUI.ReactiveList<LearningObjectResource> _contentListItemSource = null;
        public ReactiveUI.ReactiveList<LearningObjectResource> _testoutListItemSource = null;
        /// <summary>
        /// Complete per-section lists, rebuilt by updateModuleLists from Modules by LOResourceType.
        /// The visible lists are cut from these.
        /// </summary>
        public ReactiveUI.ReactiveList<LearningObjectResource> _allPreworkListItemSource = null;
        public ReactiveUI.ReactiveList<LearningObjectResource> _allContentListItemSource = null;
        public ReactiveUI.ReactiveList<LearningObjectResource> _allTestoutListItemSource = null;
        public IList<LearningObjectResource> _moduleListItemSource = null;
        public IList<ModuleResources> _resourceListItemSource = null;
        public IList<LearningObject> _jobAidsListItemSource = null;

        private LearningObject _preReqSelectedItem = null;
        private LearningObjectResource _moduleSelectedItem = null;
        private LearningObjectResource _preworkmoduleSelectedItem = null;
        private ModuleResources _resourceSelectedItem = null;
        private LearningObject _jobAidsSelectedItem = null;
        private bool _expandButtonVisible = false;
        private string _content = null;
        private IPlatformServices _platfromServices = null;
        private bool _saveCoursePopup = false;
        private bool _removeCoursePopup=false;
        /// <summary>
        /// Holds the resource list of whichever instance last assigned Modules: the enrolled
        /// instance or the instance at loIindex.
        /// </summary>
        private ReactiveUI.ReactiveList<LearningObjectResource> _modules = null;
        public string _preWorkShowButtonText = null;
        public string _contentShowButtonText = null;
        public string _testOutShowButtonText = null;
        private bool _downloadIndicatorVisible = false;
        public bool downloadLoading = false;
        private bool _isOrdered = false;
        private bool _prereqEnforced = false;
        private bool _isPreWorkVisible = false;
        private bool _isCoreContentVisible = false;
        private bool _isTestOutVisible = false;
        private bool _showSkeleton = false;
        private bool _enableOffline = false;
        private bool _disableView = false;
        private bool _showPrereqDialog = false;
        private ObservableAsPropertyHelper<bool> _contentButtonEnabled;
        /// <summary>
        /// Turns true after the first offline reset of Modules. From then on the Modules
        /// subscription skips rebuilding while offline, and the GetModules handler rebuilds the
        /// lists itself when _isRefreshing is set.
        /// </summary>
        private bool _hasResetModules = false;
        /// <summary>
        /// Starts true and is set again by an offline RefreshData. The offline branch of the
        /// GetModules handler clears it after one rebuild.
        /// </summary>
        private bool _isRefreshing = false;
        /// <summary>
        /// Holds a ModuleResetStatus value cast to int, written by ModuleResetCommand.
        /// </summary>
        private int _resetModuleStatus;
        private string _resetModuleCoolOffMessage = null;
        /// <summary>
        /// Set by the LinkedIn Learning checks in DownloadButton, SaveCourse, the GetModules
        /// handler and enrolledHandler, and not reset in this class. Once it is true, module taps
        /// and the content button hand the course to the helper instead of opening the player.
        /// </summary>
        private bool _isLinkedInContent = false;
        private bool _errorHandlingEnrollment = false;
        private ObservableAsPropertyHelper<bool> _downloadLoading;
        /// <summary>
        /// startTime is stamped each time the player page is pushed. SubscribeToRefresh compares it
        /// with endTime to decide whether the feedback prompt may appear.
        /// </summary>
        public DateTime startTime;
        public DateTime endTime;
        public bool ErrorHandlingEnrollment
        {
            get { return _errorHandlingEnrollment; }
            set { this.RaiseAndSetIfChanged(ref _errorHandlingEnrollment, value); }
        }
        public string PreWorkShowButtonText
        {
            get { return _preWorkShowButtonText; }
            set { this.RaiseAndSetIfChanged(ref _preWorkShowButtonText, value); }
        }
        public string ContentShowButtonText
        {
            get { return _contentShowButtonText; }
            set { this.RaiseAndSetIfChanged(ref _contentShowButtonText, value); }
        }
        public string TestOutShowButtonText
        {
            get { return _testOutShowButtonText; }
            set { this.RaiseAndSetIfChanged(ref _testOutShowButtonText, value); }
        }

        /// <summary>
        /// True while RemoveCourse runs, or while a download has a progress stream but no progress
        /// yet. The derivation is built in the constructor.
        /// </summary>
        public bool DownloadLoading => _downloadLoading.Value;
		private LearningObject _learningObjectInfo = null;
		private ObservableAsPropertyHelper<string> _contentButtonText;
		private bool _illFormedUrl = false;
		private bool _isLoading = false;
		private ObservableAsPropertyHelper<bool> _downloadVisible;
		private bool _downloadFailed = false;
		private bool _outOfOrderAccess = false;
		private ObservableAsPropertyHelper<bool> _shouldShowOpenInBrowserMessage;
		private string _showOpenInBrowserMessage;
		private bool _playerFeedbackViewVisible;
		/// <summary>
		/// Loaded from PlayerRatingFeedbackUtil on refresh. When it is empty,
		/// checkLastPlayedResourceTypeNotVCOrClassroom fills it with the first enrolled module's
		/// id.
		/// </summary>
		private string _lastPlayedModuleId;
		private bool _openSettingsPopup;
        /// <summary>
        /// When no list is stored, the getter hands out a new empty list on each read. Items added
        /// to that returned list are therefore not kept.
        /// </summary>
        public ReactiveList<LearningObjectResource> Modules
        {
            get
            {
                return _modules ?? new ReactiveList<LearningObjectResource>();
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _modules, value);

            }
        }

        /// <summary>
        /// The empty-array fallback has a fixed size, so callers must replace the list rather than
        /// add to it.
        /// </summary>
        public IList<LearningObjectResource> ModuleListItemSource
        {
            get { return _moduleListItemSource ?? new LearningObjectResource[] { }; }
            set
            {
                this.RaiseAndSetIfChanged(ref _moduleListItemSource, value);
            }
        }
        /// <summary>
        /// Assigning a visible list also hooks every item's Changed stream so its reattempt badge
        /// is recomputed. Items added to the list afterwards are not hooked.
        /// </summary>
        public ReactiveList<LearningObjectResource> PreworkListItemSource
        {
            get { return _preworkListItemSource ?? new ReactiveList<LearningObjectResource>(); }
            set
            {
                this.RaiseAndSetIfChanged(ref _preworkListItemSource, value);
                handleLearningObectResource(value);
            }
        }
        public ReactiveList<LearningObjectResource> ContentListItemSource
        {
            get { return _contentListItemSource ?? new ReactiveList<LearningObjectResource>(); }
            set
            {
                this.RaiseAndSetIfChanged(ref _contentListItemSource, value);
                handleLearningObectResource(value);
            }
        }
        public ReactiveList<LearningObjectResource> TestOutListItemSource
        {
            get { return _testoutListItemSource ?? new ReactiveList<LearningObjectResource>(); }
            set
            {
                this.RaiseAndSetIfChanged(ref _testoutListItemSource, value);
                handleLearningObectResource(value);

            }
        }
        /// <summary>
        /// Unlike the visible lists, setting a full list attaches no item handlers.
        /// </summary>
        public ReactiveList<LearningObjectResource> AllPreworkListItemSource
        {
            get { return _allPreworkListItemSource ?? new ReactiveList<LearningObjectResource>(); }
            set
            {
                this.RaiseAndSetIfChanged(ref _allPreworkListItemSource, value);
            }
        }
        public ReactiveList<LearningObjectResource> AllContentListItemSource
        {
            get { return _allContentListItemSource ?? new ReactiveList<LearningObjectResource>(); }
            set
            {
                this.RaiseAndSetIfChanged(ref _allContentListItemSource, value);
            }
        }
        public ReactiveList<LearningObjectResource> AllTestOutListItemSource
        {
            get { return _allTestoutListItemSource ?? new ReactiveList<LearningObjectResource>(); }
            set
            {
                this.RaiseAndSetIfChanged(ref _allTestoutListItemSource, value);
            }
        }
           

        public IList<ModuleResources> ResourceListItemSource
        {
            get { return _resourceListItemSource ?? new ModuleResources[] { }; }
            set
            {
                this.RaiseAndSetIfChanged(ref _resourceListItemSource, value);
            }
        }
        public IList<LearningObject> JobAidsListItemSource
        {
            get { return _jobAidsListItemSource ?? new LearningObject[] { }; }
            set
            {
                this.RaiseAndSetIfChanged(ref _jobAidsListItemSource, value);
            }
        }

        /// <summary>
        /// The constructor subscription navigates to the selected prerequisite.
        /// RaiseAndSetIfChanged ignores an equal value, so selecting the same item again does
        /// nothing until the value changes.
        /// </summary>
        public LearningObject PreReqSelectedItem
        {
            get
            {
                return _preReqSelectedItem;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _preReqSelectedItem, value);
            }
        }

        /// <summary>
        /// Two constructor subscriptions react to this value: one for classroom modules and one for
        /// all other types.
        /// </summary>
        public LearningObjectResource ModuleSelectedItem
        {
            get
            {
                return _moduleSelectedItem;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _moduleSelectedItem, value);
            }
        }
        public LearningObjectResource PreWorkModuleSelectedItem
        {
            get
            {
                return _preworkmoduleSelectedItem;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _preworkmoduleSelectedItem, value);
            }
        }

        /// <summary>
        /// Drives the resource-opening subscription. It uses the downloaded copy when the course is
        /// available offline and the remote location otherwise.
        /// </summary>
        public ModuleResources ResourceSelectedItem
        {
            get
            {
                return _resourceSelectedItem;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _resourceSelectedItem, value);
            }
        }
        public LearningObject JobAidsSelectedItem
        {
            get
            {
                return _jobAidsSelectedItem;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _jobAidsSelectedItem, value);
            }
        }
        public bool ExpandButtonVisible
        {
            get { return _expandButtonVisible; }
            set { this.RaiseAndSetIfChanged(ref _expandButtonVisible, value); }
        }
        public bool IsOrdered
        {
            get { return _isOrdered; }
            set { this.RaiseAndSetIfChanged(ref _isOrdered, value); }
        }
        public bool PrereqEnforced
        {
            get { return _prereqEnforced; }
            set { this.RaiseAndSetIfChanged(ref _prereqEnforced, value); }
        }
        public bool ShowPrereqDialog
        {
            get { return _showPrereqDialog; }
            set { this.RaiseAndSetIfChanged(ref _showPrereqDialog, value); }
        }
        /// <summary>
        /// ModuleResetCommand sets this to OK first and then, if needed, to SUCCESSFUL_STOP,
        /// NON_COMPLETED, COOL_OFF or ATTEMPTS_OVER. COOL_OFF is paired with
        /// ResetModuleCoolOffMessage.
        /// </summary>
        public int ResetModuleStatus
        {
            get { return _resetModuleStatus; }
            set { this.RaiseAndSetIfChanged(ref _resetModuleStatus, value); }
        }
        public string ResetModuleCoolOffMessage
        {
            get { return _resetModuleCoolOffMessage; }
            set { this.RaiseAndSetIfChanged(ref _resetModuleCoolOffMessage, value); }
        }
        /// <summary>
        /// Copied from the stored or freshly fetched account info. It is forced to false for
        /// LinkedIn Learning content and for vendor content on iOS. DownloadVisible requires it to
        /// be true.
        /// </summary>
        public bool EnableOffline
        {
            get { return _enableOffline; }
            set { this.RaiseAndSetIfChanged(ref _enableOffline, value); }
        }
        public bool DisableView
        {
            get { return _disableView; }
            set { this.RaiseAndSetIfChanged(ref _disableView, value); }
        }
        public LearningObject LearningObjectInfo
        {
            get { return _learningObjectInfo; }
            set { this.RaiseAndSetIfChanged(ref _learningObjectInfo, value); }
        }

        /// <summary>
        /// Backed by the merged button-state stream built later in the constructor. The selection
        /// filters that read it run only after a selected item is non-null, which does not happen
        /// during construction.
        /// </summary>
        public string ContentButtonText => _contentButtonText.Value;
        public bool IllFormedUrl
        {
            get { return _illFormedUrl; }
            set { this.RaiseAndSetIfChanged(ref _illFormedUrl, value); }
        }
        public bool IsLoading
        {
            get { return _isLoading; }
            set { this.RaiseAndSetIfChanged(ref _isLoading, value); }
        }

        /// <summary>
        /// True only when nothing is downloading, no download indicator shows, the page is not part
        /// of another learning object, offline use is enabled, and the content is neither vendor
        /// nor LinkedIn Learning.
        /// </summary>
        public bool DownloadVisible => _downloadVisible.Value;
        public string Content
        {
            get { return _content; }
            set { this.RaiseAndSetIfChanged(ref _content, value); }
        }

        public bool DownloadFailed
        {
            get { return _downloadFailed; }
            set { this.RaiseAndSetIfChanged(ref _downloadFailed, value); }
        }
        public bool DownloadIndicatorVisible
        {
            get { return _downloadIndicatorVisible; }
            set { this.RaiseAndSetIfChanged(ref _downloadIndicatorVisible, value); }
        }

        public bool OutOfOrderAccess
        {
            get { return _outOfOrderAccess; }
            set { this.RaiseAndSetIfChanged(ref _outOfOrderAccess, value); }
        }
        public bool SaveCoursePopup
        {
            get { return _saveCoursePopup; }
            set { this.RaiseAndSetIfChanged(ref _saveCoursePopup, value); }
        }
        public bool RemoveCoursePopup
        {
            get { return _removeCoursePopup; }
            set { this.RaiseAndSetIfChanged(ref _removeCoursePopup, value); }
        }
        public bool IsPreWorkVisible
        {
            get { return _isPreWorkVisible; }
            set { this.RaiseAndSetIfChanged(ref _isPreWorkVisible, value); }
        }
        public bool IsCoreContentVisible
        {
            get { return _isCoreContentVisible; }
            set { this.RaiseAndSetIfChanged(ref _isCoreContentVisible, value); }
        }
        public bool IsTestOutVisible
        {
            get { return _isTestOutVisible; }
            set { this.RaiseAndSetIfChanged(ref _isTestOutVisible, value); }
        }
        public bool ShowSkeleton
        {
            get { return _showSkeleton; }
            set { this.RaiseAndSetIfChanged(ref _showSkeleton, value); }
        }

        /// <summary>
        /// Mirrors EnrollCommand.IsExecuting: true while the enrollment request is in flight and
        /// false otherwise.
        /// </summary>
        public bool ContentButtonEnabled => _contentButtonEnabled.Value;
        public bool ShouldShowOpenInBrowserMessage => _shouldShowOpenInBrowserMessage.Value;

        public string ShowOpenInBrowserMessage
        {
            get { return _showOpenInBrowserMessage; }
            set { this.RaiseAndSetIfChanged(ref _showOpenInBrowserMessage, value); }
        }
        public bool PlayerFeedbackViewVisible
        {
            get { return _playerFeedbackViewVisible; }
            set { this.RaiseAndSetIfChanged(ref _playerFeedbackViewVisible, value); }
        }
        public string LastPlayedModuleId
        {
            get { return _lastPlayedModuleId; }
            set { this.RaiseAndSetIfChanged(ref _lastPlayedModuleId, value); }
        }
        public ReactiveCommand<Unit, Unit> ExpandButton { get; protected set; }
        public ReactiveCommand<Unit, Unit> CollapseButton { get; protected set; }
        public ReactiveCommand<Unit, Unit> ExitRatingDialogCommand { get; protected set; }
        public ReactiveCommand<bool, LearningObject> GetModules { get; protected set; }
        public ReactiveCommand<Unit, Unit> SaveCourse { get; protected set; }
        public ReactiveCommand<Unit, Unit> RemoveCourse { get; protected set; }
        public ReactiveCommand<Unit, Unit> DownloadButton { get; protected set; }
        public ReactiveCommand<Unit, Unit> ContentCommand { get; protected set; }
        public ReactiveCommand<Unit, LearningObjectInstanceEnrollment> EnrollCommand { get; protected set; }
        public ReactiveCommand<Unit, Unit> ViewNotes { get; protected set; }
        public ReactiveCommand<Unit, string> GetAccountInfo { get; protected set; }
        public ReactiveCommand<Unit, string> GetUserInfo { get; protected set; }
        public ReactiveCommand<Unit, string> GetCacheInfo { get; protected set; }
        public ReactiveCommand<string, Unit> ShowList { get; protected set; }
        public ReactiveCommand<LearningObjectResource, Unit> ModuleResetCommand { get; protected set; }
        public ReactiveCommand<LearningObjectResource, Unit> NoOperation { get; protected set; }
        public ReactiveCommand<LearningObjectResource, Unit> ViewDetailsCommand { get; protected set; }
        public ReactiveCommand<Unit, Unit> ScanQRCode { get; protected set; }
        /// <summary>
        /// loIindex picks which entry of LearningObjInstance supplies the modules, the enroll
        /// target and the button state. isPartOfLO hides the download control.
        /// </summary>
        public CoursePageViewModel(string loid, int loIindex = 0, bool isPartOfLO = false)
        {
            // An index of -1 returns at once, leaving every command, subscription and derived
            // property of this instance unset.
            if (loIindex == -1)
            {
                return;
            }
            // The skeleton stays up until updateModuleLists finds at least one module in any
            // section.
            ShowSkeleton = true;
            _hasResetModules = false;
            // Starting with _isRefreshing true lets the first offline load through GetModules
            // rebuild the lists once after resetting Modules.
            _isRefreshing = true;
            ResetModuleStatus = 0;
            _platfromServices = DependencyService.Get<IPlatformServices>();
            ShowOpenInBrowserMessage = "";
            // Show more or less text for each section: fewer visible than total gives ShowMore,
            // otherwise ShowLess. With 3 of 5 content modules visible the text is ShowMore; with 5
            // of 5 or 2 of 2 it is ShowLess. ShowList reads this text to decide what to display
            // next.
            this.WhenAnyValue(e => e.PreworkListItemSource.Count, e => e.AllPreworkListItemSource.Count)
                .Subscribe(x => { this.PreWorkShowButtonText = x.Item1 < x.Item2 ? Strings.ShowMore : Strings.ShowLess; });
            this.WhenAnyValue(e => e.ContentListItemSource.Count, e => e.AllContentListItemSource.Count)
                .Subscribe(x => { this.ContentShowButtonText = x.Item1 < x.Item2 ? Strings.ShowMore : Strings.ShowLess; });
            this.WhenAnyValue(e => e.TestOutListItemSource.Count, e => e.AllTestOutListItemSource.Count)
                .Subscribe(x => { this.TestOutShowButtonText = x.Item1 < x.Item2 ? Strings.ShowMore : Strings.ShowLess; });

            // Once an enrollment exists, the resources of its instance become Modules.
            this.WhenAnyValue(e => e.LearningObjectInfo.EnrolledLO.EnrolledLOInstance)
                .Where(x => x != null)
                .Subscribe(x => {
                    this.Modules = x.LOResources;
                });
            // The instance at loIindex also supplies Modules when the list is long enough. For
            // loIindex 2 with only two instances, nothing is assigned. Either this or the
            // enrollment subscription may set Modules, and the last assignment is the one shown.
            this.WhenAnyValue(e => e.LearningObjectInfo.LearningObjInstance)
                .Where(e => e != null)
                .Subscribe(e => {
                    if (e.Count > loIindex)
                    {
                        this.Modules = e[loIindex]?.LOResources;
                    }
                });
            // Modules never yields null, so this also fires at construction with an empty list and
            // builds empty section lists. When offline after resetItemSource has run, rebuilding
            // is skipped here and left to the GetModules handler.
            this.WhenAnyValue(e => e.Modules).Where(e => e != null).Subscribe(x => {
                if (!IsOnline && _hasResetModules)
                {
                    return;
                }
                updateModuleLists();
            });

            // A tapped prerequisite opens that learning object's page when online and raises the
            // error state when offline. Items without an Id are ignored.
            this.WhenAnyValue(x => x.PreReqSelectedItem).Where(x => this.PreReqSelectedItem != null).Subscribe(async x =>
            {
                if (x.Id != null)
                {
                    if (IsOnline)
                    {
                        DisableView = true;
                        await Helper.Instance.NavigateToPage(x.Id, null, false, true);
                    }
                    else
                    {
                        ErrorHandling = true;
                    }
                }
                
            });

            // Subscribe to Module select on Content, Prework and Test Out lists
            var ModuleSelected = this.WhenAnyValue(x => x.ModuleSelectedItem).Where(x => this.ModuleSelectedItem != null);
            // Handles every non-classroom module, and only while the main button reads Start,
            // Continue or Revisit. Taps are ignored while the button shows any other text, such as
            // Enroll.
            ModuleSelected.Where(y => !y.ResourceType.Equals(Strings.ClassroomType) && (ContentButtonText.Equals(Strings.StartButton)
                 || ContentButtonText.Equals(Strings.ContinueButton) || ContentButtonText.Equals(Strings.RevisitButton))).Subscribe(async (x) => {
                     // Enforced prerequisites are checked before the order rules. An unmet one
                     // shows the dialog and opens nothing.
                     if (PrereqEnforced && !CheckAllPrereqsCompleted())
                     {
                         ShowPrereqDialog = true;
                         return;
                     }
                     bool canOpen = true;
                     int moduleIndex = -1;
                     // Prework modules can be opened in any order.
                     if (PreworkListItemSource.Contains(x))
                     {
                         canOpen = true;
                     }
                     else if (TestOutListItemSource.Contains(x))
                     {
                         // In ordered courses every earlier module in the same visible list must
                         // be completed. Example: test-out list A done, B not done, C selected at
                         // index 2. Take(2) yields A and B, B fails, and the tap sets
                         // OutOfOrderAccess instead. All stops at the first incomplete module.
                         moduleIndex = TestOutListItemSource.IndexOf(x);
                         if (IsOrdered && moduleIndex > 0)
                         {
                             TestOutListItemSource.Take(moduleIndex).All(y => {
                                 if (!y.IsCompleted)
                                 {
                                     canOpen = false;
                                     return false;
                                 }
                                 return true;
                             });
                         }
                     }
                     else
                     {
                         // A module not found in the content list gets index -1, which skips the
                         // order check and lets it open.
                         moduleIndex = ContentListItemSource.IndexOf(x);
                         if (IsOrdered && moduleIndex > 0)
                         {
                             ContentListItemSource.Take(moduleIndex).All(y => {
                                 if (!y.IsCompleted)
                                 {
                                     canOpen = false;
                                     return false;
                                 }
                                 return true;
                             });
                         }
                     }
                     if (canOpen)
                     {
						 // Analytics event for a module opened from the list, carrying the hashed
						 // course id and the enrolled instance's module count.
						 Dictionary<String, String> trackParam = new Dictionary<String, String>();
						 trackParam.Add("ModulePlayedFromLOID", _platfromServices.getHash(loid));
						 trackParam.Add("ModulePlayedFrom", "PressingOnModule");
						 trackParam.Add("ModuleCountInPlayedLO", LearningObjectInfo.EnrolledLO.EnrolledLOInstance.LOResources.Count.ToString());
						 _platfromServices.trackAction1("ModulePlayed", trackParam);
                         // LinkedIn Learning content goes to the helper with the first module, and
                         // that module's first resource, of the instance matching the enrollment;
                         // the index is 0 when there are no instances. The player page is not
                         // opened.
                         if (_isLinkedInContent)
                         {
                             var instanceIndex = LearningObjectInfo.LearningObjInstance?.IndexOf(LearningObjectInfo.LearningObjInstance.Where(y => y.Id == LearningObjectInfo.EnrolledLO?.EnrolledLOInstance?.Id).FirstOrDefault()) ?? 0;
                             CaptivatePrime.Utils.Helper.Instance.handleLinkedInContent(loid, LearningObjectInfo.LearningObjInstance?[instanceIndex].LOResources[0].Id,
                             LearningObjectInfo.LearningObjInstance?[instanceIndex].LOResources[0]?.Resources[0].Id);
                             return;
                         }
                         // Vendor content on iOS, and online content that is not downloaded while
                         // offline mode is disabled, both turn off ShouldRegisterUrlProtocol
                         // before the player opens.
                         if (LearningObjectInfo.IsFromVendor && Device.OS == TargetPlatform.iOS)
                         {
                             Helper.Instance.ShouldRegisterUrlProtocol = false;
                         }
                         if (((IsOnline) && !(LearningObjectInfo.IsAvailableOffline)) )
                         {
                             bool isOfflineDisabled = await Helper.Instance.IsOfflineDisabledAsync();
                             if (isOfflineDisabled)
                             {
                                 Helper.Instance.ShouldRegisterUrlProtocol = false;
                             }
                         }
						 // Subscribing before pushing the player means the next RefreshData
						 // message reloads this course and may show the feedback prompt.
						 SubscribeToRefresh(loid);
                        // Opens when online, or when offline with a downloaded copy; otherwise
                        // ErrorHandling is raised. The non-short-circuit operators give the same
                        // result as || and && here. startTime feeds the one-minute check in
                        // SubscribeToRefresh.
                        if (IsOnline | (IsOnline == false & LearningObjectInfo.IsAvailableOffline))
                        {
                            DisableView = true;
                            startTime = DateTime.Now;
                            _navService.PushAsync(new WebViewPageViewModel(loid, x.Id));
                        }
                        else
                        {
                            ErrorHandling = true;
                        }
                    }
                    else
                        OutOfOrderAccess = true;
                }
            );

            // Subscribe to Module select on Content, Prework and Test Out lists
            ModuleSelected.Where(y => y.ResourceType.Equals(Strings.ClassroomType) && (ContentButtonText.Equals(Strings.StartButton)
                 || ContentButtonText.Equals(Strings.ContinueButton) || ContentButtonText.Equals(Strings.RevisitButton))).Subscribe((x) => {
                     // Classroom modules follow the same order rules. They skip the prerequisite
                     // check, the LinkedIn hand-off and the URL-protocol flags, and log no course
                     // hash.
                     bool canOpen = true;
                     int moduleIndex = -1;
                     if (PreworkListItemSource.Contains(x))
                     {
                         canOpen = true;
                     }
                     else if (TestOutListItemSource.Contains(x))
                     {
                         moduleIndex = TestOutListItemSource.IndexOf(x);
                         if (IsOrdered && moduleIndex > 0)
                         {
                             TestOutListItemSource.Take(moduleIndex).All(y => {
                                 if (!y.IsCompleted)
                                 {
                                     canOpen = false;
                                     return false;
                                 }
                                 return true;
                             });
                         }
                     }
                     else
                     {
                         moduleIndex = ContentListItemSource.IndexOf(x);
                         if (IsOrdered && moduleIndex > 0)
                         {
                             ContentListItemSource.Take(moduleIndex).All(y => {
                                 if (!y.IsCompleted)
                                 {
                                     canOpen = false;
                                     return false;
                                 }
                                 return true;
                             });
                         }
                     }
                     // Same open-or-error rule as the non-classroom path, opening the player with
                     // the classroom module's id.
                     if (canOpen)
                     {
						 Dictionary<String, String> trackParam = new Dictionary<String, String>();
						 trackParam.Add("ModulePlayedFrom", "PressingOnModule");
						 trackParam.Add("ModuleCountInPlayedLO", LearningObjectInfo.EnrolledLO.EnrolledLOInstance.LOResources.Count.ToString());
						 _platfromServices.trackAction1("ModulePlayed", trackParam);
						 this.SubscribeToRefresh(loid);
						 if (IsOnline | (IsOnline == false & LearningObjectInfo.IsAvailableOffline))
						 {
							 DisableView = true;
							 startTime = DateTime.Now;
							 _navService.PushAsync(new WebViewPageViewModel(loid, x.Id));
						 }
						 else
						 {
							 ErrorHandling = true;
						 }

                     }
                    else
                        OutOfOrderAccess = true;
                }
            );
            // Resources open only while the main button reads Start, Continue or Revisit.
            var ResourceSelected = this.WhenAnyValue(x => x.ResourceSelectedItem).Where(x => this.ResourceSelectedItem != null);
            ResourceSelected.Where(y => (ContentButtonText.Equals(Strings.StartButton)
                || ContentButtonText.Equals(Strings.ContinueButton) || ContentButtonText.Equals(Strings.RevisitButton)))
                .Subscribe(y => {
                    // A downloaded course looks the resource up by name under this course id, and
                    // an empty path opens nothing. On Android, PDF paths go to the platform file
                    // opener; all other paths go to the document viewer.
                    if (LearningObjectInfo.IsAvailableOffline)
                    {
                        string localPath = _platfromServices.getResourceUrl(y.Name,LearningObjectInfo.Id);
                        if (!string.IsNullOrEmpty(localPath))
                        {
                            if (Device.OS == TargetPlatform.Android && localPath.Contains(".pdf"))
                            {
                                DependencyService.Get<IPlatformServices>().openFileLocation(localPath, true);
                            }
                            else
                            {
                                DependencyService.Get<IDocumentViewer>().ShowDocumentFile(localPath);
                            }


                        }

                    }
                    else
                    {
                        // When the course is not downloaded, the resource's remote location is
                        // opened.
                        _platfromServices.OpenUrl(y.Location);
                    }
                });
            var JobAidsSelected = this.WhenAnyValue(x => x.JobAidsSelectedItem).Where(x => this.JobAidsSelectedItem != null);
            JobAidsSelected.Where(y => (ContentButtonText.Equals(Strings.StartButton)
            || ContentButtonText.Equals(Strings.ContinueButton) || ContentButtonText.Equals(Strings.RevisitButton))).Subscribe(y => {

                // A job aid whose first module has content type OTHER is opened as an external
                // location. Anything else goes to the player with the job aid's own id, its first
                // module and the final flag set to true.
                if (y.LearningObjInstance.Count > 0 && y.LearningObjInstance[0].LOResources.Count > 0 && y.LearningObjInstance[0].LOResources[0].ModuleResource.ContentType == "OTHER")
                {
                    if (Device.RuntimePlatform == "Android")
                    {
                        // On Android, OpenUrl reports failure by returning false, which sets
                        // IllFormedUrl. Elsewhere, a location that the Uri constructor rejects
                        // throws and sets the same flag.
                        var errorResult = _platfromServices.OpenUrl(y.LearningObjInstance[0].LOResources[0].ModuleResource.Location);
                        IllFormedUrl = errorResult ? false : true;
                    }
                    else
                    {
                        try
                        {
                            Device.OpenUri(new Uri(y.LearningObjInstance[0].LOResources[0].ModuleResource.Location));
                        }
                        catch (Exception ex)
                        {
                            IllFormedUrl = true;
                        }


                    }

                }
                else
                {
                    // DisableView is set even when the job aid has no module to open.
                    DisableView = true;
                    if (y.LearningObjInstance.Count > 0 && y.LearningObjInstance[0].LOResources.Count > 0)
                    {
                        startTime = DateTime.Now;
                        _navService.PushAsync(new WebViewPageViewModel(y.Id, y.LearningObjInstance[0].LOResources[0].Id, true));
                    }

                }


                });

            // Remove Course
            RemoveCourse = ReactiveCommand.CreateFromTask(async () => {
                // Deletes the downloaded copy, then clears the offline flag and the progress
                // values so DownloadLoading and DownloadVisible recompute. When offline, the app
                // returns to the cached learner page and sends RefreshData.
                await CrossPlatformDownloader.Instance.DeleteLO(this.LearningObjectInfo.Id, this.LearningObjectInfo.LoType);
                this.LearningObjectInfo.IsAvailableOffline = false;
                this.LearningObjectInfo.DownloadProgress = null;
                this.LearningObjectInfo.DownloadPercentageProgress = 0;
                if (!IsOnline)
                {
                    _navService.PushCachedTopPageAsync(typeof(LearnerPageViewModel));
                    MessagingCenter.Send(this, "RefreshData");
                }
            });
            // True while RemoveCourse runs, and while a download stream exists at fraction 0 with
            // no offline copy yet. Example: right after SaveCourse the stream is set at 0 and this
            // is true; a first tick of 5 gives 0.05 and turns it false. Merge means the latest
            // emission of either source wins. It must be built before _downloadVisible, which
            // reads DownloadLoading.
            _downloadLoading = RemoveCourse.IsExecuting
                .Merge(this.WhenAnyValue(x => x.LearningObjectInfo.DownloadProgress, x => x.LearningObjectInfo.DownloadPercentageProgress,x=>x.LearningObjectInfo.IsAvailableOffline)
                .Select(item => item.Item1 != null && item.Item2 == 0 && !item.Item3))
                .ToProperty(this, x => x.DownloadLoading);

            // x is DownloadLoading, y the download indicator, z EnableOffline, d IsFromVendor and
            // f the LinkedIn flag. The control shows only for not loading, no indicator, offline
            // enabled, not vendor and not LinkedIn, with isPartOfLO false.
            _downloadVisible = Observable.Merge(this.WhenAnyValue(x => x.DownloadLoading, x => x.LearningObjectInfo.DownloadIndicatorVisible,
                x=>x.EnableOffline,x=>x.LearningObjectInfo.IsFromVendor,x=>x._isLinkedInContent, (x, y,z,d,f) => 
                !x && !y && !isPartOfLO && z && !d && !f))
                .ToProperty(this, x => x.DownloadVisible);
            // The open-in-browser note shows for vendor content on iOS and for any LinkedIn
            // Learning content.
            _shouldShowOpenInBrowserMessage = Observable.Merge(this.WhenAnyValue(x => x.LearningObjectInfo.IsFromVendor,x=>x._isLinkedInContent,(x,y)=>
                (x && Device.OS == TargetPlatform.iOS) || y ))
            .ToProperty(this, x => x.ShouldShowOpenInBrowserMessage);

            ExpandButtonVisible = true;
           
            // The button text is recomputed when the enrollment or its state changes, and again
            // when the whole object is replaced or the server's instances are copied into it. The
            // loIindex passed in decides which instance the state refers to.
            _contentButtonText = Observable.Merge<string>(this.WhenAnyValue(x => x.LearningObjectInfo.EnrolledLO, x => x.LearningObjectInfo.EnrolledLO.State)
                .Select(item => Helper.Instance.GetContentButtonState(LearningObjectInfo, loIindex)),
                this.WhenAnyValue(x => x.LearningObjectInfo, x => x.LearningObjectInfo.LearningObjInstance).Where(x => x.Item1 != null)
                .Select(item => Helper.Instance.GetContentButtonState(LearningObjectInfo, loIindex)))
                .ToProperty(this, x => x.ContentButtonText);

            // Closes the feedback prompt that SubscribeToRefresh can raise after a player session.
            ExitRatingDialogCommand = ReactiveCommand.Create(() =>
            {
                PlayerFeedbackViewVisible = false;
            });

            // Go back function
            BackButton = ReactiveCommand.Create(() =>
            {
                // With at least two pages, the previous page is removed before popping when it is
                // a CourseInstancePage and the button text is set and not Enroll, or whenever it
                // is a QRScannedPage. Going back then skips that page. With fewer pages only the
                // pop happens.
                var navStack = _navService.GetNavStack();
                if (navStack.Count >= 2)
                {
                    var prevPage = navStack.ElementAt(navStack.Count - 2);
                    if (this.ContentButtonText != null && !this.ContentButtonText.Equals(Strings.EnrollButton)
                        && prevPage.GetType().Equals(typeof(CourseInstancePage)) || prevPage.GetType().Equals(typeof(QRScannedPage)))
                    {
                        _navService.RemovePage(prevPage);
                    }
                }
                _navService.PopAsync();
            });

            // Download Functions
            DownloadButton = ReactiveCommand.Create(() =>
            {
                // An already downloaded course asks for removal. LinkedIn Learning and iOS vendor
                // content turn offline use off instead of saving. Everything else asks to save.
                if (this.LearningObjectInfo.IsAvailableOffline)
                {
                    RemoveCoursePopup = true;
                    return;
                }
                else if ((LearningObjectInfo.AuthorNames?.Contains("LinkedIn Learning") ?? false))
                {
                    _isLinkedInContent = true;
                    ShowOpenInBrowserMessage = Helper.Instance.GetTerminology(Strings.ContentOpenInBrowser);
                    EnableOffline = false;
                    return;
                }
                if (LearningObjectInfo.IsFromVendor && Device.OS==TargetPlatform.iOS)
                {
                    EnableOffline = false;
                    return;
                }
                SaveCoursePopup = true;
            });
            
            SaveCourse = ReactiveCommand.CreateFromTask(async () =>
            {
                // The same two guards as DownloadButton run again before any download starts.
                if (LearningObjectInfo.AuthorNames?.Contains("LinkedIn Learning") ?? false)
                {
                    _isLinkedInContent = true;
                    ShowOpenInBrowserMessage = Helper.Instance.GetTerminology(Strings.ContentOpenInBrowser);
                    EnableOffline = false;
                    return;
                }
                if (LearningObjectInfo.IsFromVendor && Device.OS == TargetPlatform.iOS)
                {
                    EnableOffline = false;
                    return;
                }
                // Module sizes come from the enrolled instance's resources, so an enrollment is
                // required. The size and type list feed only the analytics event.
                var props = LearningObjectInfo.EnrolledLO.EnrolledLOInstance.LOResources;
                List<OfflineModule> offlineModules =await Helper.Instance.GetOfflineModuleDetails(props);
                long totalLOSize = Helper.Instance.GetTotalModuleSize(offlineModules);
                string moduleTypeList = "";
                // If collecting module types throws, the event is sent with an empty type list.
                try
                {
                    moduleTypeList=getModuleTypeList();
                }
                catch (Exception exm)
                {

                }
                
                Dictionary<String, String> trackParam1 = new Dictionary<String, String>();
                trackParam1.Add("DownloadLOType", LearningObjectInfo.LoType.ToString());
                trackParam1.Add("DownloadModuleCount", LearningObjectInfo.EnrolledLO.EnrolledLOInstance.LOResources.Count.ToString());
                trackParam1.Add("DownloadModuleType", moduleTypeList);
                trackParam1.Add("DownloadLOSize",totalLOSize.ToString());
                _platfromServices.trackAction1("DownloadLO", trackParam1);
                // Download returns a stream of percent values. The third argument is true only
                // when supplementary learning objects exist; a null list counts as none.
                this.LearningObjectInfo.DownloadProgress =
                       await CrossPlatformDownloader.Instance.Download(this.LearningObjectInfo.Id, this.LearningObjectInfo.LoType, this.LearningObjectInfo.SupplementaryLOs?.Count > 0);
                UpdateCourseDownloadProgress(LearningObjectInfo.DownloadProgress);
            });
            ViewNotes = ReactiveCommand.Create(() =>
            {
                DisableView = true;
                _navService.PushAsync(new NotesPageViewModel(loid, this.LearningObjectInfo.IsFromVendor));
            });
            // The request goes through DataStore.GetObjectAndUpdate under the key made from loid,
            // with the module fetch partially applied to loid. It stops early when the navigation
            // service's cancel stream emits.
            GetModules = ReactiveCommand.CreateFromObservable<bool, LearningObject>(
            (network) => Observable.StartAsync(() => DataStore.Instance.GetObjectAndUpdate<LearningObject>(Helper.Instance.CreateKey(loid), FuncExtensions.Partial<string, Task<HttpResponse>>(FetchFunctions.GetModules, loid), true, false))
              .TakeUntil(Observable.Merge(_navService.CancelSubscrption)));
            // Any exception from SaveCourse marks the download as failed.
            this.SaveCourse.ThrownExceptions.Subscribe((ex) => DownloadFailed = true);
            // Null results are dropped. Each course that arrives replaces LearningObjectInfo,
            // which in turn refreshes Modules, the button text and the download properties.
            GetModules.Where(x => x != null)
                .Subscribe(async (x) =>
                {
                    IsLoading = true;
                    IsOrdered = x.IsSubLoOrderEnforced;
                    PrereqEnforced = x.IsPrerequisiteEnforced;
                    LearningObjectInfo = x;
                    // A stored account's offline setting is copied to both this view model and the
                    // course.
                    AccountInfo storedAccountInfo = Helper.Instance.getStoredAccountInfo();
                    if (storedAccountInfo != null)
                    {
                        EnableOffline = storedAccountInfo.EnableOffline;
                        LearningObjectInfo.EnableOffline = EnableOffline;
                    }
                    // The course counts as downloaded when the download count stored under its id
                    // plus _downloaded is above zero.
                    LearningObjectInfo.IsAvailableOffline = await DataStore.Instance.GetDownloadCount(x.Id + "_downloaded") > 0;
                    // A download still running from earlier is reattached, so its progress keeps
                    // updating the new course object.
                    if (CrossPlatformDownloader.Instance.IsLODownloading(x.Id))
                    {
                        LearningObjectInfo.DownloadProgress =
                            await CrossPlatformDownloader.Instance.Download(LearningObjectInfo.Id, LearningObjectInfo.LoType, LearningObjectInfo.SupplementaryLOs?.Count > 0);
                        UpdateCourseDownloadProgress(LearningObjectInfo.DownloadProgress);
                    }
                    // Upload is visible whenever submission is enabled. In an ordered course it is
                    // also enabled only if every earlier module is complete. Example: modules
                    // done, not done, third; the third gets ArePrevModulesCompleted(2) false and
                    // stays disabled.
                    if (x.IsEnrolled && x.EnrolledLO?.EnrolledLOInstance?.LOResources != null)
                    {
                        int moduleIndex = 0;
                        foreach (var item in x.EnrolledLO.EnrolledLOInstance.LOResources)
                        {
                            item.IsUploadVisible = item.SubmissionEnabled;
                            item.IsUploadEnabled = IsOrdered ? ArePrevModulesCompleted(moduleIndex) && item.SubmissionEnabled : item.SubmissionEnabled;
                            moduleIndex++;
                        }
                    }
                    // When offline, completion and success come from the stored grades, matched to
                    // modules by position. A grade without DateCompleted leaves its module
                    // incomplete. The grade list must be at least as long as the module list.
                    if (!IsOnline && x.EnrolledLO != null)
                    {
                        var grades = x.EnrolledLO.LOResourceGrades;
                        var resources = x.EnrolledLO.EnrolledLOInstance.LOResources;
                        int resourceCount = resources.Count;
                        for (int i = 0; i < resourceCount; i++)
                        {
                            resources[i].IsCompleted = grades[i]?.DateCompleted != null;
                            resources[i].IsSuccessFul = grades[i]?.DateSuccess != null;
                        }
                        // resetItemSource assigns Modules before raising _hasResetModules, so the
                        // first offline reset still rebuilds through the Modules subscription.
                        // Later resets are rebuilt here when an offline RefreshData has set
                        // _isRefreshing.
                        resetItemSource(x.EnrolledLO.EnrolledLOInstance);
                        if (_isRefreshing)
                        {
                            updateModuleLists();
                            _isRefreshing = false;
                        }
                    }
                    // A downloaded course refreshes its cache on a background task that is not
                    // awaited, so the handler continues at once.
                    if (LearningObjectInfo.IsAvailableOffline)
                    {
                        try
                        {
                            Task.Run(() => new CourseDownloader().updateCourseCache(x, false));
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // These checks also run after every load, so LinkedIn and iOS vendor content
                    // end up with offline disabled whatever the account says.
                    if (LearningObjectInfo.AuthorNames?.Contains("LinkedIn Learning") ?? false)
                    {
                        _isLinkedInContent = true;
                        ShowOpenInBrowserMessage = Helper.Instance.GetTerminology(Strings.ContentOpenInBrowser);
                        EnableOffline = false;
                    }
                    if (LearningObjectInfo.IsFromVendor && Device.OS == TargetPlatform.iOS)
                    {
                        EnableOffline = false;
                    }
                    IsLoading = false;
                });
            // listType is compared with the localized section names. When the section's text is
            // ShowMore the full list is shown; otherwise it is cut back to its first three.
            // Example: 5 content modules, 3 visible, text ShowMore; after this call all 5 show and
            // the text becomes ShowLess.
            ShowList = ReactiveCommand.Create<string>((listType) =>
            {
                if (listType.Equals(Helper.Instance.GetTerminology(Strings.Prework)))
                    PreworkListItemSource = PreWorkShowButtonText.Equals(Strings.ShowMore) ? AllPreworkListItemSource : new ReactiveList<LearningObjectResource>(AllPreworkListItemSource.Take(3).ToList());
                else if (listType.Equals(Helper.Instance.GetTerminology(Strings.CoreContent)))
                    ContentListItemSource = ContentShowButtonText.Equals(Strings.ShowMore) ? AllContentListItemSource : new ReactiveList<LearningObjectResource>(AllContentListItemSource.Take(3).ToList());
                else if (listType.Equals(Helper.Instance.GetTerminology(Strings.TestOut)))
                    TestOutListItemSource = TestOutShowButtonText.Equals(Strings.ShowMore) ? AllTestOutListItemSource : new ReactiveList<LearningObjectResource>(AllTestOutListItemSource.Take(3).ToList());
            });
         
            // Enrolls in the instance at loIindex and converts the response into an enrollment.
            // Results reach enrolledHandler through ContentCommand, and failures reach the
            // ThrownExceptions subscription further down.
            EnrollCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                    var _jsonApiConverter = Locator.Current.GetService<IJsonApiConverter>();
                    var _userService = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();
                    HttpResponse res;
                    res = await _userService.UserInitiated.PostEnroll(LearningObjectInfo.Id, LearningObjectInfo.LearningObjInstance[loIindex].Id, null, Authorize.Instance.getAuthForHeader(false));
                    var loi = await _jsonApiConverter.Convert<LearningObjectInstanceEnrollment>(res);
                    return loi;
            });
            // Unlike the GetModules handler, upload is enabled here by the submission flag alone,
            // without the order check.
            Action<LearningObjectInstanceEnrollment> enrolledHandler = async p =>
            {
                if (p?.EnrolledLOInstance?.LOResources!=null)
                {
                    foreach (var item in p.EnrolledLOInstance.LOResources)
                    {
                        item.IsUploadEnabled = item.SubmissionEnabled;
                    }
                }
                // Setting the enrollment triggers the Modules and button-text subscriptions.
                LearningObjectInfo.EnrolledLO = p;
                
				Dictionary<String, String> trackParam = new Dictionary<String, String>();
				trackParam.Add("EnrollmentLOType", LearningObjectInfo.LoType.ToString());
				_platfromServices.trackAction1("Enrollment", trackParam);

				// This requires more than two pages, which is stricter than BackButton's check. An
				// instance-selection or QR page behind this one is dropped, so going back returns
				// past it.
				var navStack = _navService.GetNavStack();
				if (navStack.Count > 2)
				{
					var prevPage = navStack.ElementAt(navStack.Count - 2);
					if (prevPage.GetType().Equals(typeof(CourseInstancePage)) || prevPage.GetType().Equals(typeof(QRScannedPage)))
					{
						_navService.RemovePage(prevPage);
					}
				}
				var _userService = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();
                var _jsonApiConverter = Locator.Current.GetService<IJsonApiConverter>();
                HttpResponse resAccountInfo;
                // The account is fetched again to refresh EnableOffline. Any failure keeps the
                // current value.
                try
                {
                    resAccountInfo = await _userService.UserInitiated.GetAccountInfo(Authorize.Instance.getAuthForHeader(false));
                        var account = await _jsonApiConverter.Convert<AccountInfo>(resAccountInfo);
                        EnableOffline = (account.Equals(null)) ? false : account.EnableOffline;
                }
                    
                catch (Exception)
                {

                }
                if (this.LearningObjectInfo.AuthorNames?.Contains("LinkedIn Learning") ?? false)
                {
                    _isLinkedInContent = true;
                    ShowOpenInBrowserMessage = Helper.Instance.GetTerminology(Strings.ContentOpenInBrowser);
                    EnableOffline = false;
                }
                if (LearningObjectInfo.IsFromVendor && Device.OS == TargetPlatform.iOS)
                {
                    EnableOffline = false;
                }
            };
            
            // Completes without doing anything.
            NoOperation = ReactiveCommand.CreateFromTask<LearningObjectResource>(async (Module) => {
                return;
            });
            // Decides whether a module may be restarted and, if so, opens the player with the
            // final flag set. The status starts at OK and only the branches below change it. A
            // module without multiple attempts goes straight to the player.
            ModuleResetCommand = ReactiveCommand.CreateFromTask<LearningObjectResource>(async (Module) => {
                ResetModuleStatus = (int)ModuleResetStatus.OK;
                if (Module.MultipleAttemptEnabled)
                {
                    // Attempts remain if they are unlimited, or if fewer have finished than the
                    // maximum. With no attempt info yet, none has finished.
                    if (Module.MultipleAttempt.InfiniteAttempts ||
                        (Module.LearnerAttemptInfo?.AttemptsFinishedCount ?? 0) < Module.MultipleAttempt.MaxAttemptCount)
                    {
                        // A successful completion ends further attempts when the policy stops on
                        // success.
                        if (Module.IsCompletedAndSuccessful && Module.MultipleAttempt.StopAttemptOnSuccessfulComplete)
                        {
                            ResetModuleStatus = (int)ModuleResetStatus.SUCCESSFUL_STOP;
                        }
                        else if (Module.LearnerAttemptInfo != null && Module.MultipleAttempt.AttemptEndCriteria.Equals(Strings.NONE))
                        {
                            ResetModuleStatus = (int)ModuleResetStatus.OK;
                        }
                        else if (Module.LearnerAttemptInfo != null && Module.MultipleAttempt.AttemptEndCriteria.Equals(Strings.COMPLETION) &&
                            Module.LearnerAttemptInfo.CurrentAttemptNumber != 0)
                        {
                            // With COMPLETION as end criterion, an attempt still in progress
                            // (nonzero current attempt number) blocks the restart.
                            ResetModuleStatus = (int)ModuleResetStatus.NON_COMPLETED;
                        }
                        else if (Module.MultipleAttempt.TimeBetweenAttempts > 0 && Module.LearnerAttemptInfo != null &&
                            (Module.MultipleAttempt.AttemptEndCriteria.Equals(Strings.PLAYER_CLOSE)
                            || (Module.MultipleAttempt.AttemptEndCriteria.Equals(Strings.COMPLETION)
                            && Module.LearnerAttemptInfo.CurrentAttemptNumber == 0)))
                        {
                            // The wait applies to PLAYER_CLOSE, or to COMPLETION with no attempt
                            // in progress. Both times are converted to Unix seconds.
                            // TimeBetweenAttempts is in minutes, hence the factor 60.
                            DateTime utcNow = DateTime.UtcNow;
                            var utNow=utcNow.Subtract (new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                            long unixUtcNow =(long)utNow.TotalSeconds;
                            var utcLastAttempt = Module.LearnerAttemptInfo.LastAttemptEndTime;
                            var utLastAttemptTime= utcLastAttempt.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                            long unixLastAttemptTime = (long)utLastAttemptTime.TotalSeconds;

                            // Inside the wait, the remaining span is shown as days, hours and
                            // rounded minutes. Example: a 90-minute wait with the last attempt 40
                            // minutes ago leaves 50m 0s, giving "50m."; 2h 5m 40s gives "2h 6m.";
                            // under a minute gives "1m."; exactly 2h 0m gives "2h .". Once the
                            // wait is over, or while an attempt is running, the status stays OK.
                            if (Module.LearnerAttemptInfo.CurrentAttemptNumber ==0 && unixUtcNow < (Module.MultipleAttempt.TimeBetweenAttempts * 60 + unixLastAttemptTime))
                            {
                                TimeSpan t = TimeSpan.FromSeconds((double)(Module.MultipleAttempt.TimeBetweenAttempts * 60 + unixLastAttemptTime - unixUtcNow));
                                int days = t.Days;
                                int hours = t.Hours;
                                int minutes = t.Minutes;
                                int seconds = t.Seconds < 30 ? 0 : 1;
                                string timeRemainingString = ((days > 0) ? days.ToString() + "d " : "") +
                                                             ((hours > 0) ? hours.ToString() + "h " : "") +
                                                             ((minutes > 0) ? (minutes + seconds).ToString() + "m." : ((days > 0) || (hours > 0) ? "." : "1m."));
                                ResetModuleCoolOffMessage = Strings.ReattemptError3 + timeRemainingString;
                                ResetModuleStatus = (int)(ModuleResetStatus.COOL_OFF);
                            }
                        }
                    }
                    else if (Module.MultipleAttempt.InfiniteAttempts || Module.LearnerAttemptInfo.CurrentAttemptNumber <= Module.MultipleAttempt.MaxAttemptCount)
                    {
                        ResetModuleStatus = (int)ModuleResetStatus.ATTEMPTS_OVER;
                    }
                }
                // Only an OK status opens the player, with the final true flag that the other
                // player openings do not pass.
                if (ResetModuleStatus == (int)ModuleResetStatus.OK)
                {
                    try
                    {
                        DisableView = true;
                        this.SubscribeToRefresh(loid);
                        startTime = DateTime.Now;
                        _navService.PushAsync(new WebViewPageViewModel(loid, Module.Id, false, "", "", true));
                    }
                    catch (Exception e)
                    {
                        ErrorHandling = true;
                    }

                }
            });
            _contentButtonEnabled = EnrollCommand.IsExecuting.ToProperty(this, x => x.ContentButtonEnabled);
            ContentCommand = ReactiveCommand.CreateFromTask(async () => {

                // The Enroll path checks the instance's deadline first. The deadline is parsed
                // with the invariant culture, converted to local time and compared with now; a
                // passed deadline sets ErrorHandlingEnrollment and stops. A parse error is
                // swallowed and enrollment goes ahead.
                if (ContentButtonText == Strings.EnrollButton)
                {
                    try
                    {
                        if (LearningObjectInfo.LearningObjInstance?[loIindex].EnrollmentDeadline != null)
                        {
                            DateTime date = DateTime.Parse(LearningObjectInfo.LearningObjInstance?[loIindex].EnrollmentDeadline, System.Globalization.CultureInfo.InvariantCulture);

                            if (date.ToLocalTime() < DateTime.Now)
                            {
                                ErrorHandlingEnrollment = true;
                                return;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                    // The result is handled on the main thread. The empty error handler leaves
                    // error reporting to the ThrownExceptions subscription.
                    EnrollCommand.Execute().ObserveOn(RxApp.MainThreadScheduler).Subscribe(enrolledHandler, ex => { });
                }
                else if (ContentButtonText == Strings.StartButton || ContentButtonText == Strings.ContinueButton || ContentButtonText == Strings.RevisitButton)
                {
                    // Same LinkedIn hand-off and URL-protocol handling as tapping a non-classroom
                    // module.
                    if (_isLinkedInContent)
                    {
                        var instanceIndex = LearningObjectInfo.LearningObjInstance?.IndexOf(LearningObjectInfo.LearningObjInstance.Where(y => y.Id == LearningObjectInfo.EnrolledLO?.EnrolledLOInstance?.Id).FirstOrDefault()) ?? 0;
                        CaptivatePrime.Utils.Helper.Instance.handleLinkedInContent(loid, LearningObjectInfo.LearningObjInstance?[instanceIndex].LOResources[0].Id,
                        LearningObjectInfo.LearningObjInstance?[instanceIndex].LOResources[0]?.Resources[0].Id);
                        return;
                    }
                    if (LearningObjectInfo.IsFromVendor && Device.OS == TargetPlatform.iOS)
                    {
                        Helper.Instance.ShouldRegisterUrlProtocol = false;
                    }
                    if (((IsOnline) && !(LearningObjectInfo.IsAvailableOffline)))
                    {
                        bool isOfflineDisabled = await Helper.Instance.IsOfflineDisabledAsync();
                        if (isOfflineDisabled)
                        {
                            Helper.Instance.ShouldRegisterUrlProtocol = false;
                        }
                    }
                    
                    // Prerequisites only block Start; Continue and Revisit pass.
                    if (ContentButtonText == Strings.StartButton && PrereqEnforced && !CheckAllPrereqsCompleted())
                    {
                        ShowPrereqDialog = true;
                        return;
                    }
                    Dictionary<String, String> trackParam = new Dictionary<String, String>();
                    trackParam.Add("ModulePlayedFromLOID", _platfromServices.getHash(loid));
                    trackParam.Add("ModulePlayedFrom", "ContentButton");
                    // The null-conditional chain makes the count null when there is no enrollment.
                    trackParam.Add("ModuleCountInPlayedLO", LearningObjectInfo?.EnrolledLO?.EnrolledLOInstance?.LOResources?.Count.ToString());
                    _platfromServices.trackAction1("ModulePlayed", trackParam);
                    // When offline, the enrolled instance must be found among LearningObjInstance;
                    // -1 or an index past the list stops here. A downloaded course opens the
                    // player with a null module id and without SubscribeToRefresh.
                    if (IsOnline == false)
                    {
                        var first = LearningObjectInfo.LearningObjInstance?.IndexOf(LearningObjectInfo.LearningObjInstance.Where(y => y.Id == LearningObjectInfo.EnrolledLO?.EnrolledLOInstance?.Id).FirstOrDefault()) ?? 0;
                        if (first == -1 || first >= LearningObjectInfo.LearningObjInstance?.Count)
                        {
                            return;
                        }
                        if (LearningObjectInfo.IsAvailableOffline)
                        {
                            DisableView = true;
                            startTime = DateTime.Now;
                            _navService.PushAsync(new WebViewPageViewModel(loid, null));
                        }
                        else
                        {
                            ErrorHandling = true;
                        }
                    }
                    else
                    {
                        // When online, refresh is subscribed before the player opens, as in the
                        // module paths.
                        DisableView = true;
                        SubscribeToRefresh(loid);
                        startTime = DateTime.Now;
                        _navService.PushAsync(new WebViewPageViewModel(loid,null));
                    }
                }
                // Runs after both button paths unless one of them returned early.
                await DataStore.Instance.removeModuleFromCache(loid);
            });
           // Activity modules open their activity page; every other type opens the QR code page.
           ViewDetailsCommand = ReactiveCommand.Create<LearningObjectResource>((viewDetailParam) =>
            {
                DisableView = true;
                if (viewDetailParam.ResourceType.Equals(Strings.ActivityType))
                {
                    _platfromServices.trackState1("ActivityPageVisited",null);
                    _navService.PushAsync(new ActivityPageViewModel(LearningObjectInfo.Id, viewDetailParam.Id));
                }
                else
                {
                    _platfromServices.trackState1("ScanQRPageVisited", null);
                    _navService.PushAsync(new QRCodePageViewModel(LearningObjectInfo.Id,viewDetailParam.Id));
                }
                
            });
           
            // Failures of loading or enrolling set the page's error state.
            Observable.Merge(GetModules.ThrownExceptions, EnrollCommand.ThrownExceptions).Subscribe((ex) => ErrorHandling = true);

            PlayerFeedbackDatabase.IntializeDataBaseInstance();

			// Does nothing offline. Online, it opens the scanner when camera permission is granted
			// and otherwise asks to open settings.
			ScanQRCode = ReactiveCommand.Create(() => {
				if (IsOnline) {
					if (Helper.Instance.CheckCameraPermission())
				    {
						_navService.PushAsync(new CustomScanPageViewModel());
					}
					else
					{
						OpenSettingsPopup = true;
					}
				}
			});
        }

        /// <summary>
        /// Maps percent ticks to a 0 to 1 fraction, so 45 becomes 0.45. An error marks the download
        /// failed and clears the stream; completion marks the course as available offline. A null
        /// stream is ignored.
        /// </summary>
        void UpdateCourseDownloadProgress(IObservable<int> downloadProgress)
        {
            if (downloadProgress != null)
            {
                downloadProgress.Subscribe(x=> {
                    this.LearningObjectInfo.DownloadPercentageProgress = x / 100.0; }, (exception) => {
                        this.DownloadFailed = true;
                        this.LearningObjectInfo.DownloadProgress = null;
                    }, ()=> {
                        this.LearningObjectInfo.IsAvailableOffline = true;
                    });
            }
        }
        
        /// <summary>
        /// Registers a one-shot handler for RefreshData. The handler removes its own subscription
        /// first, so a single message triggers a single reload.
        /// </summary>
        void SubscribeToRefresh(string loid)
        {
            MessagingCenter.Subscribe<string>("", "RefreshData", async (sender) => {
                MessagingCenter.Unsubscribe<string>("", "RefreshData");
				// Runs off the main thread. It loads the last played module and measures the time
				// since startTime. The prompt shows only if the session lasted at least a minute,
				// the device is online, the helper allows the dialog, the last module is not a
				// classroom, virtual classroom or activity, and analytics are permitted. Example:
				// player opened at 10:00:00 and refresh at 10:00:45 is 0.75 minutes, so no prompt.
				Task.Run(async () =>
				{
					LastPlayedModuleId = await PlayerRatingFeedbackUtil.Instance.getLastModuleId(LearningObjectInfo.Id);
                    endTime = DateTime.Now;
                    TimeSpan difference = endTime - startTime;
                    bool isAnalyticsEnabled = _platfromServices.checkAnalyticsPermission();
                    if ((difference.TotalMinutes >= 1
                        && IsOnline
                        && PlayerRatingFeedbackUtil.Instance.showAppfeedbackDialog()
                        && checkLastPlayedResourceTypeNotVCOrClassroom()) && isAnalyticsEnabled)
                    {
						// The property change is raised on the main thread.
						Device.BeginInvokeOnMainThread(async () => {
                            PlayerFeedbackViewVisible = true;                            
						});
					}
				});
                // Online, GetModules reloads and IsLoading is held for a fixed three seconds,
                // independent of when the fetch finishes. Offline, _isRefreshing is set so the
                // GetModules handler rebuilds the lists after the reset.
                if (IsOnline)
                {
                    this.IsLoading = true;
                    Observable.Return(true).InvokeCommand(this.GetModules);
                    await Task.Delay(3000);
                    this.IsLoading = false;
                }
                else
                {
                    Observable.Return(false).InvokeCommand(this.GetModules);
                    _isRefreshing = true;
                } 
            }, null);
        }

		/// <summary>
		/// Returns false when the last played module is a classroom, virtual classroom or activity.
		/// Without a stored id, the first enrolled module is treated as last played and its id is
		/// saved. An unenrolled course, missing resources or an id not in the list all return true.
		/// </summary>
		protected bool checkLastPlayedResourceTypeNotVCOrClassroom()
		{
            if (this.LastPlayedModuleId == null && this.LearningObjectInfo.IsEnrolled)
            {
                if (this.LearningObjectInfo.EnrolledLO?.EnrolledLOInstance?.LOResources != null)
                {
                    var lastModuleId = this.LearningObjectInfo.EnrolledLO?.EnrolledLOInstance?.LOResources.ElementAt(0);
                    if (lastModuleId != null && lastModuleId.ResourceType.Equals(Strings.ClassroomType)
                        || lastModuleId.ResourceType.Equals(Strings.VirtualClassroomType)
                        || lastModuleId.ResourceType.Equals(Strings.ActivityType))
                    {
                        return false;
                    }
                    this.LastPlayedModuleId = lastModuleId?.Id;
                }
            }
            else if(this.LastPlayedModuleId != null && this.LearningObjectInfo.IsEnrolled)
            {
                if (this.LearningObjectInfo.EnrolledLO?.EnrolledLOInstance?.LOResources != null)
                {
                    var lastModuleInfo = this.LearningObjectInfo.EnrolledLO?.EnrolledLOInstance?.LOResources.FirstOrDefault(x => (x.Id.Equals(this.LastPlayedModuleId)));
                    if (lastModuleInfo != null)
                        if (lastModuleInfo.ResourceType.Equals(Strings.ClassroomType)
                            || lastModuleInfo.ResourceType.Equals(Strings.VirtualClassroomType)
                            || lastModuleInfo.ResourceType.Equals(Strings.ActivityType))
                        {
                            return false;
                        }
                }
            }
            return true;
		}
			/// <summary>
			/// True when there are no prerequisites, or when every prerequisite has an enrollment
			/// whose State is COMPLETED. The first failure ends the scan. An exception also ends it
			/// and returns what was decided so far.
			/// </summary>
			public bool CheckAllPrereqsCompleted()
        {
            bool state = true;
            try
            {
                var pReWLOList = LearningObjectInfo?.PreReqLOs?.ToList();
                if (pReWLOList == null) return state;
                foreach (var x in pReWLOList)
                {
                    if (x.EnrolledLO == null || !x.EnrolledLO.State.Equals("COMPLETED"))
                    {
                        state = false;
                         break;
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return state;
        }

        /// <summary>
        /// Reads the visible lists, so a collapsed section contributes only its first three
        /// modules. Example: types VIDEO, PDF, VIDEO sort and join to "PDF,VIDEO"; a single type
        /// comes back without a comma.
        /// </summary>
        private string getModuleTypeList()
        {
            //Get all the types of modules for current LO. this will be a list of strings.
            //Only non duplicate values will be selected
            List<string> distinctResourceType = new List<string>();
            foreach (var item in ContentListItemSource)
            {
                foreach (var resource in item.Resources)
                {
                    string resourceType = resource.ContentType;
                    if (!distinctResourceType.Contains(resourceType))
                    {
                        distinctResourceType.Add(resourceType);
                    }
                    
                }
            }
            foreach (var item in PreworkListItemSource)
            {
                foreach (var resource in item.Resources)
                {
                    string resourceType = resource.ContentType;
                    if (!distinctResourceType.Contains(resourceType))
                    {
                        distinctResourceType.Add(resourceType);
                    }

                }
            }
            foreach (var item in TestOutListItemSource)
            {
                foreach (var resource in item.Resources)
                {
                    string resourceType = resource.ContentType;
                    if (!distinctResourceType.Contains(resourceType))
                    {
                        distinctResourceType.Add(resourceType);
                    }

                }
            }
            distinctResourceType.Sort();
            if (distinctResourceType.Count > 0)
            {
                if (distinctResourceType.Count == 1)
                {
                    return distinctResourceType[0];
                }
                else
                {
                   return String.Join(",",distinctResourceType);
                }
                
            }
            return "TODO";
        }
        /// <summary>
        /// Order matters here: Modules is assigned before the flag is raised, so on the first reset
        /// the Modules subscription still sees the flag clear.
        /// </summary>
        private void resetItemSource(LearningObjectInstance instance)
        {
            this.Modules = instance.LOResources;
            _hasResetModules = true;
        }
        public bool OpenSettingsPopup
        {
            get { return _openSettingsPopup; }
            set { this.RaiseAndSetIfChanged(ref _openSettingsPopup, value); }
        }
        /// <summary>
        /// Turns on change tracking and recomputes the reattempt badge of each item present now
        /// whenever that item raises Changed.
        /// </summary>
        private void handleLearningObectResource(ReactiveList<LearningObjectResource> value)
        {
            if(value!=null)
            {
                var completed = Strings.ModuleCompleted;
                var noAttemptLeft = Strings.NoAttemptsLeft;
                Color nocolor = Color.FromHex("#00000000");
                Color greyShaded = Color.FromHex("#44AAAAAA");
                value.ChangeTrackingEnabled = true;
                value.ItemChanged.Subscribe(e => {
                
                });
                foreach (LearningObjectResource val in value)
                {
                    val.Changed.Subscribe(e =>
                    {
                        updateLearningObjectResource(val);                     
                    });

                } 
            }
        }

        /// <summary>
        /// Computes one module's reattempt badge on the main thread. The badge consists of the
        /// label text, two visibility flags, the blue or grey icon, nocolor or greyShaded
        /// background, and a height of 36 or 20.
        /// </summary>
        private void updateLearningObjectResource(LearningObjectResource val)
        {
            var completed = Strings.ModuleCompleted;
            var noAttemptLeft = Strings.NoAttemptsLeft;
            Color nocolor = Color.FromHex("#00000000");
            Color greyShaded = Color.FromHex("#44AAAAAA");
            var imageSource = "gen_reattempt_blue.png";
            var imageSourcegrey = "gen_reattempt_grey.png";
            Device.BeginInvokeOnMainThread(() => {
                var obj = val;
                string reattemptString = "";
                // Modules without multiple attempts or without a policy get the hidden badge in
                // the final else.
                if (obj != null && obj.MultipleAttemptEnabled && obj.MultipleAttempt != null)
                {
                    // With no attempt info yet, the badge keeps the blue icon and shows nothing.
                    if (obj.LearnerAttemptInfo == null)
                    {
                        val.ReattemptLabel = "";
                        val.IsReattemptLabelVisible = false;
                        val.IsReattemptTextVisible = false;

                        val.ReattemptImageSource = imageSource;
                        val.ReattemptBackgroundColor = nocolor;
                        val.ReattemptBackgroundHeight = 36;
                    }
                    else if (obj.IsCompleted && obj.IsSuccessFul && obj.MultipleAttempt.StopAttemptOnSuccessfulComplete)
                    {
                        // A success with stop-on-success shows the completed label with the grey
                        // icon.
                        val.ReattemptLabel = completed;
                        val.IsReattemptTextVisible = false;
                        val.IsReattemptLabelVisible = true;
                        val.ReattemptImageSource = imageSourcegrey;
                        val.ReattemptBackgroundColor = nocolor;
                        val.ReattemptBackgroundHeight = 36;
                    }
                    else
                    {
                        // Unlimited attempts show a visible but empty label, because
                        // reattemptString stays empty.
                        if (obj.MultipleAttempt.InfiniteAttempts)
                        {
                            val.ReattemptLabel = reattemptString;
                            val.IsReattemptLabelVisible = true;
                            val.IsReattemptTextVisible = true;
                            val.ReattemptImageSource = imageSource;
                            val.ReattemptBackgroundColor = nocolor;
                            val.ReattemptBackgroundHeight = 36;
                        }
                        else
                        {
                            // Attempts used is the current attempt number while an attempt runs,
                            // and the finished count otherwise. Example: max 3 with current
                            // attempt 2 leaves 1; max 3 with 3 finished and current 0 leaves 0.
                            var nAttempts = (obj.LearnerAttemptInfo.CurrentAttemptNumber != 0) ?
                            (obj.LearnerAttemptInfo.CurrentAttemptNumber) : ((obj.LearnerAttemptInfo.AttemptsFinishedCount));
                            var remaining = obj.MultipleAttempt.MaxAttemptCount - nAttempts;
                            // For criteria other than PLAYER_CLOSE, zero or fewer remaining shows
                            // the grey no-attempts label at height 20.
                            if (remaining <= 0 && !obj.MultipleAttempt.AttemptEndCriteria.Equals(Strings.PLAYER_CLOSE))
                            {
                                val.ReattemptLabel = noAttemptLeft;
                                val.IsReattemptTextVisible = false;
                                val.IsReattemptLabelVisible = true;
                                val.ReattemptBackgroundColor = nocolor;
                                val.ReattemptImageSource = imageSourcegrey;
                                val.ReattemptBackgroundHeight = 20;
                            }
                            else if ((remaining == 0 && obj.MultipleAttempt.AttemptEndCriteria.Equals(Strings.PLAYER_CLOSE)) ||
                                (remaining < 0 && obj.MultipleAttempt.AttemptEndCriteria.Equals(Strings.PLAYER_CLOSE) && obj.LearnerAttemptInfo.CurrentAttemptNumber == 0))
                            {
                                // PLAYER_CLOSE with exactly none left, or below zero with no
                                // attempt running, also shows no attempts left.
                                val.ReattemptLabel = noAttemptLeft;
                                val.IsReattemptTextVisible = false;
                                val.IsReattemptLabelVisible = true;
                                val.ReattemptBackgroundColor = nocolor;
                                val.ReattemptImageSource = imageSourcegrey;
                                val.ReattemptBackgroundHeight = 20;
                            }
                            else if (remaining < 0 && obj.MultipleAttempt.AttemptEndCriteria.Equals(Strings.PLAYER_CLOSE))
                            {
                                // PLAYER_CLOSE below zero with an attempt running still shows one
                                // left.
                                val.ReattemptLabel = reattemptString + "(1 " + Strings.Left + ")";
                                val.IsReattemptLabelVisible = true;
                                val.IsReattemptTextVisible = true;
                                val.ReattemptImageSource = imageSource;
                                val.ReattemptBackgroundColor = nocolor;
                                val.ReattemptBackgroundHeight = 36;
                            }
                            else if (obj.MultipleAttempt.TimeBetweenAttempts > 0 && obj.LearnerAttemptInfo != null)
                            {
                                // At least one attempt remains here, and the label shows that
                                // count in every sub-case. The time comparison uses the same
                                // Unix-seconds arithmetic as ModuleResetCommand.
                                if (obj.MultipleAttempt.TimeBetweenAttempts > 0 && obj.LearnerAttemptInfo != null)
                                {
                                    DateTime utcNow = DateTime.UtcNow;
                                    var utNow = utcNow.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                                    long unixUtcNow = (long)utNow.TotalSeconds;
                                    var utcLastAttempt = obj.LearnerAttemptInfo.LastAttemptEndTime;
                                    var utLastAttemptTime = utcLastAttempt.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                                    long unixLastAttemptTime = (long)utLastAttemptTime.TotalSeconds;
                                    // Shaded while a PLAYER_CLOSE wait runs, while a COMPLETION
                                    // attempt is in progress, or while another criterion's wait
                                    // runs with no attempt in progress. NONE with an attempt in
                                    // progress, and all remaining cases, stay unshaded.
                                    if (obj.MultipleAttempt.AttemptEndCriteria.Equals(Strings.PLAYER_CLOSE) &&
                                        unixUtcNow < (obj.MultipleAttempt.TimeBetweenAttempts * 60 + unixLastAttemptTime))
                                    {
                                        val.ReattemptBackgroundColor = greyShaded;
                                        val.ReattemptBackgroundHeight = 20;
                                    }
                                    else if (obj.MultipleAttempt.AttemptEndCriteria.Equals(Strings.NONE) &&
                                            obj.LearnerAttemptInfo.CurrentAttemptNumber != 0)
                                    {
                                        val.ReattemptBackgroundColor = nocolor;
                                        val.ReattemptBackgroundHeight = 36;
                                    }
                                    else if (obj.MultipleAttempt.AttemptEndCriteria.Equals(Strings.COMPLETION) && obj.LearnerAttemptInfo.CurrentAttemptNumber != 0)
                                    {
                                        val.ReattemptBackgroundColor = greyShaded;
                                        val.ReattemptBackgroundHeight = 20;
                                    }
                                    else if (!obj.MultipleAttempt.AttemptEndCriteria.Equals(Strings.PLAYER_CLOSE) && obj.LearnerAttemptInfo.CurrentAttemptNumber == 0 && unixUtcNow < (obj.MultipleAttempt.TimeBetweenAttempts * 60 + unixLastAttemptTime))
                                    {
                                        val.ReattemptBackgroundColor = greyShaded;
                                        val.ReattemptBackgroundHeight = 20;
                                    }
                                    else
                                    {
                                        val.ReattemptBackgroundColor = nocolor;
                                        val.ReattemptBackgroundHeight = 36;
                                    }
                                    val.ReattemptImageSource = imageSource;
                                    val.IsReattemptLabelVisible = true;
                                    val.IsReattemptTextVisible = true;
                                    val.ReattemptLabel = reattemptString + "(" + remaining + " " + Strings.Left + ")";
                                }
                            }
                            else
                            {
                                // With no wait configured, NONE with an attempt in progress is
                                // unshaded. A criterion other than NONE and COMPLETION with an
                                // attempt in progress is shaded. Everything else is unshaded.
                                if (obj.MultipleAttempt.AttemptEndCriteria.Equals(Strings.NONE) &&
                                    (obj.LearnerAttemptInfo.CurrentAttemptNumber != 0))
                                {
                                    val.ReattemptBackgroundColor = nocolor;
                                    val.ReattemptBackgroundHeight = 36;
                                    val.ReattemptImageSource = imageSource;
                                    val.IsReattemptLabelVisible = true;
                                    val.IsReattemptTextVisible = true;
                                    val.ReattemptLabel = reattemptString + "(" + remaining + " " + Strings.Left + ")";
                                }
                                else if (!obj.MultipleAttempt.AttemptEndCriteria.Equals(Strings.COMPLETION) && obj.LearnerAttemptInfo.CurrentAttemptNumber != 0)
                                {
                                    val.ReattemptBackgroundColor = greyShaded;
                                    val.ReattemptBackgroundHeight = 20;
                                    val.ReattemptImageSource = imageSource;
                                    val.IsReattemptLabelVisible = true;
                                    val.IsReattemptTextVisible = true;
                                    val.ReattemptLabel = reattemptString + "(" + remaining + " " + Strings.Left + ")";
                                }
                                else
                                {
                                    val.ReattemptLabel = reattemptString + "(" + remaining + " " + Strings.Left + ")";
                                    val.IsReattemptLabelVisible = true;
                                    val.IsReattemptTextVisible = true;
                                    val.ReattemptImageSource = imageSource;
                                    val.ReattemptBackgroundColor = nocolor;
                                    val.ReattemptBackgroundHeight = 36;
                                }
                            }
                        }
                    }
                }
                else
                {
                    val.ReattemptBackgroundColor = nocolor;
                    val.ReattemptImageSource = imageSource;
                    val.IsReattemptLabelVisible = false;
                    val.IsReattemptTextVisible = false;
                    val.ReattemptLabel = "";
                    val.ReattemptBackgroundHeight = 36;
                }
            });
         }

        /// <summary>
        /// Checks the first index modules of the enrolled list: index 0 gives true, and index 2
        /// checks modules 0 and 1. Without an enrolled list it returns false.
        /// </summary>
        bool ArePrevModulesCompleted(int index)
        {
            var modList = this.LearningObjectInfo.EnrolledLO?.EnrolledLOInstance?.LOResources;
            if (modList == null)
            {
                return false;
            }
            bool areCompleted = true;
            var i = 0;
            foreach(var item in modList)
            {
                // Stopping once the counter reaches index means exactly index items are examined.
                if (i >= index)
                {
                    break;
                }
                ++i;
                if (!item.IsCompleted)
                {
                    areCompleted = false;
                    break;
                }
            }
            return areCompleted;
        }

        /// <summary>
        /// Rebuilds the three sections from Modules by LOResourceType, then refreshes the visible
        /// lists and every visible badge.
        /// </summary>
        private void updateModuleLists()
        {
			// If filtering throws, for example on a module with no LOResourceType, the full lists
			// keep their previous contents.
			try
			{
                this.AllPreworkListItemSource = new ReactiveList<LearningObjectResource>(this.Modules.Where(item => item.LOResourceType.Equals("Pre Work")).ToList());
                this.AllContentListItemSource = new ReactiveList<LearningObjectResource>(this.Modules.Where(item => item.LOResourceType.Equals("Content")).ToList());
                this.AllTestOutListItemSource = new ReactiveList<LearningObjectResource>(this.Modules.Where(item => item.LOResourceType.Equals("Test Out")).ToList());
            }
			catch (Exception ex)
			{

			}
			// The skeleton is hidden once any section has modules and is not shown again here.
			if (this.AllPreworkListItemSource.Count > 0 || this.AllContentListItemSource.Count > 0 || this.AllTestOutListItemSource.Count > 0)
                this.ShowSkeleton = false;

            // Show-more controls are switched on above three modules and are not switched off
            // here.
            if (this.AllPreworkListItemSource.Count > 3)
               this.IsPreWorkVisible = true;
            if (this.AllContentListItemSource.Count > 3)
               this.IsCoreContentVisible = true;
            if (this.AllTestOutListItemSource.Count > 3)
               this.IsTestOutVisible = true;
            // Only collapsed lists with three or fewer visible items are refilled with the first
            // three. A list already expanded beyond three keeps its current items. Each assignment
            // rehooks item handlers and updates the show-more text.
            if (this.PreworkListItemSource != null && this.PreworkListItemSource.Count <= 3)
                this.PreworkListItemSource = new ReactiveList<LearningObjectResource>(this.AllPreworkListItemSource.Take(3).ToList()); 

            if (this.ContentListItemSource != null && this.ContentListItemSource.Count <= 3)
                this.ContentListItemSource = new ReactiveList<LearningObjectResource>(this.AllContentListItemSource.Take(3).ToList()); 
            if (this.TestOutListItemSource != null && this.TestOutListItemSource.Count <= 3)
                this.TestOutListItemSource = new ReactiveList<LearningObjectResource>(this.AllTestOutListItemSource.Take(3).ToList());

            // Badges are computed for visible modules only.
            foreach (var item in this.ContentListItemSource)
            {
                updateLearningObjectResource(item);
            }
            foreach (var item in this.PreworkListItemSource)
            {
                updateLearningObjectResource(item);
            }
            foreach (var item in this.TestOutListItemSource)
            {
                updateLearningObjectResource(item);
            }
        }
		/// <summary>
		/// Opens the platform store page through the platform service.
		/// </summary>
		public void openStore()
		{
			DependencyService.Get<IPlatformServices>().openPlayStore();
		}

    }
}
