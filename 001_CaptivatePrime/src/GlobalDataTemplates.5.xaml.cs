/*
 * Builds, in code, three list-cell layouts for menu entries. The badge row shows an icon, a label,
 * a coloured count badge, an arrow and a divider. The plain row shows the bound item itself as
 * text above a divider. The last row has a label and an arrow, with no icon, badge or divider.
 * Every call returns a new ViewCell whose Tapped event goes to OnViewCellTapped. Label styles come
 * from GetStyle, and each arrow comes from CreateArrow.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FFImageLoading.Forms;

namespace CaptivatePrime
{
	public partial class GlobalDataTemplates : ResourceDictionary
	{
		/// <summary>
		/// Shared by every template and parsed once. A style applied later does not override these,
		/// because local values take precedence over style setters.
		/// </summary>
		static readonly Color MenuTextColor = Color.FromHex ("#0F0F0F");
		static readonly Color SeparatorColor = Color.FromHex ("#E2E2E2");

		/// <summary>
		/// Binding paths resolve against each cell's BindingContext, so items need Icon, Menu,
		/// BadgeVisible, BgColor, Badge and BadgeColor properties.
		/// </summary>
		internal object LoadBadgeMenuItemTemplate ()
		{
			var cell = new ViewCell ();
			cell.Tapped += OnViewCellTapped;

			var container = new StackLayout {
				Orientation = StackOrientation.Vertical
			};

			var row = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				Margin = new Thickness (16, 13, 16, 7)
			};

			var icon = new CachedImage {
				DownsampleToViewSize = true,
				WidthRequest = 20,
				HeightRequest = 20,
				HorizontalOptions = LayoutOptions.Start
			};
			icon.SetBinding (CachedImage.SourceProperty, new Binding ("Icon"));
			row.Children.Add (icon);

			var label = new Label {
				Margin = new Thickness (10, 0, 0, 0),
				TextColor = MenuTextColor
			};
			// For example, a Menu of "Settings" yields the AutomationId
			// "$hamburger_menu_Settings".
			label.SetBinding (AutomationBinding.AutomationIdProperty, new Binding ("Menu", stringFormat: "$hamburger_menu_{0}"));
			label.SetBinding (Label.TextProperty, new Binding ("Menu"));
			// If GetStyle finds nothing, it returns null and the label keeps the default look.
			label.Style = GetStyle ("labelRegular18");
			row.Children.Add (label);

			// Hiding this AbsoluteLayout hides both the background and the count together.
			var badge = new AbsoluteLayout ();
			badge.SetBinding (VisualElement.IsVisibleProperty, new Binding ("BadgeVisible"));

			// The Button serves only as a rounded square. Its border and fill share BgColor, so
			// the border does not show as a separate edge.
			var badgeBackground = new Button {
				BorderRadius = 3,
				BorderWidth = 1,
				WidthRequest = 20,
				HeightRequest = 20
			};
			badgeBackground.SetBinding (Button.BorderColorProperty, new Binding ("BgColor"));
			badgeBackground.SetBinding (VisualElement.BackgroundColorProperty, new Binding ("BgColor"));
			AbsoluteLayout.SetLayoutFlags (badgeBackground, AbsoluteLayoutFlags.All);
			// With AbsoluteLayoutFlags.All, the bounds (0, 0, 1, 1) stretch the background over
			// the whole badge.
			AbsoluteLayout.SetLayoutBounds (badgeBackground, new Rectangle (0, 0, 1, 1));
			badge.Children.Add (badgeBackground);

			var badgeLabel = new Label {
				BackgroundColor = Color.Transparent,
				FontSize = 14
			};
			badgeLabel.SetBinding (Label.TextProperty, new Binding ("Badge"));
			badgeLabel.SetBinding (Label.TextColorProperty, new Binding ("BadgeColor"));
			AbsoluteLayout.SetLayoutFlags (badgeLabel, AbsoluteLayoutFlags.PositionProportional);
			// Proportional position 0.5 centres the auto-sized count: x = (badgeWidth -
			// labelWidth) * 0.5.
			AbsoluteLayout.SetLayoutBounds (badgeLabel, new Rectangle (0.5, 0.5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
			badge.Children.Add (badgeLabel);

			row.Children.Add (badge);
			row.Children.Add (CreateArrow ());
			container.Children.Add (row);

			// EndAndExpand keeps the divider at the bottom of the cell.
			container.Children.Add (new BoxView {
				HeightRequest = 1,
				BackgroundColor = SeparatorColor,
				VerticalOptions = LayoutOptions.EndAndExpand
			});

			cell.View = container;
			return cell;
		}

		internal object LoadTextMenuItemTemplate ()
		{
			var cell = new ViewCell ();
			cell.Tapped += OnViewCellTapped;

			var container = new StackLayout {
				Orientation = StackOrientation.Vertical
			};

			var label = new Label {
				Margin = new Thickness (16, 13, 16, 7),
				TextColor = MenuTextColor
			};
			// The path "." binds the item itself, so a string item "Help" shows as "Help" with the
			// id "$hamburger_menu_Help".
			label.SetBinding (AutomationBinding.AutomationIdProperty, new Binding (".", stringFormat: "$hamburger_menu_{0}"));
			label.SetBinding (Label.TextProperty, new Binding ("."));
			label.Style = GetStyle ("labelRegular18");
			container.Children.Add (label);

			container.Children.Add (new BoxView {
				HeightRequest = 1,
				BackgroundColor = SeparatorColor
			});

			cell.View = container;
			return cell;
		}

		internal object LoadMenuItemTemplate ()
		{
			var cell = new ViewCell ();
			cell.Tapped += OnViewCellTapped;

			var container = new StackLayout {
				Orientation = StackOrientation.Vertical
			};

			var row = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				Margin = new Thickness (16, 13, 16, 7)
			};

			var label = new Label {
				Margin = new Thickness (10, 0, 0, 0),
				TextColor = MenuTextColor
			};
			label.SetBinding (Label.TextProperty, new Binding ("Menu"));
			label.Style = GetStyle ("labelRegular18");
			row.Children.Add (label);

			row.Children.Add (CreateArrow ());
			container.Children.Add (row);

			cell.View = container;
			return cell;
		}

		/// <summary>
		/// A new image is made on every call, because one view cannot sit in two parent layouts. A
		/// rotation of 90 turns the up arrow to point right.
		/// </summary>
		static CachedImage CreateArrow ()
		{
			return new CachedImage {
				Source = (ImageSource)new FFImageLoading.Forms.ImageSourceConverter ().ConvertFromInvariantString ("upArrow.png"),
				DownsampleToViewSize = true,
				Rotation = 90,
				WidthRequest = 15,
				HeightRequest = 24,
				HorizontalOptions = LayoutOptions.EndAndExpand
			};
		}

		/// <summary>
		/// Keys in this dictionary win over application resources. A missing key, or a value that
		/// is not a Style, gives null. The null checks allow a lookup when no Application exists.
		/// </summary>
		Style GetStyle (string key)
		{
			object value;
			if (TryGetValue (key, out value))
				return value as Style;
			if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue (key, out value))
				return value as Style;
			return null;
		}
	}
}
