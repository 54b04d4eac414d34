/*
 * A StackLayout that holds start and end colours and a direction as plain properties; it draws
 * nothing itself.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
    public class CustomGradientView : StackLayout
    {

                public Xamarin.Forms.Color StartColor { get; set; }
                public Xamarin.Forms.Color EndColor { get; set; }
        public StackOrientation Direction { get; set; }
    }
}
