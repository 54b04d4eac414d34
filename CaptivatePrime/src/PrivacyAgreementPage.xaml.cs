/*
 * Shows a switch for the analytics permission, which is read from and saved through the platform
 * services. The switch starts at the stored value, and later changes are written back through
 * Handle_PropertyChanged.
 */
using System;
using CaptivatePrime.Services;
using CaptivatePrime.ViewModels;
using ReactiveUI;
using Splat;
using Xamarin.Forms;

namespace CaptivatePrime
{
    public partial class PrivacyAgreementPage : ContentPage, IViewFor<PrivacyAgreementPageViewModel>
    {
        public static readonly BindableProperty ViewModelProperty =
          BindableProperty.Create(nameof(ViewModel), typeof(PrivacyAgreementPageViewModel), typeof(PrivacyAgreementPage), null, BindingMode.OneWay);

        private IPlatformServices platformServices;
        private Boolean canUpdatePermissions;

        public PrivacyAgreementPage()
        {
            platformServices = DependencyService.Get<IPlatformServices>();
            // Kept false until the stored value is applied, so setting IsToggled below does not
            // write that value straight back.
            canUpdatePermissions = false;
            InitializeComponent();
            this.AnalyticsSwitch.IsToggled = platformServices.checkAnalyticsPermission();
            canUpdatePermissions = true;
        }

        public PrivacyAgreementPageViewModel ViewModel
        {
            get { return (PrivacyAgreementPageViewModel)GetValue(ViewModelProperty); }
            set
            {
                SetValue(ViewModelProperty, value);
                BindingContext = this.ViewModel;
            }
        }

        object IViewFor.ViewModel
        {
            get { return this.ViewModel; }
            set { this.ViewModel = (PrivacyAgreementPageViewModel)value; }
        }

        /// <summary>
        /// Runs on every property change of the switch, not only IsToggled, and saves the switch's
        /// current state each time.
        /// </summary>
        void Handle_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if(this.canUpdatePermissions) { 
                platformServices.setAnalyticsPermsission((sender as Switch).IsToggled);
            }
        }
    }
}
