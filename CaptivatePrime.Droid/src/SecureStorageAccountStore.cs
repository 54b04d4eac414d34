/*
 * Keeps each service's accounts as a single JSON list in Xamarin.Essentials SecureStorage, keyed
 * by the service id. SaveAsync reads that list, replaces any account with the same Username, and
 * writes the list back. MigrateAllAccountsAsync merges accounts from another store once per
 * service, guarded by a flag key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Preferences;
using Android.Runtime;
using Android.Util;
using Android.Widget;
using Newtonsoft.Json;
using Xamarin.Auth;

namespace CaptivatePrime.Droid
{
    public class SecureStorageAccountStore
    {
        public static async Task SaveAsync(Xamarin.Auth.Account account, string serviceId)
        {
            var accessToken = await FindAccountsForServiceAsync(serviceId);
            // Removing by Username first keeps one entry per user, and saving an existing user
            // moves that user to the end of the list.
            accessToken.RemoveAll(ite => ite.Username == account.Username);
            accessToken.Add(account);

            var json = JsonConvert.SerializeObject(accessToken);
            await Xamarin.Essentials.SecureStorage.SetAsync(serviceId, json);
        }

        public static async Task<List<Xamarin.Auth.Account>> FindAccountsForServiceAsync(string serviceId)
        {
            var json = await Xamarin.Essentials.SecureStorage.GetAsync(serviceId);
            List<Xamarin.Auth.Account> accessToken;
            try
            {
                // A null or malformed stored value throws here and is replaced with an empty list
                // in the catch.
                accessToken = JsonConvert.DeserializeObject<List<Xamarin.Auth.Account>>(json);
            }
            catch
            {
                accessToken = new List<Xamarin.Auth.Account>();
            }

            return accessToken;
        }
        //To Migrate any of the account(s) to SecureStorage from Accessstore
        public static async Task MigrateAllAccountsAsync(string serviceId, IEnumerable<Xamarin.Auth.Account> accountStoreAccounts)
        {
            if (await Xamarin.Essentials.SecureStorage.GetAsync("XamarinAuthAccountStoreMigrated" + serviceId) == "1")
            {
                return;
            }
            // The flag is written before the merge, so a failure after this point is not retried
            // on a later call.
            await Xamarin.Essentials.SecureStorage.SetAsync("XamarinAuthAccountStoreMigrated" + serviceId, "1");

            var accessToken = await FindAccountsForServiceAsync(serviceId);
            foreach (var account in accountStoreAccounts)
            {
                // An account already stored under the same Username is kept, and the migrated one
                // is skipped.
                if (!accessToken.Any(a => a.Username == account.Username))
                {
                    accessToken.Add(account);
                }
            }

            var json = JsonConvert.SerializeObject(accessToken);
            await Xamarin.Essentials.SecureStorage.SetAsync(serviceId, json);
        }
    }
}
