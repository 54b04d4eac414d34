#pragma warning disable
namespace CaptivatePrime {
	
	[global::Xamarin.Forms.Xaml.XamlFilePathAttribute("Pages/HomeScreenImmersive.xaml")]
	[global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
	public partial class HomeScreenImmersive : CaptivatePrime.CustomBrandingPage, ReactiveUI.IViewFor<CaptivatePrime.ViewModels.HomeScreenImmersiveViewModel>, ReactiveUI.IViewFor, ReactiveUI.IActivatable {
	}
}
