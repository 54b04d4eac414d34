/*
 * The small views and values of the classic home screen (HomeScreen): the new-user and pending
 * cards of its carousel and the cards they sit on, the recommended-skill and skill-headline cards,
 * the onboarding tab colours, and the font and radius that its XAML names.
 */
using System;
using CaptivatePrime.Resources;
using Xamarin.Forms;

namespace CaptivatePrime
{
    /// <summary>
    /// Colours of the onboarding tabs above the home carousel: the chosen tab is white with a blue
    /// text, the other has a grey text on no background.
    /// </summary>
    public static class AppColor
    {
        public static readonly Color WHITE = Color.White;

        public static readonly Color ONBOARDINGBORDER = Color.FromHex("#1473E6");

        public static readonly Color ONBOARDINGTEXTLABELCOLOR = Color.FromHex("#6E6E6E");
    }

    /// <summary>
    /// The app's regular font, as the platform names it (see Styles.xaml).
    /// </summary>
    public static class FontNames
    {
        public static readonly string FontRegular = Device.RuntimePlatform == Device.Android
            ? "SourceSansPro-Regular.ttf#SourceSansPro-Regular" : "SourceSansPro-Regular";
    }

    public static class Dimens
    {
        /// <summary>
        /// Corner radius of the home screen's buttons.
        /// </summary>
        public const int BorderRadius = 5;
    }

    /// <summary>
    /// A PanCardView carousel that reports each new position to PositionSelected.
    /// </summary>
    public class HomeCardCarousel : PanCardView.CarouselView
    {
        public Action<object> PositionSelected { get; set; }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == PositionProperty.PropertyName)
            {
                PositionSelected?.Invoke(Position);
            }
        }
    }

    /// <summary>
    /// A card of the home screen: a title over a carousel of its messages (Text, one line a page).
    /// A tap runs Command with CommandParameter.
    /// </summary>
    public class HomeCardView : ContentView
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(
            nameof(Title), typeof(string), typeof(HomeCardView), null, propertyChanged: (b, o, n) => ((HomeCardView)b).titleLabel.Text = (string)n);

        public static readonly BindableProperty TextProperty = BindableProperty.Create(
            nameof(Text), typeof(string), typeof(HomeCardView), null, propertyChanged: (b, o, n) => ((HomeCardView)b).ShowText());

        public static readonly BindableProperty CommandProperty = BindableProperty.Create(
            nameof(Command), typeof(System.Windows.Input.ICommand), typeof(HomeCardView));

        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(
            nameof(CommandParameter), typeof(object), typeof(HomeCardView));

        readonly Label titleLabel = new Label { FontAttributes = FontAttributes.Bold, FontSize = 16 };

        public HomeCardView()
        {
            CarouselView = new HomeCardCarousel { HeightRequest = 60 };
            Padding = new Thickness(15, 10);
            Content = new StackLayout { Spacing = 5, Children = { titleLabel, CarouselView } };
            GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    if (Command?.CanExecute(CommandParameter) == true)
                    {
                        Command.Execute(CommandParameter);
                    }
                })
            });
        }

        public HomeCardCarousel CarouselView { get; }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public System.Windows.Input.ICommand Command
        {
            get { return (System.Windows.Input.ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        /// <summary>
        /// Dark card: dark grey background, white text.
        /// </summary>
        public void SetDarkMode()
        {
            BackgroundColor = Color.FromHex("#323232");
            titleLabel.TextColor = Color.White;
            foreach (var label in CarouselView.ItemsSource ?? new Label[0])
            {
                ((Label)label).TextColor = Color.White;
            }
        }

        void ShowText()
        {
            var color = titleLabel.TextColor;
            var pages = new System.Collections.Generic.List<Label>();
            foreach (var line in (Text ?? string.Empty).Split('\n'))
            {
                pages.Add(new Label { Text = line, TextColor = color, LineBreakMode = LineBreakMode.WordWrap });
            }
            CarouselView.ItemsSource = pages;
        }
    }

    /// <summary>
    /// The empty state of a learner with no learning yet: the new-user message and a link to the
    /// catalogue (the page's BrowseToCatalogCommand, reached through the inherited binding context).
    /// It shows only while the page's IsEmptyStateForNewUser is true.
    /// </summary>
    public class NewUserView : ContentView
    {
        public NewUserView()
        {
            this.SetBinding(IsVisibleProperty, "IsEmptyStateForNewUser");
            var browse = new Button { Text = Strings.Explore };
            browse.SetBinding(Button.CommandProperty, "BrowseToCatalogCommand");
            Content = new StackLayout
            {
                Padding = new Thickness(15, 10),
                Children =
                {
                    new Label { Text = Strings.NewUserLearner, HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.WordWrap },
                    browse
                }
            };
        }
    }

    /// <summary>
    /// A skill the learner has unfinished learning in.
    /// </summary>
    public class RecommendedSkill
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// A headline card's title and the address it opens.
    /// </summary>
    public class SkillHeadline
    {
        public string Title { get; set; }

        public string url { get; set; }
    }

    /// <summary>
    /// A tappable card that shows its binding context's Name (or Title) and raises Tapped.
    /// </summary>
    public abstract class TappableCard : ContentView
    {
        public event EventHandler Tapped;

        protected TappableCard(string textPath)
        {
            var label = new Label { FontSize = 16, LineBreakMode = LineBreakMode.WordWrap };
            label.SetBinding(Label.TextProperty, textPath);
            Content = new Frame { HasShadow = false, Padding = new Thickness(15, 10), CornerRadius = 8, Content = label };
            GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => Tapped?.Invoke(this, EventArgs.Empty)) });
        }
    }

    /// <summary>
    /// Card of a RecommendedSkill.
    /// </summary>
    public class SwipeCardView_RecommendedSkill : TappableCard
    {
        public SwipeCardView_RecommendedSkill() : base(nameof(RecommendedSkill.Name))
        {
        }
    }

    /// <summary>
    /// Card of a SkillHeadline.
    /// </summary>
    public class SkillHeadlineCard : TappableCard
    {
        public SkillHeadlineCard() : base(nameof(SkillHeadline.Title))
        {
        }
    }
}
