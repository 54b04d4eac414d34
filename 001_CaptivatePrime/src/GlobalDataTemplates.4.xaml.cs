/*
 * Builds two list-row DataTemplates in code for a resource dictionary that otherwise comes from
 * compiled XAML. One shows items with picture, name and converted type; the other shows accounts
 * with logo, subdomain, arrow and divider. Both factories attach every cell to the same
 * OnViewCellTapped handler and bind views by property name to the item each cell shows. Styles and
 * the type converter come through FindResource, which searches this dictionary before the
 * application's.
 */
namespace CaptivatePrime
{
	using Xamarin.Forms;
	using Xamarin.Forms.Xaml;
	using FFImageLoading.Forms;
	using CaptivatePrime.ViewModels;
	using CaptivatePrime.Views;
	using CaptivatePrime.Views.Annoucement;
	using CaptivatePrime.Views.Assessment;
	using CaptivatePrime.views.Badge;
	using CaptivatePrime.Views.Catalog;
	using CaptivatePrime.Views.Certification;
	using CaptivatePrime.Views.Course;
	using CaptivatePrime.Views.Dashboard;
	using CaptivatePrime.Views.Events;
	using CaptivatePrime.Views.ILT;
	using CaptivatePrime.Views.Leaderboard;
	using CaptivatePrime.Views.Learningpath;
	using CaptivatePrime.Views.Leaderboard;
	using CaptivatePrime.Views.MyLearning;
	using CaptivatePrime.Views.TaskList;
	using CaptivatePrime.Views.Onboarding;
	using CaptivatePrime.Views.Profile;
	using CaptivatePrime.Views.Search;
	using CaptivatePrime.Views.Webinar;
	using CaptivatePrime.Model;
	using CaptivatePrime.Views.Curriculum;

	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class GlobalDataTemplates : ResourceDictionary
	{
		public GlobalDataTemplates()
		{
			// Loads the XAML entries first; FindResource searches them when templates build cells.
			InitializeComponent();			
		}

		/// <summary>
		/// Each cell is a horizontal row inset 16 on each side. It holds a 40x40 picture with 16
		/// above and below, so a row is at least 40+16+16 = 72 high, beside a name-and-type stack
		/// that fills the remaining width.
		/// </summary>
		DataTemplate CreateLearningObjectTemplate()
		{
			// The factory runs once for every cell the list creates, so each cell gets its own
			// views and its own handler subscription.
			return new DataTemplate(() =>
			{
				var cell = new ViewCell();
				cell.Tapped += OnViewCellTapped;

				var row = new StackLayout
				{
					Orientation = StackOrientation.Horizontal,
					Margin = new Thickness(16, 0, 16, 0)
				};

				var image = new CachedImage
				{
					DownsampleToViewSize = true,
					WidthRequest = 40,
					HeightRequest = 40,
					VerticalOptions = LayoutOptions.Start,
					Aspect = Aspect.AspectFit,
					Margin = new Thickness(0, 16, 0, 16)
				};
				// Binding paths resolve against the cell's BindingContext, so the same views show
				// whichever item the cell is reused for.
				image.SetBinding(CachedImage.SourceProperty, "ImageUrl");
				image.SetBinding(VisualElement.BackgroundColorProperty, "TileColor");
				row.Children.Add(image);

				var details = new StackLayout
				{
					Orientation = StackOrientation.Vertical,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Margin = new Thickness(10, 0, 0, 0),
					VerticalOptions = LayoutOptions.CenterAndExpand
				};

				var nameLabel = new Label();
				nameLabel.SetBinding(Label.TextProperty, "Name");
				// A missing key makes FindResource return null; the cast still succeeds and the
				// label just keeps the default style.
				nameLabel.Style = (Style)FindResource("labelSemibold16");
				nameLabel.TextColor = Color.FromRgb(50, 50, 50);
				details.Children.Add(nameLabel);

				var typeLabel = new Label();
				// LoType is shown through LearningObjTypeConverter; if that key is found nowhere,
				// the binding runs without a converter.
				typeLabel.SetBinding(Label.TextProperty, new Binding("LoType", converter: (IValueConverter)FindResource("LearningObjTypeConverter")));
				typeLabel.Style = (Style)FindResource("labelSemibold16");
				typeLabel.TextColor = Color.FromRgb(138, 138, 138);
				// A locally set FontSize overrides the style's size, so the type line is 14 while
				// the name keeps the style's size.
				typeLabel.FontSize = 14;
				details.Children.Add(typeLabel);

				row.Children.Add(details);
				cell.View = row;
				return cell;
			});
		}

		/// <summary>
		/// A vertical container with 8 above and below holds the row and then a 1-high divider
		/// across the full width. Only the row is inset 16 at the sides, so the divider runs edge
		/// to edge.
		/// </summary>
		DataTemplate CreateAccountTemplate()
		{
			return new DataTemplate(() =>
			{
				var cell = new ViewCell();
				cell.Tapped += OnViewCellTapped;

				var container = new StackLayout
				{
					Orientation = StackOrientation.Vertical,
					Margin = new Thickness(0, 8, 0, 8)
				};

				var row = new StackLayout
				{
					Orientation = StackOrientation.Horizontal,
					Margin = new Thickness(16, 0, 16, 0)
				};

				var logo = new CachedImage
				{
					DownsampleToViewSize = true,
					WidthRequest = 40,
					HeightRequest = 40,
					Margin = new Thickness(0, 14, 0, 15),
					Aspect = Aspect.AspectFit
				};
				logo.SetBinding(CachedImage.SourceProperty, "LogoUrl");
				row.Children.Add(logo);

				var subDomainLabel = new Label
				{
					TextColor = Color.FromRgb(15, 15, 15),
					Margin = new Thickness(15, 0, 0, 0),
					VerticalOptions = LayoutOptions.CenterAndExpand,
					FontSize = 18
				};
				subDomainLabel.SetBinding(Label.TextProperty, "SubDomain");
				row.Children.Add(subDomainLabel);

				// The bundled up arrow is rotated 90 degrees clockwise to point right. Rotation
				// does not change layout, so it still occupies 15 wide by 24 high, and
				// EndAndExpand pushes it to the row's far end.
				var arrow = new CachedImage
				{
					Source = ImageSource.FromFile("upArrow.png"),
					DownsampleToViewSize = true,
					WidthRequest = 15,
					HeightRequest = 24,
					Rotation = 90,
					HorizontalOptions = LayoutOptions.EndAndExpand,
					Opacity = 0.3
				};
				row.Children.Add(arrow);

				container.Children.Add(row);

				var separator = new BoxView
				{
					HeightRequest = 1,
					BackgroundColor = Color.FromRgb(226, 226, 226)
				};
				container.Children.Add(separator);

				cell.View = container;
				return cell;
			});
		}

		/// <summary>
		/// Checks this dictionary first, then the application's resources. It returns null when
		/// neither has the key or no application exists, so a style defined only at app level is
		/// still found.
		/// </summary>
		object FindResource(string key)
		{
			if (TryGetValue(key, out var value))
				return value;
			var appResources = Application.Current?.Resources;
			return appResources != null && appResources.TryGetValue(key, out value) ? value : null;
		}
	}
}
