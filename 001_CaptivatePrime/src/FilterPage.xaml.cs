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

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FilterPage : ContentPage, IViewFor<FilterPageViewModel>, IActivatable
    {
        private Dictionary<Button, string> filterButtons;
        private ActivityIndicator Loading;
		/// <summary>
		/// Initializes a new instance of the <see cref="T:CaptivatePrime.FilterPage"/> class.
		/// </summary>
		public FilterPage()
        {
            this.InitializeComponent();

            Loading = new ActivityIndicator
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                IsRunning = false,
            };

            // Maps each fixed button to the value stored in the view model. Sort buttons carry
            // sort keys, where a leading '-' marks the reverse order; the other buttons carry item
            // type or enrolment state values. Skill and tag buttons are not listed here; they use
            // their Text instead.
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
            // Highlighting is re-applied only when FilterShow becomes true, so it reflects the
            // view model's selections at the moment the page is shown.
            this.WhenAnyValue(e => e.ViewModel.FilterShow).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                // All is used only to visit every key; the lambda always returns true, so no
                // button is skipped.
                filterButtons.Keys.All((Button item) =>
                {
                    // A button counts as selected when its value is the current sort key or
                    // appears in either state list.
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

            // Hides the skill and tag lists and shows the spinner while options load. The next
            // subscription undoes this when loading ends.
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
            // Each time a non-null view model is assigned, ShowFilterPage runs once to load the
            // filter options.
            this.WhenAnyValue(e => e.ViewModel).Where(e => null != e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                Observable.Return(Unit.Default).InvokeCommand(ViewModel.ShowFilterPage);
            });

        }
        void OnButtonClicked(object sender, EventArgs e)
        {
            Button button = sender as Button;
            List<string> selectedList = null;
            var model = ViewModel;
            if (button.Parent == sortType)
            {
                // White text is the only record of the selected state, so a second tap on the
                // active sort button clears the sort.
                if (button.TextColor == Color.White)
                {
                    button.TextColor = Color.Gray;
                    button.BackgroundColor = Color.White;
                    model.Sort = null;
                    return;
                }
				model.Sort = filterButtons[button];
				int i = 0;
				// Relies on the first four keys being the sort buttons, in insertion order
				// (dueDate, -date, name, -name), so only sort buttons are cleared. Adding or
				// reordering entries in filterButtons shifts which buttons this loop resets.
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
                // Anything not under skillList falls through to the tag selection.
                selectedList = model.TagStates;
            }
            if (button.TextColor == Color.White)
            {
                button.TextColor = Color.Gray;
                button.BackgroundColor = Color.White;
                // Skill and tag buttons sit three levels below their list, so their selection is
                // stored by visible Text rather than a filterButtons value.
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
                // On tablets and other idioms, all labels get the same wider limit of 40.
                courseMaxLength = lpMaxLength = certificationMaxLength = 40;
            }

            string courseName = Helper.Instance.GetTerminology(CaptivatePrime.Resources.Strings.CoursesButton);
            string lpName = Helper.Instance.GetTerminology(CaptivatePrime.Resources.Strings.LPButton);
            string certificationName = Helper.Instance.GetTerminology(CaptivatePrime.Resources.Strings.CertificationButton);
            string jobAidName = Helper.Instance.GetTerminology(CaptivatePrime.Resources.Strings.JobAidButton);

            // Labels longer than the limit are cut and get "..." appended. On a phone, a
            // 14-character course name keeps its first 10 characters and becomes 13 characters
            // long.
            course.Text = courseName.Length > courseMaxLength ? courseName.Substring(0, courseMaxLength) + "..." : courseName;
            learningProgram.Text = lpName.Length > lpMaxLength ? lpName.Substring(0, lpMaxLength) + "..." : lpName;
            certification.Text = certificationName.Length > certificationMaxLength ? certificationName.Substring(0, certificationMaxLength) + "..." : certificationName;
            // The job aid label uses the course limit, so it is cut at 10 characters on phones.
            jobAid.Text = jobAidName.Length > courseMaxLength ? jobAidName.Substring(0, courseMaxLength) + "..." : jobAidName;
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Terminology is read on every appearance, so the labels follow any change made while
            // the page was hidden.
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
        public FilterPageViewModel ViewModel
        {
            get => (FilterPageViewModel)GetValue(ViewModelProperty);
            set
            {
                SetValue(ViewModelProperty, value);
                // Resets the binding context whenever the view model is replaced, so the XAML
                // bindings follow the new instance.
                BindingContext = ViewModel;
            }
        }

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
            // After this call, any button handler or highlight pass that touches filterButtons
            // will throw.
            filterButtons = null;
        }
    }
}
