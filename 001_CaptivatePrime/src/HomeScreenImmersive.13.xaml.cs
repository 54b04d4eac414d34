using CaptivatePrime.Helpers;
using CaptivatePrime.Model;
using CaptivatePrime.OfflineDatabase;
using CaptivatePrime.Resources;
using CaptivatePrime.ViewModels;
using FFImageLoading.Transformations;
using Plugin.Connectivity;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomeScreenImmersive : CustomBrandingPage, IViewFor<HomeScreenImmersiveViewModel>, IActivatable

    {
        /// <summary>
        /// Bindable so the view model can be set from XAML or by a binding; the default is null
        /// until a view model is assigned.
        /// </summary>
        public static readonly BindableProperty ViewModelProperty =
       BindableProperty.Create(nameof(ViewModel), typeof(HomeScreenImmersiveViewModel), typeof(HomeScreenImmersive), null);

        public HomeScreenImmersiveViewModel ViewModel
        {
            get => (HomeScreenImmersiveViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
        HomeScreenImmersiveViewModel _ViewModel;
        /// <summary>
        /// ReactiveUI reads and writes the view model through this untyped member; the cast throws
        /// if a value of another type is assigned.
        /// </summary>
        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (HomeScreenImmersiveViewModel)value; }
        }
        #region  [Constructor : HomeScreenImmersive()]
        public HomeScreenImmersive()
        {
           
        }
        #endregion

        #region  [Leaderboard item template]
        /// <summary>
        /// Each call to the factory builds a fresh set of views for a row, so rows do not share
        /// controls. The bindings resolve against the row's Leaderboard item.
        /// </summary>
        DataTemplate CreateLeaderboardItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var rowLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HeightRequest = 40,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };

                var userLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    WidthRequest = 280
                };

                var rankingLabel = new Label
                {
                    WidthRequest = 16,
                    FontSize = 16,
                    MaxLines = 1,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                rankingLabel.SetBinding(Label.TextProperty, nameof(Leaderboard.Ranking));
                userLayout.Children.Add(rankingLabel);

                var userNameLabel = new Label
                {
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    VerticalTextAlignment = TextAlignment.Center,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    MaxLines = 1,
                    FontSize = 16,
                    Margin = new Thickness(4, 0, 4, 0)
                };
                userNameLabel.SetBinding(Label.TextProperty, nameof(Leaderboard.UserName));
                userLayout.Children.Add(userNameLabel);

                // The caption is resolved once, when the row is built, by calling the translation
                // markup extension in code with no service provider.
                var currentUserButton = new Button
                {
                    Text = (string)((IMarkupExtension)new TranslateExtension { Text = "You" }).ProvideValue(null),
                    WidthRequest = 40,
                    HeightRequest = 22,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    CornerRadius = 10,
                    TextColor = Color.White,
                    BackgroundColor = Color.Green,
                    FontSize = 14
                };
                // The badge follows IsCurrentUser, so it appears only on the signed-in learner's
                // row.
                currentUserButton.SetBinding(VisualElement.IsVisibleProperty, nameof(Leaderboard.IsCurrentUser));
                userLayout.Children.Add(currentUserButton);

                rowLayout.Children.Add(userLayout);

                var pointsLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    VerticalTextAlignment = TextAlignment.Center,
                    WidthRequest = 50,
                    Margin = new Thickness(0, 0, 4, 0)
                };
                pointsLabel.SetBinding(Label.TextProperty, nameof(Leaderboard.Points));
                rowLayout.Children.Add(pointsLabel);

                return rowLayout;
            });
        }
        #endregion
    }
}
