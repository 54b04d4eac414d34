/*
 * Code-behind for a ReactiveUI dashboard page that shows a catalog list, recommendations, a
 * progress doughnut, badge and skill tiles, and search, sort and filter controls. The constructor
 * creates the view model and sets it as BindingContext. It then builds two list templates in code
 * and registers three WhenActivated blocks (its own, InitCarousel's and InitDownloads') that bind
 * view model properties and commands to XAML-named controls. OnAppearing asks the view model to
 * refresh and puts any open courses, assessments or search panel back into catalog state. Tap
 * handlers turn a URL into a page through URLHelpers.ParseURLandcreatePage, then either push that
 * page or send a "ChangeTab" message through MessagingCenter. Nested converters translate sort and
 * filter enum values to the labels the pickers show, and back.
 */
using ReactiveUI;
using CaptivatePrime.ViewModels;
using Xamarin.Forms;
using System;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Splat;
using Acr.UserDialogs;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Akavache;
using HtmlAgilityPack;
using System.Web;
using ModernHttpClient;
using CaptivatePrime.Resources;
using CaptivatePrime.Utils;
using AppResources = CaptivatePrime.Resources.Strings;
using ResourceFile = CaptivatePrime.Resources.Strings;
using Plugin.DownloadManager;
using Plugin.DownloadManager.Abstractions;
using CaptivatePrime.Model;
using FFImageLoading.Forms;
using FFImageLoading.Transformations;
using System.Reactive;
using System.Reactive.Disposables;
using OxyPlot;
using PanCardView;
using DLToolkit.Forms.Controls;
using Newtonsoft.Json;
using System.Linq;
using Microsoft.AppCenter.Crashes;
using CaptivatePrime.Views;
using Refit;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomeScreen : CustomBrandingPage, IViewFor<HomeScreenViewModel>, IActivatable
    {
        /// <summary>
        /// Backing store for ViewModel, with a null default and OneWay mode, so that ReactiveUI and
        /// XAML can observe changes to the page's view model.
        /// </summary>
        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create("ViewModel", typeof(HomeScreenViewModel), typeof(HomeScreen), null, BindingMode.OneWay);

        public HomeScreenViewModel ViewModel
        {
            get => (HomeScreenViewModel)GetValue(ViewModelProperty);
            // Setting the view model also makes it the BindingContext, so XAML {Binding}
            // expressions and the code-built templates resolve against the same object that the
            // ReactiveUI bindings use.
            set
            {
                SetValue(ViewModelProperty, value);
                // Reads the property back after SetValue, so BindingContext gets exactly the value
                // the bindable property now holds.
                BindingContext = ViewModel;
            }
        }

        /// <summary>
        /// Explicit IViewFor implementation that lets ReactiveUI read and set the view model
        /// without knowing its type; assigning an object that is not a HomeScreenViewModel fails
        /// the cast.
        /// </summary>
        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (HomeScreenViewModel)value;
        }

        #region Constructor

        /// <summary>
        /// With showSkeleton true the view model shows grey placeholders until its first data
        /// arrives.
        /// </summary>
        public HomeScreen(bool showSkeleton = false) : base(enumAppPage.Dashboard)
        {
            // Must run first: every following line uses controls declared in XAML, and those
            // fields stay null until the XAML is loaded.
            InitializeComponent();
            // Created before InitCarousel, whose position handler and bindings read ViewModel.
            ViewModel = new HomeScreenViewModel(showSkeleton);
            InitCarousel();
            InitDownloads();
            // The skill recommendation list and the doughnut legend get item templates built in
            // code, not in XAML.
            immersiveList_SkillReco.ItemTemplate = CreateSkillRecommendationTemplate();
            donutview.ItemTemplate = LoadDataTemplate();
            lblHeader2.IsVisible = false;
            // Shows only the first word of the user's name as the title. For example, " First Last
            // " trims to "First Last", splits on spaces, and yields "First". An empty name gives
            // an empty title.
            Title = Helper.Instance.GetUserName().Trim().Split(' ')[0];

            // ReactiveUI runs this block each time the page is activated; bindings added to the
            // disposable are removed on deactivation and rebuilt on the next activation.
            this.WhenActivated(disposable =>
            {
                this.BindCommand(ViewModel, vm => vm.ViewAllCommand, v => v.ViewAll).DisposeWith(disposable);
                // Puts the page into catalog state on each activation, with the catalog header,
                // its tinted colour and the catalog layout in grid row 0. OnAppearing restores the
                // same state when returning from the courses panel.
                lblHeader1.Text = ResourceFile.Catalog;
                TintedBackgroundLayout.BackgroundColor = Constants.ImmersiveCatalogBackgroundColor;
                Grid.SetRow(loImmersiveCatalog, 0);
                this.BindCommand(ViewModel, vm => vm.ListFilterCommand, v => v.ToggleSearchFilter);
                this.BindCommand(ViewModel, vm => vm.RecommendationButtonCommand, v => v.btnRecommendation);
                this.BindCommand(ViewModel, vm => vm.LearningNavigateCommand, v => v.mylearningV);
                this.BindCommand(ViewModel, vm => vm.ProfileNavigateCommand, v => v.btnProfile);
                this.BindCommand(ViewModel, vm => vm.AssessmentNavigateCommand, v => v.btnAssessment);
                // The catalog list, the skill recommendations and the avatar all take their
                // sources straight from view model properties.
                this.OneWayBind(ViewModel, vm => vm.ImmersiveLos, v => v.ImmersiveList.ItemsSource);
                this.OneWayBind(ViewModel, vm => vm.RecommendedSkills, v => v.SkillRecommendSource.ItemsSource);
                this.OneWayBind(ViewModel, vm => vm.UserPic, v => v.userImage.Source);
                this.OneWayBind(ViewModel, vm => vm.RecommendedSkillModuleUrl, v => v.ModuleView.Source).DisposeWith(disposable);
                this.OneWayBind(ViewModel, vm => vm.CoursesCount, v => v.Course.Text).DisposeWith(disposable);
                this.OneWayBind(ViewModel, vm => vm.AssessmentsCount, v => v.Assessment.Text).DisposeWith(disposable);
                this.OneWayBind(ViewModel, vm => vm.ImmersiveLosCount, v => v.ImmersiveContent.Text).DisposeWith(disposable);
                this.OneWayBind(ViewModel, vm => vm.IsLoading, v => v.lblLoading.IsVisible).DisposeWith(disposable);
                this.OneWayBind(ViewModel, vm => vm.IsLoading, v => v.loadingIndicator.IsRunning).DisposeWith(disposable);

                this.BindCommand(ViewModel, vm => vm.SkillClearCommand, v => v.SkillFilterClearButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, vm => vm.ExpandToggleCommand, v => v.SearchArea).DisposeWith(disposable);
                this.BindCommand(ViewModel, vm => vm.ExpandToggleCommand, v => v.searchFilterButton).DisposeWith(disposable);
                // Fires SearchCommand on the search bar's SearchButtonPressed event, that is, when
                // the user submits the search from the keyboard, rather than on each keystroke.
                this.BindCommand(ViewModel, vm => vm.SearchCommand, v => v.searchbar, nameof(searchbar.SearchButtonPressed)).DisposeWith(disposable);
                this.BindCommand(ViewModel, vm => vm.SortClearCommand, v => v.clearSortButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, vm => vm.FilterClearCommand, v => v.clearFilterButton).DisposeWith(disposable);

                this.OneWayBind(ViewModel, vm => vm.ExpandToggleCommand, v => v.resetSearchButton.Command).DisposeWith(disposable);
                // Two-way: typing updates SearchText, and clearing SearchText in the view model
                // empties the bar.
                this.Bind(ViewModel, vm => vm.SearchText, v => v.searchbar.Text).DisposeWith(disposable);
                // The reset button is shown only while the search bar holds text. A null text
                // makes the comparison false, so the button hides; "abc" has length 3, so the
                // button shows.
                this.WhenAnyValue(x => x.ViewModel.SearchText)
                  .Subscribe(x => resetSearchButton.IsVisible = searchbar.Text?.Length > 0)
                  .DisposeWith(disposable);
                // The clear-sort button is visible whenever the selected sort label differs from
                // the default "all" label held in txtAll.
                this.WhenAnyValue(x => x.ViewModel.SortText)
                  .Subscribe(x => clearSortButton.IsVisible = !cboSort.SelectedItem.Equals(txtAll))
                  .DisposeWith(disposable);
                // Same rule as for sort: the clear-filter button appears only when the type picker
                // is off its default entry.
                this.WhenAnyValue(x => x.ViewModel.FilterText)
                  .Subscribe(x => clearFilterButton.IsVisible = !cboFilter.SelectedItem.Equals(txtAll))
                  .DisposeWith(disposable);
                // Shows the red dot when the filter or sort picker is not on "ALL" or the search
                // bar has text. The check runs again only when FilterText or SortText changes; the
                // search text is read at that moment.
                this.WhenAnyValue(x => x.ViewModel.FilterText, x => x.ViewModel.SortText, (SV, SS) =>
                (!cboFilter.SelectedItem.Equals("ALL") || !cboSort.SelectedItem.Equals("ALL") || searchbar.Text?.Length > 0))
                .Subscribe(x => searchFilterButton_red_dot.IsVisible = x)
                .DisposeWith(disposable);

                // Two-way bind of the sort label list to the picker's items. The picker's selected
                // sort is bound later, after the list is in place.
                this.Bind(ViewModel, vm => vm.SelectedSort, v => v.cboSort.ItemsSource).DisposeWith(disposable);
                // Each time a new sort list arrives, selects its first entry, the default; a null
                // list is left alone.
                this.WhenAnyValue(x => x.ViewModel.SelectedSort)
                .Subscribe(x =>
                {
                    if (cboSort.ItemsSource != null)
                    {
                        cboSort.SelectedItem = cboSort.ItemsSource[0];
                    }
                })
                .DisposeWith(disposable);

                // Same pattern as the sort picker: bind the list, then select its first entry
                // whenever the list changes.
                this.Bind(ViewModel, vm => vm.SelectedFilter, v => v.cboFilter.ItemsSource).DisposeWith(disposable);
                this.WhenAnyValue(x => x.ViewModel.SelectedFilter)
                .Subscribe(x =>
                {
                    if (cboFilter.ItemsSource != null)
                    {
                        cboFilter.SelectedItem = cboFilter.ItemsSource[0];
                    }
                })
                .DisposeWith(disposable);

                this.Bind(ViewModel, vm => vm.SkillFilter, v => v.skillsNameEntry.Text).DisposeWith(disposable);

                // Shows the "reset list" control only while the view model reports an active
                // search term.
                this.OneWayBind(ViewModel, vm => vm.SearchTermVisiblity, v => v.IlToResetList.IsVisible).DisposeWith(disposable);
                // The view model holds a SortBy value while the picker holds a label.
                // SortConverter turns the value into its label for the view, and
                // ReverseSortConverter finds the value whose label matches the picked item.
                this.Bind(ViewModel, vm => vm.SelectedSortBy, v => v.cboSort.SelectedItem, vmToViewConverterOverride: new SortConverter(), viewToVMConverterOverride: new ReverseSortConverter()).DisposeWith(disposable);
                // Same for the type filter: LearningObjectType in the view model, label in the
                // picker, converted each way by the nested filter converters.
                this.Bind(ViewModel, vm => vm.SelectedFilteredBy, v => v.cboFilter.SelectedItem, vmToViewConverterOverride: new FilterConverter(), viewToVMConverterOverride: new ReverseFilterConverter()).DisposeWith(disposable);
                this.Bind(ViewModel, vm => vm.SkillFilter, v => v.skillsNameEntry.Text).DisposeWith(disposable);

            });
        }
        #endregion

        #region Methods
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The view model loads its data (user, badge, skill, counts, first page of the list)
            // on every appearance; the skeleton shows until the first results arrive.
            ViewModel.Refresh();
            // Clears the search text only when neither the catalog background nor the search area
            // is showing. Step 183 hides both, so a search left open is closed on one appearance
            // and its text is cleared on the next.
            if (!TintedBackgroundLayout.IsVisible && !SearchArea.IsVisible)
            {
                resetSearchButton_Clicked(null, null);
            }
            // Returning while the courses panel is open restores catalog state. That means the
            // catalog header and colour, no back button, the back and close buttons hidden, the
            // list in row 0, and a four-column vertical grid layout.
            if (loCourses.IsVisible)
            {
                loCourses.IsVisible = false;
                lblHeader1.Text = ResourceFile.Catalog;
                TintedBackgroundLayout.BackgroundColor = Constants.ImmersiveCatalogBackgroundColor;
                NavigationPage.SetHasBackButton(this, false);
                btnBacktoCatalog.IsVisible = false;
                btnCloseSearch.IsVisible = false;
                Grid.SetRow(loImmersiveCatalog, 0);
                ImmersiveList.ItemsLayout = new GridItemsLayout(4, ItemsLayoutOrientation.Vertical);
            }

            // If the assessments panel is showing, keeps it but refreshes its header, colour and
            // row.
            if(loAssessments.IsVisible)
            {
                lblHeader1.Text = ResourceFile.Assessments;
                TintedBackgroundLayout.BackgroundColor = Constants.AssessmentsBackgroundColor;
                Grid.SetRow(loImmersiveCatalog, 0);
            }

            // Closes the search area and its tinted background on every return to the page.
            if(SearchArea.IsVisible)
            {
                SearchArea.IsVisible = false;
                TintedBackgroundLayout.IsVisible = false;
            }
        }

        /// <summary>
        /// Clears the search; the two-way bind then empties the view model's SearchText, which
        /// hides this button again.
        /// </summary>
        void resetSearchButton_Clicked(object sender, EventArgs e)
        {
            // The sender and event args are not used, which is why OnAppearing can call this with
            // nulls.
            searchbar.Text = string.Empty;
        }

        // The avatar's loading listener: the avatar is dimmed while it loads, and the last one
        // that loaded becomes the picture shown if a later load fails.
        void ImageLoadingStarted(object sender, EventArgs e)
        {
            userImage.Opacity = 0.5;
        }

        void ImageLoadingSuccess(object sender, EventArgs e)
        {
            userImage.ErrorPlaceholder = userImage.Source;
        }

        void ImageLoadingFail(object sender, EventArgs e)
        {
            // Only logs the failure. The error placeholder set by the success handler decides what
            // is shown.
            System.Diagnostics.Debug.WriteLine("Avatar failed to load: " + userImage.Source);
        }

        void ImageLoadingEnd(object sender, EventArgs e)
        {
            userImage.Opacity = 1;
        }

        /// <summary>
        /// Shared by the skill recommendation cells and the doughnut legend cells. It acts only
        /// when the tapped cell's BindingContext is a string and is not one of the two excluded
        /// headline strings.
        /// </summary>
        void OnViewCellTapped(object sender, EventArgs e)
        {
            // Queues the work on the UI thread, because it may go on to navigate through the view
            // model.
            Device.BeginInvokeOnMainThread(async () =>
            {
                string selectedUrl = (sender as ViewCell)?.BindingContext as string;
                if (selectedUrl != null && !selectedUrl.Equals(ResourceFile.JobProfileHeadline) && !selectedUrl.Equals(ResourceFile.LearningPlan))
                {
                    ViewModel.RecommendationButton(selectedUrl);
                }
            });
        }

        void SwipeCardView_OnSkillHeadlineTapped(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Reads the url of the tapped headline card's SkillHeadline. A card with another
                // kind of BindingContext yields null, and then nothing happens.
                string selectedUrl = ((sender as SkillHeadlineCard)?.BindingContext as SkillHeadline)?.url;
                if (selectedUrl != null)
                {
                    // The page is built first, and nothing happens unless it is non-null, even in
                    // the branches that only switch tabs.
                    Page nextpage = await URLHelpers.ParseURLandcreatePage(selectedUrl);
                    if (nextpage != null)
                    {
                        // Some headline urls map to a tab instead of a page, sent as an int
                        // through the "ChangeTab" message: the analytics url gives 1,
                        // "Immersive_AddSkill" gives 3, the job profile headline 2, learning plan
                        // 4 and assessments 5. The built page is discarded in those cases.
                        if (selectedUrl == Constants.MyLearningAnalyticsImmersiveUrlMagicString)
                        {
                            MessagingCenter.Send<HomeScreen, int>(this, "ChangeTab", 1);
                        }
                        else if (selectedUrl.Equals("Immersive_AddSkill"))
                        {
                            MessagingCenter.Send<HomeScreen, int>(this, "ChangeTab", 3);
                        }
                        else if (selectedUrl.Equals(ResourceFile.JobProfileHeadline))
                        {
                            MessagingCenter.Send<HomeScreen, int>(this, "ChangeTab", 2);
                        }
                        else if (selectedUrl.Equals(ResourceFile.Assessments))
                        {
                            MessagingCenter.Send<HomeScreen, int>(this, "ChangeTab", 5);
                        }
                        else if(selectedUrl.Equals(ResourceFile.LearningPlan))
                        {
                            MessagingCenter.Send<HomeScreen, int>(this, "ChangeTab", 4);
                        }
                        else
                        {
                            // Any other url opens its page modally.
                            await Navigation.PushModalAsync(nextpage);
                        }
                    }
                }
            });
        }

        void SwipeCardView_Tapped(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Acts only when the tapped card's BindingContext is a RecommendedSkill.
                if ((sender as SwipeCardView_RecommendedSkill)?.BindingContext is RecommendedSkill)
                {
                    var selectedSkill = (RecommendedSkill)(sender as SwipeCardView_RecommendedSkill).BindingContext;
                    // Looks up the latest incomplete learning object for the skill name. It may be
                    // null, and then Guid.Empty stands in for the activity id.
                    var op = ViewModel.LatestIncompleteLearningObject(selectedSkill.Name);
                    // The cast to object lets ?? combine the object's Id with Guid.Empty. The
                    // skill name is URL-encoded, so "C# Basics" becomes "C%23+Basics" in the query
                    // string.
                    string recurl = Constants.ActivateLORecommendations + Authorize.Instance.getUserID() + "&desiredactivityid=" + ((object)op?.Id ?? Guid.Empty) + "&discardactivityid=0&extraparam=" + HttpUtility.UrlEncode(selectedSkill?.Name) + "&extraurl=LRN_CUR";
                    var nextpage = await URLHelpers.ParseURLandcreatePage(recurl, true);

                    if (nextpage != null)
                    {
                        await Navigation.PushModalAsync(nextpage);
                    }
                }
            });
        }

        void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Shows a Yes/No confirmation with no title. The result is true only when Yes is
                // chosen, and only then does sign-out run.
                var result = await UserDialogs.Instance.ConfirmAsync(ResourceFile.SignoutMessage, null, ResourceFile.Yes, ResourceFile.No);
                if (result)
                {
                    // The app's sign-out revokes the tokens, clears the user's cached data and
                    // returns to the first page.
                    Helper.Instance.Signout();
                }
            });
        }

        void ToolbarItem_BackButton(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Unwinds the navigation stack back to its root page.
                await Navigation.PopToRootAsync();
            });
        }

        void ToolbarItem_SettingsButton(object sender, EventArgs e)
        {
            var path = "settings";
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Settings is reached through the same URL-to-page resolver as the cards, but is
                // pushed onto the navigation stack instead of opened modally.
                var nextpage = await URLHelpers.ParseURLandcreatePage(path);
                if (nextpage != null)
                {
                    await Navigation.PushAsync(nextpage);
                }
            });
        }

        /// <summary>
        /// Builds the recommendation row: a rounded image, the learning object's name, a start
        /// button, and a line of skill names, a dot and the localised reason. The factory runs once
        /// for each cell the list creates.
        /// </summary>
        DataTemplate CreateSkillRecommendationTemplate()
        {
            return new DataTemplate(() =>
            {
                var loImage = new CachedImage
                {
                    WidthRequest = 40,
                    HeightRequest = 40,
                    VerticalOptions = LayoutOptions.Start,
                    Aspect = Aspect.AspectFit,
                    Margin = new Thickness(0, 16, 0, 16)
                };
                // Item paths start with "LO", so each item must expose its learning object under
                // LO, and its reason under Reason.
                loImage.SetBinding(CachedImage.SourceProperty, "LO.ImageUrl");
                loImage.SetBinding(VisualElement.BackgroundColorProperty, "LO.TileColor");
                loImage.Transformations.Add(new CornersTransformation { CornersTransformType = CornerTransformType.AllRounded });

                var loName = new Label
                {
                    LineBreakMode = LineBreakMode.WordWrap,
                    Style = (Style)GetStaticResource("labelSemibold16"),
                    TextColor = Color.FromRgb(55, 55, 55),
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                loName.SetBinding(Label.TextProperty, "LO.Name");

                var recoButton = new Button
                {
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Start,
                    BackgroundColor = Color.FromRgb(65, 131, 207),
                    BorderRadius = 10,
                    HeightRequest = 30
                };
                // The button text, font size and width all come from the item's LO through shared
                // converters, each given the button itself as its parameter.
                recoButton.SetBinding(Button.TextProperty, new Binding("LO", converter: (IValueConverter)GetStaticResource("RecoButtonName"), converterParameter: recoButton));
                // The cell's BindingContext is the item, so the command is bound against the list.
                // Its BindingContext.HomeStartButton path reaches the command on the view model.
                recoButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.HomeStartButton", source: immersiveList_SkillReco));
                // "." passes the whole recommendation item, not just its LO, as the command
                // parameter.
                recoButton.SetBinding(Button.CommandParameterProperty, ".");
                recoButton.SetBinding(Button.FontSizeProperty, new Binding("LO", converter: (IValueConverter)GetStaticResource("ImmersiveButtonFont"), converterParameter: recoButton));
                recoButton.SetBinding(VisualElement.WidthRequestProperty, new Binding("LO", converter: (IValueConverter)GetStaticResource("ImmersiveButtonWidth"), converterParameter: recoButton));

                var recSkillLabel = new Label
                {
                    TextColor = Color.FromRgb(101, 101, 101),
                    FontSize = 14,
                    MaxLines = 2
                };
                recSkillLabel.SetBinding(Label.TextProperty, new Binding("LO.LearningObjSkills", converter: (IValueConverter)GetStaticResource("RecSkillName"), converterParameter: recSkillLabel));

                var recSkillLabelDot = new Label
                {
                    Text = " ·",
                    TextColor = Color.FromRgb(101, 101, 101),
                    FontSize = 14
                };

                var reasonLabel = new Label
                {
                    TextColor = Color.FromRgb(101, 101, 101),
                    FontSize = 14
                };
                reasonLabel.SetBinding(Label.TextProperty, new Binding("Reason", converter: (IValueConverter)GetStaticResource("LocalisedReason")));

                var titleLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Children = { loName, recoButton }
                };

                var skillLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Children = { recSkillLabel, recSkillLabelDot, reasonLabel }
                };

                var detailLayout = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(10, 16, 0, 16),
                    Children = { titleLayout, skillLayout }
                };

                var cell = new ViewCell
                {
                    View = new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        BackgroundColor = Color.White,
                        Margin = new Thickness(16, 0, 16, 0),
                        Children = { loImage, detailLayout }
                    }
                };
                // Taps go to OnViewCellTapped, which acts only when the cell's BindingContext is a
                // string.
                cell.Tapped += OnViewCellTapped;
                return cell;
            });
        }

        /// <summary>
        /// Looks in the page's own resources first, then in the application's. The application
        /// lookup uses the indexer, so a key found in neither place throws KeyNotFoundException.
        /// FindResource, in contrast, returns a default value.
        /// </summary>
        object GetStaticResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
            {
                return value;
            }
            return Application.Current.Resources[key];
        }
        #endregion



        #region Internal Classes

        /// <summary>
        /// The view model's sort order as the sort list's label, and back.
        /// </summary>
        public class SortConverter : IBindingTypeConverter
        {
            /// <summary>
            /// Returns 100 only when converting from SortBy, so ReactiveUI picks this converter
            /// just for that pair and skips it otherwise.
            /// </summary>
            public int GetAffinityForObjects(Type fromType, Type toType)
            {
                return fromType == typeof(HomeScreenViewModel.SortBy) ? 100 : 0;
            }

            public bool TryConvert(object from, Type toType, object conversionHint, out object result)
            {
                // Casts unconditionally and always reports success. The affinity check ensures the
                // value reaching here is a SortBy.
                result = HomeScreenViewModel.SortLabel((HomeScreenViewModel.SortBy)from);
                return true;
            }
        }

        public class ReverseSortConverter : IBindingTypeConverter
        {
            public int GetAffinityForObjects(Type fromType, Type toType)
            {
                // Claims conversions whose target is SortBy, the picker-to-view-model direction.
                return toType == typeof(HomeScreenViewModel.SortBy) ? 100 : 0;
            }

            public bool TryConvert(object from, Type toType, object conversionHint, out object result)
            {
                var sorts = Enum.GetValues(typeof(HomeScreenViewModel.SortBy)).Cast<HomeScreenViewModel.SortBy>();
                // Walks every SortBy value and keeps the first one whose label equals the picked
                // item. If no label matches, the result is default(SortBy), the enum's zero value.
                result = sorts.FirstOrDefault(x => HomeScreenViewModel.SortLabel(x).Equals(from));
                // Reports success for any non-null picked item, even when no label matched.
                return from != null;
            }
        }

        /// <summary>
        /// The view model's learning object type (none for all) as the type list's label, and
        /// back.
        /// </summary>
        public class FilterConverter : IBindingTypeConverter
        {
            public int GetAffinityForObjects(Type fromType, Type toType)
            {
                // Claims only conversions from LearningObjectType, the view-model-to-picker
                // direction.
                return fromType == typeof(LearningObjectType) ? 100 : 0;
            }

            public bool TryConvert(object from, Type toType, object conversionHint, out object result)
            {
                result = HomeScreenViewModel.FilterLabel((LearningObjectType)from);
                return true;
            }
        }

        public class ReverseFilterConverter : IBindingTypeConverter
        {
            public int GetAffinityForObjects(Type fromType, Type toType)
            {
                // Claims conversions whose target is LearningObjectType.
                return toType == typeof(LearningObjectType) ? 100 : 0;
            }

            public bool TryConvert(object from, Type toType, object conversionHint, out object result)
            {
                var types = Enum.GetValues(typeof(LearningObjectType)).Cast<LearningObjectType>();
                // Matches the picked label against each type's label. When nothing matches, the
                // result is LearningObjectType.none, the "all" entry, rather than the enum's zero
                // value.
                result = types.Where(x => HomeScreenViewModel.FilterLabel(x).Equals(from)).DefaultIfEmpty(LearningObjectType.none).First();
                return from != null;
            }
        }

        // Converter class
        public class AvgToAvgBoolConverter : IValueConverter
        {
            /// <summary>
            /// Compares string forms, so a value of 3 matches a parameter of "3".
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Returns true if the value is the same as the parameter
                return value.ToString() == parameter.ToString();
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Checked gives back the parameter. Unchecked returns Binding.DoNothing, so the
                // source keeps its current value.
                return ((bool)value) ? parameter : Binding.DoNothing;
            }
        }
        #endregion

        #region Carousel
        /// <summary>
        /// Sets up the outer carousel with the new-user view first and pendingView second, then
        /// reorders those two whenever pendingView's inner carousel reports a selected position.
        /// </summary>
        private void InitCarousel()
        {
            CarouselView.ItemsSource = new object[]{
                     new NewUserView(),pendingView
            };
            // Tapping the inner carousel moves focus to the achievement button.
            pendingView.CarouselView.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = ReactiveCommand.Create(() => btnAchievement.Focus()),
            });


            // The selected position comes in as an object and is cast to int.
            pendingView.CarouselView.PositionSelected = (obj) =>
            {
                int position = (int)obj;
                // When the new-user empty state is on or there is no user info, the position is
                // shifted by one. A selection of 0 then counts as 1 and takes the new-user branch.
                if ((ViewModel.IsEmptyStateForNewUser || ViewModel.UserObjInfo == null))
                    position += 1;
                
                
                // Position 0 highlights the "completed" label and turns off the new-user empty
                // state. That also hides emptyState and shows the carousel through the bindings
                // below. pendingView then moves to the front.
                if (position == 0)
                {
                    lblCompleted.BackgroundColor = AppColor.WHITE;  
                    lblCompleted.TextColor = AppColor.ONBOARDINGBORDER;  
                    lblNewUser.BackgroundColor = Color.Transparent;  
                    lblNewUser.TextColor = AppColor.ONBOARDINGTEXTLABELCOLOR;               
                    ViewModel.IsEmptyStateForNewUser = false;   
                    CarouselView.ItemsSource = new object[]{
                            pendingView,
                            new NewUserView()
                    };
                }
                else
                {
                    // Any other position highlights the new-user label and puts a fresh
                    // NewUserView in front of pendingView.
                    lblNewUser.BackgroundColor = AppColor.WHITE;  
                    lblNewUser.TextColor = AppColor.ONBOARDINGBORDER;  
                    lblCompleted.BackgroundColor = Color.Transparent;  
                    lblCompleted.TextColor = AppColor.ONBOARDINGTEXTLABELCOLOR;               
                    CarouselView.ItemsSource = new object[]{
                            new NewUserView(),pendingView
                    };

                }
            };
            if (OSAppTheme.Light == Application.Current.RequestedTheme)
            {
                breakOutV.SetDarkMode();
                mylearningV.SetDarkMode();
                pendingView.SetDarkMode();
            }
            
            // Second activation block: greeting, title, points, doughnut, badge and skill tiles,
            // and the carousel's visibility.
            this.WhenActivated(disposable =>
            {
                this.OneWayBind(this.ViewModel, vm => vm.UserObjInfo.PointsEarned, v => v.PointsEarned.Text);
                // Formats the greeting from the first name; it follows the user's Name, which the
                // server's answer fills in after the cached user is shown. The title, the first
                // name that the page was made with, follows it too.
                this.OneWayBind(this.ViewModel, vm => vm.UserObjInfo.Name, v => v.WelcomeLabel.Text, x => String.Format(AppResources.Hi, ViewModel.UserObjInfo?.FirstName)).DisposeWith(disposable);
                // A null Name becomes an empty string, so the title is empty rather than an error.
                this.OneWayBind(this.ViewModel, vm => vm.UserObjInfo.Name, v => v.Title, x => (x ?? "").Trim().Split(' ')[0]).DisposeWith(disposable);
                this.OneWayBind(this.ViewModel, vm => vm.UserObjInfo.PointsEarned, v => v.PointsEarned.Text).DisposeWith(disposable);
                this.OneWayBind(this.ViewModel, vm => vm.ListDoughnut, v => v.donutview.ItemsSource).DisposeWith(disposable);
                // Two-way, so a tapped legend row becomes the view model's DoughnutSelectedItem,
                // and a selection set in code shows in the list.
                this.Bind(this.ViewModel, vm => vm.DoughnutSelectedItem, v => v.donutview.SelectedItem);
                this.OneWayBind(this.ViewModel, vm => vm.IsEmptyStateForPendingList, v => v.pendingView.IsVisible);
                this.OneWayBind(this.ViewModel, vm => vm.IsEmptyStateForNewUser, v => v.emptyState.IsVisible);
                this.OneWayBind(this.ViewModel, vm => vm.BrowseToCatalogCommand, v => v.glBrowseToCatalog.Command);
                // Badge and skill images fall back to BadgeProxyImage when the view model has
                // none.
                this.OneWayBind(this.ViewModel, vm => vm.RecentBadgeImage, v => v.imgBlocker.Source, x => (ImageSource)(x ?? AppResources.BadgeProxyImage)).DisposeWith(disposable);
                this.OneWayBind(this.ViewModel, vm => vm.RecentBadgeImage, v => v.imgBlocker2.Source, x => (ImageSource)(x ?? AppResources.BadgeProxyImage)).DisposeWith(disposable);
                this.OneWayBind(this.ViewModel, vm => vm.RecentBadgeName, v => v.RecentBadgeLabel.Text).DisposeWith(disposable);
                this.OneWayBind(this.ViewModel, vm => vm.BadgeLabel, v => v.BadgeLowLabel.Text).DisposeWith(disposable);
                this.OneWayBind(this.ViewModel, vm => vm.ScrollInProfilePage, v => v.glProfile.Command).DisposeWith(disposable);
                this.OneWayBind(this.ViewModel, vm => vm.ScrollInProfilePage, v => v.glProfile2.Command).DisposeWith(disposable);
                this.OneWayBind(this.ViewModel, vm => vm.IsGridVisible, v => v.grdRecentBadge.IsVisible).DisposeWith(disposable);
                this.OneWayBind(this.ViewModel, vm => vm.ScrollInProfilePage, v => v.gdAchievementTap.Command).DisposeWith(disposable);
                // The carousel is the inverse of the new-user empty state: hidden while that state
                // is on, shown once position 0 turns it off.
                this.OneWayBind(this.ViewModel, vm => vm.IsEmptyStateForNewUser, v => v.CarouselView.IsVisible,x=>!x).DisposeWith(disposable);
                this.OneWayBind(this.ViewModel, vm => vm.RecentSkillImage, v => v.imgSkillBlocker.Source, x => (ImageSource)(x ?? AppResources.BadgeProxyImage)).DisposeWith(disposable);
                this.OneWayBind(this.ViewModel, vm => vm.RecentSkillImage, v => v.imgSkillBlocker2.Source, x => (ImageSource)(x ?? AppResources.BadgeProxyImage)).DisposeWith(disposable);
                this.OneWayBind(this.ViewModel, vm => vm.RecentSkillName, v => v.RecentSkillLabel.Text).DisposeWith(disposable);
                this.OneWayBind(this.ViewModel, vm => vm.SkillLabel, v => v.SkillsLowLabel.Text).DisposeWith(disposable);
                this.OneWayBind(this.ViewModel, vm => vm.ScrollInProfilePage, v => v.gdSkillsTap.Command).DisposeWith(disposable);

            });
        }
        #endregion

        #region public Methods
        /// <summary>
        /// Handles the lbl new user tapped event.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        void lblNewUserTapped(object sender, EventArgs e)
        {
            // Moves the outer carousel to its first item.
            this.CarouselView.Position = 0;
        }

        /// <summary>
        /// Handles the lbl complted tapped event.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        void lblCompltedTapped(object sender, EventArgs e)
        {
            // Moves to the second item only while the carousel is visible, that is, outside the
            // new-user empty state.
            if (this.CarouselView.IsVisible == true)
            {
                this.CarouselView.Position = 1;
            }

        }
        #endregion

        View indicator;

        /// <summary>
        /// The default entry of the sort and type lists.
        /// </summary>
        readonly string txtAll = HomeScreenViewModel.AllLabel;

        IDownloadManager downloadManager;

        /// <summary>
        /// Stores the indicator and the download manager and binds the refresh, open-course and
        /// what's-new buttons. The bindings are disposed with each activation.
        /// </summary>
        private void InitDownloads()
        {
            indicator = indicatorView;

            // The app's download manager (Plugin.DownloadManager).
            downloadManager = CrossDownloadManager.Current;

            this.WhenActivated(disposables =>
            {
                this.BindCommand(this.ViewModel, x => x.GetLearningObjects, x => x.btnRefreshCatalog).DisposeWith(disposables);
                this.BindCommand(this.ViewModel, x => x.OpenCourse, x => x.CourseButton).DisposeWith(disposables);
                this.BindCommand(this.ViewModel, x => x.WhatsNewCommand, x => x.WhatsNewButton).DisposeWith(disposables);
            });
        }

        /// <summary>
        /// Builds one doughnut legend row: a colour image, a value label, a name label, and a grey
        /// bar behind them that shows only while the item's IsFocused is true.
        /// </summary>
        private DataTemplate LoadDataTemplate() =>
              new DataTemplate(() =>
              {
                  var grid = new Grid { Padding = new Thickness(2, 2, 2, 2) };

                  // The star widths are proportional and sum to 1.05. The first column therefore
                  // gets 0.1/1.05, about 9.5% of the row, the second about 24%, and the third
                  // about 67%.
                  grid.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString(".1*") });
                  grid.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString(".25*") });
                  grid.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)new GridLengthTypeConverter().ConvertFromInvariantString(".70*") });


                  var image = new Image { VerticalOptions = LayoutOptions.Center, HeightRequest = 14, WidthRequest = 14, Margin = new Thickness(0, 4, 0, 4) };
                  // The image source comes from the item's Fill property.
                  image.SetBinding(Image.SourceProperty, new Binding("Fill"));
                  grid.Children.Add(image, 0, 0);

                  var valueLabel = new Label { VerticalOptions = LayoutOptions.Center, Style = (Style)Application.Current.Resources["labelRegular16"], TextColor = Color.FromRgb(137, 137, 137), FontSize = (Device.RuntimePlatform == Device.iOS ? 16 : (double)new FontSizeConverter().ConvertFromInvariantString("16")), HorizontalOptions = LayoutOptions.End };
                  grid.Children.Add(valueLabel, 1, 0);

                  var nameLabel = new Label { VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.WordWrap };
                  // The name passes through the app-level NoLabelConverter, which gets the label
                  // itself as its parameter.
                  nameLabel.SetBinding(Label.TextProperty, new Binding("Name", converter: (IValueConverter)Application.Current.Resources["NoLabelConverter"], converterParameter: nameLabel));
                  nameLabel.Style = (Style)Application.Current.Resources["labelRegular16"];
                  nameLabel.TextColor = Color.FromRgb(137, 137, 137);
                  nameLabel.FontSize = (Device.RuntimePlatform == Device.iOS ? 16 : (double)new FontSizeConverter().ConvertFromInvariantString("16"));
                  grid.Children.Add(nameLabel, 2, 0);

                  // A disabled button serves as a grey background bar; it is visible only while
                  // the item's IsFocused is true.
                  var loadBarView = new Button { BackgroundColor = Color.FromRgb(239, 239, 239), IsEnabled = false, HeightRequest = 14 };
                  loadBarView.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsFocused"));

                  var absoluteLayout = new AbsoluteLayout();
                  AbsoluteLayout.SetLayoutFlags(loadBarView, AbsoluteLayoutFlags.All);
                  // With all proportional flags, the bounds (0, 1, 1, 0.9) make the bar full
                  // width, 90% of the height, and anchored to the bottom.
                  AbsoluteLayout.SetLayoutBounds(loadBarView, new Rectangle(0.0, 1.0, 1.0, 0.9));
                  absoluteLayout.Children.Add(loadBarView);
                  // Gives each row an automation id built from its name; a name of "X" gives
                  // "$DoughnutList_X".
                  grid.SetBinding(AutomationBinding.AutomationIdProperty, new Binding(path: "Name", stringFormat: "$DoughnutList_{0}"));
                  AbsoluteLayout.SetLayoutFlags(grid, AbsoluteLayoutFlags.All);
                  AbsoluteLayout.SetLayoutBounds(grid, new Rectangle(0, 0, 1, 1));
                  // The grid fills the whole layout and is added after the bar, so it is drawn on
                  // top of it.
                  absoluteLayout.Children.Add(grid);

                  var viewCell = new ViewCell { View = absoluteLayout };
                  // Uses the shared tap handler, which acts only when the row's BindingContext is
                  // a string.
                  viewCell.Tapped += OnViewCellTapped;

                  // Gives the cell its own name scope and registers both labels in it, so that
                  // name lookups within the cell find them. StyleId is set as well when it is
                  // still empty.
                  var nameScope = new Xamarin.Forms.Internals.NameScope();
                  Xamarin.Forms.Internals.NameScope.SetNameScope(viewCell, nameScope);
                  ((Xamarin.Forms.Internals.INameScope)nameScope).RegisterName("valueLabel", valueLabel);
                  if (valueLabel.StyleId == null)
                  {
                      valueLabel.StyleId = "valueLabel";
                  }
                  ((Xamarin.Forms.Internals.INameScope)nameScope).RegisterName("nameLabel", nameLabel);
                  if (nameLabel.StyleId == null)
                  {
                      nameLabel.StyleId = "nameLabel";
                  }

                  return viewCell;
              });

        /// <summary>
        /// Animates the tapped row's view to ten times its size; taps from anything other than a
        /// ViewCell are ignored.
        /// </summary>
        void OnLearningObjectCellTapped(object sender, EventArgs e)
        {
            var vc = sender as ViewCell;
            if (vc != null)
                vc.View.ScaleTo(10);
        }

        /// <summary>
        /// Builds an enrolled learning object row: a cut-corner image, the name with a start
        /// button, a skill and progress line, and a progress bar. Paths refer to the item itself
        /// and to its EnrolledLO.
        /// </summary>
        ViewCell CreateLearningObjectCell()
        {
            var cell = new ViewCell();
            cell.Tapped += OnLearningObjectCellTapped;

            var row = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = Color.White,
                Margin = new Thickness(0, 0, 16, 0)
            };

            var userImage = new CachedImage
            {
                StyleId = "userImage",
                WidthRequest = 40,
                HeightRequest = 40,
                DownsampleToViewSize = true,
                VerticalOptions = LayoutOptions.Start,
                Aspect = Aspect.AspectFit,
                Margin = new Thickness(16, 16, 0, 16)
            };
            userImage.SetBinding(CachedImage.SourceProperty, "ImageUrl");
            userImage.SetBinding(VisualElement.BackgroundColorProperty, "TileColor");
            userImage.Transformations.Add(new CornersTransformation { CornersTransformType = CornerTransformType.AllCut });
            row.Children.Add(userImage);

            var details = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(10, 16, 0, 16),
                VerticalOptions = LayoutOptions.Start
            };

            var header = new StackLayout { Orientation = StackOrientation.Horizontal };

            var nameLabel = new Label
            {
                StyleId = "nameLabel",
                Style = FindResource<Style>("labelSemibold16"),
                TextColor = Color.FromRgb(55, 55, 55),
                LineBreakMode = LineBreakMode.WordWrap,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name",
                converter: FindResource<IValueConverter>("NoLabelConverter"),
                converterParameter: nameLabel));
            header.Children.Add(nameLabel);

            var rvbutton = new Button
            {
                StyleId = "rvbutton",
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Start,
                BackgroundColor = Color.FromRgb(65, 131, 207),
                BorderRadius = 10,
                HeightRequest = 30
            };
            rvbutton.SetBinding(Button.TextProperty, new Binding("EnrolledLO",
                converter: FindResource<IValueConverter>("RVButtonName"),
                converterParameter: rvbutton));
            // As in the recommendation template, the command is bound against immersiveList_RV so
            // the path reaches HomeRVStartButton on the view model. "." passes the whole item as
            // the parameter.
            rvbutton.SetBinding(Button.CommandProperty, new Binding("BindingContext.HomeRVStartButton", source: immersiveList_RV));
            rvbutton.SetBinding(Button.CommandParameterProperty, ".");
            rvbutton.SetBinding(Button.FontSizeProperty, new Binding("EnrolledLO",
                converter: FindResource<IValueConverter>("ImmersiveButtonFont"),
                converterParameter: rvbutton));
            rvbutton.SetBinding(VisualElement.WidthRequestProperty, new Binding("EnrolledLO",
                converter: FindResource<IValueConverter>("ImmersiveButtonWidth"),
                converterParameter: rvbutton));
            header.Children.Add(rvbutton);

            details.Children.Add(header);

            var skillWithProgress = new Label
            {
                StyleId = "skillWithProgress",
                TextColor = Color.FromRgb(101, 101, 101),
                FontSize = 14
            };
            // Binds the whole item, so the converter can build the skill-and-progress text from
            // more than one property.
            skillWithProgress.SetBinding(Label.TextProperty, new Binding(".",
                converter: FindResource<IValueConverter>("LOSkillProgressConverter"),
                converterParameter: skillWithProgress));
            details.Children.Add(skillWithProgress);

            var progressBar = new CustomProgressBar { HorizontalOptions = LayoutOptions.FillAndExpand };
            // The bar's progress is read from EnrolledLO.ProgressBar.
            progressBar.SetBinding(ProgressBar.ProgressProperty, "EnrolledLO.ProgressBar");
            details.Children.Add(progressBar);

            row.Children.Add(details);
            cell.View = row;
            return cell;
        }

        /// <summary>
        /// Looks in the page's resources, then the application's, and returns default(T) (null for
        /// reference types) when neither has the key. A found value of another type makes the cast
        /// throw.
        /// </summary>
        T FindResource<T>(string key)
        {
            object value;
            if (Resources != null && Resources.TryGetValue(key, out value))
                return (T)value;
            if (Application.Current != null && Application.Current.Resources != null
                && Application.Current.Resources.TryGetValue(key, out value))
                return (T)value;
            return default(T);
        }

    }
}
