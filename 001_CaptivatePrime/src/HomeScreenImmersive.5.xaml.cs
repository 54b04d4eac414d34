using CaptivatePrime.CustomRenderer;
using CaptivatePrime.Helpers;
using CaptivatePrime.Model;
using CaptivatePrime.ViewModels;
using FFImageLoading.Forms;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomeScreenImmersive : CustomBrandingPage, IViewFor<HomeScreenImmersiveViewModel>
    {
        public HomeScreenImmersive()
        {
            InitializeComponent();
            // The view model is created here and is never supplied from outside.
            ViewModel = new HomeScreenImmersiveViewModel();

        }
        DataTemplate LoadDataTemplate()
        {
            return new DataTemplate(() =>
            {
                StackLayout subStack = new StackLayout()
                {
                    Margin = new Thickness(16, 0, 0, 0),
                    WidthRequest = 317,
                };
                INameScope nameScope = new NameScope();
                // The scope is attached to the root returned by the template, so lookups from any
                // child of this card resolve here and not in the page's scope.
                NameScope.SetNameScope(subStack, nameScope);
                MyFrame frame = new MyFrame
                {
                    Margin = new Thickness(16, 0, 0, 0),
                    BackgroundColor = Color.White,
                    HasShadow = true,
                    Padding = 0
                };
                StackLayout separator = new StackLayout();

                // separator
                TapGestureRecognizer openLOGesture = new TapGestureRecognizer();
                // The command binds through RecentlyVisitedList_rv because each card's
                // BindingContext is its own item; the page view model is reached via the list's
                // BindingContext, so the list must have it set before taps fire.
                openLOGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(path: "BindingContext.OpenLO", source: RecentlyVisitedList_rv));
                // Path "." passes the whole bound item as the parameter, so the command receives
                // the course object rather than a property of it.
                openLOGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding(path: "."));
                separator.GestureRecognizers.Add(openLOGesture);

                CachedImage tileImage = new CachedImage()
                {
                    DownsampleToViewSize = true,
                    Aspect = Aspect.AspectFill,
                    HeightRequest = 184
                };
                tileImage.SetBinding(CachedImage.SourceProperty, new Binding(path: "ImageUrl"));
                tileImage.SetBinding(CachedImage.BackgroundColorProperty, new Binding(path: "TileColor"));
                tileImage.SetValue(AbsoluteLayout.LayoutFlagsProperty, AbsoluteLayoutFlags.All);
                // Proportional bounds of (0, 0, 1, 1) make the cover fill the whole container, so
                // the placeholder added after it draws on top.
                tileImage.SetValue(AbsoluteLayout.LayoutBoundsProperty, new Rectangle(0, 0, 1, 1));

                CachedImage emptyIcon = new CachedImage() { StyleId = "emptyIcon", };
                emptyIcon.SetValue(AbsoluteLayout.LayoutFlagsProperty, AbsoluteLayoutFlags.All);
                // Centred at half width and height of the container.
                emptyIcon.SetValue(AbsoluteLayout.LayoutBoundsProperty, new Rectangle(0.5, 0.5, 0.5, 0.5));
                // The icon itself is the converter parameter; the converter only receives the
                // value and this control, so any extra behaviour must use that reference.
                emptyIcon.SetBinding(CachedImage.IsVisibleProperty, new Binding(path: "EmptyTileIcon", converter: Application.Current.Resources["IsNotNullConverter"] as IValueConverter, converterParameter: emptyIcon));

                AbsoluteLayout imageContainer = new AbsoluteLayout();
                // Order matters: children added later draw above earlier ones, so the placeholder
                // must follow the cover image.
                imageContainer.Children.Add(tileImage);
                imageContainer.Children.Add(emptyIcon);
                emptyIcon.SetBinding(CachedImage.SourceProperty, new Binding(path: "EmptyTileIcon"));

                separator.Children.Add(imageContainer);

                StackLayout verticleStack = new StackLayout()
                {
                    Margin = new Thickness(16, 10, 0, 16)
                };

                // resource
                var loName = new Label
                {
                    StyleId = "LOName",
                    HeightRequest = 42
                }.Apply(x => x.SetBinding(Label.TextProperty, new Binding(path: "Name"))).Apply(x => x.SetDynamicResource(StyleProperty, "labelRegular16")).Apply(x => x.MaxLines = 2).Apply(x => x.HorizontalTextAlignment = TextAlignment.Start).Apply(x => x.LineBreakMode = LineBreakMode.WordWrap).Apply(x => x.TextColor = Color.FromRgba(41, 41, 41, 255)).Apply(x => verticleStack.Children.Add(x));

                //skill with progress
                var skillWithProgress1 = new Label
                {
                    StyleId = "skillWithProgress1",
                }.Apply(x => x.SetBinding(Label.TextProperty, new Binding(path: ".", converter: Application.Current.Resources["LOSkillProgressConverter"] as IValueConverter, converterParameter: x))).Apply(x => x.TextColor = Color.FromRgba(113, 113, 113, 255)).Apply(x => x.FontSize = 14).Apply(x => verticleStack.Children.Add(x));

                // author label
                var authorLabel = new Label
                {
                    StyleId = "authorLabel",
                    HeightRequest = 18
                }.Apply(x => x.SetBinding(Label.TextProperty, new Binding(path: "AuthorNames", converter: Application.Current.Resources["AuthorList"] as IValueConverter, converterParameter: x))).Apply(x => x.MaxLines = 1).Apply(x => x.LineBreakMode = LineBreakMode.TailTruncation).Apply(x => x.TextColor = Color.FromRgba(113, 113, 113, 255)).Apply(x => x.FontSize = 14).Apply(x => verticleStack.Children.Add(x));

                // horizontal stack is used to show the progress and the start button
                StackLayout horizontalStack = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    HeightRequest = 30
                };

                var progressbarStack = new StackLayout()
                {
                    WidthRequest = 190
                };


                // Visibility, not text, is bound here; the converter decides from EnrolledLO
                // whether the label shows.
                var progressLabel = new Label
                {
                    StyleId = "progressLabel",
                }.Apply(x => x.SetBinding(Label.IsVisibleProperty, new Binding(path: "EnrolledLO", converter: Application.Current.Resources["NoProgressConverter"] as IValueConverter, converterParameter: x))).Apply(x => x.TextColor = Color.FromRgba(120, 120, 120, 255)).Apply(x => x.FontSize = 14).Apply(x => progressbarStack.Children.Add(x));

                ProgressBar p1 = new CustomProgressBar() { VerticalOptions = LayoutOptions.EndAndExpand };
                p1.SetBinding(ProgressBar.ProgressProperty, new Binding(path: "EnrolledLO.ProgressBar"));
                p1.WidthRequest = 190;
                // A negative top margin pulls the bar up against the progress label in the 30-high
                // row.
                p1.Margin = new Thickness(0, -5, 0, 0);
                progressbarStack.Children.Add(p1);

                horizontalStack.Children.Add(progressbarStack);

                // Text, font size and width all come from EnrolledLO through converters, so the
                // button resizes with its label; the click goes to the page view model's
                // HomeRVStartButton with the item as parameter.
                var rvbutton1 = new Button
                {
                    StyleId = "rvbutton1",
                }.Apply(x => x.SetBinding(Button.TextProperty, new Binding(path: "EnrolledLO", converter: Application.Current.Resources["RVButtonName"] as IValueConverter, converterParameter: x))).Apply(x => x.SetBinding(Button.CommandProperty, new Binding(path: "BindingContext.HomeRVStartButton", source: RecentlyVisitedList_rv))).Apply(x => x.SetBinding(Button.CommandParameterProperty, new Binding(path: "."))).Apply(x => x.SetValue(Button.TextColorProperty, Color.White)).Apply(x => x.Margin = new Thickness(10, 0, 20, 0)).Apply(x => x.SetBinding(Button.FontSizeProperty, new Binding(path: "EnrolledLO", converter: Application.Current.Resources["ImmersiveButtonFont"] as IValueConverter, converterParameter: x))).Apply(x => x.HorizontalOptions = LayoutOptions.EndAndExpand).Apply(x => x.BackgroundColor = Color.FromRgb(65, 131, 207)).Apply(x => x.BorderRadius = 16).Apply(x => x.SetBinding(WidthRequestProperty, new Binding(path: "EnrolledLO", converter: Application.Current.Resources["ImmersiveButtonWidth"] as IValueConverter, converterParameter: x))).Apply(x => x.HeightRequest = 30).Apply(x => x.VerticalOptions = LayoutOptions.StartAndExpand).Apply(x => horizontalStack.Children.Add(x));

                verticleStack.Children.Add(horizontalStack);

                separator.Children.Add(verticleStack);
                // Names are registered in the card's own scope so converters given a control as
                // converterParameter can look up sibling controls by these names; each card gets a
                // fresh NameScope, so names repeat safely across cards.
                nameScope.RegisterName("emptyIcon", emptyIcon);
                nameScope.RegisterName("LOName", loName);
                nameScope.RegisterName("skillWithProgress1", skillWithProgress1);
                nameScope.RegisterName("authorLabel", authorLabel);
                nameScope.RegisterName("progressLabel", progressLabel);
                nameScope.RegisterName("rvbutton1", rvbutton1);
                // The frame's content is set through the bindable property; the tap handler lives
                // on separator, so taps anywhere on the card except the button open the course.
                frame.SetValue(ContentView.ContentProperty, separator);
                subStack.Children.Add(frame);
                return subStack;
            });
        }
    }
}
