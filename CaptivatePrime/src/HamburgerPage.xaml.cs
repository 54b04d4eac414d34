/*
 * Shows the side menu and reacts to flags and selections raised by its HamburgerViewModel. Setting
 * ViewModel also sets BindingContext, so the XAML list bindings resolve against the same object.
 * The constructor subscribes to three view model values: an error flag shows a no-internet alert,
 * choosing the sign-out menu text asks for confirmation before navigating, and a permission flag
 * offers to open the app settings through a platform service. Each appearance refreshes the view
 * model and, on iOS, renews the shared cancellation token source.
 */
namespace CaptivatePrime
{
    using System;
    using ReactiveUI;
    using System.Reactive.Linq;
    using CaptivatePrime.Services;
    using Xamarin.Forms;
    using CaptivatePrime.ViewModels;
    using Xamarin.Forms.Xaml;
    using System.Reactive.Subjects;
    using CaptivatePrime.Utils;

    [XamlCompilation(XamlCompilationOptions.Compile)]
	/// <summary>
	/// Hamburger page.
	/// </summary>
	public partial class HamburgerPage : CustomBrandingPage, IViewFor<HamburgerViewModel>
    {
        /// <summary>
        /// The view model property.
        /// </summary>
        public static readonly BindableProperty ViewModelProperty =
            BindableProperty.Create(
              nameof(ViewModel),
              typeof(HamburgerViewModel),
              typeof(HamburgerPage),
              null,
              BindingMode.OneWay);

        /// <summary>
        /// Gets or sets the view model.
        /// </summary>
        /// <value>The view model.</value>
        public HamburgerViewModel ViewModel
        {
            get
            {
                return (HamburgerViewModel)GetValue(ViewModelProperty);
            }
            set
            {
                SetValue(ViewModelProperty, value);
                // Reads the property back after SetValue, so the binding context is always the
                // value just stored.
                BindingContext = ViewModel;
            }
        }

        /// <summary>
        /// Gets or sets the view model.
        /// </summary>
        /// <value>The view model.</value>
        object IViewFor.ViewModel
        {
            get
            {
                return ViewModel;
            }

            set
            {
                // A non-null object of another type throws InvalidCastException here.
                ViewModel = (HamburgerViewModel)value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:CaptivatePrime.HamburgerPage"/> class.
        /// </summary>
        public HamburgerPage()
        {
            this.InitializeComponent();

            // The flag is reset to false before the alert, so the next true raises a new alert,
            // and the Where filter ignores the false from that reset.
            this.WhenAnyValue(e => e.ViewModel.ErrorHandling)
                   .Where(e => e)
                   .ObserveOn(RxApp.MainThreadScheduler)
                   .Subscribe(e =>
                   {
                       ViewModel.ErrorHandling = false;
                       this.DisplayAlert(CaptivatePrime.Resources.Strings.NoInternetConnection, CaptivatePrime.Resources.Strings.InternetTryAgain, CaptivatePrime.Resources.Strings.Ok);
                   });

            // The null check stops Equals being called on null before any item is selected, and
            // only the item equal to the sign-out string gets through.
            this.WhenAnyValue(x => x.ViewModel.HamburgerTextSelectedItem)
                         .Where(x => ViewModel.HamburgerTextSelectedItem != null && x.Equals(CaptivatePrime
                                .Resources.Strings
                                .SignOut)).Subscribe(async (x) =>
                                {
                                    // If the user answers No, Navigate is not called and the
                                    // selection is left as it is.
                                    if (await this.DisplayAlert(CaptivatePrime.Resources.Strings.SignOut, CaptivatePrime.Resources.Strings.SignoutMessage, CaptivatePrime.Resources.Strings.Yes, CaptivatePrime.Resources.Strings.No))
                                    {
                                        ViewModel.Navigate(x);
                                    }
                                });
            this.WhenAnyValue(e => e.ViewModel.OpenSettingsPopup)
                       .Where(e => e)
                       .ObserveOn(RxApp.MainThreadScheduler)
                       .Subscribe(async e =>
                       {
                           // The flag is reset before awaiting the dialog, so a later true can
                           // raise the popup again.
                           ViewModel.OpenSettingsPopup = false;

                           if (await this.DisplayAlert(CaptivatePrime.Resources.Strings.NoPermissionTitle, CaptivatePrime.Resources.Strings.NoPermissionMessage, CaptivatePrime.Resources.Strings.OpenAppSettings, CaptivatePrime.Resources.Strings.Cancel))
                           {
                               // The call goes to whichever IPlatformServices implementation
                               // DependencyService resolves.
                               DependencyService.Get<IPlatformServices>().OpenAppSettings();
                           }
                       });
        }

        /// <summary>
        /// Ons the appearing.
        /// </summary>
        protected override void OnAppearing()
        {
            // The view model is refreshed on every appearance, before the base handler runs.
            ViewModel.Refresh();

            // Only on iOS, and only when a source exists, the old source is disposed and replaced
            // with a new, uncancelled one.
            if (Device.RuntimePlatform == "iOS" && Helper.Instance.TokenSource != null)
            {
                Helper.Instance.TokenSource.Dispose();
                Helper.Instance.TokenSource = new System.Threading.CancellationTokenSource();
            }
            base.OnAppearing();
        }

        public void unsubscribeToMessages()
        {
        }
    }
}
