/*
 * Views and helpers of the learner page (My Learning): the state the page keeps per page
 * instance (Global), the screen sizes that size its tiles (DesignUtility), the list-seek message
 * it listens for (AppAction), the image that carries a text parameter (TappedImageControl), the
 * job aid list it binds in code (JobAidCollectionView), the paging of a flow list
 * (RefreshRelevantItem, Forward, Backward) and the headings of its two tabs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using DLToolkit.Forms.Controls;
using Xamarin.Forms;

namespace CaptivatePrime
{
    /// <summary>
    /// What pages keep while the app runs: the id of the page that shows now, and for each page
    /// id the object it saves its state in (the learner page keeps a Model.Learning).
    /// </summary>
    public static class Global
    {
        public static string CurrentPageState { get; set; }

        public static Dictionary<string, object> CallerPageStates { get; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// Screen sizes in device-independent units, read from the page of the given type when it is
    /// on the navigation stack (else from the main page), and the tile rows they allow.
    /// </summary>
    public static class DesignUtility
    {
        static double? density;

        public static bool IsTablet => Device.Idiom == TargetIdiom.Tablet;

        /// <summary>
        /// Pixels per device-independent unit; 1 where the platform does not report it.
        /// </summary>
        public static double deviceDensity
        {
            get
            {
                if (density == null)
                {
                    try
                    {
                        density = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Density;
                    }
                    catch (Exception)
                    {
                        density = 1;
                    }
                    if (density <= 0)
                        density = 1;
                }
                return density.Value;
            }
        }

        /// <summary>
        /// How many tiles of the last size set fit one above the other on the screen.
        /// </summary>
        public static int RowCount { get; private set; } = 1;

        public static double GetDeviceHeight(TypeInfo pageType)
        {
            return PageOf(pageType)?.Height ?? 0;
        }

        public static double GetDeviceWidth(TypeInfo pageType)
        {
            return PageOf(pageType)?.Width ?? 0;
        }

        public static void SetRowCount(double imgHeight, double imgWidth)
        {
            var page = Application.Current?.MainPage;
            var height = page != null && page.Height > 0 ? page.Height : imgHeight;
            RowCount = imgHeight > 0 ? Math.Max(1, (int)(height / imgHeight)) : 1;
        }

        static VisualElement PageOf(TypeInfo pageType)
        {
            var main = Application.Current?.MainPage;
            var stack = main?.Navigation?.NavigationStack;
            var page = stack?.LastOrDefault(p => p.GetType().GetTypeInfo() == pageType);
            return page != null && page.Width > 0 ? page : main;
        }
    }

    public enum ActionKind
    {
        Seek
    }

    /// <summary>
    /// A message on the MessageBus asking the shown list to move: a horizontal seek goes forward
    /// when OnRight, else back.
    /// </summary>
    public class AppAction
    {
        public ActionKind Kind { get; set; }

        public bool IsHorizontal { get; set; }

        public bool OnRight { get; set; }
    }

    /// <summary>
    /// An image that carries a text; the text is also its name for screen readers.
    /// </summary>
    public class TappedImageControl : Image
    {
        public static readonly BindableProperty TextParameterProperty =
            BindableProperty.Create(nameof(TextParameter), typeof(string), typeof(TappedImageControl), null,
                propertyChanged: (b, o, n) => AutomationProperties.SetName(b, n as string));

        public string TextParameter
        {
            get { return (string)GetValue(TextParameterProperty); }
            set { SetValue(TextParameterProperty, value); }
        }
    }

    /// <summary>
    /// The job aid list of the learner page. Command runs with the item that appears (paging), as
    /// ReactiveUI's BindCommand expects of a control; the refresh members are the list's own
    /// under the names the page binds.
    /// </summary>
    public class JobAidCollectionView : CustomListView
    {
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(JobAidCollectionView));

        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(JobAidCollectionView));

        public static readonly BindableProperty ColumnsProperty =
            BindableProperty.Create(nameof(Columns), typeof(int), typeof(JobAidCollectionView), 1);

        public JobAidCollectionView(ListViewCachingStrategy strategy) : base(strategy)
        {
            ItemAppearing += (s, e) =>
            {
                var parameter = CommandParameter ?? e.Item;
                if (Command != null && Command.CanExecute(parameter))
                    Command.Execute(parameter);
            };
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        /// <summary>
        /// The tile columns the page would use; the list itself shows one item a row.
        /// </summary>
        public int Columns
        {
            get { return (int)GetValue(ColumnsProperty); }
            set { SetValue(ColumnsProperty, value); }
        }

        public ICommand RefreshCommandJobAidList
        {
            get { return RefreshCommand; }
            set { RefreshCommand = value; }
        }

        public bool IsRefreshingJobAidList
        {
            get { return IsRefreshing; }
            set { IsRefreshing = value; }
        }

        /// <summary>
        /// The commands the page hands over for taps and for tiles appearing; the list's own
        /// SelectedItem and ItemAppearing bindings run them, so they are kept here only.
        /// </summary>
        public ICommand ItemTap { get; set; }

        public ICommand ItemAppear { get; set; }
    }

    /// <summary>
    /// Paging of a flow list: rebuilding its rows after a template change, and moving one item
    /// forward or back from the item last moved to.
    /// </summary>
    public static class FlowListViewExtensions
    {
        static readonly BindableProperty SeekIndexProperty =
            BindableProperty.CreateAttached("SeekIndex", typeof(int), typeof(FlowListViewExtensions), 0);

        public static void RefreshRelevantItem(this FlowListView list)
        {
            var items = list.FlowItemsSource;
            list.FlowItemsSource = null;
            list.FlowItemsSource = items;
        }

        public static void Forward(this FlowListView list)
        {
            Seek(list, 1);
        }

        public static void Backward(this FlowListView list)
        {
            Seek(list, -1);
        }

        static void Seek(FlowListView list, int step)
        {
            IList items = list.FlowItemsSource;
            if (items == null || items.Count == 0)
                return;
            var index = Math.Max(0, Math.Min(items.Count - 1, (int)list.GetValue(SeekIndexProperty) + step));
            list.SetValue(SeekIndexProperty, index);
            list.ScrollTo(items[index], ScrollToPosition.Start, true);
        }
    }

    /// <summary>
    /// The headings of the learner page's two tabs: learning, then job aids.
    /// </summary>
    public class LearnerPagePresenterModel
    {
        public LearnerPagePresenterModel(string heading1, string heading2)
        {
            Heading1 = heading1;
            Heading2 = heading2;
        }

        public string Heading1 { get; }

        public string Heading2 { get; }
    }
}
