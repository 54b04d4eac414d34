using CaptivatePrime.ViewModels;
using Newtonsoft.Json;
using ReactiveUI;
using Splat;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CaptivatePrime.Helpers.Repository;
using System.Linq;
using CaptivatePrime.Helpers;
using Akavache;
using CaptivatePrime.Model;
using System.Reactive.Linq;
using CaptivatePrime.Models.Token;
using CaptivatePrime.CustomControls;
using Microsoft.AppCenter.Crashes;
using CaptivatePrime.Resources;
using CaptivatePrime.Model.Notification;

namespace CaptivatePrime
{
    public partial class HomeScreen : CustomBrandingPage, IViewFor<HomeScreenViewModel>
    {
        /// <summary>
        /// Builds one legend row per item; the cell is a fresh instance each time the template is
        /// inflated, so every row gets its own labels, bar and name scope.
        /// </summary>
        private DataTemplate LoadDataTemplate() =>
              new DataTemplate(() =>
              {
                  var grid = new Grid { Padding = new Thickness(2, 2, 2, 2) };

                  // Star widths are relative: .1, .25 and .70 split the row about 9%, 24% and 67%
                  // of its width.
                  grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLengthTypeConverter().ConvertFromInvariantString(".1*") });
                  grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLengthTypeConverter().ConvertFromInvariantString(".25*") });
                  grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLengthTypeConverter().ConvertFromInvariantString(".70*") });


                  var image = new Image { VerticalOptions = LayoutOptions.Center, HeightRequest = 14, WidthRequest = 14, Margin = new Thickness(0, 4, 0, 4) };
                  image.SetBinding(Image.SourceProperty, new Binding("Fill"));
                  grid.Children.Add(image, 0, 0);

                  // The value label has no binding here, so its text must be set from outside; it
                  // is registered below as "valueLabel" so that code can find it.
                  var valueLabel = new Label { VerticalOptions = LayoutOptions.Center, Style = (Style)Application.Current.Resources["labelRegular16"], TextColor = Color.FromRgb(137, 137, 137), FontSize = (Device.RuntimePlatform == Device.iOS ? 16 : (double)new FontSizeConverter().ConvertFromInvariantString("16")), HorizontalOptions = LayoutOptions.End };
                  grid.Children.Add(valueLabel, 1, 0);

                  var nameLabel = new Label { VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.WordWrap };
                  // The label itself is passed as converter parameter, letting the converter act
                  // on the label, not only on the text.
                  nameLabel.SetBinding(Label.TextProperty, new Binding("Name", converter: (IValueConverter)Application.Current.Resources["NoLabelConverter"], converterParameter: nameLabel));
                  nameLabel.Style = (Style)Application.Current.Resources["labelRegular16"];
                  nameLabel.TextColor = Color.FromRgb(137, 137, 137);
                  nameLabel.FontSize = (Device.RuntimePlatform == Device.iOS ? 16 : (double)new FontSizeConverter().ConvertFromInvariantString("16"));
                  grid.Children.Add(nameLabel, 2, 0);

                  var loadBarView = new Button { BackgroundColor = Color.FromRgb(239, 239, 239), IsEnabled = false, HeightRequest = 14 };
                  // Bound to IsFocused as the binding stands; the grey bar shows only when the
                  // item's IsFocused is true.
                  loadBarView.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsFocused"));

                  var absoluteLayout = new AbsoluteLayout();
                  AbsoluteLayout.SetLayoutFlags(loadBarView, AbsoluteLayoutFlags.All);
                  // Proportional bounds: full width, 90% of the row height, anchored to the
                  // bottom, so the bar leaves a strip at the top.
                  AbsoluteLayout.SetLayoutBounds(loadBarView, new Rectangle(0.0, 1.0, 1.0, 0.9));
                  absoluteLayout.Children.Add(loadBarView);
                  // For an item named "Maths" the automation id becomes "$DoughnutList_Maths".
                  grid.SetBinding(AutomationBinding.AutomationIdProperty, new Binding(path: "Name", stringFormat: "$DoughnutList_{0}"));
                  AbsoluteLayout.SetLayoutFlags(grid, AbsoluteLayoutFlags.All);
                  AbsoluteLayout.SetLayoutBounds(grid, new Rectangle(0, 0, 1, 1));
                  // Added after the bar so the grid draws on top of it.
                  absoluteLayout.Children.Add(grid);

                  var viewCell = new ViewCell { View = absoluteLayout };
                  // Every inflated cell adds this handler; the page handles the tap.
                  viewCell.Tapped += OnViewCellTapped;

                  var nameScope = new Xamarin.Forms.Internals.NameScope();
                  // A scope per cell keeps the names unique within each row.
                  Xamarin.Forms.Internals.NameScope.SetNameScope(viewCell, nameScope);
                  ((Xamarin.Forms.Internals.INameScope)nameScope).RegisterName("valueLabel", valueLabel);
                  if (valueLabel.StyleId == null)
                  {
                      valueLabel.StyleId = "valueLabel";
                  }
                  ((Xamarin.Forms.Internals.INameScope)nameScope).RegisterName("nameLabel", nameLabel);
                  if (nameLabel.StyleId == null)
                  {
                      nameLabel.StyleId = "nameLabel";
                  }

                  return viewCell;
              });
    }
}
