/*
 * Stand-in for the OxyPlot.Xamarin.Forms package: ViewResolvingPlotModel, the PlotModel that
 * the package hands to its views. The app uses it as a plain PlotModel.
 */
namespace OxyPlot.Xamarin.Forms
{
    public class ViewResolvingPlotModel : PlotModel
    {
    }
}
