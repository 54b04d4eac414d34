/*
 * Small helpers the immersive home page calls: fluent set-up of views built in code (Apply, Invoke,
 * Bind, Assign), fire-and-forget tasks whose failure is logged (SafeFireAndForget, LogException),
 * and the number of items of an untyped items source (GetItemsCount).
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CaptivatePrime
{
    public static class ViewExtensions
    {
        /// <summary>
        /// Runs the action on the view and returns the view, so set-up calls can be chained.
        /// </summary>
        public static T Apply<T>(this T view, Action<T> action) where T : BindableObject
        {
            action(view);
            return view;
        }

        public static T Invoke<T>(this T view, Action<T> action) where T : BindableObject
        {
            return Apply(view, action);
        }

        /// <summary>
        /// Binds the property to the path (of the view's context, or of source when given) and
        /// returns the view.
        /// </summary>
        public static T Bind<T>(this T view, BindableProperty property, string path, IValueConverter converter = null, object converterParameter = null, object source = null) where T : BindableObject
        {
            view.SetBinding(property, new Binding(path, BindingMode.Default, converter, converterParameter, null, source));
            return view;
        }

        /// <summary>
        /// Stores the view in the given variable and returns it.
        /// </summary>
        public static T Assign<T>(this T view, out T variable) where T : BindableObject
        {
            variable = view;
            return view;
        }

        /// <summary>
        /// Lets the task run on without waiting for it; a failure goes to onException.
        /// </summary>
        public static void SafeFireAndForget(this Task task, Action<Exception> onException)
        {
            task.ContinueWith(t => onException(t.Exception.GetBaseException()), TaskContinuationOptions.OnlyOnFaulted);
        }

        public static void LogException(this Exception exception)
        {
            Logger.WriteLine("EXCEPTION", "APP", exception.Message, exception.StackTrace);
        }

        /// <summary>
        /// The number of items; 0 for no items source.
        /// </summary>
        public static int GetItemsCount(this IEnumerable items)
        {
            return items?.Cast<object>().Count() ?? 0;
        }
    }
}
