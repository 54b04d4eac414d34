/*
 * Stand-in for the PanCardView package: LeftArrowControl and RightArrowControl, the arrows at
 * the carousel's sides that show ImageSource and, when tapped, move the carousel back or on by
 * one item.
 */
using Xamarin.Forms;

namespace PanCardView.Controls
{
    public abstract class ArrowControl : ContentView, ICarouselControl
    {
        public static readonly BindableProperty ImageSourceProperty =
            BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(ArrowControl),
                propertyChanged: (b, o, n) => ((ArrowControl)b).image.Source = (ImageSource)n);

        readonly Image image = new Image();
        readonly int step;
        CarouselView carousel;

        protected ArrowControl(int step, LayoutOptions side)
        {
            this.step = step;
            HorizontalOptions = side;
            VerticalOptions = LayoutOptions.Center;
            Content = image;
            GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => carousel?.Move(this.step)) });
        }

        public ImageSource ImageSource
        {
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }

        void ICarouselControl.Update(CarouselView carousel)
        {
            this.carousel = carousel;
        }
    }

    public class LeftArrowControl : ArrowControl
    {
        public LeftArrowControl() : base(-1, LayoutOptions.Start)
        {
        }
    }

    public class RightArrowControl : ArrowControl
    {
        public RightArrowControl() : base(1, LayoutOptions.End)
        {
        }
    }
}
