/*
 * The signed-out start page. App shows it with its own view model; navigation (after sign-out)
 * hands one in. When its view model is disabled because the user has signed in through the
 * browser, the page stops taking input and goes to the home screen.
 */
using System;
using System.Reactive.Linq;

using ReactiveUI;
using Xamarin.Forms;

using CaptivatePrime.ViewModels;

namespace CaptivatePrime
{
    public partial class FirstPage : ContentPage, IViewFor<FirstPageViewModel>
    {
        public static readonly BindableProperty ViewModelProperty =
            BindableProperty.Create(nameof(ViewModel), typeof(FirstPageViewModel), typeof(FirstPage), null, BindingMode.OneWay);

        public FirstPage()
        {
            InitializeComponent();
            ViewModel = new FirstPageViewModel();

            this.WhenAnyValue(x => x.ViewModel.DisableView)
                .Subscribe(disabled =>
                {
                    content.IsEnabled = !disabled;
                    if (disabled)
                    {
                        FirstPageViewModel.OpenHome();
                    }
                });
        }

        public FirstPageViewModel ViewModel
        {
            get { return (FirstPageViewModel)GetValue(ViewModelProperty); }
            set
            {
                SetValue(ViewModelProperty, value);
                BindingContext = ViewModel;
            }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (FirstPageViewModel)value; }
        }
    }
}
