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

namespace CaptivatePrime

{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CourseFeedback : CustomContentPage , IViewFor<CourseFeedbackViewModel>, IActivatable
    {
        public static readonly BindableProperty ViewModelProperty =
            BindableProperty.Create(nameof(ViewModel), typeof(CourseFeedbackViewModel), typeof(CourseFeedback), null, BindingMode.TwoWay, null);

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
        public bool isMandatory = false;
        public bool isSlider = false;
        /// <summary>
        /// This is the character cap enforced in EditorTextChanged.
        /// </summary>
        public int maxLength = 500;

        public CourseFeedback()
        {
            InitializeComponent();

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
                disabledButton.IsVisible = false;
                nextButton.IsVisible = true;
                editor.FontAttributes = FontAttributes.None;
                editor.FontSize = 16;
                if (text != null && text.Length > maxLength) 
                { 
                    // Longer text is cut to its first maxLength - 1 characters. With maxLength at
                    // 500, a 501-character entry becomes 499 characters. Writing editor.Text
                    // raises TextChanged again, and that second pass leaves the shorter text
                    // alone.
                    text = text.Substring(0, maxLength - 1); 
                    editor.Text = text; 
                }
            }
            return;
        }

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
            return (string)answer;
        }
    }

}
