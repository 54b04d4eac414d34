/*
 * The views of the catalogue page that Xamarin.Forms has no ready-made form of: lists that open a
 * tapped row through a command and ask for more rows at their end, a scrolling strip of tiles, a
 * row of pickable values and the template choice of the filter panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;
using CaptivatePrime.Model;
using Xamarin.Forms;

namespace CaptivatePrime
{
    /// <summary>
    /// A row list that runs BackRefreshCommand with a tapped row's item and LoadMoreCommand with
    /// the last item once it shows.
    /// </summary>
    public class CatalogListView : CustomListView
    {
        public CatalogListView(ListViewCachingStrategy strategy) : base(strategy)
        {
            ItemTapped += (s, e) => Run(BackRefreshCommand, e.Item);
            ItemAppearing += (s, e) =>
            {
                var items = ItemsSource?.Cast<object>().ToList();
                if (items != null && items.Count > 0 && Equals(items[items.Count - 1], e.Item))
                    Run(LoadMoreCommand, e.Item);
            };
        }

        public ICommand BackRefreshCommand { get; set; }
        public ICommand LoadMoreCommand { get; set; }

        internal static void Run(ICommand command, object item)
        {
            if (command != null && command.CanExecute(item))
                command.Execute(item);
        }
    }

    /// <summary>
    /// A tile list with the catalogue's names for its column count and refresh state; it runs
    /// LoadMoreCommand with the last tile once the last row shows.
    /// </summary>
    public class CatalogTileListView : CustomFlowListView
    {
        public CatalogTileListView()
        {
            ItemAppearing += (s, e) =>
            {
                var rows = ItemsSource?.Cast<object>().ToList();
                if (rows != null && rows.Count > 0 && Equals(rows[rows.Count - 1], e.Item) && FlowItemsSource?.Count > 0)
                    CatalogListView.Run(LoadMoreCommand, FlowItemsSource[FlowItemsSource.Count - 1]);
            };
        }

        public int ColumnCount
        {
            get => FlowColumnCount;
            set => FlowColumnCount = value;
        }

        public bool CatalogRefreshing
        {
            get => IsRefreshing;
            set => IsRefreshing = value;
        }

        public ICommand LoadMoreCommand { get; set; }
    }

    /// <summary>
    /// Tiles of a fixed height stacked in a ScrollView, made from FlowColumnTemplate for each item
    /// of FlowItemsSource. FinishScrollAnimation fires once scrolling has stopped.
    /// </summary>
    public class CatalogTileStrip : ContentView
    {
        private readonly StackLayout tiles = new StackLayout { Spacing = 0 };
        private IList flowItemsSource;
        private DataTemplate flowColumnTemplate;

        public CatalogTileStrip()
        {
            Scroller = new ScrollView { Content = tiles };
            Content = Scroller;
            FinishScrollAnimation = Observable.FromEventPattern<ScrolledEventArgs>(Scroller, nameof(ScrollView.Scrolled))
                .Throttle(TimeSpan.FromMilliseconds(150))
                .Select(_ => Unit.Default);
        }

        public ScrollView Scroller { get; }
        public TileLayout ItemsLayoutSource { get; } = new TileLayout();
        public IObservable<Unit> FinishScrollAnimation { get; }

        public IList FlowItemsSource
        {
            get => flowItemsSource;
            set
            {
                flowItemsSource = value;
                BuildTiles();
            }
        }

        public DataTemplate FlowColumnTemplate
        {
            get => flowColumnTemplate;
            set
            {
                flowColumnTemplate = value;
                BuildTiles();
            }
        }

        /// <summary>
        /// Scrolls so that the tile at the index is at the top.
        /// </summary>
        public void FlowScroll(int index)
        {
            Scroller.ScrollToAsync(Scroller.ScrollX, index * ItemsLayoutSource.ItemSize, false);
        }

        private void BuildTiles()
        {
            tiles.Children.Clear();
            if (flowItemsSource == null || flowColumnTemplate == null)
                return;
            foreach (var item in flowItemsSource)
            {
                var tile = (View)flowColumnTemplate.CreateContent();
                tile.BindingContext = item;
                tile.HeightRequest = ItemsLayoutSource.ItemSize;
                tiles.Children.Add(tile);
            }
        }

        public class TileLayout
        {
            public double ItemSize { get; set; } = 200;
        }
    }

    /// <summary>
    /// A row of values to pick: each item shows its PropertyName property; a tap marks it (only it,
    /// when SelectionMode is "Single") in SelectionColor and sets its IsSelected when it has one.
    /// </summary>
    public class SelectableItemsView : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SelectableItemsView), null,
            propertyChanged: (b, o, n) => ((SelectableItemsView)b).BuildItems());

        private readonly StackLayout row = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 12 };
        private readonly HashSet<object> selected = new HashSet<object>();

        public SelectableItemsView()
        {
            Content = new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = row };
        }

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public string PropertyName { get; set; } = "Name";
        public string SelectionMode { get; set; } = "Single";
        public Color TextColor { get; set; } = Color.Black;
        public Color SelectionColor { get; set; } = Color.Blue;
        public double FontSize { get; set; } = 14;

        public IEnumerable<object> SelectedItems => selected;

        private void BuildItems()
        {
            row.Children.Clear();
            selected.Clear();
            if (ItemsSource == null)
                return;
            foreach (var item in ItemsSource)
            {
                var label = new Label { FontSize = FontSize, TextColor = TextColor, BindingContext = item };
                label.SetBinding(Label.TextProperty, PropertyName);
                var tap = new TapGestureRecognizer();
                tap.Tapped += (s, e) => Toggle(item);
                label.GestureRecognizers.Add(tap);
                row.Children.Add(label);
            }
        }

        private void Toggle(object item)
        {
            var select = !selected.Contains(item);
            if (SelectionMode != "Multiple")
            {
                foreach (var other in selected.ToList())
                    SetSelected(other, false);
            }
            SetSelected(item, select);
        }

        private void SetSelected(object item, bool value)
        {
            if (value)
                selected.Add(item);
            else
                selected.Remove(item);
            if (item is CatalogFilterValues filterValue)
                filterValue.IsSelected = value;
            foreach (var label in row.Children.OfType<Label>().Where(l => l.BindingContext == item))
                label.TextColor = value ? SelectionColor : TextColor;
        }
    }

    /// <summary>
    /// Chooses the drop-down template for a filter whose values are picked, the default one
    /// otherwise.
    /// </summary>
    public class CodeFilterTemplateSelector : DataTemplateSelector
    {
        public DataTemplate DefaultTemplate { get; set; }
        public DataTemplate DropDownFilterTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            return item is CatalogFilters filter && filter.DropDown ? DropDownFilterTemplate : DefaultTemplate;
        }
    }
}
