/*
 * Builds one tappable list row in code: a horizontal layout holding a thumbnail, a vertical stack
 * of three labels and a trailing arrow, wrapped in a ViewCell whose tap goes to OnViewCellTapped.
 * All bindings resolve against the cell's binding context, so each item must expose Imageurl,
 * TileColor, Name, InstanceType and CompletionDeadline.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CaptivatePrime.Helpers;

namespace CaptivatePrime
{
    [XamlFilePath("GlobalResources/GlobalDataTemplates.xaml")]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GlobalDataTemplates : ResourceDictionary
    {
        private ViewCell CreateLearningObjectCell()
        {
            // A new cell and a new Tapped subscription are made on every call, so rows never share
            // views.
            var cell = new ViewCell();
            cell.Tapped += OnViewCellTapped;

            var rowLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };

            var thumbnail = new Image
            {
                WidthRequest = 40d,
                HeightRequest = 40d,
                VerticalOptions = LayoutOptions.Start,
                Aspect = Aspect.AspectFit,
                Margin = new Thickness(0d, 8d, 0d, 0d)
            };
            thumbnail.SetBinding(Image.SourceProperty, new Binding("Imageurl"));
            // The bound background fills any part of the 40 by 40 box that AspectFit leaves empty
            // around the image.
            thumbnail.SetBinding(VisualElement.BackgroundColorProperty, new Binding("TileColor"));
            rowLayout.Children.Add(thumbnail);

            var detailsLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(10d, 8d, 0d, 0d)
            };

            var nameLabel = new Label
            {
                LineBreakMode = LineBreakMode.WordWrap,
                FontSize = 18d,
                TextColor = Color.FromHex("#0F0F0F"),
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            detailsLayout.Children.Add(nameLabel);

            var instanceTypeLabel = new Label
            {
                TextColor = Color.FromHex("#898989"),
                FontSize = 16d
            };
            instanceTypeLabel.SetBinding(Label.TextProperty, new Binding("InstanceType"));
            detailsLayout.Children.Add(instanceTypeLabel);

            object dueDateConverter;
            // The converter is looked up in this dictionary first, then in the application's
            // resources. Application.Current is checked because it is null when no app exists. If
            // neither has the key, dueDateConverter stays null, so the deadline binds unconverted.
            if (!TryGetValue("DueDateConverter", out dueDateConverter) && Application.Current != null)
            {
                Application.Current.Resources.TryGetValue("DueDateConverter", out dueDateConverter);
            }

            var deadlineLabel = new Label
            {
                TextColor = Color.FromHex("#898989"),
                FontSize = 16d
            };
            deadlineLabel.SetBinding(Label.TextProperty, new Binding("CompletionDeadline", converter: dueDateConverter as IValueConverter));
            detailsLayout.Children.Add(deadlineLabel);

            rowLayout.Children.Add(detailsLayout);

            var arrowImage = new Image
            {
                Source = ImageSource.FromFile("upArrow.png"),
                WidthRequest = 15d,
                HeightRequest = 24d,
                Rotation = 90d,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };
            rowLayout.Children.Add(arrowImage);

            cell.View = rowLayout;
            return cell;
        }
    }
}
