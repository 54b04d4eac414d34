/*
 * Holds shared list-row templates in a resource dictionary. Each nested template class builds a
 * fresh ViewCell per row, binds its views to the row item's properties by name, and routes the
 * cell's Tapped event to the dictionary's OnViewCellTapped handler. The templates reach that
 * handler and the dictionary's styles through the root reference, so root must be set before
 * LoadDataTemplate runs.
 */
using System.Diagnostics.CodeAnalysis;
using CaptivatePrime.Services;
using Akavache;
using CaptivatePrime.Models.Inputs;
using CaptivatePrime.Views.Catalog.Instances;
using CaptivatePrime.Views.Community;
using CaptivatePrime.Views.Common;
using CaptivatePrime.Views.MainPage;
using CaptivatePrime.Helpers;
using CaptivatePrime.Helpers.Common;
using CaptivatePrime.Views.Learning;
using Plugin.DownloadManager.Abstractions;
using Plugin.DownloadManager;
using CaptivatePrime.Views.Catalog;
using CaptivatePrime.Models.Learning;
using Xamarin.Forms.Internals;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FFImageLoading.Forms;

namespace CaptivatePrime
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class GlobalDataTemplates : ResourceDictionary
	{
		public GlobalDataTemplates()
		{
			InitializeComponent();
            
		}

		private sealed partial class NotificationTemplate
		{
			internal object LoadDataTemplate()
			{
				var cell = new ViewCell();
				// Throws NullReferenceException here if root was never assigned.
				cell.Tapped += root.OnViewCellTapped;

				var outerLayout = new StackLayout
				{
					Orientation = StackOrientation.Vertical
				};

				var background = new StackLayout
				{
					BackgroundColor = Color.FromRgb(227, 227, 227)
				};

				var messageRow = new StackLayout
				{
					Orientation = StackOrientation.Horizontal,
					Margin = new Thickness(0, 15, 0, 0),
					HorizontalOptions = LayoutOptions.Start,
					VerticalOptions = LayoutOptions.Start
				};

				// The icon column spans a 20 left margin, a 20 width and a 15 right margin, 55
				// units in all. The date's 60-unit left margin below pushes it past this column so
				// it starts under the message.
				var icon = new CachedImage
				{
					DownsampleToViewSize = true,
					WidthRequest = 20,
					HeightRequest = 30,
					Margin = new Thickness(20, 0, 15, 0),
					VerticalOptions = LayoutOptions.Start
				};
				icon.SetBinding(CachedImage.SourceProperty, "Icon");
				messageRow.Children.Add(icon);

				var message = new HtmlLabel
				{
					LineBreakMode = LineBreakMode.TailTruncation
				};
				message.SetBinding(Label.TextProperty, "Message");
				message.TextColor = Color.FromRgb(86, 86, 86);

				object style;
				// Looks in this dictionary first, then in the application resources; if neither
				// holds the key, style stays null and the label gets no style.
				if (!root.TryGetValue("labelSemibold16", out style) && Application.Current != null)
					Application.Current.Resources.TryGetValue("labelSemibold16", out style);
				message.Style = (Style)style;

				// Set after Style so these explicit values take precedence over any matching
				// setters in the style.
				message.MaxLines = 4;
				// Writes the base Label.FontSizeProperty, not HtmlLabel's own FontSize, which
				// keeps its 14.0 default.
				message.SetValue(Label.FontSizeProperty, (double)new OnPlatform<double> { iOS = 18, Android = 16 });
				messageRow.Children.Add(message);
				background.Children.Add(messageRow);

				var dateRow = new StackLayout
				{
					Orientation = StackOrientation.Horizontal,
					VerticalOptions = LayoutOptions.StartAndExpand
				};

				var dateCreated = new Label();
				dateCreated.SetBinding(Label.TextProperty, "DateCreated");
				dateCreated.FontSize = 14;
				dateCreated.TextColor = Color.FromRgb(86, 86, 86);
				dateCreated.Margin = new Thickness(60, 0, 0, 15);
				dateRow.Children.Add(dateCreated);
				background.Children.Add(dateRow);

				outerLayout.Children.Add(background);
				cell.View = outerLayout;
				return cell;
			}
		}

		private sealed class NameTemplate
		{
			internal object[] parentValues;
			/// <summary>
			/// Back-reference that supplies the shared tap handler; it must be set before
			/// LoadDataTemplate.
			/// </summary>
			internal GlobalDataTemplates root;

			internal object LoadDataTemplate()
			{
				var cell = new ViewCell();
				cell.Tapped += root.OnViewCellTapped;

				var name = new Label();
				name.SetBinding(Label.TextProperty, "Name");
				name.TextColor = Color.FromRgb(75, 142, 214);
				name.LineBreakMode = LineBreakMode.TailTruncation;

				cell.View = name;
				return cell;
			}
		}

		private sealed partial class ItemTemplate
		{
			internal object[] parentValues;
			internal GlobalDataTemplates root;
		}
	}
}
