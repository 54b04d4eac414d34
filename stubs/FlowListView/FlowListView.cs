/*
 * Stand-in for the DLToolkit.Forms.Controls.FlowListView package: FlowListView, a ListView that
 * shows FlowItemsSource in rows of FlowColumnCount items. Each row is a list of its items and
 * is the ListView's item; a row's cell holds one FlowColumnTemplate view per item, bound to that
 * item. The rows are built again whenever the source, the column count or the template changes,
 * and whenever the source collection reports a change. Tapping an item's view runs
 * FlowItemTappedCommand with that item.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;

namespace DLToolkit.Forms.Controls
{
    public class FlowListView : ListView
    {
        public static readonly BindableProperty FlowItemsSourceProperty =
            BindableProperty.Create(nameof(FlowItemsSource), typeof(IList), typeof(FlowListView),
                propertyChanged: (b, o, n) => ((FlowListView)b).OnFlowItemsSourceChanged(o as IList, n as IList));

        public static readonly BindableProperty FlowColumnCountProperty =
            BindableProperty.Create(nameof(FlowColumnCount), typeof(int), typeof(FlowListView), 1,
                propertyChanged: (b, o, n) => ((FlowListView)b).BuildRows());

        public static readonly BindableProperty FlowColumnTemplateProperty =
            BindableProperty.Create(nameof(FlowColumnTemplate), typeof(DataTemplate), typeof(FlowListView),
                propertyChanged: (b, o, n) => ((FlowListView)b).OnFlowColumnTemplateChanged());

        public static readonly BindableProperty FlowItemTappedCommandProperty =
            BindableProperty.Create(nameof(FlowItemTappedCommand), typeof(ICommand), typeof(FlowListView));

        readonly List<List<object>> shownRows = new List<List<object>>();
        List<List<object>> rows = new List<List<object>>();

        public FlowListView()
        {
            SelectionMode = ListViewSelectionMode.None;
            ItemTemplate = CreateRowTemplate();
            ItemAppearing += (s, e) => OnRowShown(e.Item as List<object>, true);
            ItemDisappearing += (s, e) => OnRowShown(e.Item as List<object>, false);
        }

        public IList FlowItemsSource
        {
            get { return (IList)GetValue(FlowItemsSourceProperty); }
            set { SetValue(FlowItemsSourceProperty, value); }
        }

        public int FlowColumnCount
        {
            get { return (int)GetValue(FlowColumnCountProperty); }
            set { SetValue(FlowColumnCountProperty, value); }
        }

        public DataTemplate FlowColumnTemplate
        {
            get { return (DataTemplate)GetValue(FlowColumnTemplateProperty); }
            set { SetValue(FlowColumnTemplateProperty, value); }
        }

        public ICommand FlowItemTappedCommand
        {
            get { return (ICommand)GetValue(FlowItemTappedCommandProperty); }
            set { SetValue(FlowItemTappedCommandProperty, value); }
        }

        /// <summary>
        /// The first item of the topmost row on screen; before any row has been shown, the first
        /// item of the source.
        /// </summary>
        public object InitialFlowControlBindingContext
        {
            get
            {
                var top = shownRows.Where(r => rows.Contains(r)).OrderBy(r => rows.IndexOf(r)).FirstOrDefault();
                var row = top ?? rows.FirstOrDefault();
                return row?.FirstOrDefault();
            }
        }

        /// <summary>Scrolls to the row that holds the item.</summary>
        public new void ScrollTo(object item, ScrollToPosition position, bool animated)
        {
            var row = rows.FirstOrDefault(r => r.Contains(item));
            base.ScrollTo(row ?? item, position, animated);
        }

        void OnFlowItemsSourceChanged(IList oldSource, IList newSource)
        {
            if (oldSource is INotifyCollectionChanged oldObservable)
            {
                oldObservable.CollectionChanged -= OnSourceCollectionChanged;
            }
            if (newSource is INotifyCollectionChanged newObservable)
            {
                newObservable.CollectionChanged += OnSourceCollectionChanged;
            }
            BuildRows();
        }

        void OnSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            BuildRows();
        }

        void OnFlowColumnTemplateChanged()
        {
            // A new row template makes the ListView create every cell again.
            ItemTemplate = CreateRowTemplate();
            BuildRows();
        }

        void BuildRows()
        {
            var columns = System.Math.Max(1, FlowColumnCount);
            var items = FlowItemsSource?.Cast<object>().ToList() ?? new List<object>();
            var newRows = new List<List<object>>();
            for (int i = 0; i < items.Count; i += columns)
            {
                newRows.Add(items.Skip(i).Take(columns).ToList());
            }
            rows = newRows;
            shownRows.Clear();
            ItemsSource = rows;
        }

        void OnRowShown(List<object> row, bool shown)
        {
            if (row == null)
            {
                return;
            }
            if (shown)
            {
                shownRows.Add(row);
            }
            else
            {
                shownRows.Remove(row);
            }
        }

        DataTemplate CreateRowTemplate()
        {
            return new DataTemplate(() => new FlowRowCell(this));
        }

        internal View CreateColumnView(object item)
        {
            var template = FlowColumnTemplate;
            if (template is DataTemplateSelector selector)
            {
                template = selector.SelectTemplate(item, this);
            }
            var content = template?.CreateContent();
            var view = content as View ?? (content as ViewCell)?.View ?? new Label { Text = item?.ToString() };
            view.BindingContext = item;
            view.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(OnFlowItemTapped),
                CommandParameter = item
            });
            return view;
        }

        /// <summary>
        /// A tap here only runs the command; FFImageLoading's sibling package FlowListView also
        /// raises its FlowItemTapped event and sets FlowLastTappedItem, which this stub lacks.
        /// </summary>
        void OnFlowItemTapped(object item)
        {
            var command = FlowItemTappedCommand;
            if (command != null && command.CanExecute(item))
            {
                command.Execute(item);
            }
        }
    }
}
