/*
 * Drives the sign-in or password web page: AuthCall holds the page address shown, and either a
 * one-time "ClosePasswordPage" message or the back handler ends the flow. Closing via the message
 * blanks the page, then on a background task refreshes account info, navigates home and, when
 * online, caches pages.
 */
using System;
using System.Reactive.Linq;
using ReactiveUI;
using Xamarin.Forms;
using System.Threading.Tasks;
using System.Net.Http;

using CaptivatePrime.Utils;

using CaptivatePrime.Services;
using CaptivatePrime.Resources;
using FFImageLoading.Forms;
using System.Reactive;
using CaptivatePrime.ViewModels;

namespace CaptivatePrime
{
    public class PasswordPageViewModel : BaseViewModel
    {
        private string _authCall;
        public string AuthCall { get { return _authCall; } set { this.RaiseAndSetIfChanged(ref _authCall, value); } }
        private bool _handleBackButtonFromWebview;

        public PasswordPageViewModel(string str)
        {
            AuthCall = str;
            _handleBackButtonFromWebview = false;

            MessagingCenter.Subscribe<string>(this, "ClosePasswordPage", (sender) =>
            {
                // Unsubscribes first so a repeated message runs this close sequence only once.
                MessagingCenter.Unsubscribe<string>(this, "ClosePasswordPage");
                AuthCall = "about:blank";
                Task.Run(
                    async () =>
                    {
                        await DataStore.Instance.UpdateAccountInfo(false);
                        new AccountListViewModel().navigateToHome();

                        if (DependencyService.Get<IPlatformServices>().CheckNetworkConnection())
                        {
                            Helper.Instance.CachePages();
                            await Helper.Instance.FetchAndSetPlayerPath();
                        }
                    }
                );
            });
            // The back command does not navigate; it only sets HandleBackButtonFromWebview so
            // observers of that flag can react.
            this.BackButton = ReactiveCommand.Create(() => {
                HandleBackButtonFromWebview = true;
            });
        }

        public void HandleBackButtonFromViewModel()
        {
            // Repeats the message handler's cleanup, but pops the page instead of going home.
            MessagingCenter.Unsubscribe<string>(this, "ClosePasswordPage");
            AuthCall = "about:blank";
            _navService.PopAsync(true);
        }
        public bool HandleBackButtonFromWebview { get { return _handleBackButtonFromWebview; } set { this.RaiseAndSetIfChanged(ref _handleBackButtonFromWebview, value); } }
    }
}
