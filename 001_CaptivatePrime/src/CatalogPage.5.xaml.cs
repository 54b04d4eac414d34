using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using CaptivatePrime.ViewModels;
using FFImageLoading.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ReactiveUI;
using System.Reactive.Linq;
using static CaptivatePrime.ViewModels.FiltersPageViewModel;
using CaptivatePrime.Resources;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CatalogPage : CustomBrandingPage, IViewFor<CatalogPageViewModel>
    {

        /// <summary>
        /// Page for the catalog list: filter categories, busy indicator, empty-list message and
        /// recommendation tiles built in code by CreateRecommendationTile.
        /// </summary>
        public CatalogPage()
        {
            this.Title = i18n.Learn;
            this.InitializeComponent();
            // Bindings live only while the page is active; each is added to the disposables so it
            // is torn down on deactivation and rebuilt on the next activation.
            this.WhenActivated((CompositeDisposable disposables) =>
            {
                this.Bind(this.ViewModel, v1 => v1.IsBusy, v2 => v2.ActivityIndicator.IsBusy).DisposeWith(disposables);
                this.Bind(this.ViewModel, v1 => v1.IsEmptyTextVisible, v2 => v2.EmptyListLabel.IsVisible).DisposeWith(disposables);
                this.Bind(this.ViewModel, v1 => v1.CatugeryTitles, v2 => v2.FilterCategoryListView.ItemsSource).DisposeWith(disposables);
                // ItemSelected on the category list drives FiltersSelectedCommand, so a category
                // tap goes straight to the view model.
                this.BindCommand(this.ViewModel, vm => vm.FiltersSelectedCommand, v => v.FilterCategoryListView, nameof(FilterCategoryListView.ItemSelected)).DisposeWith(disposables);
            });
            // Runs after construction on the main thread, so ViewModel must already be set by then
            // or this call throws.
            Device.BeginInvokeOnMainThread(async () => await this.ViewModel.FetchLocalCatalogObjects());

        }

        async void ImageTapped(object sender, System.EventArgs e)
        {
            // This builds fresh content from the item template rather than reading the tapped
            // tile, so the object passed on is not tied to sender.
            var selectedObject = ((DataTemplate)this.CatergoryFlowList.ItemTemplate).CreateContent();
            await this.ViewModel.CatalogItemSelected.Execute(selectedObject);
        }

        /// <summary>
        /// Page resources win over application resources. The application lookup uses the indexer,
        /// so a key found in neither place throws instead of returning null.
        /// </summary>
        object FindResource(string key)
        {
            if (this.Resources != null && this.Resources.TryGetValue(key, out var value))
                return value;
            return Application.Current.Resources[key];
        }

        /// <summary>
        /// Tile bindings expect a context with an LO object holding the tile fields, plus a Reason
        /// alongside it.
        /// </summary>
        View CreateRecommendationTile()
        {
            var tileImage = new ImageGradient
            {
                HeightRequest = 184,
                WidthRequest = 375
            };
            // Image and background color are bound separately, so the tile color shows behind the
            // image until it loads, or in its place when there is none.
            tileImage.SetBinding(CachedImage.SourceProperty, "LO.ImageUrl");
            tileImage.SetBinding(VisualElement.BackgroundColorProperty, "LO.TileColor");
            tileImage.SetValue(CachedImage.AspectProperty, Aspect.AspectFill);
            AbsoluteLayout.SetLayoutFlags(tileImage, AbsoluteLayoutFlags.All);
            // Proportional bounds (0,0,1,1) make the image fill the whole parent layout.
            AbsoluteLayout.SetLayoutBounds(tileImage, new Rectangle(0, 0, 1, 1));

            var emptyIcon = new CachedImage
            {
                StyleId = "emptyIcon1"
            };
            AbsoluteLayout.SetLayoutFlags(emptyIcon, AbsoluteLayoutFlags.All);
            // Centered at half the parent's width and height, drawn above the image because it is
            // added after it.
            AbsoluteLayout.SetLayoutBounds(emptyIcon, new Rectangle(0.5, 0.5, 0.5, 0.5));
            emptyIcon.SetBinding(CachedImage.SourceProperty, "LO.EmptyTileIcon");
            // The icon is visible only when LO.EmptyTileIcon passes IsNotNullConverter.
            emptyIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("LO.EmptyTileIcon",
                converter: (IValueConverter)this.FindResource("IsNotNullConverter"),
                converterParameter: emptyIcon));

            var imageLayout = new AbsoluteLayout
            {
                HeightRequest = 184,
                WidthRequest = 375,
                Margin = new Thickness(-8, -16, -8, -16)
            };
            AbsoluteLayout.SetLayoutFlags(imageLayout, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(imageLayout, new Rectangle(0, 0, 1, 1));
            imageLayout.Children.Add(tileImage);
            imageLayout.Children.Add(emptyIcon);

            var effectivenessLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HeightRequest = 24,
                WidthRequest = 32,
                Style = (Style)this.FindResource("labelRegular16"),
                BackgroundColor = Color.Black,
                Opacity = 0.5,
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                Margin = new Thickness(0, 9, 9, 0)
            };
            effectivenessLabel.SetBinding(Label.TextProperty, new Binding("LO.EffectivenessIndex",
                converter: (IValueConverter)this.FindResource("EffectiveIndexConverter")));
            // Visibility depends on LO.LoType, not on the score, so the converter decides which
            // types show an index.
            effectivenessLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("LO.LoType",
                converter: (IValueConverter)this.FindResource("ShouldShowEffectivenessIndex")));

            var nameLabel = new Label
            {
                LineBreakMode = LineBreakMode.WordWrap,
                Style = (Style)this.FindResource("labelRegular16"),
                FontSize = 21,
                TextColor = Color.White
            };
            nameLabel.SetBinding(Label.TextProperty, "LO.Name");

            var typeLabel = new Label
            {
                Style = (Style)this.FindResource("labelRegular16"),
                FontSize = 14,
                TextColor = Color.White,
                Margin = new Thickness(0, 0, 0, 12)
            };
            typeLabel.SetBinding(Label.TextProperty, new Binding("LO.LoType",
                converter: (IValueConverter)this.FindResource("LearningObjTypeConverter")));

            var titleLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.EndAndExpand
            };
            titleLayout.Children.Add(nameLabel);
            titleLayout.Children.Add(typeLabel);

            var overlayLayout = new StackLayout
            {
                Margin = new Thickness(16, 0, 0, 0)
            };
            AbsoluteLayout.SetLayoutFlags(overlayLayout, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(overlayLayout, new Rectangle(0, 0, 1, 1));
            overlayLayout.Children.Add(effectivenessLabel);
            overlayLayout.Children.Add(titleLayout);

            // Children overlap in add order: the image first, then the text overlay on top of it.
            var tileLayout = new AbsoluteLayout
            {
                Padding = new Thickness(8),
                Margin = new Thickness(0, 8)
            };
            tileLayout.Children.Add(imageLayout);
            tileLayout.Children.Add(overlayLayout);

            var reasonLabel = new Label
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                TextColor = Color.FromRgb(137, 137, 137),
                Margin = new Thickness(16, 0)
            };
            // Reason is read from the tile's context directly, not from LO.
            reasonLabel.SetBinding(Label.TextProperty, new Binding("Reason",
                converter: (IValueConverter)this.FindResource("LocalisedReason")));

            var reasonLayout = new StackLayout
            {
                BackgroundColor = Color.FromRgb(239, 239, 239),
                HeightRequest = 40,
                WidthRequest = 375
            };
            reasonLayout.Children.Add(reasonLabel);

            var contentLayout = new StackLayout
            {
                Spacing = 0,
                BackgroundColor = Color.White
            };
            contentLayout.Children.Add(tileLayout);
            contentLayout.Children.Add(reasonLayout);

            return new Frame
            {
                BorderColor = Color.FromRgb(177, 177, 177),
                Padding = new Thickness(1),
                CornerRadius = 0,
                Margin = new Thickness(0, 10, 0, 0),
                BackgroundColor = Color.White,
                HasShadow = false,
                Content = contentLayout
            };
        }
    }
}
