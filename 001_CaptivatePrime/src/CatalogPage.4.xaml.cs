using CaptivatePrime.Helpers;
using CaptivatePrime.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ReactiveUI;
using Akavache;
using FFImageLoading.Forms;
using CaptivatePrime.Model;
using System.Reactive;
using CaptivatePrime.CustomRenderer;
using OxyPlot;
using OxyPlot.Xamarin.Forms;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CatalogPage : CustomBrandingPage, IViewFor<CatalogPageViewModel>
    {
        /// <summary>
        /// Backed by BindingContext, so setting the view model also becomes the binding source for
        /// the whole page.
        /// </summary>
        public new CatalogPageViewModel ViewModel
        {
            get { return (CatalogPageViewModel)base.BindingContext; }
            set { base.BindingContext = value; }
        }

        private ViewCell CreateCatalogItemCell()
        {
            var cell = new ViewCell();
            // Each created cell has its own handler attached for row taps.
            cell.Tapped += OnViewCellTapped;

            var stack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = Color.White
            };

            var grid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Columns split as image at its own width, name and button sharing the rest 1 to 0.2;
            // for 300 units left that gives the name 250 and the button 50.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.2, GridUnitType.Star) });

            var jobaidImg = new CachedImage
            {
                StyleId = "jobaidImg",
                WidthRequest = 40,
                HeightRequest = 40,
                Aspect = Aspect.AspectFill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 16, 0, 16)
            };
            jobaidImg.SetBinding(CachedImage.SourceProperty, nameof(LearningObject.ImageUrl));
            // The tile color fills behind the image, showing while it loads or where AspectFill
            // leaves no image.
            jobaidImg.SetBinding(VisualElement.BackgroundColorProperty, nameof(LearningObject.TileColor));
            Grid.SetRow(jobaidImg, 0);
            Grid.SetColumn(jobaidImg, 0);
            grid.Children.Add(jobaidImg);

            var nameLabel = new Label
            {
                Style = FindStyle("labelSemibold16"),
                TextColor = Color.FromRgb(50, 50, 50),
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(5, 16, 0, 16),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            nameLabel.SetBinding(Label.TextProperty, nameof(LearningObject.Name));
            Grid.SetRow(nameLabel, 0);
            Grid.SetColumn(nameLabel, 1);
            grid.Children.Add(nameLabel);

            var jobAidButton = new Button
            {
                BackgroundColor = Color.Transparent,
                WidthRequest = 40,
                HeightRequest = 40,
                Margin = new Thickness(0, 16, 0, 16),
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            jobAidButton.SetBinding(Button.ImageProperty, nameof(LearningObject.JobAidIcon));
            // The command lives on the page's view model, not on the row item, so it binds through
            // the list's BindingContext; the row's own context would not have JobAidAddRemove.
            jobAidButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.JobAidAddRemove", source: catalogList));
            // "." passes the row's LearningObject itself, so the command knows which item to add
            // or remove.
            jobAidButton.SetBinding(Button.CommandParameterProperty, ".");
            Grid.SetRow(jobAidButton, 0);
            Grid.SetColumn(jobAidButton, 2);
            grid.Children.Add(jobAidButton);

            stack.Children.Add(grid);
            cell.View = stack;
            return cell;
        }

        /// <summary>
        /// Looks in page resources first, then application resources, so a page-level style
        /// overrides an app-wide one with the same key; returns null when neither has it or the
        /// value is not a Style.
        /// </summary>
        private Style FindStyle(string key)
        {
            object value;
            if (Resources != null && Resources.TryGetValue(key, out value))
            {
                return value as Style;
            }
            if (Application.Current != null && Application.Current.Resources != null
                && Application.Current.Resources.TryGetValue(key, out value))
            {
                return value as Style;
            }
            return null;
        }
    }
}
