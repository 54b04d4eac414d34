/*
 * Stand-in for the XamForms.Controls.Calendar package: BackgroundPattern, the coloured blocks
 * that fill a special date's cell (in the given number of columns), and Pattern, one block sized
 * as a fraction of the cell.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace XamForms.Controls
{
    public class BackgroundPattern
    {
        public BackgroundPattern(int columns)
        {
            Columns = columns;
        }

        public int Columns { get; set; }

        public List<Pattern> Pattern { get; set; }
    }

    public class Pattern
    {
        public float WidthPercent { get; set; }

        public float HightPercent { get; set; }

        public Color Color { get; set; }
    }
}
