/*
 * The sign-in state: the server and account chosen at sign-in, the user's id and the OAuth tokens,
 * kept in secure storage through ISecuredDataProvider. The authorization code that the server's
 * sign-in page hands back (redirecting to the app's scheme, which the server knows for this
 * client) is exchanged for tokens, and an expired access token is refreshed through
 * INonAuthPrimeApi before it goes into a request's Authorization header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;
using Splat;
using Xamarin.Forms;

using CaptivatePrime.Services.Api;

namespace CaptivatePrime.Utils
{
    public sealed class Authorize
    {
        static readonly Lazy<Authorize> instance = new Lazy<Authorize>(() => new Authorize());
        public static Authorize Instance => instance.Value;

        const string PROVIDER_NAME = "captivatePrimeMobile";
        const string AUTH_KEY = "AuthDetails";
        const string CLIENT_ID = "learner-mobile-app";
        static readonly TimeSpan EarlyRefresh = TimeSpan.FromMinutes(5);

        readonly object refreshLock = new object();

        Authorize()
        {
            // The drawer's sign-out reads the tokens to revoke, then tells "UserSignOut".
            MessagingCenter.Subscribe<string>(this, "UserSignOut", _ => ClearAndInvalidateData());
        }

        ISecuredDataProvider Provider => DependencyService.Get<ISecuredDataProvider>();

        Dictionary<string, string> Details => Provider.Retreive(PROVIDER_NAME, AUTH_KEY);

        string Read(string name)
        {
            return Details.TryGetValue(name, out var value) ? value : null;
        }

        void Write(IDictionary<string, string> values)
        {
            var details = Details;
            foreach (var value in values) details[value.Key] = value.Value;
            Provider.Store(AUTH_KEY, PROVIDER_NAME, details);
        }

        public bool isAuthorized()
        {
            return !string.IsNullOrEmpty(Read("refreshToken"));
        }

        public string getUserID()
        {
            return Read("userId") ?? "";
        }

        public string getAccountId()
        {
            return Read("accountId");
        }

        public string getUserLoggedInServer()
        {
            return Read("server");
        }

        /// <summary>
        /// The host of a signed-in user goes back into Paths, so that the calls after a restart
        /// reach the server the user signed in to.
        /// </summary>
        public void checkAndUpdateUserLoggedInServer()
        {
            var server = getUserLoggedInServer();
            if (!string.IsNullOrEmpty(server) && server != Paths.BLServerHostName)
            {
                Paths.BLServerHostName = server;
            }
        }

        /// <summary>
        /// true gives the access token, false the refresh token.
        /// </summary>
        public string GetAuthToken(bool accessToken)
        {
            return Read(accessToken ? "accessToken" : "refreshToken");
        }

        /// <summary>
        /// The Authorization header of the signed-in user. An access token past its expiry is
        /// refreshed first; refreshEarly also refreshes one that expires within five minutes.
        /// </summary>
        public string getAuthForHeader(bool refreshEarly = true)
        {
            var expiry = Read("expiresAt");
            var margin = refreshEarly ? EarlyRefresh : TimeSpan.Zero;
            if (expiry != null && DateTimeOffset.Parse(expiry, CultureInfo.InvariantCulture) - margin <= DateTimeOffset.UtcNow)
            {
                lock (refreshLock)
                {
                    expiry = Read("expiresAt");
                    if (DateTimeOffset.Parse(expiry, CultureInfo.InvariantCulture) - margin <= DateTimeOffset.UtcNow)
                    {
                        Task.Run(() => RequestTokens(new Dictionary<string, string>
                        {
                            { "grant_type", "refresh_token" },
                            { "refresh_token", GetAuthToken(false) },
                            { "client_id", CLIENT_ID }
                        }, NonAuthApi())).GetAwaiter().GetResult();
                    }
                }
            }
            return "oauth " + GetAuthToken(true);
        }

        /// <summary>
        /// The server's sign-in page for the account, with the user's e-mail already escaped; it
        /// redirects to the app with an authorization code. The server chosen in Paths is kept as
        /// the user's server.
        /// </summary>
        public string getAuthorizeUrlForUser(string accountId, string email)
        {
            var server = Paths.getBLServerHostName();
            Write(new Dictionary<string, string> { { "server", server }, { "accountId", accountId } });
            return server + "/oauth/o/authorize?client_id=" + CLIENT_ID + "&account=" + accountId + "&email=" + email
                + "&response_type=CODE&scope=learner:read,learner:write";
        }

        /// <summary>
        /// Takes the redirect of the sign-in page, exchanges its code for the user's tokens, and,
        /// for the sign-in page shown inside the app, closes that page.
        /// </summary>
        public void handleRedirectURL(string url, bool fromPasswordPage)
        {
            var code = new Regex("code=(?<code>[^&#]+)").Match(url).Groups["code"].Value;
            if (string.IsNullOrEmpty(code)) return;
            Paths.shouldUseLoginApi = false;
            Paths.BLServerHostName = getUserLoggedInServer();
            var api = new PrimeApiService<INonAuthPrimeApi>().UserInitiated;
            var signedIn = Task.Run(() => RequestTokens(new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "code", Uri.UnescapeDataString(code) },
                { "client_id", CLIENT_ID }
            }, api)).GetAwaiter().GetResult();
            if (signedIn)
            {
                Locator.CurrentMutable.RegisterLazySingleton(() => new PrimeApiService<INonAuthPrimeApi>(), typeof(IPrimeApiService<INonAuthPrimeApi>));
                Locator.CurrentMutable.RegisterLazySingleton(() => new PrimeApiService<IAuthPrimeApi>(), typeof(IPrimeApiService<IAuthPrimeApi>));
                if (fromPasswordPage)
                {
                    MessagingCenter.Send("", "ClosePasswordPage");
                }
            }
        }

        static INonAuthPrimeApi NonAuthApi()
        {
            var service = Locator.Current.GetService<IPrimeApiService<INonAuthPrimeApi>>() ?? new PrimeApiService<INonAuthPrimeApi>();
            return service.UserInitiated;
        }

        /// <summary>
        /// Posts a token request and keeps the tokens, their expiry and the user's id that the
        /// server answers with; false when the server refuses.
        /// </summary>
        async Task<bool> RequestTokens(Dictionary<string, string> request, INonAuthPrimeApi api)
        {
            var response = await api.GetAuthorizationToken(request);
            if (!response.IsSuccessStatusCode) return false;
            var tokens = JObject.Parse(await response.Content.ReadAsStringAsync());
            var values = new Dictionary<string, string>
            {
                { "accessToken", (string)tokens["access_token"] },
                { "expiresAt", DateTimeOffset.UtcNow.AddSeconds((double)tokens["expires_in"]).ToString("o", CultureInfo.InvariantCulture) }
            };
            if (tokens["refresh_token"] != null) values["refreshToken"] = (string)tokens["refresh_token"];
            if (tokens["user_id"] != null) values["userId"] = (string)tokens["user_id"];
            if (tokens["account_id"] != null) values["accountId"] = (string)tokens["account_id"];
            Write(values);
            return true;
        }

        /// <summary>
        /// Takes the phone off the server's push list, then revokes the user's tokens on the
        /// server; the local sign-in data is cleared on "UserSignOut".
        /// </summary>
        public async Task signOutAsync(string accessToken, string refreshToken)
        {
            // The revocation's client is made while the server is still known: unregistering
            // forgets it. The push registration goes first, with the token that is then revoked.
            var api = NonAuthApi();
            DependencyService.Get<INotificationService>()?.Unregister();
            try
            {
                await api.InvalidateToken(new Dictionary<string, object>
                {
                    { "access_token", accessToken },
                    { "refresh_token", refreshToken }
                });
            }
            catch (HttpRequestException)
            {
                // Offline: the tokens run out on the server by themselves.
            }
        }

        /// <summary>
        /// Forgets the signed-in user: tokens, user, account and server.
        /// </summary>
        public void clearAccountDetails()
        {
            Provider.Clear(PROVIDER_NAME, AUTH_KEY);
            Paths.BLServerHostName = null;
        }

        /// <summary>
        /// Forgets the signed-in user and drops the data cached for that user.
        /// </summary>
        public void ClearAndInvalidateData()
        {
            clearAccountDetails();
            DataStore.Instance.invalidateData();
        }
    }
}
