/*
 * The page of NotesPageViewModel: the notes of a learning object, fetched again each time the page
 * appears (a note taken in the player shows on return); a failed fetch shows the connection alert.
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
    public partial class NotesPage : ContentPage, IViewFor<NotesPageViewModel>
    {
        public static readonly BindableProperty ViewModelProperty =
            BindableProperty.Create(nameof(ViewModel), typeof(NotesPageViewModel), typeof(NotesPage), null, BindingMode.OneWay);

        public NotesPage()
        {
            InitializeComponent();
            this.WhenAnyValue(x => x.ViewModel.ErrorHandling).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe(e =>
            {
                ViewModel.ErrorHandling = false;
                DisplayAlert(Strings.NoInternetConnection, Strings.InternetTryAgain, Strings.Ok);
            });
        }

        public NotesPageViewModel ViewModel
        {
            get { return (NotesPageViewModel)GetValue(ViewModelProperty); }
            set
            {
                SetValue(ViewModelProperty, value);
                BindingContext = ViewModel;
            }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (NotesPageViewModel)value; }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ViewModel?.Refresh();
        }
    }
}
