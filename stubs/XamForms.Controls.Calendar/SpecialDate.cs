/*
 * Stand-in for the XamForms.Controls.Calendar package: SpecialDate, a day that the calendar
 * draws in its own colours, border, pattern or image.
 */
using System;
using Xamarin.Forms;

namespace XamForms.Controls
{
    public class SpecialDate
    {
        public SpecialDate(DateTime date)
        {
            Date = date;
        }

        public DateTime Date { get; set; }

        public Color BackgroundColor { get; set; }

        public Color BorderColor { get; set; }

        public int BorderWidth { get; set; }

        public bool Selectable { get; set; }

        public Color TextColor { get; set; }

        public BackgroundPattern BackgroundPattern { get; set; }

        public FileImageSource BackgroundImage { get; set; }
    }
}
