/*
 * A XAML-compiled ResourceDictionary whose code-behind only loads its markup. Unlike
 * GlobalDataTemplates, it builds no templates in code and has no lookup helper, so every entry it
 * holds comes from its XAML.
 */
namespace CaptivatePrime
{
	using Xamarin.Forms;
	using Xamarin.Forms.Xaml;
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ClassicDataTemplates : ResourceDictionary
	{
		public ClassicDataTemplates()
		{
			// Fills the dictionary from the compiled XAML; none of its entries can be looked up
			// until this has run.
			InitializeComponent();
		}
	}
}
