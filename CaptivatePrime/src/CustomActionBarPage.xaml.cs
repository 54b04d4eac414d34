/*
 * Content page whose XAML-defined logo image and title label are exposed through settable
 * properties so other code can change them.
 */
using FFImageLoading.Forms;

using Xamarin.Forms;

namespace CaptivatePrime
{
	public partial class CustomActionBarPage : ContentPage
	{
		private CachedImage _logoImage;
		public CachedImage LogoImage { get { return _logoImage; } set { _logoImage = value; } }

		private Label _logoTitle;
		public Label LogoTitle { get { return _logoTitle; } set { _logoTitle = value; } }

		public CustomActionBarPage()
		{
			InitializeComponent ();

			// Must come after InitializeComponent, which fills the named XAML elements.
			LogoImage = this.logo_image;
			LogoTitle = this.logo_title;
		}
	}
}
