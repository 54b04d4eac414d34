using System;
using System.Collections.Generic;
using CaptivatePrime.Models;
using CaptivatePrime.ViewModels;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Logging;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using CaptivatePrime.Resources;
using CaptivatePrime.Services;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FilterPage : ContentPage, IViewFor<FilterPageViewModel>, IActivatable
    {
        public FilterPage()
        {
            // The subscription is registered before the controls exist; a language change arriving
            // during construction is marshalled to the main thread, so it runs after the
            // constructor finishes.
            MessagingService.Current.Subscribe<string>(MessageKeys.LanguageChange, (t) =>
            {
                Device.BeginInvokeOnMainThread(InitLanguage);
            });
            InitializeComponent();

            // These four labels replace the ones InitializeComponent set, so the learner-state
            // buttons always start with the current-language text rather than the keys' initial
            // translations.
            enrolled.Text = AppResources.EnrolledButton;
            started.Text = AppResources.InProgressButton;
            completed.Text = AppResources.CompletedButton;
            notenrolled.Text = AppResources.NotEnrolledButton;

        }

        void InitLanguage()
        {
            enrolled.Text = AppResources.EnrolledButton;
            started.Text = AppResources.InProgressButton;
            completed.Text = AppResources.CompletedButton;
            notenrolled.Text = AppResources.NotEnrolledButton;
        }

        void OnButtonClicked(object sender, EventArgs e)
        {

            var button = ((Button)sender);

            double prevOpacity = button.Opacity;

            // The button dims to 0.5, then fades back to full opacity over 500 ms; the timer then
            // restores the opacity it had before the click.
            button.Opacity = 0.5;

            button.FadeTo(1, 500);

            Device.StartTimer(TimeSpan.FromSeconds(0.5), () =>
                              {
                                  button.Opacity = prevOpacity;

                                  // Returning false stops the timer after one run.
                                  return false;
                              });

        }

        static readonly Color GreyText = Color.FromHex("#7B7B7B");
        static readonly Color LightBorder = Color.FromHex("#E2E2E2");
        static readonly Color SelectedBlue = Color.FromHex("#4283D0");
        static readonly Color Separator = Color.FromHex("#E5E5E5");
        static readonly Color FooterText = Color.FromHex("#9D9D9D");

        static string Translate(string key)
        {
            return (string)new TranslateExtension { Text = key }.ProvideValue(null);
        }

        /// <summary>
        /// The page's own resources are checked before the application's, so a page key shadows an
        /// app-wide one.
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

        private void InitializeComponent()
        {
            var blueTemplate = new DataTemplate(LoadBlueTemplate);
            var whiteTemplate = new DataTemplate(LoadWhiteTemplate);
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
    }
}
