/*
 * Runs a two-tab catalog screen: one tab lists learning objects and the other lists
 * recommendations, and both load page by page through DataStore. The constructor wires everything
 * up. Subscriptions on the two selection properties navigate, enroll or open job aids. Commands
 * load the first page of a tab, append later pages as rows scroll into view, toggle job-aid
 * enrollment and open the filter modals. The filter strings feed both the request query and the
 * cache keys built by getKey. The two cancel subjects and the navigation cancel signal end a tab's
 * in-flight observables when the other tab starts work. The first page must be loaded before the
 * fetch-more commands run, because they read PaginatedLO or PaginatedRec.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Akavache;
using CaptivatePrime.Resources;
using CaptivatePrime.Services;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using ReactiveUI;
using Refit;
using Splat;
using Xamarin.Forms;

namespace CaptivatePrime.ViewModels
{
    /// <summary>
    /// Almost all behaviour lives in constructor subscriptions. Properties only raise change
    /// notifications, so the ordering and cancellation rules are kept inside those subscriptions.
    /// </summary>
    public class CatalogPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Rows of the catalog tab. The first-page and list fetch-more paths replace the whole
        /// list; the tile fetch-more path appends to the existing instance in place.
        /// </summary>
        public ReactiveList<Model.LearningObject> ListItemSource
		{
			get { return _listItemSource; }
			set
			{
				this.RaiseAndSetIfChanged(ref _listItemSource, value);
			}
		}

		public ReactiveList<Model.Recommendation> RecListItemSource
		{
			get { return _recListItemSource; }
			set
			{
				this.RaiseAndSetIfChanged(ref _recListItemSource, value);
			}
		}

		private Model.LearningObject _loselectedItem;

		/// <summary>
		/// Setting this is what opens an item. The selection subscriptions set it back to null
		/// after handling, so tapping the same item again raises a change.
		/// </summary>
		public Model.LearningObject LoSelectedItem
		{
			get { return _loselectedItem; }
			set
			{
				this.RaiseAndSetIfChanged(ref _loselectedItem, value);
			}
		}

		private Model.Recommendation _recselectedItem;

		public Model.Recommendation RecSelectedItem
		{
			get { return _recselectedItem; }
			set
			{
				this.RaiseAndSetIfChanged(ref _recselectedItem, value);
			}
		}

		private bool _isFilterVisible;

		public bool IsFilterVisible
		{
			get { return _isFilterVisible; }
			set
			{
				this.RaiseAndSetIfChanged(ref _isFilterVisible, value);
			}
		}

		private bool _isCatalogFilterVisible;

		public bool IsCatalogFilterVisible
		{
			get { return _isCatalogFilterVisible; }
			set
			{
				this.RaiseAndSetIfChanged(ref _isCatalogFilterVisible, value);
			}
		}

		private bool _listScrolled;

		public bool ListScrolled
		{
			get { return _listScrolled; }
			set
			{
				this.RaiseAndSetIfChanged(ref _listScrolled, value);
			}
		}

		private bool _recoScrolled;

		public bool RecoScrolled
		{
			get { return _recoScrolled; }
			set
			{
				this.RaiseAndSetIfChanged(ref _recoScrolled, value);
			}
		}

		private bool _tileScrolled;

		public bool TileScrolled
		{
			get { return _tileScrolled; }
			set
			{
				this.RaiseAndSetIfChanged(ref _tileScrolled, value);
			}
		}

		private bool _recoTileScrolled;

		public bool RecoTileScrolled
		{
			get { return _recoTileScrolled; }
			set
			{
				this.RaiseAndSetIfChanged(ref _recoTileScrolled, value);
			}
		}

		public bool TileVisible = false;

		private bool _disableView;

		public bool DisableView
		{
			get { return _disableView; }
			set
			{
				this.RaiseAndSetIfChanged(ref _disableView, value);
			}
		}

		/// <summary>
		/// Query string for catalog requests. It starts as newest-first across the four object
		/// types, RefreshPage replaces it with the filter page's result, and it is also part of
		/// every catalog cache key.
		/// </summary>
		private string _FilterParam;

		private bool _isListVisible;

		private bool _catalogBarVisible;

		public bool CatalogBarVisible
		{
			get { return _catalogBarVisible; }
			set
			{
				this.RaiseAndSetIfChanged(ref _catalogBarVisible, value);
			}
		}

		/// <summary>
		/// Emitting here ends, through TakeUntil, every catalog load, next-page request and
		/// ShouldReset subscription. The recommendation commands emit it when they start their own
		/// work.
		/// </summary>
		public Subject<Unit> catalogcancel;

		public Subject<Unit> recocancel;

		/// <summary>
		/// Query suffix chosen on the catalog filter page. An empty value makes requests fall back
		/// to openCatalogId.
		/// </summary>
		private string _catalogFilterParam;

		/// <summary>
		/// Id of the list row that last started a next-page request. It stops the same last row
		/// from asking again, and it is reset to empty on every switch to the catalog tab.
		/// </summary>
		private string _lastloid;

		/// <summary>
		/// Same guard as _lastloid for the tile layout; _lastrecid and _lastrectile do the same for
		/// recommendations.
		/// </summary>
		private string _lasttileid;

		private string _lastrecid;

		private string _lastrectile;

		private string _blankStateMessage;
		private Model.PaginatedObject<Model.LearningObject> _paginatedLO;

		public Model.PaginatedObject<Model.LearningObject> PaginatedLO
		{
			get { return _paginatedLO; }
			set
			{
				this.RaiseAndSetIfChanged(ref _paginatedLO, value);
			}
		}

		private Model.PaginatedObject<Model.Recommendation> _paginatedRec;

		public Model.PaginatedObject<Model.Recommendation> PaginatedRec
		{
			get { return _paginatedRec; }
			set
			{
				this.RaiseAndSetIfChanged(ref _paginatedRec, value);
			}
		}

		public bool _isRefreshed = false;

		private Model.LearningObject _jobAidParam;
		public ReactiveCommand<Unit, Unit> FilterCommand { get; protected set; }

		public ReactiveCommand<Unit, Unit> CatalogFilterCommand { get; protected set; }

		public ReactiveCommand<Unit, Model.PaginatedObject<Model.LearningObject>> SwitchToCatalogTab { get; protected set; }

		public ReactiveCommand<Unit, Model.PaginatedObject<Model.Recommendation>> SwitchToRecommendationTab { get; protected set; }

		public ReactiveCommand<Model.LearningObject, ReactiveList<Model.LearningObject>> FetchMoreData { get; protected set; }

		public ReactiveCommand<Model.LearningObject, ReactiveList<Model.LearningObject>> FetchMoreTiles { get; protected set; }

		public ReactiveCommand<Model.Recommendation, ReactiveList<Model.Recommendation>> FetchMoreReco { get; set; }

		public ReactiveCommand<Model.Recommendation, ReactiveList<Model.Recommendation>> FetchMoreRecoTiles { get; set; }

		public ReactiveCommand<Model.LearningObject, Model.LearningObjectInstanceEnrollment> EnrollJobAid { get; protected set; }

		public ReactiveCommand<Model.LearningObject, Model.LearningObjectInstanceEnrollment> UnenrollJobAid { get; protected set; }

		public ReactiveCommand<Model.LearningObject, Unit> JobAidAddRemove { get; protected set; }

		public ReactiveCommand<Unit, Unit> RefreshCommand { get; set; }

		public ReactiveCommand<Model.LearningObject, Unit> ItemTappedCommand { get; protected set; }

		public ReactiveCommand<Model.Recommendation, Unit> RecItemTappedCommand { get; set; }

		public ReactiveCommand<Unit, Unit> SwitchToRecommendationTabWithoutNetworkCall { get; protected set; }

		public ReactiveCommand<Unit, Unit> SwitchToCatalogTabWithoutNetworkCall { get; protected set; }

		private readonly ObservableAsPropertyHelper<bool> _filterBarVisible;

		private string _showingLO;

		public string ShowingLO
		{
			get { return _showingLO; }
			set
			{
				this.RaiseAndSetIfChanged(ref _showingLO, value);
			}
		}

		/// <summary>
		/// ShouldReset subscription of the current first catalog page. It is disposed when the
		/// recommendation tab opens or after its first reset has been handled; recodisp is the
		/// recommendation counterpart.
		/// </summary>
		public IDisposable catalogdisp;

		public IDisposable recodisp;

		private IPlatformServices _platfromServices;

		public CatalogPageViewModel() : base()
		{
			_platfromServices = DependencyService.Get<IPlatformServices>();
			ShowingCatalog = Strings.ShowingLO;
            catalogcancel = new Subject<Unit>();
            recocancel = new Subject<Unit>();
            _catalogBarVisible = true;
            IsListVisible = true;
            // Default catalog query, used until the filter page returns a different one.
            _FilterParam = "sort=-date&filter.loTypes=course,learningProgram,certification,jobAid&filter.ignoreEnhancedLP=false";
            _catalogFilterParam = "";
            // This replaces the field initializer's empty value, because initializers run before
            // the constructor body.
            openCatalogId = Helper.Instance.GetBrowseByCatalogId();

            // IsEmptyState is always the inverse of IsListVisible, so setting IsListVisible to
            // false shows the blank-state message.
            isEmptyState = this.WhenAnyValue(x => x.IsListVisible, x => !x)
								.ToProperty(this, x => x.IsEmptyState);

			// The filter bar shows only while the catalog tab is active and the device is online.
			_filterBarVisible = this.WhenAnyValue (x => x.CatalogBarVisible, y => y.IsOnline, (x, y) => x && y).ToProperty (this, x => x.FilterBarVisible);

			// The side list is shown only on tablets, when the list has content and
			// ListViewVisible is false.
			_isRightListVisible = this.WhenAnyValue (x => x.IsDeviceTablet, y => y.IsListVisible, z => z.ListViewVisible, (x, y, z) => x && y && !z).ToProperty (this, x => x.IsRightListVisible);

			var accountInfo = DataStore.Instance.getAccountInfoIfExistsSync ();
			if (accountInfo != null)
			{
				// A missing layout string counts as classic. If no account info exists, both
				// layout flags stay false.
				ShowImmersiveLayout = accountInfo.LearnerLayout?.Contains("IMMERSIVE") ?? false;
				ShowClassicLayout = !ShowImmersiveLayout;
			}

            // The four selection subscriptions split by type and enrollment. This one handles
            // everything except job aids: it checks offline availability, refuses enhanced
            // learning programs and otherwise navigates to the item's page.
            this.WhenAnyValue(x => x.LoSelectedItem).Where(x => LoSelectedItem != null && x.LoType!= Model.LearningObjectType.jobAid).Subscribe(async x =>
            {
                if (!shouldOpen(x.Id))
                {
                    LoSelectedItem = null;
                    return;
                }

                if (x.IsEnhancedLP)
				{
					await _platfromServices.ShowAlert(Strings.Alert,Strings.EnhancedLPNotSupported, Strings.Ok, "");
					LoSelectedItem = null;
					return;
				}

                // Set before the navigation is awaited, and not cleared by this handler.
                DisableView = true;
                try
                {
                    await Helper.Instance.NavigateToPage(x.Id, null, false, false, false);
                    LoSelectedItem = null;
                }
                catch (Exception)
                {
                    ErrorHandling = true;
                }
            });
            
            // A job aid with no enrollment is enrolled rather than opened. The result is written
            // into EnrolledLO, so the next tap on it takes the open path below.
            this.WhenAnyValue(x => x.LoSelectedItem).Where(x => LoSelectedItem != null && x.LoType == Model.LearningObjectType.jobAid && x.EnrolledLO == null).Subscribe(y =>
            {
                try
                {
                    EnrollJobAid.Execute(y).ObserveOn(RxApp.MainThreadScheduler).Subscribe(p => {
                        y.EnrolledLO = p;
                    }, ex => { });
					LoSelectedItem = null;
                }
                catch (Exception)
                {
                    ErrorHandling = true;
                }
            });

            // An enrolled job aid opens its content directly through JobAidNavigation.
            this.WhenAnyValue(x => x.LoSelectedItem).Where(x => LoSelectedItem != null && x.LoType == Model.LearningObjectType.jobAid && x.EnrolledLO != null).Subscribe(async y =>
            {
                if (!shouldOpen(y.Id))
                {
                    LoSelectedItem = null;
                    return;
                }

                try
                {
                    await JobAidNavigation(y);
					LoSelectedItem = null;
				}
                catch (Exception)
                {
                    ErrorHandling = true;
                }
            });
            	
			// Runs for every selection, alongside the handlers above, to record the tapped
			// object's type.
			this.WhenAnyValue(x => x.LoSelectedItem).Where(x => x != null).Subscribe(y =>
			{
				Dictionary<string, string> dic= new Dictionary<string, string>
				{{ "LOType", y.LoType.ToString() }};

				_platfromServices.trackState1("LOPageVisited", dic);

			});

			// Mirrors the catalog handler, but the type, enhanced-LP check and navigation id come
			// from the wrapped LO.
			this.WhenAnyValue(x => x.RecSelectedItem).Where(x => RecSelectedItem != null && x.LO.LoType != Model.LearningObjectType.jobAid).Subscribe(async x =>
            {
                if (!shouldOpen(x.LO.Id))
                {
                    RecSelectedItem = null;
                    return;
                }

                if (x.LO.IsEnhancedLP)
				{
					await _platfromServices.ShowAlert(Strings.Alert,Strings.EnhancedLPNotSupported, Strings.Ok, "");
					RecSelectedItem = null;
					return;
				}

                DisableView = true; 
                try
                {
                    await Helper.Instance.NavigateToPage(x.LO.Id, null, false, false, false);
                    RecSelectedItem = null;
                }
                catch (Exception)
                {
                    ErrorHandling = true;
                }
            });
			
			this.WhenAnyValue(x => x.RecSelectedItem).Where(x => RecSelectedItem != null).Subscribe(x =>
			{
				Dictionary<string, string> dic= new Dictionary<string, string>
				{{ "LOType", RecSelectedItem.LO.LoType.ToString() }};

				_platfromServices.trackState1("LOPageVisited", dic);
			});

			// Tap commands only set the selection; all the work happens in the selection
			// subscriptions.
			ItemTappedCommand = ReactiveCommand.Create<Model.LearningObject>((param) =>
            {
                LoSelectedItem = param;
            });
            
			RecItemTappedCommand = ReactiveCommand.Create<Model.Recommendation>((param) =>
			{
				RecSelectedItem = param;
			});

			// Loads the first catalog page. It cancels recommendation work and resets the scroll
			// flags and last-row ids, so fetch-more can fire again from the start. Offline, it
			// shows the offline message and returns an empty observable, so the subscriber below
			// never runs.
			SwitchToCatalogTab = ReactiveCommand.CreateFromObservable(() =>
			{
                IsGCNeeded = false;
                CatalogBarVisible = true;
				ShowingLO = ShowingCatalog;
                recocancel.OnNext(Unit.Default);
                if (recodisp != null) { recodisp.Dispose(); }
                
                IsListVisible = true;
                ListScrolled = false;
                TileScrolled = false;
                _lastloid = "";
                _lasttileid = "";
                


                if (!IsOnline)
                {
                    IsListVisible = false;
                    BlankStateMessage = Helper.Instance.GetTerminology(Strings.CatalogOffline);
                    ListItemSource = new ReactiveList<Model.LearningObject>();
                }
                else
                {
                    IsLoading = true;
                    // Example: with no catalog filter and openCatalogId "abc", this gives
                    // "&filter.catalogIds=abc". With both empty it gives "". A non-empty catalog
                    // filter always wins. getKey repeats this choice, so the cache key and the
                    // query stay in step.
                    var catalogparam = _catalogFilterParam.Equals("") ? (openCatalogId.Equals("")? _catalogFilterParam : "&filter.catalogIds=" + openCatalogId) : _catalogFilterParam;
                    // getKey(..., false) always ends in "_0", the first-page key. The load ends
                    // early if the page is navigated away from or catalogcancel fires.
                    return Observable.StartAsync(() => DataStore.Instance.GetPaginatedObjectAndUpdate<Model.LearningObject>(getKey("catalog", false), _FilterParam+ catalogparam, FuncExtensions.Partial<string, CancellationToken, Task<HttpResponseMessage>>(FetchFunctions.GetCatalogObjects, _FilterParam + catalogparam, Helper.Instance.TokenSource.Token), Helper.Instance.TokenSource, null, true)).TakeUntil(_navService.CancelSubscrption.Merge(catalogcancel));
                }
                return Observable.Empty<Model.PaginatedObject<Model.LearningObject>>();
            });

            // A null result shows the blank state without touching ShouldReset. A non-null result
            // fills a fresh list. Its ShouldReset signal then merges updated data into the list
            // once, and turns the list visible again if the update brought items.
            SwitchToCatalogTab.Subscribe(x =>
            {
                IsListVisible = true;
                ListItemSource = new ReactiveList<Model.LearningObject>();
                bool alreadyReset = false;
                PaginatedLO = x;
                if (x == null)
                {
                    IsListVisible = false;
                    BlankStateMessage = Strings.NoItems;
                }
                else
                {
					if (x.Data.IsEmpty)
					{
						IsListVisible = false;
						BlankStateMessage = Strings.NoItems;
					}
					ReactiveList<Model.LearningObject> rList = new ReactiveList<Model.LearningObject>();
                    rList.AddRange(x.Data);
                    ListItemSource = rList;

                    // alreadyReset keeps the merge to a single run even if another signal arrives
                    // before the dispose takes effect.
                    catalogdisp = x.Data.ShouldReset.TakeUntil(_navService.CancelSubscrption.Merge(catalogcancel)).Subscribe(y =>
                    {
                        if (!alreadyReset)
                        {
                            alreadyReset = true;
                            List<Model.LearningObject> newData = x.Data.ToList();
                            Helper.Instance.PopulateUpdatedData(newData, ListItemSource);
							if (!ListItemSource.IsEmpty)
                            	IsListVisible = true;
                            if (catalogdisp != null) { catalogdisp.Dispose(); }
                        }
                    });
                }
                IsLoading = false;
            });
            
			// Loads the first recommendation page, cancelling catalog work first. The fetch
			// function receives _catalogFilterParam, and the cache key is built from it alone.
			SwitchToRecommendationTab = ReactiveCommand.CreateFromObservable(() =>
			{
                IsGCNeeded = false;

                _platfromServices.trackState1("RecommendationPageVisited",null);

                CatalogBarVisible = false;
                catalogcancel.OnNext(Unit.Default);
                if (catalogdisp != null) { catalogdisp.Dispose(); }
                
                IsListVisible = true;
                RecoScrolled = false;
                RecoTileScrolled = false;
                _lastrecid = "";
                _lastrectile = "";
                

                if (!IsOnline)
                {
                    IsListVisible = false;
                    BlankStateMessage = Helper.Instance.GetTerminology(Strings.RecommendationOffline);
                    RecListItemSource = new ReactiveList<Model.Recommendation>();
                }
                else
                {
                    IsLoading = true;
                    return Observable.StartAsync(() => DataStore.Instance.GetPaginatedObjectAndUpdate<Model.Recommendation>(getRecommendationKey("recommendation", false), string.Empty, FuncExtensions.Partial<string, CancellationToken, Task<HttpResponseMessage>>(FetchFunctions.GetRecommendations, _catalogFilterParam, Helper.Instance.TokenSource.Token), Helper.Instance.TokenSource, null, true)).TakeUntil(_navService.CancelSubscrption.Merge(recocancel));
                }
                
                return Observable.Empty<Model.PaginatedObject<Model.Recommendation>>();
            });

            // Null results are dropped here, so no blank state is set for them.
            SwitchToRecommendationTab.Where(x => x == null).Subscribe(x => IsLoading = false);
            SwitchToRecommendationTab.Where(x => x!=null).Subscribe(x =>
            {
                IsListVisible = true;
                ShowingLO = Strings.ShowingLO;
                RecListItemSource = new ReactiveList<Model.Recommendation>();
                bool alreadyReset = false;
                PaginatedRec = x;

                if (x.Data.IsEmpty)
                {
                    IsListVisible = false;
                    BlankStateMessage = Strings.NoItems;
                }
				ReactiveList<Model.Recommendation> rList = new ReactiveList<Model.Recommendation>();
				rList.AddRange(x.Data);
				RecListItemSource = rList;

                recodisp = x.Data.ShouldReset.TakeUntil(_navService.CancelSubscrption.Merge(recocancel)).Subscribe(y =>
                {
                    if (!alreadyReset)
                    {
                        alreadyReset = true;	
                        List<Model.Recommendation> newData = x.Data.ToList();
                        Helper.Instance.PopulateUpdatedData(newData, RecListItemSource);
                        if (!RecListItemSource.IsEmpty)
                            IsListVisible = true;
                        recodisp?.Dispose();
                    }
                });
                IsLoading = false;
            });

			// CatalogBarVisible doubles as the active-tab flag: true means the catalog tab.
			RefreshCommand = ReactiveCommand.Create(() =>
			{
				if (CatalogBarVisible)
				{
					SwitchToCatalogTab.InvokeCommand(Observable.Return(Unit.Default));
				}
				else
				{
					SwitchToRecommendationTab.InvokeCommand(Observable.Return(Unit.Default));
				}
			});

            // RefreshCommand only invokes another command and returns, so IsRefreshing drops back
            // to false before the tab's load completes.
            _isRefreshing = RefreshCommand.IsExecuting.ToProperty(this, x => x.IsRefreshing);

            // Asks for the next catalog page when the row passed in is the last one. Example: with
            // 20 rows and the row at index 19, a request starts if _lastloid differs. With 25
            // rows, 25 % 10 is not 0, so nothing is requested. On iOS it also waits until
            // ListScrolled is true.
            FetchMoreData = ReactiveCommand.CreateFromObservable<Model.LearningObject, ReactiveList<Model.LearningObject>>((lo) =>
            {
				// A null Next link means the last page has already been loaded.
				if (PaginatedLO.Next == null || (Device.RuntimePlatform == "iOS" && ListScrolled == false))
                    return Observable.Empty<ReactiveList<Model.LearningObject>>();
				if (ListItemSource.Count() > 0 && ListItemSource.Count() % 10 == 0 && ListItemSource.ToList().FindIndex(z => z.Id == lo.Id) == ListItemSource.Count() - 1 && _lastloid!=lo.Id)
				{
					IsLoading = true;
					recocancel.OnNext(Unit.Default);
					_lastloid = lo.Id;
					// getKey is called before the new rows are added. With 20 rows the key ends in
					// "_2", after "_0" and "_1" for the earlier pages.
					return Observable.StartAsync(() => DataStore.Instance.getNextData(PaginatedLO, getKey("catalog"), Helper.Instance.TokenSource, true)).TakeUntil(_navService.CancelSubscrption.Merge(catalogcancel));
				}
                return Observable.Empty<ReactiveList<Model.LearningObject>>();
            });

            // A non-empty page is appended by building a new list and assigning it, which raises a
            // property change. An empty page waits for ShouldReset and appends its data then.
            FetchMoreData.Subscribe(x =>
            {
				bool alreadyReset = false;
                bool alreadyAdded = false;
                IDisposable fetchmore = null;

                if (!x.IsEmpty)
                {
                    alreadyAdded = true;

					ReactiveList<Model.LearningObject> rList = new ReactiveList<Model.LearningObject>();
					rList.AddRange(ListItemSource);
					rList.AddRange(x);
					ListItemSource = rList;

					IsLoading = false;
                    checkGCNeeded();
                }

                // The subscription is made even when rows were already added; alreadyAdded turns
                // the handler into a no-op in that case.
                fetchmore = x.ShouldReset.TakeUntil(_navService.CancelSubscrption.Merge(catalogcancel)).Subscribe(async y =>
                {
                    if (!alreadyReset && !alreadyAdded)
                    {
                        alreadyReset = true;

						ReactiveList<Model.LearningObject> rList = new ReactiveList<Model.LearningObject>();
						rList.AddRange(ListItemSource);
						rList.AddRange(x);
						ListItemSource = rList;

						if (fetchmore != null) { fetchmore.Dispose(); }
                        IsLoading = false;
                    }
                    
                });
            });

			// Tile-layout variant: it fires when the second-to-last row appears. With 20 rows that
			// is index 18, guarded by _lasttileid and TileScrolled.
			FetchMoreTiles = ReactiveCommand.CreateFromObservable<Model.LearningObject, ReactiveList<Model.LearningObject>>((lo) =>
			{
				if (PaginatedLO.Next == null || (Device.RuntimePlatform == "iOS" && TileScrolled == false))
                    return Observable.Empty<ReactiveList<Model.LearningObject>>();
				if (ListItemSource.Count() > 0 && ListItemSource.Count() % 10 == 0 && ListItemSource.ToList().FindIndex(z => z.Id == lo.Id) == ListItemSource.Count() - 2 && _lasttileid != lo.Id)
				{
					IsLoading = true;
					recocancel.OnNext(Unit.Default);
					_lasttileid = lo.Id;
					return Observable.StartAsync(() => DataStore.Instance.getNextData(PaginatedLO, getKey("catalog"), Helper.Instance.TokenSource, true)).TakeUntil(_navService.CancelSubscrption.Merge(catalogcancel));
				}
                return Observable.Empty<ReactiveList<Model.LearningObject>>();
			});

			// Unlike the list variant, this appends to the existing ListItemSource in place.
			FetchMoreTiles.Subscribe(x =>
			{
				bool alreadyReset = false;
                bool alreadyAdded = false;
                IDisposable fetchmore = null;

                if (!x.IsEmpty)
                {
                    alreadyAdded = true;
					ListItemSource.AddRange(x);

					IsLoading = false;

					checkGCNeeded();
                }

                fetchmore = x.ShouldReset.TakeUntil(_navService.CancelSubscrption.Merge(catalogcancel)).Subscribe(async y =>
                {
                    if (!alreadyReset && !alreadyAdded)
                    {
                        alreadyReset = true;
						ListItemSource.AddRange(x);

						if (fetchmore != null) { fetchmore.Dispose(); }
                        IsLoading = false;
                    }
                    
                });
			});

            // Recommendation counterpart of FetchMoreData. The iOS scroll check is skipped on
            // tablets. The row position is found by the wrapped LO id, while the repeat guard
            // compares the recommendation's own Id.
            FetchMoreReco = ReactiveCommand.CreateFromObservable<Model.Recommendation, ReactiveList<Model.Recommendation>>((rec) =>
            {
                if (PaginatedRec.Next == null || (Device.RuntimePlatform == "iOS" && Device.Idiom!=TargetIdiom.Tablet && RecoScrolled == false))
                    return Observable.Empty<ReactiveList<Model.Recommendation>>();
				if (RecListItemSource.Count() > 0 && RecListItemSource.Count() % 10 == 0 && RecListItemSource.ToList().FindIndex(z => z.LO.Id == rec.LO.Id) == RecListItemSource.Count() - 1 && _lastrecid != rec.Id)
				{
					IsLoading = true;
                    catalogcancel.OnNext(Unit.Default);
					_lastrecid = rec.Id;
					return Observable.StartAsync(() => DataStore.Instance.getNextData(PaginatedRec, getRecommendationKey("recommendation"), Helper.Instance.TokenSource, true)).TakeUntil(_navService.CancelSubscrption.Merge(recocancel));
				}
                return Observable.Empty<ReactiveList<Model.Recommendation>>();
            });

            FetchMoreReco.Subscribe(x =>
            {
                bool alreadyReset = false;
                bool alreadyAdded = false;
                IDisposable fetchmore = null;

                if (!x.IsEmpty)
                {
                    alreadyAdded = true;
					ReactiveList<Model.Recommendation> rList = new ReactiveList<Model.Recommendation>();
					rList.AddRange(RecListItemSource);
					rList.AddRange(x);
					RecListItemSource = rList;

					IsLoading = false;
                    checkGCNeeded();
                }

                fetchmore = x.ShouldReset.TakeUntil(_navService.CancelSubscrption.Merge(recocancel)).Subscribe(async y =>
                {
                    if (!alreadyReset && !alreadyAdded )
                    {
                        alreadyReset = true;
						ReactiveList<Model.Recommendation> rList = new ReactiveList<Model.Recommendation>();
						rList.AddRange(RecListItemSource);
						rList.AddRange(x);
						RecListItemSource = rList;
						if (fetchmore != null) { fetchmore.Dispose(); }
                        IsLoading = false;
                    }

                });
            });

            // Tile variant for recommendations: it fires at the second-to-last row and is guarded
            // by _lastrectile and RecoTileScrolled.
            FetchMoreRecoTiles = ReactiveCommand.CreateFromObservable<Model.Recommendation, ReactiveList<Model.Recommendation>>((rec) =>
            {
                if (PaginatedRec.Next == null || (Device.RuntimePlatform == "iOS" && RecoTileScrolled == false))
                    return Observable.Empty<ReactiveList<Model.Recommendation>>();
				if (RecListItemSource.Count() > 0 && RecListItemSource.Count() % 10 == 00 && RecListItemSource.ToList().FindIndex(z => z.LO.Id == rec.LO.Id) == RecListItemSource.Count() - 2 && _lastrectile != rec.Id)
				{
					IsLoading = true;
                    catalogcancel.OnNext(Unit.Default);
					_lastrectile = rec.Id;
					return Observable.StartAsync(() => DataStore.Instance.getNextData(PaginatedRec, getRecommendationKey("recommendation"), Helper.Instance.TokenSource, true)).TakeUntil(_navService.CancelSubscrption.Merge(recocancel));
				}
                return Observable.Empty<ReactiveList<Model.Recommendation>>();
            });

            // Appends in place to RecListItemSource, as the catalog tile variant does.
            FetchMoreRecoTiles.Subscribe(x =>
            {
                bool alreadyReset = false;
                bool alreadyAdded = false;
                IDisposable fetchmore = null;

                if (!x.IsEmpty)
                {
                    alreadyAdded = true;
                    RecListItemSource.AddRange(x);

                    IsLoading = false;

                    checkGCNeeded();
                }

                fetchmore = x.ShouldReset.TakeUntil(_navService.CancelSubscrption.Merge(recocancel)).Subscribe(async y =>
                {
                    if (!alreadyReset && !alreadyAdded && !alreadyAdded)
                    {
                        alreadyReset = true;
                        RecListItemSource.AddRange(x);

                        if (fetchmore != null) { fetchmore.Dispose(); }
                        IsLoading = false;
                    }

                });
            });

            // Enrollment first drops the cached first catalog page, so a later load fetches fresh
            // enrollment state. It then fetches the job aid, enrolls in its first instance and
            // converts the reply. If the reply lacks the first resource's module resource, the
            // whole object is fetched again and its enrollment is used. Exceptions surface through
            // ThrownExceptions, which are handled at the end of the constructor.
            EnrollJobAid = ReactiveCommand.CreateFromTask<Model.LearningObject, Model.LearningObjectInstanceEnrollment>(async x =>
            {
                await DataStore.Instance.removeCatalogFromCache(getKey("catalog", false));

                var enrollService = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();
                var convertService = Locator.Current.GetService<IJsonApiConverter>();

                HttpResponseMessage response;

                var instanceResponse = await enrollService.UserInitiated.GetJobAidForEnrollment(x.Id, Authorize.Instance.getAuthForHeader(false));

                Model.LearningObject instanceConverted = await convertService.Convert<Model.LearningObject>(instanceResponse);

                response = await enrollService.UserInitiated.PostEnroll(x.Id, instanceConverted.LearningObjInstance[0].Id, null, Authorize.Instance.getAuthForHeader(false));

                Model.LearningObjectInstanceEnrollment converted = await convertService.Convert<Model.LearningObjectInstanceEnrollment>(response);

                if (converted.EnrolledLOInstance == null || converted.EnrolledLOInstance.LOResources == null || converted.EnrolledLOInstance.LOResources[0].ModuleResource == null)
                {
                    var specificJobAidResponse = await enrollService.UserInitiated.GetLearningObject(x.Id, Authorize.Instance.getAuthForHeader(false));
                    var specificJobAidConverted = await convertService.Convert<Model.LearningObject>(specificJobAidResponse);
                    converted = specificJobAidConverted.EnrolledLO;
                }
                return converted;
            });

            // Deletes the enrollment by its own id and always returns null, so subscribers get
            // null on success.
            UnenrollJobAid = ReactiveCommand.CreateFromTask<Model.LearningObject, Model.LearningObjectInstanceEnrollment>(async x =>
            {
                await DataStore.Instance.removeCatalogFromCache(getKey("catalog", false));

                var jaFetchService = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();
                var convertService = Locator.Current.GetService<IJsonApiConverter>();

                await jaFetchService.UserInitiated.DeleteEnroll(x.EnrolledLO.Id, Authorize.Instance.getAuthForHeader(false));

                return null;
            });

            // Toggles a job aid's enrollment. Each branch runs the command for this item and, on
            // its result, records the item in JobAidParam and raises JobAidAddedRemoved.
            JobAidAddRemove = ReactiveCommand.Create<Model.LearningObject>((JobAidParam) => {
                if (JobAidParam.EnrolledLO == null)
                {
                    EnrollJobAid.Execute(JobAidParam).ObserveOn(RxApp.MainThreadScheduler).Subscribe(p =>
                    {
                        JobAidParam.EnrolledLO = p;
                        // this. selects the property, because the lambda parameter has the same
                        // name.
                        this.JobAidParam = JobAidParam;
                        JobAidAddedRemoved = true;
                    }, ex => { });
                }
                else
                {
                    UnenrollJobAid.Execute(JobAidParam).ObserveOn(RxApp.MainThreadScheduler).Subscribe(p =>
                    {
                        JobAidParam.EnrolledLO = null;
                        this.JobAidParam = JobAidParam;
                        JobAidAddedRemoved = true;
                    }, ex => { });
                }
             });

			// Returns to the catalog tab without reloading when rows are already loaded, restoring
			// tab state only. With no rows it falls back to the full SwitchToCatalogTab load.
			// Offline, it clears the rows and shows the offline message.
			SwitchToCatalogTabWithoutNetworkCall = ReactiveCommand.Create(() =>
			{
				if (ListItemSource == null || ListItemSource?.Count == 0)
					SwitchToCatalogTab.InvokeCommand(Observable.Return(Unit.Default));
				else
				{
					IsGCNeeded = false;
					CatalogBarVisible = true;
					ShowingLO = ShowingCatalog;
					recocancel.OnNext(Unit.Default);
					if (recodisp != null) { recodisp.Dispose(); }

					IsListVisible = true;
					ListScrolled = false;
					TileScrolled = false;
					_lastloid = "";
					_lasttileid = "";

					if (!IsOnline)
					{
						IsListVisible = false;
						BlankStateMessage = Helper.Instance.GetTerminology(Strings.CatalogOffline);
						ListItemSource = new ReactiveList<Model.LearningObject>();
					}
				}
			});

			// Recommendation counterpart: it reloads only when the list is null or empty.
			SwitchToRecommendationTabWithoutNetworkCall = ReactiveCommand.Create(() =>
			{
				if (RecListItemSource == null || RecListItemSource?.Count == 0)
					SwitchToRecommendationTab.InvokeCommand(Observable.Return(Unit.Default));
				else
				{
					IsGCNeeded = false;

					_platfromServices.trackState1("RecommendationPageVisited",null);

					CatalogBarVisible = false;
					catalogcancel.OnNext(Unit.Default);
					if (catalogdisp != null) { catalogdisp.Dispose(); }

					IsListVisible = true;
					RecoScrolled = false;
					RecoTileScrolled = false;
					_lastrecid = "";
					_lastrectile = "";

					if (!IsOnline)
					{
						IsListVisible = false;
						BlankStateMessage = Helper.Instance.GetTerminology(Strings.RecommendationOffline);
						RecListItemSource = new ReactiveList<Model.Recommendation>();
					}
				}
			});

            // Opens the filter modal; RefreshPage handles results keyed by the same view model
            // type.
            FilterCommand = ReactiveCommand.Create(() =>
            {
				Dictionary<string, string> dic= new Dictionary<string, string>
				{{ "FilterType", "NormalFilter" }};

				_platfromServices.trackState1("FilterApplied", dic);

                _navService.PushCachedModalAsync(typeof(FilterPageViewModel), "CatalogFilter");
            });

            CatalogFilterCommand = ReactiveCommand.Create(() =>
            {
				Dictionary<string, string> dic= new Dictionary<string, string>
				{{ "FilterType", "CatalogFilter" }};

				_platfromServices.trackState1("FilterApplied", dic);

                _navService.PushCachedModalAsync(typeof(CatalogFilterPageViewModel), "CatalogCatalogFilter");
            });

            // Load, next-page and enrollment failures from these commands set ErrorHandling and
            // clear the spinner.
            Observable.Merge(new IObservable<Exception>[] {
                SwitchToCatalogTab.ThrownExceptions,
                SwitchToRecommendationTab.ThrownExceptions,
                FetchMoreData.ThrownExceptions,
                FetchMoreTiles.ThrownExceptions,
                FetchMoreReco.ThrownExceptions,
                FetchMoreRecoTiles.ThrownExceptions,
                EnrollJobAid.ThrownExceptions,
                UnenrollJobAid.ThrownExceptions
            }).Subscribe(ex =>
            {
                ErrorHandling = true;
				IsLoading = false;
			});

            InitCatalogViews();
		}

        /// <summary>
        /// Wires what the catalogue page's other views use: the search-filtered tile list, the
        /// recommendation cards, the learning paths, the in-page filter panel and the positions to
        /// scroll back to.
        /// </summary>
        void InitCatalogViews()
        {
            AppearingCommand = ReactiveCommand.Create(() =>
            {
                if (IsOnline && ListItemSource.Count == 0 && CatalogBarVisible)
                    Refresh();
            });
            RefreshCatalog = ReactiveCommand.CreateFromObservable<object, Unit>(_ => SwitchToCatalogTab.Execute().Select(_ => Unit.Default));
            PerformSearch = ReactiveCommand.CreateFromObservable<object, Unit>(_ => RefreshCatalog.Execute(null));
            OpenFilter = ReactiveCommand.Create<object>(_ => ShowFilterPanel = !ShowFilterPanel);
            RefreshFilters = ReactiveCommand.Create<object>(_ =>
            {
                foreach (var value in FiltersList.SelectMany(f => f.Values))
                    value.IsSelected = false;
                RefreshPage("", typeof(CatalogFilterPageViewModel), false);
                Refresh();
            });
            FiltersSelectedCommand = ReactiveCommand.Create<object>(item => ApplyCatalog(item is SelectedItemChangedEventArgs e ? e.SelectedItem : item));
            CatalogItemSelected = ReactiveCommand.Create<object>(item => ApplyCatalog(item is BindableObject b ? b.BindingContext : item));

            this.WhenAnyValue(x => x.ListItemSource, x => x.SearchText, (list, text) => list.Where(lo => string.IsNullOrEmpty(text) || (lo.Name ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0))
                .Subscribe(items => FFlist = new ReactiveList<Model.LearningObject>(items));
            this.WhenAnyValue(x => x.ListItemSource)
                .Subscribe(list => LearningPaths = new ReactiveList<Model.LearningObject>(list.Where(lo => lo.LoType == Model.LearningObjectType.learningProgram)));
            this.WhenAnyValue(x => x.RecListItemSource)
                .Subscribe(list => Recommendations = new ReactiveList<Model.CatalogRecommendation>(list.Where(r => r.LO != null).Select(r => new Model.CatalogRecommendation(r))));
            this.WhenAnyValue(x => x.LoSelectedItem).Where(x => x != null).Subscribe(x => IndexToAutoScroll = ListItemSource.IndexOf(x));
            this.WhenAnyValue(x => x.RecSelectedItem).Where(x => x != null).Subscribe(x => IndexToAutoScrollRecommendation = RecListItemSource.IndexOf(x));
        }

        /// <summary>
        /// Narrows the catalogue to one catalog chosen in the category list and reloads it.
        /// </summary>
        void ApplyCatalog(object item)
        {
            if (item is Model.Catalog catalog)
            {
                RefreshPage("&filter.catalogIds=" + catalog.Id, typeof(CatalogFilterPageViewModel), false);
                Refresh();
            }
        }

        /// <summary>
        /// Reads the catalogs (stored copy, then the server's when online) into the category list and
        /// the filter panel.
        /// </summary>
        public async Task FetchLocalCatalogObjects()
        {
            var catalogs = await DataStore.Instance.getFilterOptionsFromDB();
            var data = catalogs?.Data ?? new ReactiveList<Model.Catalog>();
            CatugeryTitles = data;
            FiltersList = new ReactiveList<Model.CatalogFilters>
            {
                new Model.CatalogFilters
                {
                    DisplayName = Strings.Catalog,
                    DropDown = true,
                    Values = data.Select(c => new Model.CatalogFilterValues { Id = c.Id, Name = c.Name }).ToList()
                }
            };
        }

        /// <summary>
        /// Reloads the catalogue tab.
        /// </summary>
        public void RefreshList()
        {
            SwitchToCatalogTab.InvokeCommand(Observable.Return(Unit.Default));
        }

        /// <summary>
        /// Shows the recommendations whose learning object's name holds the text (all of them for
        /// an empty text).
        /// </summary>
        public void RefreshRecommendations(string text)
        {
            Recommendations = new ReactiveList<Model.CatalogRecommendation>(RecListItemSource
                .Where(r => r.LO != null && (string.IsNullOrEmpty(text) || (r.LO.Name ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0))
                .Select(r => new Model.CatalogRecommendation(r)));
        }

        public void RejectLORecommendation(Model.CatalogRecommendation rec)
        {
            rec.Decision = Model.Decision.Rejected;
            this.RaisePropertyChanged(nameof(Recommendations));
        }

        public void FavoriteLORecommendation(Model.CatalogRecommendation rec)
        {
            rec.Decision = Model.Decision.Accepted;
            this.RaisePropertyChanged(nameof(Recommendations));
        }

        /// <summary>
        /// Closes the filter modal flags and the in-page filter panel when the page shows again.
        /// </summary>
        public void ResetFilterState()
        {
            IsFilterVisible = false;
            IsCatalogFilterVisible = false;
            ShowFilterPanel = false;
        }

        /// <summary>
        /// Remembers the chosen layout and shows the lists (LIST) or the tiles (TILE).
        /// </summary>
        public void SetCatalogType(CatalogType type)
        {
            PreviousButtonType = type;
            ListViewVisible = type == CatalogType.LIST;
            RecListViewVisible = ListViewVisible;
        }

        public System.Windows.Input.ICommand AppearingCommand { get; private set; }
        public ReactiveCommand<object, Unit> RefreshCatalog { get; private set; }
        public ReactiveCommand<object, Unit> PerformSearch { get; private set; }
        public ReactiveCommand<object, Unit> OpenFilter { get; private set; }
        public ReactiveCommand<object, Unit> RefreshFilters { get; private set; }
        public ReactiveCommand<object, Unit> FiltersSelectedCommand { get; private set; }
        public ReactiveCommand<object, Unit> CatalogItemSelected { get; private set; }

        public CatalogType PreviousButtonType { get; set; } = CatalogType.LIST;
        public bool PreviousSelectedTabType { get; set; } = true;
        public bool IsCatalogTabActive => CatalogBarVisible;
        public int IndexToAutoScroll { get; set; } = -1;
        public int IndexToAutoScrollRecommendation { get; set; } = -1;
        public bool HasLoaded { get; set; }

        public bool IsEmptyTextVisible
        {
            get => !IsListVisible;
            set => IsListVisible = !value;
        }

        private bool _recListViewVisible;
        public bool RecListViewVisible
        {
            get => _recListViewVisible;
            set => this.RaiseAndSetIfChanged(ref _recListViewVisible, value);
        }

        private bool _refreshRequested;
        /// <summary>
        /// Set true to have the page scroll its tiles back and reload the catalogue.
        /// </summary>
        public bool RefreshRequested
        {
            get => _refreshRequested;
            set => this.RaiseAndSetIfChanged(ref _refreshRequested, value);
        }

        private string _searchText;
        public string SearchText
        {
            get => _searchText;
            set => this.RaiseAndSetIfChanged(ref _searchText, value);
        }

        private bool _showFilterPanel;
        public bool ShowFilterPanel
        {
            get => _showFilterPanel;
            set => this.RaiseAndSetIfChanged(ref _showFilterPanel, value);
        }

        private ReactiveList<Model.LearningObject> _fflist;
        /// <summary>
        /// The catalogue's learning objects that match SearchText, for the tile strip.
        /// </summary>
        public ReactiveList<Model.LearningObject> FFlist
        {
            get => _fflist;
            set => this.RaiseAndSetIfChanged(ref _fflist, value);
        }

        private ReactiveList<Model.LearningObject> _learningPaths = new ReactiveList<Model.LearningObject>();
        public ReactiveList<Model.LearningObject> LearningPaths
        {
            get => _learningPaths;
            set => this.RaiseAndSetIfChanged(ref _learningPaths, value);
        }

        private ReactiveList<Model.CatalogRecommendation> _recommendations = new ReactiveList<Model.CatalogRecommendation>();
        public ReactiveList<Model.CatalogRecommendation> Recommendations
        {
            get => _recommendations;
            set => this.RaiseAndSetIfChanged(ref _recommendations, value);
        }

        private ReactiveList<Model.Catalog> _catugeryTitles = new ReactiveList<Model.Catalog>();
        public ReactiveList<Model.Catalog> CatugeryTitles
        {
            get => _catugeryTitles;
            set => this.RaiseAndSetIfChanged(ref _catugeryTitles, value);
        }

        private ReactiveList<Model.CatalogFilters> _filtersList = new ReactiveList<Model.CatalogFilters>();
        public ReactiveList<Model.CatalogFilters> FiltersList
        {
            get => _filtersList;
            set => this.RaiseAndSetIfChanged(ref _filtersList, value);
        }

        /// <summary>
        /// An empty value means no browse-by catalog restriction in queries or cache keys.
        /// </summary>
        private string openCatalogId = "";

		public bool IsLoading
		{
			get { return _isLoading; }
			set
			{
				this.RaiseAndSetIfChanged(ref _isLoading, value);
			}
		}

        public bool IllFormedUrl
        {
            get { return _illFormedUrl; }
            set
            {
                this.RaiseAndSetIfChanged(ref _illFormedUrl, value);
            }
        }

		readonly ObservableAsPropertyHelper<bool> isEmptyState;

        public bool IsEmptyState => isEmptyState.Value;

        public bool IsListVisible
		{
            get => _isListVisible;
            set
            {
                this.RaiseAndSetIfChanged(ref _isListVisible, value);
                this.RaisePropertyChanged(nameof(IsEmptyTextVisible));
            }
		}

		public string BlankStateMessage
		{
			get { return _blankStateMessage; }
			set
			{
				this.RaiseAndSetIfChanged(ref _blankStateMessage, value);
			}
		}

		public Model.LearningObject JobAidParam
		{
			get { return _jobAidParam; }
			set
			{
				this.RaiseAndSetIfChanged(ref _jobAidParam, value);
			}
		}

		public bool FilterBarVisible => _filterBarVisible.Value;

		private string _showingCatalog;

		public string ShowingCatalog
		{
			get { return _showingCatalog; }
			set
			{
				this.RaiseAndSetIfChanged(ref _showingCatalog, value);
			}
		}

		readonly ObservableAsPropertyHelper<bool> _isRightListVisible;
		public bool IsRightListVisible => _isRightListVisible.Value;

		public bool IsDeviceTablet
		{
			get => Device.Idiom == TargetIdiom.Tablet;
		}

		private bool _listViewVisible;
		public bool ListViewVisible
		{
			get { return _listViewVisible; }
			set
			{
				this.RaiseAndSetIfChanged(ref _listViewVisible, value);
			}
		}

		/// <summary>
		/// Two tile columns on tablets, one elsewhere.
		/// </summary>
		public int TileColCount
		{
			get
			{
				if (IsDeviceTablet)
				{
					return 2;
				}
				return 1;
			}
		}

		private bool _jobAidAddedRemoved;
		public bool JobAidAddedRemoved
		{
			get { return _jobAidAddedRemoved; }
			set
			{
				this.RaiseAndSetIfChanged(ref _jobAidAddedRemoved, value);
			}
		}

		private bool _showClassicLayout;
		public bool ShowClassicLayout
		{
			get { return _showClassicLayout; }
			set
			{
				this.RaiseAndSetIfChanged(ref _showClassicLayout, value);
			}
		}

		private bool _showImmersiveLayout;
		public bool ShowImmersiveLayout
		{
			get { return _showImmersiveLayout; }
			set
			{
				this.RaiseAndSetIfChanged(ref _showImmersiveLayout, value);
			}
		}

		private bool _isLoading;
        private bool _illFormedUrl;
		private ReactiveList<Model.LearningObject> _listItemSource = new ReactiveList<Model.LearningObject>();
		private ReactiveList<Model.Recommendation> _recListItemSource = new ReactiveList<Model.Recommendation>();

        readonly ObservableAsPropertyHelper<bool> _isRefreshing;

		public bool IsRefreshing => _isRefreshing.Value;

        /// <summary>
        /// Builds the cache key for a catalog page. Example: prefix "catalog", default filter, no
        /// catalog param and 10 rows gives "catalog" + filter + "_1". Passing false forces "_0" for
        /// the first page.
        /// </summary>
        string getKey(string prefix, bool useListSize = true)
		{
            var catalogparam = _catalogFilterParam.Equals("") ? (openCatalogId.Equals("") ? _catalogFilterParam : "&filter.catalogIds=" + openCatalogId) : _catalogFilterParam;
			return prefix + _FilterParam + catalogparam + "_" + (useListSize ? ((ListItemSource.Count()) / 10).ToString() : "0");
		}

		/// <summary>
		/// Same scheme for recommendations, using only the catalog filter and the recommendation
		/// row count divided by 10.
		/// </summary>
		string getRecommendationKey(string prefix, bool useListSize = true)
		{
			return prefix + _catalogFilterParam + "_" + (useListSize ? ((RecListItemSource.Count()) / 10).ToString() : "0");
		}

        /// <summary>
        /// Opens an enrolled job aid. If its enrollment has no resources and the device is online,
        /// the object is fetched again to get a complete enrollment. Content of type "OTHER" opens
        /// its location outside the app; anything else opens in a web view. Offline, that web view
        /// opens only if the item has been downloaded.
        /// </summary>
        async Task JobAidNavigation(Model.LearningObject y)
		{
			var ji_final = y.EnrolledLO;
			if (y.EnrolledLO.EnrolledLOInstance.LOResources == null && IsOnline)
			{
				var jiFetchService = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();
				var convertService = Locator.Current.GetService<IJsonApiConverter>();

				var response = await jiFetchService.UserInitiated.GetLearningObject(y.Id, Authorize.Instance.getAuthForHeader(false));

				Model.LearningObject inst = await convertService.Convert<Model.LearningObject>(response);

				ji_final = inst.EnrolledLO;
			}

            if (ji_final.EnrolledLOInstance.LOResources[0].ModuleResource.ContentType != "OTHER")
            {
				// Runs the async cache lookup on a pool thread and blocks until it returns,
				// because this step needs the count before going on.
				var loDownloadedTask = System.Threading.Tasks.Task.Run(async () => { return await DataStore.Instance.GetDownloadCount(y.Id + "_downloaded"); });
				loDownloadedTask.Wait();
                var downloaded = loDownloadedTask.Result > 0;
                if (!IsOnline && !downloaded)
				{
					ErrorHandling = true;
					return;
				}
                DisableView = true;
				_navService.PushAsync(new WebViewPageViewModel(y.Id, ji_final.EnrolledLOInstance.LOResources[0].Id, true, "", "", false));
			}
			else
			{
                // On Android the platform service reports failure through its return value.
                // Elsewhere, a malformed location throws from the Uri constructor and is caught.
                if (Device.RuntimePlatform == "Android")
                    IllFormedUrl = !_platfromServices.OpenUrl(ji_final.EnrolledLOInstance.LOResources[0].ModuleResource.Location);
                else
                {
                    try
                    {
                        Device.OpenUri(new Uri(ji_final.EnrolledLOInstance.LOResources[0].ModuleResource.Location));
                    }
                    catch (Exception)
                    {
                        IllFormedUrl = true;
                    }
                }
            }
		}

        /// <summary>
        /// Applies a filter returned by one of the two modals. A normal filter is taken only when
        /// non-empty and different, and the enhanced-LP suffix is appended. A catalog filter is
        /// taken whenever it differs, including an empty one. This method does not reload the list
        /// itself.
        /// </summary>
        public void RefreshPage(string filterParam, System.Type viewType, bool popModal)
        {
            if (viewType.Equals(typeof(FilterPageViewModel)))
            {
                if (filterParam != "" && _FilterParam!=filterParam)
                {
                    _FilterParam = filterParam+"&filter.ignoreEnhancedLP=false";
					ShowingCatalog = Strings.ShowingFilter;
                }
            }
            else if (viewType.Equals(typeof(CatalogFilterPageViewModel)))
            {
                if (filterParam != _catalogFilterParam)
                {
                    _catalogFilterParam = filterParam;
					ShowingCatalog = Strings.ShowingFilter;
                }
            }
            // When the modal is not popped, the caption goes back to the default text.
            if (popModal)
            {
                _navService.PopModalAsync();
			}
			else
			{
				ShowingCatalog = Strings.ShowingLO;
			}
		}

        /// <summary>
        /// Reloads the active tab on a pool task that is added to the shared task list. If the
        /// shared token is cancelled before the task starts, the reload never runs.
        /// </summary>
        public override void Refresh()
		{
			Helper.Instance.taskList.Add(Task.Run(() =>
			{
				if (CatalogBarVisible)
					SwitchToCatalogTab.InvokeCommand(Observable.Return(Unit.Default));
				else
					SwitchToRecommendationTab.InvokeCommand(Observable.Return(Unit.Default));
			}, Helper.Instance.TokenSource.Token));
		}

        /// <summary>
        /// Returns false only when the device is offline and no download count is stored under the
        /// id plus "_downloaded", setting ErrorHandling in that case. Online it always returns
        /// true.
        /// </summary>
        bool shouldOpen(string loid)
        {
			var loDownloadedTask = System.Threading.Tasks.Task.Run(async () => { return await DataStore.Instance.GetDownloadCount(loid + "_downloaded"); });
			loDownloadedTask.Wait();
			var downloaded = loDownloadedTask.Result > 0;
			if (!IsOnline && !downloaded)
			{
				ErrorHandling = true;
                return false;
			}

            return true;
        }
	}

    /// <summary>
    /// How the catalogue shows its items: rows or tiles.
    /// </summary>
    public enum CatalogType
    {
        LIST,
        TILE
    }
}
