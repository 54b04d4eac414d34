using System;
using System.Linq;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ReactiveUI;
using CaptivatePrime.ViewModels;
using System.Reactive.Linq;
using System.Reactive;
using static CaptivatePrime.CommonMethods;
using CaptivatePrime.PopUp.Pages;
using System.Windows;
using DLToolkit.Forms.Controls;
using FFImageLoading.Forms;
using CaptivatePrime.Model;
using CaptivatePrime.Resources;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CatalogPage : CustomBrandingPage, IViewFor<CatalogPageViewModel>
    {
        public CatalogPage ()
		{
            // The view model receives the previous CatalogChangeInvoked instance, and only then is
            // this page registered in its place. Swapping these two lines would hand the view
            // model this page instead.
            ViewModel = new CatalogPageViewModel(CommonMethods.CatalogChangeInvoked);
            CommonMethods.CatalogChangeInvoked = this;
            InitializeComponent();
            Start();
            this.WhenActivated(disposable =>
            {
                // HasLoaded is set on every activation, before any binding is made, so the view
                // model sees the page as loaded before the first values go to the view.
                this.ViewModel.HasLoaded = true;
                this.BindCommand(this.ViewModel, x => x.RefreshCatalog, x => x.RefreshView).DisposeWith(disposable);
                this.Bind(this.ViewModel, x => x.IsBusy, x => x.LoaderView.IsVisible).DisposeWith(disposable);
                // A null FFlist is skipped rather than shown as empty. The no-data message appears
                // only once a list exists and IsEmpty is true.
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
                // This command binding is not added to the disposable, unlike the other bindings,
                // so it stays attached across deactivations.
                this.BindCommand(ViewModel, vm => vm.OpenFilter, v => v.filter.Command);
                // The item template here is set inside WhenActivated, so each activation builds a
                // new template instance. The same applies to FlowColumnTemplate below.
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
                    selectableItemsView.SetBinding(SelectableItemsView.ItemTemplateProperty,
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
                    // The "Name:" label is shown only while ShowDropDown is false. The selectable
                    // view spans both columns, so when the label is visible it overlaps the first
                    // column.
                    filterName.SetBinding(IsVisibleProperty, "ShowDropDown", converter: new BooleanNegationConverter());
                    filterName.Margin = new Thickness(0, 7);
                    return new Grid
                    {
                        Children = { filterName, selectableItemsView },
                        RowSpacing = 0,
                        ColumnSpacing = 0
                    };
                });

                // The scroll work is queued onto the main thread because it touches the native
                // scroller. The subscription is tied to activation, so deactivating the page stops
                // it from reacting to later scroll signals.
                CommonMethods.FinishScrollAnimationCommand.Select(x => this.CatalogTiles)
                   .ObserveOn(RxApp.MainThreadScheduler)
                   .Do(x => Device.BeginInvokeOnMainThread(async () =>
                   {
                       // The snap target sits 1.13 tile heights down, so with an ItemSize of 200
                       // the list rests at ScrollY 226. This offset is recomputed on every
                       // emission, so it follows any change to the item size.
                       double scrollHeight = 1.13 *  x.ItemsLayoutSource.ItemSize;

                       // Within 42 units of the target the list jumps straight to it. Farther away
                       // it moves only 42 units per signal, up or down toward the target. Each
                       // FinishScrollAnimationCommand emission therefore brings the scroller
                       // closer, and it settles on the target once the gap is under 42.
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
                // This fires only when the view model sets Refresh to true. It scrolls to the top,
                // then moves to the same 1.13 × ItemSize offset that the snap logic uses, so both
                // paths end at one position.
                this.WhenAnyValue(v => v.ViewModel.Refresh).Where(x => x == true).Select(x => this.CatalogTiles).Do(x => Device.BeginInvokeOnMainThread(() =>
                {
                    x.FlowScroll(0);
                    double scrollHeight = 1.13 * x.ItemsLayoutSource.ItemSize;

                    // Scroller can be null before the list has rendered, in which case the scroll
                    // is skipped but the catalog refresh below still runs.
                    x.Scroller?.ScrollToAsync(x.Scroller.ScrollX, scrollHeight, false);

                    // Refresh is cleared before RefreshCatalog runs. Without that, a refresh that
                    // sets the flag again would be filtered away by the true-only Where, or the
                    // handler would run twice for one request.
                    this.ViewModel.Refresh = false;
                    if (this.ViewModel.RefreshCatalog.CanExecute(null))
                        this.ViewModel.RefreshCatalog.Execute(null).Subscribe();
                })).Subscribe().DisposeWith(disposable);
                // Each tile stacks three parts: the image area, a job-aid add/remove strip, and a
                // skills or completion strip. Converters on LoType decide which of the two lower
                // strips is visible. IsJobAid shows the job-aid strip and IsNotJobAid shows the
                // other.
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
                    // The negative margin lets the image overlay reach into the padding of
                    // CatalogTileLayout (8 on phone, 16×8 on tablet), so the image fills to the
                    // tile edges.
                    CatalogTileOverlay.Margin = new Thickness(-8, -16, -8, -16);

                    CatalogTileOverlay.Children.Add(tileConstraint);

                    CachedImage emptyIcon = new CachedImage();
                    AbsoluteLayout.SetLayoutFlags(emptyIcon, AbsoluteLayoutFlags.All);
                    AbsoluteLayout.SetLayoutBounds(emptyIcon, new Rectangle(0.5, 0.5, .5, .5));
                    emptyIcon.StyleId = "emptyIcon";
                    emptyIcon.SetBinding(CachedImage.SourceProperty, nameof(LearningObject.EmptyTileIcon));
                    // emptyIcon is passed as the converter parameter so IsNotNullConverter can act
                    // on the view itself as well as return visibility.
                    emptyIcon.SetBinding(CachedImage.IsVisibleProperty, new Binding(nameof(LearningObject.EmptyTileIcon), converter: Application.Current.Resources["IsNotNullConverter"] as IValueConverter, converterParameter: emptyIcon));
                    CatalogTileOverlay.Children.Add(emptyIcon);

                    AbsoluteLayout CatalogTileLayout = new AbsoluteLayout();
                    CatalogTileLayout.Margin = new Thickness(0, 8);
                    // The padding differs by idiom, and the negative overlay margin above must
                    // stay in step with it.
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
                    // The rating badge is a black box at 50% opacity with white text. Its
                    // visibility depends on LoType through ShouldShowEffectivenessIndex, not on
                    // whether a rating exists.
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
                    // The format string is read once from the translation resource when the
                    // template is built, so it does not follow a language change until the
                    // template is rebuilt.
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
                    // The command comes from the BindingContext of catalogTile, which is the
                    // page-level binding context. The parameter "." is the tile's own
                    // LearningObject, so the handler receives the item that was tapped.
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
                    // skillLabel is passed as the converter parameter. The formatted skills string
                    // is shown only for items that are not enrolled, and enrolled items show
                    // completion details instead. These two labels share the strip through
                    // opposite IsEnrolled bindings.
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
                    // Binding to "." hands the whole LearningObject to TileViewCompletionDetails,
                    // so changes to any one property it reads do not refresh this text on their
                    // own.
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

                // DummyCollection and GridCollection both bind to FiltersList, but each renders it
                // with its own template.
                this.OneWayBind(ViewModel, vm => vm.FiltersList, v => v.DummyCollection.ItemsSource).DisposeWith(disposable);
                this.OneWayBind(ViewModel, vm => vm.ShowFilterPanel, v => v.FilterOverlay.IsVisible).DisposeWith(disposable);
                this.BindCommand(ViewModel,
                             vm => vm.PerformSearch,
                             v => v.txtSearch.ReturnCommand).DisposeWith(disposable);
                this.BindCommand(ViewModel,
                             vm => vm.PerformSearch,
                             v => v.searchCommand.Command).DisposeWith(disposable);







            });
            // This template is set once in the constructor, outside activation, with fixed column
            // widths of 136, 128 and 109 (373 in total).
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

                    itsView.SetBinding(SelectableItemsView.ItemTemplateProperty, new Binding() { Path = nameof(CatalogFilters.Values) });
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
                var defaultView = templateSelector.CreateContent();
                var dropdownView = templateSelector.CreateContent();

                // Set the default view binding.
                ContentView cv1 = new ContentView();
                cv1.SetValue(ContentView.ContentProperty, defaultView);
                cv1.SetBinding(IsVisibleProperty, nameof(CatalogFilters.DropDown), converter: new BooleanNegationConverter());
                // cv1 and cv2 share cell (1,0). The opposite DropDown bindings keep exactly one of
                // them visible.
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
                    Text = CommonMethods.GetString("ResetButton"),
                    TextColor = Color.White,
                    WidthRequest = 65,
                    Command = CommonMethods.RefreshFilters

                };
                // The reset button is shown only for drop-down filters. It calls the shared
                // CommonMethods.RefreshFilters command, not a command on the view model.
                resetFilter.SetBinding(IsVisibleProperty, nameof(CatalogFilters.DropDown), converter: new BooleanConverter());
                childGrid.Children.Add(resetFilter, 2, 0);

                return childGrid;
            });
            this.WhenActivated(disposable =>
            {


                // Search text uses a two-way binding, so edits in the field and changes made by
                // the view model stay in sync.
                this.Bind(ViewModel, vm => vm.SearchText, v => v.txtSearch.Text).DisposeWith(disposable);

            }
              );
        }

		private void Start()
        {
            // These Clicked handlers run the commands directly. searchCommand and filter also have
            // the same commands bound above, so a single tap can execute each command twice.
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

    

        /// <summary>
        /// Search runs RefreshCatalog, which reads the bound SearchText. Nothing happens while the
        /// command cannot execute.
        /// </summary>
        public void PerformSearch()
        {
            if (this.ViewModel.RefreshCatalog.CanExecute(null))
                this.ViewModel.RefreshCatalog.Execute(null).Subscribe();
        }


        public void openFilters()
        {
            if (this.ViewModel.OpenFilter.CanExecute(null))
                this.ViewModel.OpenFilter.Execute(null).Subscribe();
        }

        /// <summary>
        /// Returning true swallows the hardware back button, so this page is never popped by it.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return true;
        }


    }
}
