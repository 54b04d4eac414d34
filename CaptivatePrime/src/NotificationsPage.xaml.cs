/*
 * The page of NotificationsPageViewModel (the drawer's notifications row and the learner page's
 * bell): loads the notifications each time it shows, is disabled while a tapped notification
 * opens its page, and tells of a failed load.
 */
using System;
using System.Reactive.Linq;
using CaptivatePrime.Resources;
using CaptivatePrime.ViewModels;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NotificationsPage : CustomContentPage, IViewFor<NotificationsPageViewModel>
    {
        public static readonly BindableProperty ViewModelProperty =
            BindableProperty.Create(nameof(ViewModel), typeof(NotificationsPageViewModel), typeof(NotificationsPage), null, BindingMode.OneWay);

        public NotificationsPage()
        {
            InitializeComponent();
            this.WhenAnyValue(x => x.ViewModel.DisableView).ObserveOn(RxApp.MainThreadScheduler).Subscribe(disabled =>
            {
                IsEnabled = !disabled;
            });
            this.WhenAnyValue(x => x.ViewModel.ErrorHandling).Where(x => x).ObserveOn(RxApp.MainThreadScheduler).Subscribe(_ =>
            {
                ViewModel.ErrorHandling = false;
                DisplayAlert(Strings.NoInternetConnection, Strings.InternetTryAgain, Strings.Ok);
            });
        }

        public NotificationsPageViewModel ViewModel
        {
            get { return (NotificationsPageViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); BindingContext = ViewModel; }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (NotificationsPageViewModel)value; }
        }

        /// <summary>
        /// Coming back from the page a notification opened shows the list again, as it is now.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            ViewModel.DisableView = false;
            notificationList.SelectedItem = null;
            ViewModel.Refresh();
        }
    }
}
