/*
 * Shows a password view behind a loading spinner and passes back presses between that view and the
 * view model. The constructor adds the spinner and hides the view. While the page is shown, a
 * "StopLoadingActivity" message removes the spinner and reveals the view. When the view model sets
 * HandleBackButtonFromWebview to true, the view gets the back press first and the view model gets
 * it otherwise.
 */
using System;
using System.Collections.Generic;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Services;
using ReactiveUI;
using Splat;
using Xamarin.Forms;
using System.Reactive.Linq;
using System.Reactive;
using System.Linq;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;

namespace CaptivatePrime
{
    public partial class PasswordPage : ContentPage, IViewFor<PasswordPageViewModel>
    {
        /// <summary>
        /// Backing store for ViewModel; setting it through the property also updates
        /// BindingContext.
        /// </summary>
        public static readonly BindableProperty ViewModelProperty =
          BindableProperty.Create(nameof(ViewModel), typeof(PasswordPageViewModel), typeof(PasswordPage), null, BindingMode.OneWay);

        ActivityIndicator Loading;

        public PasswordPage()
        {
            InitializeComponent();
            this.BindCommand(ViewModel, vm => vm.BackButton, v => v.backButton);
            // Must run after InitializeComponent, since it uses parent and passwordView built from
            // the XAML.
            showLoadingActivity();

            // Where drops false values, so the reset at the end of this handler does not trigger
            // it again.
            this.WhenAnyValue(x => x.ViewModel.HandleBackButtonFromWebview)
                     .Where(e => e )
                     .Subscribe(e =>
                     {
                         // A false result means the view did not take the back press, so the view
                         // model handles it.
                         if (!passwordView.handleBackPress())
                         {
                             this.ViewModel.HandleBackButtonFromViewModel();
                         }
                         // Resets the flag so the next back press sets it to true again and raises
                         // a fresh change.
                         this.ViewModel.HandleBackButtonFromWebview = false;
                     });
        }

        public PasswordPageViewModel ViewModel
        {
            get { return (PasswordPageViewModel)GetValue(ViewModelProperty); }
            set
            {
                SetValue(ViewModelProperty, value);
                BindingContext = this.ViewModel;
            }
        }

        object IViewFor.ViewModel
        {
            get { return this.ViewModel; }
            set { this.ViewModel = (PasswordPageViewModel)value; }
        }

        private void showLoadingActivity()
        {
            Loading = new ActivityIndicator
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                IsRunning = true,
            };
            parent.Children.Add(Loading, 0, 1);

            Loading.IsRunning = true;
            this.passwordView.IsVisible = false;
        }

        private void unsubscribeMessages()
        {
            MessagingCenter.Unsubscribe<String>(this, "StopLoadingActivity");
        }

        protected override void OnAppearing()
        {
            // Subscribed here and removed in OnDisappearing, so only messages sent while the page
            // is shown take effect.
            MessagingCenter.Subscribe<String>(this, "StopLoadingActivity", (sender) =>
            {
                // The IsRunning check stops a repeated message from trying to remove the spinner a
                // second time.
                if(Loading.IsRunning) parent.Children.Remove(Loading);
                Loading.IsRunning = false;
                this.passwordView.IsVisible = true;
            });
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            unsubscribeMessages();
            base.OnDisappearing();
        }
    }
}
