/*
 * Stores per-user string dictionaries in Xamarin.Auth's AccountStore, using providerName as the
 * service and userId as the account username, and registers the class for Xamarin.Forms
 * DependencyService lookup. Store replaces an entry by first deleting the matching account and
 * then saving a new Account, so a user has one entry per provider after each save. Retreive finds
 * the entry again by the same two keys.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Runtime;
using Xamarin.Auth;

[assembly: Xamarin.Forms.Dependency(typeof(CaptivatePrime.Droid.AndroidSecuredDataProvider))]

namespace CaptivatePrime.Droid
{
    /// <summary>
    /// Keeps all members from linker removal, since DependencyService creates the instance by
    /// reflection.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class AndroidSecuredDataProvider : ISecuredDataProvider
    {
        public void Store(string userId, string providerName, IDictionary<string, string> data)
        {
            // Runs synchronously; the save finishes before this returns.
            Save(userId, providerName, data);
        }

        void Save(string userId, string providerName, IDictionary<string, string> data)
        {
            // Clear takes the provider first, then the user. Deleting first stops the save from
            // adding a second account for the same user.
            Clear(providerName, userId);

            var accountStore = AccountStore.Create(Application.Context);
            var account = new Account(userId, data);
            accountStore.Save(account, providerName);
        }

        public void Clear(string providerName, string accountKey = null)
        {
            // The task is not awaited, but ClearAsync contains no await, so it runs to completion
            // before returning.
            var task = ClearAsync(providerName, accountKey);
        }

        async Task ClearAsync(string providerName, string accountKey = null)
        {
            var accountStore = AccountStore.Create(Application.Context);

            foreach (var account in accountStore.FindAccountsForService(providerName))
            {
                // A null key matches every account, so Clear(provider) removes the whole
                // provider's entries.
                if (accountKey == null || account.Username == accountKey)
                {
                    accountStore.Delete(account, providerName);
                }
            }
        }

        public Dictionary<string, string> Retreive(string providerName, string accountKey)
        {
            var accountStore = AccountStore.Create();
            Account acct = null;
            foreach (var account in accountStore.FindAccountsForService(providerName))
            {
                if (account.Username == accountKey)
                {
                    acct = account;
                    break;
                }
            }

            // An unknown user or provider yields an empty dictionary rather than null.
            if (acct == null)
                return new Dictionary<string, string>();

            return acct.Properties;
        }

        #region Needed to store a single item. But since we are not going to use this, they are not implemented.
        public void StoreRecord(string tokenName, string tokenValue)
        {
        }

        public string RetrieveRecord(string tokenName)
        {
            return null;
        }
        #endregion
    }
}
