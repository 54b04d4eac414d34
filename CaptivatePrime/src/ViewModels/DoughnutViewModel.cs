/*
 * Builds an OxyPlot doughnut chart from three fixed slices in the constructor and exposes it
 * through model.
 */
using OxyPlot;
using OxyPlot.Series;

namespace CaptivatePrime.ViewModels
{
    public class DoughnutViewModel : BaseViewModel
    {
        public PlotModel model { get; set; }
        public DoughnutViewModel()
        {
            model = new PlotModel();
            // InnerDiameter 0.64 hollows the pie into a ring, and AngleSpan 360 closes the full
            // circle.
            PieSeries series = new PieSeries
            {
                StrokeThickness = 2.0,
                AngleSpan = 360,
                InnerDiameter = 0.64
            };
            // Each slice's angle is its share of the total: 4157 of 6116 is about 68%.
            series.Slices.Add(new PieSlice("Safe Deadline", 4157) { Fill = OxyColor.Parse("#54BD54") });
            series.Slices.Add(new PieSlice("Overdue", 929) { Fill = OxyColor.Parse("#FA5555") });
            series.Slices.Add(new PieSlice("Nearing Deadline", 1030) { Fill = OxyColor.Parse("#F9D171") });

            // Empty label formats and zero tick lengths hide slice labels and their leader lines,
            // so only the coloured ring is drawn.
            series.InsideLabelFormat = "";
            series.OutsideLabelFormat = "";
            series.TickHorizontalLength = 0.0;
            series.TickRadialLength = 0.0;

            model.Series.Add(series);

        }

    }
}
