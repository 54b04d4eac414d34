using CaptivatePrime.Helpers;
using CaptivatePrime.Helpers.CoreHelpers;
using CaptivatePrime.Services.AppSession;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Views;
using FFImageLoading.Forms;
using Refit;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ReactiveUI;
using Microsoft.AppCenter.Crashes;



namespace CaptivatePrime
{
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class HomeScreen : CustomBrandingPage, IViewFor<HomeScreenViewModel>
    {


    }
}
