using System;
using System.Reactive.Disposables;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FFImageLoading.Forms;

using CaptivatePrime.ViewModels;
using System.Threading.Tasks;
using CaptivatePrime.Model;
using System.Linq;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class HomeScreenImmersive : CustomBrandingPage, IViewFor<HomeScreenImmersiveViewModel>
	{
		/// <summary>
		/// Page for the immersive home screen; ViewModel is expected to be set before activation,
		/// since the activation block reads it without a null check.
		/// </summary>
		public HomeScreenImmersive ()
		{
            InitializeComponent ();

            this.WhenActivated(d =>
            {
                // Runs off the activation callback, so AlertClose below runs at once and does not
                // wait for the delays.
                Task.Run(async () =>
                {
                    // A short pause before the first check of the list gives the view model a
                    // moment to fill it; an empty list at this point skips the scroll and the tab
                    // indicator message.
                    await Task.Delay(100);
                    if (!ViewModel.learningObjectSet.IsEmpty())
                    {
                        // A further wait of about 2.2 seconds, 2.3 in total, before scrolling; the
                        // list is checked again with null guards because it may have changed or
                        // been cleared during the wait.
                        await Task.Delay(2200);
                        if (ViewModel?.learningObjectSet?.Any() ?? false)
                            FlowListViewImmer.ScrollTo(ViewModel.learningObjectSet.Cast<object>().First(), ScrollToPosition.MakeVisible, true);

                        // Android never receives the UpdateTabIndicator message; every other
                        // platform gets it once the first card has been scrolled into view.
                        if (!Device.RuntimePlatform.Equals(Device.Android))
                            MessagingCenter.Send(this, MessageTypes.UpdateTabIndicator);
                    }
                });
                // Runs on each activation, independent of whether the delayed scroll happens.
                this.ViewModel.AlertClose();
            });
        }

        /// <summary>
        /// Builds the card template for the list. Each card's BindingContext is one recommendation
        /// item with an LO property for the course and a Reason property for why it was
        /// recommended.
        /// </summary>
        DataTemplate LoadDataTemplate()
        {
            return new DataTemplate(() =>
            {
                StackLayout mainContent = new StackLayout()
                {
                    Margin = new Thickness(16, 0, 0, 0)
                };
                mainContent.WidthRequest = 317.0;

                var tap = new TapGestureRecognizer();
                // Commands live on the page's view model, not on the item, so the binding reaches
                // it through RecoInterestList_rc's BindingContext; the tapped item itself goes in
                // as the parameter.
                tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding
                {
                    Source = RecoInterestList_rc,
                    Path = "BindingContext.OpenRec",
                });
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding
                {
                    Path = "."
                });
                mainContent.GestureRecognizers.Add(tap);

                MyFrame outerFrame = new MyFrame
                {
                    BackgroundColor = Color.White,
                    HasShadow = true,
                    Padding = new Thickness(0),
                    Margin = new Thickness(16, 0, 0, 0)
                };

                StackLayout innmerFrame = new StackLayout();

                CachedImage courseImage = new CachedImage
                {
                    HeightRequest = 184,
                    DownsampleToViewSize = true,
                    Aspect = Aspect.AspectFill
                };
                courseImage.SetBinding(CachedImage.SourceProperty, new Binding("LO.ImageUrl"));
                courseImage.SetBinding(VisualElement.BackgroundColorProperty, new Binding("LO.TileColor"));

                AbsoluteLayout innerLayout = new AbsoluteLayout();
                // Proportional bounds (0, 0, 1, 1) make the picture fill the whole absolute
                // layout.
                innerLayout.Children.Add(courseImage, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

                CachedImage emptyIcon = new CachedImage();
                emptyIcon.SetBinding(CachedImage.SourceProperty, "LO.EmptyTileIcon");
                // The placeholder icon shows only when the item supplies one, and sits centred at
                // half the width and height of the image area.
                emptyIcon.SetBinding(CachedImage.IsVisibleProperty, new Binding("LO.EmptyTileIcon", converter: (IValueConverter)Resources["IsNotNullConverter"]));
                AbsoluteLayout.SetLayoutFlags(emptyIcon, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds(emptyIcon, new Rectangle(0.5, 0.5, 0.5, 0.5));
                innerLayout.Children.Add(emptyIcon);

                StackLayout ImmerFrameStackLayout = new StackLayout
                {
                    Margin = new Thickness(16, 10, 0, 16)
                };

                StackLayout enrollFrameLayout = new StackLayout() { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Horizontal };
                Label recoSkillLabel_rc = new Label
                {
                    HeightRequest = 42,
                    WidthRequest = 290,
                    Style = (Style)Application.Current.Resources["labelRegular16"],
                    MaxLines = 2,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    TextColor = Color.FromHex("#292929")
                };
                recoSkillLabel_rc.SetBinding(Label.TextProperty, new Binding("LO.Name"));
                enrollFrameLayout.Children.Add(recoSkillLabel_rc);

                StackLayout EnrollIconLayout = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand };
                // The enroll icon and the spinner bind to the same flag, one negated, so exactly
                // one of them is shown while an enroll is pending or not.
                EnrollIconLayout.SetBinding(StackLayout.IsVisibleProperty, new Binding("LO.ActivityIndicatorVisible", converter: (IValueConverter)Resources["BooleanNegation"]));

                ActivityIndicator enrollPending = new ActivityIndicator()
                {
                    Margin = new Thickness(0, 0, 20, 0),
                    HeightRequest = 26,
                    WidthRequest = 26,
                    HorizontalOptions = LayoutOptions.EndAndExpand
                };
                enrollPending.SetBinding(ActivityIndicator.IsRunningProperty, new Binding("LO.ActivityIndicatorVisible"));

                enrollPending.SetBinding(ActivityIndicator.IsVisibleProperty, new Binding("LO.ActivityIndicatorVisible"));

                CachedImage recoFeedback_rc = new CachedImage
                {
                    Margin = new Thickness(0, 0, 20, 0),
                    HeightRequest = 26,
                    WidthRequest = 26,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Start,
                    DownsampleToViewSize = true,
                    Aspect = Aspect.AspectFit
                };

                recoFeedback_rc.SetBinding(CachedImage.SourceProperty, new Binding("LO.LOCardEnrollIcon"));
                // The converter receives the whole LO, so visibility can depend on more than the
                // icon source.
                recoFeedback_rc.SetBinding(CachedImage.IsVisibleProperty, new Binding("LO", converter: (IValueConverter)Resources["EnrollCardIconVisible"]));

                // Tapping the enroll icon sends the item to EnrollLO on the page's view model, the
                // same way the card tap reaches OpenRec.
                var TapGestureRecognizer1 = new TapGestureRecognizer();
                TapGestureRecognizer1.SetBinding(TapGestureRecognizer.CommandProperty, new Binding
                {
                    Source = RecoInterestList_rc,
                    Path = "BindingContext.EnrollLO",
                });
                TapGestureRecognizer1.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding
                {
                    Path = "."
                });
                recoFeedback_rc.GestureRecognizers.Add(TapGestureRecognizer1);
                EnrollIconLayout.Children.Add(recoFeedback_rc);
                enrollFrameLayout.Children.Add(EnrollIconLayout);
                enrollFrameLayout.Children.Add(enrollPending);
                ImmerFrameStackLayout.Children.Add(enrollFrameLayout);

                Label recoSkillLabel = new Label();

                // The label is passed as the converter parameter, so the converter can act on the
                // label itself and not only return text.
                recoSkillLabel.SetBinding(Label.TextProperty, new Binding(
                        "LO.LearningObjSkills",
                        converter: (IValueConverter)Resources["RecSkillName"],
                        converterParameter: recoSkillLabel
                    ));

                recoSkillLabel.TextColor = Color.FromRgb(113, 113, 113);
                recoSkillLabel.FontSize = 14;
                recoSkillLabel.MaxLines = 1;
                ImmerFrameStackLayout.Children.Add(recoSkillLabel);

                StackLayout recoLayout = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal
                };

                // The negative right margin pulls the following dot closer; the dot's own margins
                // offset it by 2.5 upward so the bold 18 point glyph lines up with the 14 point
                // text.
                Label publishedOnLabel = new Label
                {
                    MinimumWidthRequest = 50,
                    Margin = new Thickness(0, 0, -5, 0)
                };
                publishedOnLabel.SetBinding(Label.TextProperty, new Binding
                {
                    Path = "LO.DatePublished",
                    Converter = (IValueConverter)Resources["DatePublishedConverter"],
                    ConverterParameter = publishedOnLabel
                });
                publishedOnLabel.TextColor = Color.FromRgb(113, 113, 113);
                publishedOnLabel.FontSize = 14;
                publishedOnLabel.MaxLines = 1;
                recoLayout.Children.Add(publishedOnLabel);

                var seperatorLabel = new Label()
                {
                    Text = " · ",
                    FontAttributes = (FontAttributes)new FontAttributesConverter().ConvertFromInvariantString("Bold"),
                    FontSize = 18,
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(0, -2.5, -5, 0)
                };

                // The first dot is shown only when author names exist, so no stray separator
                // follows the date.
                seperatorLabel.SetBinding(Label.IsVisibleProperty, new Binding(
                    "LO.AuthorNames",
                    converter: (IValueConverter)Application.Current.Resources["IsNotNullConverter"]));
                recoLayout.Children.Add(seperatorLabel);

                Label authorLabel_reco = new Label
                {
                    HeightRequest = 18
                };
                authorLabel_reco.SetBinding(Label.TextProperty, new Binding(
                        "LO.AuthorNames",
                        converter: (IValueConverter)Resources["AuthorList"],
                        converterParameter: authorLabel_reco
                    ));
                authorLabel_reco.MaxLines = 1;
                authorLabel_reco.LineBreakMode = LineBreakMode.TailTruncation;
                authorLabel_reco.TextColor = Color.FromRgb(113, 113, 113);
                authorLabel_reco.FontSize = 14;
                recoLayout.Children.Add(authorLabel_reco);

                var seperatorLabel_reco2 = new Label()
                {
                    Text = " · ",
                    FontAttributes = (FontAttributes)new FontAttributesConverter().ConvertFromInvariantString("Bold"),
                    FontSize = 18,
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(0, -2.5, 0, 0)
                };

                // The second dot takes the whole LO, since whether it shows depends on authors and
                // duration together.
                seperatorLabel_reco2.SetBinding(Label.IsVisibleProperty, new Binding(
                    "LO",
                    converter: (IValueConverter)Resources["IsDotVisible"]));
                recoLayout.Children.Add(seperatorLabel_reco2);

                // The left margin of -5 matches the -5 right margin of the dots, keeping spacing
                // even around each separator.
                Label hoursLabel_reco1 = new Label
                {
                    MinimumWidthRequest = 50,
                    Margin = new Thickness(-5, 0, 20, 0)
                };
                hoursLabel_reco1.SetBinding(Label.TextProperty, new Binding(
                               "LO.Duration",
                               converter: (IValueConverter)Resources["MinutesConverter"]));
                hoursLabel_reco1.TextColor = Color.FromRgb(113, 113, 113);
                hoursLabel_reco1.FontSize = 14;
                hoursLabel_reco1.MaxLines = 1;
                recoLayout.Children.Add(hoursLabel_reco1);
                ImmerFrameStackLayout.Children.Add(recoLayout);

                // The negative top margin pulls the reason row up under the metadata row; its
                // height of 30 matches the button height.
                StackLayout reasonLayout = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Margin = new Thickness(0, -8, 0, 0),
                    HeightRequest = 30
                };

                StackLayout InnerreasonLayout = new StackLayout
                {
                    WidthRequest = 250,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                };

                Label reason = new Label
                {
                    MaxLines = 2,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    TextColor = Color.FromRgb(41, 41, 41),
                    FontSize = 14
                };
                // Reason is read from the item, not from LO, and goes through a converter for
                // localisation.
                reason.SetBinding(Label.TextProperty, new Binding("Reason", converter: (IValueConverter)Resources["LocalisedReason"]));

                InnerreasonLayout.Children.Add(reason);

                reasonLayout.Children.Add(InnerreasonLayout);

                Button recoButton1 = new Button
                {
                    BackgroundColor = Color.FromRgb(65, 131, 207),
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Start,
                    Margin = new Thickness(10, 0, 20, 0),
                    BorderRadius = 16
                };
                // Text, font size and width of the start button all come from converters on the
                // same LO and receive the button, so its label and size can change with the course
                // state.
                recoButton1.SetBinding(Button.TextProperty, new Binding("LO", converter: (IValueConverter)Resources["RecoButtonName"], converterParameter: recoButton1));
                // Uses an explicit source so the command resolves against the page's view model
                // while the parameter stays the item.
                recoButton1.SetBinding(Button.CommandProperty, new Binding("BindingContext.HomeStartButton", source: RecoInterestList_rc));
                recoButton1.SetBinding(Button.CommandParameterProperty, new Binding("."));
                recoButton1.SetBinding(Button.FontSizeProperty, new Binding("LO", converter: (IValueConverter)Resources["ImmersiveButtonFont"], converterParameter: recoButton1));
                recoButton1.SetBinding(Button.WidthRequestProperty, new Binding("LO", converter: (IValueConverter)Resources["ImmersiveButtonWidth"], converterParameter: recoButton1));
                recoButton1.HeightRequest = 30;
                reasonLayout.Children.Add(recoButton1);

                ImmerFrameStackLayout.Children.Add(reasonLayout);
                // Order matters: the image block sits above the text block inside the white
                // shadowed frame.
                innmerFrame.Children.Add(innerLayout);
                innmerFrame.Children.Add(ImmerFrameStackLayout);
                outerFrame.Content = innmerFrame;
                mainContent.Children.Add(outerFrame);

                return mainContent;
            });
        }
    }
}
