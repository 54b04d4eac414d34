/*
 * A compiled-XAML FastCell subclass that loads its layout in InitializeCell rather than the
 * constructor.
 */
using CaptivatePrime.Model;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomeFastCell : FastCell
	{
		public HomeFastCell ()
		{
		}

		protected override void InitializeCell()
		{
			InitializeComponent ();
		}

		/// <summary>
		/// The body is empty, so no per-item data is bound, recycled or not.
		/// </summary>
		protected override void SetupCell(bool isRecycled)
		{

		}
	}
}
