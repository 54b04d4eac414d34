using System;
using ReactiveUI;
using Splat;
using Xamarin.Forms;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Resources;
using FFImageLoading.Forms;
using Xamarin.Forms.Xaml;
using System.Reactive.Linq;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CourseFeedback : CustomContentPage,IViewFor<CourseFeedbackViewModel>
	{
        CourseFeedbackViewModel cfViewModel;      

        StackLayout MessagerImage;
        StackLayout SubmitImage;
        StackLayout feedback;
        StackLayout QuestionPages;
        ActivityIndicator Loading;
        StackLayout HomeContent;
        StackLayout Question;
        StackLayout slider;
        Slider slider1;
        Label sliderLabel;
        RadioGroupDemo radioButton;
        StackLayout entryBox;
        Editor editor;
        Label characterLimit;
        Button nextButton;
        Button disabledButton;
        StackLayout skipOptional;

        public CourseFeedbackViewModel ViewModel
        {
            get { return (CourseFeedbackViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(nameof(ViewModel), typeof(CourseFeedbackViewModel), typeof(CourseFeedback), null, BindingMode.OneWay);

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (CourseFeedbackViewModel)value; }
        }

        public CourseFeedback ()
		{
			InitializeComponent ();
            // String bindings such as "Next", "Close" and "SliderValue" resolve against this view
            // model, not against the ViewModel property.
            BindingContext = this.cfViewModel = new CourseFeedbackViewModel();
            NavigationPage.SetHasBackButton(this, false);
            BackgroundColor = Color.White;
            this.WhenActivated(disposables => { });
            // Must stay after InitializeComponent, which creates slider; before it the field is
            // still null.
            cfViewModel.CurrentPage = slider;            
        }

        static string Translate(string key)
        {
            return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
        }

        static T GetResource<T>(string key)
        {
            return (T)Application.Current.Resources[key];
        }

        void InitializeComponent()
        {
            NavigationPage.SetHasNavigationBar(this, true);
            NavigationPage.SetHasBackButton(this, false);
            BackgroundColor = Color.White;

            var rootLayout = new StackLayout { Orientation = StackOrientation.Vertical };

            MessagerImage = new StackLayout
            {
                IsVisible = true,
                BackgroundColor = Color.FromHex("#1CB78D"),
                HeightRequest = 288
            };
            MessagerImage.Children.Add(new CachedImage
            {
                Source = "messenger.png",
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Aspect = Aspect.AspectFit
            });
            rootLayout.Children.Add(MessagerImage);

            SubmitImage = new StackLayout
            {
                IsVisible = false,
                BackgroundColor = Color.FromHex("#1CB78D"),
                HeightRequest = 288
            };
            SubmitImage.Children.Add(new CachedImage
            {
                Source = "submitted.png",
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Aspect = Aspect.AspectFit
            });
            rootLayout.Children.Add(SubmitImage);

            var contentLayout = new StackLayout
            {
                Margin = new Thickness(16, 16, 16, 12),
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White
            };

            // Thank-you screen after submitting
            feedback = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                IsVisible = false
            };
            feedback.Children.Add(new Label
            {
                Text = Translate("FeedbackSubmitted"),
                Style = GetResource<Style>("labelRegular16"),
                FontSize = 26,
                TextColor = Color.FromHex("#0F0F0F"),
                HorizontalOptions = LayoutOptions.Center
            });
            feedback.Children.Add(new Label
            {
                Text = Translate("CloseAndContinue"),
                Style = GetResource<Style>("labelRegular16"),
                FontSize = 18,
                TextColor = Color.Default,
                HorizontalOptions = LayoutOptions.Center
            });
            var closeButton = new Button
            {
                Text = Translate("Close"),
                BorderRadius = 3,
                BackgroundColor = Color.FromHex("#CDCDCD"),
                Style = GetResource<Style>("textButton"),
                FontSize = 18,
                TextColor = Color.FromHex("#565656"),
                VerticalOptions = LayoutOptions.EndAndExpand
            };
            closeButton.SetBinding(Button.CommandProperty, "Close");
            feedback.Children.Add(closeButton);
            contentLayout.Children.Add(feedback);

            // Loading state
            QuestionPages = new StackLayout { IsVisible = false };
            var loadingTitle = new Label
            {
                Style = GetResource<Style>("labelRegular16"),
                FontSize = 26,
                TextColor = Color.FromHex("#0F0F0F")
            };
            loadingTitle.SetBinding(Label.TextProperty, "LOFeedback");
            QuestionPages.Children.Add(loadingTitle);
            var loadingProgress = new CustomProgressBar
            {
                HeightRequest = 20,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsVisible = true
            };
            loadingProgress.SetBinding(ProgressBar.ProgressProperty, "ProgressValue");
            QuestionPages.Children.Add(loadingProgress);
            Loading = new ActivityIndicator
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                IsRunning = true,
                IsVisible = true
            };
            QuestionPages.Children.Add(Loading);
            contentLayout.Children.Add(QuestionPages);

            // Start screen
            HomeContent = new StackLayout
            {
                IsVisible = true,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            var homeTitle = new Label
            {
                Style = GetResource<Style>("labelRegular16"),
                FontSize = 26,
                TextColor = Color.FromHex("#0F0F0F")
            };
            homeTitle.SetBinding(Label.TextProperty, "LOFeedback");
            HomeContent.Children.Add(homeTitle);
            var provideFeedbackLabel = new Label
            {
                Style = GetResource<Style>("labelRegular16"),
                FontSize = 18,
                TextColor = Color.FromHex("#565656")
            };
            provideFeedbackLabel.SetBinding(Label.TextProperty, "ProvideFeedback");
            HomeContent.Children.Add(provideFeedbackLabel);
            var courseNameLabel = new Label
            {
                Style = GetResource<Style>("labelSemibold16"),
                FontSize = 18,
                TextColor = Color.FromHex("#565656")
            };
            courseNameLabel.SetBinding(Label.TextProperty, "LoName");
            HomeContent.Children.Add(courseNameLabel);
            var mandatoryText = new FormattedString();
            mandatoryText.Spans.Add(new Span { Text = Translate("MandatoryMarked") });
            mandatoryText.Spans.Add(new Span { Text = " *", TextColor = Color.FromHex("#C90000") });
            HomeContent.Children.Add(new Label
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                TextColor = Color.FromHex("#565656"),
                Style = GetResource<Style>("labelRegular16"),
                FontSize = 18,
                Margin = new Thickness(0, 16, 0, 0),
                FormattedText = mandatoryText
            });
            var proceedButton = new Button
            {
                BackgroundColor = Color.FromHex("#4283D0"),
                HeightRequest = 48,
                WidthRequest = 312,
                BorderRadius = 3,
                Text = Translate("Proceed"),
                Style = GetResource<Style>("textButton"),
                TextColor = Color.White,
                FontSize = 18,
                Margin = new Thickness(0, 47, 0, 0)
            };
            proceedButton.SetBinding(Button.CommandProperty, "Proceed");
            HomeContent.Children.Add(proceedButton);
            var laterButton = new Button
            {
                Text = Translate("DoItLater"),
                Style = GetResource<Style>("buttonRegular-12"),
                TextColor = Color.FromHex("#4990E2"),
                FontSize = 16,
                VerticalOptions = LayoutOptions.End
            };
            laterButton.SetBinding(Button.CommandProperty, "Cancel");
            HomeContent.Children.Add(laterButton);
            contentLayout.Children.Add(HomeContent);

            // Question screen
            Question = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                IsVisible = false
            };
            var questionTitle = new Label
            {
                Style = GetResource<Style>("labelRegular16"),
                FontSize = 26,
                TextColor = Color.FromHex("#0F0F0F")
            };
            questionTitle.SetBinding(Label.TextProperty, "LOFeedback");
            Question.Children.Add(questionTitle);
            var questionProgress = new CustomProgressBar
            {
                HeightRequest = 20,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                IsVisible = true
            };
            questionProgress.SetBinding(ProgressBar.ProgressProperty, "ProgressValue");
            Question.Children.Add(questionProgress);

            var mandatoryQuestionLabel = new Label
            {
                Style = GetResource<Style>("labelRegular16"),
                FontSize = 18,
                TextColor = Color.FromHex("#565656")
            };
            mandatoryQuestionLabel.SetBinding(VisualElement.IsVisibleProperty, "QuestionMandatory");
            var questionTextSpan = new Span();
            questionTextSpan.SetBinding(Span.TextProperty, "QuestionText");
            var mandatoryQuestionText = new FormattedString();
            mandatoryQuestionText.Spans.Add(questionTextSpan);
            mandatoryQuestionText.Spans.Add(new Span { Text = "*", TextColor = Color.FromHex("#C90000") });
            mandatoryQuestionLabel.FormattedText = mandatoryQuestionText;
            Question.Children.Add(mandatoryQuestionLabel);

            var optionalQuestionLabel = new Label
            {
                Style = GetResource<Style>("labelRegular16"),
                FontSize = 18,
                TextColor = Color.FromHex("#565656")
            };
            optionalQuestionLabel.SetBinding(Label.TextProperty, "QuestionText");
            optionalQuestionLabel.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("QuestionMandatory", converter: GetResource<IValueConverter>("BooleanNegation")));
            Question.Children.Add(optionalQuestionLabel);

            slider = new StackLayout { IsVisible = false };
            var sliderCaptions = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(0, 16, 0, 0)
            };
            sliderCaptions.Children.Add(new Label
            {
                Text = Translate("NotLikely"),
                Style = GetResource<Style>("labelRegular16"),
                TextColor = Color.FromHex("#9A9A9A")
            });
            sliderCaptions.Children.Add(new Label
            {
                Text = Translate("ExtremelyLikely"),
                Style = GetResource<Style>("labelRegular16"),
                TextColor = Color.FromHex("#9A9A9A"),
                HorizontalOptions = LayoutOptions.EndAndExpand
            });
            slider.Children.Add(sliderCaptions);
            slider1 = new Slider { HeightRequest = 50 };
            slider1.SetBinding(Slider.ValueProperty, "SliderValue");
            slider1.ValueChanged += HandleValueChanged;
            slider.Children.Add(slider1);
            sliderLabel = new Label
            {
                Text = "5",
                Style = GetResource<Style>("labelSemibold16"),
                FontSize = 18,
                TextColor = Color.FromHex("#565656"),
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            slider.Children.Add(sliderLabel);
            Question.Children.Add(slider);

            var radioLayout = new StackLayout();
            radioButton = new RadioGroupDemo { IsVisible = false };
            radioLayout.Children.Add(radioButton);
            Question.Children.Add(radioLayout);

            entryBox = new StackLayout
            {
                IsVisible = false,
                Padding = new Thickness(1),
                BackgroundColor = new OnPlatform<Color> { iOS = Color.Black }
            };
            editor = new Editor
            {
                HeightRequest = 200,
                Placeholder = Translate("QualitativeQuestionPlaceHolder"),
                FontAttributes = FontAttributes.Italic,
                FontSize = 14,
                BackgroundColor = new OnPlatform<Color> { iOS = Color.White }
            };
            editor.SetBinding(Editor.TextProperty, "Answer");
            editor.TextChanged += EditorTextChanged;
            entryBox.Children.Add(editor);
            Question.Children.Add(entryBox);

            characterLimit = new Label
            {
                IsVisible = false,
                Style = GetResource<Style>("labelRegular16"),
                FontSize = 12,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                TextColor = Color.FromHex("#9A9A9A")
            };
            var characterLimitText = new FormattedString();
            characterLimitText.Spans.Add(new Span { Text = "*" });
            characterLimitText.Spans.Add(new Span { Text = Translate("CharacterLimit") });
            characterLimit.FormattedText = characterLimitText;
            Question.Children.Add(characterLimit);

            var navigationButtons = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.EndAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            var backButton = new Button
            {
                Text = Translate("Back"),
                IsVisible = true,
                BackgroundColor = Color.FromHex("#CDCDCD"),
                BorderRadius = 3,
                Style = GetResource<Style>("textButton"),
                TextColor = Color.FromHex("#565656"),
                FontSize = 18,
                HeightRequest = 48,
                WidthRequest = 150
            };
            backButton.SetBinding(Button.CommandProperty, "Back");
            navigationButtons.Children.Add(backButton);
            nextButton = new Button
            {
                Text = Translate("Next"),
                IsVisible = false,
                BackgroundColor = Color.FromHex("#4283D0"),
                BorderRadius = 3,
                Style = GetResource<Style>("textButton"),
                TextColor = Color.White,
                FontSize = 18,
                HeightRequest = 48,
                WidthRequest = 150,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            nextButton.SetBinding(Button.CommandProperty, "Next");
            navigationButtons.Children.Add(nextButton);
            disabledButton = new Button
            {
                Text = Translate("Next"),
                IsVisible = false,
                IsEnabled = false,
                BackgroundColor = Color.FromHex("#DEEDED"),
                BorderRadius = 3,
                Style = GetResource<Style>("textButton"),
                TextColor = Color.FromHex("#CDCDCD"),
                FontSize = 18,
                HeightRequest = 48,
                WidthRequest = 150,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            navigationButtons.Children.Add(disabledButton);
            Question.Children.Add(navigationButtons);

            skipOptional = new StackLayout { IsVisible = false };
            var skipButton = new Button
            {
                Text = Translate("SkipOptional"),
                Style = GetResource<Style>("buttonRegular-12"),
                TextColor = Color.FromHex("#4990E2"),
                FontSize = 18,
                VerticalOptions = LayoutOptions.End
            };
            skipButton.SetBinding(Button.CommandProperty, "Skip");
            skipOptional.Children.Add(skipButton);
            Question.Children.Add(skipOptional);

            contentLayout.Children.Add(Question);
            rootLayout.Children.Add(contentLayout);

            Content = new ScrollView { Content = rootLayout };
        }

        void HandleValueChanged(object sender, ValueChangedEventArgs e)
        {
            // Writing the rounded value raises ValueChanged again; the second pass already gets a
            // whole number, so it stops there. Math.Round uses banker's rounding, e.g. 2.5 becomes
            // 2.
            slider1.Value = Convert.ToDouble(Math.Round(e.NewValue, 0));
            // Floor of the raw value, e.g. 2.7 shows "2" briefly, then "3" on the re-raised event.
            sliderLabel.Text = Math.Floor(e.NewValue).ToString();
        }
        void EditorTextChanged(object sender, TextChangedEventArgs e)
        {
            // Remaining characters out of 255; null text counts as 0, e.g. 10 characters gives
            // "255/245".
            characterLimit.Text = "255/" + (255 - (editor.Text?.Length ?? 0));
        }
    }
}
