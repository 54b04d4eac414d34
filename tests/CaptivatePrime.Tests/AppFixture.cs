/*
 * What the tests share: the learning server stand-in on a free loopback port, a data folder of
 * their own, and the app started on the phone stand-in as its launcher starts it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using CaptivatePrime.Services;
using Device;
using Xamarin.Forms;
using Xunit;

namespace CaptivatePrime.Tests
{
    public sealed class AppFixture : IDisposable
    {
        public LearningServer.LearningServerHost Server { get; }

        public string DataFolder { get; }

        public Phone Phone { get; private set; }

        /// <summary>
        /// Follows no redirect, as the phone's browser hands the app's own scheme to the app.
        /// </summary>
        public HttpClient Browser { get; } = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        public AppFixture()
        {
            Server = LearningServer.LearningServerHost.Start();
            Environment.SetEnvironmentVariable("CAPTIVATEPRIME_SERVER", Server.BaseUrl);
            DataFolder = Path.Combine(Path.GetTempPath(), "captivateprime-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            Environment.SetEnvironmentVariable("CAPTIVATEPRIME_DATA", DataFolder);
            Phone = Phone.Start();
        }

        /// <summary>Closes the app and launches it again.</summary>
        public Phone Restart()
        {
            Phone.Dispose();
            return Phone = Phone.Start();
        }

        /// <summary>
        /// Signs in from a fresh start through the app's pages (after opening the link, if given),
        /// picking the account when the address has several; returns once the home screen shows.
        /// Unread announcements open over the home by themselves, and closing them at once stops
        /// the home's loads: unless asked for, that page counts as open already (the app's helper
        /// outlives a restart in this process, so what it keeps of the home and the catalogue chosen
        /// to browse start afresh here).
        /// </summary>
        public Phone SignIn(string email, string account = null, bool announcements = false, string link = null)
        {
            SignOut();
            Utils.Helper.Instance.SetIsAnnouncementPageOpened(!announcements);
            Utils.Helper.Instance.ClearHomePageCache();
            Utils.Helper.Instance.AnnouncementsCountInSession(0);
            Utils.Helper.Instance.SetBrowseByCatalogId("");
            var phone = Restart();
            if (link != null)
            {
                phone.Link(link);
            }
            phone.Type(1, email);
            if (account != null)
            {
                phone.Tap(Number(phone.WaitFor(account), account));
            }
            Assert.True(SpinWait.SpinUntil(() => phone.CurrentPage is HomeScreen || phone.CurrentPage is HomeScreenImmersive
                || phone.CurrentPage is AnnouncementPage, 30000), phone.Screen());
            return phone;
        }

        /// <summary>
        /// Signs out through the drawer whoever is signed in, as a user would before another
        /// signs in, so that nothing the app keeps of them is shown to the next user.
        /// </summary>
        public void SignOutThroughTheApp()
        {
            var phone = Restart();
            if (!SpinWait.SpinUntil(() => phone.CurrentPage is HomeScreen || phone.CurrentPage is HomeScreenImmersive, 15000))
            {
                return;
            }
            SignOutFromTheDrawer(phone);
        }

        /// <summary>Signs out through the drawer of the page on screen, as a user would.</summary>
        public static void SignOutFromTheDrawer(Phone phone)
        {
            phone.Menu();
            phone.Tap(Number(phone.Screen(), "Sign Out"));
            phone.Tap(Number(phone.Screen(), "Yes"));
            phone.WaitFor("=== FirstPage ===");
        }

        /// <summary>The number the screen gives the item that shows the text.</summary>
        public static int Number(string screen, string text)
        {
            return Regex.Matches(screen, @"\[(\d+)\] ([^\[\n·]*)").Where(m => m.Groups[2].Value.Contains(text))
                .Select(m => int.Parse(m.Groups[1].Value)).First();
        }

        public static ISecuredDataProvider SecuredData => DependencyService.Get<ISecuredDataProvider>();

        public void SignOut()
        {
            SecuredData.Clear("captivatePrimeMobile");
        }

        /// <summary>Moves the stored access token past its expiry, as time passing would.</summary>
        public static void Expire()
        {
            var auth = SecuredData.Retreive("captivatePrimeMobile", "AuthDetails");
            auth["expiresAt"] = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("o");
            SecuredData.Store("AuthDetails", "captivatePrimeMobile", auth);
        }

        public Task<HttpResponseMessage> Get(string path, string authorization)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, Server.BaseUrl + path);
            request.Headers.TryAddWithoutValidation("Authorization", authorization);
            return Browser.SendAsync(request);
        }

        public void Dispose()
        {
            Phone.Dispose();
            Server.Dispose();
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
