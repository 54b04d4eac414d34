/*
 * A page that the Android head draws itself: when 002 exports a page renderer for the page's own
 * type ([assembly: ExportRenderer(typeof(Page), typeof(Renderer))]), the phone makes that renderer
 * once per page as the page is pushed (with the app's activity as its context), gives it the page
 * (OnElementChanged) and shows the Android views it built instead of the page's Xamarin.Forms
 * views: texts, entries and search views to type into, views with click listeners to tap, and a
 * list's rows as its adapter makes them (a row is tapped as a whole when the list takes item
 * clicks); a loader shown keeps the screen busy.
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
        static Dictionary<Type, Type> exported;
        static Dictionary<int, string> idNames;
        static bool loading;

        sealed class Rows
        {
            public IListAdapter Adapter;
            public bool Stale = true;
            public List<AView> Views = new List<AView>();
        }

        /// <summary>Shows the page through its renderer's views; false when no renderer of 002 draws it.</summary>
        public static bool Render(Screen screen, Page page, ref bool busy)
        {
            var renderer = Renderer(page);
            if (renderer == null)
            {
                return false;
            }
            loading = false;
            Walk(screen, renderer.View, null);
            busy |= loading;
            return true;
        }

        /// <summary>Makes each page's renderer as the page is pushed, as Android does, so it hears the page's first events.</summary>
        public static void Watch(Xamarin.Forms.Application app)
        {
            app.DescendantAdded += (s, e) => Renderer(e.Element as Page);
            app.ModalPushed += (s, e) => Renderer(e.Modal);
        }

        /// <summary>The page's renderer, made (with the app's activity) and given the page once; null when 002 exports none.</summary>
        static IVisualElementRenderer Renderer(Page page)
        {
            if (page == null || !Exported().TryGetValue(page.GetType(), out var type))
            {
                return null;
            }
            if (!renderers.TryGetValue(page, out var renderer))
            {
                renderer = (IVisualElementRenderer)Activator.CreateInstance(type, Forms.Context);
                renderers.Add(page, renderer);
                renderer.SetElement(page);
            }
            return renderer;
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
                    Put(screen.Number(() => edit.RequestFocus(), value => edit.Text = value) + " entry "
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
                case Android.Widget.ProgressBar _:
                    // A loader on screen: the page is still loading.
                    loading = true;
                    return;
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
