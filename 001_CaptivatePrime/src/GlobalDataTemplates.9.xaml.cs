using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FFImageLoading.Forms;
using Xamarin.Forms.Xaml.Internals;
using FFImageLoading.Transformations;
using Xamarin.Forms.Internals;

namespace CaptivatePrime
{
    public partial class GlobalDataTemplates : ResourceDictionary
    {
        /// <summary>
        /// Builds one row by hand: picture, then name with score, then type and reason.
        /// </summary>
        private ViewCell CreateLearningObjectCell()
        {
            var cell = new ViewCell();
            var nameScope = new NameScope();
            // Gives the cell its own name scope so that each row created from this template
            // registers "userImage" separately and the names don't clash.
            NameScope.SetNameScope(cell, nameScope);
            cell.Tapped += OnViewCellTapped;

            var rowLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = Color.White
            };

            var userImage = new CachedImage
            {
                WidthRequest = 40d,
                HeightRequest = 40d,
                VerticalOptions = LayoutOptions.Start,
                Aspect = Aspect.AspectFit,
                Margin = new Thickness(0d, 16d, 0d, 16d)
            };
            ((INameScope)nameScope).RegisterName("userImage", userImage);
            // StyleId is filled from the registered name only when nothing has set it already.
            if (userImage.StyleId == null)
            {
                userImage.StyleId = "userImage";
            }
            // The image source and tile colour both bind to the row's LO object, so the tile
            // colour fills any area the picture doesn't cover.
            userImage.SetBinding(CachedImage.SourceProperty, "LO.ImageUrl");
            userImage.SetBinding(VisualElement.BackgroundColorProperty, "LO.TileColor");
            rowLayout.Children.Add(userImage);

            var detailsLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(10d, 16d, 0d, 16d)
            };

            var titleLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            var nameLabel = new Label
            {
                LineBreakMode = LineBreakMode.WordWrap
            };
            nameLabel.SetBinding(Label.TextProperty, "LO.Name");
            nameLabel.Style = (Style)FindResource("labelSemibold16");
            nameLabel.TextColor = Color.FromHex("#373737");
            // The fixed width keeps long names wrapping before they reach the score badge on the
            // right.
            nameLabel.WidthRequest = 262d;
            titleLayout.Children.Add(nameLabel);

            var effectivenessLabel = new Label();
            effectivenessLabel.SetBinding(Label.TextProperty,
                new Binding("LO.EffectivenessIndex", converter: (IValueConverter)FindResource("EffectiveIndexConverter")));
            effectivenessLabel.HorizontalTextAlignment = TextAlignment.Center;
            effectivenessLabel.VerticalTextAlignment = TextAlignment.Center;
            effectivenessLabel.HeightRequest = 24d;
            effectivenessLabel.WidthRequest = 32d;
            effectivenessLabel.Style = (Style)FindResource("labelSemibold16");
            effectivenessLabel.BackgroundColor = Color.FromHex("#E2E2E2");
            effectivenessLabel.TextColor = Color.FromHex("#898989");
            effectivenessLabel.HorizontalOptions = LayoutOptions.EndAndExpand;
            effectivenessLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
            // Visibility is bound to the item type, not the score, so the converter decides which
            // types show a score; the score itself passes through its own converter.
            effectivenessLabel.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("LO.LoType", converter: (IValueConverter)FindResource("ShouldShowEffectivenessIndex")));
            titleLayout.Children.Add(effectivenessLabel);

            detailsLayout.Children.Add(titleLayout);

            var infoLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            var typeLabel = new Label();
            typeLabel.SetBinding(Label.TextProperty,
                new Binding("LO.LoType", converter: (IValueConverter)FindResource("LearningObjTypeConverter"), stringFormat: "{0} ."));
            typeLabel.TextColor = Color.FromHex("#656565");
            typeLabel.FontSize = 14d;
            infoLayout.Children.Add(typeLabel);

            var reasonLabel = new Label();
            reasonLabel.SetBinding(Label.TextProperty,
                new Binding("Reason", converter: (IValueConverter)FindResource("LocalisedReason")));
            reasonLabel.TextColor = Color.FromHex("#656565");
            reasonLabel.FontSize = 14d;
            infoLayout.Children.Add(reasonLabel);

            detailsLayout.Children.Add(infoLayout);
            rowLayout.Children.Add(detailsLayout);

            cell.View = rowLayout;
            return cell;
        }

        /// <summary>
        /// Looks the key up in this dictionary first, then in the application's resources, and
        /// returns null if neither has it. A null here makes the style casts yield null, and a
        /// missing converter leaves the binding with no converter.
        /// </summary>
        private object FindResource(string key)
        {
            object value;
            if (TryGetValue(key, out value))
            {
                return value;
            }
            if (Application.Current != null && Application.Current.Resources != null
                && Application.Current.Resources.TryGetValue(key, out value))
            {
                return value;
            }
            return null;
        }
    }
}
