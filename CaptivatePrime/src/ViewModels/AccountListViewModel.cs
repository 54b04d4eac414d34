/*
 * Lists the accounts found for a user's email and starts sign-in for the one the user picks. The
 * main constructor stores the list and email, watches SelectedItem, and calls OnSelected whenever
 * a non-null item with a non-empty LoginUrl is chosen. OnSelected refuses accounts that disable
 * "mobile"; otherwise it points Paths at the account's host and opens the authorize URL either in
 * the browser or in a PasswordPageViewModel. A "DisableAccountListView" message sets DisableView
 * to true, and navigateToHome replaces the app's main page with MasterPage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;

using Xamarin.Forms;

using Newtonsoft.Json;
using ReactiveUI;

using CaptivatePrime.Model;
using CaptivatePrime.Services;
using CaptivatePrime.Utils;
using CaptivatePrime.Resources;

namespace CaptivatePrime.ViewModels
{
    public class AccountListViewModel : BaseViewModel
    {
        /// <summary>
        /// The parameterless constructor leaves ItemSource and UserEmail null and sets up no
        /// selection watcher or message subscription.
        /// </summary>
        public AccountListViewModel() {}

        string _userEmail;

        public string UserEmail
        {
            get { return _userEmail; }
            set { this.RaiseAndSetIfChanged(ref _userEmail, value); }
        }

        IEnumerable<AccountInfo> _itemSource;

        public IEnumerable<AccountInfo> ItemSource
        {
            get { return _itemSource; }
            set { this.RaiseAndSetIfChanged(ref _itemSource, value); }
        }

        DataTemplate _itemTemplate;

        public DataTemplate ItemTemplate
        {
            get { return _itemTemplate; }
            set { this.RaiseAndSetIfChanged(ref _itemTemplate, value); }
        }

        AccountInfo _selectedItem;

        public AccountInfo SelectedItem
        {
            get { return _selectedItem; }
            set { this.RaiseAndSetIfChanged(ref _selectedItem, value); }
        }

        private bool _disableView;

        public bool DisableView
        {
            get { return _disableView; }
            set { this.RaiseAndSetIfChanged(ref _disableView, value); }
        }

        public AccountListViewModel(IEnumerable<AccountInfo> accountList, string emailAddress)
        {
            ItemSource = accountList;
            UserEmail = emailAddress;

            // WhenAnyValue also emits the current value at once; the null check drops that first
            // emission, and an item without a LoginUrl is ignored, so selecting it does nothing.
            this.WhenAnyValue(x => x.SelectedItem)
                          .Where(x => SelectedItem != null)
                          .Where(x => !string.IsNullOrEmpty(SelectedItem.LoginUrl))
                          .Subscribe(x =>
                          {
                              OnSelected();
                          });

            // Count() enumerates accountList; an empty list reports "0".
            DependencyService.Get<IPlatformServices>().trackState1("AccountPageVisited", new Dictionary<string, string>(){
                { "SubdomainCount", accountList.Count().ToString() }
            });

            // The subscription is registered with this instance as subscriber; the finalizer
            // removes it again.
            MessagingCenter.Subscribe<string>(this, "DisableAccountListView", (sender) =>
            {
                DisableView = true;
            });
        }

        void OnSelected()
        {
            // A disabled account shows an alert and returns before Paths is touched, so the host
            // set by an earlier choice stays in place.
            if (SelectedItem.DisabledApps != null && SelectedItem.DisabledApps.Contains("mobile"))
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await DependencyService.Get<IPlatformServices>().ShowAlert(
                                                           Strings.Alert,
                                                           Strings.AccountDisabledError,
                                                           Strings.Ok, "");
                });
                return;
            }

            // The login-API flag and the host are set before Authorize.Instance is read and the
            // authorize URL is built.
            Paths.shouldUseLoginApi = false;
            Paths.BLServerHostName = SelectedItem.Host;
            Authorize authorize = Authorize.Instance;
            
            if (Device.RuntimePlatform == Device.Android || SelectedItem.LoginInBrowser)
            {
                var platformService = DependencyService.Get<IPlatformServices>();
                platformService.DisableDeepLink();
                platformService.OpenUrl(authorize.getAuthorizeUrlForUser(SelectedItem.Id, Uri.EscapeDataString(UserEmail)));
                return;
            }

            _navService.PushAsync(new PasswordPageViewModel(authorize.getAuthorizeUrlForUser(SelectedItem.Id, Uri.EscapeDataString(UserEmail))));
        }

        public void navigateToHome()
        {
            // On iOS the MasterPage is wrapped in a NavigationPage; elsewhere it becomes the main
            // page directly. Both paths call handleSignIn after queueing the page change.
            if(Device.RuntimePlatform == Device.iOS)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    Application.Current.MainPage = new NavigationPage(new MasterPage());
                });
                DependencyService.Get<IPlatformServices>().handleSignIn();
                return;
            }

            Device.BeginInvokeOnMainThread(() =>
            {
               	Application.Current.MainPage = new MasterPage();
            });
            DependencyService.Get<IPlatformServices>().handleSignIn();
        }

        ~AccountListViewModel()
        {
            MessagingCenter.Unsubscribe<string>(this, "DisableAccountListView");
        }
    }
}
