/*
 * The page of AccountListViewModel: the accounts found for the user's e-mail address. When its
 * view model is disabled because the user has signed in through the browser, the page stops
 * taking input and goes to the home screen.
 */
using System;
using System.Reactive.Linq;

using ReactiveUI;
using Xamarin.Forms;

using CaptivatePrime.ViewModels;

namespace CaptivatePrime
{
    public partial class AccountList : ContentPage, IViewFor<AccountListViewModel>
    {
        public static readonly BindableProperty ViewModelProperty =
            BindableProperty.Create(nameof(ViewModel), typeof(AccountListViewModel), typeof(AccountList), null, BindingMode.OneWay);

        public AccountList()
        {
            InitializeComponent();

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

        public AccountListViewModel ViewModel
        {
            get { return (AccountListViewModel)GetValue(ViewModelProperty); }
            set
            {
                SetValue(ViewModelProperty, value);
                BindingContext = ViewModel;
            }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (AccountListViewModel)value; }
        }
    }
}
