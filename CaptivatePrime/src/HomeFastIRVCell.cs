/*
 * A FastCell-based list cell that loads its compiled XAML layout on initialization and does no
 * extra work on setup.
 */
using System.Diagnostics.CodeAnalysis;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using CaptivatePrime.Views;
using CaptivatePrime.Helpers;
using FFImageLoading.Forms;
using FFImageLoading.Transformations;
using FFImageLoading.Work;
using Microsoft.AppCenter.Crashes;
using CaptivatePrime.Model;
using Microsoft.AppCenter.Analytics;
using System.Reactive;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomeFastIRVCell : FastCell
    {

        protected override void InitializeCell()
        {
            // Builds the view tree from the compiled XAML; named elements exist only after this
            // call.
            InitializeComponent();
        }

        /// <summary>
        /// Empty, so isRecycled is ignored.
        /// </summary>
        protected override void SetupCell(bool isRecycled)
        {
        }
    }
}
