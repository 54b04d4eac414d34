using System.Linq;
using CaptivatePrime.Resources;
using FFImageLoading.Forms;
using FFImageLoading.Transformations;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Model;

namespace CaptivatePrime
{
	public partial class HomeScreenImmersive : CustomBrandingPage, IViewFor<HomeScreenImmersiveViewModel>, IActivatable
	{
        /// <summary>
        /// Builds the card for one announcement; its bindings resolve against the announcement item
        /// as BindingContext, except the learn-more command, which binds to masthead_ann's context.
        /// </summary>
        View LoadMastheadAnnouncementTemplate()
        {
        #region 🔹🔹🔹 HOME PAGE MASTHEAD ANNOUNCEMENTS IMPLEMENTATION 🔹🔹🔹
        var mastheadViewHISVM = new AbsoluteLayout
        {
            Padding = new Thickness(0, 0, 0, 20)
        };

        // The tap sits on the whole card, so taps on the image or overlay also reach
        // PlayVideo_Tapped.
        var tapRecogniser = new TapGestureRecognizer();
        tapRecogniser.Tapped += PlayVideo_Tapped;
        mastheadViewHISVM.GestureRecognizers.Add(tapRecogniser);

   

        //🔸 CACHE IMAGE VIEW
        var contentImage = new CachedImage
        {
            DownsampleToViewSize = true,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Aspect=Aspect.AspectFill
        };
        // Only the first metadata entry is used; an empty ContentMetaData leaves the binding
        // unresolved rather than throwing.
        contentImage.SetBinding(CachedImage.SourceProperty, "ContentMetaData[0].ContentUrl");
        contentImage.SetBinding(VisualElement.IsVisibleProperty, "ContentMetaData[0].IsImageVisible");
        AbsoluteLayout.SetLayoutFlags(contentImage, AbsoluteLayoutFlags.All);
        AbsoluteLayout.SetLayoutBounds(contentImage, new Rectangle(0, 0, 1, 1));
        mastheadViewHISVM.Children.Add(contentImage);



        //🔸 OVERLAY FOR PLAYBACK.
        var thumbnailImage = new CachedImage
        {
            DownsampleToViewSize = true,
            HeightRequest = 120,
            HorizontalOptions = LayoutOptions.CenterAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Aspect = Aspect.AspectFill
        };
        Grid.SetRow(thumbnailImage, 0);
        Grid.SetColumn(thumbnailImage, 0);
        thumbnailImage.SetBinding(CachedImage.SourceProperty, "ContentMetaData[0].ThumbnailUrl");

        var audio_popup = new CachedImage
        {

            Source = "mobile_audio_play.png",
            HorizontalOptions=LayoutOptions.CenterAndExpand,
            VerticalOptions=LayoutOptions.CenterAndExpand,
            WidthRequest = 30,
            HeightRequest = 30,

        };
        Grid.SetRow(audio_popup, 0);
        Grid.SetColumn(audio_popup, 0);

        var playbackOverlay = new StackLayout
        {
            BackgroundColor = Color.Black,
            HeightRequest =120,
            Children =
            {
               new Grid
               {
                   RowDefinitions =
                   {
                       new RowDefinition{Height=new GridLength(1, GridUnitType.Star) }
                   },
                   ColumnDefinitions =
                   {
                       new ColumnDefinition{Width=new GridLength(1, GridUnitType.Star) }
                   },
                   IsVisible = Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.Android,

                   Children =
                   {
                       thumbnailImage,
                       audio_popup

                   }
               }


            }
        };
        // Image and overlay share the full bounds, so IsImageVisible and IsVideoVisible decide
        // which one is seen.
        playbackOverlay.SetBinding(VisualElement.IsVisibleProperty, "ContentMetaData[0].IsVideoVisible");
        AbsoluteLayout.SetLayoutFlags(playbackOverlay, AbsoluteLayoutFlags.All);
        AbsoluteLayout.SetLayoutBounds(playbackOverlay, new Rectangle(0, 0, 1, 1));
        mastheadViewHISVM.Children.Add(playbackOverlay);

            //🔸 LEARN MORE TEXT
            var learnMore = new Button
            {
                StyleId = "learnMore",
                Margin=new Thickness(0,0,8,8),
                HeightRequest=30,
                VerticalOptions=LayoutOptions.EndAndExpand,
                Text = (string)((IMarkupExtension)new TranslateExtension { Text = "LearnMoreText" }).ProvideValue(null),
                FontSize = 12,
                HorizontalOptions=LayoutOptions.CenterAndExpand,
                TextColor=new Color(0,0,0,1),
                BorderRadius=16,
                BackgroundColor=Color.White,
                BorderColor=Color.White,
                BorderWidth=0.0,
            };
            // Width comes from HasActionUrl through the app-level LearnMoreButtonWidth converter;
            // a missing resource key throws when the card is built.
            learnMore.SetBinding(VisualElement.WidthRequestProperty, new Binding("HasActionUrl", BindingMode.Default, (IValueConverter)Application.Current.Resources["LearnMoreButtonWidth"]));
            // The item context holds no command, so the path goes through masthead_ann's
            // BindingContext to reach LearnMoreButton.
            learnMore.SetBinding(Button.CommandProperty, new Binding("BindingContext.LearnMoreButton", BindingMode.Default, null, null, null, masthead_ann));
            // "." passes the whole announcement item as the parameter, not one of its properties.
            learnMore.SetBinding(Button.CommandParameterProperty, new Binding("."));

            var learnMoreLayout = new StackLayout
            {
                Margin = new Thickness(16, 0, 0, 0),
                Children = {
                    learnMore
                }
            };
            learnMoreLayout.SetBinding(VisualElement.IsVisibleProperty, "HasActionUrl");
            AbsoluteLayout.SetLayoutFlags(learnMoreLayout, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(learnMoreLayout, new Rectangle(0, 0, 1, 1));
            // Added last, so it draws above the image and overlay; it also spans the full card.
            mastheadViewHISVM.Children.Add(learnMoreLayout);

            return mastheadViewHISVM;

            #endregion
        }
    }
}
