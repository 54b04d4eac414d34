/*
 * Shows a list page that, when its view model sets a popup flag, asks the user to confirm a
 * content update. On confirming, it shows a second notice, starts the update, pops the page and
 * clears a helper flag ten seconds later. The flag is reset whether or not the user confirms. The
 * view model lives in a bindable property and also becomes the binding context.
 */
using CaptivatePrime.Utils;
using CaptivatePrime.ViewModels;
using ReactiveUI;
using Splat;
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoLPage : CustomContentPage, IViewFor<LoLPageViewModel>, IActivatable
    {
        public LoLPage()
        {
            InitializeComponent();

            // Only true values pass, and they are handled on the main thread because the alerts
            // need the UI thread.
            this.WhenAnyValue(e => e.ViewModel.ShowUpdateContentPopup)
                .Where(e => e == true)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async e =>
                {

                    if (await DisplayAlert(CaptivatePrime.Resources.Strings.LoLDialogTitle, CaptivatePrime.Resources.Strings.LoLDialogMessage, CaptivatePrime.Resources.Strings.LoLDialogConfirm, CaptivatePrime.Resources.Strings.Cancel))
                    {
                        await DisplayAlert(CaptivatePrime.Resources.Strings.LoLDialogTitle2, CaptivatePrime.Resources.Strings.LoLDialogMessage2, CaptivatePrime.Resources.Strings.Ok);
                        ViewModel.UpdateContent();

                        // DI 
                        Locator.CurrentMutable.GetService<INavigationService>().PopAsync(true);

                        Task.Run(async () =>
                        {
                            // Waits 10000 ms, which is ten seconds, on a background task before
                            // clearing the flag.
                            await Task.Delay(10000);
                            Helper.Instance.SetIsAlreadyCheckngForLOL(false);

                        });
                    }
                    // Setting the flag back to false lets a later true emit again and reopen the
                    // dialog.
                    ViewModel.ShowUpdateContentPopup = false;
                });
        }

        public LoLPageViewModel ViewModel
        {
            get { return (LoLPageViewModel)GetValue(ViewModelProperty); }
            set
            {
                SetValue(ViewModelProperty, value);
                // Keeps XAML bindings pointed at whichever view model was last assigned.
                BindingContext = ViewModel;
            }
        }

        object IViewFor.ViewModel
        {
            get { return ViewModel; }
            set { ViewModel = (LoLPageViewModel)value; }
        }

        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(nameof(ViewModel), typeof(LoLPageViewModel), typeof(LoLPage), default(LoLPageViewModel), BindingMode.TwoWay);

        protected void OnViewCellTapped(Object Sender, EventArgs e)
        {
            // The selected item's position in the view model's list becomes the index passed on.
            var index = ViewModel.LoLList.IndexOf((((Sender as ViewCell).Parent as ListView).SelectedItem as LoLEntry));
            ViewModel.LOTileSelected(index);
            ((Sender as ViewCell).Parent as ListView).SelectedItem = null;
        }

        /// <summary>
        /// Returning true marks the back press as handled, so the page stays open.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            // Do nothing..
            return true;
        }
    }
}
