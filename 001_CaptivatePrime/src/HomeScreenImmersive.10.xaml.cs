using System.Reactive.Linq; 
using CaptivatePrime.ViewModels;
using FFImageLoading.Forms;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomeScreenImmersive : CustomBrandingPage, IViewFor<HomeScreenImmersiveViewModel>, IActivatable
    {
        public HomeScreenImmersive()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Looks up a resource key in this page's dictionary first, then in the application's, so a
        /// page-level entry overrides an app-wide one. Returns null when neither has the key, and
        /// the casts at the call sites then pass null through, so the binding runs without a
        /// converter or the style is left unset.
        /// </summary>
        private object FindResource(string key)
        {
            object value;
            if (Resources != null && Resources.TryGetValue(key, out value))
            {
                return value;
            }
            if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// Builds one recommendation card in code. Every binding is relative to the card's
        /// BindingContext, which must expose LO and Reason. The page-level commands are taken from
        /// the BindingContext of the named list elements.
        /// </summary>
        private View CreateRecommendationCard()
        {
            var grayText = Color.FromHex("#717171");
            var darkText = Color.FromHex("#292929");

            var card = new StackLayout
            {
                Margin = new Thickness(16, 0, 0, 0),
                WidthRequest = 317
            };
            // Tapping anywhere on the card that no child tap handler claims runs OpenRec on the
            // list's context. The "." binding passes the item bound to the card itself as the
            // parameter.
            var openTap = new TapGestureRecognizer();
            // The command source is RecoAdminList_rc, while enrol and start below use
            // RecoInterestList_rc. Both must share the BindingContext that holds these commands.
            openTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.OpenRec", source: RecoAdminList_rc));
            openTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            card.GestureRecognizers.Add(openTap);

            var frame = new MyFrame
            {
                Margin = new Thickness(16, 0, 0, 0),
                BackgroundColor = Color.White,
                HasShadow = true,
                Padding = new Thickness(0)
            };

            var frameContent = new StackLayout();

            // The tile stacks the full-size image and a centred fallback icon in one
            // AbsoluteLayout, so the icon draws over the image.
            var tile = new AbsoluteLayout();
            var tileImage = new CachedImage
            {
                HeightRequest = 184,
                DownsampleToViewSize = true,
                Aspect = Aspect.AspectFill
            };
            tileImage.SetBinding(CachedImage.SourceProperty, new Binding("LO.ImageUrl"));
            tileImage.SetBinding(VisualElement.BackgroundColorProperty, new Binding("LO.TileColor"));
            // Proportional bounds (0,0,1,1) make the image fill the tile. Its height comes only
            // from HeightRequest 184.
            AbsoluteLayout.SetLayoutFlags(tileImage, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(tileImage, new Rectangle(0, 0, 1, 1));
            tile.Children.Add(tileImage);

            var emptyIcon = new CachedImage { StyleId = "emptyIcon" };
            AbsoluteLayout.SetLayoutFlags(emptyIcon, AbsoluteLayoutFlags.All);
            // With all flags proportional, 0.5 in every slot centres the icon and gives it half
            // the tile's width and height.
            AbsoluteLayout.SetLayoutBounds(emptyIcon, new Rectangle(0.5, 0.5, 0.5, 0.5));
            emptyIcon.SetBinding(CachedImage.SourceProperty, new Binding("LO.EmptyTileIcon"));
            // The icon shows only while LO.EmptyTileIcon is not null, so a tile with an image URL
            // and no empty icon shows just the image.
            emptyIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("LO.EmptyTileIcon", converter: (IValueConverter)FindResource("IsNotNullConverter")));
            tile.Children.Add(emptyIcon);
            frameContent.Children.Add(tile);

            var details = new StackLayout { Margin = new Thickness(16, 10, 0, 16) };

            var titleRow = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal
            };
            var nameLabel = new Label
            {
                StyleId = "LOName",
                HeightRequest = 42,
                WidthRequest = 290
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("LO.Name"));
            nameLabel.Style = (Style)FindResource("labelRegular16");
            nameLabel.MaxLines = 2;
            nameLabel.LineBreakMode = LineBreakMode.TailTruncation;
            nameLabel.TextColor = darkText;
            titleRow.Children.Add(nameLabel);

            // The enrol icon's holder and the busy indicator bind to the same flag with opposite
            // sense. Exactly one of them shows, and while enrolment is pending the icon can't be
            // tapped again.
            var enrollHolder = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand };
            enrollHolder.SetBinding(VisualElement.IsVisibleProperty, new Binding("LO.ActivityIndicatorVisible", converter: (IValueConverter)FindResource("BooleanNegation")));
            var enrollIcon = new CachedImage
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Margin = new Thickness(0, 0, 20, 0),
                VerticalOptions = LayoutOptions.Start,
                HeightRequest = 26,
                WidthRequest = 26,
                DownsampleToViewSize = true,
                Aspect = Aspect.AspectFit
            };
            enrollIcon.SetBinding(CachedImage.SourceProperty, new Binding("LO.LOCardEnrollIcon"));
            // Visibility takes the whole LO object through EnrollCardIconVisible. Changes to LO's
            // inner properties refresh this binding only if the LO reference itself changes.
            enrollIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("LO", converter: (IValueConverter)FindResource("EnrollCardIconVisible")));
            var enrollTap = new TapGestureRecognizer();
            enrollTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.EnrollLO", source: RecoInterestList_rc));
            enrollTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            enrollIcon.GestureRecognizers.Add(enrollTap);
            enrollHolder.Children.Add(enrollIcon);
            titleRow.Children.Add(enrollHolder);

            var enrollPending = new ActivityIndicator
            {
                StyleId = "LoadingenrollPending",
                Margin = new Thickness(0, 0, 20, 0),
                HeightRequest = 26,
                WidthRequest = 26,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            // IsRunning and IsVisible both follow the flag, so the spinner doesn't animate while
            // hidden.
            enrollPending.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("LO.ActivityIndicatorVisible"));
            enrollPending.SetBinding(VisualElement.IsVisibleProperty, new Binding("LO.ActivityIndicatorVisible"));
            titleRow.Children.Add(enrollPending);
            details.Children.Add(titleRow);

            var skillLabel = new Label { StyleId = "RecSkillLabel3" };
            // The label is passed as converterParameter so the converter can act on the label
            // itself. The same applies to the other converters below that receive their view.
            skillLabel.SetBinding(Label.TextProperty, new Binding("LO.LearningObjSkills", converter: (IValueConverter)FindResource("RecSkillName"), converterParameter: skillLabel));
            skillLabel.TextColor = grayText;
            skillLabel.FontSize = 14;
            skillLabel.MaxLines = 1;
            details.Children.Add(skillLabel);

            var infoRow = new StackLayout { Orientation = StackOrientation.Horizontal };

            var datePublished = new Label { StyleId = "DatePublished3" };
            datePublished.SetBinding(Label.TextProperty, new Binding("LO.DatePublished", converter: (IValueConverter)FindResource("DatePublishedConverter"), converterParameter: datePublished));
            datePublished.TextColor = grayText;
            datePublished.FontSize = 14;
            datePublished.MaxLines = 1;
            datePublished.MinimumWidthRequest = 50;
            // The negative right margin and the dots' negative margins pull the " · " separators
            // close to the text beside them. A dot of 18pt shifted up 2.5 keeps it level with the
            // 14pt text.
            datePublished.Margin = new Thickness(0, 0, -5, 0);
            infoRow.Children.Add(datePublished);

            var authorDot = new Label
            {
                Text = " · ",
                FontAttributes = FontAttributes.Bold,
                FontSize = 18,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, -2.5, -5, 0)
            };
            // The author dot hides when AuthorNames is null. An empty, non-null list still shows
            // it.
            authorDot.SetBinding(VisualElement.IsVisibleProperty, new Binding("LO.AuthorNames", converter: (IValueConverter)FindResource("IsNotNullConverter")));
            infoRow.Children.Add(authorDot);

            var authorLabel = new Label
            {
                StyleId = "authorLabel_reco3",
                HeightRequest = 18
            };
            authorLabel.SetBinding(Label.TextProperty, new Binding("LO.AuthorNames", converter: (IValueConverter)FindResource("AuthorList"), converterParameter: authorLabel));
            authorLabel.MaxLines = 1;
            authorLabel.LineBreakMode = LineBreakMode.TailTruncation;
            authorLabel.TextColor = grayText;
            authorLabel.FontSize = 14;
            infoRow.Children.Add(authorLabel);

            var durationDot = new Label
            {
                Text = " · ",
                FontAttributes = FontAttributes.Bold,
                FontSize = 18,
                VerticalOptions = LayoutOptions.Center
            };
            // The duration dot's visibility depends on the whole LO object, not only on Duration.
            durationDot.SetBinding(VisualElement.IsVisibleProperty, new Binding("LO", converter: (IValueConverter)FindResource("IsDotVisible")));
            durationDot.Margin = new Thickness(0, -2.5, 0, 0);
            infoRow.Children.Add(durationDot);

            var courseTime = new Label { StyleId = "courseTimeLabel3" };
            courseTime.SetBinding(Label.TextProperty, new Binding("LO.Duration", converter: (IValueConverter)FindResource("MinutesConverter")));
            courseTime.TextColor = grayText;
            courseTime.FontSize = 14;
            courseTime.MaxLines = 1;
            courseTime.MinimumWidthRequest = 50;
            courseTime.Margin = new Thickness(-5, 0, 20, 0);
            infoRow.Children.Add(courseTime);
            details.Children.Add(infoRow);

            // The -8 top margin draws this row up under the info row. The fixed height 30 matches
            // the button's height.
            var actionRow = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(0, -8, 0, 0),
                HeightRequest = 30
            };
            var reasonHolder = new StackLayout
            {
                WidthRequest = 250,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            var reasonLabel = new Label { StyleId = "progressLabel3" };
            // Reason is bound on the card's context itself, not on LO.
            reasonLabel.SetBinding(Label.TextProperty, new Binding("Reason", converter: (IValueConverter)FindResource("LocalisedReason")));
            reasonLabel.MaxLines = 2;
            reasonLabel.LineBreakMode = LineBreakMode.TailTruncation;
            reasonLabel.VerticalOptions = LayoutOptions.EndAndExpand;
            reasonLabel.TextColor = darkText;
            reasonLabel.FontSize = 14;
            reasonHolder.Children.Add(reasonLabel);
            actionRow.Children.Add(reasonHolder);

            var startButton = new Button { StyleId = "recoButton13" };
            // The text, font size and width all come from LO through converters, so the button
            // resizes to fit its label. Its width binding overrides any fixed width.
            startButton.SetBinding(Button.TextProperty, new Binding("LO", converter: (IValueConverter)FindResource("RecoButtonName"), converterParameter: startButton));
            startButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.HomeStartButton", source: RecoInterestList_rc));
            startButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            startButton.TextColor = Color.White;
            startButton.Margin = new Thickness(10, 0, 20, 0);
            startButton.SetBinding(Button.FontSizeProperty, new Binding("LO", converter: (IValueConverter)FindResource("ImmersiveButtonFont"), converterParameter: startButton));
            startButton.HorizontalOptions = LayoutOptions.EndAndExpand;
            startButton.VerticalOptions = LayoutOptions.Start;
            startButton.BackgroundColor = Color.FromHex("#4183CF");
            // BorderRadius is set through SetValue with an int. Half of the 30 height would give
            // fully round ends, and 16 comes close to that.
            startButton.SetValue(Button.BorderRadiusProperty, 16);
            startButton.SetBinding(VisualElement.WidthRequestProperty, new Binding("LO", converter: (IValueConverter)FindResource("ImmersiveButtonWidth"), converterParameter: startButton));
            startButton.HeightRequest = 30;
            actionRow.Children.Add(startButton);
            details.Children.Add(actionRow);

            frameContent.Children.Add(details);
            frame.Content = frameContent;
            card.Children.Add(frame);
            return card;
        }
    }
}
