/*
 * Builds a page that shows its Loading element running from construction.
 */
using Xamarin.Forms;
using ReactiveUI;


namespace CaptivatePrime
{
	public partial class LoadingPage :CustomBrandingPage
	{
		public LoadingPage()
		{
			InitializeComponent ();
            // Loading comes from the XAML, so it is only set after InitializeComponent.
            Loading.IsVisible = true;
            Loading.IsRunning = true;
        }
    }
}
