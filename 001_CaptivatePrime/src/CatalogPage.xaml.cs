using System;
using Plugin.Connectivity;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;
using System.Reactive.Linq;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Model;
using CaptivatePrime.Helpers;
using System.Reactive.Disposables;
using CaptivatePrime.Helpers.Events;
using CaptivatePrime.Messages;
using CaptivatePrime.Resources;
using Microsoft.AppCenter.Crashes;
using DLToolkit.Forms.Controls;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CatalogPage : CustomBrandingPage, IViewFor<CatalogPageViewModel>
    {
        public CatalogPage()
        {
            Logger.Info("Initializing Catalog screen");
            // A failure while building the UI is reported and logged rather than rethrown, so the
            // page can still open with an incomplete layout.
            try
            {
                InitializeComponent();
            }
            catch (Exception e)
            {
                // Reporting is wrapped again so that an error in crash tracking or logging cannot
                // escape the constructor.
                try
                {
                    Crashes.TrackError(e);
                    Logger.Info("Error creating Catalog screen", e);
                }
                catch (Exception ignore) { }
            }
        }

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

            filterButton = new Image
            {
                Source = "filter.png",
                WidthRequest = 20,
                HeightRequest = 20,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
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

            catalogList = new CustomListView(ListViewCachingStrategy.RecycleElement)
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

            catalogTile = new CustomFlowListView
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

            recommList = new CustomListView(ListViewCachingStrategy.RecycleElement)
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

            recommTile = new CustomFlowListView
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
        }

        private static object AppResource(string key)
        {
            // Throws KeyNotFoundException if the key is missing from the application-level
            // resources.
            return Xamarin.Forms.Application.Current.Resources[key];
        }

        private static string Translate(string text)
        {
            // Calls the translate markup extension directly with no service provider, so it has to
            // resolve the text without any XAML context.
            return (string)((IMarkupExtension)new TranslateExtension { Text = text }).ProvideValue(null);
        }

        private static void AddTapCommand(View view, string commandPath)
        {
            var tap = new TapGestureRecognizer();
            // The command is resolved by path against the page's BindingContext, so it stays
            // unbound until a view model is set.
            tap.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
            view.GestureRecognizers.Add(tap);
        }

        /// <summary>
        /// Both list and tile views share the view model's refresh command and refreshing flag, so
        /// a pull on any of them drives the same state.
        /// </summary>
        private static void BindRefresh(Xamarin.Forms.ListView list)
        {
            list.SetBinding(Xamarin.Forms.ListView.RefreshCommandProperty, "RefreshCommand");
            list.SetBinding(Xamarin.Forms.ListView.IsRefreshingProperty, "IsRefreshing");
        }

        /// <summary>
        /// Every ItemAppearing event is passed through the converter and sent to the bound command;
        /// that is how load-more is triggered while scrolling.
        /// </summary>
        private static void AddFetchMoreBehavior(VisualElement view, string commandPath, IValueConverter converter)
        {
            var behavior = new EventToCommandBehavior { Converter = converter };
            behavior.SetValue(EventToCommandBehavior.EventNameProperty, "ItemAppearing");
            behavior.SetBinding(EventToCommandBehavior.CommandProperty, commandPath);
            view.Behaviors.Add(behavior);
        }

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
            // Both layout buttons use one handler, which tells them apart by comparing the sender
            // with ListView.
            button.Clicked += OnViewTypeClicked;
            return button;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Setting this page as the app's root page on every binding-context change replaces
            // the whole navigation stack, so any pages pushed above it are dropped.
            Xamarin.Forms.Application.Current.MainPage = this;
            catalogList.ItemsSource = LearnerViewModel?.ListItemSource;

            recommList.ItemsSource = LearnerViewModel?.RecListItemSource;

            // This replaces the selector assigned in InitializeComponent with a fresh one whose
            // LearningObjectTemplate and JobAidsTemplate are not set here.
            catalogList.ItemTemplate = new LearnerPageDataTemplateSelector();
            catalogList.HasUnevenRows = true;

            // Unlike the neighbouring lines, this dereferences LearnerViewModel without a null
            // check, so a null view model throws here.
            catalogTile.FlowColumnCount = LearnerViewModel.TileColCount;
            catalogTile.FlowItemsSource = LearnerViewModel?.ListItemSource;

            recommTile.FlowColumnCount = LearnerViewModel.TileColCount;
            recommTile.FlowItemsSource = LearnerViewModel?.RecListItemSource;
            // Replays the last layout choice through the click handler so the button images,
            // styles, visibility and catalog type all match the stored PreviousButtonType.
            if (LearnerViewModel.PreviousButtonType == CatalogType.TILE)
                OnViewTypeClicked(GridView, null);
            else
                OnViewTypeClicked(ListView, null);

            // Runs on every binding-context change and adds to the same composite disposable, so
            // repeated changes stack further subscriptions beside the earlier ones.
            SetupSubscriptions();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            LearnerViewModel?.AppearingCommand.Execute(null);
            ViewModel.ResetFilterState();

            // An index of 0 or less means there is no position to restore; -1 is the value written
            // when the page disappears.
            if (LearnerViewModel != null && LearnerViewModel.IndexToAutoScroll > 0)
            {
                // Scrolls whichever catalog view is currently shown, so OnViewTypeClicked must
                // already have set visibility. The index must be below the item count or the
                // indexer throws.
                if (this.catalogList.IsVisible)
                {
                    this.catalogList.ScrollTo(LearnerViewModel.ListItemSource[LearnerViewModel.IndexToAutoScroll],
                                              ScrollToPosition.MakeVisible,
                                              false);
                }
                else
                {
                    this.catalogTile.ScrollTo(LearnerViewModel.ListItemSource[LearnerViewModel.IndexToAutoScroll],
                                              ScrollToPosition.MakeVisible,
                                              false);
                }
            }

            // Same restore for the recommendation tab, using its own index and item source.
            if (LearnerViewModel != null && LearnerViewModel.IndexToAutoScrollRecommendation > 0)
            {
                if (this.recommList.IsVisible)
                {
                    this.recommList.ScrollTo(LearnerViewModel.RecListItemSource[LearnerViewModel.IndexToAutoScrollRecommendation],
                                             ScrollToPosition.MakeVisible,
                                             false);
                }
                else
                {
                    this.recommTile.ScrollTo(LearnerViewModel.RecListItemSource[LearnerViewModel.IndexToAutoScrollRecommendation],
                                             ScrollToPosition.MakeVisible,
                                             false);
                }
            }
        }

        protected override void OnDisappearing()
        {
            // Stores which tab was active so the choice can be restored when the page comes back.
            if (LearnerViewModel != null)
                LearnerViewModel.PreviousSelectedTabType = LearnerViewModel.IsCatalogTabActive;

            // On platforms other than iOS, the catalog scroll position is dropped on leaving, so
            // OnAppearing skips the catalog restore. The recommendation index is left as it is.
            if (LearnerViewModel != null && !Device.RuntimePlatform.Equals(Device.iOS, StringComparison.InvariantCultureIgnoreCase))
                LearnerViewModel.IndexToAutoScroll = -1;

            base.OnDisappearing();
        }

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

            this.WhenAnyValue(x => x.ViewModel.FilterBarVisible)
                .Where(x => x)
                .Subscribe(x => filterButton.IsVisible = x)
                .DisposeWith(this.compositeDisposable);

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

            this.gridclick.SetBinding(Button.CommandProperty, "GridClickCommand");
            this.gridclick.BindingContext = LearnerViewModel;

            this.gridclick1.SetBinding(Button.CommandProperty, "GridClickCommand");
            this.gridclick1.BindingContext = LearnerViewModel;

            this.listclick.SetBinding(Button.CommandProperty, "ListClickCommand");
            this.listclick.BindingContext = LearnerViewModel;

            this.listclick1.SetBinding(Button.CommandProperty, "ListClickCommand");
            this.listclick1.BindingContext = LearnerViewModel;

            this.filterButton.SetBinding(Button.CommandProperty, "FilterCommand");
            this.filterButton.BindingContext = LearnerViewModel;

            this.WhenAnyValue(x => x.ViewModel.BlankStateMessage)
                .Where(x => x != null)
                .Subscribe(txt => blankLabel.Text = txt)
                .DisposeWith(this.compositeDisposable);
        }

        void OnViewTypeClicked(object sender, EventArgs args)
        {
            // Any sender other than the ListView button, including GridView, selects the tile
            // layout.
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

                // Stores the chosen layout on the view model, where PreviousButtonType can later
                // bring it back.
                ViewModel.SetCatalogType(CatalogType.LIST);

                catalogTile.IsVisible = false;
                catalogList.IsVisible = true;

                // Each click adds a further update subscription to the composite disposable
                // without removing the earlier ones.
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

        void OnTabSelected(object sender, EventArgs args)
        {
            // Any sender other than CatalogTab is treated as the recommendation tab.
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
    }
}
