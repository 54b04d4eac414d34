using System.ComponentModel;
using System.Linq;
using CaptivatePrime.ViewModels;
using FFImageLoading.Forms;
using FFImageLoading.Transformations;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using static CaptivatePrime.StaticResources.Constants;
namespace CaptivatePrime
{
    public partial class HomeScreenImmersive : CustomBrandingPage, global::ReactiveUI.IViewFor<CaptivatePrime.ViewModels.HomeScreenImmersiveViewModel>, global::ReactiveUI.IViewFor, global::ReactiveUI.IActivatable
    {
        private sealed partial class ft
        {
            /// <summary>
            /// Builds one popup row: image, a name and status text stack, then an arrow. Each call
            /// returns a new tree, so rows never share views.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var row = new StackLayout();
                var image = new CachedImage();
                var textStack = new StackLayout();
                var nameLabel = new Label();
                var statusLabel = new Label();
                var arrowLabel = new Label();
                var tap = new TapGestureRecognizer();
                var corners = new CornersTransformation();

                // Each row gets its own name scope, so the same four names can be registered once
                // per row without clashing between rows.
                var scope = new NameScope();
                NameScope.SetNameScope(row, scope);
                ((INameScope)scope).RegisterName("popup_LO_Image", image);
                if (image.StyleId == null)
                {
                    image.StyleId = "popup_LO_Image";
                }
                ((INameScope)scope).RegisterName("popup_LO_Name", nameLabel);
                if (nameLabel.StyleId == null)
                {
                    nameLabel.StyleId = "popup_LO_Name";
                }
                ((INameScope)scope).RegisterName("popop_LO_Status", statusLabel);
                if (statusLabel.StyleId == null)
                {
                    statusLabel.StyleId = "popop_LO_Status";
                }
                ((INameScope)scope).RegisterName("postText", arrowLabel);
                if (arrowLabel.StyleId == null)
                {
                    arrowLabel.StyleId = "postText";
                }

                row.Orientation = StackOrientation.Horizontal;
                row.HeightRequest = 60d;

                // The calendar is looked up by name through the row and then the enclosing scopes.
                // If no scope holds it, the source is null and the tap command stays unbound.
                var calendar = FindReference(row, "popup_calendar");
                // The command comes from the calendar's binding context, not the row's, because
                // the row's context is the item itself.
                tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.OpenLO", source: calendar));
                // Binding "." hands the whole item to the command as its parameter.
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                row.GestureRecognizers.Add(tap);

                image.SetBinding(CachedImage.SourceProperty, new Binding("ImageUrl"));
                image.SetBinding(VisualElement.BackgroundColorProperty, new Binding("TileColor"));
                image.WidthRequest = 40d;
                image.HeightRequest = 40d;
                // With downsampling on, the decoded bitmap is scaled to the 40 by 40 view instead
                // of keeping the full source size.
                image.DownsampleToViewSize = true;
                image.VerticalOptions = LayoutOptions.Start;
                image.Aspect = Aspect.AspectFit;
                image.Margin = new Thickness(16d, 16d, 0d, 16d);
                corners.CornersTransformType = CornerTransformType.AllRounded;
                image.Transformations.Add(corners);
                row.Children.Add(image);

                textStack.Orientation = StackOrientation.Vertical;
                textStack.Margin = new Thickness(4d, 8d, 0d, 0d);
                // 221 plus the image's 40 width and 16 left margin, the stack's 4 left margin and
                // the arrow's margins sets how much room the text gets before the arrow.
                textStack.WidthRequest = 221d;
                textStack.HorizontalOptions = LayoutOptions.StartAndExpand;
                textStack.VerticalOptions = LayoutOptions.StartAndExpand;

                nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
                nameLabel.MaxLines = 2;
                // The explicit size is set after the style, but a local value wins over a style
                // setter either way, so 15 applies.
                nameLabel.FontSize = 15d;
                // Returns null if no parent or application dictionary defines the key, which
                // leaves the label unstyled.
                nameLabel.Style = FindResource("labelSemibold16") as Style;
                nameLabel.LineBreakMode = LineBreakMode.TailTruncation;
                nameLabel.TextColor = Color.Black;
                nameLabel.HorizontalOptions = LayoutOptions.StartAndExpand;
                textStack.Children.Add(nameLabel);

                statusLabel.Margin = new Thickness(0d, 2d, 0d, 0d);
                statusLabel.SetBinding(Label.TextProperty, new Binding("Description"));
                statusLabel.TextColor = Color.FromRgb(15, 135, 15);
                statusLabel.MaxLines = 1;
                statusLabel.LineBreakMode = LineBreakMode.TailTruncation;
                statusLabel.FontSize = 14d;
                statusLabel.HorizontalOptions = LayoutOptions.StartAndExpand;
                textStack.Children.Add(statusLabel);
                row.Children.Add(textStack);

                arrowLabel.Text = ">";
                arrowLabel.Style = FindResource("labelSemibold16") as Style;
                arrowLabel.Margin = new Thickness(8d, 0d, 16d, 0d);
                arrowLabel.TextColor = Color.FromRgb(19, 115, 229);
                arrowLabel.FontSize = 15d;
                arrowLabel.VerticalOptions = LayoutOptions.Center;
                arrowLabel.HorizontalOptions = LayoutOptions.EndAndExpand;
                row.Children.Add(arrowLabel);
                return row;
            }

            /// <summary>
            /// Searches the row first, then each parent value in order, and returns the first named
            /// match. It returns null when none is found.
            /// </summary>
            private object FindReference(BindableObject template, string name)
            {
                foreach (var candidate in new object[] { template }.Concat(parentValues))
                {
                    if (candidate is BindableObject bindable)
                    {
                        var value = NameScope.GetNameScope(bindable)?.FindByName(name);
                        if (value != null)
                        {
                            return value;
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Parent resources are checked before application resources, so a nearer dictionary
            /// overrides an application-wide key.
            /// </summary>
            private object FindResource(string key)
            {
                foreach (var candidate in parentValues)
                {
                    if (candidate is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out var value))
                    {
                        return value;
                    }
                }
                if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out var appValue))
                {
                    return appValue;
                }
                return null;
            }
        }
    }
}
