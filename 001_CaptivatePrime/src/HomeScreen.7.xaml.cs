using DLToolkit.Forms.Controls;
using ReactiveUI;
using Xamarin.Forms;
using Akavache;
using CaptivatePrime.Helpers;
using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using CaptivatePrime.ServiceModel;
using CaptivatePrime.SQliteDatabase;
using CaptivatePrime.ViewModels;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using CaptivatePrime.Pages.MyLibrary;
using FFImageLoading.Forms;
using CaptivatePrime.CustomRenderers;
using CaptivatePrime.Pages.Explore;

namespace CaptivatePrime
{
    public partial class HomeScreen : CustomBrandingPage,IViewFor<HomeScreenViewModel>
    {
        DownloadManager downloadManager;

        SQLiteDatabase db;

        public HomeScreen()
        {
            InitializeComponent();

            indicator = indicatorView;

            // Returns null when the stored object is absent or not a DownloadManager, since "as"
            // does not throw; a missing "downloadManager" key throws KeyNotFoundException from the
            // Properties indexer.
            downloadManager = Application.Current.Properties["downloadManager"] as DownloadManager;

            // ViewModel is set before WhenActivated so the bindings have a view model to bind
            // against.
            ViewModel = new HomeScreenViewModel();
            // Bindings are made on each activation and disposed on deactivation, so commands stay
            // attached only while the page is shown.
            this.WhenActivated(disposables =>
            {
                this.BindCommand(this.ViewModel, x => x.GetLearningObjects).DisposeWith(disposables);
                this.BindCommand(this.ViewModel, x => x.OpenCourse, x => x.CourseButton.Command).DisposeWith(disposables);
                this.BindCommand(this.ViewModel, x => x.WhatsNewCommand, x => x.WhatsNewButton.Command).DisposeWith(disposables);
            });
        }
    }
}
