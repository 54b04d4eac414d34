/*
 * Builds the profile screen in code: a badge list whose header holds the user's avatar, name, bio
 * and skills and whose footer holds gamification points, with an offline empty state, a loading
 * spinner and a toast overlay stacked above it in an AbsoluteLayout. The view model drives the
 * page through the reactive subscriptions in DoBindings. Several of its boolean properties act as
 * one-shot triggers: the view model sets them true, and the page resets them to false before
 * acting. On appearing, on pull-to-refresh and on coming back online, the page chooses between
 * ShowOnlineData, which also calls ViewModel.Refresh, and ShowOfflineData. PreInit resolves the
 * view model that Init and every handler then dereference.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using FFImageLoading;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CaptivatePrime.Utils;
using CaptivatePrime.Model;
using CaptivatePrime.ViewModels;
using Microsoft.AppCenter.Analytics;
using CaptivatePrime.Services;
using DLToolkit.Forms.Controls;
using FFImageLoading.Forms;
using OxyPlot;
using CaptivatePrime.Resources;
using FFImageLoading.Transformations;
using CaptivatePrime.Services.CatchupService;
using CaptivatePrime.Services.Login;
using CaptivatePrime.Services.ProfilePage;
using CaptivatePrime.Services.UserPreferences;
using CaptivatePrime.Services.UserService;
using CaptivatePrime.Views;
using Microsoft.AppCenter.Crashes;
using FFTapGestureRecognizer = Xamarin.Forms.TapGestureRecognizer;
namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProfilePage : CustomContentPage, IViewFor<ProfilePageViewModel>
    {
        /// <summary>
        /// Stays false until the first OnAppearing finishes. Until then the IsOnline subscription
        /// ignores changes, because OnAppearing already picks the online or offline view itself.
        /// </summary>
        private bool alreadyAppeared;
        public ProfilePage()
        {
            InitializeComponent();

            // On iOS, WhenActivated runs DoBindings on each activation with a CompositeDisposable
            // that is disposed on deactivation. On other platforms DoBindings runs once with null,
            // so its subscriptions are never disposed and last as long as the page.
            if (Device.RuntimePlatform == "iOS")
            {
                this.WhenActivated(DoBindings);
            }
            else
            {
                DoBindings();
            }
        }

        void DoBindings(CompositeDisposable disposable = null)
        {
            // The flag is reset before the alert so the next true raises a fresh alert. The Where
            // filter drops the false this reset produces, so the reset does not feed back into
            // this subscription.
            var errorHandlingSubscription = this.WhenAnyValue(e => e.ViewModel.ErrorHandling).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                ViewModel.ErrorHandling = false;
                DisplayAlert(CaptivatePrime.Resources.Strings.NoInternetConnection, CaptivatePrime.Resources.Strings.InternetTryAgain, CaptivatePrime.Resources.Strings.Ok);
            });

            // Reloads only when this page is the top entry of the main navigation stack. Coming
            // back online while another page is pushed above it therefore does nothing here.
            var onlineSubscription = this.WhenAnyValue(e => e.ViewModel.IsOnline).Where(e => e == true && alreadyAppeared == true).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                var stack = Application.Current.MainPage.Navigation.NavigationStack.ToList();
                if (stack.Count > 0 && stack.LastOrDefault().GetType().Equals(typeof(ProfilePage)))
                {
                    ShowOnlineData();
                }
            });

            // WhenAnyValue on two properties emits a tuple whenever either one changes. Param
            // "skills" scrolls the skill list to its last row, while "badges" (below) scrolls the
            // badge list to its first row.
            var skillScrollSubscription = this.WhenAnyValue(e => e.ViewModel.SkillListItemSource, e => e.ViewModel.Param).Where(e => e.Item1 != null && e.Item2.Equals("skills")).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                // Last() throws on an empty sequence, so the count check keeps an empty skill list
                // from scrolling.
                if (ViewModel.SkillListItemSource.Count() > 0)
                {
                    skilllist.ScrollTo(ViewModel.SkillListItemSource.Last(), ScrollToPosition.MakeVisible, true);
                }
            });

            var badgeScrollSubscription = this.WhenAnyValue(e => e.ViewModel.BadgeListItemSource, e => e.ViewModel.Param).Where(e => e.Item1 != null && e.Item2.Equals("badges")).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                if (ViewModel.BadgeListItemSource.Count() > 0)
                {
                    badgeList.ScrollTo(ViewModel.BadgeListItemSource.First(), ScrollToPosition.Start, true);
                }
            });

            // Paired with loadingEndSubscription: IsLoading true shows and starts the spinner, and
            // false hides it.
            var loadingStartSubscription = this.WhenAnyValue(e => e.ViewModel.IsLoading).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
            {
                Loading.IsVisible = true;
                Loading.IsRunning = busy;
            });

            // A one-shot trigger reset first, so that every later true re-checks the permission.
            // DisplayAlert returns true only for the accept button (open app settings), and only
            // then are the platform settings opened.
            var storagePermissionSubscription = this.WhenAnyValue(e => e.ViewModel.CheckForStoragePermission).Where(e => e == true).ObserveOn(RxApp.MainThreadScheduler).Subscribe(async busy =>
            {
                ViewModel.CheckForStoragePermission = false;
                if (!Helper.Instance.CheckStoragePermission())
                {
                    if (await DisplayAlert(CaptivatePrime.Resources.Strings.NoPermissionTitle,
                    CaptivatePrime.Resources.Strings.NoPermissionMessage, CaptivatePrime.Resources.Strings.OpenAppSettings, CaptivatePrime.Resources.Strings.Cancel))
                    {
                        DependencyService.Get<IPlatformServices>().OpenAppSettings();
                    }
                }
            });

            var loadingEndSubscription = this.WhenAnyValue(e => e.ViewModel.IsLoading).Where(e => !e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
            {
                Loading.IsVisible = false;
            });

            // IsRefreshing is bound to the badge list's pull-to-refresh. When a pull sets it true,
            // the page sets it back to false at once, which ends the list's refresh indicator. It
            // then reloads or shows the offline state according to IsOnline.
            var refreshSubscription = this.WhenAnyValue(e => e.ViewModel.IsRefreshing).Where(e => e == true).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                ViewModel.IsRefreshing = false;
                if (ViewModel.IsOnline)
                {
                    ShowOnlineData();
                }
                else
                {
                    ShowOfflineData();
                }
            });

            // The toast text is compared as a plain string. The downloading and download-failure
            // messages get a compact 35 by 200 box; every other message gets 58 by 300.
            var toastSizeSubscription = this.WhenAnyValue(e => e.ViewModel.FormattedToastMessage).Where(e => e != null).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                if (ViewModel.FormattedToastMessage.ToString().Equals(CaptivatePrime.Resources.Strings.DownloadingMessage ) || ViewModel.FormattedToastMessage.ToString().Equals(CaptivatePrime.Resources.Strings.DownloadFailureMessage))
                {
                    toastdialog.HeightRequest = 35;
                    toastdialog.WidthRequest = 200;
                }
                else
                {
                    toastdialog.HeightRequest = 58;
                    toastdialog.WidthRequest = 300;
                }
            });

                // A radius of zero is ignored, and the value is applied to the toast frame only on
                // iOS.
                var cornerRadiusSubscription = this.WhenAnyValue(e => e.ViewModel.CornerRadiusOnBadgeDownload).Where(e => e != 0).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
                {
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        toastMessagePopupFrame.CornerRadius = ViewModel.CornerRadiusOnBadgeDownload;
                    }
                });

            // Subscriptions are tied to a lifetime only on iOS, where WhenActivated supplies the
            // disposable.
            if (disposable != null)
            {
                errorHandlingSubscription.DisposeWith(disposable);
                loadingStartSubscription.DisposeWith(disposable);
                storagePermissionSubscription.DisposeWith(disposable);
                loadingEndSubscription.DisposeWith(disposable);
                onlineSubscription.DisposeWith(disposable);
                skillScrollSubscription.DisposeWith(disposable);
                badgeScrollSubscription.DisposeWith(disposable);
                refreshSubscription.DisposeWith(disposable);
                cornerRadiusSubscription.DisposeWith(disposable);
                toastSizeSubscription.DisposeWith(disposable);
            }
        }

        /// <summary>
        /// Hides the base ViewModel. The setter also makes the view model the BindingContext, so
        /// the string-path bindings built in InitializeComponent resolve against it.
        /// </summary>
        public new ProfilePageViewModel ViewModel
        {
            get => (ProfilePageViewModel)GetValue(ViewModelProperty);
            set
            {
                SetValue(ViewModelProperty, value);
                BindingContext = ViewModel;
            }
        }

        /// <summary>
        /// IViewFor access for ReactiveUI. A value of any other type fails at the cast with
        /// InvalidCastException.
        /// </summary>
        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (ProfilePageViewModel)value;
        }

        /// <summary>
        /// Runs on every appearance, so returning to the page reloads it when online.
        /// alreadyAppeared is set last, so the online subscription only reacts to IsOnline changes
        /// that come after this.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (ViewModel.IsOnline)
            {
                ShowOnlineData();
            }
            else
            {
                ShowOfflineData();
            }
            alreadyAppeared = true;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            var stack = Application.Current.MainPage.Navigation.NavigationStack.ToList();
            // Only when the page was opened from a home screen, and the second-from-top stack
            // entry is one of the two home screen types, is UpdateHomeButton sent to
            // MessagingCenter subscribers. The Count >= 2 check keeps the index from going below
            // zero.
            if (ViewModel.Source.Equals("HomeScreen") || ViewModel.Source.Equals("HomeScreenImmersive"))
            {
                if(stack.Count>= 2)
                {

                if (stack[stack.Count-2].GetType().Equals(typeof(HomeScreen)) || stack[stack.Count - 2].GetType().Equals(typeof(HomeScreenImmersive)))
                {
                    MessagingCenter.Send<ProfilePage>(this, "UpdateHomeButton");
                }

                }


            }
             
            // Drops FFImageLoading's in-memory image cache and forces a collection each time the
            // page disappears, freeing avatar and badge bitmaps.
            ImageService.Instance.InvalidateMemoryCache();
            GC.Collect();
        }

        /// <summary>
        /// Swaps the list for the offline empty state on a white background.
        /// </summary>
        public void ShowOfflineData()
        {
            Content.BackgroundColor = Color.FromHex("ffffff");
            parent.IsVisible = false;
            EmptyState.IsVisible = true;
        }

        /// <summary>
        /// Every call also triggers ViewModel.Refresh, so each caller (appearing, reconnecting,
        /// pull-to-refresh) starts a reload.
        /// </summary>
        public void ShowOnlineData()
        {
            Content.BackgroundColor = Color.FromHex("#d5d5d5");
              
            parent.IsVisible = true;
            EmptyState.IsVisible = false;

            ViewModel.Refresh();
        }

        /// <summary>
        /// Controls created in InitializeComponent and reached later by DoBindings' subscriptions
        /// and by ShowOnlineData and ShowOfflineData.
        /// </summary>
        private StackLayout parent;
        private CustomListView badgeList;
        private StackLayout skills;
        private CustomListView skilllist;
        private StackLayout gamification;
        private StackLayout EmptyState;
        private ActivityIndicator Loading;
        private ContentView toastView;
        private Frame toastMessagePopupFrame;
        private StackLayout toastdialog;
        private Label toastMessage;

        /// <summary>
        /// Reads an application-wide resource by key; a resource of the wrong type fails at the
        /// cast.
        /// </summary>
        private static T GetAppResource<T>(string key)
        {
            return (T)Application.Current.Resources[key];
        }

        /// <summary>
        /// Resolves a localization key through TranslateExtension outside XAML, passing no service
        /// provider, and casts the result to string.
        /// </summary>
        private static string Translate(string key)
        {
            return (string)new TranslateExtension { Text = key }.ProvideValue(null);
        }

        /// <summary>
        /// Builds the whole visual tree in code. The badge template is added to Resources before
        /// badgeList.ItemTemplate reads it. The template's lambda refers to the badgeList field,
        /// but it only runs when a cell is created, after the field is assigned. The root's
        /// children are layered in the order they are added: list, empty state, spinner, toast,
        /// with later ones drawn on top.
        /// </summary>
        private void InitializeComponent()
        {
            var pageBackground = Color.FromHex("#F3F2F2");
            var darkText = Color.FromHex("#565656");
            var greyText = Color.FromHex("#8A8A8A");

            var resources = new ResourceDictionary();
            resources.Add("badgeListTemplate", LoadBadgeListTemplate());
            Resources = resources;
            NavigationPage.SetHasNavigationBar(this, true);
            BackgroundColor = pageBackground;
            NavigationPage.SetHasBackButton(this, true);
            ControlTemplate = GetAppResource<ControlTemplate>("HeaderFooterTemplate");

            var root = new AbsoluteLayout();
            root.VerticalOptions = LayoutOptions.FillAndExpand;
            root.BackgroundColor = pageBackground;

            parent = new StackLayout();
            parent.Margin = new Thickness(16, 16, 16, 0);
            parent.VerticalOptions = LayoutOptions.FillAndExpand;
            AbsoluteLayout.SetLayoutFlags(parent, AbsoluteLayoutFlags.SizeProportional);
            AbsoluteLayout.SetLayoutBounds(parent, new Rectangle(0, 0, 1, 1));

            badgeList = new CustomListView(ListViewCachingStrategy.RecycleElement);
            badgeList.HasUnevenRows = true;
            badgeList.SetBinding(ListView.ItemsSourceProperty, "BadgeListItemSource");
            badgeList.SetBinding(ListView.SelectedItemProperty, "BadgeSelectedItem");
            badgeList.ItemTemplate = (DataTemplate)Resources["badgeListTemplate"];
            badgeList.BackgroundColor = Color.White;
            badgeList.IsPullToRefreshEnabled = true;
            badgeList.SetBinding(ListView.RefreshCommandProperty, "RefreshCommand");
            badgeList.SetBinding(ListView.IsRefreshingProperty, "IsRefreshing");

            var itemAppearingBehavior = new EventToCommandBehavior();
            itemAppearingBehavior.SetValue(EventToCommandBehavior.EventNameProperty, "ItemAppearing");
            itemAppearingBehavior.SetBinding(EventToCommandBehavior.CommandProperty, "FetchMoreBadges");
            itemAppearingBehavior.Converter = GetAppResource<IValueConverter>("AppearingItemConverter");
            badgeList.Behaviors.Add(itemAppearingBehavior);

            // List header: user info, bio, skills and badges title
            var header = new StackLayout();

            var userRow = new StackLayout();
            userRow.BackgroundColor = Color.Default;
            userRow.Orientation = StackOrientation.Horizontal;

            var avatar = new CachedImage();
            avatar.SetBinding(CachedImage.SourceProperty, new Binding("UserObjInfo.AvatarUrl", converter: GetAppResource<IValueConverter>("UserImage")));
            avatar.WidthRequest = 75;
            avatar.HeightRequest = 75;
            avatar.Margin = new Thickness(12, 14, 0, 0);
            avatar.DownsampleToViewSize = true;
            avatar.Transformations.Add(new CircleTransformation());
            userRow.Children.Add(avatar);

            var userText = new StackLayout();
            userText.Orientation = StackOrientation.Vertical;
            userText.Margin = new Thickness(12, 0, 0, 0);
            userText.VerticalOptions = LayoutOptions.CenterAndExpand;

            var userName = new Label();
            userName.AutomationId = "PP_UserName";
            userName.SetBinding(Label.TextProperty, "UserObjInfo.Name");
            userName.TextColor = darkText;
            userName.FontSize = 18;
            userName.Style = GetAppResource<Style>("labelSemibold16");
            userText.Children.Add(userName);

            var userProfile = new Label();
            userProfile.AutomationId = "PP_UserProfile";
            userProfile.SetBinding(Label.TextProperty, new Binding("UserObjInfo.Profile", converter: GetAppResource<IValueConverter>("ProfileTypeConvertor")));
            userProfile.FontSize = 14;
            userProfile.TextColor = greyText;
            userText.Children.Add(userProfile);

            userRow.Children.Add(userText);
            header.Children.Add(userRow);

            header.Children.Add(new BoxView { HeightRequest = 10, Color = pageBackground });

            var aboutSection = new StackLayout();
            aboutSection.BackgroundColor = Color.White;
            aboutSection.Margin = new Thickness(12, 12, 12, 12);

            var aboutTitle = new Label();
            aboutTitle.Text = Translate("About");
            aboutTitle.Style = GetAppResource<Style>("labelSemibold16");
            aboutSection.Children.Add(aboutTitle);

            var userBio = new Label();
            userBio.AutomationId = "PP_UserBio";
            userBio.SetBinding(Label.TextProperty, "UserObjInfo.Bio");
            aboutSection.Children.Add(userBio);

            var noBioLabel = new Label();
            noBioLabel.AutomationId = "PP_UserBioNoDescError";
            noBioLabel.Text = Translate("NoDescriptionError");
            noBioLabel.Style = GetAppResource<Style>("labelItalic16");
            noBioLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("UserObjInfo.Bio", converter: GetAppResource<IValueConverter>("StringEmptyNull")));
            aboutSection.Children.Add(noBioLabel);

            header.Children.Add(aboutSection);

            header.Children.Add(new BoxView { HeightRequest = 10, Color = pageBackground, Margin = new Thickness(0, 12, 0, 0) });

            skills = new StackLayout();
            skills.Orientation = StackOrientation.Horizontal;
            skills.Margin = new Thickness(12, 12, 12, 0);

            var skillCount = new Label();
            skillCount.AutomationId = "PP_SkillCount";
            skillCount.SetBinding(Label.TextProperty, new Binding("SkillListItemSource.Count", converter: GetAppResource<IValueConverter>("SubLOCountConverter"), converterParameter: "myskills"));
            skillCount.Style = GetAppResource<Style>("labelSemibold16");
            skills.Children.Add(skillCount);
            header.Children.Add(skills);

            var noSkillsLabel = new Label();
            noSkillsLabel.Text = Translate("NoSkillsError");
            noSkillsLabel.Style = GetAppResource<Style>("labelItalic16");
            noSkillsLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("SkillListItemSource", converter: GetAppResource<IValueConverter>("IsListEmpty")));
            noSkillsLabel.Margin = new Thickness(12, 0, 12, 0);
            header.Children.Add(noSkillsLabel);

            skilllist = new CustomListView(ListViewCachingStrategy.RecycleElement);
            skilllist.HasUnevenRows = true;
            skilllist.SetBinding(ListView.ItemsSourceProperty, "SkillListItemSource");
            skilllist.SetBinding(ListView.SelectedItemProperty, "SkillSelectedItem");
            skilllist.ItemTemplate = GetAppResource<DataTemplate>("skillListTemplate");
            skilllist.BackgroundColor = Color.White;
            skilllist.SeparatorVisibility = SeparatorVisibility.None;
            skilllist.IsEnabled = false;
            skilllist.RowHeight = 40;
            skilllist.SetBinding(VisualElement.HeightRequestProperty, new Binding("SkillListItemSource", converter: GetAppResource<IValueConverter>("listHeight"), converterParameter: skilllist));
            header.Children.Add(skilllist);

            header.Children.Add(new BoxView { HeightRequest = 10, Color = pageBackground, Margin = new Thickness(0, 12, 0, 0) });

            var badgesTitleRow = new StackLayout();
            badgesTitleRow.Orientation = StackOrientation.Horizontal;
            badgesTitleRow.Margin = new Thickness(12, 12, 12, 0);

            var badgesTitle = new Label();
            badgesTitle.Text = Translate("MyBadges");
            badgesTitle.Style = GetAppResource<Style>("labelSemibold16");
            badgesTitleRow.Children.Add(badgesTitle);
            header.Children.Add(badgesTitleRow);

            var noBadgesLabel = new Label();
            noBadgesLabel.AutomationId = "PP_NoBadgeError";
            noBadgesLabel.Text = Translate("NoBadgesError");
            noBadgesLabel.Style = GetAppResource<Style>("labelItalic16");
            noBadgesLabel.SetBinding(VisualElement.IsVisibleProperty, "HasNoBadges");
            noBadgesLabel.Margin = new Thickness(12, 12, 12, 0);
            header.Children.Add(noBadgesLabel);

            badgeList.Header = header;

            // List footer: gamification points and level
            gamification = new StackLayout();
            gamification.BackgroundColor = Color.White;
            gamification.SetBinding(VisualElement.IsVisibleProperty, new Binding("UserObjInfo.PointsEarned", converter: GetAppResource<IValueConverter>("StringNotEmptyNull")));

            gamification.Children.Add(new BoxView { HeightRequest = 10, Color = pageBackground, Margin = new Thickness(0, 12, 0, 0) });

            var gamificationTitle = new Label();
            gamificationTitle.Text = Translate("Gamification");
            gamificationTitle.Margin = new Thickness(12, 12, 12, 12);
            gamificationTitle.Style = GetAppResource<Style>("labelSemibold16");
            gamification.Children.Add(gamificationTitle);

            var pointsRow = new StackLayout();
            pointsRow.Orientation = StackOrientation.Horizontal;
            pointsRow.Margin = new Thickness(12, 0, 12, 0);
            pointsRow.Children.Add(new Label { Text = Translate("GamificationPoints") });

            var pointsLabel = new Label();
            pointsLabel.AutomationId = "PP_GamiPoints";
            pointsLabel.SetBinding(Label.TextProperty, "UserObjInfo.PointsEarned");
            pointsRow.Children.Add(pointsLabel);
            gamification.Children.Add(pointsRow);

            var levelRow = new StackLayout();
            levelRow.Orientation = StackOrientation.Horizontal;
            levelRow.Margin = new Thickness(12, 0, 12, 12);
            levelRow.Children.Add(new Label { Text = Translate("GamificationLevels") });

            var levelLabel = new Label();
            levelLabel.AutomationId = "PP_GamiLevel";
            levelLabel.SetBinding(Label.TextProperty, new Binding("UserObjInfo.PointsEarned", converter: GetAppResource<IValueConverter>("GamificationLevel")));
            levelRow.Children.Add(levelLabel);
            gamification.Children.Add(levelRow);

            badgeList.Footer = gamification;

            parent.Children.Add(badgeList);
            root.Children.Add(parent);

            // Offline empty state
            EmptyState = new StackLayout();
            EmptyState.Margin = new Thickness(16, 16, 16, 0);
            EmptyState.VerticalOptions = LayoutOptions.CenterAndExpand;
            EmptyState.HorizontalOptions = LayoutOptions.CenterAndExpand;
            AbsoluteLayout.SetLayoutBounds(EmptyState, new Rectangle(0.5, 0.4, 0.5, 0.4));
            AbsoluteLayout.SetLayoutFlags(EmptyState, AbsoluteLayoutFlags.All);
            EmptyState.IsVisible = false;

            var emptyImage = new CachedImage();
            emptyImage.Source = "blankstate.png";
            emptyImage.HeightRequest = 50;
            emptyImage.WidthRequest = 50;
            emptyImage.DownsampleToViewSize = true;
            EmptyState.Children.Add(emptyImage);

            var offlineLabel = new Label();
            offlineLabel.AutomationId = "PP_ProfileOffline";
            offlineLabel.Text = Translate("ProfileOffline");
            offlineLabel.HorizontalTextAlignment = TextAlignment.Center;
            offlineLabel.FontSize = 18;
            offlineLabel.TextColor = greyText;
            EmptyState.Children.Add(offlineLabel);
            root.Children.Add(EmptyState);

            Loading = new ActivityIndicator();
            AbsoluteLayout.SetLayoutFlags(Loading, AbsoluteLayoutFlags.PositionProportional);
            AbsoluteLayout.SetLayoutBounds(Loading, new Rectangle(0.5, 0.5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            Loading.VerticalOptions = LayoutOptions.CenterAndExpand;
            Loading.HorizontalOptions = LayoutOptions.CenterAndExpand;
            Loading.IsRunning = false;
            Loading.IsVisible = false;
            root.Children.Add(Loading);

            // Toast message
            toastView = new ContentView();
            toastView.Padding = new Thickness(10, 0);
            toastView.BackgroundColor = Color.FromRgba(128, 128, 128, 0);
            toastView.SetBinding(VisualElement.IsVisibleProperty, "ShowToastMessage");
            AbsoluteLayout.SetLayoutBounds(toastView, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(toastView, AbsoluteLayoutFlags.All);
            toastView.VerticalOptions = LayoutOptions.End;
            toastView.Margin = new Thickness(0, 0, 0, 50);

            var toastContainer = new StackLayout();
            toastContainer.VerticalOptions = LayoutOptions.Center;
            toastContainer.HorizontalOptions = LayoutOptions.Center;
            toastContainer.Orientation = StackOrientation.Vertical;

            toastMessagePopupFrame = new Frame();
            toastMessagePopupFrame.Padding = new Thickness(2);
            toastMessagePopupFrame.CornerRadius = 30f;
            toastMessagePopupFrame.BackgroundColor = darkText;
            toastMessagePopupFrame.HasShadow = false;

            toastdialog = new StackLayout();
            toastdialog.HeightRequest = 50;
            toastdialog.WidthRequest = 300;
            toastdialog.VerticalOptions = LayoutOptions.Center;

            toastMessage = new Label();
            toastMessage.TextColor = Color.White;
            toastMessage.SetBinding(Label.FormattedTextProperty, "FormattedToastMessage");
            toastMessage.HorizontalOptions = LayoutOptions.Center;
            toastMessage.HorizontalTextAlignment = TextAlignment.Center;
            toastMessage.VerticalTextAlignment = TextAlignment.Center;
            toastMessage.VerticalOptions = LayoutOptions.Center;
            toastMessage.Margin = new Thickness(0, 5, 0, 5);

            toastdialog.Children.Add(toastMessage);
            toastMessagePopupFrame.Content = toastdialog;
            toastContainer.Children.Add(toastMessagePopupFrame);
            toastView.Content = toastContainer;
            root.Children.Add(toastView);

            Content = root;
        }

        /// <summary>
        /// Backs the ViewModel property; it defaults to null and binds one way.
        /// </summary>
        public static readonly global::Xamarin.Forms.BindableProperty ViewModelProperty = global::Xamarin.Forms.BindableProperty.Create(
                "ViewModel",
                typeof(CaptivatePrime.ViewModels.ProfilePageViewModel),
                typeof(ProfilePage),
                default(CaptivatePrime.ViewModels.ProfilePageViewModel),
                defaultBindingMode: global::Xamarin.Forms.BindingMode.OneWay);
        
        /// <summary>
        /// Resolves the profile service and uses it as the view model, so the registered
        /// implementation must be a ProfilePageViewModel. Any exception, including a failed cast,
        /// is reported to App Center and leaves ViewModel null.
        /// </summary>
        protected async override void PreInit()
        {
            base.PreInit();
            try
            {
                ViewModel = (ProfilePageViewModel)IoC.Resolve<IProfilePageService>();
                BindingContext = ViewModel;

            }
            catch (Exception ex)
            {
                Crashes.Track(ex);
            }
        }

        // Career-centre controls wired by AttachUiEvents and Init; the code-built layout does not
        // show them, so they exist only to keep that wiring safe.
        private Button ProfileLogout = new Button();
        private Button BadgesUnread = new Button();
        private Button BadgesConnect = new Button();
        private Button CareerPlaylist = new Button();
        private Button careerCompetenciesReport = new Button();
        private Label CertificateUrl = new Label();
        private TapGestureRecognizer DownloadCareerPlaylist = new TapGestureRecognizer();
        private TapGestureRecognizer ShowCareerPlaylist = new TapGestureRecognizer();
        private StackLayout TopChallengeCareer = new StackLayout();

        /// <summary>
        /// Logout runs the view model's GoBackCommand, which Init sets.
        /// </summary>
        void OnClick(object sender, EventArgs e)
        {
            // The null-conditional call makes a tap a no-op when Init has not set the command, for
            // example because Init failed.
            ViewModel.GoBackCommand?.Execute(null);
        }

        /// <summary>
        /// The badge buttons and the competencies report show this page's own badge and skill
        /// lists; setting Param makes the scroll subscriptions in DoBindings bring them into view.
        /// </summary>
        void CareerBadgesClicked(object sender, EventArgs e)
        {
            ViewModel.Param = "badges";
        }

        void NavigateToCareerBadgePage(object sender, EventArgs e)
        {
            ViewModel.Param = "badges";
        }

        void CareerCompetenciesTapped(object sender, EventArgs e)
        {
            ViewModel.Param = "skills";
        }

        void CareerPlaylistTapped(object sender, EventArgs e)
        {
            ViewModel.Param = "skills";
        }

        void ShowCareerPlaylistTapped(object sender, EventArgs e)
        {
            ViewModel.Param = "skills";
        }

        /// <summary>
        /// Downloads need storage access; the page's permission subscription asks for it.
        /// </summary>
        void DownloadCareerPlaylistTapped(object sender, EventArgs e)
        {
            // Each tap re-runs the check, because the permission subscription sets the flag back
            // to false.
            ViewModel.CheckForStoragePermission = true;
        }

        void CertifcateURLTapped(object sender, EventArgs e)
        {
            // Opens the certificate link outside the app. An empty label does nothing; text that
            // is not a valid absolute URI makes the Uri constructor throw.
            if (!string.IsNullOrEmpty(CertificateUrl.Text))
            {
                Device.OpenUri(new Uri(CertificateUrl.Text));
            }
        }

        /// <summary>
        /// Hooks the career-centre controls to their handlers. The certificate label gets a newly
        /// created tap recognizer attached to it.
        /// </summary>
        protected override void AttachUiEvents()
        {
            base.AttachUiEvents();
            ProfileLogout.Clicked += OnClick;
            BadgesUnread.Clicked += CareerBadgesClicked;
            BadgesConnect.Clicked += NavigateToCareerBadgePage;
            CareerPlaylist.Clicked += CareerPlaylistTapped;
            var eventHandler = new EventHandler(CertifcateURLTapped);
            FFTapGestureRecognizer objTap = new FFTapGestureRecognizer();
            objTap.Tapped += eventHandler;
            CertificateUrl.GestureRecognizers.Add(objTap);
            careerCompetenciesReport.Clicked += CareerCompetenciesTapped;
            DownloadCareerPlaylist.Tapped += DownloadCareerPlaylistTapped;
            ShowCareerPlaylist.Tapped += ShowCareerPlaylistTapped;
        }

        /// <summary>
        /// An async void method, so callers do not wait for it. It sets the logout command, then
        /// loads the current user's catch-up completion and combined score before InitialLoad, so
        /// InitialLoad sees both values. If any step throws, the exception is tracked and the
        /// remaining steps, including InitialLoad, are skipped.
        /// </summary>
        protected async override void Init()
        {
            base.Init();
            try
            {
                // Logout awaits the login service, then replaces MainPage with a new navigation
                // page rooted at the login page, which discards the current navigation stack.
                ViewModel.GoBackCommand = new Command(async () =>
                {
                    var service = IoC.Resolve<ILoginService>();
                    await service.Logout();
                    Xamarin.Forms.Application.Current.MainPage = new TransparentNavigationPage(IoC.Resolve<LoginPage>(), false);
                });

                // WhenAnyValue emits the current HasChallenge value at once, so visibility is set
                // immediately and then follows every change. This subscription is never disposed.
                this.WhenAnyValue(x => x.ViewModel.HasChallenge).Subscribe((value) =>
                {
                    if (value)
                    {
                        TopChallengeCareer.IsVisible = true;
                    }
                    else
                    {
                        TopChallengeCareer.IsVisible = false;
                    }
                });

                var catchUpService = IoC.Resolve<ICatchupService>();
                ViewModel._pathProgress = await catchUpService.ReadCatchUpCompletion(IoC.Resolve<IUserPreferencesService>().UserProfile.userId);
                var userService = IoC.Resolve<IUserService>();
                ViewModel.CombinedScore = await userService.GetCombinedScore();
                ViewModel.InitialLoad();

            }

            catch (Exception ex)
            {
                Crashes.Track(ex);
            }
        }

        /// <summary>
        /// Looks in the page's own Resources first and falls back to the application's resources;
        /// the badge template uses it to fetch converters.
        /// </summary>
        object GetResource(string key)
        {
            object value;
            if (Resources != null && Resources.TryGetValue(key, out value))
            {
                return value;
            }
            return Xamarin.Forms.Application.Current.Resources[key];
        }

        /// <summary>
        /// The factory runs once per created cell, and each cell's BindingContext is one badge
        /// item. The PDF and BADGE spans bind their commands through badgeList's BindingContext
        /// (the page's view model) and pass the item itself as the parameter.
        /// </summary>
        DataTemplate LoadBadgeListTemplate()
        {
            return new DataTemplate(() =>
            {
                ViewCell viewCell = new ViewCell();
                StackLayout mainStack = new StackLayout { Orientation = StackOrientation.Horizontal, Margin = new Thickness(12, 0, 12, 0) };

                CachedImage imageUrl = new CachedImage
                {
                    DownsampleToViewSize = true,
                    HeightRequest = 80,
                    WidthRequest = 80,
                    Aspect = Aspect.AspectFit,
                    Margin = new Thickness(0, 16, 0, 16),
                    VerticalOptions = LayoutOptions.Start
                };
                imageUrl.SetBinding(CachedImage.SourceProperty, new Binding("Badges.ImageUrl"));

                mainStack.Children.Add(imageUrl);
                StackLayout stackLayout = new StackLayout { Orientation = StackOrientation.Vertical, Margin = new Thickness(8, 16, 0, 16), HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
                // OnIdiom gives tablets an 8-unit right margin and phones none; the name label
                // below gets a 250 or 500 width the same way.
                StackLayout mainStacklay = new StackLayout { Orientation = StackOrientation.Horizontal, Margin = new OnIdiom<Thickness> { Phone = new Thickness(0, 0, 0, 0), Tablet = new Thickness(0, 0, 8, 0) } };
                Label nametitle = new Label
                {
                    LineBreakMode = LineBreakMode.TailTruncation,
                    MaxLines = 3,
                    HorizontalOptions = LayoutOptions.FillAndExpand,

                    Margin = new OnIdiom<Thickness> { Phone = new Thickness(0, 0, 0, 0), Tablet = new Thickness(0, 0, 16, 0) },
                    WidthRequest = new OnIdiom<double> { Phone = 250, Tablet = 500 }
                };
                nametitle.SetBinding(Label.TextProperty, new Binding("Badges.Name"));
                mainStacklay.Children.Add(nametitle);
                StackLayout innerstack = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    WidthRequest = 120,
                    HeightRequest = 30,
                    Padding = new Thickness(0, 0, 0, 15)
                };

                TapGestureRecognizer pdfTap = new TapGestureRecognizer();
                pdfTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.downloadUserBadge", source: badgeList));
                pdfTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                Span pdfSpan = new Span() { Text = Translate("PDF"), FontSize = new OnIdiom<double> { Phone = 12, Tablet = 13 } };
                pdfSpan.SetBinding(Span.TextColorProperty, new Binding("TextColor"));
                pdfSpan.GestureRecognizers.Add(pdfTap);

                TapGestureRecognizer badgeTap = new TapGestureRecognizer();
                badgeTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.downloadbadge", source: badgeList));
                badgeTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                Span badgeSpan = new Span() { Text = Translate("BADGE"), FontSize = new OnIdiom<double> { Phone = 12, Tablet = 13 } };
                badgeSpan.SetBinding(Span.TextColorProperty, new Binding("TextColor"));
                badgeSpan.GestureRecognizers.Add(badgeTap);

                Label labelBadge = new Label()
                {
                    HorizontalTextAlignment = (TextAlignment)new TextAlignmentConverter().ConvertFromInvariantString("End"),
                    FormattedText = new FormattedString
                    {
                        Spans = {
                        pdfSpan,
                        new Span() { Text = " | ", TextColor= Color.Black, FontSize = 14 },
                        badgeSpan,
                        }
                    }
                }; innerstack.Children.Add(labelBadge);
                mainStacklay.Children.Add(innerstack);
                stackLayout.Children.Add(mainStacklay);
                Label status = new Label
                {
                    TextColor = new Color(118d / 255d, 118d / 255d, 118d / 255d),
                    HorizontalOptions = LayoutOptions.StartAndExpand
                };
                // DateAchieved passes through the BadgeStatus converter, and the result is placed
                // into the translated "Status" text used as the format string.
                status.SetBinding(Label.TextProperty, new Binding("DateAchieved", converter: (IValueConverter)GetResource("BadgeStatus"), stringFormat: Translate("Status")));
                stackLayout.Children.Add(status);
                Label badgetitle = new Label
                {
                    TextColor = new Color(118d / 255d, 118d / 255d, 118d / 255d),
                    HorizontalOptions = LayoutOptions.StartAndExpand
                };
                // Binding to "." hands the whole badge item to the BadgeCompletion converter
                // instead of a single property.
                badgetitle.SetBinding(Label.TextProperty, new Binding(".", converter: (IValueConverter)GetResource("BadgeCompletion")));
                stackLayout.Children.Add(badgetitle);
                mainStack.Children.Add(stackLayout);
                viewCell.View = mainStack;
                return viewCell;
            });


        }
    }
}
