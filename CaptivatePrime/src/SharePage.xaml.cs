/*
 * Turns two boolean flags on the bound view model into one-shot page events. When either flag
 * becomes true, the page sets it back to false on the main thread and raises the matching event.
 * The view model is stored in a bindable property and copied into BindingContext. The IViewFor
 * implementation exposes the same model to ReactiveUI.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using CaptivatePrime.Helpers;
using CaptivatePrime.ViewModels;

namespace CaptivatePrime
{
	[XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class SharePage : ContentPage, IViewFor<SharePageViewModel>
    {
        public event EventHandler ShowSearchResult;
        public event EventHandler UpdateSelectedBoard;

        public SharePage()
        {
            InitializeComponent();

            // Where drops false values, including the reset written below, so each true raises the
            // event once; a handler must be attached before the flag turns true, because the event
            // is invoked directly.
            this.WhenAnyValue(e => e.ViewModel.ShowSearchResult).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe((busy) =>
            {
                // Resetting first lets a later true register as a new change, since WhenAnyValue
                // only emits when a value changes.
                this.ViewModel.ShowSearchResult = false;
                this.ShowSearchResult(this, EventArgs.Empty);
            }
            );

            this.WhenAnyValue(e => e.ViewModel.UpdateSelectedBoard).Where(e => e).ObserveOn(RxApp.MainThreadScheduler).Subscribe((busy) =>
            {
                this.ViewModel.UpdateSelectedBoard = false;
                this.UpdateSelectedBoard(this, EventArgs.Empty);
            }
            );
        }

        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(nameof(ViewModel), typeof(SharePageViewModel), typeof(SharePage));

        public SharePageViewModel ViewModel
        {

            get { return (SharePageViewModel)GetValue(ViewModelProperty); }
            set
            {
                SetValue(ViewModelProperty, value);
                // Reading back through the getter keeps the XAML bindings on the same instance
                // that the property holds.
                BindingContext = ViewModel;
            }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (SharePageViewModel)value; }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

    }
}
