/*
 * Stand-in for the PanCardView package: CarouselView, which shows the item of ItemsSource at
 * Position (items are views) with its controls (indicators, arrows) laid over it. The controls
 * are its XAML children. A swipe left or right, or a tap on an arrow, moves Position by one.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using PanCardView.Controls;
using Xamarin.Forms;

namespace PanCardView
{
    [ContentProperty(nameof(Controls))]
    public class CarouselView : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(CarouselView),
                propertyChanged: (b, o, n) => ((CarouselView)b).ShowCurrent());

        public static readonly BindableProperty PositionProperty =
            BindableProperty.Create(nameof(Position), typeof(int), typeof(CarouselView), 0, BindingMode.TwoWay,
                coerceValue: (b, v) => ((CarouselView)b).Clamp((int)v),
                propertyChanged: (b, o, n) => ((CarouselView)b).ShowCurrent());

        readonly Grid host = new Grid();

        public CarouselView()
        {
            Content = host;
            var children = new ObservableCollection<View>();
            children.CollectionChanged += (s, e) => ShowCurrent();
            Controls = children;
            GestureRecognizers.Add(new SwipeGestureRecognizer { Direction = SwipeDirection.Left, Command = new Command(() => Move(1)) });
            GestureRecognizers.Add(new SwipeGestureRecognizer { Direction = SwipeDirection.Right, Command = new Command(() => Move(-1)) });
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public int Position
        {
            get { return (int)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        /// <summary>The controls drawn over the current item.</summary>
        public IList<View> Controls { get; }

        internal int ItemCount => ItemsSource?.Cast<object>().Count() ?? 0;

        internal void Move(int step)
        {
            Position = Clamp(Position + step);
        }

        int Clamp(int position)
        {
            return System.Math.Max(0, System.Math.Min(position, ItemCount - 1));
        }

        void ShowCurrent()
        {
            var position = Clamp(Position);
            if (position != Position)
            {
                // The source shrank under the old position.
                Position = position;
                return;
            }
            host.Children.Clear();
            if (ItemsSource?.Cast<object>().ElementAtOrDefault(position) is View current)
            {
                host.Children.Add(current);
            }
            foreach (var control in Controls)
            {
                if (control is ICarouselControl carouselControl)
                {
                    carouselControl.Update(this);
                }
                host.Children.Add(control);
            }
        }
    }
}
