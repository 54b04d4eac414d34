using FFImageLoading.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace CaptivatePrime
{
	public partial class GlobalDataTemplates
	{
		private sealed partial class bc
		{
			internal object LoadDataTemplate()
			{
				var img = new CachedImage();
				var lblSubLoName = new Label();
				var lblSubLoType = new Label();
				var lblLoTime = new Label();
				var typeTimeLayout = new StackLayout();
				var lblLoSkill = new Label();
				var prgLoProgress = new CustomProgressBar();
				var contentLayout = new StackLayout();
				var horizontalLayout = new StackLayout();
				var cell = new ViewCell();

				// Each cell gets its own name scope, so every row registers "subLOName" without
				// clashing with the other rows.
				var nameScope = new NameScope();
				NameScope.SetNameScope(cell, nameScope);
				((INameScope)nameScope).RegisterName("subLOName", lblSubLoName);
				// Sets StyleId only when it is still unset, so a value already assigned is kept.
				if (lblSubLoName.StyleId == null)
					lblSubLoName.StyleId = "subLOName";

				// Every row uses the handler on the root page.
				cell.Tapped += root.OnViewCellTapped;

				horizontalLayout.Orientation = StackOrientation.Horizontal;
				horizontalLayout.Margin = new Thickness(16, 0, 16, 0);

				img.SetBinding(CachedImage.SourceProperty, "ImageUrl");
				// The image is decoded at its 40x40 view size, not at full resolution.
				img.DownsampleToViewSize = true;
				img.SetBinding(VisualElement.BackgroundColorProperty, "TileColor");
				img.WidthRequest = 40;
				img.HeightRequest = 40;
				img.VerticalOptions = LayoutOptions.Start;
				img.Aspect = Aspect.AspectFit;
				img.Margin = new Thickness(0, 16, 0, 16);
				horizontalLayout.Children.Add(img);

				contentLayout.Orientation = StackOrientation.Vertical;
				contentLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
				contentLayout.Margin = new Thickness(10, 16, 0, 16);

				// The converter gets the label itself as its parameter, so it can act on that
				// label and not just on the text.
				lblSubLoName.SetBinding(Label.TextProperty, new Binding("Name",
					converter: (IValueConverter)FindResource("NoLabelConverter"),
					converterParameter: lblSubLoName));
				lblSubLoName.TextColor = Color.FromRgb(55, 55, 55);
				lblSubLoName.Style = (Style)FindResource("labelSemibold16");
				contentLayout.Children.Add(lblSubLoName);

				typeTimeLayout.Orientation = StackOrientation.Horizontal;

				lblSubLoType.SetBinding(Label.TextProperty, new Binding("LoType",
					converter: (IValueConverter)FindResource("LearningObjTypeConverter")));
				lblSubLoType.TextColor = Color.FromRgb(101, 101, 101);
				lblSubLoType.FontSize = 14;
				// FontSize was set locally just above, and a local value outranks the style's
				// setter, so this label stays at 14.
				lblSubLoType.Style = (Style)FindResource("labelSemibold16");
				typeTimeLayout.Children.Add(lblSubLoType);

				lblLoTime.SetBinding(Label.TextProperty, new Binding("LOTime",
					converter: (IValueConverter)FindResource("timeConverter")));
				lblLoTime.Style = (Style)FindResource("labelSemibold16");
				lblLoTime.FontSize = 14;
				lblLoTime.HorizontalOptions = LayoutOptions.EndAndExpand;
				lblLoTime.VerticalOptions = LayoutOptions.StartAndExpand;
				typeTimeLayout.Children.Add(lblLoTime);
				contentLayout.Children.Add(typeTimeLayout);

				lblLoSkill.SetBinding(Label.TextProperty, "Skill");
				lblLoSkill.LineBreakMode = LineBreakMode.TailTruncation;
				lblLoSkill.TextColor = Color.FromRgb(101, 101, 101);
				lblLoSkill.FontSize = 14;
				contentLayout.Children.Add(lblLoSkill);

				// This binding goes through EnrolledLO, so a row without it shows the default
				// progress.
				prgLoProgress.SetBinding(ProgressBar.ProgressProperty, "EnrolledLO.ProgressBar");
				prgLoProgress.HorizontalOptions = LayoutOptions.FillAndExpand;
				contentLayout.Children.Add(prgLoProgress);

				horizontalLayout.Children.Add(contentLayout);
				cell.View = horizontalLayout;
				return cell;
			}

			/// <summary>
			/// Looks in the root's own resources first, then the application's. If neither has the
			/// key, it returns null, so a missing converter or style is dropped without any error.
			/// </summary>
			private object FindResource(string key)
			{
				object value;
				if (root.TryGetValue(key, out value))
					return value;
				if (Application.Current != null)
					Application.Current.Resources.TryGetValue(key, out value);
				return value;
			}
		}
	}
}
