using System;
using CaptivatePrime.Model;
using CaptivatePrime.Controls;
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
using CaptivatePrime.Helpers;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LearnerPage : CustomBrandingPage, IViewFor<LearnerPageViewModel>
    {
        public LearnerPage()
        {
            InitializeComponent();
            Global.CurrentPageState = this.Id.ToString();
            Loading.Scale = Application.Current.Resources.ContainsKey("ActivityIndicatorScaler") ? (double)Application.Current.Resources["ActivityIndicatorScaler"] : 1;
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

                    currentViewModel.IsGridViewSelected = filtertype != Constants.FilterType.Genre; 
                });
            }
        }

        bool dimensionNotRestored = true;
        bool isDisposed;

        bool flickeringControl;
        public LearnerPage(ViewModel viewModel = null) : this()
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
                    ViewModel.PageFilterItems.Dispose();

                ViewModel.Flush();
                BindingContext = null;
                ViewModel = null;

                isDisposed = true;
            }

        }

        ~LearnerPage()
        {
            if (!isDisposed)
                Dispose();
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

            Set.Add(ViewModel.WhenAnyValue(m => m.FlowColumnCount).Where(m => m > 0).BindTo(this.tile, x => x.FlowColumnCount));
            this.WhenActivated(async disposable =>
                {
                    lsSet.Clear();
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
                                    ViewModel.IsEmptyState = ViewModel.ListItemSource.Count == 0 && !ViewModel.IsLoading;
                                }));

                    lsSet.Add(ViewModel.ListItemSource
                                 .ObserveCollectionChanges()
                                 .Throttle(TimeSpan.FromMilliseconds(500))
                                 .Subscribe(_ =>
                                 {
                                     RestoreTileImageDimensions();
                                 }));

                    jlSet.Clear();
                    jlSet.Add(ViewModel.JobAidItemSource
                                .ObserveCollectionChanges()
                                .Subscribe(_ =>
                                {
                                    ViewModel.IsEmptyState = ViewModel.JobAidItemSource.Count == 0 && !ViewModel.IsLoading;
                                }));

                    jlSet.Add(ViewModel.JobAidItemSource
                                .ObserveCollectionChanges()
                                .Throttle(TimeSpan.FromMilliseconds(500))
                                .Subscribe(_ =>
                                {
                                    RestoreTileImageDimensions();
                                }));

                    tlSet.Add(Observable.Merge(ViewModel.WhenAnyValue(x => x.TileColCount).Throttle(TimeSpan.FromSeconds(1))
                                                       .Skip(Device.RuntimePlatform == Device.Android ? 2 : 1)
                                                       .Select(_ => Unit.Default),
                                               ViewModel.ListItemSource.ObserveCollectionChanges().Select(_ => Unit.Default)
                                                  ).ObserveOn(RxApp.MainThreadScheduler)
                                .Subscribe(_ =>
                                    RestoreTileImageDimensions()));

                    jtSet.Add(Observable.Merge(ViewModel.WhenAnyValue(x => x.TileColCount).Throttle(TimeSpan.FromSeconds(1))
                                                           .Skip(Device.RuntimePlatform == Device.Android ? 2 : 1)
                                                           .Select(_ => Unit.Default),
                                                   ViewModel.JobAidItemSource.ObserveCollectionChanges().Select(_ => Unit.Default)
                                                      ).ObserveOn(RxApp.MainThreadScheduler)
                                    .Subscribe(_ =>
                                        RestoreTileImageDimensions()));


                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        FilterSet.Add(ViewModel.PageFilterItems.ObserveCollectionChanges().Select(_ => true).Merge(ViewModel.PageFilterItems.WhenAnyObservable(v => v.WhenAnyValue(s => s.IsSelected)).Select(_ => true))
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
                                        list.ScrollTo(scrolledItem, Math.Max(0, lookup.IndexOf(scrolledItem) - 5),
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
                                        tile.ScrollTo(scrolledItem, Math.Max(0, lookup.IndexOf(scrolledItem) - 20),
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

                    var _loginLookup = AppConfiguration.AppGlobal.GetCacheIndex().Select(x => x.Contains(Constants.DownloadingVideoLookup)).Catch(Observable.Return(false));

                    Set.Add(Observable.FromEventPattern(ev => ViewModel.VideoDownloaded += ev, ev => ViewModel.VideoDownloaded -= ev).SelectMany(_ => _loginLookup).Where(x => x).Subscribe(_ =>
                    {
                        list.BeginRefresh();
                        list.EndRefresh();
                        tile.BeginRefresh();
                        tile.EndRefresh();
                    }
                    ));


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
            FilterSet.Clear();
            Set.Clear();
            lsSet.Clear();
            jlSet.Clear();
            tlSet.Clear();
            jtSet.Clear();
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

                        for (int i = 0; i < list.ItemsSource.Cast<LearningObject>().ToList().Count; i++)
                        {
                            var item = list.ItemsSource.Cast<LearningObject>().ToList()[i];
                            item.MediumThumbImageHeightWidth = ViewModel.MediumThumbImageWidthHeight;
                            item.SmallThumbImageHeightWidth = ViewModel.SmallThumbImageWidthHeight;
                            item.IsTileInSmallShape = false;
                        }

                        for (int i = 0; i < tile.FlowItemsSource.Cast<LearningObject>().ToList().Count; i++)
                        {
                            var item = tile.FlowItemsSource.Cast<LearningObject>().ToList()[i];
                            item.MediumThumbImageHeightWidth = ViewModel.MediumThumbImageWidthHeight;
                            item.SmallThumbImageHeightWidth = ViewModel.SmallThumbImageWidthHeight;
                            item.IsTileInSmallShape = false;
                        }
                        tile.ForceLayout();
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

                    for (int i = 0; i < list.ItemsSource.Cast<LearningObject>().ToList().Count; i++)
                    {
                        var item = list.ItemsSource.Cast<LearningObject>().ToList()[i];
                        item.MediumThumbImageHeightWidth = ViewModel.MediumThumbImageWidthHeight;
                        item.SmallThumbImageHeightWidth = ViewModel.SmallThumbImageWidthHeight;
                        item.IsTileInSmallShape = false;
                    }

                    for (int i = 0; i < tile.FlowItemsSource.Cast<LearningObject>().ToList().Count; i++)
                    {
                        var item = tile.FlowItemsSource.Cast<LearningObject>().ToList()[i];
                        item.MediumThumbImageHeightWidth = ViewModel.MediumThumbImageWidthHeight;
                        item.SmallThumbImageHeightWidth = ViewModel.SmallThumbImageWidthHeight;
                        item.IsTileInSmallShape = false;
                    }
                    tile.ForceLayout();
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
                                DateTimeOffset.Now.AddDays(Constants.CacheValiditySeconds));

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
                BlobCache.LocalMachine.InsertObject<Learning>(GetLearnerLastOpenedCatalogParentBlobCacheKey(), obj, DateTimeOffset.Now.AddDays(Constants.CacheValiditySeconds));

                BlobCache.LocalMachine.InvalidateObject<string>(GetLearnerViewTypeBlobCacheKey());
                BlobCache.LocalMachine.InsertObject<string>(GetLearnerViewTypeBlobCacheKey(), ViewModel.IsGridViewSelected ? Constants.Type.Tile.ToString().ToLower() : Constants.Type.List.ToString().ToLower(), DateTimeOffset.Now.AddDays(Constants.CacheValiditySeconds));
            }
            catch (Exception exc) { }

            filterButton = null;
            Loading = null;
            Resources = null;
        }

    }
}
