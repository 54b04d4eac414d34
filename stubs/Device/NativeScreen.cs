/*
 * A page that the Android head draws itself: when 002 exports a page renderer for the page's own
 * type ([assembly: ExportRenderer(typeof(Page), typeof(Renderer))]), the phone makes that renderer
 * as the page is pushed (with the app's activity as its context), gives it the page
 * (OnElementChanged), disposes it as the page leaves, and shows the Android views it built
 * instead of the page's Xamarin.Forms views: texts, entries and search views to type into (a tap
 * on an entry with a click listener clicks it), views with click listeners to tap, and a list's
 * rows as its adapter makes them (a row is tapped as a whole when the list takes item clicks); a
 * loader shown keeps the screen busy; a SwipeRefreshLayout is what `pull` pulls.
 * A renderer is found, as Forms finds it, for the page's type or a type it derives from. It also
 * shows the action bar's custom view and the views of the app's other activities (players and
 * viewers: what they play or show).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Android.Views;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AView = Android.Views.View;
using Page = Xamarin.Forms.Page;

namespace Device
{
    static class NativeScreen
    {
        static readonly ConditionalWeakTable<Page, IVisualElementRenderer> renderers = new ConditionalWeakTable<Page, IVisualElementRenderer>();
        static readonly ConditionalWeakTable<AbsListView, Rows> rows = new ConditionalWeakTable<AbsListView, Rows>();
        static readonly List<WeakReference<IVisualElementRenderer>> made = new List<WeakReference<IVisualElementRenderer>>();
        static Dictionary<Type, Type> exported;
        static Dictionary<int, string> idNames;
        static bool loading;

        sealed class Rows
        {
            public IListAdapter Adapter;
            public bool Stale = true;
            public List<AView> Views = new List<AView>();
        }

        /// <summary>
        /// Shows the page through its renderer's views; false when no renderer of 002 draws it, or
        /// its renderer only decorates the page (adds no view of its own: Forms draws the page).
        /// </summary>
        public static bool Render(Screen screen, Page page, ref bool busy)
        {
            var renderer = Renderer(page);
            if (renderer == null || !(renderer.View is ViewGroup drawn) || drawn.ChildCount == 0)
            {
                return false;
            }
            loading = false;
            Walk(screen, renderer.View, null);
            busy |= loading;
            return true;
        }

        /// <summary>
        /// Makes each page's renderer as the page is pushed, as Android does, so it hears the page's
        /// first events, and disposes it as the page leaves (popped, removed or replaced): a page
        /// shown again gets a new one.
        /// </summary>
        public static void Watch(Xamarin.Forms.Application app)
        {
            app.DescendantAdded += (s, e) => Renderer(e.Element as Page);
            app.ModalPushed += (s, e) => Renderer(e.Modal);
            app.DescendantRemoved += (s, e) => Dispose(e.Element as Page);
            app.ModalPopped += (s, e) => Dispose(e.Modal);
        }

        static void Dispose(Page page)
        {
            if (page != null && renderers.TryGetValue(page, out var renderer))
            {
                renderers.Remove(page);
                renderer.Dispose();
            }
        }

        /// <summary>
        /// The page's renderer, made with the activity that loaded the app (Forms.Context is the
        /// last context given to Forms.Init, which a background service may have given) and given
        /// the page once; null when 002 exports none for its type or, as Forms looks, for a type it
        /// derives from.
        /// </summary>
        static IVisualElementRenderer Renderer(Page page)
        {
            Type type = null;
            for (var t = page?.GetType(); t != null && !Exported().TryGetValue(t, out type); t = t.BaseType)
            {
            }
            if (type == null)
            {
                return null;
            }
            if (!renderers.TryGetValue(page, out var renderer))
            {
                renderer = (IVisualElementRenderer)Activator.CreateInstance(type, (object)Phone.Current?.AppActivity ?? Forms.Context);
                renderers.Add(page, renderer);
                made.Add(new WeakReference<IVisualElementRenderer>(renderer));
                renderer.SetElement(page);
            }
            return renderer;
        }

        /// <summary>
        /// The app closes (its process ends on a phone): the renderers made for its pages hear no
        /// more messages, though this process keeps running for the next start.
        /// </summary>
        public static void Forget()
        {
            var gone = new HashSet<object>(made.Select(w => w.TryGetTarget(out var r) ? r : null).Where(r => r != null));
            made.Clear();
            var center = MessagingCenter.Instance;
            var subscriptions = center.GetType().GetField("_subscriptions", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(center) as System.Collections.IDictionary;
            lock (subscriptions ?? new object())
            {
                foreach (System.Collections.IList list in subscriptions?.Values ?? new object[0])
                {
                    for (var i = list.Count - 1; i >= 0; i--)
                    {
                        var subscriber = list[i].GetType().GetProperty("Subscriber")?.GetValue(list[i]) as WeakReference;
                        if (subscriber?.Target != null && gone.Contains(subscriber.Target))
                        {
                            list.RemoveAt(i);
                        }
                    }
                }
            }
        }

        /// <summary>The page renderers that 002 exports, by the page type they draw.</summary>
        static Dictionary<Type, Type> Exported()
        {
            if (exported == null)
            {
                exported = new Dictionary<Type, Type>();
                var assembly = Assembly.Load("CaptivatePrimeDroid");
                foreach (var data in assembly.GetCustomAttributesData().Where(d => d.AttributeType == typeof(ExportRendererAttribute)))
                {
                    var target = data.ConstructorArguments[0].Value as Type;
                    var handler = data.ConstructorArguments[1].Value as Type;
                    if (target != null && handler != null && typeof(Page).IsAssignableFrom(target) && typeof(PageRenderer).IsAssignableFrom(handler)
                        && target != typeof(Page) && target.Assembly != typeof(Page).Assembly)
                    {
                        exported[target] = handler;
                    }
                }
                idNames = new Dictionary<int, string>();
                var ids = assembly.GetTypes().FirstOrDefault(t => t.Name == "Id" && t.DeclaringType?.Name == "Resource");
                foreach (var field in ids?.GetFields(BindingFlags.Public | BindingFlags.Static) ?? new FieldInfo[0])
                {
                    if (field.GetValue(null) is int id)
                    {
                        idNames[id] = field.Name;
                    }
                }
            }
            return exported;
        }

        /// <summary>
        /// The activity's action bar when it shows a custom view (the bar a renderer set): its
        /// views on one line, those with click listeners numbered.
        /// </summary>
        public static void RenderBar(Screen screen, Android.App.Activity activity)
        {
            var bar = activity?.ActionBar;
            if (bar == null || !bar.DisplayShowCustomEnabled || bar.CustomView == null)
            {
                return;
            }
            Exported();
            var parts = new List<string>();
            Walk(screen, bar.CustomView, parts);
            if (parts.Count > 0)
            {
                screen.Line("bar: " + string.Join(" · ", parts));
            }
        }

        /// <summary>An activity of the app that is not the Forms one (a player, a viewer): its views.</summary>
        public static void RenderActivity(Screen screen, Android.App.Activity activity)
        {
            Exported();
            Walk(screen, activity.Window.DecorView, null);
        }

        /// <summary>
        /// Writes a view and what it holds. A row (list row or clickable group) collects its parts
        /// in row and is written as one line by its caller.
        /// </summary>
        static void Walk(Screen screen, AView view, List<string> row)
        {
            if (view == null || view.Visibility != ViewStates.Visible)
            {
                return;
            }
            void Put(string part)
            {
                if (string.IsNullOrWhiteSpace(part))
                {
                    return;
                }
                if (row != null)
                {
                    row.Add(part.Trim());
                }
                else
                {
                    screen.Line(part);
                }
            }
            switch (view)
            {
                case EditText edit:
                    Action tap = () =>
                    {
                        edit.RequestFocus();
                        if (edit.HasOnClickListeners && edit.Enabled)
                        {
                            edit.PerformClick();
                        }
                    };
                    Put(screen.Number(tap, value => edit.Text = value) + " entry "
                        + (string.IsNullOrEmpty(edit.Text) ? "(" + edit.Hint + ")" : "\"" + Screen.Clean(edit.Text) + "\"") + Disabled(edit));
                    return;
                case SearchView search:
                    Put(screen.Number(() => search.RequestFocus(), value => search.SetQuery(value, false)) + " search "
                        + (string.IsNullOrEmpty(search.Query) ? "(" + search.QueryHint + ")" : "\"" + Screen.Clean(search.Query) + "\""));
                    return;
                case CompoundButton box:
                    Put(screen.Number(() => box.PerformClick()) + (box.Checked ? " [x] " : " [ ] ") + Screen.Clean(box.Text));
                    return;
                case TextView text:
                    var shown = Screen.Clean(text.TextFormatted?.ToString());
                    if (view.HasOnClickListeners && view.Enabled)
                    {
                        Put(screen.Number(() => view.PerformClick()) + " " + (shown ?? Name(view)));
                    }
                    else
                    {
                        Put(shown);
                    }
                    return;
                case AbsListView list:
                    RenderList(screen, list, Put);
                    return;
                case VideoView video:
                    Put((view.HasOnClickListeners ? screen.Number(() => view.PerformClick()) + " " : "") + "plays: " + video.VideoUri);
                    return;
                case Android.Webkit.WebView web:
                    Put("shows: " + web.Url);
                    return;
                case Android.Widget.ProgressBar _:
                    // A loader on screen: the page is still loading.
                    loading = true;
                    return;
                case AndroidX.SwipeRefreshLayout.Widget.SwipeRefreshLayout swipe:
                    screen.Refreshable(swipe.PerformRefresh);
                    break;
            }
            if (view.HasOnClickListeners && view.Enabled)
            {
                var parts = new List<string>();
                WalkChildren(screen, view, parts);
                var number = screen.Number(() => view.PerformClick());
                Put(number + " " + (parts.Count > 0 ? string.Join(" · ", parts) : Name(view)));
                return;
            }
            WalkChildren(screen, view, row);
        }

        static void WalkChildren(Screen screen, AView view, List<string> row)
        {
            if (view is ViewGroup group)
            {
                for (var i = 0; i < group.ChildCount; i++)
                {
                    Walk(screen, group.GetChildAt(i), row);
                }
            }
        }

        /// <summary>Each row of the list on a line; the rows are made again when the adapter changes.</summary>
        static void RenderList(Screen screen, AbsListView list, Action<string> put)
        {
            var adapter = list.Adapter;
            if (adapter == null)
            {
                return;
            }
            var kept = rows.GetValue(list, _ => new Rows());
            if (kept.Adapter != adapter)
            {
                kept.Adapter = adapter;
                kept.Stale = true;
                if (adapter is BaseAdapter observed)
                {
                    observed.DataSetChanged += (s, e) => kept.Stale = true;
                }
            }
            if (kept.Stale || kept.Views.Count != adapter.Count)
            {
                kept.Stale = false;
                kept.Views = new List<AView>();
                for (var i = 0; i < adapter.Count; i++)
                {
                    kept.Views.Add(adapter.GetView(i, null, list));
                }
            }
            for (var i = 0; i < kept.Views.Count; i++)
            {
                var parts = new List<string>();
                var rowView = kept.Views[i];
                Walk(screen, rowView, parts);
                if (rowView == null || rowView.Visibility != ViewStates.Visible)
                {
                    continue;
                }
                var position = i;
                if (list.HasItemClick)
                {
                    parts.Insert(0, screen.Number(() => list.PerformItemClick(rowView, position, position)));
                }
                if (parts.Count > 0)
                {
                    put(string.Join(" · ", parts).Replace("] · ", "] "));
                }
            }
        }

        static string Disabled(AView view)
        {
            return view.Enabled ? "" : " (disabled)";
        }

        static string Name(AView view)
        {
            if (!string.IsNullOrEmpty(view.ContentDescription))
            {
                return "(" + view.ContentDescription + ")";
            }
            return idNames != null && idNames.TryGetValue(view.Id, out var name) ? "(" + name + ")" : "(" + view.GetType().Name + ")";
        }
    }
}
