/*
 * Builds a filter screen in code and keeps its button highlights in step with a
 * FilterPageViewModel. The constructor creates the controls and maps each sort, object-type and
 * learner-state button to a string code. It then subscribes to view-model changes: FilterShow
 * repaints highlights, IsLoading swaps the skill and tag lists for a spinner, and a newly set view
 * model runs ShowFilterPage. Taps go through OnButtonClicked, which reads selection from the
 * button's text colour and writes a code or label into the matching view-model value. Cancel and
 * Apply are bound directly to view-model commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using CaptivatePrime.ViewModels;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CaptivatePrime.Utils;
using CaptivatePrime.Resources;
using CaptivatePrime.Services;
using AppResources = CaptivatePrime.Resources.Strings;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FilterPage : ContentPage, IViewFor<FilterPageViewModel>, IActivatable
    {
        /// <summary>
        /// Maps each fixed button to the code stored in the view model. The four sort buttons are
        /// inserted first, and the sort branch of OnButtonClicked relies on that order.
        /// </summary>
        private Dictionary<Button, string> filterButtons;
        private ActivityIndicator Loading;
        private StackLayout sortType, loButtons, learnerStates, parent, skillList, tagList;
        private Button dueDate, name, _name, date, course, learningProgram, certification, jobAid;
        private Button enrolled, started, completed, notenrolled, cancelButton, applyButton;
        private Label skillNum, tagNum;
		/// <summary>
		/// Initializes a new instance of the <see cref="T:CaptivatePrime.FilterPage"/> class.
		/// </summary>
		public FilterPage()
        {
            // Subscribes before the controls exist. The handler is only posted to the main thread
            // when a language-change message arrives.
            InitLanguageSubscription();
            this.InitializeComponent();
            // Must follow InitializeComponent, since it writes the text of buttons created there
            // and replaces the Translate texts set at creation.
            InitLanguage();

            Loading = new ActivityIndicator
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                IsRunning = false,
            };

            // Built after InitializeComponent because the keys are the button fields, which are
            // null until then, and a Dictionary rejects null keys.
            filterButtons = new Dictionary<Button, string>() {
                { dueDate, "dueDate" },
                { date, "-date" },
                { name, "name" },
                { _name, "-name" },
                { course, "course" },
                { learningProgram, "learningProgram" },
                { certification, "certification" },
                { jobAid, "jobAid" },
                { enrolled, "enrolled" },
                { started, "started" },
                { completed, "completed" },
                { notenrolled, "notenrolled" }
            };
            // Each time FilterShow becomes true, repaints the mapped buttons. A button turns blue
            // with white text if its code is the current Sort or appears in LOStates or
            // LearnerState.
            this.WhenAnyValue(e => e.ViewModel.FilterShow).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                // All is used only to visit each key; the lambda returns true, so the walk never
                // stops early.
                filterButtons.Keys.All((Button item) =>
                {
                    if (ViewModel.Sort == filterButtons[item] || ViewModel.LOStates.Contains(filterButtons[item]) || ViewModel.LearnerState.Contains(filterButtons[item]))
                    {
                        item.TextColor = Color.White;
                        item.BackgroundColor = Color.FromHex("4283d0");
                    }
                    else if (item != enrolled || item != started)
                    {
                        item.TextColor = Color.Gray;
                        item.BackgroundColor = Color.White;
                    }
                    return true;
                });
            });

            // When IsLoading is true, hides both lists and adds the spinner to the skills-and-tags
            // row. The next subscription undoes this when IsLoading is false.
            this.WhenAnyValue(e => e.ViewModel.IsLoading).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
            {
                skillList.IsVisible = !busy;
                tagList.IsVisible = !busy;
                parent.Children.Add(Loading);
                Loading.IsRunning = busy;
            });
            this.WhenAnyValue(e => e.ViewModel.IsLoading).Where(e => !e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
            {
                parent.Children.Remove(Loading);
                skillList.IsVisible = !busy;
                tagList.IsVisible = !busy;
            });
            // Once a non-null view model is set, runs its ShowFilterPage command a single time.
            this.WhenAnyValue(e => e.ViewModel).Where(e => null != e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                Observable.Return(Unit.Default).InvokeCommand(ViewModel.ShowFilterPage);
            });

        }
        /// <summary>
        /// Shared click handler for the fixed buttons and for the skill and tag buttons made by the
        /// templates. Selection is read from colour: white text means selected, so tapping a
        /// white-text button deselects it. Sort is single-choice and writes model.Sort; the other
        /// groups add to or remove from lists on the view model.
        /// </summary>
        void OnButtonClicked(object sender, EventArgs e)
        {
            FlashButton(sender, e);
            Button button = sender as Button;
            List<string> selectedList = null;
            var model = ViewModel;
            if (button.Parent == sortType)
            {
                if (button.TextColor == Color.White)
                {
                    button.TextColor = Color.Gray;
                    button.BackgroundColor = Color.White;
                    model.Sort = null;
                    return;
                }
				model.Sort = filterButtons[button];
				// Clears the first four buttons the map yields, which are the four sort buttons it
				// was filled with first, so only the tapped sort stays highlighted.
				int i = 0;
				foreach (Button btn in filterButtons.Keys)
				{
					if(i>3){
						break;
                    }
                    btn.TextColor = Color.Gray;
					btn.BackgroundColor = Color.White;
                    i++;
				}
                button.TextColor = Color.White;
                button.BackgroundColor = Color.FromHex("4283d0");
                return;
            }
            else if (button.Parent == loButtons)
            {
                selectedList = model.LOStates;
            }
            else if (button.Parent == learnerStates)
            {
                selectedList = model.LearnerState;
            }
            else if (button.Parent.Parent.Parent == skillList)
            {
                selectedList = model.SkillStates;
            }
            else
            {
                selectedList = model.TagStates;
            }
            if (button.TextColor == Color.White)
            {
                button.TextColor = Color.Gray;
                button.BackgroundColor = Color.White;
                // Skill and tag buttons have no map entry, so their text is stored. Fixed buttons
                // store their mapped code; for example, course stores "course".
                if (button.Parent.Parent.Parent == skillList || button.Parent.Parent.Parent == tagList)
                {
                    selectedList?.Remove(button.Text);
                }
                else
                {
                    selectedList?.Remove(filterButtons[button]);
                }

            }
            else
            {
                button.TextColor = Color.White;
                button.BackgroundColor = Color.FromHex("4283d0");
                if (button.Parent.Parent.Parent == skillList || button.Parent.Parent.Parent == tagList)
                {
                    selectedList?.Add(button.Text);
                }
                else
                {
                    selectedList?.Add(filterButtons[button]);
                }
            }
        }

        /// <summary>
        /// Shortens the localized object-type labels to fit one row. On phones the limits are 10
        /// for course, 18 for learning program and 15 for certification; on other devices all are
        /// 40. For example, a 12-character course term on a phone becomes its first 10 characters
        /// plus "...", 13 characters in all. Job aid reuses the course limit.
        /// </summary>
        private void truncateButtonLabels()
        {
            int courseMaxLength, lpMaxLength, certificationMaxLength;
            if (Device.Idiom == TargetIdiom.Phone)
            {
                courseMaxLength = 10;
                lpMaxLength = 18;
                certificationMaxLength = 15;
            }
            else
            {
                courseMaxLength = lpMaxLength = certificationMaxLength = 40;
            }

            string courseName = Helper.Instance.GetTerminology(CaptivatePrime.Resources.Strings.CoursesButton);
            string lpName = Helper.Instance.GetTerminology(CaptivatePrime.Resources.Strings.LPButton);
            string certificationName = Helper.Instance.GetTerminology(CaptivatePrime.Resources.Strings.CertificationButton);
            string jobAidName = Helper.Instance.GetTerminology(CaptivatePrime.Resources.Strings.JobAidButton);

            course.Text = courseName.Length > courseMaxLength ? courseName.Substring(0, courseMaxLength) + "..." : courseName;
            learningProgram.Text = lpName.Length > lpMaxLength ? lpName.Substring(0, lpMaxLength) + "..." : lpName;
            certification.Text = certificationName.Length > certificationMaxLength ? certificationName.Substring(0, certificationMaxLength) + "..." : certificationName;
            jobAid.Text = jobAidName.Length > courseMaxLength ? jobAidName.Substring(0, courseMaxLength) + "..." : jobAidName;
        }
        /// <summary>
        /// Labels are recomputed on every appearance, then the view model is refreshed, so
        /// ViewModel must already be set.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            truncateButtonLabels();
            this.ViewModel.Refresh();
        }

        /// <summary>
        /// Resets the filter page.
        /// </summary>
        /// <param name="page">Page.</param>
        /// <param name="source">Source.</param>
        public void resetFilterPage(Page page, string source)
        {
            this.ViewModel.resetFilterPage(page, source);
        }
        /// <summary>
        /// Stored as a bindable property. The setter also makes the view model the BindingContext,
        /// so the string-path bindings built in InitializeComponent (IsLearner,
        /// SkillListItemSource, CancelCommand and others) resolve against it.
        /// </summary>
        public FilterPageViewModel ViewModel
        {
            get => (FilterPageViewModel)GetValue(ViewModelProperty);
            set
            {
                SetValue(ViewModelProperty, value);
                BindingContext = ViewModel;
            }
        }

        /// <summary>
        /// Untyped view-model access for ReactiveUI. It casts on set, so assigning any other type
        /// throws InvalidCastException.
        /// </summary>
        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (FilterPageViewModel)value;
        }
        /// <summary>
        /// Unsubscribes to messages.
        /// </summary>
        public void unsubscribeToMessages()
        {
            // Only drops the button map; the MessagingService subscription made in
            // InitLanguageSubscription is not touched here.
            filterButtons = null;
        }

        /// <summary>
        /// Re-applies the learner-state labels on each LanguageChange message. The work is
        /// marshalled to the main thread because it changes controls.
        /// </summary>
        void InitLanguageSubscription()
        {
            MessagingService.Current.Subscribe<string>(MessageKeys.LanguageChange, (t) =>
            {
                Device.BeginInvokeOnMainThread(InitLanguage);
            });
        }

        void InitLanguage()
        {
            enrolled.Text = AppResources.EnrolledButton;
            started.Text = AppResources.InProgressButton;
            completed.Text = AppResources.CompletedButton;
            notenrolled.Text = AppResources.NotEnrolledButton;
        }

        /// <summary>
        /// Gives tap feedback: drops to half opacity, fades back to full over 500 ms, and after 0.5
        /// s restores the opacity saved before the tap. Returning false makes the timer fire only
        /// once.
        /// </summary>
        void FlashButton(object sender, EventArgs e)
        {

            var button = ((Button)sender);

            double prevOpacity = button.Opacity;

            button.Opacity = 0.5;

            button.FadeTo(1, 500);

            Device.StartTimer(TimeSpan.FromSeconds(0.5), () =>
                              {
                                  button.Opacity = prevOpacity;

                                  return false;
                              });

        }

        /// <summary>
        /// Shared colours for the built controls; SelectedBlue is the same highlight blue that the
        /// code assigns to selected buttons.
        /// </summary>
        static readonly Color GreyText = Color.FromHex("#7B7B7B");
        static readonly Color LightBorder = Color.FromHex("#E2E2E2");
        static readonly Color SelectedBlue = Color.FromHex("#4283D0");
        static readonly Color Separator = Color.FromHex("#E5E5E5");
        static readonly Color FooterText = Color.FromHex("#9D9D9D");

        /// <summary>
        /// Looks up a localized string through TranslateExtension. It is called from code rather
        /// than XAML, so no service provider is passed.
        /// </summary>
        static string Translate(string key)
        {
            return (string)new TranslateExtension { Text = key }.ProvideValue(null);
        }

        /// <summary>
        /// Resolves a style, converter or template by key, first from the page's own dictionary and
        /// then from the application's. It throws KeyNotFoundException if neither has the key, and
        /// InvalidCastException if the value has the wrong type.
        /// </summary>
        T FindResource<T>(string key)
        {
            object value;
            if (Resources != null && Resources.TryGetValue(key, out value))
                return (T)value;
            if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return (T)value;
            throw new KeyNotFoundException("Resource not found: " + key);
        }

        /// <summary>
        /// Builds the whole page in code. The template dictionary is assigned first so that later
        /// FindResource calls for the selector succeed. The rest builds the sort, object-type and
        /// learner-state rows, the skills and tags columns, and the Cancel and Apply footer.
        /// </summary>
        private void InitializeComponent()
        {
            var blueTemplate = CreateLoadDataTemplate();
            var whiteTemplate = CreateUnenrolledButtonTemplate();
            Resources = new ResourceDictionary
            {
                { "BlueTemplate", blueTemplate },
                { "WhiteTemplate", whiteTemplate },
                { "SkillTagsTemplateSelector", new SkillTagsTemplateSelector { BlueTemplate = blueTemplate, WhiteTemplate = whiteTemplate } }
            };

            NavigationPage.SetHasNavigationBar(this, false);

            var root = new StackLayout();

            // Sort section
            root.Children.Add(new Label
            {
                Style = FindResource<Style>("labelSemibold16"),
                Text = Translate("Sort"),
                FontSize = 10,
                HorizontalOptions = LayoutOptions.Center,
                TextColor = GreyText
            });

            sortType = new StackLayout
            {
                AutomationId = "FP_SortType",
                Orientation = StackOrientation.Horizontal,
                Spacing = 0
            };

            dueDate = new Button
            {
                AutomationId = "FP_SortType_Duedate",
                Text = Translate("DueDateButton"),
                Style = FindResource<Style>("buttonRegular-12"),
                BorderWidth = 1,
                BorderColor = LightBorder,
                BorderRadius = 10,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = SelectedBlue,
                TextColor = Color.White
            };
            dueDate.Clicked += OnButtonClicked;
            dueDate.SetBinding(IsVisibleProperty, "IsLearner");
            sortType.Children.Add(dueDate);

            name = new Button
            {
                AutomationId = "FP_SortType_Name",
                Text = Translate("AtoZButton"),
                BorderWidth = 1,
                BorderColor = LightBorder,
                BorderRadius = 10,
                Style = FindResource<Style>("buttonRegular-12"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = SelectedBlue,
                TextColor = Color.White
            };
            name.Clicked += OnButtonClicked;
            name.SetBinding(IsVisibleProperty, "IsNotLearner");
            sortType.Children.Add(name);

            _name = new Button
            {
                AutomationId = "FP_SortType_ZName",
                Text = Translate("ZtoAButton"),
                BorderWidth = 1,
                BorderColor = LightBorder,
                BorderRadius = 10,
                Style = FindResource<Style>("buttonRegular-12"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White,
                TextColor = Color.Default
            };
            _name.Clicked += OnButtonClicked;
            _name.SetBinding(IsVisibleProperty, "IsNotLearner");
            sortType.Children.Add(_name);

            date = new Button
            {
                AutomationId = "FP_SortType_Date",
                Text = Translate("DatePubButton"),
                BorderWidth = 1,
                BorderColor = LightBorder,
                BorderRadius = 10,
                Style = FindResource<Style>("buttonRegular-12"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White,
                TextColor = GreyText
            };
            date.Clicked += OnButtonClicked;
            sortType.Children.Add(date);

            root.Children.Add(sortType);

            // Learning object type section
            root.Children.Add(new Label
            {
                Text = Translate("FilterLO"),
                Style = FindResource<Style>("labelSemibold16"),
                FontSize = 10,
                HorizontalOptions = LayoutOptions.Center,
                TextColor = GreyText,
                Margin = new Thickness(0, 5)
            });

            loButtons = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0
            };

            course = new Button
            {
                AutomationId = "FP_FilterLO_Course",
                Style = FindResource<Style>("buttonRegular-10-White"),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            course.Clicked += OnButtonClicked;
            loButtons.Children.Add(course);

            learningProgram = new Button
            {
                AutomationId = "FP_FilterLO_LP",
                Style = FindResource<Style>("buttonRegular-10-White"),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            learningProgram.Clicked += OnButtonClicked;
            loButtons.Children.Add(learningProgram);

            certification = new Button
            {
                AutomationId = "FP_FilterLO_Cert",
                Style = FindResource<Style>("buttonRegular-10-White"),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            certification.Clicked += OnButtonClicked;
            loButtons.Children.Add(certification);

            jobAid = new Button
            {
                AutomationId = "FP_FilterLO_JobAid",
                Style = FindResource<Style>("buttonRegular-10-White"),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            jobAid.Clicked += OnButtonClicked;
            jobAid.SetBinding(IsVisibleProperty, "IsNotLearner");
            loButtons.Children.Add(jobAid);

            root.Children.Add(loButtons);

            // Learner state section
            root.Children.Add(new Label
            {
                Text = Translate("FilterLS"),
                Style = FindResource<Style>("labelSemibold16"),
                FontSize = 10,
                HorizontalOptions = LayoutOptions.Center,
                TextColor = GreyText,
                Margin = new Thickness(0, 5)
            });

            learnerStates = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0
            };

            enrolled = new Button
            {
                AutomationId = "FP_LearnerStates_Enrolled",
                Text = Translate("YetToStartButton"),
                Style = FindResource<Style>("buttonRegular-10-White"),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            enrolled.Clicked += OnButtonClicked;
            learnerStates.Children.Add(enrolled);

            started = new Button
            {
                AutomationId = "FP_LearnerStates_Started",
                Text = Translate("InProgressButton"),
                Style = FindResource<Style>("buttonRegular-10-White"),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            started.Clicked += OnButtonClicked;
            learnerStates.Children.Add(started);

            completed = new Button
            {
                AutomationId = "FP_LearnerStates_Completed",
                Text = Translate("CompletedButton"),
                Style = FindResource<Style>("buttonRegular-10-White"),
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            completed.Clicked += OnButtonClicked;
            learnerStates.Children.Add(completed);

            notenrolled = new Button
            {
                AutomationId = "FP_LearnerStates_NotEnrolled",
                Text = Translate("NotEnrolledButton"),
                Style = FindResource<Style>("buttonRegular-10-White"),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            notenrolled.Clicked += OnButtonClicked;
            notenrolled.SetBinding(IsVisibleProperty, "IsNotLearner");
            learnerStates.Children.Add(notenrolled);

            root.Children.Add(learnerStates);

            root.Children.Add(new BoxView
            {
                HeightRequest = 1,
                WidthRequest = 35,
                Color = Separator
            });

            // Skills and tags
            parent = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(0, 5),
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            skillList = new StackLayout
            {
                Margin = new Thickness(0, 0, 10, 0),
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            skillNum = new Label
            {
                AutomationId = "FP_SkillNum",
                Style = FindResource<Style>("labelSemibold16"),
                FontSize = 8,
                TextColor = GreyText,
                HorizontalTextAlignment = TextAlignment.Center
            };
            skillNum.SetBinding(Label.TextProperty, new Binding("SkillListItemSource", converter: FindResource<IValueConverter>("FilterConverter"), converterParameter: "Skills"));
            skillList.Children.Add(skillNum);

            var skillListView = new CustomListView(ListViewCachingStrategy.RecycleElement);
            skillListView.SetBinding(AutomationBinding.AutomationIdProperty, new Binding("Name", stringFormat: "$skills_{0}"));
            skillListView.HasUnevenRows = true;
            skillListView.SetBinding(ListView.ItemsSourceProperty, "SkillListItemSource");
            skillListView.ItemTemplate = FindResource<DataTemplate>("SkillTagsTemplateSelector");
            skillListView.SeparatorVisibility = SeparatorVisibility.None;
            skillList.Children.Add(skillListView);

            parent.Children.Add(skillList);

            tagList = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            tagNum = new Label
            {
                AutomationId = "FP_TagNum",
                Style = FindResource<Style>("labelSemibold16"),
                FontSize = 8,
                TextColor = GreyText,
                HorizontalTextAlignment = TextAlignment.Center
            };
            tagNum.SetBinding(Label.TextProperty, new Binding("TagListItemSource", converter: FindResource<IValueConverter>("FilterConverter"), converterParameter: "Tags"));
            tagList.Children.Add(tagNum);

            var tagListView = new CustomListView(ListViewCachingStrategy.RecycleElement);
            tagListView.SetBinding(AutomationBinding.AutomationIdProperty, new Binding("Name", stringFormat: "$tags_{0}"));
            tagListView.HasUnevenRows = true;
            tagListView.SetBinding(ListView.ItemsSourceProperty, "TagListItemSource");
            tagListView.ItemTemplate = FindResource<DataTemplate>("SkillTagsTemplateSelector");
            tagListView.SeparatorVisibility = SeparatorVisibility.None;
            tagList.Children.Add(tagListView);

            parent.Children.Add(tagList);

            root.Children.Add(parent);

            root.Children.Add(new BoxView
            {
                HeightRequest = 1,
                WidthRequest = 35,
                Color = Separator
            });

            // Cancel / Apply
            var footer = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.EndAndExpand
            };

            cancelButton = new Button
            {
                AutomationId = "FP_Cancel",
                Text = Translate("Cancel"),
                WidthRequest = 103,
                BorderRadius = 4,
                BorderWidth = 1,
                BorderColor = LightBorder,
                Style = FindResource<Style>("textButton"),
                FontSize = 12,
                TextColor = FooterText
            };
            cancelButton.SetBinding(Button.CommandProperty, "CancelCommand");
            footer.Children.Add(cancelButton);

            applyButton = new Button
            {
                AutomationId = "FP_Apply",
                Text = Translate("Apply"),
                WidthRequest = 103,
                BorderRadius = 4,
                BorderWidth = 1,
                BorderColor = LightBorder,
                Style = FindResource<Style>("textButton"),
                FontSize = 12,
                TextColor = FooterText,
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            applyButton.SetBinding(Button.CommandProperty, "ApplyCommand");
            footer.Children.Add(applyButton);

            root.Children.Add(footer);

            Content = root;
        }

        /// <summary>
        /// Backs the ViewModel property: one-way binding mode, with null as its initial value.
        /// </summary>
        public static readonly BindableProperty ViewModelProperty =
        BindableProperty.Create("ViewModel", typeof(FilterPageViewModel), typeof(FilterPage), null, BindingMode.OneWay);

        private static Boolean firstVisit = true;

        /// <summary>
        /// Cell template for a selected skill or tag. White text on the highlight blue makes
        /// OnButtonClicked treat the button as selected, and its Clicked handler is the same one
        /// the fixed buttons use.
        /// </summary>
        private DataTemplate CreateLoadDataTemplate()
        {
            return new DataTemplate(() =>
            {
                Button button = new Button();
                button.SetBinding(Button.TextProperty, new Binding("Name"));
                // Reads from the application dictionary directly, so a missing "textButton" key
                // throws here.
                button.Style = (Style)Application.Current.Resources["textButton"];
                button.FontSize = 10;
                button.Clicked += OnButtonClicked;
                button.TextColor = Color.FromRgba(255, 255, 255, 255);
                button.BackgroundColor = Color.FromRgba(66, 131, 208, 255);
                button.BorderWidth = 1;
                button.BorderColor = Color.FromRgba(226, 226, 226, 255);
                return new ViewCell { View = button };
            });
        }

        /// <summary>
        /// Cell template for an unselected skill or tag: grey text on white, so a first tap selects
        /// it and adds its text to the skill or tag list.
        /// </summary>
        private DataTemplate CreateUnenrolledButtonTemplate()
        {
            return new DataTemplate(() =>
            {
                Button button = new Button();
                button.SetBinding(Button.TextProperty, new Binding("Name"));
                button.Style = (Style)Application.Current.Resources["textButton"];
                button.FontSize = 10;
                button.Clicked += OnButtonClicked;
                button.TextColor = Color.FromRgba(123, 123, 123, 255);
                button.BackgroundColor = Color.FromRgba(255, 255, 255, 255);
                button.BorderWidth = 1;
                button.BorderColor = Color.FromRgba(226, 226, 226, 255);
                return new ViewCell { View = button };
            });
        }
    }
}
