/*
 * The signed-out start: the user types an e-mail address and continues. The address is checked,
 * the accounts it belongs to are looked up before sign-in, one account goes straight to its
 * sign-in (AccountListViewModel's path) and several are listed to choose from. Once the user is
 * signed in through the browser, "DisableFirstPageView" disables the page, which then goes home.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;
using ReactiveUI;
using Splat;
using Xamarin.Forms;

using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using CaptivatePrime.Services;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;

namespace CaptivatePrime.ViewModels
{
    public class FirstPageViewModel : BaseViewModel
    {
        static readonly Regex EmailFormat = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        string _email;

        public string Email
        {
            get { return _email; }
            set { this.RaiseAndSetIfChanged(ref _email, value); }
        }

        bool _disableView;

        public bool DisableView
        {
            get { return _disableView; }
            set { this.RaiseAndSetIfChanged(ref _disableView, value); }
        }

        public ReactiveCommand<Unit, Unit> ContinueCommand { get; }

        public FirstPageViewModel()
        {
            var canContinue = this.WhenAnyValue(x => x.IsBusy, x => x.DisableView, (busy, disabled) => !busy && !disabled);
            ContinueCommand = ReactiveCommand.CreateFromTask(Continue, canContinue);

            MessagingCenter.Subscribe<string>(this, "DisableFirstPageView", (sender) =>
            {
                DisableView = true;
            });
        }

        async Task Continue()
        {
            var email = (Email ?? "").Trim();
            if (!EmailFormat.IsMatch(email))
            {
                await Alert(Strings.Alert, Strings.InvalidEmail);
                return;
            }
            if (!DependencyService.Get<IPlatformServices>().CheckNetworkConnection())
            {
                await Alert(Strings.NoInternetConnection, Strings.InternetTryAgain);
                return;
            }

            List<AccountInfo> accounts;
            IsBusy = true;
            try
            {
                accounts = await FindAccounts(email);
            }
            catch (Exception)
            {
                // An answer that cannot be read counts as no answer.
                accounts = null;
            }
            finally
            {
                IsBusy = false;
            }

            if (accounts == null)
            {
                await Alert(Strings.Alert, Strings.ServerTryAgain);
            }
            else if (accounts.Count == 0)
            {
                await Alert(Strings.Alert, Strings.NoAccountFound);
            }
            else if (accounts.Count == 1)
            {
                // Selecting the only account signs in as the list would.
                await Device.InvokeOnMainThreadAsync(() =>
                {
                    var list = new AccountListViewModel(accounts, email);
                    list.SelectedItem = accounts[0];
                });
            }
            else
            {
                _navService.PushAsync(new AccountListViewModel(accounts, email));
            }
        }

        /// <summary>
        /// The accounts of the address, from the sign-in host; when it does not answer, from the
        /// default and the EU servers together. Null when no server answers.
        /// </summary>
        static async Task<List<AccountInfo>> FindAccounts(string email)
        {
            var common = await Ask<ICommonPreLoginApi>(true, null, api => api.FindAccounts(email));
            if (common != null)
            {
                return FromDomains(await Converter.ExtractJsonContent(common));
            }

            var regions = new[]
            {
                await Ask<IPreLoginPrimeApi>(false, Paths.getDefaultBLServer(), api => api.FindAccounts(email)),
                await Ask<IPreLoginPrimeApiEU>(false, Paths.getBLServerForEU(), api => api.FindAccounts(email))
            };
            if (regions.All(r => r == null))
            {
                return null;
            }
            var accounts = new List<AccountInfo>();
            foreach (var response in regions.Where(r => r != null))
            {
                accounts.AddRange(await Converter.ConvertList<AccountInfo>(response, null, null, false));
            }
            return accounts.GroupBy(a => a.Id).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Calls a pre-login API on the host that Paths gives for these settings, which hold only
        /// while its clients are made. Null when the call fails.
        /// </summary>
        static async Task<HttpResponseMessage> Ask<T>(bool loginHost, string host, Func<T, Task<HttpResponseMessage>> call) where T : IPrimeJsonApiBase
        {
            var previousHost = Paths.BLServerHostName;
            T api;
            try
            {
                Paths.shouldUseLoginApi = loginHost;
                Paths.BLServerHostName = host;
                api = new PrimeApiService<T>().UserInitiated;
            }
            finally
            {
                Paths.shouldUseLoginApi = false;
                Paths.BLServerHostName = previousHost;
            }
            try
            {
                var response = await call(api);
                return response.IsSuccessStatusCode ? response : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The sign-in host answers with plain domain records (an array, or an object holding
        /// one), made here into the accounts the list shows.
        /// </summary>
        static List<AccountInfo> FromDomains(JToken json)
        {
            var records = json as JArray ?? (json as JObject)?.Properties().Select(p => p.Value).OfType<JArray>().FirstOrDefault() ?? new JArray();
            return records.ToObject<List<DomainInfo>>().Select(d => new AccountInfo
            {
                Id = d.Id,
                Type = "account",
                Name = d.Name,
                SubDomain = d.Name,
                Host = d.Host,
                LoginUrl = d.Login,
                LogoUrl = d.Logo,
                LoginInBrowser = d.LoginInBrowser,
                DisabledApps = d.DisabledApps
            }).ToList();
        }

        static IJsonApiConverter Converter
        {
            get { return Locator.Current.GetService<IJsonApiConverter>() ?? new JsonApiConverter(); }
        }

        static Task<bool> Alert(string title, string message)
        {
            return Device.InvokeOnMainThreadAsync(() => DependencyService.Get<IPlatformServices>().ShowAlert(title, message, Strings.Ok, ""));
        }

        /// <summary>
        /// Takes a user who signed in through the browser from a sign-in page to the home screen,
        /// as PasswordPageViewModel does for the in-app sign-in page.
        /// </summary>
        public static void OpenHome()
        {
            Task.Run(async () =>
            {
                await DataStore.Instance.UpdateAccountInfo(true);
                // Nothing of an earlier user's home (sections, layout) is kept for this one.
                Helper.Instance.ClearHomePageCache();
                new AccountListViewModel().navigateToHome();
                if (DependencyService.Get<IPlatformServices>().CheckNetworkConnection())
                {
                    Helper.Instance.CachePages();
                    // The player's address, fetched at start only when signed in, maps a module
                    // to the saved player in this session too.
                    await Helper.Instance.FetchAndSetPlayerPath();
                }
            });
        }

        ~FirstPageViewModel()
        {
            MessagingCenter.Unsubscribe<string>(this, "DisableFirstPageView");
        }
    }
}
