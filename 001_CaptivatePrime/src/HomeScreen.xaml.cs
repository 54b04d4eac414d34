using ReactiveUI;
using CaptivatePrime.ViewModels;
using Xamarin.Forms;

namespace CaptivatePrime
{
	public partial class HomeScreen : CustomBrandingPage, IViewFor<HomeScreenViewModel>
	{
		public static readonly BindableProperty ViewModelProperty = BindableProperty.Create("ViewModel", typeof(HomeScreenViewModel), typeof(HomeScreen), null, BindingMode.OneWay);
	}
}
