using System.Diagnostics.CodeAnalysis;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using CaptivatePrime.Views;
using CaptivatePrime.API;
using CaptivatePrime.Helpers;
using CaptivatePrime.Models.Home;
using CaptivatePrime.MVVM.ViewModels;
using CaptivatePrime.MVVM.Views;
using FFImageLoading.Forms;
using FFImageLoading.Transformations;
using FFImageLoading.Work;
using Microsoft.AppCenter.Crashes;
using CaptivatePrime.Model;
using Microsoft.AppCenter.Analytics;
using CaptivatePrime.DataBase;
using System.Reactive;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomeFastIRVCell : FastCell
    {

        protected override void InitializeCell()
        {
            InitializeComponent();
        }

        protected override void SetupCell(bool isRecycled)
        {
        }
    }
}
