/*
 * The round download-progress indicator that list cells show while a course downloads. Progress
 * is bound to the item's download progress; the platform draws the ring from it.
 */
using Xamarin.Forms;

namespace CaptivatePrime
{
    public class CircularProgressControl : View
    {
        public static readonly BindableProperty ProgressProperty =
            BindableProperty.Create(nameof(Progress), typeof(double), typeof(CircularProgressControl), 0d);

        public double Progress
        {
            get { return (double)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }
    }
}
