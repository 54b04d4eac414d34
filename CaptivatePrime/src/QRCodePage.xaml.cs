/*
 * Shows alerts when the view model raises error or permission flags, and reloads its data each
 * time the page appears. Each flag is cleared as soon as it is seen, so a later true value
 * triggers a new alert. A confirmed permission alert opens the app settings through the platform
 * service.
 */
using System;
using System.Reactive.Linq;
using CaptivatePrime.ViewModels;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace CaptivatePrime
{
    
    
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QRCodePage : CustomContentPage, IViewFor<QRCodePageViewModel>
    {
        /// <summary>
        /// Two-way bindable backing store for ViewModel, with no default.
        /// </summary>
        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create("ViewModel", typeof(QRCodePageViewModel), typeof(QRCodePage), null, BindingMode.TwoWay, null, null, null, null, null);
        public QRCodePage()
        {
            InitializeComponent();
            this.WhenAnyValue(e => e.ViewModel.ErrorHandling).
				Where(e => e == true).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
			{
				// Cleared before the alert so the view model can raise the flag again.
				ViewModel.ErrorHandling = false;
				DisplayAlert(CaptivatePrime.Resources.Strings.NoInternetConnection, CaptivatePrime.Resources.Strings.InternetTryAgain, CaptivatePrime.Resources.Strings.Ok);
			});

			this.WhenAnyValue(e => e.ViewModel.OpenSettingsPopup).
			Where (e => e == true).ObserveOn(RxApp.MainThreadScheduler).Subscribe(async e =>
			{
				ViewModel.OpenSettingsPopup = false;
				// DisplayAlert returns true only when the OpenAppSettings button is chosen.
				if (await DisplayAlert(CaptivatePrime.Resources.Strings.NoPermissionTitle, CaptivatePrime.Resources.Strings.NoPermissionMessage, CaptivatePrime.Resources.Strings.OpenAppSettings, CaptivatePrime.Resources.Strings.Cancel))
					DependencyService.Get<Services.IPlatformServices>().OpenAppSettings();
			});
        }
        
        public QRCodePageViewModel ViewModel
        {
            get
            {
                return ((QRCodePageViewModel)(GetValue(ViewModelProperty)));
            }
            set
            {
                SetValue(ViewModelProperty, value);
                // Lets the XAML bindings resolve against the assigned view model.
                BindingContext = ViewModel;
            }
        }
        
        object IViewFor.ViewModel
        {
            get
            {
                return ViewModel;
            }
            set
            {
                // A non-null value of another type throws InvalidCastException here.
                ViewModel = ((QRCodePageViewModel)(value));
            }
        }
        
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Expects ViewModel to be assigned before the page appears.
            ViewModel.RefreshPage();
        }
    }
}
