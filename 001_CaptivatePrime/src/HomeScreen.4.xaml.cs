using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Splat;
using ti = CaptivatePrime.Helpers.TinCanHelper;
using Acr.UserDialogs;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using ReactiveUI;
using CaptivatePrime.ViewModels;
using Akavache;
using CaptivatePrime.Helpers;
using HtmlAgilityPack;
using System.Web;
using ModernHttpClient;
using CaptivatePrime.Resources;
using CaptivatePrime.Model;
using FFImageLoading.Forms;
using FFImageLoading.Transformations;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomeScreen : CustomBrandingPage, IViewFor<HomeScreenViewModel>
    {
        #region Constructor

        public HomeScreen() : base(enumAppPage.Dashboard)
        {
            InitializeComponent();
            // The template is set in code because it needs the page's resources and the list as a
            // binding source.
            immersiveList_SkillReco.ItemTemplate = CreateSkillRecommendationTemplate();
            lblHeader2.IsVisible = false;
            Title = Helpers.Settings.UserProfile?.FirstName;

            this.WhenActivated(disposable =>
            {
                // Bindings with DisposeWith are released on deactivation; the others are not tied
                // to the activation lifetime.
                this.BindCommand(ViewModel, vm => vm.ViewAllCommand, v => v.ViewAll).DisposeWith(disposable);
                lblHeader1.Text = ResourceFile.ImmersiveCatalog;
                TintedBackgroundLayout.BackgroundColor = Constants.ImmersiveCatalogBackgroundColor;
                Grid.SetRow(loImmersiveCatalog, 0);
                this.BindCommand(ViewModel, vm => vm.ListFilterCommand, v => v.ToggleSearchFilter);
                this.BindCommand(ViewModel, vm => vm.RecommendationButtonCommand);
                this.BindCommand(ViewModel, vm => vm.LearningNavigateCommand);
                this.BindCommand(ViewModel, vm => vm.ProfileNavigateCommand);
                this.BindCommand(ViewModel, vm => vm.AssessmentNavigateCommand);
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
                this.BindCommand(ViewModel, vm => vm.SearchCommand, v => v.searchbar, nameof(searchbar.SearchCommand)).DisposeWith(disposable);
                this.BindCommand(ViewModel, vm => vm.SortClearCommand, v => v.clearSortButton).DisposeWith(disposable);
                this.BindCommand(ViewModel, vm => vm.FilterClearCommand, v => v.clearFilterButton).DisposeWith(disposable);

                this.OneWayBind(ViewModel, vm => vm.ExpandToggleCommand, v => v.resetSearchButton.Command).DisposeWith(disposable);
                this.Bind(ViewModel, vm => vm.SearchText, v => v.searchbar.Text).DisposeWith(disposable);
                // Visibility follows the search bar's own text, read when the view model's
                // SearchText changes.
                this.WhenAnyValue(x => x.ViewModel.SearchText)
                  .Subscribe(x => resetSearchButton.IsVisible = searchbar.Text?.Length > 0)
                  .DisposeWith(disposable);
                this.WhenAnyValue(x => x.ViewModel.SortText)
                  .Subscribe(x => clearSortButton.IsVisible = !cboSort.SelectedItem0.Equals((object)txtAll))
                  .DisposeWith(disposable);
                this.WhenAnyValue(x => x.ViewModel.FilterText)
                  .Subscribe(x => clearFilterButton.IsVisible = !cboFilter.SelectedItem0.Equals((object)txtAll))
                  .DisposeWith(disposable);
                // The red dot shows when either combo box is off its default or search text is
                // present; this compares against the literal "ALL" while the clear buttons compare
                // against txtAll.
                this.WhenAnyValue(x => x.ViewModel.FilterText, x => x.ViewModel.SortText, (SV, SS) =>
                (!cboFilter.SelectedItem0.Equals((object)"ALL") || !cboSort.SelectedItem0.Equals((object)"ALL") || searchbar.Text?.Length > 0))
                .Subscribe(x => searchFilterButton_red_dot.IsVisible = x)
                .DisposeWith(disposable);

                this.Bind(ViewModel, vm => vm.SelectedSort, v => v.cboSort.ItemsSource).DisposeWith(disposable);
                // Whenever the sort options are replaced, the selection resets to the first entry,
                // so ItemsSource must be non-empty when it is non-null.
                this.WhenAnyValue(x => x.ViewModel.SelectedSort)
                .Subscribe(x =>
                {
                    if (cboSort.ItemsSource != null)
                    {
                        cboSort.SelectedItem0 = cboSort.ItemsSource[0];
                    }
                })
                .DisposeWith(disposable);

                this.Bind(ViewModel, vm => vm.SelectedFilter, v => v.cboFilter.ItemsSource).DisposeWith(disposable);
                // Same reset rule as the sort list: a new filter list always selects its first
                // entry.
                this.WhenAnyValue(x => x.ViewModel.SelectedFilter)
                .Subscribe(x =>
                {
                    if (cboFilter.ItemsSource != null)
                    {
                        cboFilter.SelectedItem0 = cboFilter.ItemsSource[0];
                    }
                })
                .DisposeWith(disposable);

                this.Bind(ViewModel, vm => vm.SkillFilter, v => v.skillsNameEntry.Text).DisposeWith(disposable);

                this.OneWayBind(ViewModel, vm => vm.SearchTermVisiblity, v => v.IlToResetList.IsVisible).DisposeWith(disposable);
                // The converters map between the view model's sort value and the combo box item in
                // each direction; both must agree or the selection will not round-trip.
                this.Bind(ViewModel, vm => vm.SelectedSortBy, v => v.cboSort.SelectedItem0, vmToViewConverterOverride: new SortConverter(), viewToVmConverterOverride: new ReverseSortConverter()).DisposeWith(disposable);
                this.Bind(ViewModel, vm => vm.SelectedFilteredBy, v => v.cboFilter.SelectedItem0, vmToViewConverterOverride: new FilterConverter(), viewToVmConverterOverride: new ReverseFilterConverter()).DisposeWith(disposable);
                this.Bind(ViewModel, vm => vm.SkillFilter, v => v.skillsNameEntry.Text).DisposeWith(disposable);

            });
        }
        #endregion

        #region Methods
        protected override void OnAppearing()
        {
            // When neither the tinted catalogue layout nor the search area is showing, the search
            // state is reset before the page reappears.
            if (!TintedBackgroundLayout.IsVisible && !SearchArea.IsVisible)
            {
                resetSearchButton_Clicked(null, null);
            }
            // Returning to the page while the course list is open restores the catalogue view:
            // header, colour, no back buttons, grid row 0 and four columns.
            if (loCourses.IsVisible)
            {
                loCourses.IsVisible = false;
                lblHeader1.Text = ResourceFile.ImmersiveCatalog;
                TintedBackgroundLayout.BackgroundColor = Constants.ImmersiveCatalogBackgroundColor;
                NavigationPage.SetHasBackButton(this, false);
                btnBacktoCatalog.IsVisible = false;
                btnCloseSearch.IsVisible = false;
                Grid.SetRow(loImmersiveCatalog, 0);
                ImmersiveList.FlowColumnExpression = "Span=4";
            }

            if(loAssessments.IsVisible)
            {
                lblHeader1.Text = ResourceFile.Assessments;
                TintedBackgroundLayout.BackgroundColor = Constants.AssessmentsBackgroundColor;
                Grid.SetRow(loImmersiveCatalog, 0);
            }

            // An open search area is closed on reappearing, after the reset check above has
            // already read its visibility.
            if(SearchArea.IsVisible)
            {
                SearchArea.IsVisible = false;
                TintedBackgroundLayout.IsVisible = false;
            }
        }


        void OnViewCellTapped(object sender, EventArgs e)
        {
            // Tap handlers marshal to the main thread because they navigate and touch UI.
            Device.BeginInvokeOnMainThread(async () =>
            {
                string selectedUrl = (sender as ViewCell)?.BindingContext as string;
                // Headline cells for the job profile and learning plan reuse this template but are
                // not recommendations, so their taps are ignored here.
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
                string selectedUrl = ((sender as SkillHeadlineCard)?.BindingContext as SkillHeadline)?.url;
                if (selectedUrl != null)
                {
                    Page nextpage = await URLHelpers.ParseURLandcreatePage(selectedUrl);
                    if (nextpage != null)
                    {
                        // Known headline URLs switch tabs through MessagingCenter instead of
                        // pushing the created page; only other URLs are shown modally, and the
                        // page is still built first so a null result skips both paths.
                        if (selectedUrl == Constants.MyLearningAnalyticsImmersiveUrlMagicString)
                        {
                            // The int payload is the tab index: 1 analytics, 2 job profile, 3 add
                            // skill, 4 learning plan, 5 assessments.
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
                // The pattern check guards the cast below; taps on cards with any other binding
                // context do nothing.
                if ((sender as SwipeCardView_RecommendedSkill)?.BindingContext is RecommendedSkill)
                {
                    var selectedSkill = (RecommendedSkill)(sender as SwipeCardView_RecommendedSkill).BindingContext;
                    var op = ti.GetLatestInCompleteLearningOpportunity(selectedSkill.Name);
                    // The desired activity id falls back to Guid.Empty when no incomplete
                    // opportunity exists, so the query string always carries a value; the skill
                    // name is URL-encoded because it is free text that may hold spaces or
                    // ampersands.
                    string recurl = Constants.ActivateLORecommendations + Helpers.Settings.UserProfile.Id + "&desiredactivityid=" + ((object)op?.Id ?? Guid.Empty) + "&discardactivityid=0&extraparam=" + HttpUtility.UrlEncode(selectedSkill?.Name) + "&extraurl=LRN_CUR";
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
                var result = await UserDialogs.Instance.ConfirmAsync(ResourceFile.LogoutConfirmation, null, ResourceFile.YesLabel, ResourceFile.NoLabel);
                if (result)
                {
                    // Logout order: announce the logout, drop the LRS client, remove the cached
                    // access token, reset settings while keeping the current build number, clear
                    // the shared learning cache, then return to the root page.
                    MessagingCenter.Send("login", "logout");
                    ti.ResetLrsClient();
                    BlobCache.LocalMachine.InvalidateObject<string>(CacheKeys.AccessToken);
                    // The build number survives the reset so version tracking is kept across
                    // logins.
                    var BuildNumber = VersionTracking.CurrentBuild;
                    Helpers.Settings.ResetSettings(BuildNumber);
                    // The learning data is held in a static field, so it would outlive the session
                    // and show the previous user's data unless cleared.
                    Immersive_MyLearningViewModel._myLearning = null;
                    await Navigation.PopToRootAsync(true);
                }
            });
        }

        void ToolbarItem_BackButton(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Navigation.PopToRootAsync();
            });
        }

        void ToolbarItem_SettingsButton(object sender, EventArgs e)
        {
            var path = "settings";
            Device.BeginInvokeOnMainThread(async () =>
            {
                var nextpage = await URLHelpers.ParseURLandcreatePage(path);
                if (nextpage != null)
                {
                    await Navigation.PushAsync(nextpage);
                }
            });
        }

        /// <summary>
        /// Builds each recommendation row in code: rounded image on the left, name and action
        /// button on top, skill names, a dot and the localised reason below.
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
                // The converters receive the button itself as parameter so they can size or label
                // it from the learning object.
                recoButton.SetBinding(Button.TextProperty, new Binding("LO", converter: (IValueConverter)GetStaticResource("RecoButtonName"), converterParameter: recoButton));
                // The command is taken from the list's binding context, because each cell's own
                // context is the single recommendation, which is passed as the parameter.
                recoButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.HomeStartButton", source: immersiveList_SkillReco));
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
                // Every cell created by this template shares the one tap handler.
                cell.Tapped += OnViewCellTapped;
                return cell;
            });
        }

        /// <summary>
        /// Looks in the page's resources first and falls back to the application's; the application
        /// indexer throws if the key is in neither.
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

        // Converter class
        public class AvgToAvgBoolConverter : IValueConverter
        {
            /// <summary>
            /// Compares by string form, so values of different types with equal text match; a null
            /// value or parameter throws.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Returns true if the value is the same as the parameter
                return value.ToString() == parameter.ToString();
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Only a true value writes the parameter back; false leaves the source untouched,
                // so a set of these bindings acts like radio buttons.
                return ((bool)value) ? parameter : Binding.DoNothing;
            }
        }
        #endregion
    }
}
