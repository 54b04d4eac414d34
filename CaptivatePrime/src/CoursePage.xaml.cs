/*
 * Holds the page's one-way bindable view model property and a timed reset of the showingErrorMsg
 * flag; asks before the course is saved for offline use or removed.
 */
using CaptivatePrime.Model;
using CaptivatePrime.Services;
using CaptivatePrime.Utils;
using CaptivatePrime.ViewModels;
using FFImageLoading.Forms;
using Microsoft.AppCenter.Analytics;
using ModernHttpClient;
using PanCardView;
using ReactiveUI;
using Refit;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Internals;
using CaptivatePrime.Resources;
using FFImageLoading.Transformations;
namespace CaptivatePrime {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CoursePage : CustomContentPage, IViewFor<CoursePageViewModel>, IActivatable {
		/// <summary>
		/// Defaults to null until a view model is assigned or bound.
		/// </summary>
		public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(nameof(ViewModel), typeof(CoursePageViewModel), typeof(CoursePage), null, BindingMode.OneWay);

        /// <summary>
        /// Set while an error alert is up, so that errors raised together show one alert.
        /// </summary>
        bool showingErrorMsg;

        /// <summary>
        /// The three module lists share the row template; a failed load or enrolment becomes an alert,
        /// and each appearing reloads the course so that enrolment and progress are current.
        /// </summary>
        public CoursePage()
        {
            InitializeComponent();
            preworkList.ItemTemplate = new DataTemplate(LoadDataTemplate);
            coreContentList.ItemTemplate = new DataTemplate(LoadDataTemplate);
            testOutList.ItemTemplate = new DataTemplate(LoadDataTemplate);

            this.WhenAnyValue(x => x.ViewModel.ErrorHandling).Where(e => e).ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(e => ShowError(Strings.NoInternetConnection, Strings.InternetTryAgain, () => ViewModel.ErrorHandling = false));
            // The download button's popups ask before the course is saved or removed; the flag is
            // reset first, so that the button can raise the popup again.
            this.WhenAnyValue(x => x.ViewModel.SaveCoursePopup).Where(e => e).ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async e =>
                {
                    ViewModel.SaveCoursePopup = false;
                    if (await DisplayAlert(Strings.Download, ViewModel.LearningObjectInfo?.Name, Strings.Download, Strings.Cancel))
                    {
                        Observable.Return(Unit.Default).InvokeCommand(ViewModel.SaveCourse);
                    }
                });
            this.WhenAnyValue(x => x.ViewModel.RemoveCoursePopup).Where(e => e).ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async e =>
                {
                    ViewModel.RemoveCoursePopup = false;
                    if (await DisplayAlert(Strings.Remove, ViewModel.LearningObjectInfo?.Name, Strings.Remove, Strings.Cancel))
                    {
                        Observable.Return(Unit.Default).InvokeCommand(ViewModel.RemoveCourse);
                    }
                });
        }

        public CoursePageViewModel ViewModel
        {
            get { return (CoursePageViewModel)GetValue(ViewModelProperty); }
            set
            {
                SetValue(ViewModelProperty, value);
                BindingContext = ViewModel;
            }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (CoursePageViewModel)value; }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (ViewModel == null)
            {
                return;
            }
            ViewModel.DisableView = false;
            Observable.Return(true).InvokeCommand(ViewModel.GetModules);
        }

        async void ShowError(string title, string message, Action reset)
        {
            reset();
            if (showingErrorMsg)
            {
                return;
            }
            showingErrorMsg = true;
            await DisplayAlert(title, message, Strings.Ok);
            ResetErrorMessageFlagAfterDelay();
        }

        /// <summary>
        /// A tapped row selects its module; the selection is cleared first so that tapping the
        /// same module again opens it again.
        /// </summary>
        void OnViewCellTapped(object sender, EventArgs e)
        {
            var module = ((ViewCell)sender).BindingContext as LearningObjectResource;
            if (module == null || ViewModel == null || ViewModel.DisableView)
            {
                return;
            }
            ViewModel.ModuleSelectedItem = null;
            ViewModel.ModuleSelectedItem = module;
        }

		/// <summary>
		/// Callers cannot await this async void method; the flag stays set for at least 800 ms.
		/// </summary>
		async void ResetErrorMessageFlagAfterDelay() {
			await Task.Delay(800);
			// The flag is cleared on a thread-pool thread, and nothing waits for it.
			Task.Run(() => showingErrorMsg = false);
		}

        /// <summary>
        /// Builds the row template for the module list and returns it as an object so it can serve
        /// as a template factory. It is called once per cell, so every control, name scope and tap
        /// handler here belongs to that one cell.
        /// </summary>
        private object LoadDataTemplate()
        {
            var cell = new ViewCell();
            // Each cell gets its own name scope so that names such as "moduleName" can be
            // registered once per row without clashing between rows.
            var nameScope = new NameScope();
            NameScope.SetNameScope(cell, nameScope);
            cell.Tapped += OnViewCellTapped;

            var grid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(16, 4, 16, 16)
            };
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The three columns are picture, details and duration. Auto sizes the first to the
            // badge layout, and the other two share what is left in a 1 : 0.3 ratio.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.3, GridUnitType.Star) });

            // Module picture with its badges
            var imageLayout = new AbsoluteLayout();
            Grid.SetRow(imageLayout, 0);
            Grid.SetColumn(imageLayout, 0);

            var moduleImage = new CachedImage
            {
                DownsampleToViewSize = true,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HeightRequest = 34,
                WidthRequest = 34
            };
            moduleImage.SetBinding(CachedImage.SourceProperty,
                new Binding("ModuleImage", converter: (IValueConverter)GetResource("ModuleImageConverter")));
            AbsoluteLayout.SetLayoutFlags(moduleImage, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(moduleImage, new Rectangle(0, 0, 1, 1));
            moduleImage.Transformations.Add(new CircleTransformation());
            imageLayout.Children.Add(moduleImage);

            var mandatoryImage = new CachedImage
            {
                Source = ImageSource.FromFile("mandatory_module_mobile.png"),
                DownsampleToViewSize = true,
                HeightRequest = 12,
                WidthRequest = 12
            };
            AbsoluteLayout.SetLayoutFlags(mandatoryImage, AbsoluteLayoutFlags.All);
            // Proportional bounds with negative X and Y push the badge a quarter of the picture's
            // size past its top-left corner. With width and height of 0.5, a 34 unit picture gives
            // about a 17 by 17 box that starts near -8.5, -8.5.
            AbsoluteLayout.SetLayoutBounds(mandatoryImage, new Rectangle(-0.25, -0.25, 0.5, 0.5));
            mandatoryImage.SetBinding(IsVisibleProperty, new Binding("Mandatory"));
            imageLayout.Children.Add(mandatoryImage);

            var completeImage = new CachedImage
            {
                Source = ImageSource.FromFile("module_complete.png"),
                DownsampleToViewSize = true,
                HeightRequest = 12,
                WidthRequest = 12,
                Margin = Device.RuntimePlatform == Device.iOS ? new Thickness(0, -8, 0, 0)
                    : Device.RuntimePlatform == Device.Android ? new Thickness(0, -12, 0, 0)
                    : new Thickness(0)
            };
            AbsoluteLayout.SetLayoutFlags(completeImage, AbsoluteLayoutFlags.All);
            // With proportional positioning, X = 1 aligns the badge's right edge with the
            // picture's right edge, and Y = 0.75 places it low on the picture. The
            // platform-specific top margin above then nudges it upward by 8 on iOS and by 12 on
            // Android.
            AbsoluteLayout.SetLayoutBounds(completeImage, new Rectangle(1, 0.75, 0.5, 0.5));
            completeImage.SetBinding(IsVisibleProperty, new Binding("IsCompletedAndSuccessful"));
            imageLayout.Children.Add(completeImage);

            grid.Children.Add(imageLayout);

            // Module name and details
            var infoLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.StartAndExpand
            };
            Grid.SetRow(infoLayout, 0);
            Grid.SetColumn(infoLayout, 1);

            var moduleName = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                TextColor = Color.FromHex("#323232")
            };
            RegisterCellName(nameScope, "moduleName", moduleName);
            moduleName.SetBinding(Label.TextProperty,
                new Binding("Name", converter: (IValueConverter)GetResource("NoLabelConverter"), converterParameter: moduleName));
            moduleName.Style = (Style)GetResource("labelSemibold16");
            infoLayout.Children.Add(moduleName);

            var detailsLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            var moduleType = new Label
            {
                FontSize = 14,
                LineBreakMode = LineBreakMode.TailTruncation,
                TextColor = Color.FromHex("#8A8A8A")
            };
            RegisterCellName(nameScope, "moduleType", moduleType);
            moduleType.SetBinding(Label.TextProperty,
                new Binding("ModuleType", converter: (IValueConverter)GetResource("NoLabelConverter"), converterParameter: moduleType));
            detailsLayout.Children.Add(moduleType);

            var submissionImage = new CachedImage
            {
                DownsampleToViewSize = true,
                HeightRequest = 12,
                WidthRequest = 12,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 4, 0, 0)
            };
            submissionImage.SetBinding(CachedImage.SourceProperty,
                new Binding("SubmissionState", converter: (IValueConverter)GetResource("SubmissionImageConverter")));
            submissionImage.SetBinding(IsVisibleProperty, new Binding("IsUploadVisible"));
            submissionImage.SetBinding(IsEnabledProperty, new Binding("IsUploadEnabled"));
            submissionImage.GestureRecognizers.Add(CreateListCommandTap("BindingContext.ViewDetailsCommand"));
            detailsLayout.Children.Add(submissionImage);

            var classroomBullet = CreateBullet();
            // Both the bullet and the "View details" link key off ModuleType through
            // ClassroomConverter, so they appear and disappear together.
            classroomBullet.SetBinding(IsVisibleProperty,
                new Binding("ModuleType", converter: (IValueConverter)GetResource("ClassroomConverter"), converterParameter: moduleType));
            detailsLayout.Children.Add(classroomBullet);

            var classroomDetails = CreateViewDetailsLabel();
            classroomDetails.SetBinding(IsVisibleProperty,
                new Binding("ModuleType", converter: (IValueConverter)GetResource("ClassroomConverter"), converterParameter: moduleType));
            classroomDetails.GestureRecognizers.Add(CreateListCommandTap("BindingContext.ViewDetailsCommand"));
            detailsLayout.Children.Add(classroomDetails);

            var activityBullet = CreateBullet();
            activityBullet.SetBinding(IsVisibleProperty,
                new Binding("ModuleType", converter: (IValueConverter)GetResource("ActivityConverter"), converterParameter: moduleType));
            detailsLayout.Children.Add(activityBullet);

            var activityDetails = CreateViewDetailsLabel();
            activityDetails.SetBinding(IsVisibleProperty,
                new Binding("ModuleType", converter: (IValueConverter)GetResource("ActivityConverter"), converterParameter: moduleType));
            activityDetails.GestureRecognizers.Add(CreateListCommandTap("BindingContext.ViewDetailsCommand"));
            detailsLayout.Children.Add(activityDetails);

            var reattemptBullet = CreateBullet();
            reattemptBullet.SetBinding(IsVisibleProperty, new Binding("IsReattemptLabelVisible"));
            detailsLayout.Children.Add(reattemptBullet);

            // Reattempt link
            var reattemptLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            RegisterCellName(nameScope, "ReattemptLayout", reattemptLayout);
            reattemptLayout.SetBinding(BackgroundColorProperty, new Binding("ReattemptBackgroundColor"));
            reattemptLayout.SetBinding(HeightRequestProperty, new Binding("ReattemptBackgroundHeight"));
            // Taps on the whole layout and on the text inside it both run ModuleResetCommand. A
            // tap on the text can therefore start a reset through either recognizer.
            reattemptLayout.GestureRecognizers.Add(CreateListCommandTap("BindingContext.ModuleResetCommand"));

            var reattemptImage = new CachedImage
            {
                DownsampleToViewSize = true,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
                HeightRequest = 12,
                WidthRequest = 12,
                Margin = new Thickness(0, 4, 0, 0)
            };
            reattemptImage.SetBinding(CachedImage.SourceProperty, new Binding("ReattemptImageSource"));
            reattemptImage.SetBinding(IsVisibleProperty, new Binding("IsReattemptLabelVisible"));
            reattemptLayout.Children.Add(reattemptImage);

            var reattemptText = new Label
            {
                Text = (string)new TranslateExtension { Text = "Reattempt" }.ProvideValue(null),
                FontSize = 12,
                TextColor = Color.FromHex("#4283D0"),
                Margin = new Thickness(-4, 2, 0, 0),
                LineBreakMode = LineBreakMode.TailTruncation
            };
            RegisterCellName(nameScope, "ReAttemptText", reattemptText);
            reattemptText.SetBinding(IsVisibleProperty, new Binding("IsReattemptTextVisible"));
            reattemptText.GestureRecognizers.Add(CreateListCommandTap("BindingContext.ModuleResetCommand"));
            reattemptLayout.Children.Add(reattemptText);

            detailsLayout.Children.Add(reattemptLayout);

            var reattemptLabel = new Label
            {
                FontSize = 12,
                TextColor = Color.FromHex("#AAAAAA"),
                Margin = new Thickness(-4, 2, 0, 0),
                LineBreakMode = LineBreakMode.TailTruncation
            };
            RegisterCellName(nameScope, "ReAttemptLabel", reattemptLabel);
            reattemptLabel.SetBinding(Label.TextProperty, new Binding("ReattemptLabel"));
            reattemptLabel.SetBinding(IsVisibleProperty, new Binding("IsReattemptLabelVisible"));
            // Taps on the status note are bound to NoOperation, so tapping the note does not fall
            // through to the cell's Tapped handler.
            reattemptLabel.GestureRecognizers.Add(CreateListCommandTap("BindingContext.NoOperation"));
            detailsLayout.Children.Add(reattemptLabel);

            infoLayout.Children.Add(detailsLayout);
            grid.Children.Add(infoLayout);

            // Module duration
            var timeLabel = new Label();
            timeLabel.SetBinding(Label.TextProperty,
                new Binding("ModuleTime", converter: (IValueConverter)GetResource("timeConverter")));
            timeLabel.Style = (Style)GetResource("labelSemibold16");
            // The font size is set after the style is applied, so 14 overrides whatever size
            // labelSemibold16 sets. If these two lines are swapped, the style's size wins instead.
            timeLabel.FontSize = 14;
            timeLabel.HorizontalOptions = LayoutOptions.EndAndExpand;
            timeLabel.VerticalOptions = LayoutOptions.StartAndExpand;
            Grid.SetRow(timeLabel, 0);
            Grid.SetColumn(timeLabel, 2);
            grid.Children.Add(timeLabel);

            cell.View = grid;
            return cell;
        }

        private static void RegisterCellName(INameScope nameScope, string name, Element element)
        {
            nameScope.RegisterName(name, element);
            // StyleId is filled in only when it is still null, so an id set earlier is kept and
            // never overwritten.
            if (element.StyleId == null)
            {
                element.StyleId = name;
            }
        }

        private object GetResource(string key)
        {
            // Looks in the page's own resources first and falls back to the application's. A key
            // found in neither makes the application lookup throw instead of returning null.
            if (Resources != null && Resources.TryGetValue(key, out var value))
            {
                return value;
            }
            return Application.Current.Resources[key];
        }

        private TapGestureRecognizer CreateListCommandTap(string commandPath)
        {
            var tap = new TapGestureRecognizer();
            // The command is bound against coreContentList rather than the row, so
            // "BindingContext.X" resolves on the list's context (the page view model). The row's
            // own context, the module, goes in as the parameter through the "." binding below.
            tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(commandPath, source: coreContentList));
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            return tap;
        }

        private static Label CreateBullet()
        {
            return new Label
            {
                Text = "•",
                FontSize = 12,
                TextColor = Color.FromHex("#8A8A8A"),
                Margin = new Thickness(1, 2, 0, 0)
            };
        }

        private static Label CreateViewDetailsLabel()
        {
            return new Label
            {
                Text = (string)new TranslateExtension { Text = "ViewDetails" }.ProvideValue(null),
                FontSize = 12,
                TextColor = Color.FromHex("#4283D0"),
                Margin = new Thickness(1, 2, 0, 0),
                LineBreakMode = LineBreakMode.TailTruncation
            };
        }

	}
}
