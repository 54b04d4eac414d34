/*
 * Backs a XAML resource dictionary of shared styles, which is built when an instance is
 * constructed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Styles : ResourceDictionary
    {
        public Styles()
        {
            // Fills this dictionary from the paired XAML, including the merged converter
            // resources.
            InitializeComponent();
        }
    }
}
