/*
 * Builds a learner catalogue page entirely in code: tab headers, a toolbar, list and tile views
 * for both catalogue items and recommendations, a blank-state panel, a loader, and a second layout
 * with search, filters and category lists. Almost every view binds by path to the BindingContext,
 * which the ViewModel property wraps. The constructor builds the views first and then assigns a
 * new CatalogPageViewModel, so every binding and OnBindingContextChanged see a ready view tree.
 * OnBindingContextChanged pushes sources and column counts and registers subscriptions in one
 * shared CompositeDisposable. Several WhenActivated blocks add ReactiveUI bindings that last only
 * while the page is active. Appearing and disappearing record and restore the scroll position and
 * selected tab through the view model.
 */
using System;
using Plugin.Connectivity;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;
using System.Reactive.Linq;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Model;
using System.Reactive.Disposables;
using CaptivatePrime.Resources;
using CaptivatePrime.Services;
using Microsoft.AppCenter.Crashes;
using DLToolkit.Forms.Controls;
using Microsoft.AppCenter.Analytics;
using Button = Xamarin.Forms.Button;
using ViewCell = Xamarin.Forms.ViewCell;
using FFImageLoading;
using FFImageLoading.Cache;
using FFImageLoading.Config;
using FFImageLoading.Forms;
using FFImageLoading.Svg.Forms;
using FFImageLoading.Transformations;
using Splat;
using System.Reactive;
using System.Runtime.CompilerServices;
using Akavache;
using OxyPlot;
using OxyPlot.Xamarin.Forms;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Reactive.Concurrency;
using System.Text;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CatalogPage : CustomBrandingPage, IViewFor<CatalogPageViewModel>
    {
        /// <summary>
        /// Builds the tree from the inside out. Templates and the selector go into a fresh
        /// Resources dictionary first, because AddLayoutStyles adds to that same dictionary and
        /// OnBindingContextChanged later reads the selector back by key. BuildPieceViews runs last
        /// because it inserts into and appends to the finished parent stack.
        /// </summary>
        private void InitializeComponent()
        {
            var jobAidListTemplate = new DataTemplate(LoadJobAidListTemplate);
            var recommendationGridTemplate = new DataTemplate(LoadRecommendationGridTemplate);
            var learningObjectGridTemplate = new DataTemplate(LoadLearningObjectGridTemplate);
            var templateSelector = new LearnerPageDataTemplateSelector
            {
                LearningObjectTemplate = (DataTemplate)AppResource("LearningObjectTemplate"),
                JobAidsTemplate = jobAidListTemplate
            };
            var appearingItemConverter = new ListViewItemAppearingConverter();

            Resources = new ResourceDictionary
            {
                { "JobAidListTemplate", jobAidListTemplate },
                { "RecommendationGridTemplate", recommendationGridTemplate },
                { "LearningObjectGridTemplate", learningObjectGridTemplate },
                { "LearnerPageDataTemplateSelector", templateSelector },
                { "AppearingItemConverter", appearingItemConverter }
            };
            AddLayoutStyles();

            NavigationPage.SetHasNavigationBar(this, true);
            NavigationPage.SetHasBackButton(this, false);
            ControlTemplate = (ControlTemplate)AppResource("HeaderFooterTemplate");
            BackgroundColor = Color.White;

            var booleanNegation = (IValueConverter)AppResource("BooleanNegation");
            var tabLabelStyle = (Style)AppResource("labelSemibold16");
            var accentColor = Color.FromHex("#F37254");
            var separatorColor = Color.FromHex("#D7D7D7");

            var tabGrid = new Grid { Margin = new Thickness(16, 30, 16, 0) };
            tabGrid.SetBinding(VisualElement.IsVisibleProperty, "ShowClassicLayout");
            tabGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            tabGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2) });
            tabGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            tabGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            CatalogTab = new Label
            {
                AutomationId = "CP_CatalogTab",
                Text = Translate("Catalog"),
                Style = tabLabelStyle,
                TextColor = Color.Black,
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalTextAlignment = TextAlignment.End,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            AddTapCommand(CatalogTab, "SwitchToCatalogTabWithoutNetworkCall");
            tabGrid.Children.Add(CatalogTab, 0, 0);

            RecommendationTab = new Label
            {
                AutomationId = "CP_RecommendationTab",
                Text = Translate("Recommendations"),
                Style = tabLabelStyle,
                TextColor = Color.FromHex("#898989"),
                VerticalTextAlignment = TextAlignment.End,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            AddTapCommand(RecommendationTab, "SwitchToRecommendationTabWithoutNetworkCall");
            tabGrid.Children.Add(RecommendationTab, 1, 0);

            var catalogBar = new BoxView { HeightRequest = 2, BackgroundColor = accentColor };
            catalogBar.SetBinding(VisualElement.IsVisibleProperty, "CatalogBarVisible");
            tabGrid.Children.Add(catalogBar, 0, 1);

            var recommendationBar = new BoxView { HeightRequest = 2, BackgroundColor = accentColor };
            recommendationBar.SetBinding(VisualElement.IsVisibleProperty, new Binding("CatalogBarVisible", converter: booleanNegation));
            tabGrid.Children.Add(recommendationBar, 1, 1);

            CatalogTab1 = new Label
            {
                AutomationId = "CP_CatalogTab1",
                Style = tabLabelStyle,
                Text = Translate("Catalog"),
                TextColor = Color.Black,
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalTextAlignment = TextAlignment.End,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            OnlyCatalog = new StackLayout
            {
                Margin = new Thickness(16, 30, 16, 0),
                Children =
                {
                    CatalogTab1,
                    new BoxView
                    {
                        HeightRequest = 2,
                        BackgroundColor = accentColor,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Margin = new Thickness(0, 0, 0, -2)
                    }
                }
            };
            OnlyCatalog.SetBinding(VisualElement.IsVisibleProperty, "ShowImmersiveLayout");

            var dividerPanel = new StackLayout
            {
                Children =
                {
                    new BoxView { HeightRequest = 1, BackgroundColor = separatorColor, HorizontalOptions = LayoutOptions.FillAndExpand }
                }
            };

            var showingLabel = new Label
            {
                AutomationId = "CP_ShowingLO",
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                TextColor = Color.FromHex("#595959"),
                FontSize = 14
            };
            showingLabel.SetBinding(Label.TextProperty, "ShowingLO");
            AddTapCommand(showingLabel, "CatalogFilterCommand");

            filterButton = new ImageButton
            {
                Source = "filter.png",
                WidthRequest = 20,
                HeightRequest = 20,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            filterButton.GestureRecognizers.Add(new TapGestureRecognizer());
            var filterPanel = new StackLayout
            {
                AutomationId = "CP_FilterButton",
                WidthRequest = 30,
                HeightRequest = 30,
                Margin = new Thickness(0, 0, 10, 0),
                Children = { filterButton }
            };
            filterPanel.SetBinding(VisualElement.IsVisibleProperty, "FilterBarVisible");
            AddTapCommand(filterPanel, "FilterCommand");

            ListView = CreateViewTypeButton("CP_ListView", "list_grey.png");
            GridView = CreateViewTypeButton("CP_GridView", "grid_grey.png");

            var viewTypePanel = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HeightRequest = 40,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Spacing = 0,
                Children = { filterPanel, ListView, GridView }
            };
            var toolbar = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HeightRequest = 40,
                Margin = new Thickness(16, 0, 16, 0),
                Children = { showingLabel, viewTypePanel }
            };
            var toolbarSeparator = new BoxView { HeightRequest = 2, BackgroundColor = Color.FromHex("#E2E2E2") };

            catalogList = new CatalogListView(ListViewCachingStrategy.RecycleElement)
            {
                BackgroundColor = Color.White,
                ItemTemplate = templateSelector,
                HasUnevenRows = true,
                Margin = new Thickness(16, 0, 16, 0),
                SeparatorVisibility = SeparatorVisibility.Default,
                SeparatorColor = separatorColor,
                IsPullToRefreshEnabled = true
            };
            catalogList.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "ListItemSource");
            catalogList.SetBinding(Xamarin.Forms.ListView.SelectedItemProperty, "LoSelectedItem");
            BindRefresh(catalogList);
            catalogList.SetBinding(VisualElement.IsVisibleProperty, "ListViewVisible");
            catalogList.Scrolled += OnListViewScrolled;
            AddFetchMoreBehavior(catalogList, "FetchMoreData", appearingItemConverter);

            catalogTile = new CatalogTileListView
            {
                BackgroundColor = Color.White,
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = true,
                Margin = new Thickness(16, 0, 16, 0),
                VerticalOptions = LayoutOptions.FillAndExpand,
                IsPullToRefreshEnabled = true,
                FlowColumnTemplate = learningObjectGridTemplate
            };
            catalogTile.SetBinding(VisualElement.IsVisibleProperty, new Binding("ListViewVisible", converter: booleanNegation));
            catalogTile.SetBinding(FlowListView.FlowColumnCountProperty, "TileColCount");
            catalogTile.SetBinding(FlowListView.FlowItemsSourceProperty, "ListItemSource");
            BindRefresh(catalogTile);
            catalogTile.SetBinding(FlowListView.FlowItemTappedCommandProperty, "ItemTappedCommand");
            catalogTile.Scrolled += OnTileViewScrolled;
            AddFetchMoreBehavior(catalogTile, "FetchMoreTiles", appearingItemConverter);

            var catalogPanel = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = { catalogList, catalogTile }
            };
            catalogPanel.SetBinding(VisualElement.IsVisibleProperty, "CatalogBarVisible");

            recommList = new CatalogListView(ListViewCachingStrategy.RecycleElement)
            {
                BackgroundColor = Color.White,
                ItemTemplate = (DataTemplate)AppResource("RecommendationTemplate"),
                HasUnevenRows = true,
                Margin = new Thickness(16, 0, 16, 0),
                SeparatorVisibility = SeparatorVisibility.Default,
                SeparatorColor = separatorColor,
                IsPullToRefreshEnabled = true
            };
            recommList.SetBinding(VisualElement.IsVisibleProperty, "ListViewVisible");
            recommList.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "RecListItemSource");
            recommList.SetBinding(Xamarin.Forms.ListView.SelectedItemProperty, "RecSelectedItem");
            BindRefresh(recommList);
            recommList.Scrolled += OnRecoScrolled;
            AddFetchMoreBehavior(recommList, "FetchMoreReco", appearingItemConverter);

            recommTile = new CatalogTileListView
            {
                BackgroundColor = Color.White,
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = true,
                Margin = new Thickness(16, 0, 16, 0),
                VerticalOptions = LayoutOptions.FillAndExpand,
                IsPullToRefreshEnabled = true,
                FlowColumnTemplate = recommendationGridTemplate
            };
            recommTile.SetBinding(VisualElement.IsVisibleProperty, new Binding("ListViewVisible", converter: booleanNegation));
            recommTile.SetBinding(FlowListView.FlowColumnCountProperty, "TileColCount");
            recommTile.SetBinding(FlowListView.FlowItemsSourceProperty, "RecListItemSource");
            BindRefresh(recommTile);
            recommTile.SetBinding(FlowListView.FlowItemTappedCommandProperty, "RecItemTappedCommand");
            recommTile.Scrolled += OnRecoTileScrolled;
            AddFetchMoreBehavior(recommTile, "FetchMoreRecoTiles", appearingItemConverter);

            var recommendationPanel = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = { recommList, recommTile }
            };
            recommendationPanel.SetBinding(VisualElement.IsVisibleProperty, new Binding("CatalogBarVisible", converter: booleanNegation));

            parent = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { tabGrid, OnlyCatalog, dividerPanel, toolbar, toolbarSeparator, catalogPanel, recommendationPanel }
            };
            AbsoluteLayout.SetLayoutFlags(parent, AbsoluteLayoutFlags.SizeProportional);
            AbsoluteLayout.SetLayoutBounds(parent, new Rectangle(0, 0, 1, 1));

            var blankStateMessage = new Label
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 18,
                TextColor = Color.FromHex("#8A8A8A")
            };
            blankStateMessage.SetBinding(Label.TextProperty, "BlankStateMessage");
            var blankStatePanel = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.EndAndExpand,
                Children =
                {
                    new Image
                    {
                        Source = "blankstate.png",
                        HeightRequest = 50,
                        WidthRequest = 50,
                        HorizontalOptions = LayoutOptions.CenterAndExpand
                    },
                    blankStateMessage
                }
            };
            blankStatePanel.SetBinding(VisualElement.IsVisibleProperty, "IsEmptyState");
            AbsoluteLayout.SetLayoutBounds(blankStatePanel, new Rectangle(0.5, 0.4, 0.5, 0.4));
            AbsoluteLayout.SetLayoutFlags(blankStatePanel, AbsoluteLayoutFlags.All);

            Loading = new ActivityIndicator
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                IsRunning = false,
                IsVisible = false
            };
            var loadingPanel = new StackLayout { Children = { Loading } };
            AbsoluteLayout.SetLayoutFlags(loadingPanel, AbsoluteLayoutFlags.PositionProportional);
            AbsoluteLayout.SetLayoutBounds(loadingPanel, new Rectangle(0.5, 0.5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            Content = new AbsoluteLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(0, -6),
                Children = { parent, blankStatePanel, loadingPanel }
            };
            BuildPieceViews();
        }

        // The page's named views. InitializeComponent builds the catalogue's lists, tabs and
        // toolbar; BuildPieceViews builds the rest: the list/grid switches, the search strip with
        // its filter panel and tiles, the category list and the recommendation tabs.
        private Label CatalogTab, RecommendationTab, CatalogTab1, catalogTitle, showingLearningObjects, blankLabel, EmptyListLabel, LblNoDataMessage;
        private StackLayout parent, OnlyCatalog, whitePanel, bottomPanel, FilterOverlay;
        private ImageButton filterButton;
        private Button ListView, GridView, gridclick, gridclick1, listclick, listclick1, filter, searchCommand;
        private CatalogListView catalogList, recommList;
        private CatalogTileListView catalogTile, recommTile;
        private ActivityIndicator Loading, ActivityIndicator, LoaderView;
        private BoxView LineView;
        private View list, list2, recoList, recoList2, checklist, grid, checkgrid;
        private Entry txtSearch;
        private RefreshView RefreshView;
        private CatalogTileStrip CatalogTiles;
        private CollectionView GridCollection, DummyCollection;
        private Xamarin.Forms.ListView FilterCategoryListView, CatergoryFlowList, FavoritesView, RecommendationsView, LearningPathsView;
        private SearchBar SearchBox;
        private Picker TabBar;

        /// <summary>
        /// Collects subscriptions from SetupSubscriptions, AttachBinding and each OnViewTypeClicked
        /// call. They stay registered until this collection is disposed, independent of the page's
        /// WhenActivated cycles.
        /// </summary>
        private readonly CompositeDisposable compositeDisposable = new CompositeDisposable();

        /// <summary>
        /// The setter casts, so assigning an object of another type throws InvalidCastException.
        /// Null passes through and clears the BindingContext.
        /// </summary>
        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (CatalogPageViewModel)value; }
        }

        /// <summary>
        /// Takes the value a filter modal returns (see CatalogPageViewModel.RefreshPage) and loads
        /// the shown tab again with it.
        /// </summary>
        public void refreshPage(string filterParam, Type viewType, bool popModal)
        {
            // RefreshPage applies the filter first, and Refresh then reloads using the state
            // RefreshPage has just set, so the two calls must stay in this order.
            ViewModel.RefreshPage(filterParam, viewType, popModal);
            ViewModel.Refresh();
        }

        /// <summary>
        /// Registers paired styles. OnViewTypeClicked swaps the plain set (list mode) with the "1"
        /// set (grid mode), and OnTabSelected swaps left/right with their default variants. Each
        /// key is added once, so a second call would throw.
        /// </summary>
        private void AddLayoutStyles()
        {
            Resources.Add("whitePanelStyle", PanelStyle(typeof(StackLayout), Color.White));
            Resources.Add("whitePanelStyle1", PanelStyle(typeof(StackLayout), Color.FromHex("#F5F5F5")));
            Resources.Add("lineViewStyle", PanelStyle(typeof(BoxView), Color.FromHex("#F37254")));
            Resources.Add("lineViewStyle1", PanelStyle(typeof(BoxView), Color.FromHex("#D7D7D7")));
            Resources.Add("bottomPanelStyle", PanelStyle(typeof(StackLayout), Color.White));
            Resources.Add("bottomPanelStyle1", PanelStyle(typeof(StackLayout), Color.FromHex("#F5F5F5")));
            Resources.Add("catalogTitleStyle", TextStyle(Color.Black));
            Resources.Add("catalogTitleStyle1", TextStyle(Color.FromHex("#595959")));
            Resources.Add("leftStyle", TextStyle(Color.Black));
            Resources.Add("rightStyle", TextStyle(Color.Black));
            Resources.Add("leftDefaultStyle", TextStyle(Color.FromHex("#898989")));
            Resources.Add("rightDefaultStyle", TextStyle(Color.FromHex("#898989")));
        }

        /// <summary>
        /// Builds a style whose only setter is the background colour. The target type must fit the
        /// view the style is applied to, which is why StackLayout and BoxView styles are built
        /// separately.
        /// </summary>
        private static Style PanelStyle(Type type, Color color)
        {
            return new Style(type) { Setters = { new Setter { Property = VisualElement.BackgroundColorProperty, Value = color } } };
        }

        private static Style TextStyle(Color color)
        {
            return new Style(typeof(Label)) { Setters = { new Setter { Property = Label.TextColorProperty, Value = color } } };
        }

        private void BuildPieceViews()
        {
            // Views created here serve the list/grid switch state: OnViewTypeClicked and
            // AttachBinding toggle their visibility and styles, so they must exist before either
            // runs.
            catalogTitle = new Label { Text = Strings.Catalog };
            LineView = new BoxView { HeightRequest = 2 };
            whitePanel = new StackLayout { Children = { catalogTitle, LineView } };
            showingLearningObjects = new Label();
            blankLabel = new Label();
            list = new ContentView();
            list2 = new ContentView();
            recoList = new ContentView();
            recoList2 = new ContentView();
            checklist = new Image { Source = "list_grey.png" };
            grid = new ContentView();
            checkgrid = new Image { Source = "grid_grey.png" };
            // These four buttons get no handlers here. AttachBinding binds their Command to the
            // view model's GridClickCommand and ListClickCommand.
            gridclick = new Button { Image = "grid_grey.png" };
            gridclick1 = new Button { Image = "grid_grey.png" };
            listclick = new Button { Image = "list_grey.png" };
            listclick1 = new Button { Image = "list_grey.png" };
            bottomPanel = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = { showingLearningObjects, list, list2, recoList, recoList2, checklist, grid, checkgrid, listclick, listclick1, gridclick, gridclick1 }
            };
            // Inserting at 0 puts whitePanel above the tab grid. The bottom panel and blankLabel
            // follow the recommendation panel.
            parent.Children.Insert(0, whitePanel);
            parent.Children.Add(bottomPanel);
            parent.Children.Add(blankLabel);

            txtSearch = new Entry { Placeholder = Strings.Search, HorizontalOptions = LayoutOptions.FillAndExpand };
            searchCommand = new Button { Text = Strings.Search };
            filter = new Button { Image = "filter.png" };
            GridCollection = new CollectionView();
            DummyCollection = new CollectionView();
            // Hidden at start. The constructor binds its visibility to ShowFilterPanel and fills
            // GridCollection and DummyCollection from FiltersList.
            FilterOverlay = new StackLayout { IsVisible = false, Children = { GridCollection, DummyCollection } };
            CatalogTiles = new CatalogTileStrip();
            // The constructor binds RefreshCatalog to this RefreshView, so a pull on the tile
            // strip runs that command.
            RefreshView = new RefreshView { Content = CatalogTiles };
            LblNoDataMessage = new Label { IsVisible = false, HorizontalTextAlignment = TextAlignment.Center };
            LblNoDataMessage.SetBinding(Label.TextProperty, "BlankStateMessage");
            // The indicator spins from the start and only its visibility changes: the constructor
            // binds IsVisible two-way to IsBusy.
            LoaderView = new ActivityIndicator { IsRunning = true, IsVisible = false };

            ActivityIndicator = new ActivityIndicator();
            EmptyListLabel = new Label { IsVisible = false };
            EmptyListLabel.SetBinding(Label.TextProperty, "BlankStateMessage");
            FilterCategoryListView = new Xamarin.Forms.ListView { ItemTemplate = NameCellTemplate() };
            CatergoryFlowList = new Xamarin.Forms.ListView { ItemTemplate = NameCellTemplate(), IsVisible = false };

            SearchBox = new SearchBar();
            // The three entries give the indices 0, 1 and 2 that InitRecommendationTabs uses to
            // pick the favourites, recommendations or learning paths list.
            TabBar = new Picker { ItemsSource = new[] { Strings.Catalog, Strings.Recommendations, Translate("LearningPaths") } };
            FavoritesView = new Xamarin.Forms.ListView { ItemTemplate = NameCellTemplate() };
            // Rows show a recommendation's LO.Name. Group headers bind to Key, which is the type
            // name produced by the grouping in InitRecommendationTabs.
            RecommendationsView = new Xamarin.Forms.ListView { ItemTemplate = new DataTemplate(() => NameCell("LO.Name")) };
            RecommendationsView.GroupHeaderTemplate = new DataTemplate(() => NameCell("Key"));
            LearningPathsView = new Xamarin.Forms.ListView { ItemTemplate = NameCellTemplate() };
            FavoritesView.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "ListItemSource");

            var searchPanel = new StackLayout
            {
                Margin = new Thickness(16, 0),
                Children =
                {
                    new StackLayout { Orientation = StackOrientation.Horizontal, Children = { txtSearch, searchCommand, filter } },
                    FilterOverlay,
                    new StackLayout { Children = { ActivityIndicator, EmptyListLabel, FilterCategoryListView, CatergoryFlowList } },
                    new StackLayout { Children = { TabBar, SearchBox, FavoritesView, RecommendationsView, LearningPathsView } },
                    RefreshView,
                    LblNoDataMessage,
                    LoaderView
                }
            };
            // The whole search and filter area exists only in the immersive layout, the
            // counterpart of the tab grid shown in the classic layout.
            searchPanel.SetBinding(VisualElement.IsVisibleProperty, "ShowImmersiveLayout");
            parent.Children.Add(searchPanel);
        }

        /// <summary>
        /// Each call makes a new template, so no two lists share a template object.
        /// </summary>
        private static DataTemplate NameCellTemplate()
        {
            return new DataTemplate(() => NameCell("Name"));
        }

        /// <summary>
        /// A one-label cell bound by path. A path that does not exist on the item leaves the label
        /// empty instead of throwing.
        /// </summary>
        private static ViewCell NameCell(string path)
        {
            var label = new Label { Margin = new Thickness(0, 8) };
            label.SetBinding(Label.TextProperty, path);
            return new ViewCell { View = label };
        }

        private ViewCell LoadJobAidListTemplate()
        {
            return CreateCatalogItemCell();
        }

        private View LoadRecommendationGridTemplate()
        {
            return CreateRecommendationTile();
        }

        /// <summary>
        /// A learning object's tile: its picture (or tile colour) with its name and type below.
        /// </summary>
        private View LoadLearningObjectGridTemplate()
        {
            var image = new CachedImage { HeightRequest = 184, Aspect = Aspect.AspectFill };
            image.SetBinding(CachedImage.SourceProperty, nameof(LearningObject.ImageUrl));
            image.SetBinding(VisualElement.BackgroundColorProperty, nameof(LearningObject.TileColor));
            var name = new Label { FontSize = 18, TextColor = Color.Black, Margin = new Thickness(8, 4) };
            name.SetBinding(Label.TextProperty, nameof(LearningObject.Name));
            var type = new Label { FontSize = 14, TextColor = Color.FromHex("#898989"), Margin = new Thickness(8, 0, 8, 8) };
            type.SetBinding(Label.TextProperty, new Binding(nameof(LearningObject.LoType), converter: (IValueConverter)AppResource("LearningObjTypeConverter")));
            return new Frame
            {
                HasShadow = false,
                Padding = 1,
                Margin = new Thickness(0, 10, 0, 0),
                BorderColor = Color.FromHex("#B1B1B1"),
                Content = new StackLayout { Spacing = 0, BackgroundColor = Color.White, Children = { image, name, type } }
            };
        }

        /// <summary>
        /// Only a LearningObject binding context is forwarded to LoSelectedItem. Any other context
        /// type is ignored.
        /// </summary>
        private void OnViewCellTapped(object sender, EventArgs e)
        {
            if (((BindableObject)sender).BindingContext is LearningObject item)
                ViewModel.LoSelectedItem = item;
        }

        private void OnListViewScrolled(object sender, ScrolledEventArgs e)
        {
            // True once the list is moved off its top. Zero, and any negative overscroll value,
            // give false.
            ViewModel.ListScrolled = e.ScrollY > 0;
        }

        private void OnTileViewScrolled(object sender, ScrolledEventArgs e)
        {
            ViewModel.TileScrolled = e.ScrollY > 0;
        }

        private void OnRecoScrolled(object sender, ScrolledEventArgs e)
        {
            ViewModel.RecoScrolled = e.ScrollY > 0;
        }

        private void OnRecoTileScrolled(object sender, ScrolledEventArgs e)
        {
            ViewModel.RecoTileScrolled = e.ScrollY > 0;
        }

        /// <summary>
        /// Lying sideways doubles the tile columns.
        /// </summary>
        private IDisposable HandleOrientationChanged()
        {
            return Observable.FromEventPattern(this, nameof(SizeChanged)).Subscribe(_ =>
            {
                // With TileColCount 2, a 800x400 size gives 4 columns and a 400x800 size gives 2.
                // Equal width and height count as portrait.
                var columns = Width > Height ? ViewModel.TileColCount * 2 : ViewModel.TileColCount;
                catalogTile.FlowColumnCount = columns;
                recommTile.FlowColumnCount = columns;
            });
        }

        private IDisposable HandleLOListUpdate()
        {
            // WhenAnyValue emits the current list when subscribed and then every new list, so
            // catalogList's source is set even before the path binding updates.
            return this.WhenAnyValue(x => x.ViewModel.ListItemSource).Subscribe(items => catalogList.ItemsSource = items);
        }

        private IDisposable HandleTileUpdate()
        {
            return this.WhenAnyValue(x => x.ViewModel.ListItemSource).Subscribe(items => catalogTile.FlowItemsSource = items);
        }

        private IDisposable HandleRecListUpdate()
        {
            // The recommendation list and tiles are fed from one subscription, so both always show
            // the same list object.
            return this.WhenAnyValue(x => x.ViewModel.RecListItemSource).Subscribe(items =>
            {
                recommList.ItemsSource = items;
                recommTile.FlowItemsSource = items;
            });
        }

        /// <summary>
        /// When a new catalogue list arrives, the shown view goes back to the last opened item.
        /// </summary>
        private IDisposable HandleAutoScroll()
        {
            // The filter drops null lists, an index of 0 or below (OnDisappearing stores -1) and
            // an index past the end. With 3 items, an index of 5 does nothing. The index is read
            // when each list arrives, not when subscribing.
            return this.WhenAnyValue(x => x.ViewModel.ListItemSource)
                .Where(items => items != null && ViewModel.IndexToAutoScroll > 0 && ViewModel.IndexToAutoScroll < items.Count)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(items =>
                {
                    var item = items[ViewModel.IndexToAutoScroll];
                    if (catalogList.IsVisible)
                        catalogList.ScrollTo(item, ScrollToPosition.MakeVisible, false);
                    else
                        catalogTile.ScrollTo(item, ScrollToPosition.MakeVisible, false);
                });
        }

        private IDisposable HandleRecAutoScroll()
        {
            // Same rule as HandleAutoScroll, but with the recommendation index and whichever
            // recommendation view is visible.
            return this.WhenAnyValue(x => x.ViewModel.RecListItemSource)
                .Where(items => items != null && ViewModel.IndexToAutoScrollRecommendation > 0 && ViewModel.IndexToAutoScrollRecommendation < items.Count)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(items =>
                {
                    var item = items[ViewModel.IndexToAutoScrollRecommendation];
                    if (recommList.IsVisible)
                        recommList.ScrollTo(item, ScrollToPosition.MakeVisible, false);
                    else
                        recommTile.ScrollTo(item, ScrollToPosition.MakeVisible, false);
                });
        }

        private IDisposable HandleRefreshList()
        {
            // Each of the four views gets its own IsRefreshing subscription. They all follow the
            // single IsRefreshing flag, so a refresh spinner appears on whichever view is visible.
            return this.WhenAnyValue(x => x.ViewModel.IsRefreshing).Subscribe(x => catalogList.IsRefreshing = x);
        }

        private IDisposable HandleRefreshRecList()
        {
            return this.WhenAnyValue(x => x.ViewModel.IsRefreshing).Subscribe(x => recommList.IsRefreshing = x);
        }

        private IDisposable HandleRefreshTile()
        {
            return this.WhenAnyValue(x => x.ViewModel.IsRefreshing).Subscribe(x => catalogTile.IsRefreshing = x);
        }

        private IDisposable HandleRefreshRecTile()
        {
            return this.WhenAnyValue(x => x.ViewModel.IsRefreshing).Subscribe(x => recommTile.IsRefreshing = x);
        }

        /// <summary>
        /// The last row of the list coming into view asks for the next page.
        /// </summary>
        private IDisposable HandleScrollToEnd()
        {
            // The wrapper forwards to FetchMoreData and discards its result as Unit. ViewModel is
            // read each time the command runs, so a replaced view model is used automatically.
            catalogList.LoadMoreCommand = ReactiveCommand.CreateFromObservable<LearningObject, Unit>(item => ViewModel.FetchMoreData.Execute(item).Select(_ => Unit.Default));
            catalogTile.LoadMoreCommand = ReactiveCommand.CreateFromObservable<LearningObject, Unit>(item => ViewModel.FetchMoreTiles.Execute(item).Select(_ => Unit.Default));
            // The chained assignment sets the tile's command to null and then the list's, so
            // disposal clears both commands.
            return Disposable.Create(() => catalogList.LoadMoreCommand = catalogTile.LoadMoreCommand = null);
        }

        private IDisposable HandleRecoScrollToEnd()
        {
            recommList.LoadMoreCommand = ReactiveCommand.CreateFromObservable<Recommendation, Unit>(item => ViewModel.FetchMoreReco.Execute(item).Select(_ => Unit.Default));
            recommTile.LoadMoreCommand = ReactiveCommand.CreateFromObservable<Recommendation, Unit>(item => ViewModel.FetchMoreRecoTiles.Execute(item).Select(_ => Unit.Default));
            return Disposable.Create(() => recommList.LoadMoreCommand = recommTile.LoadMoreCommand = null);
        }

        /// <summary>
        /// Requires Application.Current to exist. The indexer throws on a missing key.
        /// </summary>
        private static object AppResource(string key)
        {
            return Xamarin.Forms.Application.Current.Resources[key];
        }

        private static string Translate(string text)
        {
            // The markup extension is used directly with no service provider, and its result is
            // cast to string.
            return (string)((IMarkupExtension)new TranslateExtension { Text = text }).ProvideValue(null);
        }

        private static void AddTapCommand(View view, string commandPath)
        {
            var tap = new TapGestureRecognizer();
            tap.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
            view.GestureRecognizers.Add(tap);
        }

        /// <summary>
        /// Both bindings use paths on the list's BindingContext, so they resolve only once the view
        /// model is assigned.
        /// </summary>
        private static void BindRefresh(Xamarin.Forms.ListView list)
        {
            list.SetBinding(Xamarin.Forms.ListView.RefreshCommandProperty, "RefreshCommand");
            list.SetBinding(Xamarin.Forms.ListView.IsRefreshingProperty, "IsRefreshing");
        }

        /// <summary>
        /// The event name is set before the command binding. The converter given here turns each
        /// ItemAppearing argument into the command parameter.
        /// </summary>
        private static void AddFetchMoreBehavior(VisualElement view, string commandPath, IValueConverter converter)
        {
            var behavior = new EventToCommandBehavior { Converter = converter };
            behavior.SetValue(EventToCommandBehavior.EventNameProperty, "ItemAppearing");
            behavior.SetBinding(EventToCommandBehavior.CommandProperty, commandPath);
            view.Behaviors.Add(behavior);
        }

        /// <summary>
        /// Creates the list and grid switch buttons. Their Clicked events both go to
        /// OnViewTypeClicked, which compares sender against the ListView field.
        /// </summary>
        private Button CreateViewTypeButton(string automationId, string image)
        {
            var button = new Button
            {
                AutomationId = automationId,
                Image = image,
                BackgroundColor = Color.Transparent,
                BorderColor = Color.FromHex("#ABABAB"),
                BorderRadius = 3,
                BorderWidth = 1,
                WidthRequest = 30,
                HeightRequest = 30,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            button.Clicked += OnViewTypeClicked;
            return button;
        }

        /// <summary>
        /// Runs when the ViewModel setter assigns BindingContext, first in the constructor. Every
        /// later assignment runs SetupSubscriptions again, adding a further set to
        /// compositeDisposable.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            catalogList.ItemsSource = ViewModel?.ListItemSource;

            recommList.ItemsSource = ViewModel?.RecListItemSource;

            // The page's selector, with its learning-object and job-aid templates.
            catalogList.ItemTemplate = (DataTemplate)Resources["LearnerPageDataTemplateSelector"];
            catalogList.HasUnevenRows = true;

            // Unlike the neighbouring lines, this dereferences ViewModel without a null
            // check, so a null view model throws here.
            catalogTile.FlowColumnCount = ViewModel.TileColCount;
            catalogTile.FlowItemsSource = ViewModel?.ListItemSource;

            recommTile.FlowColumnCount = ViewModel.TileColCount;
            recommTile.FlowItemsSource = ViewModel?.RecListItemSource;
            // Restores the last list/grid choice. A stored TILE passes the GridView button as
            // sender, and any other value passes ListView, as if the user had tapped it.
            if (ViewModel.PreviousButtonType == CatalogType.TILE)
                OnViewTypeClicked(GridView, null);
            else
                OnViewTypeClicked(ListView, null);

            // Runs after the view type is chosen, so the autoscroll subscribers check the
            // visibility that OnViewTypeClicked has just set.
            SetupSubscriptions();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // AppearingCommand is skipped for a null view model, but ResetFilterState on the next
            // line has no such check.
            ViewModel?.AppearingCommand.Execute(null);
            ViewModel.ResetFilterState();

            if (ViewModel != null && ViewModel.IndexToAutoScroll > 0 && ViewModel.IndexToAutoScroll < ViewModel.ListItemSource.Count)
            {
                // Scrolls whichever catalog view is currently shown, so OnViewTypeClicked must
                // already have set visibility. A list that has shrunk below the index is not
                // scrolled.
                if (this.catalogList.IsVisible)
                {
                    this.catalogList.ScrollTo(ViewModel.ListItemSource[ViewModel.IndexToAutoScroll],
                                              ScrollToPosition.MakeVisible,
                                              false);
                }
                else
                {
                    this.catalogTile.ScrollTo(ViewModel.ListItemSource[ViewModel.IndexToAutoScroll],
                                              ScrollToPosition.MakeVisible,
                                              false);
                }
            }

            // The same bounds rule as the catalogue block applies, using the recommendation index
            // and its own list/tile pair.
            if (ViewModel != null && ViewModel.IndexToAutoScrollRecommendation > 0 && ViewModel.IndexToAutoScrollRecommendation < ViewModel.RecListItemSource.Count)
            {
                if (this.recommList.IsVisible)
                {
                    this.recommList.ScrollTo(ViewModel.RecListItemSource[ViewModel.IndexToAutoScrollRecommendation],
                                             ScrollToPosition.MakeVisible,
                                             false);
                }
                else
                {
                    this.recommTile.ScrollTo(ViewModel.RecListItemSource[ViewModel.IndexToAutoScrollRecommendation],
                                             ScrollToPosition.MakeVisible,
                                             false);
                }
            }
        }

        /// <summary>
        /// Saves which tab was active for the next visit. On every platform other than iOS the
        /// scroll index is reset to -1, which the checks in OnAppearing and HandleAutoScroll skip.
        /// iOS keeps the index, so the page scrolls back on return.
        /// </summary>
        protected override void OnDisappearing()
        {
            if (ViewModel != null)
                ViewModel.PreviousSelectedTabType = ViewModel.IsCatalogTabActive;

            if (ViewModel != null && !Device.RuntimePlatform.Equals(Device.iOS, StringComparison.InvariantCultureIgnoreCase))
                ViewModel.IndexToAutoScroll = -1;

            base.OnDisappearing();
        }

        /// <summary>
        /// Registers the list update before the autoscroll subscriber, so the source is assigned
        /// first. The autoscroll is queued on the main thread scheduler in any case.
        /// </summary>
        private void SetupSubscriptions()
        {
            compositeDisposable.Add(HandleOrientationChanged());
            compositeDisposable.Add(HandleLOListUpdate());
            compositeDisposable.Add(HandleAutoScroll());
            compositeDisposable.Add(HandleRecListUpdate());
            compositeDisposable.Add(HandleRecAutoScroll());
            compositeDisposable.Add(HandleRefreshList());
            compositeDisposable.Add(HandleRefreshRecList());
            compositeDisposable.Add(HandleRefreshTile());
            compositeDisposable.Add(HandleRefreshRecTile());
            compositeDisposable.Add(HandleScrollToEnd());
            compositeDisposable.Add(HandleRecoScrollToEnd());
        }

        /// <summary>
        /// Wires the switch buttons and state views directly to view-model properties instead of
        /// path bindings, and collects each subscription in compositeDisposable.
        /// </summary>
        private void AttachBinding()
        {
            this.WhenAnyValue(x => x.ViewModel.ShowClassicLayout)
                .WhereNotNull()
                .Subscribe(x => this.parent.IsVisible = x)
                .DisposeWith(this.compositeDisposable);

            this.WhenAnyValue(x => x.ViewModel.ShowImmersiveLayout)
                .WhereNotNull()
                .Subscribe(x => this.OnlyCatalog.IsVisible = x)
                .DisposeWith(this.compositeDisposable);

            this.WhenAnyValue(x => x.ViewModel.ShowingLO)
                .WhereNotNull()
                .Subscribe(x => this.showingLearningObjects.Text = x)
                .DisposeWith(this.compositeDisposable);

            // Only true values pass, so this subscription can show the filter button but never
            // hides it.
            this.WhenAnyValue(x => x.ViewModel.FilterBarVisible)
                .Where(x => x)
                .Subscribe(x => filterButton.IsVisible = x)
                .DisposeWith(this.compositeDisposable);

            // These two values are read once here and do not follow later changes in the view
            // model.
            this.LineView.IsVisible = ViewModel.CatalogBarVisible;
            this.whitePanel.IsVisible = this.CatalogTab1.IsVisible = ViewModel.ShowImmersiveLayout;

            this.WhenAnyValue(x => x.ViewModel.ListViewVisible)
                .Subscribe(t =>
                {
                    this.catalogList.IsVisible = t;
                    this.list.IsVisible = t;
                    this.list2.IsVisible = t;
                }).DisposeWith(this.compositeDisposable);

            this.catalogTile.Scrolled += OnTileViewScrolled;
            this.catalogList.Scrolled += OnListViewScrolled;
            this.recommList.Scrolled += OnRecoScrolled;

            this.WhenAnyValue(x => x.ViewModel.ListViewVisible)
                .Subscribe(t =>
                {
                    this.catalogTile.IsVisible = !t;
                    this.list.IsVisible = !t;
                    this.list2.IsVisible = !t;
                }).DisposeWith(this.compositeDisposable);

            this.WhenAnyValue(x => x.ViewModel.RecListViewVisible)
                .Subscribe(t =>
                {
                    this.recommList.IsVisible = t;
                    this.recoList.IsVisible = t;
                    this.recoList2.IsVisible = t;
                }).DisposeWith(this.compositeDisposable);

            this.recommTile.Scrolled += OnRecoTileScrolled;

            this.WhenAnyValue(x => x.ViewModel.RecListViewVisible)
                .Subscribe(t =>
                {
                    this.recommTile.IsVisible = !t;
                    this.recoList.IsVisible = !t;
                    this.recoList2.IsVisible = !t;
                }).DisposeWith(this.compositeDisposable);

            // Setting BindingContext directly pins the button to the view model current at this
            // moment. A later page context change does not reach it.
            this.gridclick.SetBinding(Button.CommandProperty, "GridClickCommand");
            this.gridclick.BindingContext = ViewModel;

            this.gridclick1.SetBinding(Button.CommandProperty, "GridClickCommand");
            this.gridclick1.BindingContext = ViewModel;

            this.listclick.SetBinding(Button.CommandProperty, "ListClickCommand");
            this.listclick.BindingContext = ViewModel;

            this.listclick1.SetBinding(Button.CommandProperty, "ListClickCommand");
            this.listclick1.BindingContext = ViewModel;

            this.filterButton.SetBinding(Button.CommandProperty, "FilterCommand");
            this.filterButton.BindingContext = ViewModel;

            this.WhenAnyValue(x => x.ViewModel.BlankStateMessage)
                .Where(x => x != null)
                .Subscribe(txt => blankLabel.Text = txt)
                .DisposeWith(this.compositeDisposable);
        }

        /// <summary>
        /// Any sender other than the ListView button takes the grid branch, including GridView and
        /// null. The chosen mode's icon keeps the _grey image, and the other button switches to its
        /// _grey1 variant.
        /// </summary>
        void OnViewTypeClicked(object sender, EventArgs args)
        {
            if (ListView == sender)
            {
                list.IsVisible = true;
                checklist.IsVisible = false;
                grid.IsVisible = false;
                checkgrid.IsVisible = true;

                ListView.Image = "list_grey.png";
                GridView.Image = "grid_grey1.png";

                whitePanel.Style = (Style)Resources["whitePanelStyle"];
                ((VisualElement)LineView).Style = (Style)Resources["lineViewStyle"];
                bottomPanel.Style = (Style)Resources["bottomPanelStyle"];
                catalogTitle.Style = (Style)Resources["catalogTitleStyle"];

                // Records the mode in the view model as well as switching visibility here.
                // OnBindingContextChanged reads it back through PreviousButtonType.
                ViewModel.SetCatalogType(CatalogType.LIST);

                catalogTile.IsVisible = false;
                catalogList.IsVisible = true;

                // Each click adds a new items-source subscription, and earlier ones remain in
                // compositeDisposable.
                compositeDisposable.Add(HandleLOListUpdate());
            }
            else
            {
                list.IsVisible = false;
                checklist.IsVisible = true;
                grid.IsVisible = true;
                checkgrid.IsVisible = false;

                ListView.Image = "list_grey1.png";
                GridView.Image = "grid_grey.png";

                whitePanel.Style = (Style)Resources["whitePanelStyle1"];
                ((VisualElement)LineView).Style = (Style)Resources["lineViewStyle1"];
                bottomPanel.Style = (Style)Resources["bottomPanelStyle1"];
                catalogTitle.Style = (Style)Resources["catalogTitleStyle1"];

                ViewModel.SetCatalogType(CatalogType.TILE);

                catalogList.IsVisible = false;
                catalogTile.IsVisible = true;

                compositeDisposable.Add(HandleTileUpdate());
            }
        }

        /// <summary>
        /// Like OnViewTypeClicked, only a reference equal to CatalogTab counts as the catalogue
        /// tab, and anything else selects the recommendation styles.
        /// </summary>
        void OnTabSelected(object sender, EventArgs args)
        {
            if (sender == CatalogTab)
            {
                this.CatalogTab.Style = (Style)Resources["leftStyle"];
                this.RecommendationTab.Style = (Style)Resources["rightDefaultStyle"];
            }
            else
            {
                this.CatalogTab.Style = (Style)Resources["leftDefaultStyle"];
                this.RecommendationTab.Style = (Style)Resources["rightStyle"];
            }
        }

		/// <summary>
		/// Sets up the classic layout. The event is tracked once here and again on every
		/// activation. iOS phones get the safe-area inset. ListView is hidden and GridView shown
		/// before ListGridView derives ShowClassicLayout from that visibility.
		/// </summary>
		private void InitLayoutToggle()
		{
			Analytics.TrackEvent("Catalog");

			if (Device.RuntimePlatform == Device.iOS && Device.Idiom == TargetIdiom.Phone)
			{
				Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);
			}

			this.Loading.IsVisible = false;
			this.catalogList.HasUnevenRows = true;
			catalogList.SeparatorColor = Color.Transparent;
			recommList.SeparatorColor = Color.Transparent;
			catalogList.VerticalScrollBarVisibility = ScrollBarVisibility.Never;
			recommList.VerticalScrollBarVisibility = ScrollBarVisibility.Never;

			this.ListView.IsVisible = false;
			this.GridView.IsVisible = true;
			ListGridView();
			this.WhenActivated(d =>
			{
				Analytics.TrackEvent("Catalog");
				this.OneWayBind(ViewModel, x => x.ShowClassicLayout, x => x.catalogList.IsVisible).DisposeWith(d);
				// The casts rely on the recogniser that AddTapCommand added being at index 0.
				// Adding another recogniser before it would break them.
				this.OneWayBind(ViewModel, x => x.SwitchToCatalogTabWithoutNetworkCall, x => ((TapGestureRecognizer)x.CatalogTab.GestureRecognizers[0]).Command).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.SwitchToRecommendationTabWithoutNetworkCall, x => ((TapGestureRecognizer)x.RecommendationTab.GestureRecognizers[0]).Command).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.CatalogBarVisible, x => x.parent.IsVisible).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.CatalogBarVisible, x => x.OnlyCatalog.IsVisible).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.ShowImmersiveLayout, x => x.filterButton.IsVisible).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.ShowingLO, x => x.ListView.Text).DisposeWith(d);
				// Index 0 here is the bare recogniser InitializeComponent added to the image
				// button, which receives CatalogFilterCommand.
				this.OneWayBind(ViewModel, x => x.CatalogFilterCommand, x => ((TapGestureRecognizer)x.filterButton.GestureRecognizers[0]).Command).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.FilterBarVisible, x => x.filterButton.IsVisible).DisposeWith(d);
				this.BindCommand(ViewModel, x => x.FilterCommand, x => x.filterButton).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.CatalogBarVisible, x => x.CatalogTab1.IsVisible).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.ListItemSource, x => x.catalogList.ItemsSource).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.LoSelectedItem, x => x.catalogList.SelectedItem).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.RefreshCommand, x => x.catalogList.RefreshCommand).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.IsRefreshing, x => x.catalogList.IsRefreshing).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.ListViewVisible, x => x.catalogList.IsVisible).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.FetchMoreData, x => x.catalogList.LoadMoreCommand).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.ListViewVisible, x => x.catalogTile.IsVisible).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.TileColCount, x => x.catalogTile.ColumnCount).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.ListItemSource, x => x.catalogTile.FlowItemsSource).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.RefreshCommand, x => x.catalogTile.RefreshCommand).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.IsRefreshing, x => x.catalogTile.CatalogRefreshing).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.ItemTappedCommand, x => x.catalogTile.FlowItemTappedCommand).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.FetchMoreTiles, x => x.catalogTile.LoadMoreCommand).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.CatalogBarVisible, x => x.parent.IsVisible).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.ListViewVisible, x => x.recommList.IsVisible).DisposeWith(d);
				this.OneWayBind(ViewModel, x => x.RecListItemSource, x => x.recommList.ItemsSource).DisposeWith(d);

				// This handler is attached inside the activation block, so each activation
				// attaches it again. Every non-null selection resets the view model's
				// LoSelectedItem to null.
				this.catalogList.ItemSelected += (s, e) =>
				{
					ListView lst = s as ListView;
					if (lst != null && lst.SelectedItem != null) ViewModel.LoSelectedItem = null;
				};
				
				// ReactiveCommand execution only runs when subscribed, so the Subscribe call is
				// what actually starts ItemTappedCommand.
				this.catalogList.BackRefreshCommand = ReactiveCommand.Create<Model.LearningObject>((item) =>
				{
					ViewModel.ItemTappedCommand.Execute(item).Subscribe();
				});
				
				this.recommList.ItemSelected += (s, e) =>
				{
					ListView lst = s as ListView;
					if (lst != null && lst.SelectedItem != null) ViewModel.LoSelectedItem = null;
				};
				
				// A tapped recommendation is opened through ItemTappedCommand using its LO. A
				// recommendation without an LO passes null to the command.
				this.recommTile.FlowItemTappedCommand = ReactiveCommand.Create<Model.Recommendation>((item) =>
				{
					ViewModel.ItemTappedCommand.Execute(item.LO).Subscribe();
				});
			});
		}

		public static readonly BindableProperty ViewModelProperty = BindableProperty.Create("ViewModel", typeof(CatalogPageViewModel), typeof(CatalogPage), null, BindingMode.OneWay);


		private void GridViewClicked(object sender, EventArgs e)
		{	
			this.ListView.IsVisible = true;
			this.GridView.IsVisible = false;
			ListGridView();
		}

		private void ListViewClicked(object sender, EventArgs e)
		{	
			this.ListView.IsVisible = false;
			this.GridView.IsVisible = true;
			ListGridView();
		}

		/// <summary>
		/// With the ListView button visible, ShowClassicLayout becomes false. With it hidden, as
		/// InitLayoutToggle leaves it, the layout becomes classic.
		/// </summary>
		private void ListGridView()
		{
			if(this.ListView.IsVisible)
			{
				this.ViewModel.ShowClassicLayout = false;
			}
			else
			{
				this.ViewModel.ShowClassicLayout = true;
			}
		}

		/// <summary>
		/// The helpers below share one pattern: Source returns its argument unchanged, and Get
		/// returns (value, true) for a non-null view model or the default tuple, such as (null,
		/// false) or (0, false), for null. Set does nothing for a null view model.
		/// </summary>
		private static object RecSelectedItemSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		private static (Recommendation Value, bool IsNotNull) GetRecSelectedItem(CatalogPageViewModel a)
		{
			CatalogPageViewModel obj = a;
			return (obj != null) ? ((obj.RecSelectedItem), true) : default((Recommendation Value, bool IsNotNull));
		}

		private static void SetRecSelectedItem(CatalogPageViewModel a, Recommendation value)
		{
			CatalogPageViewModel obj = a;
			if (obj != null)
			{
				obj.RecSelectedItem = value;
			}
		}

		private static object RefreshCommandSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		/// <summary>
		/// The Refresh and TileRefresh helpers read and write the same RefreshCommand property, and
		/// the IsRefreshing and TileIsRefreshing getters read the same flag.
		/// </summary>
		private static (ReactiveCommand<Unit, Unit> Value, bool IsNotNull) GetRefreshCommand(CatalogPageViewModel a)
		{
			CatalogPageViewModel obj = a;
			return (obj != null) ? ((obj.RefreshCommand), true) : default((ReactiveCommand<Unit, Unit> Value, bool IsNotNull));
		}

		private static void SetRefreshCommand(CatalogPageViewModel a, ReactiveCommand<Unit, Unit> value)
		{
			CatalogPageViewModel obj = a;
			if (obj != null)
			{
				obj.RefreshCommand = value;
			}
		}

		private static object IsRefreshingSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		private static (bool Value, bool IsNotNull) GetIsRefreshing(CatalogPageViewModel a)
		{
			CatalogPageViewModel obj = a;
			return (obj != null) ? (obj.IsRefreshing, true) : default((bool Value, bool IsNotNull));
		}

		private static object FetchMoreRecoSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		private static (ReactiveCommand<Recommendation, ReactiveList<Recommendation>> Value, bool IsNotNull) GetFetchMoreReco(CatalogPageViewModel a)
		{
			CatalogPageViewModel obj = a;
			return (obj != null) ? ((obj.FetchMoreReco), true) : default((ReactiveCommand<Recommendation, ReactiveList<Recommendation>> Value, bool IsNotNull));
		}

		private static void SetFetchMoreReco(CatalogPageViewModel a, ReactiveCommand<Recommendation, ReactiveList<Recommendation>> value)
		{
			CatalogPageViewModel obj = a;
			if (obj != null)
			{
				obj.FetchMoreReco = value;
			}
		}

		private static object ListViewVisibleSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		private static (bool Value, bool IsNotNull) GetListViewVisible(CatalogPageViewModel a)
		{
			CatalogPageViewModel obj = a;
			return (obj != null) ? (obj.ListViewVisible, true) : default((bool Value, bool IsNotNull));
		}

		private static void SetListViewVisible(CatalogPageViewModel a, bool value)
		{
			CatalogPageViewModel obj = a;
			if (obj != null)
			{
				obj.ListViewVisible = value;
			}
		}

		private static object TileColCountSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		/// <summary>
		/// For a null view model this gives (0, false). A caller that ignores the flag would see a
		/// column count of 0.
		/// </summary>
		private static (int Value, bool IsNotNull) GetTileColCount(CatalogPageViewModel a)
		{
			CatalogPageViewModel obj = a;
			return (obj != null) ? (obj.TileColCount, true) : default((int Value, bool IsNotNull));
		}

		private static object RecListItemSourceSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		private static (ReactiveList<Recommendation> Value, bool IsNotNull) GetRecListItemSource(CatalogPageViewModel a)
		{
			CatalogPageViewModel obj = a;
			return (obj != null) ? ((obj.RecListItemSource), true) : default((ReactiveList<Recommendation> Value, bool IsNotNull));
		}

		private static void SetRecListItemSource(CatalogPageViewModel a, ReactiveList<Recommendation> value)
		{
			CatalogPageViewModel obj = a;
			if (obj != null)
			{
				obj.RecListItemSource = value;
			}
		}

		private static object TileRefreshCommandSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		private static (ReactiveCommand<Unit, Unit> Value, bool IsNotNull) GetTileRefreshCommand(CatalogPageViewModel a)
		{
			CatalogPageViewModel obj = a;
			return (obj != null) ? ((obj.RefreshCommand), true) : default((ReactiveCommand<Unit, Unit> Value, bool IsNotNull));
		}

		private static void SetTileRefreshCommand(CatalogPageViewModel a, ReactiveCommand<Unit, Unit> value)
		{
			CatalogPageViewModel obj = a;
			if (obj != null)
			{
				obj.RefreshCommand = value;
			}
		}

		private static object TileIsRefreshingSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		private static (bool Value, bool IsNotNull) GetTileIsRefreshing(CatalogPageViewModel a)
		{
			CatalogPageViewModel obj = a;
			return (obj != null) ? (obj.IsRefreshing, true) : default((bool Value, bool IsNotNull));
		}

		private static object RecItemTappedCommandSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		private static (ReactiveCommand<Recommendation, Unit> Value, bool IsNotNull) GetRecItemTappedCommand(CatalogPageViewModel a)
		{
			CatalogPageViewModel obj = a;
			return (obj != null) ? ((obj.RecItemTappedCommand), true) : default((ReactiveCommand<Recommendation, Unit> Value, bool IsNotNull));
		}

		private static void SetRecItemTappedCommand(CatalogPageViewModel a, ReactiveCommand<Recommendation, Unit> value)
		{
			CatalogPageViewModel obj = a;
			if (obj != null)
			{
				obj.RecItemTappedCommand = value;
			}
		}

		private static object FetchMoreRecoTilesSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		private static (ReactiveCommand<Recommendation, ReactiveList<Recommendation>> Value, bool IsNotNull) GetFetchMoreRecoTiles(CatalogPageViewModel a)
		{
			CatalogPageViewModel obj = a;
			return (obj != null) ? ((obj.FetchMoreRecoTiles), true) : default((ReactiveCommand<Recommendation, ReactiveList<Recommendation>> Value, bool IsNotNull));
		}

		private static void SetFetchMoreRecoTiles(CatalogPageViewModel a, ReactiveCommand<Recommendation, ReactiveList<Recommendation>> value)
		{
			CatalogPageViewModel obj = a;
			if (obj != null)
			{
				obj.FetchMoreRecoTiles = value;
			}
		}

		private static object ViewModelSource(CatalogPageViewModel parm)
		{
			return parm;
		}

		private sealed partial class BindingScope
		{
			internal object[] parentValues;
			internal CatalogPage root;
		}

        /// <summary>
        /// Hides the base ViewModel and stores the value in BindingContext. Assigning it therefore
        /// raises OnBindingContextChanged and feeds every path binding. The getter casts, so a
        /// context of another type throws.
        /// </summary>
        public new CatalogPageViewModel ViewModel
        {
            get { return (CatalogPageViewModel)base.BindingContext; }
            set { base.BindingContext = value; }
        }

        /// <summary>
        /// Builds the job-aid row. The image column sizes to the 40-unit picture, and the rest
        /// splits 1 : 0.2 between name and button. With 300 units left, the name gets 250 and the
        /// button column 50.
        /// </summary>
        private ViewCell CreateCatalogItemCell()
        {
            var cell = new ViewCell();
            // Cell taps go through OnViewCellTapped, which passes only LearningObject items to
            // LoSelectedItem.
            cell.Tapped += OnViewCellTapped;

            var stack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = Color.White
            };

            var grid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.2, GridUnitType.Star) });

            var jobaidImg = new CachedImage
            {
                StyleId = "jobaidImg",
                WidthRequest = 40,
                HeightRequest = 40,
                Aspect = Aspect.AspectFill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 16, 0, 16)
            };
            jobaidImg.SetBinding(CachedImage.SourceProperty, nameof(LearningObject.ImageUrl));
            jobaidImg.SetBinding(VisualElement.BackgroundColorProperty, nameof(LearningObject.TileColor));
            Grid.SetRow(jobaidImg, 0);
            Grid.SetColumn(jobaidImg, 0);
            grid.Children.Add(jobaidImg);

            var nameLabel = new Label
            {
                Style = FindStyle("labelSemibold16"),
                TextColor = Color.FromRgb(50, 50, 50),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(5, 16, 0, 16),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            nameLabel.SetBinding(Label.TextProperty, nameof(LearningObject.Name));
            Grid.SetRow(nameLabel, 0);
            Grid.SetColumn(nameLabel, 1);
            grid.Children.Add(nameLabel);

            var jobAidButton = new Button
            {
                BackgroundColor = Color.Transparent,
                WidthRequest = 40,
                HeightRequest = 40,
                Margin = new Thickness(0, 16, 0, 16),
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            jobAidButton.SetBinding(Button.ImageProperty, nameof(LearningObject.JobAidIcon));
            // The cell's context is the item, so the command is taken from catalogList's
            // BindingContext. The "." parameter passes the item itself to JobAidAddRemove.
            jobAidButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.JobAidAddRemove", source: catalogList));
            jobAidButton.SetBinding(Button.CommandParameterProperty, ".");
            Grid.SetRow(jobAidButton, 0);
            Grid.SetColumn(jobAidButton, 2);
            grid.Children.Add(jobAidButton);

            stack.Children.Add(grid);
            cell.View = stack;
            return cell;
        }

        /// <summary>
        /// Looks in the page's resources, then the application's. A missing key, or a value that is
        /// not a Style, gives null instead of throwing.
        /// </summary>
        private Style FindStyle(string key)
        {
            object value;
            if (Resources != null && Resources.TryGetValue(key, out value))
            {
                return value as Style;
            }
            if (Application.Current != null && Application.Current.Resources != null
                && Application.Current.Resources.TryGetValue(key, out value))
            {
                return value as Style;
            }
            return null;
        }

        /// <summary>
        /// Sets the title and, on activation, binds busy state, the empty message, category titles
        /// and the category selection command. The local catalogue fetch is queued on the main
        /// thread once, at construction, not on each activation.
        /// </summary>
        private void InitCategoryList()
        {
            this.Title = Strings.Catalog;
            this.WhenActivated((CompositeDisposable disposables) =>
            {
                this.Bind(this.ViewModel, v1 => v1.IsBusy, v2 => v2.ActivityIndicator.IsRunning).DisposeWith(disposables);
                this.Bind(this.ViewModel, v1 => v1.IsEmptyTextVisible, v2 => v2.EmptyListLabel.IsVisible).DisposeWith(disposables);
                this.Bind(this.ViewModel, v1 => v1.CatugeryTitles, v2 => v2.FilterCategoryListView.ItemsSource).DisposeWith(disposables);
                this.BindCommand(this.ViewModel, vm => vm.FiltersSelectedCommand, v => v.FilterCategoryListView, nameof(FilterCategoryListView.ItemSelected)).DisposeWith(disposables);
            });
            Device.BeginInvokeOnMainThread(async () => await this.ViewModel.FetchLocalCatalogObjects());

        }

        async void ImageTapped(object sender, System.EventArgs e)
        {
            // The tapped tile is passed on; the command takes the catalog item from its context.
            var selectedObject = sender;
            // Awaiting the command's observable subscribes to it and waits for its last value.
            await this.ViewModel.CatalogItemSelected.Execute(selectedObject);
        }

        /// <summary>
        /// Unlike FindStyle, a key missing from both places throws, because the application
        /// dictionary's indexer is used.
        /// </summary>
        object FindResource(string key)
        {
            if (this.Resources != null && this.Resources.TryGetValue(key, out var value))
                return value;
            return Application.Current.Resources[key];
        }

        /// <summary>
        /// Recommendation tile for recommendList and recommTile. The item is a Recommendation, so
        /// picture and text bind through LO., while the reason strip binds to the recommendation's
        /// own Reason.
        /// </summary>
        View CreateRecommendationTile()
        {
            var tileImage = new ImageGradient
            {
                HeightRequest = 184,
                WidthRequest = 375
            };
            tileImage.SetBinding(CachedImage.SourceProperty, "LO.ImageUrl");
            tileImage.SetBinding(VisualElement.BackgroundColorProperty, "LO.TileColor");
            tileImage.SetValue(CachedImage.AspectProperty, Aspect.AspectFill);
            AbsoluteLayout.SetLayoutFlags(tileImage, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(tileImage, new Rectangle(0, 0, 1, 1));

            var emptyIcon = new CachedImage
            {
                StyleId = "emptyIcon1"
            };
            AbsoluteLayout.SetLayoutFlags(emptyIcon, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(emptyIcon, new Rectangle(0.5, 0.5, 0.5, 0.5));
            emptyIcon.SetBinding(CachedImage.SourceProperty, "LO.EmptyTileIcon");
            // The converter receives the icon view itself as parameter and decides visibility from
            // whether EmptyTileIcon is set.
            emptyIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("LO.EmptyTileIcon",
                converter: (IValueConverter)this.FindResource("IsNotNullConverter"),
                converterParameter: emptyIcon));

            // The horizontal -8 margin cancels tileLayout's 8-unit padding, so the picture reaches
            // the frame's left and right edges.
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
                Style = (Style)this.FindResource("labelRegular16"),
                BackgroundColor = Color.Black,
                Opacity = 0.5,
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                Margin = new Thickness(0, 9, 9, 0)
            };
            effectivenessLabel.SetBinding(Label.TextProperty, new Binding("LO.EffectivenessIndex",
                converter: (IValueConverter)this.FindResource("EffectiveIndexConverter")));
            // Effectiveness is shown or hidden by learning-object type, not by whether an index
            // value exists.
            effectivenessLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("LO.LoType",
                converter: (IValueConverter)this.FindResource("ShouldShowEffectivenessIndex")));

            var nameLabel = new Label
            {
                LineBreakMode = LineBreakMode.WordWrap,
                Style = (Style)this.FindResource("labelRegular16"),
                FontSize = 21,
                TextColor = Color.White
            };
            nameLabel.SetBinding(Label.TextProperty, "LO.Name");

            var typeLabel = new Label
            {
                Style = (Style)this.FindResource("labelRegular16"),
                FontSize = 14,
                TextColor = Color.White,
                Margin = new Thickness(0, 0, 0, 12)
            };
            typeLabel.SetBinding(Label.TextProperty, new Binding("LO.LoType",
                converter: (IValueConverter)this.FindResource("LearningObjTypeConverter")));

            var titleLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.EndAndExpand
            };
            titleLayout.Children.Add(nameLabel);
            titleLayout.Children.Add(typeLabel);

            var overlayLayout = new StackLayout
            {
                Margin = new Thickness(16, 0, 0, 0)
            };
            AbsoluteLayout.SetLayoutFlags(overlayLayout, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(overlayLayout, new Rectangle(0, 0, 1, 1));
            overlayLayout.Children.Add(effectivenessLabel);
            overlayLayout.Children.Add(titleLayout);

            var tileLayout = new AbsoluteLayout
            {
                Padding = new Thickness(8),
                Margin = new Thickness(0, 8)
            };
            tileLayout.Children.Add(imageLayout);
            tileLayout.Children.Add(overlayLayout);

            var reasonLabel = new Label
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                TextColor = Color.FromRgb(137, 137, 137),
                Margin = new Thickness(16, 0)
            };
            reasonLabel.SetBinding(Label.TextProperty, new Binding("Reason",
                converter: (IValueConverter)this.FindResource("LocalisedReason")));

            var reasonLayout = new StackLayout
            {
                BackgroundColor = Color.FromRgb(239, 239, 239),
                HeightRequest = 40,
                WidthRequest = 375
            };
            reasonLayout.Children.Add(reasonLabel);

            var contentLayout = new StackLayout
            {
                Spacing = 0,
                BackgroundColor = Color.White
            };
            contentLayout.Children.Add(tileLayout);
            contentLayout.Children.Add(reasonLayout);

            return new Frame
            {
                BorderColor = Color.FromRgb(177, 177, 177),
                Padding = new Thickness(1),
                CornerRadius = 0,
                Margin = new Thickness(0, 10, 0, 0),
                BackgroundColor = Color.White,
                HasShadow = false,
                Content = contentLayout
            };
        }

        /// <summary>
        /// Wires the recommendation tabs and their search box, and hooks the static reject and
        /// favourite callbacks to this page's view model.
        /// </summary>
        private void InitRecommendationTabs()
        {

            // On the learning-paths tab (index 2) the list is refreshed without the search text.
            // On any other index the new text filters the recommendations.
            SearchBox.TextChanged += (s, e) => {

                if (TabBar.SelectedIndex == 2)
                    ViewModel.RefreshList();
                else
                    ViewModel.RefreshRecommendations(e.NewTextValue);
            };

            this.WhenActivated(disposable =>
            {
                // The first list is set only when recommendations already exist; an empty list
                // waits for the change subscription below. The learning paths follow the view
                // model's list whenever it is set.
                if (ViewModel.Recommendations.Any())
                {
                    RecommendationsView.ItemsSource = ViewModel.Recommendations.Where(rm => rm.Decision == Decision.Accepted || rm.Decision == Decision.Pending);
                }
                this.OneWayBind(ViewModel, vm => vm.LearningPaths, v => v.LearningPathsView.ItemsSource).DisposeWith(disposable);

                // Exactly one list is shown per index, and grouping is on only for
                // recommendations. Every index other than 0 or 1 shows learning paths, including
                // -1 before anything is picked.
                this.WhenAnyValue(x => x.TabBar.SelectedIndex)
                .Subscribe(i =>
                {
                    if (i == 0)
                    {
                        FavoritesView.IsVisible = true;
                        RecommendationsView.IsVisible = false;
                        LearningPathsView.IsVisible = false;
                        RecommendationsView.IsGroupingEnabled = false;
                    }
                    else if (i == 1)
                    {
                        FavoritesView.IsVisible = false;
                        RecommendationsView.IsVisible = true;
                        LearningPathsView.IsVisible = false;
                        RecommendationsView.IsGroupingEnabled = true;
                    }
                    else
                    {
                        FavoritesView.IsVisible = false;
                        RecommendationsView.IsVisible = false;
                        LearningPathsView.IsVisible = true;
                        RecommendationsView.IsGroupingEnabled = false;
                    }
                })
                .DisposeWith(disposable);

                // Sorting on a bool puts false first, so non-rejected items come before rejected
                // ones. Grouping keeps that order within each type. For [A rejected, B accepted]
                // of one type, the group lists B then A. Unlike the first fill above, rejected
                // items stay in the list.
                this.WhenAnyValue(x => x.ViewModel.Recommendations)
                         .Where(v => v.Any())
                         .Subscribe(_ => {
                             
                             var sorted = from rec in ViewModel.Recommendations
                                          orderby rec.Decision == Decision.Rejected ? true : false
                                          group rec by rec.Type.Name;

                             RecommendationsView.ItemsSource = sorted.ToList();
                          })
                         .DisposeWith(disposable);
            });

            // These callbacks are static, so the last page to run this replaces any earlier page's
            // handlers. Only exceptions thrown synchronously by the call become a toast.
            CatalogRecommendation.RemoveItem = rec =>
                {

                    try
                    {
                        ViewModel.RejectLORecommendation(rec);
                    }
                    catch (Exception)
                    {
                        DependencyService.Get<IPlatformServices>().ShowToast("Could not Reject " + rec.LO.Name);
                    }
                };

            CatalogRecommendation.FavoriteItem = rec =>
                {
                    try
                    {
                        ViewModel.FavoriteLORecommendation(rec);
                    }
                    catch (Exception)
                    {
                        DependencyService.Get<IPlatformServices>().ShowToast("Could not Like " + rec.LO.Name);
                    }
                };
        }

        // Methods
        public static void SetImage(Recommendation rm, System.IO.Stream stream)
        {
            // The stream is read once into memory, and each load gets its own stream over those
            // bytes, so the image shows however often it is loaded.
            var memStream = new System.IO.MemoryStream();
            // Copies from the stream's current position to its end. The caller's stream is left at
            // the end and not disposed.
            stream.CopyTo(memStream);
            ImageSource imageSource = ImageSource.FromStream(() =>
            {
                // Each load calls ToArray, which copies the buffered bytes into a new array.
                return new System.IO.MemoryStream(memStream.ToArray());
            });
            // With a null recommendation or LO, the bytes are still read but nothing is assigned.
            if (rm != null)
            {
                LearningObject lO = rm.LO;
                if (lO != null)
                {
                    lO.Image = imageSource;
                }
            }
        }

    

        /// <summary>
        /// The order matters: InitializeComponent builds the views, then assigning ViewModel raises
        /// OnBindingContextChanged, which uses those views. InitLayoutToggle writes
        /// ShowClassicLayout, so it needs the view model. Start then wires the search and filter
        /// buttons.
        /// </summary>
        public CatalogPage ()
		{
            Logger.Info("Initializing Catalog screen");
            try
            {
                // A failure here is reported to Crashes and logged, then swallowed, and a failure
                // while reporting is swallowed too. Construction continues with whatever views
                // were built.
                InitializeComponent();
            }
            catch (Exception e)
            {
                try
                {
                    Crashes.TrackError(e);
                    Logger.Info("Error creating Catalog screen", e);
                }
                catch (Exception ignore) { }
            }
            ViewModel = new CatalogPageViewModel();
            InitLayoutToggle();
            InitCategoryList();
            InitRecommendationTabs();
            Start();
            this.WhenActivated(disposable =>
            {
                // Set on every activation, not just the first one.
                this.ViewModel.HasLoaded = true;
                this.BindCommand(this.ViewModel, x => x.RefreshCatalog, x => x.RefreshView).DisposeWith(disposable);
                this.Bind(this.ViewModel, x => x.IsBusy, x => x.LoaderView.IsVisible).DisposeWith(disposable);
                // The no-data message shows only when FFlist is set and empty. A null list emits
                // nothing and leaves the message as it was.
                this.WhenAnyValue(x => x.ViewModel.FFlist)
                .Where(x => x != null)
               .Select(x => x.IsEmpty == false)
               .Subscribe(x => LblNoDataMessage.IsVisible = !x).DisposeWith(disposable);

                this.OneWayBind(ViewModel,
                    vm => vm.FFlist,
                    v => v.CatalogTiles.FlowItemsSource).DisposeWith(disposable);
                this.OneWayBind(ViewModel,
                    vm => vm.FiltersList,
                    v => v.GridCollection.ItemsSource).DisposeWith(disposable);
                this.OneWayBind(ViewModel, vm => vm.OpenFilter, v => v.filter.Command);
                // Each filter row shows its name with a colon in column 0, visible only when
                // ShowDropDown is false, beside a selectable view of its SubFilters spanning two
                // columns.
                GridCollection.ItemTemplate = new DataTemplate(() =>
                {
                    SelectableItemsView selectableItemsView = new SelectableItemsView
                    {
                        TextColor = Color.FromHex("#535353"),
                        SelectionColor = Color.FromHex("#0a5fff"),
                        Margin = new Thickness(0, 7),
                        FontSize = 15,
                        PropertyName = "Name"
                    };
                    Grid.SetColumn(selectableItemsView, 1);
                    Grid.SetRow(selectableItemsView, 0);
                    Grid.SetColumnSpan(selectableItemsView, 2);
                    selectableItemsView.SetBinding(SelectableItemsView.ItemsSourceProperty,
                                                    new Binding() { Path = "SubFilters" });
                    Label filterName = new Label
                    {
                        TextColor = Color.FromHex("#535353"),
                        FontSize = 15,
                        LineBreakMode = LineBreakMode.TailTruncation,
                        MaxLines = 1
                    };
                    filterName.SetBinding(Label.TextProperty,
                                                    new Binding() { Path = "Name", StringFormat = "{0}:" });
                    Grid.SetColumn(filterName, 0);
                    filterName.SetBinding(IsVisibleProperty, "ShowDropDown", converter: new BooleanNegation());
                    filterName.Margin = new Thickness(0, 7);
                    return new Grid
                    {
                        Children = { filterName, selectableItemsView },
                        RowSpacing = 0,
                        ColumnSpacing = 0
                    };
                });

                // After a scroll animation ends, the tile scroller moves toward 1.13 times the
                // item size in steps of at most 42. With ItemSize 200 the target is 226. From 240
                // (off by 14) it jumps to 226, from 300 it goes to 258, and from 100 it goes to
                // 142.
                this.CatalogTiles.FinishScrollAnimation.Select(x => this.CatalogTiles)
                   .ObserveOn(RxApp.MainThreadScheduler)
                   .Do(x => Device.BeginInvokeOnMainThread(async () =>
                   {
                       double scrollHeight = 1.13 *  x.ItemsLayoutSource.ItemSize;

                       if (Math.Abs(scrollHeight - this.CatalogTiles.Scroller.ScrollY) < 42)
                           await this.CatalogTiles.Scroller.ScrollToAsync(this.CatalogTiles.Scroller.ScrollX, scrollHeight, false);
                       else
                       {
                           if (this.CatalogTiles.Scroller.ScrollY > scrollHeight)
                               await this.CatalogTiles.Scroller.ScrollToAsync(this.CatalogTiles.Scroller.ScrollX, this.CatalogTiles.Scroller.ScrollY - 42, false);
                           else if (this.CatalogTiles.Scroller.ScrollY < scrollHeight)
                               await this.CatalogTiles.Scroller.ScrollToAsync(this.CatalogTiles.Scroller.ScrollX, this.CatalogTiles.Scroller.ScrollY + 42, false);
                       }

                   })).Subscribe().DisposeWith(disposable);
                // A refresh request resets the tile strip to its first position and moves the
                // scroller to the same target height. The flag is cleared before RefreshCatalog
                // runs, which happens only if the command can execute, so a new request can be
                // raised during the refresh.
                this.WhenAnyValue(v => v.ViewModel.RefreshRequested).Where(x => x == true).Select(x => this.CatalogTiles).Do(x => Device.BeginInvokeOnMainThread(() =>
                {
                    x.FlowScroll(0);
                    double scrollHeight = 1.13 * x.ItemsLayoutSource.ItemSize;

                    // The scroll is started but not awaited, and it is skipped when Scroller is
                    // null.
                    x.Scroller?.ScrollToAsync(x.Scroller.ScrollX, scrollHeight, false);

                    this.ViewModel.RefreshRequested = false;
                    if (((System.Windows.Input.ICommand)this.ViewModel.RefreshCatalog).CanExecute(null))
                        this.ViewModel.RefreshCatalog.Execute(null).Subscribe();
                })).Subscribe().DisposeWith(disposable);
                // Template for each LearningObject tile in CatalogTiles. Type converters choose
                // between a job-aid strip and a skills/completion strip, and between the plain
                // type label and the job-aid detail label.
                CatalogTiles.FlowColumnTemplate = new DataTemplate(() =>
                {
                    // Create content
                    #region Content

                    ImageGradient tileConstraint = new ImageGradient();
                    tileConstraint.HeightRequest = 184;
                    tileConstraint.WidthRequest = 375;
                    tileConstraint.SetBinding(CachedImage.SourceProperty, nameof(LearningObject.ImageUrl));
                    tileConstraint.SetBinding(BackgroundColorProperty, nameof(LearningObject.TileColor));
                    tileConstraint.Aspect = Aspect.AspectFill;
                    AbsoluteLayout.SetLayoutFlags(tileConstraint, AbsoluteLayoutFlags.All);
                    AbsoluteLayout.SetLayoutBounds(tileConstraint, new Rectangle(0, 0, 1, 1));

                    AbsoluteLayout CatalogTileOverlay = new AbsoluteLayout();
                    CatalogTileOverlay.HeightRequest = 184;
                    CatalogTileOverlay.WidthRequest = 375;
                    AbsoluteLayout.SetLayoutFlags(CatalogTileOverlay, AbsoluteLayoutFlags.All);
                    AbsoluteLayout.SetLayoutBounds(CatalogTileOverlay, new Rectangle(0, 0, 1, 1));
                    CatalogTileOverlay.Margin = new Thickness(-8, -16, -8, -16);

                    CatalogTileOverlay.Children.Add(tileConstraint);

                    CachedImage emptyIcon = new CachedImage();
                    AbsoluteLayout.SetLayoutFlags(emptyIcon, AbsoluteLayoutFlags.All);
                    AbsoluteLayout.SetLayoutBounds(emptyIcon, new Rectangle(0.5, 0.5, .5, .5));
                    emptyIcon.StyleId = "emptyIcon";
                    emptyIcon.SetBinding(CachedImage.SourceProperty, nameof(LearningObject.EmptyTileIcon));
                    emptyIcon.SetBinding(CachedImage.IsVisibleProperty, new Binding(nameof(LearningObject.EmptyTileIcon), converter: Application.Current.Resources["IsNotNullConverter"] as IValueConverter, converterParameter: emptyIcon));
                    CatalogTileOverlay.Children.Add(emptyIcon);

                    AbsoluteLayout CatalogTileLayout = new AbsoluteLayout();
                    CatalogTileLayout.Margin = new Thickness(0, 8);
                    // Phones get an 8-unit padding on every side. Tablets get 16 horizontally and
                    // 8 vertically.
                    CatalogTileLayout.Padding = new OnIdiom<Thickness> { Phone = new Thickness(8), Tablet = new Thickness(16, 8, 16, 8) };
                    CatalogTileLayout.Children.Add(CatalogTileOverlay);
                    #endregion
                    StackLayout rightCatalogTileBox = new StackLayout();
                    AbsoluteLayout.SetLayoutFlags(rightCatalogTileBox, AbsoluteLayoutFlags.All);
                    AbsoluteLayout.SetLayoutBounds(rightCatalogTileBox, new Rectangle(0, 0, 1, 1));
                    rightCatalogTileBox.Margin = new Thickness(16, 0, 0, 0);
                    #region Label Section
                    Label starsEarned = new Label();
                    starsEarned.Style = Application.Current.Resources["labelRegular16"] as Style;
                    starsEarned.SetBinding(Label.TextProperty, nameof(LearningObject.EffectivenessIndex), converter: Application.Current.Resources["EffectiveIndexConverter"] as IValueConverter);
                    starsEarned.XAlign = TextAlignment.Center;
                    starsEarned.YAlign = TextAlignment.Center;
                    starsEarned.HeightRequest = 24;
                    starsEarned.WidthRequest = 32;
                    starsEarned.BackgroundColor = new Color(0, 0, 0, 1);
                    starsEarned.Opacity = 0.5;
                    starsEarned.TextColor = new Color(1, 1, 1, 1);
                    starsEarned.HorizontalOptions = LayoutOptions.EndAndExpand;
                    starsEarned.VerticalOptions = LayoutOptions.StartAndExpand;
                    starsEarned.Margin = new Thickness(0, 9, 9, 0);
                    starsEarned.SetBinding(Label.IsVisibleProperty, nameof(LearningObject.LoType), converter: Application.Current.Resources["ShouldShowEffectivenessIndex"] as IValueConverter);
                    rightCatalogTileBox.Children.Add(starsEarned);
                    #endregion
                    StackLayout CatalogTileDescriptionDetail = new StackLayout();
                    CatalogTileDescriptionDetail.VerticalOptions = LayoutOptions.EndAndExpand;

                    #region nameLabel
                    Label TileName = new Label();
                    TileName.SetBinding(Label.TextProperty, nameof(LearningObject.Name));
                    TileName.Style = Application.Current.Resources["labelRegular16"] as Style;
                    TileName.FontSize = 21;
                    TileName.TextColor = Color.White;
                    TileName.LineBreakMode = LineBreakMode.TailTruncation;
                    TileName.MaxLines = 4;
                    CatalogTileDescriptionDetail.Children.Add(TileName);
                    #endregion

                    #region typeDetailLabel
                    Label TileTypeLabel = new Label();
                    TileTypeLabel.SetBinding(Label.TextProperty, nameof(LearningObject.LoType), converter: Application.Current.Resources["LearningObjTypeConverter"] as IValueConverter);
                    TileTypeLabel.Style = Application.Current.Resources["labelRegular16"] as Style;
                    TileTypeLabel.FontSize = 14;
                    TileTypeLabel.TextColor = Color.White;
                    TileTypeLabel.Margin = new Thickness(0, 0, 0, 12);
                    TileTypeLabel.SetBinding(Label.IsVisibleProperty, nameof(LearningObject.LoType), converter: Application.Current.Resources["IsNotJobAid"] as IValueConverter);
                    CatalogTileDescriptionDetail.Children.Add(TileTypeLabel);
                    #endregion

                    #region typeDetailLabel
                    Label TileTypeDetailLabel = new Label();
                    // The translated text acts as a format string with JobAidImage as its
                    // argument.
                    TileTypeDetailLabel.SetBinding(Label.TextProperty, nameof(LearningObject.JobAidImage), stringFormat: (string)((IMarkupExtension)new TranslateExtension { Text = "JobAidType" }).ProvideValue(null));
                    TileTypeDetailLabel.FontSize = 14;
                    TileTypeDetailLabel.TextColor = Color.White;
                    TileTypeDetailLabel.Margin = new Thickness(0, 0, 0, 12);
                    TileTypeDetailLabel.SetBinding(Label.IsVisibleProperty, nameof(LearningObject.LoType), converter: Application.Current.Resources["IsJobAid"] as IValueConverter);
                    CatalogTileDescriptionDetail.Children.Add(TileTypeDetailLabel);
                    #endregion

                    rightCatalogTileBox.Children.Add(CatalogTileDescriptionDetail);
                    CatalogTileLayout.Children.Add(rightCatalogTileBox);
                    #region JobAidSession
                    // This portion is added in order to add Job Aid Add/Remove Icons.
                    StackLayout JobAidStack = new StackLayout();
                    JobAidStack.HeightRequest = 45;
                    JobAidStack.BackgroundColor = new Color(0.9098039269447327, 0.9098039269447327, 0.9098039269447327, 1);
                    JobAidStack.SetBinding(StackLayout.IsVisibleProperty, nameof(LearningObject.LoType), converter: Application.Current.Resources["IsJobAid"] as IValueConverter);
                    JobAidStack.Orientation = StackOrientation.Horizontal;
                    JobAidStack.Spacing = 0;
                    TapGestureRecognizer jtg = new TapGestureRecognizer();
                    // The command comes from catalogTile's binding context, and "." passes the
                    // tile's own item as the parameter.
                    jtg.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.JobAidAddRemove", source: catalogTile));
                    jtg.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding { Path = "." });
                    JobAidStack.GestureRecognizers.Add(jtg);
                    Image JobAidIcon = new Image();
                    JobAidIcon.SetBinding(Image.SourceProperty, nameof(LearningObject.JobAidIcon));
                    JobAidIcon.HeightRequest = 14;
                    JobAidIcon.WidthRequest = 14;
                    JobAidIcon.Margin = new Thickness(14, 0);
                    JobAidIcon.HorizontalOptions = LayoutOptions.Start;
                    JobAidStack.Children.Add(JobAidIcon);
                    Label JobAidIconLabel = new Label();
                    JobAidIconLabel.SetBinding(Label.TextProperty, nameof(LearningObject.JobAidIcon), converter: Application.Current.Resources["JobAidIconLabel"] as IValueConverter);
                    JobAidIconLabel.VerticalOptions = LayoutOptions.Center;
                    JobAidIconLabel.TextColor = new Color(0.33725491166114807, 0.33725491166114807, 0.33725491166114807, 1);
                    JobAidIconLabel.FontSize = 14;
                    JobAidStack.Children.Add(JobAidIconLabel);
                    #endregion
                    StackLayout CatalogTileOverlayNew = new StackLayout();
                    CatalogTileOverlayNew.BackgroundColor = new Color(0.9372549057006836, 0.9372549057006836, 0.9372549057006836, 1);
                    CatalogTileOverlayNew.HeightRequest = 40;
                    CatalogTileOverlayNew.WidthRequest = 375;
                    CatalogTileOverlayNew.SetBinding(StackLayout.IsVisibleProperty, nameof(LearningObject.LoType), converter: Application.Current.Resources["IsNotJobAid"] as IValueConverter);
                    Label skillLabel = new Label();
                    skillLabel.StyleId = "skillLabel";
                    Label CourseCompletionDetails = new Label();
                    CourseCompletionDetails.VerticalOptions = LayoutOptions.CenterAndExpand;
                    // The skill label and the completion label use opposite IsEnrolled conditions,
                    // so each tile shows exactly one of the two.
                    skillLabel.SetBinding(Label.TextProperty, new Binding(nameof(LearningObject.LearningObjSkills), converter: Application.Current.Resources["SkillName"] as IValueConverter, converterParameter: skillLabel, stringFormat: (string)((IMarkupExtension)new TranslateExtension { Text = "SkillsWithColonAndArg" }).ProvideValue(null)));
                    skillLabel.Margin = new Thickness(16, 0);
                    skillLabel.LineBreakMode = LineBreakMode.TailTruncation;
                    skillLabel.TextColor = new Color(0.5372549295425415, 0.5372549295425415, 0.5372549295425415, 1);
                    skillLabel.SetBinding(Label.IsVisibleProperty, nameof(LearningObject.IsEnrolled), converter: Application.Current.Resources["BooleanNegation"] as IValueConverter);
                    skillLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
                    CatalogTileOverlayNew.Children.Add(skillLabel);
                    CourseCompletionDetails.VerticalOptions = LayoutOptions.CenterAndExpand;
                    CourseCompletionDetails.TextColor = new Color(0.5372549295425415, 0.5372549295425415, 0.5372549295425415, 1);
                    CourseCompletionDetails.Margin = new Thickness(16, 0);
                    CourseCompletionDetails.StyleId = "CourseCompletionDetails";
                    // The "." path hands the whole item to the converter, which builds formatted
                    // text from it.
                    CourseCompletionDetails.SetBinding(Label.FormattedTextProperty, new Binding(".", converter: Application.Current.Resources["TileViewCompletionDetails"] as IValueConverter));
                    CourseCompletionDetails.SetBinding(Label.IsVisibleProperty, nameof(LearningObject.IsEnrolled));
                    CatalogTileOverlayNew.Children.Add(CourseCompletionDetails);
                    StackLayout CatalogTilePanel = new StackLayout();
                    CatalogTilePanel.Spacing = 0;
                    CatalogTilePanel.BackgroundColor = Color.White;
                    CatalogTilePanel.Children.Add(CatalogTileLayout);
                    CatalogTilePanel.Children.Add(JobAidStack);
                    CatalogTilePanel.Children.Add(CatalogTileOverlayNew);
                    Frame CatalogTile = new Frame();
                    CatalogTile.HasShadow = false;
                    CatalogTile.BackgroundColor = Color.White;
                    CatalogTile.CornerRadius = 0;
                    CatalogTile.Margin = new Thickness(0, 10, 0, 0);
                    CatalogTile.BorderColor = new Color(0.6941176652908325, 0.6941176652908325, 0.6941176652908325, 1);
                    CatalogTile.Padding = 1;
                    CatalogTile.Content = CatalogTilePanel;
                    return CatalogTile;
                });

                // DummyCollection shows the same FiltersList as GridCollection, but through the
                // fixed-width row template built below.
                this.OneWayBind(ViewModel, vm => vm.FiltersList, v => v.DummyCollection.ItemsSource).DisposeWith(disposable);
                this.OneWayBind(ViewModel, vm => vm.ShowFilterPanel, v => v.FilterOverlay.IsVisible).DisposeWith(disposable);
                // The Entry's return key and the search button both run PerformSearch from the
                // view model.
                this.OneWayBind(ViewModel,
                             vm => vm.PerformSearch,
                             v => v.txtSearch.ReturnCommand).DisposeWith(disposable);
                this.OneWayBind(ViewModel,
                             vm => vm.PerformSearch,
                             v => v.searchCommand.Command).DisposeWith(disposable);







            });
            // Each filter row uses three fixed columns of 136, 128 and 109 units. Column 1 holds
            // two views in the same cell, and the DropDown flag and its negation make exactly one
            // of them visible.
            DummyCollection.ItemTemplate = new DataTemplate(() =>
            {
                Grid childGrid = new Grid
                {
                    RowSpacing = (double)3,
                    ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = 136 },
                            new ColumnDefinition() {Width=128 },
                            new ColumnDefinition { Width = 109 }
                        },
                    RowDefinitions =
                        {
                            new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) }
                        }
                };
                childGrid.SetBinding(BackgroundColorProperty, nameof(CatalogFilters.BackGroundColor));
                Label filterName = new Label
                {
                    TextColor = Color.FromHex("#535353"),
                    FontSize = 15,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    MaxLines = 1,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                filterName.SetBinding(Label.TextProperty,
                                                new Binding() { Path = nameof(CatalogFilters.DisplayName), StringFormat = "{0}:" });
                childGrid.Children.Add(filterName);

                DataTemplate defaultTemplate = new DataTemplate(() =>
                {
                    Label displayCombo = new Label
                    {
                        TextColor = Color.FromHex("#535353"),
                        FontSize = 15,
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                    };
                    displayCombo.SetBinding(Label.TextProperty, new Binding() { Path = nameof(CatalogFilterValues.Name) });

                    return displayCombo;
                });

                DataTemplate selectableFilters = new DataTemplate(() =>
                {
                    SelectableItemsView itsView = new SelectableItemsView
                    {
                        SelectionMode = "Multiple",
                        TextColor = Color.FromHex("#535353"),
                        SelectionColor = Color.FromHex("#00B5E2"),
                        PropertyName = nameof(CatalogFilterValues.Name),
                        FontSize = 15,
                        VerticalOptions = LayoutOptions.StartAndExpand
                    };

                    itsView.SetBinding(SelectableItemsView.ItemsSourceProperty, new Binding() { Path = nameof(CatalogFilters.Values) });
                    itsView.SetBinding(SelectableItemsView.ItemsSourceProperty, nameof(CatalogFilters.Values));
                    return itsView;
                });

                // Set the template selector with the templates.
                DataTemplateSelector templateSelector = new CodeFilterTemplateSelector
                {
                    DefaultTemplate = defaultTemplate,
                    DropDownFilterTemplate = selectableFilters
                };

                // Create default views.
                var defaultView = defaultTemplate.CreateContent();
                // Content is created once per row from each template. Which one shows is decided
                // by the DropDown bindings on the two ContentViews.
                var dropdownView = selectableFilters.CreateContent();

                // Set the default view binding.
                ContentView cv1 = new ContentView();
                cv1.SetValue(ContentView.ContentProperty, defaultView);
                cv1.SetBinding(IsVisibleProperty, nameof(CatalogFilters.DropDown), converter: new BooleanNegation());
                childGrid.Children.Add(cv1, 1, 0);

                // Set the dropdown view binding.
                ContentView cv2 = new ContentView();
                cv2.SetValue(ContentView.ContentProperty, dropdownView);
                cv2.SetBinding(IsVisibleProperty, nameof(CatalogFilters.DropDown));
                childGrid.Children.Add(cv2, 1, 0);

                Button resetFilter = new Button
                {
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    BackgroundColor = Color.FromHex("#0A5FFF"),
                    BorderColor = Color.Black,
                    BorderWidth = 1,
                    HeightRequest = 31,
                    CornerRadius = 15,
                    Text = Strings.ResetButton,
                    TextColor = Color.White,
                    WidthRequest = 65,
                    Command = ViewModel.RefreshFilters

                };
                resetFilter.SetBinding(IsVisibleProperty, nameof(CatalogFilters.DropDown));
                childGrid.Children.Add(resetFilter, 2, 0);

                return childGrid;
            });
            this.WhenActivated(disposable =>
            {


                // Two-way, so typing updates SearchText and a search text set in the view model
                // fills the box.
                this.Bind(ViewModel, vm => vm.SearchText, v => v.txtSearch.Text).DisposeWith(disposable);

            }
              );
        }

		/// <summary>
		/// Wires the Clicked events of the search and filter buttons to the page's own methods and
		/// adjusts their margins.
		/// </summary>
		private void Start()
        {
            searchCommand.Clicked += (object sender, EventArgs e) =>
            {
                PerformSearch();
            };
            filter.Clicked += (object sender, EventArgs e) =>
            {
                openFilters();
            };
            searchCommand.Margin = new Thickness(0, 5, 0, 0);

            filter.Margin = new Thickness(5, 5, 0, 0);
        }

    

        public void PerformSearch()
        {
            // Checks CanExecute through ICommand and subscribes, because ReactiveCommand work
            // starts only on subscription. When the command cannot execute, nothing happens.
            if (((System.Windows.Input.ICommand)this.ViewModel.RefreshCatalog).CanExecute(null))
                this.ViewModel.RefreshCatalog.Execute(null).Subscribe();
        }


        public void openFilters()
        {
            // Same pattern for OpenFilter: nothing happens unless the command can execute, and
            // Subscribe starts it.
            if (((System.Windows.Input.ICommand)this.ViewModel.OpenFilter).CanExecute(null))
                this.ViewModel.OpenFilter.Execute(null).Subscribe();
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the hardware back press as handled, so it does not pop this
            // page.
            return true;
        }
    }
}
