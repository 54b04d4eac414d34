using System.Reactive.Disposables;
using System.Reactive.Linq;
using CaptivatePrime.ViewModels;
using Plugin.Connectivity;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LearnerPage : CustomBrandingPage, IViewFor<LearnerPageViewModel>
    {
        /// <summary>
        /// Page for the learner home view; every binding is set up on activation so it is torn down
        /// with the activation's disposables.
        /// </summary>
        public LearnerPage()
        {
            InitializeComponent();

            this.WhenActivated(
                disposable =>
                {
                    // Search opens as soon as the page activates, before any bindings exist, when
                    // the view model requests it.
                    if (ViewModel.LaunchSearch == true)
                        LaunchSearch.Invoke();

                    Logger.PageChanged("learnerPage");
                    // The small refresh view is bound only on platforms other than UWP; on UWP
                    // only the collection view's refresh binding applies.
                    if (Device.RuntimePlatform != "UWP")
                    {
                        this.BindCommand(ViewModel, vm => vm.RefreshCommand, v => v.RefreshView.RefreshCommandSmall);
                        this.OneWayBind(ViewModel, vm => vm.IsRefreshing, v => v.RefreshView.IsRefreshingSmall)
                            .DisposeWith(disposable);
                    }

                    // Both the list and the small refresh view share RefreshCommand and
                    // IsRefreshing, so they always show the same refresh state.
                    this.BindCommand(ViewModel, vm => vm.FetchMoreJobAids, v => v.jobAidCollectionView);
                    this.OneWayBind(ViewModel, vm => vm.ListViewVisible, v => v.jobAidCollectionView.IsVisible)
                        .DisposeWith(disposable);
                   
                    this.OneWayBind(ViewModel, vm => vm.TileColCount,
                        v => v.jobAidCollectionView.Columns);
                    this.OneWayBind(ViewModel, vm => vm.JobAidItemSource,
                        v => v.jobAidCollectionView.ItemsSource);
                    this.BindCommand(ViewModel, vm => vm.RefreshCommand, v => v.jobAidCollectionView.RefreshCommandJobAidList);
                    this.OneWayBind(ViewModel, vm => vm.IsRefreshing, v => v.jobAidCollectionView.IsRefreshingJobAidList)
                                .DisposeWith(disposable);
                    this.BindCommand(ViewModel, vm => vm.ItemTappedCommand, v => v.jobAidCollectionView.ItemTap);
                    this.BindCommand(ViewModel, vm => vm.FetchMoreJobAidTiles, v => v.jobAidCollectionView.ItemAppear);
                });
        }
    }
}
