/*
 * Runs a step-by-step feedback questionnaire for the learning object named in a push notification.
 * The GetLO command fetches the object and sorts its questions by type. The Next, Back and Skip
 * commands then move through the questions, and answers are kept per position. The shared state is
 * the static QuestionId cursor into reorderedQuestions, the quesDetails map of saved answers, and
 * boolean flags that the page reacts to. SaveAnswers stores the current answer and, unless Back
 * called it, calls IncrementAndProceed, which either shows the next question or, after the last
 * one, submits the feedback and then marks the notification as read. GetLO must finish before any
 * navigation command runs, because it creates the collections those commands use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using CaptivatePrime.Services.Api;
using ReactiveUI;
using Xamarin.Forms;
using CaptivatePrime.Utils;
using Splat;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms.Internals;

namespace CaptivatePrime.ViewModels
{
    public class CourseFeedbackViewModel : BaseViewModel
    {
        /// <summary>
        /// Questions as received from the server. ReorderFeedbackQuestions only reads this list and
        /// never changes it.
        /// </summary>
        public IList<Questions> feedbackQuestions;
        /// <summary>
        /// The order in which questions are shown. QuestionId indexes this list, and the keys of
        /// quesDetails are positions in it, not server question ids.
        /// </summary>
        public List<Questions> reorderedQuestions;
        /// <summary>
        /// Static, so every instance of this view model shares the current position. GetLO resets
        /// it to 0, and Back can take it down to -1.
        /// </summary>
        static public int QuestionId;
        public ReactiveCommand<string, LearningObject> GetLO { get; protected set; }
        public string feedbackId;
        public Dictionary<string, object> feedback;
        /// <summary>
        /// One saved answer per position. Each value holds questionId, questionType, mandatory and
        /// answer, and is sent as it is on submission.
        /// </summary>
        public Dictionary<int, Dictionary<string, object>> quesDetails;
        /// <summary>
        /// Filled only at submission, from the quesDetails values followed by the mandatory skipped
        /// questions.
        /// </summary>
        public List<Dictionary<string, object>> answers;
        /// <summary>
        /// Position of the likeability question whose selection is requested through
        /// GetSelectedIndex.
        /// </summary>
        public int radioQuestionId;
        /// <summary>
        /// Maps the five agreement labels to indices 0 through 4, from strongly disagree up to
        /// strongly agree.
        /// </summary>
        public Dictionary<string, int> radioList;
        /// <summary>
        /// Questions with no text in the preferred language or en-US. They are never shown to the
        /// user.
        /// </summary>
        public List<Questions> skippedQuestions;
        /// <summary>
        /// Static amount that Next adds to ProgressValue and Back subtracts from it.
        /// </summary>
        static public double ProgressOffset;
        /// <summary>
        /// The saved likeability answer, handed to the page when SetSelectedIndex is raised.
        /// </summary>
        public string optionSaved;
        /// <summary>
        /// GetSelectedIndex, SetSelectedIndex and ResetIndex are only ever set to true in this
        /// class. RaiseAndSetIfChanged notifies only when the value changes, so a second
        /// notification needs the value to go back to false first.
        /// </summary>
        private bool _getSelectedIndex;
        public bool GetSelectedIndex
        {
            get { return _getSelectedIndex; }
            set { this.RaiseAndSetIfChanged(ref _getSelectedIndex, value); }
        }
        private bool _setSelectedIndex;
        public bool SetSelectedIndex
        {
            get { return _setSelectedIndex; }
            set { this.RaiseAndSetIfChanged(ref _setSelectedIndex, value); }
        }
        private bool _resetIndex;
        public bool ResetIndex
        {
            get { return _resetIndex; }
            set { this.RaiseAndSetIfChanged(ref _resetIndex, value); }
        }
        private bool _showQuestions;
        public bool ShowQuestions
        {
            get { return _showQuestions; }
            set { this.RaiseAndSetIfChanged(ref _showQuestions, value); }
        }
        public ReactiveCommand<Unit, Unit> Proceed { get; protected set; }
        public ReactiveCommand<Unit, Unit> Cancel { get; protected set; }
        public ReactiveCommand<Unit, Unit> Next { get; protected set; }
        public ReactiveCommand<Unit, Unit> Back { get; protected set; }
        public ReactiveCommand<Unit, Unit> Skip { get; protected set; }
        public ReactiveCommand<Unit, Unit> Close { get; protected set; }
        private bool _showHomePage;
        public bool ShowHomePage
        {
            get { return _showHomePage; }
            set { this.RaiseAndSetIfChanged(ref _showHomePage, value); }
        }
        private bool _submitted;
        public bool Submitted
        {
            get { return _submitted; }
            set { this.RaiseAndSetIfChanged(ref _submitted, value); }
        }
        private bool _showEntryBox;
        public bool ShowEntryBox
        {
            get { return _showEntryBox; }
            set { this.RaiseAndSetIfChanged(ref _showEntryBox, value); }
        }
        private bool _showMandatoryEntryBox;
        public bool ShowMandatoryEntryBox
        {
            get { return _showMandatoryEntryBox; }
            set { this.RaiseAndSetIfChanged(ref _showMandatoryEntryBox, value); }
        }
        private bool _showSlider;
        public bool ShowSlider 
        {
            get { return _showSlider; }
            set { this.RaiseAndSetIfChanged(ref _showSlider, value); }
        }
        private bool _showRadioButton;
        public bool ShowRadioButton
        {
            get { return _showRadioButton; }
            set { this.RaiseAndSetIfChanged(ref _showRadioButton, value); }
        }
        private bool _isLoading;
        public bool IsLoading
        {
            get { return _isLoading; }
            set { this.RaiseAndSetIfChanged(ref _isLoading, value); }
        }
        private bool _getFeedback;
        public bool GetFeedback
        {
            get { return _getFeedback; }
            set { this.RaiseAndSetIfChanged(ref _getFeedback, value); }
        }
        private double _progressValue;
        public double ProgressValue
        {
            get { return _progressValue; }
            set { this.RaiseAndSetIfChanged(ref _progressValue, value); }
        }
        private string _questionText;
        public string QuestionText
        {
            get { return _questionText;  }
            set { this.RaiseAndSetIfChanged(ref _questionText, value); }
        }
        private string _loFeedback;
        public string LOFeedback
        {
            get { return _loFeedback; }
            set { this.RaiseAndSetIfChanged(ref _loFeedback, value); }
        }
        private string _provideFeedback;
        public string ProvideFeedback
        {
            get { return _provideFeedback; }
            set { this.RaiseAndSetIfChanged(ref _provideFeedback, value); }
        }
        /// <summary>The page's layout that shows the question being answered.</summary>
        public View CurrentPage { get; set; }
        private double _sliderValue;
        public double SliderValue
        {
            get { return _sliderValue; }
            set { this.RaiseAndSetIfChanged(ref _sliderValue, value); }
        }
        private string _loName;
        public string LoName
        {
            get { return _loName; }
            set { this.RaiseAndSetIfChanged(ref _loName, value); }
        }
        public string LoId;
        private PushNotificationData _notificationData;
        private string _answer;
        public string Answer
        {
            get { return _answer; }
            set { this.RaiseAndSetIfChanged(ref _answer, value); }
        }
        private bool _mandatory;
        public bool Mandatory
        {
            get { return _mandatory; }
            set { this.RaiseAndSetIfChanged(ref _mandatory, value); }
        }
        private bool _skipOptional;
        public bool SkipOptional
        {
            get { return _skipOptional; }
            set { this.RaiseAndSetIfChanged(ref _skipOptional, value); }
        }
        /// <summary>
        /// The most recent scaleTen answer times ten, sent as the overall score. Only the last
        /// scale question saved counts toward it.
        /// </summary>
        private double _scaleToTenValue;
        /// <summary>
        /// Enrollment id taken from the fetched object and used as the target of the submission
        /// request.
        /// </summary>
        private string _enrollementId;
        /// <summary>
        /// Tells SaveAnswers whether to advance after storing an answer. Next clears it and Back
        /// sets it.
        /// </summary>
        public bool backButtonClicked;
        private bool _questionMandatory;
        public bool QuestionMandatory
        {
            get { return _questionMandatory; }
            set { this.RaiseAndSetIfChanged(ref _questionMandatory, value); }
        }

        /// <summary>
        /// Only the first model name and the first id in the notification are used. An id whose
        /// prefix before the colon is "course" selects the course wording; any other prefix selects
        /// the LP wording.
        /// </summary>
        public CourseFeedbackViewModel(PushNotificationData notifData)
        {
            _loName = notifData.ModelNames[0];
            LoId = notifData.ModelIds[0];
            _notificationData = notifData;
            if (LoId.Split(':')[0].Equals("course"))
            {
                _loFeedback = CaptivatePrime.Utils.Helper.Instance.GetTerminology(Resources.Strings.CourseFeedback);
                _provideFeedback = CaptivatePrime.Utils.Helper.Instance.GetTerminology(Resources.Strings.ProvideCourseFeedback);
            }
            else
            {
                _loFeedback = CaptivatePrime.Utils.Helper.Instance.GetTerminology(Resources.Strings.LPFeedback);
                _provideFeedback = CaptivatePrime.Utils.Helper.Instance.GetTerminology(Resources.Strings.ProvideLPFeedback);
            }
            radioList = new Dictionary<string, int>
            {
                {Strings.StronglyDisagree,0},
                {Strings.Disagree,1},
                {Strings.Ok,2},
                {Strings.Agree,3},
                {Strings.StronglyAgree,4},
            };
            // Loads the learning object through DataStore under the key built by CreateKey, with
            // GetL1Feedback bound to the id as the fetch function.
            GetLO = ReactiveCommand.CreateFromTask<string, LearningObject>(async (string loid) =>
            {
                var feedackResponse = await DataStore.Instance.GetObjectAndUpdate<LearningObject>(CaptivatePrime.Utils.Helper.Instance.CreateKey(loid), new Func<string, Task<HttpResponseMessage>>(FetchFunctions.GetL1Feedback).Partial(loid), false, false);
                return feedackResponse;
            });
            // A failed fetch only raises ErrorHandling, so no question is shown.
            GetLO.ThrownExceptions.Subscribe(ex =>
            {
                ErrorHandling = true;
            });
            GetLO.Subscribe(x =>
            {
                if (x == null)
                {
                    ErrorHandling = true;
                    return;
                }
                // The handler recreates every collection and resets the cursor, so running GetLO
                // again starts the questionnaire over.
                reorderedQuestions = new List<Questions>();
                feedback = new Dictionary<string, object>();
                quesDetails = new Dictionary<int, Dictionary<string, object>>();
                answers = new List<Dictionary<string, object>>();
                skippedQuestions = new List<Questions>();
                QuestionId = 0;
                SliderValue = 0.5;
                // If any link in this chain is null, feedbackQuestions stays null, the reorder is
                // skipped, reorderedQuestions stays empty, and the empty-list check below reports
                // the error.
                FeedbackInfo f = x.EnrolledLO?.EnrolledLOInstance?.L1FeedbackInfo;
                _enrollementId = x.EnrolledLO?.Id;
                feedbackQuestions = f?.Questions;
                feedbackId = f?.Id?.ToString();
                feedback.Add("id", feedbackId);
                feedback.Add("type", "feedbackInfo");
                if (feedbackQuestions != null && feedbackQuestions.Count > 0)
                {
                    ReorderFeedbackQuestions();
                }
                int offset = 100;
                int totalCount = reorderedQuestions==null?1:reorderedQuestions.Count;
                if (totalCount == 0)
                {
                    ErrorHandling = true;
                    return;
                }
                IsLoading = true;
                // Integer division happens before the cast, so 100 / totalCount is truncated
                // first. With 3 questions this gives 33 / 100 = 0.33 per step; with more than 100
                // questions it gives 0. An empty question list is reported as an error above,
                // before the division.
                ProgressOffset = ((double)(offset / totalCount)) / offset;
                // Progress starts one step in. With three questions, the first question shows
                // 0.33.
                ProgressValue = ProgressOffset;
                ShowQuestionPage();
            });
            Proceed = ReactiveCommand.Create(() =>
            {
                GetFeedback = true;
            });
            // Progress moves before SaveAnswers runs, so it also advances for a likeability
            // question, which SaveAnswers neither stores nor advances past.
            Next = ReactiveCommand.Create(() =>
            {
                backButtonClicked = false;
                ProgressValue += ProgressOffset;
                SaveAnswers();
            });
            // Saves the current answer without advancing, then steps back. Stepping back from the
            // first question leaves QuestionId at -1 and raises ShowHomePage.
            Back = ReactiveCommand.Create(() =>
            {
                backButtonClicked = true;
                ProgressValue -= ProgressOffset;
                SaveAnswers();
                QuestionId--;
                if (QuestionId != -1)
                {
                    ShowQuestionPage();
                }
                else
                {
                    ShowHomePage = true;
                }
            });
            Cancel = ReactiveCommand.Create(() =>
            {
                _navService.PopAsync(true);
            });
            // Submits only what has been saved so far; shown questions that were never answered
            // are absent from the payload. SubmitFeedback is async void, so Submitted is set as
            // soon as it awaits the request, before the response arrives.
            Skip = ReactiveCommand.Create(() =>
            {
                IsLoading = true;
                SubmitFeedback();
                Submitted = true;
            });
            Close = ReactiveCommand.Create(() =>
            {
                _navService.PopAsync(true);
            });
            Cancel = ReactiveCommand.Create(() =>
            {
                _navService.PopAsync(true);
            });
        }

        /// <summary>
        /// When several metadata entries match a locale, the last one wins. Example: with
        /// QuestionId 2 and the name Rate, the result is "3. Rate". The method also sets
        /// QuestionMandatory as a side effect, including when ReorderFeedbackQuestions calls it.
        /// </summary>
        private string GetQuestionText(Questions questionInfo)
        {
            string language = CaptivatePrime.Utils.Helper.Instance.GetPreferredLanguage(0);
            string questionText = "";
            foreach (var item in questionInfo.LocalizedMetadata)
            {
                if (item["locale"].Equals(language))
                {
                    questionText = item["name"];
                }
            }

            // Falls back to en-US only when the preferred language gave no text, or gave an empty
            // one.
            if (string.IsNullOrEmpty(questionText))
            {
                foreach (var item in questionInfo.LocalizedMetadata)
                {
                    if (item["locale"].Equals("en-US"))
                    {
                        questionText = item["name"];
                    }
                }
            }
            QuestionMandatory = questionInfo.Mandatory;
            StringBuilder sb = new StringBuilder();
            sb.Append(QuestionId + 1);
            sb.Append(". ");
            sb.Append(questionText);
            // The number prefix is built first but dropped when no text was found, so callers can
            // test the result for empty.
            if (string.IsNullOrEmpty(questionText))
            {
                return "";
            }
            return sb.ToString();
        }

        /// <summary>
        /// Restores the control for the current question's type from quesDetails, or its default
        /// when nothing has been saved for this position yet.
        /// </summary>
        private void ShowSavedAnswers()
        {
            string questionType = reorderedQuestions[QuestionId].QuestionType;
            Dictionary<string, object> savedAnswers = null;
            if (quesDetails.ContainsKey(QuestionId))
            {
                savedAnswers = quesDetails[QuestionId];
            }
            if (questionType.Equals("scaleTen"))
            {
                ShowSlider = true;
                if (savedAnswers != null)
                {
                    // Answers are stored as strings, so a saved "7" puts the slider back at 0.7.
                    SliderValue = Convert.ToInt32(savedAnswers["answer"]) * 0.1;
                }
                else
                {
                    SliderValue = 0.5;
                }
            }
            else if (questionType.Equals("l1Qualitative"))
            {
                if (savedAnswers != null)
                {
                    Answer = (string)savedAnswers["answer"];
                }
                else
                {
                    Answer = "";
                }
                // Mandatory and optional text questions use separate entry boxes.
                if (reorderedQuestions[QuestionId].Mandatory)
                {
                    ShowMandatoryEntryBox = true;
                }
                else
                {
                    ShowEntryBox = true;
                }
            }
            else if (questionType.Equals("likeability"))
            {
                // Raises SetSelectedIndex together with optionSaved when an answer exists;
                // otherwise raises ResetIndex so no option starts selected.
                if (savedAnswers != null)
                {
                    optionSaved = (string)savedAnswers["answer"];
                    SetSelectedIndex = true;
                }
                else
                {
                    ResetIndex = true;
                }
                ShowRadioButton = true;
            }
        }

        /// <summary>
        /// Raises exactly one of Mandatory or SkipOptional for the current question.
        /// </summary>
        private void CheckIfMandatory()
        {
            if (reorderedQuestions[QuestionId].Mandatory)
            {
                Mandatory = true;
            }
            else
            {
                SkipOptional = true;
            }
        }

		/// <summary>
		/// QuestionId must be a valid index into reorderedQuestions. Callers check that it is not
		/// -1 and not equal to Count before calling.
		/// </summary>
		private void ShowQuestionPage()
		{
            ShowQuestions = true;
            QuestionText = GetQuestionText(reorderedQuestions[QuestionId]);
            CheckIfMandatory();
            ShowSavedAnswers();
        }

        /// <summary>
        /// Shown order is: scaleTen questions, then mandatory l1Qualitative, then optional
        /// l1Qualitative, then every other type. Order within each group follows the server's
        /// order. Example: server order likeability, optional text, scale becomes scale, optional
        /// text, likeability.
        /// </summary>
        private void ReorderFeedbackQuestions()
        {
            List<Questions> scaleQuestions = new List<Questions>();
            List<Questions> qualitativeQuestions = new List<Questions>();
            List<Questions> nonMandatoryQuestions = new List<Questions>();
            List<Questions> mandatoryQuestions = new List<Questions>();
            foreach (var question in feedbackQuestions)
            {
                // Called here only to test whether any text exists. The QuestionMandatory value it
                // sets is replaced when ShowQuestionPage later shows a question.
                if (string.IsNullOrEmpty(GetQuestionText(question)))
                {
                    skippedQuestions.Add(question);
                }
                else if (question.QuestionType.Equals("scaleTen"))
                {
                    scaleQuestions.Add(question);
                }
                else if (question.QuestionType.Equals("l1Qualitative"))
                {
                    if (question.Mandatory)
                    {
                        mandatoryQuestions.Add(question);
                    }
                    else
                    {
                        nonMandatoryQuestions.Add(question);
                    }
                }
                else
                {
                    qualitativeQuestions.Add(question);
                }
            }
            reorderedQuestions.AddRange(scaleQuestions);
            reorderedQuestions.AddRange(mandatoryQuestions);
            reorderedQuestions.AddRange(nonMandatoryQuestions);
            reorderedQuestions.AddRange(qualitativeQuestions);
        }

        /// <summary>
        /// Sends a body shaped as data → {id, type "feedbackInfo", attributes {score, questions,
        /// showAutomatically}}. Errors are caught and raised as ErrorHandling.
        /// </summary>
        private async void SubmitFeedback()
        {
            answers.AddRange(quesDetails.Values);
            var attributes = new Dictionary<string, object>();
            // Example: a last scale slider of 0.7 gives an answer of 7 and a score of 70.
            attributes.Add("score", Convert.ToInt32(_scaleToTenValue));
            // Skipped mandatory questions are appended after all saved answers.
            AddSkippedQuestions();
            attributes.Add("questions", answers);
            attributes.Add("showAutomatically", true);
            // The id and type keys were already added to feedback by the GetLO handler.
            feedback.Add("attributes", attributes);
            var submitFeedback = new Dictionary<string, object>
            {
                { "data",feedback}
            };
            var primeApi = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();
            try
            {
                var response = await primeApi.UserInitiated.SubmitL1Feedback(_enrollementId, submitFeedback, CaptivatePrime.Utils.Authorize.Instance.getAuthForHeader());
                response.EnsureSuccessStatusCode();
                // The notification is updated only after the submission succeeds.
                UpdateNotification(_notificationData);
            }
            catch (Exception)
            {
                ErrorHandling = true;
            }
        }

        /// <summary>
        /// Read and ActionTaken are set on the passed object before the request, so they stay set
        /// even if the patch fails.
        /// </summary>
        private async void UpdateNotification(PushNotificationData notif)
        {
            notif.Read = true;
            notif.ActionTaken = true;
            JObject j = JObject.Parse(JsonConvert.SerializeObject(notif));
            // Id and Type are sent at the top level of data instead of inside attributes, and Icon
            // is not sent at all.
            j.Remove("Icon");
            j.Remove("Id");
            j.Remove("Type");
            Dictionary<string, object> attributes = new Dictionary<string, object>();
            foreach (KeyValuePair<string, JToken> item in j)
            {
                // Lowercases only the first letter of each key, so "ActionTaken" becomes
                // "actionTaken".
                attributes.Add(char.ToLowerInvariant(item.Key[0]) + item.Key.Substring(1), item.Value);

            }
            var data = new Dictionary<string, object>
            {
                { "id", notif.Id },
                { "type", notif.Type },
                { "attributes",attributes }
            };
            var data1 = new Dictionary<string, object>
            {
                { "data",data}
            };
            var primeApi = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();
            try
            {
                var response = await primeApi.UserInitiated.PatchNotifications(CaptivatePrime.Utils.Authorize.Instance.getUserID(), notif.Id, data1, CaptivatePrime.Utils.Authorize.Instance.getAuthForHeader());
                response.EnsureSuccessStatusCode();
            }
            catch (Exception)
            {
                ErrorHandling = true;
            }
        }

        /// <summary>
        /// Public entry point to move to the next position. Example: with three questions, going
        /// from 2 to 3 equals Count, so the feedback is submitted instead of showing a page.
        /// </summary>
        public void IncrementAndProceed()
        {
            QuestionId++;
            if (QuestionId != reorderedQuestions.Count())
            {
                ShowQuestionPage();
            }
            else
            {
                IsLoading = true;
                SubmitFeedback();
                Submitted = true;
            }
        }

        /// <summary>
        /// Stores the current question's answer under its position, then advances unless Back
        /// called it. A likeability answer is not stored here.
        /// </summary>
        private void SaveAnswers()
        {
            string optionValue1;
            // Any earlier answer at this position is replaced, so answering again after Back
            // overwrites the old entry.
            if (quesDetails.ContainsKey(QuestionId))
            {
                quesDetails.Remove(QuestionId);
            }
            var option = new Dictionary<string, Object>();
            option.Add("questionId", reorderedQuestions[QuestionId].QuestionId);
            option.Add("questionType", reorderedQuestions[QuestionId].QuestionType);
            option.Add("mandatory", reorderedQuestions[QuestionId].Mandatory);
            if (reorderedQuestions[QuestionId].QuestionType.Equals("scaleTen"))
            {
                // Convert.ToInt32 rounds to the nearest whole number, so 0.46 gives 5 and 0.72
                // gives 7.
                int optionValue = Convert.ToInt32(SliderValue * 10);
                // The score is taken before a 0 is raised to 1, so a slider at 0 sends the answer
                // "1" but a score of 0.
                _scaleToTenValue = optionValue * 10;
                if (optionValue == 0)
                {
                    optionValue = 1;
                }
                // Resets the slider so the next scale question starts at the middle.
                SliderValue = 0.5;
                option.Add("answer", "" + optionValue);
                quesDetails.Add(QuestionId, option);
                if (!backButtonClicked)
                {
                    IncrementAndProceed();
                }
            }
            else if (reorderedQuestions[QuestionId].QuestionType.Equals("l1Qualitative"))
            {
                // A null Answer is stored as empty, and Answer is cleared for the next text
                // question.
                optionValue1 = Answer != null ? Answer.ToString() : "";
                Answer = "";
                option.Add("answer", optionValue1);
                quesDetails.Add(QuestionId, option);
                if (!backButtonClicked)
                {
                    IncrementAndProceed();
                }
            }
            else if (reorderedQuestions[QuestionId].QuestionType.Equals("likeability"))
            {
                radioQuestionId = QuestionId;
                GetSelectedIndex = true;
            }
        }

        /// <summary>
        /// Only mandatory skipped questions are sent, each with a single-space answer. Optional
        /// skipped questions are left out of the payload.
        /// </summary>
        private void AddSkippedQuestions()
        {
            foreach (var question in skippedQuestions)
            {
                if (question.Mandatory)
                {
                    var skippedQuestion = new Dictionary<string, Object>();
                    skippedQuestion.Add("answer", " ");
                    skippedQuestion.Add("questionId", question.QuestionId);
                    skippedQuestion.Add("questionType", question.QuestionType);
                    skippedQuestion.Add("mandatory", question.Mandatory);
                    answers.Add(skippedQuestion);
                }
            }
        }
    }
}
