/*
 * Stand-in for the OxyPlot.Xamarin.Forms package: SectionEventArgs, the arguments of a
 * selected chart section, carrying the point that was touched.
 */
using System;
using Xamarin.Forms;

namespace OxyPlot
{
    public class SectionEventArgs : EventArgs
    {
        public SectionEventArgs(Point currentPosition)
        {
            CurrentPosition = currentPosition;
        }

        public Point CurrentPosition { get; }
    }
}
