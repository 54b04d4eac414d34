/*
 * Stand-in for the OxyPlot.Xamarin.Forms package: ToOxyColor, which turns a Xamarin.Forms
 * colour into an OxyColor. Color.Default (no colour chosen) becomes OxyColors.Automatic.
 */
using System;
using FormsColor = Xamarin.Forms.Color;

namespace OxyPlot.Xamarin.Forms
{
    public static class ColorExtensions
    {
        public static OxyColor ToOxyColor(this FormsColor color)
        {
            if (color.IsDefault)
            {
                return OxyColors.Automatic;
            }
            return OxyColor.FromArgb(ToByte(color.A), ToByte(color.R), ToByte(color.G), ToByte(color.B));
        }

        static byte ToByte(double part)
        {
            return (byte)Math.Round(Math.Clamp(part, 0, 1) * 255);
        }
    }
}
