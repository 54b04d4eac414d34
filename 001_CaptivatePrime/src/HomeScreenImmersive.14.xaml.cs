using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ReactiveUI;
using ReactiveUI.Legacy;
using CaptivatePrime.Model;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Resources;
using static CaptivatePrime.ViewModels.HomeScreenImmersiveViewModel;
namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomeScreenImmersive : CustomBrandingPage, IViewFor<HomeScreenImmersiveViewModel>
    {
        private static DataTemplate CreateLeaderboardItemTemplate()
        {
            // The factory runs once for each row, so every row gets its own controls, and the
            // bindings resolve against that row's Leaderboard item.
            return new DataTemplate(() =>
            {
                var row = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HeightRequest = 40,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };

                // The fixed width keeps names starting at the same x position on every row, and
                // MaxLines 1 keeps the row within its 40 height.
                var rankingLabel = new Label
                {
                    WidthRequest = 16,
                    FontSize = 16,
                    MaxLines = 1,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                // nameof ties the binding path to the property name, so renaming the property
                // keeps the binding in step.
                rankingLabel.SetBinding(Label.TextProperty, nameof(Leaderboard.Ranking));
                row.Children.Add(rankingLabel);

                // Tail truncation on one line lets long names shorten instead of pushing the
                // points out of the row.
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
                row.Children.Add(userNameLabel);

                var currentUserBadge = new Button
                {
                    Text = (string)new TranslateExtension { Text = "You" }.ProvideValue(null),
                    WidthRequest = 40,
                    HeightRequest = 22,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    CornerRadius = 10,
                    TextColor = Color.White,
                    BackgroundColor = Color.Green,
                    FontSize = 14
                };
                // When the badge is hidden it takes no space, so the points label still sits at
                // the right edge on other learners' rows.
                currentUserBadge.SetBinding(VisualElement.IsVisibleProperty, nameof(Leaderboard.IsCurrentUser));
                row.Children.Add(currentUserBadge);

                // Both the badge and this label expand, so the leftover width is shared between
                // them and the points end up pushed to the right edge.
                var pointsLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    VerticalTextAlignment = TextAlignment.Center,
                    WidthRequest = 50,
                    Margin = new Thickness(0, 0, 4, 0)
                };
                pointsLabel.SetBinding(Label.TextProperty, nameof(Leaderboard.Points));
                row.Children.Add(pointsLabel);

                return row;
            });
        }
    }
}
