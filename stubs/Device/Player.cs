/*
 * What the player's script does on the phone (`player METHOD ARGS`): it calls a method of the
 * bridge (the script interface "vueJSBridge") that the current page's web view holds, as the
 * script in the web view does, on a thread of the web view's own. The arguments are split at
 * spaces, the last one taking the rest of the line; what the method answers is noted below the
 * page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.Webkit;
using Xamarin.Forms;
using WebView = Xamarin.Forms.WebView;

namespace Device
{
    public sealed partial class Phone
    {
        /// <summary>Calls the player's bridge method with the arguments (one line); its answer, or null.</summary>
        public string Player(string method, string arguments = "")
        {
            object bridge = null;
            Do(() =>
            {
                var view = WebViews(screen.Chain(true).LastOrDefault()).FirstOrDefault(v => v.IsVisible);
                var native = view == null ? null : Browser.Native(view);
                if (native == null || !native.JavascriptInterfaces.TryGetValue("vueJSBridge", out var found))
                {
                    throw new InvalidOperationException("No web view on this page holds the player's bridge.");
                }
                bridge = found;
            }, false);
            var call = bridge.GetType().GetMethods().FirstOrDefault(m => m.Name == method && m.GetCustomAttribute<JavascriptInterfaceAttribute>() != null)
                ?? throw new InvalidOperationException("The player's bridge has no method " + method + ".");
            var parameters = call.GetParameters();
            var given = parameters.Length == 0 ? new string[0] : (arguments ?? "").Split(' ', parameters.Length, StringSplitOptions.RemoveEmptyEntries);
            if (given.Length != parameters.Length)
            {
                throw new ArgumentException(method + " takes " + string.Join(" ", parameters.Select(p => p.Name.ToUpperInvariant())) + ".");
            }
            var values = parameters.Select((p, i) => Convert.ChangeType(given[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            object answer;
            try
            {
                answer = Task.Run(() => call.Invoke(bridge, values)).GetAwaiter().GetResult();
            }
            catch (TargetInvocationException e)
            {
                platform.Report(e.InnerException);
                answer = null;
            }
            WaitStable(3000);
            var shown = answer?.ToString();
            Note("player: " + method + (call.ReturnType == typeof(void) ? "" : " → " + (string.IsNullOrEmpty(shown) ? "(empty)" : shown)));
            return shown;
        }

        static IEnumerable<WebView> WebViews(Element element)
        {
            if (element is WebView view)
            {
                yield return view;
            }
            foreach (var child in element == null ? Enumerable.Empty<Element>() : ((IElementController)element).LogicalChildren)
            {
                foreach (var inner in WebViews(child))
                {
                    yield return inner;
                }
            }
        }
    }
}
