using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using DLToolkit.Forms.Controls;
using FFImageLoading.Forms;
using OxyPlot;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Resources;
using FFImageLoading.Transformations;

namespace CaptivatePrime
{
    public partial class ProfilePage : CustomContentPage, IViewFor<ProfilePageViewModel>
    {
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

        private static T GetAppResource<T>(string key)
        {
            // Throws InvalidCastException if the resource exists with another type; a missing key
            // throws KeyNotFoundException.
            return (T)Application.Current.Resources[key];
        }

        /// <summary>
        /// ProvideValue gets null as its service provider, so the extension must not need one.
        /// </summary>
        private static string Translate(string key)
        {
            return (string)new TranslateExtension { Text = key }.ProvideValue(null);
        }

        /// <summary>
        /// Builds the page in code; field order matters because badgeList's header and footer hold
        /// the profile, skills and gamification, so they scroll with the badges.
        /// </summary>
        private void InitializeComponent()
        {
            var pageBackground = Color.FromHex("#F3F2F2");
            var darkText = Color.FromHex("#565656");
            var greyText = Color.FromHex("#8A8A8A");

            var resources = new ResourceDictionary();
            resources.Add("badgeListTemplate", new DataTemplate(LoadBadgeListTemplate));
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
    }
}
