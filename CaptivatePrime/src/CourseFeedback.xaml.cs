/*
 * Builds the course-feedback page in code and lets the view model move it through its states: a
 * start screen, a loading state, a question screen, and a thank-you screen. Each state is a
 * StackLayout whose visibility is switched by subscriptions to boolean flags on the view model,
 * and each handler resets its flag once it has acted. For each question the handlers choose which
 * input is shown (slider, radio group or text editor) and set isMandatory and isSlider.
 * EditorTextChanged reads those two fields to decide whether typing unlocks Next. Radio answers
 * are written into the view model's quesDetails, and getCurrentAnswer reads them back from there.
 * InitializeComponent must run before the subscriptions are made, because the handlers use the
 * fields it fills.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XamForms.Controls;
using ReactiveUI;
using System;
using CaptivatePrime.Services;
using CaptivatePrime.ViewModels;
using System.Reactive.Linq;
using CaptivatePrime.Helpers;
using CaptivatePrime.Views;
using CaptivatePrime.Resources;
using System.Linq;
using System.Collections.Generic;
using Splat;
using FFImageLoading.Forms;

namespace CaptivatePrime

{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CourseFeedback : CustomContentPage , IViewFor<CourseFeedbackViewModel>, IActivatable
    {
        /// <summary>
        /// Two-way bindable property with a null default. The CLR wrapper below is the only place
        /// where BindingContext is kept in step with it.
        /// </summary>
        public static readonly BindableProperty ViewModelProperty =
            BindableProperty.Create(nameof(ViewModel), typeof(CourseFeedbackViewModel), typeof(CourseFeedback), null, BindingMode.TwoWay, null);

        /// <summary>
        /// A binding that writes ViewModelProperty calls SetValue directly and skips this setter,
        /// so BindingContext follows the view model only when the property is assigned through this
        /// wrapper or IViewFor.ViewModel.
        /// </summary>
        public CourseFeedbackViewModel ViewModel
        {
            get { return (CourseFeedbackViewModel)GetValue(ViewModelProperty); }
            set
            {
                SetValue(ViewModelProperty, value);
                // BindingContext follows ViewModel so that XAML bindings and the reactive handlers
                // use the same instance.
                this.BindingContext = ViewModel;
            }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            // The cast throws if the object is not a CourseFeedbackViewModel. A null value clears
            // the view model.
            set { ViewModel = (CourseFeedbackViewModel)value; }
        }

        /// <summary>
        /// These sections and controls are created in InitializeComponent. Every flag handler
        /// dereferences them, so they stay null until it has run.
        /// </summary>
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

        /// <summary>
        /// Page-side state for the current question. The question-type handlers set it, and
        /// EditorTextChanged reads it to decide whether an empty editor blocks Next.
        /// </summary>
        public bool isMandatory = false;
        public bool isSlider = false;
        /// <summary>
        /// This is the character cap enforced in EditorTextChanged.
        /// </summary>
        public int maxLength = 500;

        /// <summary>
        /// InitializeComponent comes first so the fields exist. InitCodeBuiltPage then hooks the
        /// slider layout to any view model that is assigned later.
        /// </summary>
        public CourseFeedback()
        {
            InitializeComponent();
            InitCodeBuiltPage();

            #pragma warning disable CS4014

            // Each handler below follows the same pattern. It reacts only to a true flag, runs on
            // the UI thread, and sets the flag back to false so the view model can raise it again.
            // The alert tasks are not awaited on purpose, and that is what CS4014 is disabled for.
            this.WhenAnyValue(e => e.ViewModel.ErrorHandling)
              .Where(e => e)
              .ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(
                  (e) =>
                  {
                      // The flag is cleared before the alert is shown, so a new error can be
                      // raised while the alert is still open.
                      ViewModel.ErrorHandling = false;
                      DisplayAlert(CaptivatePrime.Resources.Strings.NoInternetConnection, CaptivatePrime.Resources.Strings.InternetTryAgain, CaptivatePrime.Resources.Strings.Ok);
                  }
                  );

            //Fetch feedbacks from server
            this.WhenAnyValue(e => e.ViewModel.GetFeedback)
              .Where(e => e)
              .ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(
                  (e) =>
                  {
                      var services = DependencyService.Get<IPlatformServices>();

                      if (ViewModel.IsOnline)
                      {
                          // The course id is pushed into the GetLO command, and only when online.
                          // Offline, the user gets a retry alert instead.
                          Observable.Return(ViewModel.LoId).InvokeCommand(ViewModel.GetLO);
                      } 
                      else
                      {
                          DisplayAlert(CaptivatePrime.Resources.Strings.Alert, CaptivatePrime.Resources.Strings.ServerTryAgain, CaptivatePrime.Resources.Strings.Ok);
                      }

                      // The flag is reset whether or not the fetch was started, so another request
                      // can be made later.
                      ViewModel.GetFeedback = false;
                  }
                  );

            // Swaps the loading state for the question screen once the view model has questions to
            // show.
            this.WhenAnyValue(e => e.ViewModel.ShowQuestions)
              .Where(e => e)
              .ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(
                  (e) =>
                  {
                      QuestionPages.IsVisible = false;
                      Question.IsVisible = true;

                      ViewModel.ShowQuestions = false;
                  }
                  );

            // Leaving the start screen: the banner image and start content are hidden and the
            // loading state with its progress bar and spinner is shown.
            this.WhenAnyValue(e => e.ViewModel.IsLoading)
              .Where(e => e)
              .ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(
                  (e) =>
                  {
                      MessagerImage.IsVisible = false;
                      QuestionPages.IsVisible = true;
                      HomeContent.IsVisible = false;
                      ViewModel.IsLoading = false;
                  }
                 );

            // Switches to the thank-you screen. The submitted banner takes the place of the
            // messenger banner, which ShowHomePage or IsLoading had already handled.
            this.WhenAnyValue(e => e.ViewModel.Submitted)
              .Where(e => e)
              .ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(
                  (e) =>
                  {
                      QuestionPages.IsVisible = false;
                      SubmitImage.IsVisible = true;

                      Question.IsVisible = false;
                      feedback.IsVisible = true;
                      ViewModel.Submitted = false;
                      // The thank-you view is shown even when offline. The alert only tells the
                      // user that the server could not be reached.
                      if (!ViewModel.IsOnline)
                      {
                          DisplayAlert(CaptivatePrime.Resources.Strings.Alert, CaptivatePrime.Resources.Strings.ServerTryAgain, CaptivatePrime.Resources.Strings.Ok);

                      }
                  }
                  );

            // Returns to the start screen. QuestionPages is not touched here, so it keeps whatever
            // visibility it had.
            this.WhenAnyValue(e => e.ViewModel.ShowHomePage)
              .Where(e => e)
              .ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(
                  (e) =>
                  {
                      Question.IsVisible = false;
                      MessagerImage.IsVisible = true;
                      HomeContent.IsVisible = true;

                      ViewModel.ShowHomePage = false;
                  }
                  );

            // Each question-type handler hides the inputs of the other types. Only one of slider,
            // entry box and radio group is visible at a time after any of them runs.
            this.WhenAnyValue(e => e.ViewModel.ShowSlider)
              .Where(e => e)
              .ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(
                  (e) =>
                  {
                      entryBox.IsVisible = false;
                      characterLimit.IsVisible = false;
                      slider.IsVisible = true;
                      // Any slider value counts as an answer, so Next is always enabled and the
                      // mandatory placeholder button is hidden.
                      nextButton.IsEnabled = true;
                      radioButton.IsVisible = false;
                      isSlider = true;
                      disabledButton.IsVisible = false;
                      nextButton.IsVisible = true;
                      ViewModel.ShowSlider = false;
                  }

                 );

            // This handler does not change which Next button is shown. That is left to the
            // Mandatory and SkipOptional handlers and to the EnableNextButton message.
            this.WhenAnyValue(e => e.ViewModel.ShowEntryBox)
              .Where(e => e)
              .ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(
                  (e) =>
                  {
                      slider.IsVisible = false;
                      // An optional text question never blocks Next.
                      isMandatory = false;
                      isSlider = false;
                      entryBox.IsVisible = true;
                      characterLimit.IsVisible = true;
                      radioButton.IsVisible = false;
                      ViewModel.ShowEntryBox = false;
                  }
                 );
            // Same layout as the optional entry box, except that an empty editor can now swap Next
            // for the disabled button through EditorTextChanged.
            this.WhenAnyValue(e => e.ViewModel.ShowMandatoryEntryBox)
              .Where(e => e)
              .ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(
                  (e) =>
                  {
                      slider.IsVisible = false;
                      // A mandatory text question turns on the empty-text check in
                      // EditorTextChanged.
                      isMandatory = true;
                      isSlider = false;
                      entryBox.IsVisible = true;
                      characterLimit.IsVisible = true;
                      radioButton.IsVisible = false;
                      ViewModel.ShowMandatoryEntryBox = false;
                  }
                 );

            // Next is not touched here either. For a required radio question it stays disabled
            // until an EnableNextButton message arrives.
            this.WhenAnyValue(e => e.ViewModel.ShowRadioButton)
              .Where(e => e)
              .ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(
                  (e) =>
                  {
                      isSlider = false;
                      radioButton.IsVisible = true;
                      slider.IsVisible = false;
                      entryBox.IsVisible = false;
                      characterLimit.IsVisible = false;
                      ViewModel.ShowRadioButton = false;


                  }
                 );

            // Records the checked option of the current radio question. radioQuestionId is both
            // the index into reorderedQuestions and the key under which the record is stored. The
            // record holds questionId, mandatory, questionType and the option's text as answer.
            this.WhenAnyValue(e => e.ViewModel.GetSelectedIndex)
              .Where(e => e)
              .ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(
                  (e) =>
                  {
                      // Only a checked button produces an answer. Unchecking it afterwards keeps
                      // the next question from starting with a stale selection.
                      CustomRadioButton selectedRadioButton = radioButton.button as CustomRadioButton;
                      if (selectedRadioButton != null && selectedRadioButton.Checked)
                      {
                          Dictionary<string, object> answersInner = new Dictionary<string, object>();
                          answersInner.Add("questionId", ViewModel.reorderedQuestions[ViewModel.radioQuestionId].QuestionId);
                          answersInner.Add("mandatory", ViewModel.reorderedQuestions[ViewModel.radioQuestionId].Mandatory);
                          answersInner.Add("questionType", ViewModel.reorderedQuestions[ViewModel.radioQuestionId].QuestionType);
                          answersInner.Add("answer", selectedRadioButton.Text);
                          // Dictionary.Add throws if radioQuestionId already has an entry, so each
                          // question must reach this point with no answer stored under its id.
                          ViewModel.quesDetails.Add(ViewModel.radioQuestionId, answersInner);

                          selectedRadioButton.Checked = false;
                      }
                      ViewModel.GetSelectedIndex = false;
                      // After going back, the answer is recorded but the page stays on the current
                      // question instead of advancing.
                      if (!ViewModel.backButtonClicked)
                      {
                          ViewModel.IncrementAndProceed();
                      }
                  }
                 );

            // Restores a saved radio choice when a question is shown again. optionSaved names an
            // option, and radioList maps that name to its index in the group.
            this.WhenAnyValue(e => e.ViewModel.SetSelectedIndex)
            .Where(e => e)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(
                (e) =>
                {
                    // The group is cleared first, so a question with no saved option shows nothing
                    // selected.
                    radioButton.bindableRadiogroup.SelectedIndex = -1;
                    string optionSavedOld = ViewModel.optionSaved;
                    if (optionSavedOld != null && !(optionSavedOld.Equals("")))
                    {
                        // optionSaved must be a key of radioList, or the lookup throws. It is
                        // reset to "" so the restore runs once per saved option.
                        radioButton.bindableRadiogroup.SelectedIndex = (ViewModel.radioList[ViewModel.optionSaved]);
                        ViewModel.optionSaved = "";
                    }
                    ViewModel.SetSelectedIndex = false;
                }
            );

            // Unchecks the current radio button without recording an answer, unlike
            // GetSelectedIndex.
            this.WhenAnyValue(e => e.ViewModel.ResetIndex)
            .Where(e => e)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(
                (e) =>
                {
                    CustomRadioButton selectedRadioButton = radioButton.button as CustomRadioButton;
                    if (selectedRadioButton != null)
                    {
                        selectedRadioButton.Checked = false;
                    }
                    ViewModel.ResetIndex = false;
                }
            );

            // Required questions start with the disabled button in place of Next until an answer
            // unlocks it.
            this.WhenAnyValue(e => e.ViewModel.Mandatory)
              .Where(e => e)
              .ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(
                  (e) =>
                  {
                      // The skip link is hidden as well, because a required question cannot be
                      // skipped.
                      skipOptional.IsVisible = false;
                      disabledButton.IsVisible = true;
                      nextButton.IsVisible = false;
                      ViewModel.Mandatory = false;
                  }
                 );

            this.WhenAnyValue(e => e.ViewModel.ResetIndex)
            .Where(e => e)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(
                (e) =>
                {
                    CustomRadioButton selectedRadioButton = radioButton.button as CustomRadioButton;
                    if (selectedRadioButton != null)
                    {
                        selectedRadioButton.Checked = false;
                    }
                    ViewModel.ResetIndex = false;
                }
            );

            // Counterpart of the Mandatory handler. It also clears isMandatory, so the editor
            // stops gating Next for this question.
            this.WhenAnyValue(e => e.ViewModel.SkipOptional)
              .Where(e => e)
              .ObserveOn(RxApp.MainThreadScheduler)
              .Subscribe(
                  (e) =>
                  {
                      // An optional question shows the skip option and an active Next straight
                      // away.
                      isMandatory = false;
                      skipOptional.IsVisible = true;
                      disabledButton.IsVisible = false;
                      nextButton.IsVisible = true;
                      ViewModel.SkipOptional = false;
                  }
                 );

#pragma warning restore CS4014

        }

        /// <summary>
        /// The code-built page has no back button and a white background; the slider's layout is
        /// the view model's current page.
        /// </summary>
        private void InitCodeBuiltPage()
        {
            // These settings repeat the ones InitializeComponent makes. They still hold if that
            // method changes.
            NavigationPage.SetHasBackButton(this, false);
            BackgroundColor = Color.White;
            // The subscription fires for each non-null view model that is assigned, so every new
            // view model gets the slider layout as its CurrentPage.
            this.WhenAnyValue(x => x.ViewModel).Where(x => x != null).Subscribe(x => x.CurrentPage = slider);
        }

        /// <summary>
        /// Resolves a localized string through TranslateExtension with no service provider. The
        /// result is read once when the page is built, so a later change of language does not
        /// update the labels.
        /// </summary>
        static string Translate(string key)
        {
            return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
        }

        /// <summary>
        /// Reads only application-level resources. A missing key or a value of another type throws,
        /// which would fail page construction.
        /// </summary>
        static T GetResource<T>(string key)
        {
            return (T)Application.Current.Resources[key];
        }

        /// <summary>
        /// Builds the whole visual tree in code. At start only the messenger banner and the start
        /// screen are visible. Labels bind to view model properties by name (LOFeedback,
        /// ProgressValue, LoName, QuestionText, QuestionMandatory, SliderValue, Answer), and
        /// buttons bind to the Close, Proceed, Cancel, Back, Next and Skip commands. Next and its
        /// disabled twin share one spot in the button row, and the handlers show exactly one of
        /// them.
        /// </summary>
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
            // The 0-1 slider's handler (tenths shown as 1-10), not the whole-number rounding one.
            slider1.ValueChanged += (sender, e) => HandleValueChanged(sender, (EventArgs)e);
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
            editor.TextChanged += UpdateCharacterLimit;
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

        /// <summary>
        /// This overload takes ValueChangedEventArgs. The slider's ValueChanged subscription casts
        /// its arguments to EventArgs, so the call resolves to the other overload.
        /// </summary>
        void HandleValueChanged(object sender, ValueChangedEventArgs e)
        {
            // Writing the rounded value raises ValueChanged again; the second pass already gets a
            // whole number, so it stops there. Math.Round uses banker's rounding, e.g. 2.5 becomes
            // 2.
            slider1.Value = Convert.ToDouble(Math.Round(e.NewValue, 0));
            // The label shows the same rounded value, e.g. 2.7 shows "3".
            sliderLabel.Text = Math.Round(e.NewValue, 0).ToString();
        }
        /// <summary>
        /// Runs after EditorTextChanged on the same event. It reads editor.Text rather than the
        /// event's new value, so after a cut to maxLength the count reflects the shortened text.
        /// </summary>
        void UpdateCharacterLimit(object sender, TextChangedEventArgs e)
        {
            // Remaining characters out of maxLength; null text counts as 0, e.g. 10 characters
            // gives "500/490".
            characterLimit.Text = maxLength + "/" + (maxLength - (editor.Text?.Length ?? 0));
        }

        /// <summary>
        /// The subscription is keyed to this page and to the string sender type. Only messages sent
        /// with a string sender reach it.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Any sender can post "EnableNextButton" to reveal Next. The subscription lives only
            // while the page is visible.
            MessagingCenter.Subscribe<string>(this, "EnableNextButton", (sender) => { 
            	// do something whenever the 'EnableNextButton' message is received
            	nextButton.IsVisible = true;
                disabledButton.IsVisible = false;
            });
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Unsubscribing here pairs with the subscribe in OnAppearing. Without it, each
            // reappearance would add another handler.
            MessagingCenter.Unsubscribe<string>(this, "EnableNextButton");
        }

        /// <summary>
        /// Runs before UpdateCharacterLimit because it was attached first. When it rewrites
        /// editor.Text, both handlers run again for the shorter text before this call returns.
        /// </summary>
        private void EditorTextChanged(object sender, TextChangedEventArgs e)
        {
            // Only mandatory free-text questions gate Next and get the italic placeholder styling.
            // Optional text and slider questions skip all of this, including the length cut.
            if (isMandatory && !isSlider)
            {
                String text = e.NewTextValue;
                if (text == null || text.Equals(""))
                {
                    // An empty editor keeps Next hidden only when no answer is stored for the
                    // current question. Returning to an answered mandatory question therefore
                    // leaves Next available even after the text is cleared.
                    if (getCurrentAnswer() == null)
                    {
                        disabledButton.IsVisible = true;
                        nextButton.IsVisible = false;
                        editor.FontAttributes = FontAttributes.Italic;
                        editor.FontSize = 14;
                        return;
                    }
                }
                // Reached for any non-empty text, and for empty text when an answer is already
                // stored. Next is then shown and the editor switches from placeholder styling to
                // normal 16-point text.
                disabledButton.IsVisible = false;
                nextButton.IsVisible = true;
                editor.FontAttributes = FontAttributes.None;
                editor.FontSize = 16;
                if (text != null && text.Length > maxLength) 
                { 
                    // Longer text is cut to its first maxLength characters. With maxLength at
                    // 500, a 501-character entry becomes 500 characters. Writing editor.Text
                    // raises TextChanged again, and that second pass leaves the shorter text
                    // alone.
                    text = text.Substring(0, maxLength); 
                    editor.Text = text; 
                }
            }
            return;
        }

        /// <summary>
        /// Convert.ToInt32 rounds ties to the even number, so a slider at 0.25 gives 2.5 and shows
        /// "2", while 0.35 gives 3.5 and shows "4".
        /// </summary>
        private void HandleValueChanged(object sender, EventArgs e)
        {
            // The slider value is scaled by ten and rounded, so 0.46 shows as 5 and 1.0 shows as
            // 10. A scaled value of zero is shown as "1" below, so the label never reads 0.
            int value = Convert.ToInt32(slider1.Value*10);
            if (value != 0)
            {
                sliderLabel.Text = value.ToString();
            }

            else
            {
                sliderLabel.Text = "1";
            }
        }

        /// <summary>
        /// Returns the stored answer text for the question at the static QuestionId, or null when
        /// nothing usable is stored. The bounds check compares the key with the entry count, so it
        /// assumes keys are consecutive from zero.
        /// </summary>
        private string getCurrentAnswer()
        {
            object answer = null;
            object questionType = null;
            // QuestionId is static and is used as a key into quesDetails. The range check skips
            // question zero and any id at or beyond the count, and both then count as unanswered.
            if (CourseFeedbackViewModel.QuestionId > 0 && ViewModel.quesDetails.Count > 0 && CourseFeedbackViewModel.QuestionId < ViewModel.quesDetails.Count)
            {
                var currentFeedback = ViewModel.quesDetails[CourseFeedbackViewModel.QuestionId];
                currentFeedback.TryGetValue("questionType", out questionType);
                currentFeedback.TryGetValue("answer", out answer);
            }
            // Answers stored for "l1Qualitative" questions are treated as absent, so they never
            // unlock Next for an empty mandatory editor.
            if ((string)questionType != null && ((string)questionType).Equals("l1Qualitative"))
            {
                return null;
            }
            if(answer == null)
            {
                return null;
            }
            // Radio answers are stored as the button's Text, so this cast holds for them. A stored
            // answer of another type would throw.
            return (string)answer;
        }
    }

}
