using System.Linq;
using ReactiveUI;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Helpers;
using CaptivatePrime.Resources;
using Xamarin.Forms;
using CaptivatePrime.Native;
using CaptivatePrime.Model;
using MyCustomUI; 
using CaptivatePrime;
using XamForms.Controls;
using System.Reactive.Disposables;
using FFImageLoading.Forms;

namespace CaptivatePrime
{	
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomeScreenImmersive : CustomBrandingPage, IViewFor<HomeScreenImmersiveViewModel>
    {
        bool hasAppeared;

        public HomeScreenImmersive()
        {
            InitializeComponent();
            hasAppeared = false;
            this.WhenActivated(disposebales =>
            {
            });
        }

        /// <summary>
        /// Builds one catalog tile per item: image over its colour, the name in white on top, tap
        /// opens the catalog.
        /// </summary>
        DataTemplate CreateCatalogTemplate()
        {
            return new DataTemplate(() =>
            {
                var tile = new StackLayout
                {
                    Margin = new Thickness(16, 0, 0, 0),
                    BackgroundColor = Color.White,
                    WidthRequest = 317,
                    HeightRequest = 84
                };

                var tapGesture = new TapGestureRecognizer();
                // The command is read from browseByCatalog's BindingContext because the template's
                // own BindingContext is each Catalog item, not the page's view model.
                tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.OpenCatalog", source: browseByCatalog));
                // Passes the tapped Catalog itself as the command parameter.
                tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                tile.GestureRecognizers.Add(tapGesture);

                var frame = new MyFrame
                {
                    Margin = new Thickness(16, 0, 0, 0),
                    Padding = new Thickness(0),
                    CornerRadius = 6f,
                    BackgroundColor = Color.White,
                    HasShadow = true
                };

                var absolute = new AbsoluteLayout();

                var image = new CachedImage
                {
                    HeightRequest = 77,
                    WidthRequest = 317,
                    Aspect = Aspect.AspectFill
                };
                image.SetBinding(CachedImage.SourceProperty, new Binding(nameof(Catalog.ImageUrl)));
                // One-way so the tile colour shows behind the image while it loads or if it has no
                // image.
                image.SetBinding(VisualElement.BackgroundColorProperty, new Binding(nameof(Catalog.TileColor), BindingMode.OneWay));
                AbsoluteLayout.SetLayoutFlags(image, AbsoluteLayoutFlags.All);
                // Proportional bounds (0,0,1,1) make the image fill the whole AbsoluteLayout; the
                // text stack below uses the same bounds so it sits on top.
                AbsoluteLayout.SetLayoutBounds(image, new Rectangle(0, 0, 1, 1));
                absolute.Children.Add(image);

                var textStack = new StackLayout
                {
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.CenterAndExpand
                };
                AbsoluteLayout.SetLayoutFlags(textStack, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutBounds(textStack, new Rectangle(0, 0, 1, 1));

                var nameLabel = new Label
                {
                    LineBreakMode = LineBreakMode.WordWrap
                };
                nameLabel.SetBinding(Label.TextProperty, new Binding(nameof(Catalog.Name)));
                object style;
                // Looks in the page's resources first, then the application's; if neither has the
                // key the label keeps its default style.
                if (Resources.TryGetValue("labelRegular16", out style) || Application.Current.Resources.TryGetValue("labelRegular16", out style))
                {
                    nameLabel.Style = (Style)style;
                }
                // Set after the style so these values override whatever size and colour
                // labelRegular16 carries.
                nameLabel.FontSize = 21;
                nameLabel.TextColor = new Color(1, 1, 1, 1);

                textStack.Children.Add(nameLabel);
                // Added after the image so it is drawn above it.
                absolute.Children.Add(textStack);
                frame.Content = absolute;
                tile.Children.Add(frame);
                return tile;
            });
        }
    }
}
