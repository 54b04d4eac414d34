/*
 * A Xamarin.Forms page bound to a QRScannedPageViewModel through ReactiveUI. When a non-null view
 * model is assigned, it runs the view model's GetModules command. When the view model sets
 * ErrorHandling to true, it clears the flag and shows a no-internet alert on the main thread. The
 * back button runs GoToCourseButton instead, and a shared Helper flag records whether the page is
 * on screen.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ReactiveUI;
using CaptivatePrime.Views;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Utils;
using System.Reactive.Linq;
using System.Reactive;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QRScannedPage : CustomContentPage, IViewFor<QRScannedPageViewModel>
    {
        public QRScannedPage()
        {
            InitializeComponent();
            this.WhenAnyValue(e => e.ViewModel.ErrorHandling)
                .Where(e => e == true)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(e =>
                {
                    // Resetting the flag before the alert lets a later true value raise the alert
                    // again; the Where filter ignores this false.
                    ViewModel.ErrorHandling = false;
                    DisplayAlert(CaptivatePrime.Resources.Strings.NoInternetConnection, CaptivatePrime.Resources.Strings.InternetTryAgain, CaptivatePrime.Resources.Strings.Ok);
                });

            this.WhenAnyValue(e => e.ViewModel)
                .Where(e => e != null)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x =>
                {
                    Observable.Return(Unit.Default).InvokeCommand(ViewModel.GetModules);
                });
        }

        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(nameof(ViewModel), typeof(QRScannedPageViewModel), typeof(QRScannedPage), null, BindingMode.TwoWay);

        public QRScannedPageViewModel ViewModel
        {
            get { return (QRScannedPageViewModel)this.GetValue(ViewModelProperty); }
            set
            {
                this.SetValue(ViewModelProperty, value);
                // Pointing BindingContext at the new view model lets the page's XAML bindings
                // resolve against it.
                BindingContext = ViewModel;
            }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            // A value of any other type makes this cast throw.
            set { ViewModel = (QRScannedPageViewModel)value; }
        }

        protected override bool OnBackButtonPressed()
        {
            Observable.Return(Unit.Default).InvokeCommand(ViewModel.GoToCourseButton);
            // Returning true cancels the default back navigation, so the command handles it.
            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            Helper.Instance.QRScannedPageIsActive = true;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Helper.Instance.QRScannedPageIsActive = false;
        }
    }
}
