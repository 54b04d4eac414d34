/*
 * Builds in code a list cell for one course, binding its views to the cell's binding context. The
 * row holds a truncated name label, a download indicator and a size label. Both of the last two
 * expand to the row's end, and their bound visibility flags decide which one shows. Converters and
 * a style are looked up by key, first in this dictionary and then in the application's resources.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Internals;
using System.Linq;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GlobalDataTemplates : ResourceDictionary
    {
        async void OnViewCellTapped(object sender, EventArgs e)
        {
            // The cast assumes the sender is a ViewCell, which holds for cells built by
            // CreateOfflineCourseCell because that method wires this handler.
            await App.OpenCourseDetailsPage((ViewCell)sender, null);
        }

        /// <summary>
        /// Returns null when the key is in neither dictionary, so callers get a null converter or
        /// style rather than an exception.
        /// </summary>
        object FindStaticResource(string key)
        {
            object value;
            if (TryGetValue(key, out value))
                return value;
            if (Application.Current != null && Application.Current.Resources != null
                && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }

        ViewCell CreateOfflineCourseCell()
        {
            var cell = new ViewCell();
            var nameScope = new NameScope();
            // Each cell gets its own scope, so every created cell can register the same name
            // without clashing.
            NameScope.SetNameScope(cell, nameScope);
            cell.Tapped += OnViewCellTapped;

            var row = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };

            var nameLabel = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                Margin = new Thickness(16, 8, 0, 8),
                FontSize = 18,
                WidthRequest = 240
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            row.Children.Add(nameLabel);

            var downloadIndicator = new AbsoluteLayout
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Margin = new Thickness(0, 8, 16, 8)
            };
            downloadIndicator.SetBinding(VisualElement.IsVisibleProperty, new Binding("DownloadIndicatorVisible"));

            var progressControl = new CircularProgressControl
            {
                WidthRequest = 50,
                HeightRequest = 50
            };
            nameScope.RegisterName("progressControl", progressControl);
            // StyleId is filled in only when it has no value yet, which keeps any identifier set
            // earlier.
            if (progressControl.StyleId == null)
                progressControl.StyleId = "progressControl";
            progressControl.SetBinding(CircularProgressControl.ProgressProperty, new Binding("DownloadPercentageProgress"));
            AbsoluteLayout.SetLayoutFlags(progressControl, AbsoluteLayoutFlags.All);
            // Proportional bounds of 0,0,1,1 make the ring fill the whole indicator, while the
            // label below is centred over it at its natural size.
            AbsoluteLayout.SetLayoutBounds(progressControl, new Rectangle(0, 0, 1, 1));
            downloadIndicator.Children.Add(progressControl);

            var percentLabel = new Label();
            var downloadingFormat = (string)((IMarkupExtension)new CaptivatePrime.Resources.TranslateExtension { Text = "Downloading" }).ProvideValue(null);
            // The converter's result is then inserted into the translated Downloading format
            // string, so the label text comes from both.
            percentLabel.SetBinding(Label.TextProperty, new Binding("DownloadPercentageProgress",
                converter: (IValueConverter)FindStaticResource("DownloadPercentString"),
                stringFormat: downloadingFormat));
            percentLabel.Style = (Style)FindStaticResource("labelSemibold16");
            // These locally set values take precedence over the matching setters in the style
            // assigned above.
            percentLabel.TextColor = Color.FromHex("#323232");
            percentLabel.FontSize = 14;
            AbsoluteLayout.SetLayoutFlags(percentLabel, AbsoluteLayoutFlags.PositionProportional);
            AbsoluteLayout.SetLayoutBounds(percentLabel, new Rectangle(0.5, 0.5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            downloadIndicator.Children.Add(percentLabel);

            row.Children.Add(downloadIndicator);

            var sizeLabel = new Label
            {
                Margin = new Thickness(0, 8, 16, 8),
                FontSize = 18,
                TextColor = Color.FromHex("#898989"),
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            sizeLabel.SetBinding(Label.TextProperty, new Binding("LOSize",
                converter: (IValueConverter)FindStaticResource("SizeConverter")));
            sizeLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsAvailableOffline"));
            row.Children.Add(sizeLabel);

            cell.View = row;
            return cell;
        }
    }
}
