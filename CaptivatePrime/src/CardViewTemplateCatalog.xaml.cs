/*
 * Code-behind for a XAML ContentView; building one only loads its markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
	public partial class CardViewTemplateCatalog : ContentView
	{
		public CardViewTemplateCatalog ()
		{
			InitializeComponent ();
		}
	}
}
