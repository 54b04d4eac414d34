/*
 * Shows or hides the page's loading image and player from the view model's IsLoading flag, and
 * adjusts orientation, status bar and layout resizing while the page is on screen. The constructor
 * picks the starting indicator state, then subscribes to IsLoading: on iOS inside WhenActivated,
 * so the subscriptions end when the page deactivates, and elsewhere once for the page's lifetime.
 * OnAppearing and OnDisappearing make opposite calls on the same services.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using ReactiveUI;
using Xamarin.Forms.Xaml;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Services;
using CaptivatePrime.Utils;
using CaptivatePrime.Views;
using System.Net.Http.Headers;
using System.Linq;

namespace CaptivatePrime
{
    public partial class WebViewPage : ContentPage, IViewFor<WebViewPageViewModel>
    {
        /// <summary>
        /// Backing store for ViewModel, with a two-way default binding mode and a null default
        /// value.
        /// </summary>
        public static readonly BindableProperty ViewModelProperty =
            BindableProperty.Create("ViewModel", typeof(WebViewPageViewModel), typeof(WebViewPage), null, BindingMode.TwoWay);
        public WebViewPage()
        {
            On<iOS>().SetUseSafeArea(true);
            InitializeComponent();

            var noNetwork = !DependencyService.Get<IPlatformServices>().CheckNetworkConnection();

            if (Device.RuntimePlatform == Device.iOS)
            {
                // On iOS the indicators start hidden when there is no network or Helper reports
                // IsLODownloaded. Other platforms always start with them visible.
                if (noNetwork || Helper.Instance.IsLODownloaded)
                {
                    LoadingPlayer.IsVisible = false;
                    LoadingImage.IsVisible = false;
                }
                else
                {
                    LoadingPlayer.IsVisible = true;
                    LoadingImage.IsVisible = true;
                }
            }
            else
            {
                LoadingPlayer.IsVisible = true;
                LoadingImage.IsVisible = true;
            }

            WebViewPageInit();
        }

        public void WebViewPageInit()
        {
            if (Device.RuntimePlatform == Device.iOS)
            {
                // Bindings made here are disposed when the page deactivates and made again on each
                // activation.
                this.WhenActivated(disposable =>
                {
                    DoBindings(disposable);
                });
            }
            else
            {
                // With no CompositeDisposable these subscriptions are never disposed, so they last
                // as long as the page.
                DoBindings();
            }
        }

        void DoBindings(CompositeDisposable disposable = null)
        {
            // IsLoading is split into two filtered streams: true shows both indicators and false
            // hides them. Updates move to the main thread because they change UI elements.
            var s1 = this.WhenAnyValue(x => x.ViewModel.IsLoading).Where(e => e == true).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
            {
                LoadingImage.IsVisible = true;
                LoadingPlayer.IsVisible = true;
            });

            var s2 = this.WhenAnyValue(x => x.ViewModel.IsLoading).Where(e => e == false).ObserveOn(RxApp.MainThreadScheduler).Subscribe(busy =>
            {
                LoadingImage.IsVisible = false;
                LoadingPlayer.IsVisible = false;
            });
            if (disposable == null)
            {
                return;
            }
            s1.DisposeWith(disposable);
            s2.DisposeWith(disposable);
        }

        public WebViewPageViewModel ViewModel
        {
            get { return (WebViewPageViewModel)GetValue(ViewModelProperty); }
            // BindingContext follows each new view model, so the XAML bindings see it.
            set { SetValue(ViewModelProperty, value); BindingContext = ViewModel; }
        }

        object IViewFor.ViewModel { get { return ViewModel; } set { ViewModel = (WebViewPageViewModel)value; } }

        protected override bool OnBackButtonPressed()
        {
            // Sends "RefreshData" with an empty-string sender, then clears cookies before normal
            // back navigation.
            MessagingCenter.Send("", "RefreshData");
            DependencyService.Get<IPlatformServices>().removeCookies();
            return base.OnBackButtonPressed();
        }

        protected override void OnAppearing()
        {
			base.OnAppearing();

            DependencyService.Get<IOrientationHandler>().ResetOrientation();
            var Services = DependencyService.Get<IPlatformServices>();
            Services.HideStatusBar();
            Services.EnableLayoutResizing(true);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Forces portrait, shows the status bar and turns layout resizing off.
            DependencyService.Get<IOrientationHandler>().ForcePortrait();
            var Services = DependencyService.Get<IPlatformServices>();
            Services.ShowStatusBar();
            Services.EnableLayoutResizing(false);
        }
        
    }
}
