using System;
using CaptivatePrime.Model;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Reactive.Linq;
using System.Reactive;
using CaptivatePrime.ViewModels;
using ReactiveUI;
using Xamarin.Forms.Xaml;
using Akavache;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Windows.Input;
using FFImageLoading.Svg.Forms;
using System.Reactive.Disposables;
using CaptivatePrime.Resources;
using CaptivatePrime.CustomControls;
using Splat;
using XamForms.Controls;
using System.Reactive.Subjects;
using Plugin.Connectivity;
using FFImageLoading.Transformations;
using System.Reactive.Threading.Tasks;
using System.Collections;
using CaptivatePrime.Views;
using Xamarin.Forms.Internals;
using FFImageLoading.Forms;
using FFImageLoading;
using CaptivatePrime.Loggers;
using CaptivatePrime.Utils;
using StandardFlowListView = CaptivatePrime.CustomFlowListView;
using LearningLang = CaptivatePrime.Resources.Strings;
using TextResources = CaptivatePrime.Resources.Strings;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LearnerPage : CustomBrandingPage, IViewFor<LearnerPageViewModel>, IActivatable
    {
        void InitPageState()
        {
            Global.CurrentPageState = this.Id.ToString();
            Global.CallerPageStates[Global.CurrentPageState] = new Learning();
            Loading.Scale = Application.Current.Resources.ContainsKey("ActivityIndicatorScaler") ? (double)Application.Current.Resources["ActivityIndicatorScaler"] : 1;
        }


        bool isAppearing;

        /// <summary>
        /// True until the first load on appearing has finished.
        /// </summary>
        bool NeedInitialFetch = true;

        /// <summary>
        /// Taps that open notifications, achievements and the skills matrix; SetUpEvents gives
        /// them their commands.
        /// </summary>
        TapGestureRecognizer NotificationSettingsTapGestureRecogniser;
        TapGestureRecognizer AchievementsTapGestureRecogniser;
        TapGestureRecognizer SkillsMatrixTapGestureRecogniser;

        /// <summary>
        /// Opens the search page, as the search icon of the action bar does.
        /// </summary>
        Action LaunchSearch => Helper.Instance.openSearchPage;

        /// <summary>
        /// Takes the filter that FilterPage or CatalogFilter returns and loads the page again
        /// with it, as on appearing; closing the modal also drops the filter dimming.
        /// </summary>
        public void refreshPage(string filterParam, Type viewType, bool isfilterapplied, bool popModal)
        {
            if (ViewModel == null)
                return;
            if (popModal)
            {
                ViewModel.IsFilterVisible = false;
                ViewModel.IsCatalogFilterVisible = false;
            }
            ViewModel.RefreshPage(filterParam, viewType, isfilterapplied, popModal);
            _ = ViewModel.InitializeData();
        }

        /// <summary>
        /// Cache keys of the page's saved choices, one set per user.
        /// </summary>
        string GetLearnerFilterBlobCacheKey() => Authorize.Instance.getUserID() + "_learner_filter";

        string GetLearnerViewTypeBlobCacheKey() => Authorize.Instance.getUserID() + "_learner_viewtype";

        string GetLearnerLastOpenedCatalogParentBlobCacheKey() => Authorize.Instance.getUserID() + "_learner_lastopened";

        string GetLearnerLookupCacheKey() => Authorize.Instance.getUserID() + "_learner_lookup";

        /// <summary>
        /// Hides the two tab headings and shows the spinner while a load runs, and the reverse.
        /// </summary>
        void HideTabs(bool hide)
        {
            LearnerTab.IsVisible = !hide;
            JobAidTab.IsVisible = !hide;
            if (Loading != null)
            {
                Loading.IsVisible = hide;
                Loading.IsRunning = hide;
            }
        }

        /// <summary>
        /// Entries of the page draw no underline: their background is made transparent.
        /// </summary>
        void SuppressBottomBorderForEntry()
        {
            void Visit(Element element)
            {
                if (element is Entry entry)
                    entry.BackgroundColor = Color.Transparent;
                foreach (var child in ((IElementController)element).LogicalChildren)
                    Visit(child);
            }
            Visit(this);
        }

        /// <summary>
        /// A tapped row of a job aid list does not stay highlighted.
        /// </summary>
        void OnViewCellTapped(object sender, EventArgs e)
        {
            if (sender is ViewCell cell && cell.Parent is Xamarin.Forms.ListView owner)
                owner.SelectedItem = null;
        }

        string viewtype = Constants.Type.List.ToString().ToLower();//by default list view will seleted
        Constants.FilterType filtertype;

        void OnListViewScrolled(object sender, ScrolledEventArgs e)
        {
            OnLearningObjectsScrolled(e.ScrollY);
        }

        void OnTileViewScrolled(object sender, ScrolledEventArgs e)
        {
            OnLearningObjectsScrolled(e.ScrollY);
        }
        void OnJobAidTileScrolled(object sender, ScrolledEventArgs e)
        {
            OnJobAidScrolled(tile, e);
        }

        void OnJobAidScrolled(object sender, ScrolledEventArgs e)
        {
            if (e.ScrollY <= Constants.TileViewScrollHeightThreshold)
                imgparent.IsVisible = true;
            else imgparent.IsVisible = false;
        }

        void OnLearningObjectsScrolled(double scrollY)
        {
            if (scrollY <= Constants.ListViewScrollHeightThreshold)
                imgparent.IsVisible = true;
            else imgparent.IsVisible = false;
        }

        private void OnViewTypeClicked(object sender, EventArgs e)
        {
            if (BindingContext != null)
            {
                Device.BeginInvokeOnMainThread(() => {
                    if (sender != null)
                    {
                        Button b = (Button)sender;
                        if (b.AutomationId.Equals("LP_ListView"))
                        {
                            if (ViewModel.ListViewSelectedCommand.CanExecute(null))
                                ViewModel.ListViewSelectedCommand.Execute(null);
                        }
                        else
                        {
                            if (ViewModel.TileViewSelectedCommand.CanExecute(null))
                                ViewModel.TileViewSelectedCommand.Execute(null);
                        }
                    }

                    var currentViewModel = (LearnerPageViewModel)this.BindingContext;

                    currentViewModel.IsGridViewSelected = filtertype != Constants.FilterType.Genre && !(sender is Button && ((Button)sender).AutomationId.Equals("LP_ListView"));
                });
            }
        }

        bool dimensionNotRestored = true;
        bool isDisposed;
        bool activationRegistered;

        bool flickeringControl;
        public LearnerPage(BaseViewModel viewModel = null) : this()
        {
            ViewModel = viewModel as LearnerPageViewModel ?? new LearnerPageViewModel();
            BindingContext = ViewModel;
        }

        void Dispose()
        {
            if (!isDisposed)
            {
                Set.Clear();
                ViewModel.set.Clear();
                FilterSet.Clear();
                ViewModel.FilterSet.Clear();
                lsSet.Clear();
                tlSet.Clear();
                jlSet.Clear();
                jtSet.Clear();
                ViewModel.FilterSubjects.Clear();
                ViewModel.FetchMoreJobAids.Dispose();
                ViewModel.FetchMoreJobAidTiles.Dispose();
                ViewModel.FetchMoreData.Dispose();
                ViewModel.ItemTappedCommand.Dispose();
                ViewModel.RefreshCommand.Dispose();
                ViewModel.SwitchToJobAidsTabWithoutNetworkCall.Dispose();
                ViewModel.SwitchToLearnerTabWithoutNetworkCall.Dispose();
                ViewModel.SyncDataCalls.Dispose();
                if (ViewModel.IsGridViewSelected)
                    PersistProperties(tile);
                else
                    PersistProperties(list);
                if (ViewModel.TilesToBeRefreshed != null)
                    ViewModel.TilesToBeRefreshed.Dispose();

                if (ViewModel.PageFilterItems != null)
                    ViewModel.PageFilterItems.Clear();

                ViewModel.Flush();
                BindingContext = null;
                ViewModel = null;

                isDisposed = true;
            }

        }

        ReactiveList<IDisposable> Set { get; } = new ReactiveList<IDisposable>() { ChangeTrackingEnabled = true };

        ReactiveList<IDisposable> FilterSet { get; } = new ReactiveList<IDisposable>() { ChangeTrackingEnabled = true };

        ReactiveList<IDisposable> lsSet { get; } = new ReactiveList<IDisposable>() { ChangeTrackingEnabled = true };
        ReactiveList<IDisposable> jlSet { get; } = new ReactiveList<IDisposable>() { ChangeTrackingEnabled = true };

        ReactiveList<IDisposable> tlSet { get; } = new ReactiveList<IDisposable>() { ChangeTrackingEnabled = true };
        ReactiveList<IDisposable> jtSet { get; } = new ReactiveList<IDisposable>() { ChangeTrackingEnabled = true };

        protected override void OnAppearing()
        {
            base.OnAppearing();

#if DEBUG
            System.Diagnostics.Debug.WriteLine("****onappear learnerpage");
#endif
            SuppressBottomBorderForEntry();
            _ = LoadDataOnAppearingAsync();

            Set.Add(ViewModel.WhenAnyValue(m => m.FlowColumnCount).Where(m => m > 0).BindTo(this.tile, x => x.FlowColumnCount));
            if (activationRegistered)
                return;
            activationRegistered = true;
            this.WhenActivated(async disposable =>
                {
                    DisposeAll(lsSet);
                    lsSet.Add(ViewModel.JobAidsError.Subscribe(action =>
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Task.Delay(500);
                            if (((ICommand)ViewModel.RefreshCommand).CanExecute(null))
                                ((ICommand)ViewModel.RefreshCommand).Execute(null);
                        });
                    }));

                    lsSet.Add(ViewModel.ListItemSource
                                .ObserveCollectionChanges()
                                .Subscribe(_ =>
                                {
                                    ViewModel.IsListVisible = !(ViewModel.ListItemSource.Count == 0 && !ViewModel.IsLoading);
                                }));

                    lsSet.Add(ViewModel.ListItemSource
                                 .ObserveCollectionChanges()
                                 .Throttle(TimeSpan.FromMilliseconds(500))
                                 .Subscribe(_ =>
                                 {
                                     RestoreTileImageDimensions();
                                 }));

                    DisposeAll(jlSet);
                    jlSet.Add(ViewModel.JobAidItemSource
                                .ObserveCollectionChanges()
                                .Subscribe(_ =>
                                {
                                    ViewModel.IsListVisible = !(ViewModel.JobAidItemSource.Count == 0 && !ViewModel.IsLoading);
                                }));

                    jlSet.Add(ViewModel.JobAidItemSource
                                .ObserveCollectionChanges()
                                .Throttle(TimeSpan.FromMilliseconds(500))
                                .Subscribe(_ =>
                                {
                                    RestoreTileImageDimensions();
                                }));

                    DisposeAll(tlSet);
                    tlSet.Add(Observable.Merge(ViewModel.WhenAnyValue(x => x.TileColCount).Throttle(TimeSpan.FromSeconds(1))
                                                       .Skip(Device.RuntimePlatform == Device.Android ? 2 : 1)
                                                       .Select(_ => Unit.Default),
                                               ViewModel.ListItemSource.ObserveCollectionChanges().Select(_ => Unit.Default)
                                                  ).ObserveOn(RxApp.MainThreadScheduler)
                                .Subscribe(_ =>
                                    RestoreTileImageDimensions()));

                    DisposeAll(jtSet);
                    jtSet.Add(Observable.Merge(ViewModel.WhenAnyValue(x => x.TileColCount).Throttle(TimeSpan.FromSeconds(1))
                                                           .Skip(Device.RuntimePlatform == Device.Android ? 2 : 1)
                                                           .Select(_ => Unit.Default),
                                                   ViewModel.JobAidItemSource.ObserveCollectionChanges().Select(_ => Unit.Default)
                                                      ).ObserveOn(RxApp.MainThreadScheduler)
                                    .Subscribe(_ =>
                                        RestoreTileImageDimensions()));


                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        FilterSet.Add(ViewModel.PageFilterItems.ObserveCollectionChanges().Select(_ => true).Merge(ViewModel.PageFilterItems.ItemChanged.Where(c => c.PropertyName == nameof(FilterItem.IsSelected)).Select(_ => true))
                                    .Subscribe(keepFilterBadge =>
                                    {
                                        try
                                        {
                                            BlobCache.LocalMachine.GetObject<List<FilterItem>>(GetLearnerFilterBlobCacheKey()).Subscribe(async appliedFilter =>
                                            {
                                                try
                                                {
                                                    if (appliedFilter.Count(x => x.IsSelected) > 0)
                                                    {
                                                        filterButton.Source = ImageSource.FromFile("filterblue.png");
                                                        if (!flickeringControl)
                                                        {
                                                            flickeringControl = true;
                                                            await filterButton.FadeTo(0, 250);
                                                            await filterButton.FadeTo(1, 250);
                                                            flickeringControl = false;
                                                        }
                                                    }
                                                    else
                                                        filterButton.Source = ImageSource.FromFile("filter.png");
                                                }
                                                catch (Exception exc)
                                                { }
                                            },
                                                    ex =>
                                                    { filterButton.Source = ImageSource.FromFile("filter.png"); });
                                        }
                                        catch (Exception)
                                        {
                                            filterButton.Source = ImageSource.FromFile("filter.png");
                                        }
                                    }));
                    });
                    try
                    {
                        viewtype = BlobCache.LocalMachine.GetObject<string>(GetLearnerViewTypeBlobCacheKey()).Catch(Observable.Return(Constants.Type.List.ToString().ToLower())).Wait();
                    }
                    catch (Exception)
                    { viewtype = Constants.Type.List.ToString().ToLower(); }

                    filtertype = Constants.FilterType.Title;

                    if (Constants.Type.Tile.ToString().ToLower().Equals(viewtype))
                    {
                        OnViewTypeClicked(this.GridView, null);
                    }


                    var _loginLookup = BlobCache.LocalMachine.GetAllKeys().Select(x => x.Contains(Constants.DownloadingVideoLookup)).Catch(Observable.Return(false));

                    Set.Add(Observable.FromEventPattern(ev => ViewModel.VideoDownloaded += ev, ev => ViewModel.VideoDownloaded -= ev).SelectMany(_ => _loginLookup).Where(x => x).Subscribe(_ =>
                    {
                        list.BeginRefresh();
                        list.EndRefresh();
                        tile.BeginRefresh();
                        tile.EndRefresh();
                    }
                    ));

                    if (!dimensionNotRestored)
                        return;

                    object lastScrolledItem;
                    try
                    {
                        lastScrolledItem = await BlobCache.LocalMachine.GetObject<Learning>(GetLearnerLastOpenedCatalogParentBlobCacheKey()).Select(x => x.LastScrolledItem);
                    }
                    catch (Exception)
                    {
                        lastScrolledItem = new LearningObject { Id = null };
                    }

                    if (!(lastScrolledItem == null || (lastScrolledItem is LearningObject && ((LearningObject)lastScrolledItem).Id == null)))
                    {
                        try
                        {
                            if (viewtype == Constants.Type.List.ToString().ToLower())
                            {
                                BlobCache.LocalMachine.GetObject<List<LearningObject>>(GetLearnerLookupCacheKey()).Timeout(Constants.InitializationTimeout).Catch(Observable.Return(new List<LearningObject>())).Subscribe(lookup =>
                                {
                                    var lastscrolled = (LearningObject)lastScrolledItem;
                                    var scrolledItem = lookup.ElementAtOrDefault(lookup.IndexOf(lastscrolled));
                                    if (scrolledItem != null)
                                    {
                                        list.ScrollTo(lookup[Math.Max(0, lookup.IndexOf(scrolledItem) - 5)], ScrollToPosition.Start,
                                            false);
                                    }
                                    dimensionNotRestored = false;
                                });
                            }
                            else if (viewtype == Constants.Type.Tile.ToString().ToLower())
                            {
                                BlobCache.LocalMachine.GetObject<List<LearningObject>>(GetLearnerLookupCacheKey()).Timeout(Constants.InitializationTimeout).Catch(Observable.Return(new List<LearningObject>())).Subscribe(lookup =>
                                {
                                    var lastscrolled = (LearningObject)lastScrolledItem;
                                    var scrolledItem = lookup.ElementAtOrDefault(lookup.IndexOf(lastscrolled));
                                    if (scrolledItem != null)
                                    {
                                        tile.ScrollTo(lookup[Math.Max(0, lookup.IndexOf(scrolledItem) - 20)], ScrollToPosition.Start,
                                           false);
                                    }
                                    dimensionNotRestored = false;

                                });
                            }
                        }
                        catch (Exception ex)
                        {

                        }
                    }


                });
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

#if DEBUG
            System.Diagnostics.Debug.WriteLine("****onDisAppear learnerpage");
#endif
            if (Device.RuntimePlatform == Device.Android)
                ViewModel.Flush();
            DisposeAll(FilterSet);
            DisposeAll(Set);
            DisposeAll(lsSet);
            DisposeAll(jlSet);
            DisposeAll(tlSet);
            DisposeAll(jtSet);
        }

        private static void DisposeAll(ReactiveList<IDisposable> items)
        {
            foreach (var item in items.ToList())
                item?.Dispose();
            items.Clear();
        }

        void RestoreTileImageDimensions()
        {
            if (Device.RuntimePlatform != Device.iOS)
                Device.StartTimer(TimeSpan.FromMilliseconds(0.127), () =>
                {
                    try
                    {
#if DEBUG
                        System.Diagnostics.Debug.WriteLine("In restorestate");
#endif
                        if (DesignUtility.IsTablet && ViewModel.TileColCount <= 1)
                        {
                            ViewModel.ListViewSelectedCommand.Execute(true);
                            return false;
                        }
                        var imgHeight = (Device.Idiom == TargetIdiom.Tablet ? DesignUtility.GetDeviceHeight(this.GetType().GetTypeInfo()) : (DesignUtility.GetDeviceHeight(this.GetType().GetTypeInfo()) / Constants.Columns));

                        var imgWidth = DesignUtility.GetDeviceWidth(this.GetType().GetTypeInfo()) / ViewModel.TileColCount;

                        DesignUtility.SetRowCount(imgHeight, imgWidth);

                        ViewModel.MediumThumbImageWidthHeight = ((Device.Idiom == TargetIdiom.Tablet) ? Constants.CarouselDataItemLandscapeHeightWidth : Constants.MediumTileThumbWidthHeight) * DesignUtility.deviceDensity;
                        ViewModel.SmallThumbImageWidthHeight = ((Device.Idiom == TargetIdiom.Tablet) ? Constants.TablegCarouselDataItemLandscapeHeightWidth : Constants.SmallTileThumbWidthHeight) * DesignUtility.deviceDensity;

                        (tile.Parent as Layout)?.ForceLayout();
                        return false;
                    }
                    catch (Exception ex)
                    {
#if DEBUG
                        System.Diagnostics.Debug.WriteLine("in timer" + ex);
#endif
                        return false;
                    }
                });
            else
                try
                {
#if DEBUG
                    System.Diagnostics.Debug.WriteLine("In restorestate");
#endif
                    if (DesignUtility.IsTablet && ViewModel.TileColCount <= 1)
                    {
                        ViewModel.ListViewSelectedCommand.Execute(true);
                        return;
                    }
                    var imgHeight = (Device.Idiom == TargetIdiom.Tablet ? DesignUtility.GetDeviceHeight(this.GetType().GetTypeInfo()) : (DesignUtility.GetDeviceHeight(this.GetType().GetTypeInfo()) / Constants.Columns));

                    var imgWidth = DesignUtility.GetDeviceWidth(this.GetType().GetTypeInfo()) / ViewModel.TileColCount;

                    DesignUtility.SetRowCount(imgHeight, imgWidth);

                    ViewModel.MediumThumbImageWidthHeight = ((Device.Idiom == TargetIdiom.Tablet) ? Constants.CarouselDataItemLandscapeHeightWidth : Constants.MediumTileThumbWidthHeight) * DesignUtility.deviceDensity;
                    ViewModel.SmallThumbImageWidthHeight = ((Device.Idiom == TargetIdiom.Tablet) ? Constants.TablegCarouselDataItemLandscapeHeightWidth : Constants.SmallTileThumbWidthHeight) * DesignUtility.deviceDensity;

                    (tile.Parent as Layout)?.ForceLayout();
                }
                catch (Exception ex)
                {
#if DEBUG
                    System.Diagnostics.Debug.WriteLine("in timer" + ex);
#endif
                }
        }

        void PersistProperties(object sender)
        {
            try
            {
                if (ViewModel.FilterHasBeenApplied)
                {

                    BlobCache.LocalMachine.Vacuum();

                    if (ViewModel.PageFilterItemsHardCopy != null && ViewModel.PageFilterItemsHardCopy.Count > 0)
                        BlobCache.LocalMachine.InvalidateObject<List<FilterItem>>(GetLearnerFilterBlobCacheKey());
                    BlobCache.LocalMachine.InsertObject(GetLearnerFilterBlobCacheKey(), ViewModel.PageFilterItemsHardCopy != null ? ViewModel.PageFilterItemsHardCopy : new List<FilterItem>(),
                                DateTimeOffset.Now.AddDays(Constants.CacheValidityDays));

                    if (ViewModel.PageFilterItemsHardCopy != null)
                        ViewModel.PageFilterItemsHardCopy.Clear();
                }
                else
                {
                    BlobCache.LocalMachine.InvalidateObject<List<FilterItem>>(GetLearnerFilterBlobCacheKey());
                }

                var obj = Global.CallerPageStates[Global.CurrentPageState] as Learning;


                obj.LastScrolledItem = tile.InitialFlowControlBindingContext as LearningObject;

                BlobCache.LocalMachine.InvalidateObject<Learning>(GetLearnerLastOpenedCatalogParentBlobCacheKey());
                BlobCache.LocalMachine.InsertObject<Learning>(GetLearnerLastOpenedCatalogParentBlobCacheKey(), obj, DateTimeOffset.Now.AddDays(Constants.CacheValidityDays));

                BlobCache.LocalMachine.InvalidateObject<string>(GetLearnerViewTypeBlobCacheKey());
                BlobCache.LocalMachine.InsertObject<string>(GetLearnerViewTypeBlobCacheKey(), ViewModel.IsGridViewSelected ? Constants.Type.Tile.ToString().ToLower() : Constants.Type.List.ToString().ToLower(), DateTimeOffset.Now.AddDays(Constants.CacheValidityDays));
            }
            catch (Exception exc) { }

            filterButton = null;
            Loading = null;
            Resources = null;
        }

        public LearnerPage ()
		{
            InitializeComponent ();
            InitPageState();
            BindJobAidCollection();
            var list = this.FindByName<StandardFlowListView> ("jobaidtile");
            // Only LearningObject items react to a tap. Online, any item opens; offline, only
            // items saved for offline use (IsAvailableOffline) open, and other taps do nothing.
            list.FlowItemTappedCommand = ReactiveCommand.Create<object> ((o) => {
                var les = o as LearningObject;
                if (les == null) {
                    return;
                }

                if (this.ViewModel.IsOnline) {
                    _ = this.ViewModel.Navigate (les);
                    return;
                }

                if (les.IsAvailableOffline) {
                    _ = this.ViewModel.Navigate (les);
                }
            });

            this.WhenActivated (d => {
                // Bind the header
                this.OneWayBind (this.ViewModel, x => x.PresenterModel.Heading1, x => x.LearnerTab.Text).DisposeWith (d);
                this.OneWayBind (this.ViewModel, x => x.PresenterModel.Heading2, x => x.JobAidTab.Text).DisposeWith (d);

                this.EmptyImage.Source = this.ViewModel.EmptyImageIcon;
                this.EmptyTitle.Text = this.ViewModel.BlankStateMessage;
                // iOS gets a separate filter icon asset.
                this.filterButton.Source = Device.RuntimePlatform == Device.iOS ? "filter_dark.svg" : "filter.svg";
                this.filterButton.SetValue (TappedImageControl.TextParameterProperty, LearningLang.Filter);

                // Assigning a new FlowColumnTemplate rebuilds the cells from LoadDataTemplate.
                this.WhenAnyObservable (x => x.ViewModel.PerformDataTemplateLoad)
                    .ObserveOn (RxApp.MainThreadScheduler)
                    .Subscribe ((_) => {
                        list.FlowColumnTemplate = this.LoadDataTemplate ();
                    }).DisposeWith (d);

                this.WhenAnyObservable (x => x.ViewModel.DataTemplateReload)
                    .ObserveOn (RxApp.MainThreadScheduler)
                    .Subscribe ((_) => {
                        list.FlowColumnTemplate = this.LoadDataTemplate ();
                        // After a reload, RefreshRelevantItem is also called so existing rows pick
                        // up the new template.
                        list.RefreshRelevantItem ();
                    }).DisposeWith (d);

                MessageBus.Current.Listen<AppAction> ()
                          .ObserveOn (RxApp.MainThreadScheduler)
                          .Subscribe (n => {
                              switch (n.Kind) {
                              case ActionKind.Seek:
                                  // Only horizontal seeks move the list: right goes forward,
                                  // otherwise backward. Vertical seeks and other action kinds are
                                  // ignored.
                                  if (n.IsHorizontal) {
                                      if (n.OnRight) {
                                          list.Forward ();
                                      } else {
                                          list.Backward ();
                                      }
                                  }
                                  break;
                              }
                          }).DisposeWith (d);

                // Skip(1) drops the value current at subscription, because the empty image was
                // already set directly above.
                this.ViewModel.WhenAnyValue (x => x.EmptyImageIcon).Skip (1)
                              .Subscribe (x => {
                                  this.EmptyImage.Source = x;
                              }).DisposeWith (d);

                // Skip(1) for the same reason: the empty title was assigned directly before this
                // subscription.
                this.ViewModel.WhenAnyValue (x => x.BlankStateMessage).Skip (1)
                              .Subscribe (x => {
                                  this.EmptyTitle.Text = x;
                              }).DisposeWith (d);

                // Skip(1) means only later changes of LearningObjects toggle the empty state, not
                // the value present at activation.
                this.ViewModel.WhenAnyValue (x => x.ListItemSource).Skip (1)
                              .Subscribe (x => {
                                  // An empty collection shows the empty image and title; any item
                                  // hides both.
                                  if (!x.Any ()) {
                                      this.EmptyImage.IsVisible = true;
                                      this.EmptyTitle.IsVisible = true;
                                  } else {
                                      this.EmptyImage.IsVisible = false;
                                      this.EmptyTitle.IsVisible = false;
                                  }
                              }).DisposeWith (d);

                // A new Subject replaces the view model's ScrollToTop on every activation. Its
                // subscription is disposed with the activation, so pushes made before activation
                // or after deactivation do not scroll.
                this.ViewModel.ScrollToTop = new Subject<bool> ();
                this.ViewModel.ScrollToTop.Subscribe (a => {
                    scrollToFirstItem ();
                }).DisposeWith (d);
            });
        }

        void scrollToFirstItem ()
        {
            // Jumps to the top without animation; the returned task is not awaited.
            this.BottomView.ScrollToAsync (0, 0, false);
        }

        DataTemplate LoadDataTemplate ()
        {
            // The factory runs once per cell, so each row gets its own controls and handlers.
            return new DataTemplate (() => {
                var cell = new ViewCell ();
                // Star widths .2, 1, .2 and .2 total 1.6, so the name column gets 1/1.6 = 62.5% of
                // the row and each icon column gets 12.5%.
                var grid = new Grid {
                    RowDefinitions =
                    {
                        new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
                    },
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(.2, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(.2, GridUnitType.Star) },
                        new ColumnDefinition { Width = new GridLength(.2, GridUnitType.Star) },
                    },
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = Color.White,
                };

                var jobaidImg = new Image {
                    StyleId = "jobaidImg",
                    WidthRequest = 40,
                    HeightRequest = 40,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness (0, 16, 0, 16),
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                // The image control itself is passed as the converter parameter, and the binding
                // path "." hands the whole item to JobAidImageConverter.
                jobaidImg.SetBinding (Image.SourceProperty,
                                  new Binding {
                                      Path = ".",
                                      Converter = (IValueConverter)Application.Current.Resources ["JobAidImageConverter"],
                                      ConverterParameter = jobaidImg
                                  });
                grid.Children.Add (jobaidImg, 0, 0);

                var label = new Label {
                    Style = (Style)Application.Current.Resources ["labelSemibold16"],
                    TextColor = Color.FromHex ("#323232"),
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Margin = new Thickness (5, 16, 0, 16),
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };

                label.SetBinding (Label.TextProperty, "Name");
                grid.Children.Add (label, 1, 0);

                var jobAidIcon = new Button {
                    BackgroundColor = Color.Transparent,
                    WidthRequest = 40,
                    HeightRequest = 40,
                    Margin = new Thickness (0, 16, 0, 16)
                };
                jobAidIcon.SetBinding (Button.ImageProperty, "JobAidIcon");
                // A cell's BindingContext is its item, so the command is reached through the
                // list's BindingContext, the page's view model. The item goes in as the parameter.
                jobAidIcon.SetBinding (Button.CommandProperty, new Binding {
                    Path = "BindingContext.JobAidAddRemove",
                    Source = this.FindByName<StandardFlowListView> ("jobaidtile")
                });
                jobAidIcon.SetBinding (Button.CommandParameterProperty, ".");
                jobAidIcon.HorizontalOptions = LayoutOptions.FillAndExpand;
                // The add/remove button shows only while the view model reports being online.
                jobAidIcon.SetBinding (Button.IsVisibleProperty, new Binding {
                    Path = "BindingContext.IsOnline",
                    Source = this.FindByName<StandardFlowListView> ("jobaidtile")
                });

                grid.Children.Add (jobAidIcon, 2, 0);

                var DownloadIcon = new Button {
                    BackgroundColor = Color.Transparent,
                    WidthRequest = 40,
                    HeightRequest = 40,
                    Margin = new Thickness (0, 16, 0, 16)
                };
                DownloadIcon.SetBinding (Button.ImageProperty, "DownloadIcon");
                DownloadIcon.SetBinding (Button.CommandProperty, new Binding {
                    Path = "BindingContext.JobAidDownload",
                    Source = this.FindByName<StandardFlowListView> ("jobaidtile")
                });
                DownloadIcon.SetBinding (Button.CommandParameterProperty, ".");
                // The download button is hidden while DownloadIndicatorVisible is true. The
                // progress layout in the same column 3 is shown only then, so exactly one of the
                // two is visible.
                DownloadIcon.SetBinding (Button.IsVisibleProperty,
                    new Binding ("DownloadIndicatorVisible", converter: (Application.Current.Resources ["BooleanNegation"] as IValueConverter)));

                DownloadIcon.HorizontalOptions = LayoutOptions.FillAndExpand;
                grid.Children.Add (DownloadIcon, 3, 0);

                var layout = new AbsoluteLayout {
                    Margin = new Thickness (0, 16, 0, 16),
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };

                // This is the opposite visibility of DownloadIcon, which shares this grid cell.
                layout.SetBinding (Button.IsVisibleProperty,
                    new Binding ("DownloadIndicatorVisible"));
                var progressControl = new CircularProgressControl {
                    StyleId = "progressControl",
                    WidthRequest = 50,
                    HeightRequest = 50
                };
                progressControl.SetBinding (CircularProgressControl.ProgressProperty, "DownloadPercentageProgress");

                // The ring fills the whole AbsoluteLayout: bounds (0,0,1,1) with all values
                // proportional.
                AbsoluteLayout.SetLayoutFlags (progressControl, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds (progressControl, new Rectangle (0, 0, 1, 1));

                var lblPercentage = new Label {
                    Style = (Style)Application.Current.Resources ["labelSemibold16"],
                    TextColor = Color.FromHex ("#323232"),
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.CenterAndExpand
                };

                var text = new TranslateExtension () { Text = "Downloading" };
                lblPercentage.FontSize = 12;
                // The translated "Downloading" text is the format string applied to
                // DownloadPercentString's output of DownloadPercentageProgress.
                lblPercentage.SetBinding (Label.TextProperty, new Binding ("DownloadPercentageProgress",
                    converter: (Application.Current.Resources ["DownloadPercentString"] as IValueConverter)
                    , stringFormat: text.ProvideValue (null) as string));

                AbsoluteLayout.SetLayoutFlags (lblPercentage, AbsoluteLayoutFlags.PositionProportional);
                // The percentage label is centered over the ring at proportional position (.5,.5)
                // with its natural size.
                AbsoluteLayout.SetLayoutBounds (lblPercentage, new Rectangle (.5, .5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
                layout.Children.Add (progressControl);
                layout.Children.Add (lblPercentage);

                grid.Children.Add (layout, 3, 0);

                cell.View = grid;
                // Taps are also routed to OnViewCellTapped in addition to FlowItemTappedCommand.
                cell.Tapped += this.OnViewCellTapped;
                return cell;
            });
        }

		/// <summary>
		/// Kept in ViewModelProperty and made the BindingContext; the static accessors below take
		/// whatever instance it holds when they are called, including null.
		/// </summary>
		public LearnerPageViewModel ViewModel
		{
			get { return (LearnerPageViewModel)GetValue(ViewModelProperty); }
			set
			{
				SetValue(ViewModelProperty, value);
				BindingContext = value;
			}
		}

		object IViewFor.ViewModel
		{
			get { return ViewModel; }
			set { ViewModel = (LearnerPageViewModel)value; }
		}

		/// <summary>
		/// The default binding mode is TwoWay, so a Binding on this property without an explicit
		/// mode also writes changes back to its source.
		/// </summary>
		public static readonly BindableProperty ViewModelProperty =
			BindableProperty.Create(nameof(ViewModel), typeof(LearnerPageViewModel), typeof(LearnerPage), null, BindingMode.TwoWay);


		#region Binding Accessors
		/// <summary>
		/// Each getter returns a pair whose second element is true only when a view model is
		/// present. With a null view model it returns the type's default and false, so a caller can
		/// tell "no view model yet" apart from a real null, false or zero.
		/// </summary>
		private static readonly Func<LearnerPageViewModel, (ReactiveCommand<Unit, Unit> command, bool value)> switchToLearnerTabWithoutNetworkCallGet =
			(vm) =>
			{
				return vm != null ? (vm.SwitchToLearnerTabWithoutNetworkCall, true) : (null, false);
			};
		/// <summary>
		/// Each setter does nothing when the view model is null, so a write that arrives before
		/// ViewModel is assigned is dropped rather than throwing.
		/// </summary>
		private static readonly Action<LearnerPageViewModel, ReactiveCommand<Unit, Unit>> switchToLearnerTabWithoutNetworkCallSet =
			(vm, val) =>
			{
				if (vm != null) vm.SwitchToLearnerTabWithoutNetworkCall = val;
			};
		private static readonly Func<LearnerPageViewModel, (ReactiveCommand<Unit, Unit> command, bool value)> switchToJobAidsTabWithoutNetworkCallGet =
			(vm) =>
			{
				return vm != null ? (vm.SwitchToJobAidsTabWithoutNetworkCall, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, ReactiveCommand<Unit, Unit>> switchToJobAidsTabWithoutNetworkCallSet =
			(vm, val) =>
			{
				if (vm != null) vm.SwitchToJobAidsTabWithoutNetworkCall = val;
			};
		/// <summary>
		/// LearningBarVisible is reached through several getter/setter pairs (the g/h, i and j
		/// variants). All of them read and write the same view-model property, so a change through
		/// one is seen by the others.
		/// </summary>
		private static readonly Func<LearnerPageViewModel, (bool value, bool valid)> learningBarVisiblegGet =
			(vm) =>
			{
				return vm != null ? (vm.LearningBarVisible, true) : (false, false);
			};
		private static readonly Action<LearnerPageViewModel, bool> learningBarVisibleSet =
			(vm, val) =>
			{
				if (vm != null) vm.LearningBarVisible = val;
			};
		private static readonly Func<LearnerPageViewModel, (bool value, bool valid)> learningBarVisiblehGet =
			(vm) =>
			{
				return vm != null ? (vm.LearningBarVisible, true) : (false, false);
			};
		private static readonly Action<LearnerPageViewModel, bool> learningBarVisibleSeth =
			(vm, val) =>
			{
				if (vm != null) vm.LearningBarVisible = val;
			};
		/// <summary>
		/// For a string value, a null first element is returned both when the view model is missing
		/// and when ShowingLO itself is null. Only the second element tells these cases apart.
		/// </summary>
		private static readonly Func<LearnerPageViewModel, (string value, bool valid)> showingLOGet =
			(vm) =>
			{
				return vm != null ? (vm.ShowingLO, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, string> showingLOSet =
			(vm, val) =>
			{
				if (vm != null) vm.ShowingLO = val;
			};
		private static readonly Func<LearnerPageViewModel, (ReactiveCommand<Unit, Unit> command, bool value)> catalogFilterCommandGet =
		   (vm) =>
		   {
			   return vm != null ? (vm.CatalogFilterCommand, true) : (null, false);
		   };
		private static readonly Action<LearnerPageViewModel, ReactiveCommand<Unit, Unit>> catalogFilterCommandSet =
			(vm, val) =>
			{
				if (vm != null) vm.CatalogFilterCommand = val;
			};
		/// <summary>
		/// FilterBarVisible has only a getter here, so the view reads it but never writes it
		/// through these accessors.
		/// </summary>
		private static readonly Func<LearnerPageViewModel, (bool value, bool valid)> filterBarVisibleGet =
			(vm) =>
			{
				return vm != null ? (vm.FilterBarVisible, true) : (false, false);
			};
		private static readonly Func<LearnerPageViewModel, (ReactiveCommand<Unit, Unit> command, bool value)> filterCommandGet =
			(vm) =>
			{
				return vm != null ? (vm.FilterCommand, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, ReactiveCommand<Unit, Unit>> filterCommandSet =
			(vm, val) =>
			{
				if (vm != null) vm.FilterCommand = val;
			};
		private static readonly Func<LearnerPageViewModel, (bool value, bool valid)> learningBarVisibleiGet =
			(vm) =>
			{
				return vm != null ? (vm.LearningBarVisible, true) : (false, false);
			};
		private static readonly Action<LearnerPageViewModel, bool> learningBarVisibleiSet =
			(vm, val) =>
			{
				if (vm != null) vm.LearningBarVisible = val;
			};
		/// <summary>
		/// ListViewVisible is also reached through several pairs (plain, e and j). These all target
		/// one property that decides between list and tile layouts.
		/// </summary>
		private static readonly Func<LearnerPageViewModel, (bool value, bool valid)> listViewVisibleGet =
			(vm) =>
			{
				return vm != null ? (vm.ListViewVisible, true) : (false, false);
			};
		private static readonly Action<LearnerPageViewModel, bool> listViewVisibleSet =
			(vm, val) =>
			{
				if (vm != null) vm.ListViewVisible = val;
			};
		private static readonly Func<LearnerPageViewModel, (LearningObject value, bool valid)> loSelectedItemGet =
			(vm) =>
			{
				return vm != null ? (vm.LoSelectedItem, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, LearningObject> loSelectedItemSet =
			(vm, val) =>
			{
				if (vm != null) vm.LoSelectedItem = val;
			};
		private static readonly Func<LearnerPageViewModel, (ReactiveList<LearningObject> value, bool valid)> listItemSourceGet =
			(vm) =>
			{
				return vm != null ? (vm.ListItemSource, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, ReactiveList<LearningObject>> listItemSourceSet =
			(vm, val) =>
			{
				if (vm != null) vm.ListItemSource = val;
			};
		private static readonly Func<LearnerPageViewModel, (ReactiveCommand<Unit, Unit> command, bool value)> refreshCommandGet =
			(vm) =>
			{
				return vm != null ? (vm.RefreshCommand, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, ReactiveCommand<Unit, Unit>> refreshCommandSet =
			(vm, val) =>
			{
				if (vm != null) vm.RefreshCommand = val;
			};
		/// <summary>
		/// IsRefreshing has only getters (this one and the np variant). The view reads the refresh
		/// state but never clears it through these accessors.
		/// </summary>
		private static readonly Func<LearnerPageViewModel, (bool value, bool valid)> isRefreshingPagenGet =
			(vm) =>
			{
				return vm != null ? (vm.IsRefreshing, true) : (false, false);
			};
		/// <summary>
		/// FetchMoreData takes a LearningObject and produces a ReactiveList, unlike the Unit
		/// commands. The argument is the item that triggered the load.
		/// </summary>
		private static readonly Func<LearnerPageViewModel, (ReactiveCommand<LearningObject, ReactiveList<LearningObject>> command, bool value)> fetchMoreDataGet =
			(vm) =>
			{
				return vm != null ? (vm.FetchMoreData, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, ReactiveCommand<LearningObject, ReactiveList<LearningObject>>> fetchMoreDataSet =
			(vm, val) =>
			{
				if (vm != null) vm.FetchMoreData = val;
			};
		private static readonly Func<LearnerPageViewModel, (bool value, bool valid)> listViewVisibleeGet =
			(vm) =>
			{
				return vm != null ? (vm.ListViewVisible, true) : (false, false);
			};
		private static readonly Action<LearnerPageViewModel, bool> listViewVisibleeSet =
			(vm, val) =>
			{
				if (vm != null) vm.ListViewVisible = val;
			};
		/// <summary>
		/// On a null view model the column count falls back to 0 with the flag false. Check the
		/// flag before using the count as a tile layout size.
		/// </summary>
		private static readonly Func<LearnerPageViewModel, (int value, bool valid)> tileColCountGet =
			(vm) =>
			{
				return vm != null ? (vm.TileColCount, true) : (0, false);
			};
		private static readonly Func<LearnerPageViewModel, (ReactiveList<LearningObject> value, bool valid)> listItemSourceiGet =
			(vm) =>
			{
				return vm != null ? (vm.ListItemSource, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, ReactiveList<LearningObject>> listItemSourceiSet =
			(vm, val) =>
			{
				if (vm != null) vm.ListItemSource = val;
			};
		private static readonly Func<LearnerPageViewModel, (ReactiveCommand<Unit, Unit> command, bool value)> refreshCommandiGet =
			(vm) =>
			{
				return vm != null ? (vm.RefreshCommand, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, ReactiveCommand<Unit, Unit>> refreshCommandiSet =
			(vm, val) =>
			{
				if (vm != null) vm.RefreshCommand = val;
			};
		private static readonly Func<LearnerPageViewModel, (bool value, bool valid)> isRefreshingPagenpGet =
			(vm) =>
			{
				return vm != null ? (vm.IsRefreshing, true) : (false, false);
			};
		private static readonly Func<LearnerPageViewModel, (ReactiveCommand<LearningObject, Unit> command, bool value)> itemTappedCommandGet =
			(vm) =>
			{
				return vm != null ? (vm.ItemTappedCommand, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, ReactiveCommand<LearningObject, Unit>> itemTappedCommandSet =
			(vm, val) =>
			{
				if (vm != null) vm.ItemTappedCommand = val;
			};
		/// <summary>
		/// FetchMoreTiles has the same input and output types as FetchMoreData. It is kept separate
		/// from that list-layout command.
		/// </summary>
		private static readonly Func<LearnerPageViewModel, (ReactiveCommand<LearningObject, ReactiveList<LearningObject>> command, bool value)> fetchMoreTilesGet =
			(vm) =>
			{
				return vm != null ? (vm.FetchMoreTiles, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, ReactiveCommand<LearningObject, ReactiveList<LearningObject>>> fetchMoreTilesSet =
			(vm, val) =>
			{
				if (vm != null) vm.FetchMoreTiles = val;
			};
		private static readonly Func<LearnerPageViewModel, (bool value, bool valid)> learningBarVisiblejGet =
			(vm) =>
			{
				return vm != null ? (vm.LearningBarVisible, true) : (false, false);
			};
		private static readonly Action<LearnerPageViewModel, bool> learningBarVisiblejSet =
			(vm, val) =>
			{
				if (vm != null) vm.LearningBarVisible = val;
			};
		private static readonly Func<LearnerPageViewModel, (bool value, bool valid)> listViewVisiblejGet =
			(vm) =>
			{
				return vm != null ? (vm.ListViewVisible, true) : (false, false);
			};
		private static readonly Action<LearnerPageViewModel, bool> listViewVisiblejSet =
			(vm, val) =>
			{
				if (vm != null) vm.ListViewVisible = val;
			};
		private static readonly Func<LearnerPageViewModel, (LearningObject value, bool valid)> loSelectedItemjGet =
			(vm) =>
			{
				return vm != null ? (vm.LoSelectedItem, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, LearningObject> loSelectedItemjSet =
			(vm, val) =>
			{
				if (vm != null) vm.LoSelectedItem = val;
			};
		/// <summary>
		/// Job aids use JobAidItemSource, while the course list and tile accessors use
		/// ListItemSource. Swapping them would show the wrong tab's items.
		/// </summary>
		private static readonly Func<LearnerPageViewModel, (ReactiveList<LearningObject> value, bool valid)> jobAidListItemSourceGet =
			(vm) =>
			{
				return vm != null ? (vm.JobAidItemSource, true) : (null, false);
			};
		private static readonly Action<LearnerPageViewModel, ReactiveList<LearningObject>> jobAidListItemSourceSet =
			(vm, val) =>
			{
				if (vm != null) vm.JobAidItemSource = val;
			};
		/// <summary>
		/// This RefreshCommand getter has no matching setter, unlike the plain and i variants. All
		/// three reach the same command.
		/// </summary>
		private static readonly Func<LearnerPageViewModel, (ReactiveCommand<Unit, Unit> command, bool value)> refreshCommandjGet =
			(vm) =>
			{
				return vm != null ? (vm.RefreshCommand, true) : (null, false);
			};
		#endregion

        /// <summary>
        /// Page for the learner home view; every binding is set up on activation so it is torn down
        /// with the activation's disposables.
        /// </summary>
        void BindJobAidCollection()
        {
            this.WhenActivated(
                disposable =>
                {
                    // Search opens as soon as the page activates, before any bindings exist, when
                    // the view model requests it.
                    if (ViewModel.LaunchSearch == true)
                        LaunchSearch.Invoke();

                    Logger.PageChanged("learnerPage");
                    // The small refresh view is bound only on platforms other than UWP; on UWP
                    // only the collection view's refresh binding applies.
                    if (Device.RuntimePlatform != "UWP")
                    {
                        this.BindCommand(ViewModel, vm => vm.RefreshCommand, v => v.RefreshView)
                            .DisposeWith(disposable);
                        this.OneWayBind(ViewModel, vm => vm.IsRefreshing, v => v.RefreshView.IsRefreshing)
                            .DisposeWith(disposable);
                    }

                    // Both the list and the small refresh view share RefreshCommand and
                    // IsRefreshing, so they always show the same refresh state.
                    this.BindCommand(ViewModel, vm => vm.FetchMoreJobAids, v => v.jobAidCollectionView)
                        .DisposeWith(disposable);
                    this.OneWayBind(ViewModel, vm => vm.ListViewVisible, v => v.jobAidCollectionView.IsVisible)
                        .DisposeWith(disposable);
                   
                    this.OneWayBind(ViewModel, vm => vm.TileColCount,
                        v => v.jobAidCollectionView.Columns).DisposeWith(disposable);
                    this.OneWayBind(ViewModel, vm => vm.JobAidItemSource,
                        v => v.jobAidCollectionView.ItemsSource).DisposeWith(disposable);
                    this.OneWayBind(ViewModel, vm => vm.RefreshCommand, v => v.jobAidCollectionView.RefreshCommandJobAidList)
                        .DisposeWith(disposable);
                    this.OneWayBind(ViewModel, vm => vm.IsRefreshing, v => v.jobAidCollectionView.IsRefreshingJobAidList)
                                .DisposeWith(disposable);
                    this.OneWayBind(ViewModel, vm => vm.ItemTappedCommand, v => v.jobAidCollectionView.ItemTap)
                        .DisposeWith(disposable);
                    this.OneWayBind(ViewModel, vm => vm.FetchMoreJobAidTiles, v => v.jobAidCollectionView.ItemAppear)
                        .DisposeWith(disposable);
                });
        }

        // Item layout for a learning object: name, icons and the download indicator with its progress.
        private View CreateLearningObjectView()
        {
            var nameLabel = new Label();
            // nameof supplies only the property name; every binding resolves against the list
            // item's BindingContext when the view is used.
            nameLabel.SetBinding(Label.TextProperty, nameof(Model.LearningObject.Name));

            var jobAidIcon = new SvgCachedImage();
            jobAidIcon.SetBinding(SvgCachedImage.SourceProperty, nameof(Model.LearningObject.JobAidIcon));

            var downloadIcon = new SvgCachedImage();
            downloadIcon.SetBinding(SvgCachedImage.SourceProperty, nameof(Model.LearningObject.DownloadIcon));

            var downloadProgressBar = new ProgressBar();
            downloadProgressBar.SetBinding(VisualElement.IsVisibleProperty, nameof(Model.LearningObject.DownloadIndicatorVisible));
            // ProgressBar takes the same 0 to 1 fraction that the label formats, so the bar and
            // the label stay in step.
            downloadProgressBar.SetBinding(ProgressBar.ProgressProperty, nameof(Model.LearningObject.DownloadPercentageProgress));

            var downloadProgressLabel = new Label();
            // P0 multiplies by 100 and rounds, so the bound value is a fraction of 0 to 1: 0.425
            // shows as about "43 %", in the format of the current culture.
            downloadProgressLabel.SetBinding(Label.TextProperty, nameof(Model.LearningObject.DownloadPercentageProgress), stringFormat: "{0:P0}");

            var downloadIndicator = new StackLayout
            {
                Children = { downloadProgressBar, downloadProgressLabel }
            };
            downloadIndicator.SetBinding(VisualElement.IsVisibleProperty, nameof(Model.LearningObject.DownloadIndicatorVisible));

            // Children are stacked in this order: job-aid icon, name, download icon, then the
            // indicator.
            return new StackLayout
            {
                Children = { jobAidIcon, nameLabel, downloadIcon, downloadIndicator }
            };
        }

        /// <summary>
        /// Page resources are checked first, so a page-level entry overrides an application-level
        /// one with the same key. A key missing from both throws from the application dictionary
        /// indexer, and a value of the wrong type throws InvalidCastException.
        /// </summary>
        private T LookupResource<T>(string key)
        {
            object value;
            if (Resources != null && Resources.TryGetValue(key, out value))
            {
                return (T)value;
            }
            return (T)Application.Current.Resources[key];
        }

        /// <summary>
        /// This runs the XAML translate markup extension from code. ProvideValue is given a null
        /// service provider, so the extension has to work without one.
        /// </summary>
        private static string Translate(string key)
        {
            return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
        }

        /// <summary>
        /// Builds in code the tile used for every learning object. The header image has an overlay
        /// on top of it. Below the header sit a job-aid action bar and a course details bar, and
        /// the LoType converters decide which of the two is visible.
        /// </summary>
        private DataTemplate CreateLearningObjectTileTemplate()
        {
            return new DataTemplate(() =>
            {
                // Each tile gets its own name scope, so names such as "progressControl" can repeat
                // across tiles without clashing.
                INameScope nameScope = new NameScope();
                // The "tile" lookup is done once for each created tile. Commands and IsOnline are
                // bound through its BindingContext, because an item's own context is the learning
                // object and not the page view model.
                var tile = this.FindByName<Element>("tile");
                var lightGrey = Color.FromRgb(137, 137, 137);
                var darkGrey = Color.FromRgb(86, 86, 86);

                // Tile image area
                var tileImage = new ImageGradient
                {
                    HeightRequest = 184,
                    WidthRequest = 375,
                    Aspect = Aspect.AspectFill
                };
                tileImage.SetBinding(CachedImage.SourceProperty, "ImageUrl");
                tileImage.SetBinding(VisualElement.BackgroundColorProperty, "TileColor");
                AbsoluteLayout.SetLayoutFlags(tileImage, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds(tileImage, new Rectangle(0, 0, 1, 1));

                var emptyIcon = new CachedImage { StyleId = "emptyIcon" };
                nameScope.RegisterName("emptyIcon", emptyIcon);
                AbsoluteLayout.SetLayoutFlags(emptyIcon, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds(emptyIcon, new Rectangle(0.5, 0.5, 0.5, 0.5));
                emptyIcon.SetBinding(CachedImage.SourceProperty, "EmptyTileIcon");
                // The icon passes itself as the converter parameter.
                emptyIcon.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("EmptyTileIcon", converter: LookupResource<IValueConverter>("IsNotNullConverter"), converterParameter: emptyIcon));

                // The negative margins cancel the header padding and vertical margin so the image
                // reaches the tile edges. On a phone, for example, the padding is 8 on every side
                // and the margin is 8 above and below, giving -8 and -16.
                var imageLayout = new AbsoluteLayout
                {
                    HeightRequest = 184,
                    WidthRequest = 375,
                    Margin = new Thickness(-8, -16, -8, -16)
                };
                AbsoluteLayout.SetLayoutFlags(imageLayout, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds(imageLayout, new Rectangle(0, 0, 1, 1));
                imageLayout.Children.Add(tileImage);
                imageLayout.Children.Add(emptyIcon);

                var effectivenessLabel = new Label
                {
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    HeightRequest = 24,
                    WidthRequest = 32,
                    Style = LookupResource<Style>("labelRegular16"),
                    BackgroundColor = Color.Black,
                    Opacity = 0.5,
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    Margin = new Thickness(0, 9, 9, 0)
                };
                // The box is fixed at 32 by 24, so the converted score must stay short enough to
                // fit.
                effectivenessLabel.SetBinding(Label.TextProperty,
                    new Binding("EffectivenessIndex", converter: LookupResource<IValueConverter>("EffectiveIndexConverter")));
                effectivenessLabel.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("LoType", converter: LookupResource<IValueConverter>("ShouldShowEffectivenessIndex")));

                var nameLabel = new Label
                {
                    LineBreakMode = LineBreakMode.TailTruncation,
                    MaxLines = 4,
                    Style = LookupResource<Style>("labelRegular16"),
                    FontSize = 21,
                    TextColor = Color.White
                };
                nameLabel.SetBinding(Label.TextProperty, "Name");

                var typeLabel = new Label
                {
                    LineBreakMode = LineBreakMode.WordWrap,
                    Style = LookupResource<Style>("labelRegular16"),
                    FontSize = 14,
                    TextColor = Color.White,
                    Margin = new Thickness(0, 0, 9, 12)
                };
                typeLabel.SetBinding(Label.TextProperty,
                    new Binding("LoType", converter: LookupResource<IValueConverter>("LearningObjTypeConverter")));
                typeLabel.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("LoType", converter: LookupResource<IValueConverter>("IsNotJobAid")));

                var jobAidTypeLabel = new Label
                {
                    FontSize = 14,
                    TextColor = Color.White,
                    Margin = new Thickness(0, 0, 0, 12)
                };
                // The job aid image value is put into the translated "JobAidType" format string,
                // so the translation has to contain a {0} placeholder.
                jobAidTypeLabel.SetBinding(Label.TextProperty,
                    new Binding("JobAidImage", stringFormat: Translate("JobAidType")));
                jobAidTypeLabel.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("LoType", converter: LookupResource<IValueConverter>("IsJobAid")));

                var titleLayout = new StackLayout { VerticalOptions = LayoutOptions.EndAndExpand };
                titleLayout.Children.Add(nameLabel);
                titleLayout.Children.Add(typeLabel);
                titleLayout.Children.Add(jobAidTypeLabel);

                var overlayLayout = new StackLayout { Margin = new Thickness(16, 0, 0, 0) };
                AbsoluteLayout.SetLayoutFlags(overlayLayout, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds(overlayLayout, new Rectangle(0, 0, 1, 1));
                overlayLayout.Children.Add(effectivenessLabel);
                overlayLayout.Children.Add(titleLayout);

                var headerLayout = new AbsoluteLayout
                {
                    Margin = new Thickness(0, 8),
                    Padding = new OnIdiom<Thickness> { Phone = new Thickness(8), Tablet = new Thickness(16, 8, 16, 8) }
                };
                headerLayout.Children.Add(imageLayout);
                headerLayout.Children.Add(overlayLayout);

                // Job aid actions
                var addRemoveTap = new TapGestureRecognizer();
                addRemoveTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.JobAidAddRemove", source: tile));
                // The parameter "." sends the tile's own learning object to the page-level
                // command.
                addRemoveTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");

                var jobAidIcon = new Image
                {
                    HeightRequest = 14,
                    WidthRequest = 14,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(14, 0)
                };
                jobAidIcon.SetBinding(Image.SourceProperty, "JobAidIcon");

                var jobAidIconLabel = new Label
                {
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    TextColor = darkGrey,
                    FontSize = 14
                };
                jobAidIconLabel.SetBinding(Label.TextProperty,
                    new Binding("JobAidIcon", converter: LookupResource<IValueConverter>("JobAidIconLabel")));

                var addRemoveLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 0
                };
                // Add and remove are hidden while offline, but download visibility depends only on
                // the item.
                addRemoveLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.IsOnline", source: tile));
                addRemoveLayout.GestureRecognizers.Add(addRemoveTap);
                addRemoveLayout.Children.Add(jobAidIcon);
                addRemoveLayout.Children.Add(jobAidIconLabel);

                var downloadTap = new TapGestureRecognizer();
                downloadTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.JobAidDownload", source: tile));
                downloadTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");

                var separator = new BoxView
                {
                    HeightRequest = 30,
                    WidthRequest = 1,
                    BackgroundColor = Color.FromRgb(188, 188, 188),
                    VerticalOptions = LayoutOptions.Center
                };

                var downloadIcon = new Image
                {
                    HeightRequest = 20,
                    WidthRequest = 20,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(10, 0)
                };
                downloadIcon.SetBinding(Image.SourceProperty, "DownloadIcon");

                var downloadLabel = new Label
                {
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    TextColor = darkGrey,
                    FontSize = 14,
                    Margin = new Thickness(0)
                };
                downloadLabel.SetBinding(Label.TextProperty,
                    new Binding("DownloadIcon", converter: LookupResource<IValueConverter>("DownloadText")));

                var downloadLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Margin = new Thickness(5.5)
                };
                downloadLayout.SetBinding(VisualElement.IsVisibleProperty, "DownloadIconVisible");
                downloadLayout.GestureRecognizers.Add(downloadTap);
                downloadLayout.Children.Add(separator);
                downloadLayout.Children.Add(downloadIcon);
                downloadLayout.Children.Add(downloadLabel);

                var progressControl = new CircularProgressControl
                {
                    StyleId = "progressControl",
                    WidthRequest = 35,
                    HeightRequest = 35
                };
                nameScope.RegisterName("progressControl", progressControl);
                // The same progress value drives both the ring and the percentage text, so the two
                // stay in step.
                progressControl.SetBinding(CircularProgressControl.ProgressProperty, "DownloadPercentageProgress");
                AbsoluteLayout.SetLayoutFlags(progressControl, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds(progressControl, new Rectangle(0, 0, 1, 1));

                var downloadPercentLabel = new Label
                {
                    Style = LookupResource<Style>("labelSemibold16"),
                    TextColor = Color.FromRgb(50, 50, 50),
                    FontSize = 11,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.CenterAndExpand
                };
                // The converter output is put into the translated "Downloading" format, so that
                // string needs a {0} placeholder.
                downloadPercentLabel.SetBinding(Label.TextProperty,
                    new Binding("DownloadPercentageProgress",
                        converter: LookupResource<IValueConverter>("DownloadPercentString"),
                        stringFormat: Translate("Downloading")));
                AbsoluteLayout.SetLayoutFlags(downloadPercentLabel, AbsoluteLayoutFlags.PositionProportional);
                // A width and height of -1 let the label size itself, and it is centred over the
                // ring.
                AbsoluteLayout.SetLayoutBounds(downloadPercentLabel, new Rectangle(0.5, 0.5, -1, -1));

                var downloadIndicatorLayout = new AbsoluteLayout();
                downloadIndicatorLayout.SetBinding(VisualElement.IsVisibleProperty, "DownloadIndicatorVisible");
                downloadIndicatorLayout.Children.Add(progressControl);
                downloadIndicatorLayout.Children.Add(downloadPercentLabel);

                var jobAidBar = new StackLayout
                {
                    BackgroundColor = Color.FromRgb(232, 232, 232),
                    HeightRequest = 40,
                    Orientation = StackOrientation.Horizontal
                };
                jobAidBar.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("LoType", converter: LookupResource<IValueConverter>("IsJobAid")));
                jobAidBar.Children.Add(addRemoveLayout);
                jobAidBar.Children.Add(downloadLayout);
                jobAidBar.Children.Add(downloadIndicatorLayout);

                // Course details bar
                var completionLabel = new Label
                {
                    StyleId = "CourseCompletionDetails",
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    TextColor = lightGrey,
                    Margin = new Thickness(16, 0)
                };
                nameScope.RegisterName("CourseCompletionDetails", completionLabel);
                completionLabel.SetBinding(Label.FormattedTextProperty,
                    new Binding(".", converter: LookupResource<IValueConverter>("TileViewCompletionDetails")));
                // The completion details and the skills line never show together. With an
                // enrolment the completion line shows, and without one the skills line shows.
                completionLabel.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("EnrolledLO", converter: LookupResource<IValueConverter>("IsNotNullConverter")));

                var skillLabel = new Label
                {
                    StyleId = "skillLabel",
                    Margin = new Thickness(16, 0),
                    LineBreakMode = LineBreakMode.TailTruncation,
                    TextColor = lightGrey,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                nameScope.RegisterName("skillLabel", skillLabel);
                // The label passes itself as the converter parameter.
                skillLabel.SetBinding(Label.TextProperty,
                    new Binding("LearningObjSkills",
                        converter: LookupResource<IValueConverter>("SkillName"),
                        converterParameter: skillLabel,
                        stringFormat: Translate("SkillsWithColonAndArg")));
                skillLabel.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("EnrolledLO", converter: LookupResource<IValueConverter>("IsNullConverter")));

                var detailsBar = new StackLayout
                {
                    BackgroundColor = Color.FromRgb(239, 239, 239),
                    HeightRequest = 40,
                    WidthRequest = 375
                };
                detailsBar.SetBinding(VisualElement.IsVisibleProperty,
                    new Binding("LoType", converter: LookupResource<IValueConverter>("IsNotJobAid")));
                detailsBar.Children.Add(completionLabel);
                detailsBar.Children.Add(skillLabel);

                var content = new StackLayout
                {
                    Spacing = 0,
                    BackgroundColor = Color.White
                };
                content.Children.Add(headerLayout);
                content.Children.Add(jobAidBar);
                content.Children.Add(detailsBar);

                var frame = new Frame
                {
                    BorderColor = Color.FromRgb(177, 177, 177),
                    Padding = new Thickness(1),
                    CornerRadius = 0,
                    Margin = new Thickness(0, 10, 0, 0),
                    BackgroundColor = Color.White,
                    HasShadow = false,
                    Content = content
                };
                // The name scope is attached to the root frame so that lookups by name from inside
                // the tile resolve to this tile's own elements.
                NameScope.SetNameScope(frame, nameScope);
                return frame;
            });
        }

        #region Public Methods

        async Task LoadDataOnAppearingAsync()
        {
            // Re-entry is blocked because OnAppearing does not await this: a second appearance
            // during the awaited load would run InitializeData twice.
            if (isAppearing || ViewModel.IsBusy)
                return;
            isAppearing = true;

            SetUpEvents();
            // Each appearance subscribes again with the same subscriber and message.
            MessagingCenter.Subscribe<object, bool>(this, "UpdateUi", (o, b) => ViewModel.LoadUi());

            if (NeedInitialFetch)
            {
                HideTabs(true);
                await ViewModel.InitializeData();
                LogBreadcrumb();
                // Cleared only after a completed load, so a failed first fetch is retried on the
                // next appearance.
                NeedInitialFetch = false;
                HideTabs(false);
            }
            else
            {
                if (ArePageContentsDifferent())
                {
                    HideTabs(true);
                    await ViewModel.InitializeData();
                    LogBreadcrumb();
                    HideTabs(false);
                }
            }

            // Only reset after the awaits, so the guard covers the whole load; an exception from
            // InitializeData leaves it set and blocks later appearances.
            isAppearing = false;
        }

        private void LogBreadcrumb()
        {
            // The trail is cleared first, so the dashboard always becomes the first breadcrumb
            // after each load.
            BreadcrumbLoggerModel.ClearHistory();
            BreadcrumbLoggerModel.AddHistory(new Model.Breadcrumb
            {
                ActivityName = TextResources.Dashboard_Title,
                ActivityLogType = ActivityLogType.PageLaunched,
                SelectedLanguage = Settings.SelectedLanguage,
                SubscriberGuid = Settings.SubscriberGUId,
                CourseName = string.Empty,
                RegisterId = Settings.RegisterId
            });
        }

        private bool ArePageContentsDifferent()
        {
            // Contents count as unchanged when the label shows either the default prompt or the
            // saved reminder note; any other text triggers a reload.
            return !(string.Equals(LandingPageLearningReminderText.Text, TextResources.Dashboard_LaunchALearningReminder) ||
                 string.Equals(LandingPageLearningReminderText.Text, Settings.ReminderNote));
        }

        #endregion Public Methods

        #region Private Methods

        void SetUpEvents()
        {
            if (NotificationSettingsTapGestureRecogniser == null)
                NotificationSettingsTapGestureRecogniser = new TapGestureRecognizer();

            if (AchievementsTapGestureRecogniser == null)
                AchievementsTapGestureRecogniser = new TapGestureRecognizer();

            if (SkillsMatrixTapGestureRecogniser == null)
                SkillsMatrixTapGestureRecogniser = new TapGestureRecognizer();

            // A command is only assigned when none is set, so repeated appearances keep the first
            // command.
            if (NotificationSettingsTapGestureRecogniser != null && NotificationSettingsTapGestureRecogniser.Command == null)
                NotificationSettingsTapGestureRecogniser.Command = new Command(async () => await ViewModel.PushToNotificationsListPage());

            if (AchievementsTapGestureRecogniser != null && AchievementsTapGestureRecogniser.Command == null)
                AchievementsTapGestureRecogniser.Command = new Command(async () => await ViewModel.PushToAchievementsListPage());

            if (SkillsMatrixTapGestureRecogniser != null && SkillsMatrixTapGestureRecogniser.Command == null)
                SkillsMatrixTapGestureRecogniser.Command = new Command(async () => await ViewModel.PushToSkillsMatrixPage());
        }

        #endregion Private Methods

    }
}
