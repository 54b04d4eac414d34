/*
 * Builds list-row layouts in code. Each nested template class creates a fresh ViewCell on every
 * LoadDataTemplate call, binds its labels and icon to the list item, and hooks the cell's Tapped
 * event to the owning dictionary's OnViewCellTapped handler through the root field. Named styles
 * are resolved through FindStyle, which checks this dictionary before the application-wide
 * resources. The templates keep no per-row state, so every call yields an independent cell, but
 * root must be assigned before the first call.
 */
using Xamarin.Forms;
using FFImageLoading.Forms;

namespace CaptivatePrime
{
    public partial class GlobalDataTemplates : global::Xamarin.Forms.ResourceDictionary
    {
        /// <summary>
        /// Looks in this dictionary first, so a local entry with the same key wins over an
        /// application-level one. It returns null when neither holds the key, and the label then
        /// keeps its default look. A value under the key that is not a Style makes the cast throw
        /// InvalidCastException.
        /// </summary>
        private Style FindStyle(string key)
        {
            if (TryGetValue(key, out var value))
                return (Style)value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return (Style)value;
            return null;
        }

        private sealed partial class SkillCellTemplate
        {
            internal object LoadDataTemplate()
            {
                var icon = new CachedImage();
                var label = new Label();
                var layout = new StackLayout();
                var cell = new ViewCell();
                // Every cell built here reports taps to the same shared handler, so root must
                // already be set or this line throws NullReferenceException.
                cell.Tapped += root.OnViewCellTapped;
                layout.Orientation = StackOrientation.Horizontal;
                layout.Margin = new Thickness(12, 0, 12, 0);
                // Every skill row shows the same fixed image, whatever the bound item is.
                icon.Source = (ImageSource)new FFImageLoading.Forms.ImageSourceConverter().ConvertFromInvariantString("skills.png");
                // Decodes the bitmap at the 16 by 16 view size instead of its full resolution.
                icon.DownsampleToViewSize = true;
                icon.HeightRequest = 16;
                icon.WidthRequest = 16;
                icon.VerticalOptions = LayoutOptions.CenterAndExpand;
                icon.Margin = new Thickness(0, 6, 0, 6);
                layout.Children.Add(icon);
                // The path "." binds to the list item itself, so the row shows the item's string
                // form.
                label.SetBinding(Label.TextProperty, ".");
                label.Margin = new Thickness(12, 6, 0, 6);
                label.VerticalOptions = LayoutOptions.CenterAndExpand;
                label.LineBreakMode = LineBreakMode.TailTruncation;
                layout.Children.Add(label);
                cell.View = layout;
                return cell;
            }
        }

        private sealed class TitleCellTemplate
        {
            internal object[] parentValues;
            internal GlobalDataTemplates root;

            internal object LoadDataTemplate()
            {
                var label = new Label();
                var cell = new ViewCell();
                cell.Tapped += root.OnViewCellTapped;
                label.SetBinding(Label.TextProperty, ".");
                label.Margin = new Thickness(0, 0, 0, 16);
                // The font size given by this style is what the title rows use, since no explicit
                // size is set afterwards.
                label.Style = root.FindStyle("labelSemibold16");
                cell.View = label;
                return cell;
            }
        }

        private sealed class AnnouncementCellTemplate
        {
            internal object[] parentValues;
            internal GlobalDataTemplates root;

            internal object LoadDataTemplate()
            {
                var icon = new CachedImage();
                var messageLabel = new HtmlLabel();
                var messageLayout = new StackLayout();
                var dateLabel = new Label();
                var dateLayout = new StackLayout();
                var backgroundLayout = new StackLayout();
                var outerLayout = new StackLayout();
                var cell = new ViewCell();
                cell.Tapped += root.OnViewCellTapped;
                outerLayout.Orientation = StackOrientation.Vertical;
                backgroundLayout.BackgroundColor = Color.FromHex("#F7F7F7");
                messageLayout.Orientation = StackOrientation.Horizontal;
                messageLayout.Margin = new Thickness(0, 15, 0, 0);
                messageLayout.HorizontalOptions = LayoutOptions.Start;
                messageLayout.VerticalOptions = LayoutOptions.Start;
                // Icon, Message and DateCreated are read by name from each item, so items lacking
                // these properties leave the matching views empty.
                icon.SetBinding(CachedImage.SourceProperty, "Icon");
                icon.DownsampleToViewSize = true;
                icon.WidthRequest = 20;
                icon.HeightRequest = 30;
                icon.Margin = new Thickness(20, 0, 15, 0);
                icon.VerticalOptions = LayoutOptions.Start;
                messageLayout.Children.Add(icon);
                messageLabel.LineBreakMode = LineBreakMode.TailTruncation;
                messageLabel.SetBinding(Label.TextProperty, "Message");
                messageLabel.TextColor = Color.FromHex("#747474");
                // The FontSize set two lines below overrides any size this style supplies, because
                // an explicit value beats a style setter.
                messageLabel.Style = root.FindStyle("labelRegular16");
                // Long messages stop at four lines, and the tail truncation adds the ellipsis.
                messageLabel.MaxLines = 4;
                messageLabel.FontSize = new OnPlatform<double> { iOS = 18, Android = 16 };
                messageLayout.Children.Add(messageLabel);
                backgroundLayout.Children.Add(messageLayout);
                dateLayout.Orientation = StackOrientation.Horizontal;
                dateLayout.VerticalOptions = LayoutOptions.StartAndExpand;
                dateLabel.SetBinding(Label.TextProperty, "DateCreated");
                dateLabel.FontSize = 14;
                dateLabel.TextColor = Color.FromHex("#747474");
                // The icon takes 20 + 20 + 15 = 55 units from the left edge, so this 60 left
                // margin starts the date just past the start of the message text.
                dateLabel.Margin = new Thickness(60, 0, 0, 15);
                dateLayout.Children.Add(dateLabel);
                backgroundLayout.Children.Add(dateLayout);
                outerLayout.Children.Add(backgroundLayout);
                cell.View = outerLayout;
                return cell;
            }
        }

        private sealed partial class ItemCellTemplate
        {
            internal object[] parentValues;
            internal GlobalDataTemplates root;
        }
    }
}
