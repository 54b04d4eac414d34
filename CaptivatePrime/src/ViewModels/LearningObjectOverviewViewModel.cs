/*
 * Backs an overview page for one learning object: the GetSubLOs command loads the object and its
 * sub-items from the data store or the network, and its subscriber fills LearningObjectInfo, the
 * sub-item list and a set of visibility and enablement flags. ContentButtonText, DownloadLoading
 * and DownloadVisible are derived reactively from LearningObjectInfo, so replacing or mutating
 * that object updates the buttons. ContentCommand picks its action by comparing ContentButtonText
 * with localized button strings: enrol, or open the content online or offline. Save and remove
 * commands manage the offline copy and its progress. Navigation away sets _needToRefresh, and
 * RefreshData reloads through GetSubLOs only when that flag is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CaptivatePrime.Model;
using Splat;
using CaptivatePrime.Services.Api;
using System.IO;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;

using Xamarin.Forms;

using ReactiveUI;
using CaptivatePrime.Services;
using CaptivatePrime.Utils;

namespace CaptivatePrime.ViewModels
{
    /// <summary>
    /// Learning object overview view model.
    /// </summary>
    public class LearningObjectOverviewViewModel : BaseViewModel
    {
        /// <summary>
        /// Backing field for LearningObjectInfo; _learningObjectSubscription holds the PropChanged
        /// subscription for whichever object is current.
        /// </summary>
        LearningObject _learningObject;
        IDisposable _learningObjectSubscription;

        /// <summary>
        /// Gets or sets the learning object shown on the page.
        /// </summary>
        /// <value>The learning object.</value>
        public LearningObject LearningObjectInfo
        {
            get
            {
                return _learningObject;
            }
            set
            {
                // Every non-null assignment subscribes to the object's PropChanged and re-raises
                // LearningObjectInfo, so bindings to nested members refresh. Each new object replaces
                // the previous subscription.
                this.RaiseAndSetIfChanged(ref _learningObject, value);
                // The old subscription is disposed and rebuilt on every assignment, including when
                // the same object is assigned again.
                _learningObjectSubscription?.Dispose();
                _learningObjectSubscription = null;
                if (value != null)
                {
                    // WhenAnyValue emits the current value on subscribe, so LearningObjectInfo is
                    // raised once immediately after each non-null assignment.
                    _learningObjectSubscription = value.WhenAnyValue(e => e.PropChanged)
                         .Subscribe(e => this.RaisePropertyChanged(nameof(LearningObjectInfo)));
                }
            }
        }

        /// <summary>
        /// Set to true when ContentCommand finds the selected instance's enrollment deadline
        /// already past; its backing field is _errorHandlingEnrollment.
        /// </summary>
        public bool ErrorHandlingEnrollment {
            get {
                return _errorHandlingEnrollment;
            } set {
                this.RaiseAndSetIfChanged(ref _errorHandlingEnrollment, value);
            }
        }
       
        /// <summary>
        /// Gets or sets the sub lo list item source.
        /// </summary>
        /// <value>The sub lo list item source.</value>
        IList<LearningObject> _subLoListItemSource;
        /// <summary>
        /// The sub-item list in display order; the ordered-access check uses its positions, and
        /// SaveCourse and ContentCommand read from it.
        /// </summary>
        public IList<LearningObject> SubLoListItemSource
        {
            get
            {
                return _subLoListItemSource;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _subLoListItemSource, value);
            }
        }

        /// <summary>
        /// Gets or sets the sub lo selected item.
        /// </summary>
        /// <value>The sub lo selected item.</value>
        LearningObject _subLoSelectedItem;
        /// <summary>
        /// Each non-null selection with an Id is handled by the subscription built in the
        /// constructor, which may navigate to the item.
        /// </summary>
        public LearningObject SubLoSelectedItem
        {
            get
            {
                return _subLoSelectedItem;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _subLoSelectedItem, value);
            }
        }

        /// <summary>
        /// Gets or sets the label line break.
        /// </summary>
        /// <value>The label line break.</value>
        LineBreakMode _labelLineBreak;
        /// <summary>
        /// Initialized to TailTruncation in the constructor.
        /// </summary>
        public LineBreakMode LabelLineBreak
        {
            get
            {
                return _labelLineBreak;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _labelLineBreak, value);
            }
        }

        /// <summary>
        /// Gets or sets the expand button visible.
        /// </summary>
        /// <value>The expand button visible.</value>
        bool _expandButtonVisible;
        public bool ExpandButtonVisible
        {
            get
            {
                return _expandButtonVisible;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _expandButtonVisible, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="T:CaptivatePrime.ViewModels.LearningObjectOverviewViewModel"/> file button
        /// visible.
        /// </summary>
        /// <value><c>true</c> if file button visible; otherwise, <c>false</c>.</value>
        bool _uploadFileButtonVisible;
        /// <summary>
        /// True only for an external certification that has an enrollment; ContentButtonVisible is
        /// always set to its negation, so one of the two shows.
        /// </summary>
        public bool UploadFileButtonVisible
        {
            get
            {
                return _uploadFileButtonVisible;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _uploadFileButtonVisible, value);
            }
        }

        /// <summary>
        /// Gets or sets the content button visible.
        /// </summary>
        /// <value>The content button visible.</value>
        bool _contentButtonVisible;
        public bool ContentButtonVisible
        { 
            get
            {
                return _contentButtonVisible;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _contentButtonVisible, value);
            }
        }

        /// <summary>
        /// Gets or sets the download button visible.
        /// </summary>
        /// <value>The download button visible.</value>
        bool _downloadButtonVisible;
        public bool DownloadButtonVisible
        {
            get
            {
                return _downloadButtonVisible;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _downloadButtonVisible, value);
            }
        }

        /// <summary>
        /// Gets or sets the course count.
        /// </summary>
        /// <value>The course count.</value>
        string _courseCount;
        /// <summary>
        /// Text form of the sub-item count, "0" when SubLOs is null.
        /// </summary>
        public string CourseCount
        {
            get
            {
                return _courseCount;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _courseCount, value);
            }
        }

        /// <summary>
        /// Gets the button text
        /// </summary>
        /// <value>The button text</value>
        ObservableAsPropertyHelper<string> _contentButtonText;
        /// <summary>
        /// Derived in the constructor from Helper.GetContentButtonState; its value chooses what
        /// ContentCommand, BackButton and sub-item selection do.
        /// </summary>
        public string ContentButtonText => _contentButtonText.Value;

        /// <summary>
        /// Gets the content button enabled.
        /// </summary>
        /// <value>The content button enabled.</value>
        ObservableAsPropertyHelper<bool> _contentButtonEnabled;
        /// <summary>
        /// Holds whichever value was emitted last by EnrollCommand.IsExecuting or by
        /// ContentButtonDisabledForFlexiLP, starting at false.
        /// </summary>
        public bool ContentButtonEnabled => _contentButtonEnabled.Value;

        /// <summary>
        /// Gets or sets a value indicating whether this
        /// <see cref="T:CaptivatePrime.ViewModels.LearningObjectOverviewViewModel"/> content button disabled for flexi LP.
        /// </summary>
        /// <value><c>true</c> if content button disabled for flexi LP; otherwise, <c>false</c>.</value>
        bool _contentButtonEnabledBool;
        /// <summary>
        /// Reset to false at the start of every load and set to true by CheckForFlexibleLP when
        /// IsFlexible ends up true.
        /// </summary>
        public bool ContentButtonDisabledForFlexiLP
        {
            get
            {
                return _contentButtonEnabledBool;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _contentButtonEnabledBool, value);
            }
        }

        /// <summary>
        /// Gets or sets the download button enabled.
        /// </summary>
        /// <value>The download button enabled.</value>
        bool _downloadButtonEnabled;
        /// <summary>
        /// Reset to true at the start of every load and set to false alongside
        /// ContentButtonDisabledForFlexiLP for flexible programs.
        /// </summary>
        public bool DownloadButtonEnabled
        {
            get
            {
                return _downloadButtonEnabled;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _downloadButtonEnabled, value);
            }
        }

        public bool downloadLoading;
        
        /// <summary>
        /// Gets or sets a value indicating whether this
        /// <see cref="T:CaptivatePrime.ViewModels.LearningObjectOverviewViewModel"/> is loading.
        /// </summary>
        /// <value><c>true</c> if is loading; otherwise, <c>false</c>.</value>
        bool _isLoading;
        /// <summary>
        /// Set around the GetSubLOs result handler and by RefreshData.
        /// </summary>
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

        /// <summary>
        /// Gets or sets a value indicating whether this
        /// <see cref="T:CaptivatePrime.ViewModels.LearningObjectOverviewViewModel"/> disable view.
        /// </summary>
        /// <value><c>true</c> if disable view; otherwise, <c>false</c>.</value>
        bool _disableView;
        /// <summary>
        /// Set to true just before navigating to a selected sub-item.
        /// </summary>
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

        bool _showSkeleton;
        /// <summary>
        /// Set to true at the start of the constructor.
        /// </summary>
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

		bool _errorHandlingEnrollment;

        /// <summary>
        /// Gets or sets a value indicating whether this
        /// <see cref="T:CaptivatePrime.ViewModels.LearningObjectOverviewViewModel"/> download failed.
        /// </summary>
        /// <value><c>true</c> if download failed; otherwise, <c>false</c>.</value>
        bool _downloadFailed;
        /// <summary>
        /// Set by a SaveCourse exception or by an error on the download progress stream.
        /// </summary>
        public bool DownloadFailed
        {
            get
            {
                return _downloadFailed;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _downloadFailed, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this
        /// <see cref="T:CaptivatePrime.ViewModels.LearningObjectOverviewViewModel"/> out of order access.
        /// </summary>
        /// <value><c>true</c> if out of order access; otherwise, <c>false</c>.</value>
        bool _outOfOrderAccess;
        /// <summary>
        /// Set when an ordered program's sub-item is selected before every earlier sub-item is
        /// completed.
        /// </summary>
        public bool OutOfOrderAccess
        {
            get
            {
                return _outOfOrderAccess;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _outOfOrderAccess, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this
        /// <see cref="T:CaptivatePrime.ViewModels.LearningObjectOverviewViewModel"/> is flexible.
        /// </summary>
        /// <value><c>true</c> if is flexible; otherwise, <c>false</c>.</value>
        bool _isFlexible = false;
        /// <summary>
        /// Written only by CheckForFlexibleLP; while true, selecting a sub-item does nothing.
        /// </summary>
        public bool IsFlexible
        {
            get
            {
                return _isFlexible;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _isFlexible, value);
            }
        }

        bool _isOrdered = false;
        /// <summary>
        /// Copied from IsSubLoOrderEnforced on each load; enables the preceding-items check on
        /// selection.
        /// </summary>
        public bool IsOrdered
        {
            get
            {
                return _isOrdered;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _isOrdered, value);
            }
        }

        /// <summary>
        /// Gets or sets the learning object type text.
        /// </summary>
        /// <value>The learning object type text.</value>
        string _loTypeString;
        /// <summary>
        /// Localized terminology for certification, learning program, or course for any other type.
        /// </summary>
        public string LOTypeString
        {
            get
            {
                return _loTypeString;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _loTypeString, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this
        /// <see cref="T:CaptivatePrime.ViewModels.LearningObjectOverviewViewModel"/> enable offline.
        /// </summary>
        /// <value><c>true</c> if enable offline; otherwise, <c>false</c>.</value>
        bool _enableOffline;
        /// <summary>
        /// Taken from stored account info on load, and from freshly fetched account info after a
        /// successful enrollment.
        /// </summary>
        public bool EnableOffline
        {
            get
            {
                return _enableOffline;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _enableOffline, value);
            }
        }

		/// <summary>
		/// Gets or sets a value indicating whether this
		/// <see cref="T:CaptivatePrime.ViewModels.LearningObjectOverviewViewModel"/> downloading.
		/// </summary>
		/// <value><c>true</c> if downloading; otherwise, <c>false</c>.</value>
		ObservableAsPropertyHelper<bool> _downloadLoading;
        /// <summary>
        /// True while a download has started but reported no percentage yet, or whenever
        /// RemoveCourse.IsExecuting last emitted true.
        /// </summary>
        public bool DownloadLoading => _downloadLoading.Value;

		ObservableAsPropertyHelper<bool> _downloadVisible;
        /// <summary>
        /// True only when no download is loading, the object's download indicator is hidden and
        /// offline use is enabled.
        /// </summary>
        public bool DownloadVisible => _downloadVisible.Value;

		/// <summary>
		/// Raised by DownloadButton when the object is not yet available offline.
		/// </summary>
		public bool SaveCoursePopup
		{
			get
			{
				return _saveCoursePopup;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _saveCoursePopup, value);
			}
		}

		/// <summary>
		/// Raised by DownloadButton when the object is already available offline.
		/// </summary>
		public bool RemoveCoursePopup
		{
			get
			{
				return _removeCoursePopup;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _removeCoursePopup, value);
			}
		}

        /// <summary>
        /// Commands bound by the view; all are created in the constructor.
        /// </summary>
        public ReactiveCommand<Unit, Unit> DownloadButton { get; protected set; }
        public ReactiveCommand<bool, LearningObject> GetSubLOs { get; protected set; }
        public ReactiveCommand<Unit, Unit> ContentCommand { get; protected set; }
        public ReactiveCommand<Unit, LearningObjectInstanceEnrollment> EnrollCommand { get; protected set; }
		public ReactiveCommand<Unit, Unit> SaveCourse { get; protected set; }
        public ReactiveCommand<Unit, Unit> RemoveCourse { get; protected set; }
        public ReactiveCommand<Unit,Unit> UploadFile { get; protected set; }

        private bool _saveCoursePopup;
        private bool _removeCoursePopup;
        /// <summary>
        /// Set before any navigation into content or file upload; RefreshData clears it and
        /// reloads.
        /// </summary>
        private bool _needToRefresh;
        /// <summary>
        /// The single active handler of EnrollCommand results, replaced on each Enroll tap.
        /// </summary>
        private IDisposable _enrollSubscription;

        /// <summary>
        /// isPartOfLO is taken as the navigation service passes it to every cached page; an
        /// overview does not use it.
        /// </summary>
        public LearningObjectOverviewViewModel(string loid, int loiIndex=0, bool isPartOfLO = false)
        {
            // The skeleton shows until the view decides otherwise.
            ShowSkeleton = true;
            
            // The Where filter reads the property rather than x, then dereferences x.Id; the
            // handler is async and its awaits run after Subscribe returns.
            this.WhenAnyValue(x => x.SubLoSelectedItem)
                .Where(x => SubLoSelectedItem != null && x.Id != null)
                .Subscribe( async x => {
                    
                    // Flexible programs ignore sub-item selection entirely.
                    if (IsFlexible) return;

                    // IndexOf gives -1 for an item not in the list, which skips the ordered check
                    // below.
                    var subLoIndex = SubLoListItemSource.IndexOf(x);

                    var canOpen = true;

                    //Checking if sub LO order enforced
                    if (IsOrdered && subLoIndex > 0)
                    {
                        // The sub LO can only be opened when all preceding LOs are completed
                        Enumerable.Take(SubLoListItemSource, subLoIndex).All(y => {

                            // All is used for its short-circuit: it stops at the first earlier
                            // item lacking an enrollment or a completion date and clears canOpen.
                            // For index 2 with item 0 incomplete, item 1 is never checked and the
                            // selection is refused.
                            if (y.EnrolledLO == null || y.EnrolledLO.DateCompleted == null)
                            {
                                canOpen = false;
                                return false;
                            }
                            return true;
                        });
                    }
                    if (canOpen)
                    {
                        // Marks the page for reload so progress made in the sub-item shows when
                        // RefreshData runs on return.
                        this._needToRefresh = true;

                        // Navigation happens only when the learner is past enrollment, that is
                        // when the button reads Start, Continue or Revisit; with Enroll showing,
                        // the selection is accepted but nothing opens.
                        if (this.ContentButtonText.Equals(Resources.Strings.StartButton) ||
                            this.ContentButtonText.Equals(Resources.Strings.ContinueButton) ||
                            this.ContentButtonText.Equals(Resources.Strings.RevisitButton))
                            {
                                this.DisableView = true;
                                await Helper.Instance.NavigateToPage(x.Id, x, true, false, false);

                            }
                    }
                    else  //If the user has not finished preceding LOs, show a notice that they need to complete the preceding LOs first.
                    {
                        this.OutOfOrderAccess = true;
                    }
                });

            ExpandButtonVisible = true;

            // Its IsExecuting stream feeds DownloadLoading, so the loading state shows while the
            // offline copy is deleted.
            RemoveCourse = ReactiveCommand.CreateFromTask(Delete);

            // Offline, the command only raises ErrorHandling; online with no enrollment state it
            // does nothing.
            UploadFile = ReactiveCommand.Create(() =>
            {
                if(IsOnline)
                {
                    if(LearningObjectInfo?.EnrolledLO?.State!=null)
                    {
                        var platformServices = DependencyService.Get<IPlatformServices>();
                        // A proof that is pending approval or already completed cannot be uploaded
                        // again; the user gets a toast and the page stays.
                        if (LearningObjectInfo.EnrolledLO.State.Equals("PENDING_APPROVAL"))
                        {
                            platformServices.ShowToast(Resources.Strings.ProofAlreadyUploaded);
                            return;
                        }
                        else if (LearningObjectInfo.EnrolledLO.State.Equals("COMPLETED")){
                            platformServices.ShowToast(Resources.Strings.ProofAlreadyApproved);
                            return;
                        }
                        // Flags the page for reload so the new state shows after returning from
                        // the upload page.
                        this._needToRefresh = true;
                        _navService.PushAsync(new FileUploadViewModel(LearningObjectInfo, null));
                    }
                }
                else
                {
                    ErrorHandling = true;
                }
            });


            this.LabelLineBreak = LineBreakMode.TailTruncation;

             // Example: DownloadProgress set, DownloadPercentageProgress 0, IsAvailableOffline
             // false gives true; the first progress update above 0 or completion turns it false.
             // Any emission from RemoveCourse.IsExecuting overrides it until the next change.
             _downloadLoading = this.WhenAnyValue(x => x.LearningObjectInfo.DownloadProgress, x => x.LearningObjectInfo.DownloadPercentageProgress, x => x.LearningObjectInfo.IsAvailableOffline)
                            .Select(item => item.Item1 != null && item.Item2 == 0 && item.Item3 == false)
                    .Merge(RemoveCourse.IsExecuting)
                    .ToProperty(this, x => x.DownloadLoading, initialValue: false);

			// Example: not loading, indicator hidden and EnableOffline true gives true; any one of
			// those failing hides the download control.
			_downloadVisible = this.WhenAnyValue(x => x.DownloadLoading, y => y.LearningObjectInfo.DownloadIndicatorVisible, z => z.EnableOffline,
                                                 (x, y, z) => (x == false && y == false) && z == true)
                                    .ToProperty(this, x => x.DownloadVisible, initialValue: false);            

			// Recomputed when EnrolledLO or its State changes and whenever a non-null
			// LearningObjectInfo is assigned; loiIndex is captured from the constructor.
			_contentButtonText = this.WhenAnyValue(x => x.LearningObjectInfo.EnrolledLO, x => x.LearningObjectInfo.EnrolledLO.State)
                                     .Select(item => Utils.Helper.Instance.GetContentButtonState(LearningObjectInfo, loiIndex))
									 .Merge(
                                           this.WhenAnyValue(x => x.LearningObjectInfo)
                                               .Where(x => x != null)
                                               .Select(item => Utils.Helper.Instance.GetContentButtonState(LearningObjectInfo, loiIndex))
                                           )
                                     .ToProperty(this, x => x.ContentButtonText);
            
            // Only opens a confirmation popup; the actual save or delete runs through SaveCourse
            // or RemoveCourse.
            DownloadButton = ReactiveCommand.Create(() =>
            {
                if (LearningObjectInfo.IsAvailableOffline)
                {
                    this.RemoveCoursePopup = true;
                }
                else
                {
                    this.SaveCoursePopup = true;
                }
            });


			// Gathers analytics figures over every sub-item, then starts the download. Each
			// sub-item must have EnrolledLO with an instance and resource list, since all three
			// are dereferenced.
			SaveCourse = ReactiveCommand.CreateFromTask(async () =>
			{
				var platfromServices = DependencyService.Get<IPlatformServices>();
				var loTypesDownloaded = new List<string> { };
				long modSizeTotal = 0;
				long modDownloadedTotal = 0;

				foreach (LearningObject module in SubLoListItemSource)
				{
					var offlineModules = await Helper.Instance.GetOfflineModuleDetails(module.EnrolledLO.EnrolledLOInstance.LOResources);

                    // Union keeps each content type once across all sub-items.
                    loTypesDownloaded = loTypesDownloaded.Union(GetLOModuleTypeList(module.EnrolledLO.EnrolledLOInstance.LOResources)).ToList();
                    
					// The module count sums resource entries, not distinct types; two sub-items
					// with 3 and 2 resources give 5.
					modDownloadedTotal = modDownloadedTotal + module.EnrolledLO.EnrolledLOInstance.LOResources.Count;
					modSizeTotal = modSizeTotal + Helper.Instance.GetTotalModuleSize(offlineModules);
				}

				// Sorting makes the joined string independent of sub-item order: types video and
				// pdf become "pdf,video".
				loTypesDownloaded.Sort();

				string loTypes_CSV = "";

				if (loTypesDownloaded.Count > 0)
				{
					if (loTypesDownloaded.Count == 1)
					{
						loTypes_CSV = loTypesDownloaded[0];
					}
					else
					{
						loTypes_CSV = String.Join(",", loTypesDownloaded);
					}

				}

				Dictionary<string, string> downloadProperties = new Dictionary<string, string>();
				downloadProperties.Add("DownloadLOType", LearningObjectInfo.LoType.ToString());
				downloadProperties.Add("DownloadModuleCount", modDownloadedTotal.ToString());
				downloadProperties.Add("DownloadModuleType", loTypes_CSV);
				downloadProperties.Add("DownloadLOSize", modSizeTotal.ToString());
				platfromServices.trackAction1("DownloadLO", downloadProperties);


				// Assigning DownloadProgress makes DownloadLoading true until the first percentage
				// arrives; the subscription below then drives progress.
				LearningObjectInfo.DownloadProgress = await CrossPlatformDownloader.Instance.Download(LearningObjectInfo.Id, LearningObjectInfo.LoType);

				UpdateCourseDownloadProgress(LearningObjectInfo.DownloadProgress);
			});

			// Pops this page; when the learner is already enrolled, a CourseInstancePage directly
			// beneath is removed first so back does not land on it.
			BackButton = ReactiveCommand.Create(() =>
			{
				List<Page> navStacks = _navService.GetNavStack();
				if (navStacks.Count >= 2)
				{
					// Count - 2 is the page just below this one, present only when the stack holds
					// at least two pages.
					var pageToBeClosed = navStacks.ElementAt(navStacks.Count - 2);
					if (!ContentButtonText.Equals(Resources.Strings.EnrollButton))
					{
						//fixing cancel button of enrollment
						if (pageToBeClosed.GetType() == typeof(CourseInstancePage))
						{
							_navService.RemovePage(pageToBeClosed);
						}
					}
				}
				_navService.PopAsync(true);
			});

            ///<summary>
			/// Initalize get sub Lo with cancel support
			/// </summary>
			GetSubLOs = ReactiveCommand.CreateFromObservable((bool network) =>
				{
					// forceNetwork is true only when a stored copy exists and its instance at
					// loiIndex is flexible; it is passed negated to GetObjectAndUpdate along with
					// the key from CreateKey and a fetch function bound to loid.
					var forceNetwork = false;
					if (Helper.Instance.objectStore.ContainsKey(loid + "_learningObject"))
					{
						var storedLearningObject = Helper.Instance.GetObjectFromStore<LearningObject>(loid + "_learningObject");
						if (storedLearningObject.LearningObjInstance != null
							&& (storedLearningObject.LearningObjInstance[loiIndex]?.IsFlexible ?? false))
						{
							forceNetwork = true;
						}
					}

					// TakeUntil ends the fetch when the navigation service signals cancellation,
					// so the result handler never sees it.
					return Observable.StartAsync(() => DataStore.Instance.GetObjectAndUpdate<LearningObject>(Helper.Instance.CreateKey(loid),
																		   FuncExtensions.Partial<string, Task<HttpResponseMessage>>
																		   (FetchFunctions.GetSubLo, loid),
																		   !forceNetwork, false))
                                       .TakeUntil(_navService.CancelSubscrption);
				});


            ///<summary>
            /// Should be subscribe async
            /// </summary>
            GetSubLOs.Where(x => x != null)
                                  .Subscribe(async x =>
                                  {
                                      // Runs for each non-null result, including reloads from
                                      // RefreshData.
                                      IsLoading = true;

                                      // Both flags start from their enabled state on each load;
                                      // CheckForFlexibleLP then disables them for flexible
                                      // programs.
                                      ContentButtonDisabledForFlexiLP = false;

                                      DownloadButtonEnabled = true;

                                      // Runs before LearningObjectInfo is assigned, so IsFlexible
                                      // and the disabled flags are already in place when bindings
                                      // refresh for the new object.
                                      CheckForFlexibleLP(x, loiIndex);

                                      LearningObjectInfo = x;

                                      //set enableOffline setting retrived from backend
                                      var accountInfo = Helper.Instance.getStoredAccountInfo();
                                      // With no stored account info, EnableOffline keeps its
                                      // previous value.
                                      if (accountInfo != null)
                                      {
                                          EnableOffline = accountInfo.EnableOffline;
                                          LearningObjectInfo.EnableOffline = this.EnableOffline;
                                      }

                                      //If LP is ENHANCED, we do not support it yet hence showing user message
                                      if (LearningObjectInfo.IsEnhancedLP)
                                      {
                                          // Enhanced programs show an alert and go home; the
                                          // return skips the list, flags and IsLoading reset
                                          // below.
                                          DependencyService.Get<IPlatformServices>()
                                                   .ShowAlert(Resources.Strings.Alert, Resources.Strings.EnhancedLPNotSupported, Resources.Strings.Ok, "");
                                          Helper.Instance.NavigateToHomePage();

                                          return;
                                      }
                                      // The object counts as available offline when the store
                                      // records at least one download under its Id with the
                                      // "_downloaded" suffix.
                                      LearningObjectInfo.IsAvailableOffline = await DataStore.Instance.GetDownloadCount(x.Id + "_downloaded") > 0;

                                      
                                      IsOrdered = x.IsSubLoOrderEnforced;

                                      // Same rule as after enrollment in ContentCommand, applied
                                      // to the freshly loaded object.
                                      UploadFileButtonVisible = x.LoType == LearningObjectType.certification
                                         && x.IsExternal
                                         && x.EnrolledLO != null;
                                      ContentButtonVisible = !UploadFileButtonVisible;

                                      DownloadButtonVisible = x.IsEnrolled && !x.IsExternal;

                                  LOTypeString = x.LoType == LearningObjectType.certification ? Helper.Instance.GetTerminology(Resources.Strings.Certificaion) :
                                     x.LoType == LearningObjectType.learningProgram ? Helper.Instance.GetTerminology(Resources.Strings.LP) : Helper.Instance.GetTerminology(Resources.Strings.Course);

                                      // SubLOs may be null; the count text falls back to "0".
                                      CourseCount = x.SubLOs?.Count.ToString() ?? "0";

                                      // Checking the value of the downloadprogress property to decide whether the offline bar is displayed.
                                      if (CrossPlatformDownloader.Instance.IsLODownloading(loid))
                                      {
                                          // Reattaches to a download already running for this
                                          // object so the progress bar resumes.
                                          LearningObjectInfo.DownloadProgress = await CrossPlatformDownloader.Instance.Download(LearningObjectInfo.Id, LearningObjectInfo.LoType,LearningObjectInfo.SupplementaryLOs?.Count>0);
                                          UpdateCourseDownloadProgress(LearningObjectInfo.DownloadProgress);
                                      }

                                      // Assigned after IsOrdered and IsFlexible are set, so
                                      // selection rules are current when the list appears.
                                      SubLoListItemSource = x.SubLOs;

                                      // When online and a local copy exists, the cache refresh
                                      // runs on a background task and is not awaited.
                                      if(IsOnline && LearningObjectInfo.IsAvailableOffline)
                                          try
                                          {
                                            Task.Run ( () => {
                                                  (new LPCertDownloader()).updateLOCache(x);
                                              }
                                          );
                                      }
                                      catch (Exception)
                                      {
                                      }

                                      IsLoading = false;
                                  });

			// Any failure while saving, including in the analytics loop, surfaces as
			// DownloadFailed.
			SaveCourse.ThrownExceptions.Subscribe(ex =>
			{
				DownloadFailed = true;
			});

			// Feeds ContentButtonEnabled together with EnrollCommand.IsExecuting.
			var enrollObservable = this.WhenAnyValue(x => x.ContentButtonDisabledForFlexiLP);

			// Posts an enrollment for the object and its instance at loiIndex and converts the
			// response into an enrollment record.
			EnrollCommand = ReactiveCommand.CreateFromTask(async () =>
			{
				var authPrimeApi = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
				var JsonConverter = Locator.CurrentMutable.GetService<IJsonApiConverter>();
				var responseResult = await authPrimeApi.UserInitiated.PostEnroll(LearningObjectInfo.Id, LearningObjectInfo.LearningObjInstance[loiIndex].Id, null, Utils.Authorize.Instance.getAuthForHeader());
				return await JsonConverter.Convert<LearningObjectInstanceEnrollment>(responseResult);
			});

			_contentButtonEnabled = EnrollCommand.IsExecuting
												 .Merge(enrollObservable)
												 .ToProperty(this, x => x.ContentButtonEnabled, initialValue: false);

			// Does nothing when ContentButtonText is null or empty, or matches none of the handled
			// button strings.
			ContentCommand = ReactiveCommand.CreateFromTask(async () =>
			{
				var platfromServices = DependencyService.Get<IPlatformServices>();

				if (!string.IsNullOrEmpty(ContentButtonText))
				{
					if (ContentButtonText.Equals(Resources.Strings.EnrollButton))
					{
                        try
                        {
                            // The deadline is parsed with the invariant culture and compared in
                            // local time; a past deadline stops enrollment. A parse failure is
                            // swallowed and enrollment goes ahead.
                            if (LearningObjectInfo.LearningObjInstance?[loiIndex].EnrollmentDeadline != null)
                            {
                                var enrollmentDeadline = DateTime.Parse(LearningObjectInfo.LearningObjInstance?[loiIndex].EnrollmentDeadline, System.Globalization.CultureInfo.InvariantCulture);
                                if (enrollmentDeadline.ToLocalTime() < DateTime.Now)
                                {
                                    ErrorHandlingEnrollment = true;
                                    return;
                                }
                            }
                        }
                        catch (Exception) { }


                        // The subscription is added after the invoke and replaces the one from any
                        // earlier Enroll tap, so each result reaches a single handler.
                        _enrollSubscription?.Dispose();
                        Observable.Return(Unit.Default).InvokeCommand(this.EnrollCommand);
                        _enrollSubscription = this.EnrollCommand.Subscribe(async p =>
                        {
                            // Assigning EnrolledLO makes ContentButtonText recompute, moving the
                            // button past Enroll.
                            LearningObjectInfo.EnrolledLO = p;

                            var authPrimeApi = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
                            var JsonConverter = Locator.CurrentMutable.GetService<IJsonApiConverter>();

                            // The object is fetched again so visibility flags and the sub-item
                            // list reflect the new enrollment.
                            var subLoResponse = await authPrimeApi.UserInitiated.GetSubLearningObject(loid, Utils.Authorize.Instance.getAuthForHeader());
                            var subLo = await JsonConverter.Convert<LearningObject>(subLoResponse);

                            UploadFileButtonVisible = subLo.LoType == LearningObjectType.certification
                                && subLo.IsExternal
                                && subLo.EnrolledLO != null;
                            ContentButtonVisible = !UploadFileButtonVisible;
                            DownloadButtonVisible = subLo.IsEnrolled && !subLo.IsExternal;
                            SubLoListItemSource = subLo.SubLOs;

                            // An instance picker or QR scan page directly beneath this one is
                            // removed so back skips it after enrolling.
                            var navStacks = _navService.GetNavStack();
                            if (navStacks.Count >= 2)
                            {
                                var pageToBeRemoved = navStacks.ElementAt(navStacks.Count - 2);

                                if (pageToBeRemoved.GetType().Equals(typeof(CourseInstancePage)) || pageToBeRemoved.GetType().Equals(typeof(QRScannedPage)))
                                {
                                    _navService.RemovePage(pageToBeRemoved);
                                }
                            }


                            var properties = new Dictionary<string, string>{
                                                      {"EnrollmentLOType",LearningObjectInfo.LoType.ToString()}
                                                  };
                            platfromServices.trackAction1("Enrollment",properties);

                            var authPrimeApi1 = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
                            var JsonConverter1 = Locator.CurrentMutable.GetService<IJsonApiConverter>();

                            var accountResponse = await authPrimeApi1.UserInitiated.GetAccountInfo(Utils.Authorize.Instance.getAuthForHeader());
                            var result = await JsonConverter1.Convert<AccountInfo>(accountResponse);
                            // A null account response turns offline use off.
                            EnableOffline = result != null ? result.EnableOffline : false;
                        });
                    }
                    else if (ContentButtonText.Equals(Resources.Strings.StartButton)
                        || ContentButtonText.Equals(Resources.Strings.ContinueButton)
                        || ContentButtonText.Equals(Resources.Strings.RevisitButton)
                    )
                    {
                        // An empty or missing sub-item list makes the button do nothing.
                        if (SubLoListItemSource != null && SubLoListItemSource.Count != 0)
                        {
                            this._needToRefresh = true;
                            // The object id is sent hashed through getHash.
                            var properties = new Dictionary<string, string>{
                                                                    {"ModulePlayedFromLOID", platfromServices.getHash(loid)},
                                                                    {"ModulePlayedFrom","ContentButton" },
                                                                    {"ModuleCountInPlayedLO",SubLoListItemSource.Count.ToString() }
                            };
                            platfromServices.trackAction1("ModulePlayed", properties);

                            // When online, not downloaded, and offline is disabled,
                            // ShouldRegisterUrlProtocol is cleared before the content page opens.
                            if (IsOnline && !LearningObjectInfo.IsAvailableOffline && await Helper.Instance.IsOfflineDisabledAsync())
                            {
                                Helper.Instance.ShouldRegisterUrlProtocol = false;
                            }

                            // Online, the whole object opens by its id; offline, only a downloaded
                            // copy can open, starting at the first sub-item's first resource.
                            if (IsOnline)
                            {
								_navService.PushAsync(new WebViewPageViewModel(loid, null));
                            }
                            else if (!IsOnline && LearningObjectInfo.IsAvailableOffline)
                            {
                                 _navService.PushAsync(new WebViewPageViewModel(SubLoListItemSource.First()?.Id, SubLoListItemSource.First()?.EnrolledLO?.EnrolledLOInstance?.LOResources?[0].Id));
                            }
                            else
                            {
                                ErrorHandling = true;
                            }
                        }
                    }

                }
            });

            //Handling shared Exception 
            GetSubLOs.ThrownExceptions.Merge(EnrollCommand.ThrownExceptions).Subscribe(ex =>
            {
                // Load and enroll failures share one error flag.
                ErrorHandling = true;
            });
        }

		/// <summary>
		/// Example: a progress value of 45 becomes 0.45. An error sets DownloadFailed; completion
		/// marks the object available offline.
		/// </summary>
		private void UpdateCourseDownloadProgress(IObservable<int> downloadProgress)
		{	
			downloadProgress.Subscribe(x => {

				LearningObjectInfo.DownloadPercentageProgress = x / 100d;
			}, (Exception exception) =>
			{
				DownloadFailed = true;
			}, () =>
			{
				LearningObjectInfo.IsAvailableOffline = true;
			});
		}

        /// <summary>
        /// Removes the offline copy and resets the three download fields, which ends
        /// DownloadLoading and lets DownloadVisible show again. When offline, it goes to the
        /// learner page and sends "RefreshData" so that page reloads without the removed item.
        /// </summary>
        private async Task Delete()
        {
            await CrossPlatformDownloader.Instance.DeleteLO(LearningObjectInfo.Id, LearningObjectInfo.LoType);
            LearningObjectInfo.IsAvailableOffline = false;
            LearningObjectInfo.DownloadProgress = null;
            LearningObjectInfo.DownloadPercentageProgress = 0;

            if (!IsOnline)
            {
                _navService.PushCachedTopPageAsync(typeof(LearnerPageViewModel));
                MessagingCenter.Send<LearningObjectOverviewViewModel>(this, "RefreshData");
            }
        }

        /// <summary>
        /// Decides flexibility from the instance at loiIndex. A flexible instance stays flexible if
        /// the learner is not enrolled, any sub-item lacks an enrollment, or any enrollment Id
        /// contains "_-1_". Example: enrolled with every sub-item enrolled under ordinary Ids gives
        /// false. A non-flexible instance leaves IsFlexible as it was.
        /// </summary>
        private void CheckForFlexibleLP(LearningObject x, int loiIndex)
        {
            var flexi = x.LearningObjInstance[loiIndex].IsFlexible;

            bool newVal = false;

            if (flexi)
            {
                if (!x.IsEnrolled)
                {
                    newVal = true;
                }

                // SubLOs is iterated without a null check, so this path requires a sub-item list.
                foreach (LearningObject subLo in x.SubLOs)
                {
                    if (subLo.EnrolledLO == null)
                    {
                        newVal = true;
                        break;
                    }
                }


                // The mini-LO check runs only when enrollment alone did not already make the
                // program flexible.
                if (!newVal)
                {
                    //check for mini LOs
                    newVal = x.SubLOs.Any(y => y.EnrolledLO?.Id?.Contains("_-1_") == true);
                }

                if (this.IsFlexible != newVal)
                {
                    this.IsFlexible = newVal;
                }
            }

            // Uses the property, so a value left from an earlier load also disables the buttons.
            if (IsFlexible)
            {
                ContentButtonDisabledForFlexiLP = true;
                DownloadButtonEnabled = false;
            }

        }

        /// <summary>
        /// Runs only once per navigation that set _needToRefresh. It waits 3 seconds, then starts
        /// GetSubLOs without awaiting it, so IsLoading is cleared here while the result handler
        /// sets it again.
        /// </summary>
        public async Task RefreshData()
        {
            if (_needToRefresh)
            {
                _needToRefresh = false;
                IsLoading = true;
                await Task.Delay(3000);
                Observable.Return(true).InvokeCommand(GetSubLOs);
                
                IsLoading = false;
            }
        }

        /// <summary>
        /// Returns each resource ContentType once, in first-seen order; SaveCourse merges and sorts
        /// these lists for analytics.
        /// </summary>
        private List<string> GetLOModuleTypeList(IList<LearningObjectResource> loRes)
        {
            var loTypes = new List<string> { };
            foreach (LearningObjectResource loRe in loRes)
            {
                foreach(Resource mod in loRe.Resources)
                {
                    var modType = mod.ContentType;

                    if(!loTypes.Contains(modType))
                    {
                        loTypes.Add(modType);
                    }
                }
            }
            return loTypes;
        }
    }
}
