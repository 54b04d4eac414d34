/*
 * Defines a cell type whose layout comes from its compiled XAML, built inside the InitializeCell
 * override.
 */
using FFImageLoading.Forms;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CaptivatePrime.Model;

namespace CaptivatePrime
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SimpleFastCell : FastCell
	{

		protected override void InitializeCell()
		{
			// Builds the child views declared in the XAML; without this call the cell has no
			// content.
			InitializeComponent();
		}

        protected override void SetupCell(bool isRecycled)
        {
           
        }
	}
}
