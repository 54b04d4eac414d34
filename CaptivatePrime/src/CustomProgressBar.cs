/*
 * A ProgressBar subclass that adds no members or behaviour of its own.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
    public class CustomProgressBar : ProgressBar
    {
        public CustomProgressBar()
        {
        }
    }
}
