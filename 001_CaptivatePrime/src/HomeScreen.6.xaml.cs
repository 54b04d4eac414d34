namespace CaptivatePrime
{
	using System;
	using CaptivatePrime.Service;
	using CaptivatePrime.Model;
	using HttpRequests; 
	using Xamarin.Forms;
	using PanCardView;
	using CaptivatePrime.Helpers;
    using CaptivatePrime.Resources;
    using Xamarin.Forms.Xaml;
	using System.Reactive.Linq;
	using System.Reactive.Disposables;
    using ReactiveUI;
    using CaptivatePrime.ViewModels;
    using FFImageLoading.Forms;
    using FFImageLoading.Transformations;

    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class HomeScreen : CustomBrandingPage, IViewFor<HomeScreenViewModel>
	{

		public HomeScreen()
		{
			InitializeComponent();
		}

		void OnViewCellTapped(object sender, EventArgs e)
		{
			var vc = sender as ViewCell;
			// Only ViewCell senders are handled. Any other sender, or a null one, does nothing.
			if (vc != null)
				vc.View.ScaleTo(10);
		}

		ViewCell CreateLearningObjectCell()
		{
			var cell = new ViewCell();
			cell.Tapped += OnViewCellTapped;

			var row = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				BackgroundColor = Color.White,
				Margin = new Thickness(0, 0, 16, 0)
			};

			var userImage = new CachedImage
			{
				StyleId = "userImage",
				WidthRequest = 40,
				HeightRequest = 40,
				DownsampleToViewSize = true,
				VerticalOptions = LayoutOptions.Start,
				Aspect = Aspect.AspectFit,
				Margin = new Thickness(16, 16, 0, 16)
			};
			userImage.SetBinding(CachedImage.SourceProperty, "ImageUrl");
			userImage.SetBinding(VisualElement.BackgroundColorProperty, "TileColor");
			// Cuts all four corners of the thumbnail.
			userImage.Transformations.Add(new CornersTransformation { CornersTransformType = CornerTransformType.AllCut });
			row.Children.Add(userImage);

			var details = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Margin = new Thickness(10, 16, 0, 16),
				VerticalOptions = LayoutOptions.Start
			};

			var header = new StackLayout { Orientation = StackOrientation.Horizontal };

			var nameLabel = new Label
			{
				StyleId = "nameLabel",
				Style = FindResource<Style>("labelSemibold16"),
				TextColor = Color.FromRgb(55, 55, 55),
				LineBreakMode = LineBreakMode.WordWrap,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			nameLabel.SetBinding(Label.TextProperty, new Binding("Name",
				converter: FindResource<IValueConverter>("NoLabelConverter"),
				converterParameter: nameLabel));
			header.Children.Add(nameLabel);

			var rvbutton = new Button
			{
				StyleId = "rvbutton",
				TextColor = Color.White,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				VerticalOptions = LayoutOptions.Start,
				BackgroundColor = Color.FromRgb(65, 131, 207),
				BorderRadius = 10,
				HeightRequest = 30
			};
			// Text, font size and width all follow EnrolledLO through separate converters. Each
			// gets the button itself as its parameter.
			rvbutton.SetBinding(Button.TextProperty, new Binding("EnrolledLO",
				converter: FindResource<IValueConverter>("RVButtonName"),
				converterParameter: rvbutton));
			// The cell's binding context is one course item, so the command is bound through the
			// list's own BindingContext to reach the page-level HomeRVStartButton command.
			rvbutton.SetBinding(Button.CommandProperty, new Binding("BindingContext.HomeRVStartButton", source: immersiveList_RV));
			// Passes the whole course item that the cell is bound to as the command parameter.
			rvbutton.SetBinding(Button.CommandParameterProperty, ".");
			rvbutton.SetBinding(Button.FontSizeProperty, new Binding("EnrolledLO",
				converter: FindResource<IValueConverter>("ImmersiveButtonFont"),
				converterParameter: rvbutton));
			rvbutton.SetBinding(VisualElement.WidthRequestProperty, new Binding("EnrolledLO",
				converter: FindResource<IValueConverter>("ImmersiveButtonWidth"),
				converterParameter: rvbutton));
			header.Children.Add(rvbutton);

			details.Children.Add(header);

			var skillWithProgress = new Label
			{
				StyleId = "skillWithProgress",
				TextColor = Color.FromRgb(101, 101, 101),
				FontSize = 14
			};
			// Binds to the whole item, so the converter gets the full course rather than a single
			// property.
			skillWithProgress.SetBinding(Label.TextProperty, new Binding(".",
				converter: FindResource<IValueConverter>("LOSkillProgressConverter"),
				converterParameter: skillWithProgress));
			details.Children.Add(skillWithProgress);

			var progressBar = new CustomProgressBar { HorizontalOptions = LayoutOptions.FillAndExpand };
			progressBar.SetBinding(ProgressBar.ProgressProperty, "EnrolledLO.ProgressBar");
			details.Children.Add(progressBar);

			row.Children.Add(details);
			cell.View = row;
			return cell;
		}

		/// <summary>
		/// Looks up a resource on this page first, then in the application resources, so a
		/// page-level entry with the same key wins. An absent key gives default(T), which is null
		/// for the converters and styles used here, and a present value of the wrong type throws
		/// InvalidCastException.
		/// </summary>
		T FindResource<T>(string key)
		{
			object value;
			if (Resources != null && Resources.TryGetValue(key, out value))
				return (T)value;
			if (Application.Current != null && Application.Current.Resources != null
				&& Application.Current.Resources.TryGetValue(key, out value))
				return (T)value;
			return default(T);
		}
	}
}
