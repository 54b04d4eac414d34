/*
 * Stand-in for the OxyPlot.Xamarin.Forms.Platform.Android package: PlotViewRenderer.Init,
 * which registers this renderer for PlotView with Xamarin.Forms, as the package's
 * ExportRenderer line would.
 */
using Xamarin.Forms.Internals;

namespace OxyPlot.Xamarin.Forms.Platform.Android
{
    public class PlotViewRenderer
    {
        public static void Init()
        {
            Registrar.Registered.Register(typeof(PlotView), typeof(PlotViewRenderer));
        }
    }
}
