/*
 * The phone's screen as text: the page on top (its title, title view, tabs, then its visual tree:
 * labels, buttons, entries, switches, pickers, web views, list rows made from their templates,
 * table cells, anything with a tap gesture, toolbar items), or a dialog, the browser or the home
 * screen. Each thing that can be tapped or typed into gets a number, which the commands use.
 * Showing a page also raises its Appearing (and the one it replaced, Disappearing), as a phone does,
 * and a list row its ItemAppearing the first time the row is shown.
 * The action bar's views follow the page unless the page hides the bar; another activity of the
 * app on top (a player, a viewer) is shown instead of the page. A carousel's current item is the
 * one at its position, or the one last tapped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace Device
{
    /// <summary>A numbered thing on the screen and what tapping it or typing into it does.</summary>
    sealed class ScreenItem
    {
        public Action Tap;
        public Action<string> Type;

        public void Tapped()
        {
            (Tap ?? throw new InvalidOperationException("This item takes typed text, not a tap."))();
        }

        public void Typed(string text)
        {
            (Type ?? throw new InvalidOperationException("This item cannot be typed into."))(text);
        }
    }

    sealed class Screen
    {
        static readonly MethodInfo CellTapped = typeof(Cell).GetMethod("OnTapped", BindingFlags.Instance | BindingFlags.NonPublic);
        readonly Phone phone;
        readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> rows = new ConditionalWeakTable<ItemsView, Dictionary<object, View>>();
        readonly HashSet<Cell> appeared = new HashSet<Cell>();
        List<Page> shown = new List<Page>();
        List<ScreenItem> items = new List<ScreenItem>();
        readonly StringBuilder text = new StringBuilder();
        StringBuilder line;
        int lineStart;
        List<ScreenItem> building;
        bool busy;
        Action pulling;

        /// <summary>What pulling down the refreshable list on screen does (the first one shown); null when none is.</summary>
        public Action Pull { get; private set; }

        public Screen(Phone phone)
        {
            this.phone = phone;
        }

        public ScreenItem Item(int n)
        {
            if (n < 1 || n > items.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(n), "No item [" + n + "] on the screen.");
            }
            return items[n - 1];
        }

        /// <summary>
        /// The pages from the main page (or the top modal page) to the one shown; with display, a
        /// flyout's open drawer instead of its detail.
        /// </summary>
        public List<Page> Chain(bool display)
        {
            var chain = new List<Page>();
            var root = (phone.Application ?? Application.Current)?.MainPage;
            var page = root == null ? null : root.Navigation.ModalStack.LastOrDefault() ?? root;
            while (page != null && !chain.Contains(page))
            {
                chain.Add(page);
                page = page switch
                {
                    NavigationPage n => n.CurrentPage,
                    FlyoutPage f => display && f.IsPresented ? f.Flyout : f.Detail,
                    TabbedPage t => t.CurrentPage,
                    CarouselPage c => c.CurrentPage,
                    _ => null
                };
            }
            return chain;
        }

        /// <summary>Renders the screen (on the main thread) and keeps its numbered items.</summary>
        public (string Text, bool Busy) Render(List<string> notes)
        {
            text.Clear();
            line = null;
            busy = false;
            building = new List<ScreenItem>();
            pulling = null;
            try
            {
                RenderScreen();
            }
            catch (Exception e)
            {
                Line("! screen: " + e.GetType().Name + ": " + e.Message);
            }
            foreach (var note in notes)
            {
                Line(note);
            }
            items = building;
            Pull = pulling;
            return (text.ToString().TrimEnd(), busy);
        }

        void RenderScreen()
        {
            if (phone.Browser.External != null)
            {
                Line("=== Browser ===");
                Line(phone.Browser.External);
                Line("(back returns to the app)");
                busy |= phone.Browser.Loading;
                return;
            }
            if (phone.AtHome)
            {
                Line("=== Home screen ===");
                Line("(the app is in the background: resume to return)");
                return;
            }
            if (phone.NativeActivity is Android.App.Activity native)
            {
                Line("=== " + native.GetType().Name + " ===");
                NativeScreen.RenderActivity(this, native);
                return;
            }
            var chain = Chain(false);
            Appear(chain);
            var display = Chain(true);
            var page = display.LastOrDefault();
            if (page == null)
            {
                Line(phone.Activities.Count == 0 ? "=== (no app running) ===" : "=== (starting) ===");
                busy = phone.Activities.Count > 0;
                return;
            }
            var title = display.AsEnumerable().Reverse().Select(p => p.Title).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
            Line("=== " + (title ?? page.GetType().Name) + " ===");
            if (phone.Dialogs.Render(this))
            {
                return;
            }
            if (Android.App.Dialog.Showing is Android.App.Dialog dialog && dialog.IsShowing)
            {
                RenderAndroidDialog(dialog);
                return;
            }
            if (page.IsBusy)
            {
                busy = true;
                Line("(busy)");
            }
            var titleView = NavigationPage.GetTitleView(page);
            if (titleView != null)
            {
                Walk(titleView);
            }
            var tabbed = display.OfType<TabbedPage>().LastOrDefault();
            if (tabbed != null)
            {
                Begin("tabs:");
                foreach (var tab in tabbed.Children)
                {
                    var current = tab;
                    Add(Number(() => tabbed.CurrentPage = current) + " " + tab.Title + (tab == tabbed.CurrentPage ? "*" : ""));
                }
                End();
            }
            if (!NativeScreen.Render(this, page, ref busy))
            {
                Walk(page);
            }
            var toolbar = display.SelectMany(p => p.ToolbarItems).Distinct().ToList();
            if (toolbar.Count > 0)
            {
                Begin("toolbar:");
                foreach (var item in toolbar)
                {
                    var current = item;
                    Add(Number(() => ((IMenuItemController)current).Activate()) + " " + (item.Text ?? FileName(item.IconImageSource) ?? "(icon)"));
                }
                End();
            }
            if (NavigationPage.GetHasNavigationBar(page))
            {
                NativeScreen.RenderBar(this, phone.AppActivity);
            }
        }

        /// <summary>The pages that left the screen get Disappearing, those now on it Appearing.</summary>
        void Appear(List<Page> chain)
        {
            if (chain.SequenceEqual(shown))
            {
                return;
            }
            foreach (var gone in shown.AsEnumerable().Reverse().Where(p => !chain.Contains(p)))
            {
                gone.SendDisappearing();
            }
            shown = chain;
            var root = (phone.Application ?? Application.Current)?.MainPage;
            if (root != null)
            {
                root.IsPlatformEnabled = true;
            }
            foreach (var page in chain)
            {
                // A page on screen has its platform: what it kept for it (its alerts) goes out now.
                page.IsPlatformEnabled = true;
                page.SendAppearing();
            }
        }

        void RenderAndroidDialog(Android.App.Dialog dialog)
        {
            Line("[dialog] " + dialog.Title);
            if (dialog is Android.App.AlertDialog alert)
            {
                Line(alert.Message);
                for (var i = 0; alert.Items != null && i < alert.Items.Length; i++)
                {
                    var which = i;
                    Line(Number(() => alert.ClickItem(which)) + " " + alert.Items[i]);
                }
                Begin("");
                foreach (var button in alert.Buttons)
                {
                    var which = button.Key;
                    Add(Number(() => alert.Click(which)) + " " + button.Value);
                }
                End();
            }
            else
            {
                // Any dialog that is not an AlertDialog prints only its title and marks the screen
                // busy. It gets no numbered items, so nothing in it can be tapped until it closes.
                busy = true;
            }
        }

        // ---- writing ----

        /// <summary>A list on screen that refreshes when pulled down: what the pull does.</summary>
        public void Refreshable(Action refresh)
        {
            pulling ??= refresh;
        }

        /// <summary>Numbers an item; returns its "[N]".</summary>
        public string Number(Action tap, Action<string> type = null)
        {
            building.Add(new ScreenItem { Tap = tap, Type = type });
            return "[" + building.Count + "]";
        }

        /// <summary>A line of its own, or a part of the row being written.</summary>
        public void Line(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }
            if (line != null)
            {
                Add(value);
            }
            else
            {
                text.Append(value.TrimEnd()).Append('\n');
            }
        }

        void Add(string value)
        {
            if (line.Length > lineStart)
            {
                line.Append(line[line.Length - 1] == ']' ? " " : " · ");
            }
            line.Append(value.Trim());
        }

        /// <summary>Starts a row: what is written until End goes on one line. False when one is already open.</summary>
        bool Begin(string prefix)
        {
            if (line != null)
            {
                if (prefix.Length > 0)
                {
                    Add(prefix);
                }
                return false;
            }
            line = new StringBuilder(prefix.Length > 0 ? prefix + " " : "");
            lineStart = line.Length;
            return true;
        }

        void End()
        {
            var done = line.ToString();
            line = null;
            Line(done);
        }

        bool RowEmpty => line.Length == lineStart;

        // ---- the visual tree ----

        void Walk(Element element)
        {
            if (element is VisualElement visual && (!visual.IsVisible || visual.Opacity <= 0))
            {
                return;
            }
            var tap = element is Button || element is ImageButton ? null : (element as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
            if (tap != null)
            {
                var view = (View)element;
                // As Android does, a tap reaches every tap recognizer of the view.
                var opened = Begin(Number(() =>
                {
                    InView(view);
                    // Each tap recognizer receives exactly one SendTapped here, whatever its
                    // NumberOfTapsRequired. On Android, a recognizer that asks for two taps fires
                    // only on a double tap, so such a handler runs here where it would not on a
                    // phone.
                    view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList().ForEach(t => t.SendTapped(view));
                }));
                var start = line.Length;
                WalkInner(element);
                if (line.Length == start)
                {
                    Add(Describe(view));
                }
                if (opened)
                {
                    End();
                }
                return;
            }
            WalkInner(element);
        }

        void WalkInner(Element element)
        {
            switch (element)
            {
                case Label label:
                    RenderLabel(label);
                    return;
                case Button button:
                    Line(Number(button.SendClicked) + " " + (Clean(button.Text) ?? FileName(button.ImageSource) ?? "(button)") + Disabled(button));
                    return;
                case ImageButton imageButton:
                    Line(Number(imageButton.SendClicked) + " " + Describe(imageButton) + Disabled(imageButton));
                    return;
                case Entry entry:
                    // Typing replaces the entry's whole text in one step and then raises
                    // Completed. A keyboard on a phone changes the text one character at a time,
                    // raising TextChanged for each, and raises Completed only when its action key
                    // is pressed. Handlers that count keystrokes, or that wait for that key,
                    // therefore see other events here.
                    Line(Number(() => entry.Focus(), value => { Set(entry, Entry.TextProperty, value); entry.SendCompleted(); })
                        + " entry " + Shown(entry.Text, entry.Placeholder, entry.IsPassword) + Disabled(entry));
                    return;
                case Editor editor:
                    Line(Number(() => editor.Focus(), value => { Set(editor, Editor.TextProperty, value); editor.SendCompleted(); })
                        + " editor " + Shown(editor.Text, editor.Placeholder, false) + Disabled(editor));
                    return;
                case SearchBar search:
                    Line(Number(() => search.Focus(), value => { Set(search, SearchBar.TextProperty, value); search.OnSearchButtonPressed(); })
                        + " search " + Shown(search.Text, search.Placeholder, false));
                    return;
                case Switch toggle:
                    Line(Number(() => Set(toggle, Switch.IsToggledProperty, !toggle.IsToggled)) + " switch " + (toggle.IsToggled ? "on" : "off"));
                    return;
                case CheckBox box:
                    Line(Number(() => Set(box, CheckBox.IsCheckedProperty, !box.IsChecked)) + (box.IsChecked ? " [x]" : " [ ]"));
                    return;
                case RadioButton radio:
                    Line(Number(() => Set(radio, RadioButton.IsCheckedProperty, true)) + (radio.IsChecked ? " (o) " : " ( ) ") + Clean(radio.ContentAsString()));
                    return;
                case Picker picker:
                    RenderPicker(picker);
                    return;
                case DatePicker date:
                    // Unlike Android, where tapping a date picker opens the platform's date
                    // dialog, this item takes no tap: Tapped throws, and a date is typed instead.
                    // The typed text goes through DateTime.Parse with the current culture, so a
                    // date that culture cannot read throws FormatException.
                    Line(Number(null, value => Set(date, DatePicker.DateProperty, DateTime.Parse(value))) + " date " + date.Date.ToString("yyyy-MM-dd"));
                    return;
                case TimePicker time:
                    Line(Number(null, value => Set(time, TimePicker.TimeProperty, TimeSpan.Parse(value))) + " time " + time.Time);
                    return;
                case Slider slider:
                    Line(Number(null, value => Set(slider, Slider.ValueProperty, double.Parse(value))) + " slider " + slider.Value);
                    return;
                case Stepper stepper:
                    // Unlike the stepper on Android, which shows separate minus and plus buttons,
                    // a tap here only raises the value by one Increment, capped at Maximum. To
                    // lower the value, type it instead; the typed value is parsed with the current
                    // culture and is not clamped to Minimum or Maximum.
                    Line(Number(() => Set(stepper, Stepper.ValueProperty, Math.Min(stepper.Maximum, stepper.Value + stepper.Increment)),
                        value => Set(stepper, Stepper.ValueProperty, double.Parse(value))) + " stepper " + stepper.Value);
                    return;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning)
                    {
                        busy = true;
                        Line("(loading…)");
                    }
                    return;
                case ProgressBar progress:
                    Line("progress " + Math.Round(progress.Progress * 100) + "%");
                    return;
                case Image _:
                    return;
                case WebView web:
                    var page = phone.Browser.Watch(web);
                    busy |= page.Loading;
                    Line("web: " + page.Describe());
                    return;
                case ListView list:
                    RenderList(list);
                    return;
                case ItemsView itemsView:
                    RenderItems(itemsView);
                    return;
                case TableView table:
                    RenderTable(table);
                    return;
                case Grid grid:
                    foreach (var child in grid.Children.OrderBy(Grid.GetRow).ThenBy(Grid.GetColumn).ToList())
                    {
                        Walk(child);
                    }
                    return;
            }
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
            {
                Walk(child);
            }
        }

        void RenderLabel(Label label)
        {
            var spans = label.FormattedText?.Spans;
            if (spans == null || spans.Count == 0)
            {
                var value = label.TextType == TextType.Html ? StripTags(label.Text) : label.Text;
                Line(Clean(value));
                return;
            }
            var parts = new StringBuilder();
            foreach (var span in spans)
            {
                var tap = span.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                if (tap != null)
                {
                    parts.Append(Number(() => tap.SendTapped(label)));
                }
                parts.Append(span.Text);
            }
            Line(Clean(parts.ToString()));
        }

        void RenderPicker(Picker picker)
        {
            var choices = (picker.ItemsSource?.Cast<object>() ?? picker.Items.Cast<object>()).ToList();
            string Display(object item) => picker.ItemDisplayBinding == null || item is string ? item?.ToString() : DisplayOf(picker, item);
            var names = choices.Select(Display).ToList();
            var chosen = picker.SelectedIndex >= 0 && picker.SelectedIndex < names.Count ? names[picker.SelectedIndex] : "(none)";
            Line(Number(null, value =>
            {
                var index = names.FindIndex(n => string.Equals(n, value, StringComparison.OrdinalIgnoreCase));
                if (index < 0 && int.TryParse(value, out var number))
                {
                    index = number - 1;
                }
                if (index < 0 || index >= names.Count)
                {
                    throw new ArgumentException("No choice \"" + value + "\": " + string.Join(", ", names));
                }
                Set(picker, Picker.SelectedIndexProperty, index);
            }) + " picker " + (picker.Title != null ? picker.Title + ": " : "") + chosen + " (" + string.Join("|", names.Take(12)) + (names.Count > 12 ? "|…" : "") + ")");
        }

        static string DisplayOf(Picker picker, object item)
        {
            var probe = new Label { BindingContext = item };
            probe.SetBinding(Label.TextProperty, picker.ItemDisplayBinding);
            return probe.Text;
        }

        void RenderList(ListView list)
        {
            var controller = (IListViewController)list;
            if (list.IsPullToRefreshEnabled && controller.RefreshAllowed)
            {
                // As Android's list does when pulled: it shows that it refreshes and asks the page.
                Refreshable(() =>
                {
                    Set(list, ListView.IsRefreshingProperty, true);
                    controller.SendRefreshing();
                });
            }
            if (controller.HeaderElement != null)
            {
                Walk(controller.HeaderElement);
            }
            var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            var count = 0;
            if (list.IsGroupingEnabled)
            {
                // A ListView on Android keeps every row and lets the user scroll to the rest. Here
                // the walk stops once count reaches 100, including header rows of groups. Rows
                // past that get no number, so they cannot be tapped, and they never receive
                // ItemAppearing.
                for (var g = 0; g < cells.Count && count < 100; g++)
                {
                    var group = cells.GetGroup(g);
                    if (group.HeaderContent != null)
                    {
                        Row(group.HeaderContent, null, list, ref count, "#");
                    }
                    for (var i = 0; i < group.Count && count < 100; i++)
                    {
                        var cell = group[i];
                        var (gi, ii) = (g, i);
                        Row(cell, () => controller.NotifyRowTapped(gi, ii, cell), list, ref count, null);
                    }
                }
            }
            else
            {
                for (var i = 0; i < cells.Count && count < 100; i++)
                {
                    var cell = cells[i];
                    var index = i;
                    Row(cell, () => controller.NotifyRowTapped(index, cell), list, ref count, null);
                }
            }
            if (count >= 100)
            {
                Line("(… more rows)");
            }
            if (list.IsRefreshing)
            {
                busy = true;
                Line("(refreshing…)");
            }
            if (controller.FooterElement != null)
            {
                Walk(controller.FooterElement);
            }
        }

        /// <summary>A list row on one line: its number (when tapping it does something), then its content.</summary>
        void Row(Cell cell, Action tap, ListView list, ref int count, string mark)
        {
            count++;
            // The text screen shows every row, so each row appears once, when it is first shown.
            if (list != null && appeared.Add(cell))
            {
                ((IListViewController)list).SendCellAppearing(cell);
            }
            if (cell is ViewCell viewCell && viewCell.View != null && !viewCell.View.IsVisible)
            {
                return;
            }
            var opened = Begin(mark ?? (tap != null ? Number(tap) : ""));
            try
            {
                RenderCell(cell);
            }
            catch (Exception e)
            {
                Add("(row: " + e.Message + ")");
            }
            if (opened)
            {
                if (RowEmpty)
                {
                    Add("(row)");
                }
                End();
            }
        }

        void RenderCell(Cell cell)
        {
            switch (cell)
            {
                case ViewCell viewCell:
                    if (viewCell.View != null)
                    {
                        Walk(viewCell.View);
                    }
                    break;
                case TextCell textCell:
                    Add(Clean(textCell.Text) ?? "");
                    if (!string.IsNullOrWhiteSpace(textCell.Detail))
                    {
                        Add(Clean(textCell.Detail));
                    }
                    break;
                case SwitchCell switchCell:
                    Add(Number(() => Set(switchCell, SwitchCell.OnProperty, !switchCell.On)) + " " + Clean(switchCell.Text) + ": " + (switchCell.On ? "on" : "off"));
                    break;
                case EntryCell entryCell:
                    Add(Number(null, value => { Set(entryCell, EntryCell.TextProperty, value); entryCell.SendCompleted(); })
                        + " " + Clean(entryCell.Label) + " " + Shown(entryCell.Text, entryCell.Placeholder, false));
                    break;
            }
        }

        void RenderItems(ItemsView view)
        {
            var source = view.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
            if (source.Count == 0)
            {
                if (view.EmptyView is View empty)
                {
                    Walk(empty);
                }
                else if (view.EmptyView != null)
                {
                    Line(Clean(view.EmptyView.ToString()));
                }
                return;
            }
            if (view is CarouselView carousel)
            {
                ShowCurrent(carousel, source);
            }
            var cache = rows.GetOrCreateValue(view);
            var kept = new Dictionary<object, View>();
            var count = 0;
            foreach (var item in source)
            {
                // As with the ListView, items past the 100th are neither built nor printed, so
                // they cannot be selected. Their cached row views are also dropped when the cache
                // is rebuilt below, so such an item gets a fresh row if it is later shown.
                if (++count > 100)
                {
                    Line("(… more items)");
                    break;
                }
                if (item == null || kept.ContainsKey(item))
                {
                    continue;
                }
                if (!cache.TryGetValue(item, out var row))
                {
                    row = MakeRow(view, item);
                }
                kept[item] = row;
                Action tap = null;
                if (view is SelectableItemsView selectable && selectable.SelectionMode == SelectionMode.Single)
                {
                    tap = () => selectable.SelectedItem = item;
                }
                else if (view is SelectableItemsView multiple && multiple.SelectionMode == SelectionMode.Multiple)
                {
                    tap = () => { if (!multiple.SelectedItems.Remove(item)) multiple.SelectedItems.Add(item); };
                }
                var opened = Begin(tap != null ? Number(tap) : "");
                Walk(row);
                if (opened)
                {
                    End();
                }
            }
            cache.Clear();
            foreach (var pair in kept)
            {
                cache[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// A carousel shows one item at a time: its current item, the one at its position until
        /// another is brought into view (as the platform's carousel sets it).
        /// </summary>
        static void ShowCurrent(CarouselView carousel, List<object> source)
        {
            if (source.Count > 0 && !source.Contains(carousel.CurrentItem))
            {
                Set(carousel, CarouselView.CurrentItemProperty, source[Math.Clamp(carousel.Position, 0, source.Count - 1)]);
            }
        }

        /// <summary>A tap on a carousel's item swipes that item into view first.</summary>
        static void InView(Element element)
        {
            for (; element?.Parent != null; element = element.Parent)
            {
                if (element.Parent is CarouselView carousel)
                {
                    Set(carousel, CarouselView.CurrentItemProperty, element.BindingContext);
                    return;
                }
            }
        }

        static View MakeRow(ItemsView view, object item)
        {
            var template = view.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, view) : view.ItemTemplate;
            var content = template?.CreateContent();
            var row = content as View ?? (content as ViewCell)?.View ?? new Label { Text = item.ToString() };
            row.BindingContext = item;
            row.Parent = view;
            return row;
        }

        void RenderTable(TableView table)
        {
            if (table.Root == null)
            {
                return;
            }
            var count = 0;
            foreach (var section in table.Root)
            {
                Line(Clean(section.Title) is string title ? "# " + title : null);
                foreach (var cell in section)
                {
                    var current = cell;
                    Row(cell, () => CellTapped.Invoke(current, null), null, ref count, null);
                }
            }
        }

        // ---- helpers ----

        static void Set(BindableObject element, BindableProperty property, object value)
        {
            ((IElementController)element).SetValueFromRenderer(property, value);
        }

        static string Disabled(VisualElement element)
        {
            return element.IsEnabled ? "" : " (disabled)";
        }

        static string Shown(string value, string placeholder, bool password)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "(" + (placeholder ?? "") + ")";
            }
            return "\"" + (password ? new string('•', value.Length) : Clean(value)) + "\"";
        }

        /// <summary>What an item without text shows: its image's file name, else its automation id or class.</summary>
        static string Describe(View view)
        {
            var source = view is ImageButton button ? button.Source
                : view.GetType().GetProperty("Source")?.GetValue(view) as ImageSource
                ?? (view as Layout)?.Children.OfType<Image>().FirstOrDefault()?.Source;
            return FileName(source) is string name ? "(" + name + ")"
                : "(" + (view.AutomationId ?? view.ClassId ?? view.StyleId ?? view.GetType().Name) + ")";
        }

        static string FileName(ImageSource source)
        {
            return source switch
            {
                FileImageSource file => file.File,
                UriImageSource uri => uri.Uri?.Segments.LastOrDefault(),
                _ => null
            };
        }

        internal static string Clean(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            value = Regex.Replace(value, @"\s+", " ").Trim();
            // A label on a phone shows its full text, wrapped across lines. Here all whitespace
            // runs become one space, and text longer than 160 characters is cut to 157 characters
            // plus "…", so the end of a long text cannot be read on this screen.
            return value.Length > 160 ? value.Substring(0, 157) + "…" : value;
        }

        internal static string StripTags(string html)
        {
            return html == null ? null : WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<(script|style)[^>]*>.*?</\\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]+>", " "));
        }
    }
}
