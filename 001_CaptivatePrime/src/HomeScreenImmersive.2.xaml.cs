using System.IO;
using System.Reactive.Linq;
using CaptivatePrime.Connectivity;
using CaptivatePrime.DataBaseServices;
using CaptivatePrime.Helpers;
using CaptivatePrime.Helpers.Navigation;
using CaptivatePrime.Helpers.Services;
using CaptivatePrime.LanguageResources;
using CaptivatePrime.Model;
using CaptivatePrime.ViewModels;
using OxyPlot;
using OxyPlot.Series;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CaptivatePrime.Customs;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.PlatformConfiguration;
using FFImageLoading.Transformations;
using System.Reactive.Disposables;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomeScreenImmersive : CustomBrandingPage, IViewFor<HomeScreenImmersiveViewModel>
    {
        /// <summary>
        /// Private, so the page cannot be built with "new" from outside this class; any instance
        /// has to come from code inside it.
        /// </summary>
        HomeScreenImmersive()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Backs the IViewFor ViewModel property. The default is null, so the page starts with no
        /// view model until one is assigned, and the binding runs one way only.
        /// </summary>
        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(
          nameof(ViewModel),
          typeof(HomeScreenImmersiveViewModel),
          typeof(HomeScreenImmersive),
          null,
          BindingMode.OneWay,
          null, null);
    }
}
