/*
 * What the tests share: the learning server stand-in on a free loopback port, the phone's
 * Xamarin.Forms platform, a data folder of their own, and the app's secure storage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

using CaptivatePrime.Services;
using Xamarin.Forms;
using Xunit;

namespace CaptivatePrime.Tests
{
    public sealed class AppFixture : IDisposable
    {
        public LearningServer.LearningServerHost Server { get; }

        public SecuredData SecuredData { get; } = new SecuredData();

        /// <summary>
        /// Follows no redirect, as the phone's browser hands the app's own scheme to the app.
        /// </summary>
        public HttpClient Browser { get; } = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        public AppFixture()
        {
            Server = LearningServer.LearningServerHost.Start();
            Environment.SetEnvironmentVariable("CAPTIVATEPRIME_SERVER", Server.BaseUrl);
            var data = Path.Combine(Path.GetTempPath(), "captivateprime-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            Environment.SetEnvironmentVariable("CAPTIVATEPRIME_DATA", data);
            global::Device.PhonePlatform.Init();
            DependencyService.RegisterSingleton<ISecuredDataProvider>(SecuredData);
        }

        public void SignOut()
        {
            SecuredData.Clear("captivatePrimeMobile");
        }

        public Task<HttpResponseMessage> Get(string path, string authorization)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, Server.BaseUrl + path);
            request.Headers.TryAddWithoutValidation("Authorization", authorization);
            return Browser.SendAsync(request);
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }

    /// <summary>
    /// Secure storage as the phone keeps it, in memory; Expire moves the stored access token past
    /// its expiry, as time passing would.
    /// </summary>
    public sealed class SecuredData : ISecuredDataProvider
    {
        readonly Dictionary<string, Dictionary<string, string>> records = new Dictionary<string, Dictionary<string, string>>();

        public Dictionary<string, string> Retreive(string providerName, string userId)
        {
            lock (records)
                return records.TryGetValue(providerName + "/" + userId, out var record) ? new Dictionary<string, string>(record) : new Dictionary<string, string>();
        }

        public void Store(string userId, string providerName, IDictionary<string, string> data)
        {
            lock (records) records[providerName + "/" + userId] = new Dictionary<string, string>(data);
        }

        public void Clear(string providerName, string accountKey = null)
        {
            lock (records) records.Keys.Where(k => k.StartsWith(providerName + "/") && (accountKey == null || k == providerName + "/" + accountKey)).ToList().ForEach(k => records.Remove(k));
        }

        public void StoreRecord(string tokenName, string tokenValue)
        {
            Store(tokenName, "records", new Dictionary<string, string> { { "value", tokenValue } });
        }

        public string RetrieveRecord(string tokenName)
        {
            return Retreive("records", tokenName).TryGetValue("value", out var value) ? value : null;
        }

        public void Expire()
        {
            var auth = Retreive("captivatePrimeMobile", "AuthDetails");
            auth["expiresAt"] = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("o");
            Store("AuthDetails", "captivatePrimeMobile", auth);
        }
    }
}
