/*
 * A stack of cards, one per item of ItemsSource, of which the top one (TopItem, else the first
 * item) is shown, made from ItemTemplate. Swiping the card in one of SupportedSwipeDirections runs
 * SwipedCommand with the card's item; the owner then takes the item away or moves it, and the
 * card of the new TopItem shows.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using CaptivatePrime.SwipeCardView.Core;
using Xamarin.Forms;

namespace CaptivatePrime.SwipeCardView
{
    public class SwipeCardView : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SwipeCardView),
            propertyChanged: (b, o, n) => ((SwipeCardView)b).SourceChanged(o as INotifyCollectionChanged, n as INotifyCollectionChanged));

        public static readonly BindableProperty TopItemProperty = BindableProperty.Create(nameof(TopItem), typeof(object), typeof(SwipeCardView),
            propertyChanged: (b, o, n) => ((SwipeCardView)b).ShowTop());

        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(SwipeCardView),
            propertyChanged: (b, o, n) => ((SwipeCardView)b).ShowTop(true));

        public static readonly BindableProperty SwipedCommandProperty = BindableProperty.Create(nameof(SwipedCommand), typeof(ICommand), typeof(SwipeCardView));

        public static readonly BindableProperty SupportedSwipeDirectionsProperty = BindableProperty.Create(nameof(SupportedSwipeDirections), typeof(SwipeCardDirection), typeof(SwipeCardView),
            SwipeCardDirection.Left | SwipeCardDirection.Right);

        public static readonly BindableProperty SupportedDraggingDirectionsProperty = BindableProperty.Create(nameof(SupportedDraggingDirections), typeof(SwipeCardDirection), typeof(SwipeCardView),
            SwipeCardDirection.Left | SwipeCardDirection.Right);

        object shownItem;

        public SwipeCardView()
        {
            foreach (var (swipe, card) in new[] { (SwipeDirection.Left, SwipeCardDirection.Left), (SwipeDirection.Right, SwipeCardDirection.Right), (SwipeDirection.Up, SwipeCardDirection.Up), (SwipeDirection.Down, SwipeCardDirection.Down) })
            {
                var recognizer = new SwipeGestureRecognizer { Direction = swipe };
                recognizer.Swiped += (s, e) => Swipe(card);
                GestureRecognizers.Add(recognizer);
            }
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public object TopItem
        {
            get { return GetValue(TopItemProperty); }
            set { SetValue(TopItemProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        public ICommand SwipedCommand
        {
            get { return (ICommand)GetValue(SwipedCommandProperty); }
            set { SetValue(SwipedCommandProperty, value); }
        }

        public SwipeCardDirection SupportedSwipeDirections
        {
            get { return (SwipeCardDirection)GetValue(SupportedSwipeDirectionsProperty); }
            set { SetValue(SupportedSwipeDirectionsProperty, value); }
        }

        /// <summary>
        /// The directions the card follows the finger in while dragged.
        /// </summary>
        public SwipeCardDirection SupportedDraggingDirections
        {
            get { return (SwipeCardDirection)GetValue(SupportedDraggingDirectionsProperty); }
            set { SetValue(SupportedDraggingDirectionsProperty, value); }
        }

        /// <summary>
        /// The card shown is swiped away in a direction: runs SwipedCommand with its item when
        /// the direction is supported and there is a card.
        /// </summary>
        public void Swipe(SwipeCardDirection direction)
        {
            var item = shownItem;
            if (item == null || (SupportedSwipeDirections & direction) == 0)
            {
                return;
            }
            if (SwipedCommand?.CanExecute(item) == true)
            {
                SwipedCommand.Execute(item);
            }
        }

        void SourceChanged(INotifyCollectionChanged oldSource, INotifyCollectionChanged newSource)
        {
            if (oldSource != null)
            {
                oldSource.CollectionChanged -= OnCollectionChanged;
            }
            if (newSource != null)
            {
                newSource.CollectionChanged += OnCollectionChanged;
            }
            ShowTop();
        }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ShowTop();
        }

        /// <summary>
        /// Shows the card of TopItem, or of the first item when no top is set; none when empty.
        /// </summary>
        void ShowTop(bool remake = false)
        {
            var top = TopItem ?? ItemsSource?.Cast<object>().FirstOrDefault();
            if (!remake && Equals(top, shownItem) && (top == null || Content != null))
            {
                return;
            }
            shownItem = top;
            if (top == null || ItemTemplate == null)
            {
                Content = null;
                return;
            }
            var template = ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(top, this) : ItemTemplate;
            var view = template.CreateContent() as View;
            if (view != null)
            {
                view.BindingContext = top;
            }
            Content = view;
        }
    }
}
