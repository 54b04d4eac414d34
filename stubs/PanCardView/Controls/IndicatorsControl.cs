/*
 * Stand-in for the PanCardView package: IndicatorsControl, a row of one StackLayout per
 * carousel item at the carousel's foot, styled SelectedIndicatorStyle for the item shown and
 * UnselectedIndicatorStyle for the others.
 */
using Xamarin.Forms;

namespace PanCardView.Controls
{
    public class IndicatorsControl : StackLayout, ICarouselControl
    {
        public static readonly BindableProperty SelectedIndicatorStyleProperty =
            BindableProperty.Create(nameof(SelectedIndicatorStyle), typeof(Style), typeof(IndicatorsControl));

        public static readonly BindableProperty UnselectedIndicatorStyleProperty =
            BindableProperty.Create(nameof(UnselectedIndicatorStyle), typeof(Style), typeof(IndicatorsControl));

        public IndicatorsControl()
        {
            Orientation = StackOrientation.Horizontal;
            HorizontalOptions = LayoutOptions.Center;
            VerticalOptions = LayoutOptions.End;
        }

        public Style SelectedIndicatorStyle
        {
            get { return (Style)GetValue(SelectedIndicatorStyleProperty); }
            set { SetValue(SelectedIndicatorStyleProperty, value); }
        }

        public Style UnselectedIndicatorStyle
        {
            get { return (Style)GetValue(UnselectedIndicatorStyleProperty); }
            set { SetValue(UnselectedIndicatorStyleProperty, value); }
        }

        void ICarouselControl.Update(CarouselView carousel)
        {
            Children.Clear();
            for (int i = 0; i < carousel.ItemCount; i++)
            {
                Children.Add(new StackLayout { Style = i == carousel.Position ? SelectedIndicatorStyle : UnselectedIndicatorStyle });
            }
        }
    }
}
