using CaptivatePrime.Util;
using ReactiveUI;
using CaptivatePrime.ViewModels;
using Splat;
using CaptivatePrime.Api;
using CaptivatePrime.Views;
using XamForms.Controls;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CP;
using Akavache;
using CaptivatePrime.Model;
using ModernHttpClient;
using System.Net.Http;
using Refit;
using System.Reactive.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CaptivatePrime.Helpers;
using CaptivatePrime.Resources;
using System.Reactive.Concurrency;
using CaptivatePrime.Checks;
using FFImageLoading.Forms;
using CaptivatePrime.Services.Ui;

using DownloadManager.Abstractions;
using Plugin.Connectivity;
using FFImageLoading.Svg.Forms;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomeScreenImmersive : CustomBrandingPage, IViewFor<HomeScreenImmersiveViewModel>
    {
        public HomeScreenImmersive()
        {
            InitializeComponent();
        }
    }
}
