using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Akavache;
using Akavache.Sqlite3;
using CaptivatePrime.Model;
using Refit;
using Xamarin.Forms;
using System.Reactive;
using System.Reactive.Linq;
using FFImageLoading.Cache;
using ReactiveUI;
using FFImageLoading;
namespace CaptivatePrime.Utils
{
    public sealed partial class DataStore
    {

        public async Task<Tuple<bool, bool, bool, bool>> GetImmersiveViewListDetails()

        {

            try

            {
                // Any failure to read the cached tuple, a missing key included, is swallowed and
                // ends as null, so callers must treat null as "no saved preference".
                var retVal = await BlobCache.UserAccount.GetObject<Tuple<bool, bool, bool, bool>> ("ImmersiveListDetails");
                return retVal;
            }
            catch(Exception )
            {

            }

            return null;
        }
        /// <summary>
        /// Flushes right after the insert so the preference is written to the persistent store
        /// before the method completes.
        /// </summary>
        public async Task SetImmersiveViewListDetails(Tuple<bool, bool, bool, bool> immersiveListDetails)
        {
            await BlobCache.UserAccount.InsertObject<Tuple<bool, bool, bool, bool>>("ImmersiveListDetails", immersiveListDetails);
            await BlobCache.UserAccount.Flush();
        }
        public async Task<AccountInfo> GetAccountInfo()
        {

            try
            {
                var retVal = await BlobCache.UserAccount.GetObject<AccountInfo>("accountInfo");
                return retVal;
            }
            catch (Exception ex)
            {

            }

            return null;
        }
        public async Task SetAccountLogo(byte[] bytes)
        {
            // Unlike the other setters this one does not flush, so the logo may stay unwritten
            // until the cache flushes on its own.
            await BlobCache.UserAccount.Insert("accountLogoImage", bytes);
        }
        public async Task<Unit> SetObjectDb<T>(string key, T data)
        {
            // A failed insert is swallowed, yet the flush below still runs and Unit is returned,
            // so callers cannot tell that the write failed.
            try
            {
                await BlobCache.UserAccount.InsertObject<T>(key, data);
            }
            catch (Exception e )
            {

            }
            await BlobCache.UserAccount.Flush();
            return Unit.Default;
        }

        public async Task<byte[]> GetAccountLogo()
        {
            try
            {
                var retVal = await BlobCache.UserAccount.Get("accountLogoImage");
                return retVal;
            }
            catch (KeyNotFoundException)
            {
            }

            return null;
        }
      
        public async Task<PaginatedObject<LearningObject>> GetOfflineCourses(string key)
        {
            try
            {
                var data = await BlobCache.UserAccount.GetObject<PaginatedObject<LearningObject>>(key);
                return data;
            }
            catch (Exception)
            {
            }

            return null;
        }
        
        public async Task<PaginatedObject<V>> GetOfflineList<V>(string offlineKey, string key) where V : PrimeJsonApiResponseBase

        {
            try
            {
                var retVal = await BlobCache.UserAccount.GetObject<PaginatedObject<V>>(offlineKey);
                // Refills the shared list object in place instead of returning a new one, so
                // anything already bound to "{key}_list" sees the offline items.
                var offlineList = Helper.Instance.GetObjectFromStore<ReactiveList<V>>($"{key}_list");
                offlineList.Clear();
                foreach(var item in retVal.Data)
                {
                    // Each item goes through the object store by its key, and the list keeps what
                    // that call returns rather than the raw cached item.
                    offlineList.Add(Helper.Instance.CopyToObjectStore(item.Key, item));
                }
                // Only Data is carried over; the other fields of the cached page are dropped.
                return new PaginatedObject<V> { Data = offlineList };
            }

            catch(Exception ex)
            {

            }

            return null;
        }
        public async Task DeleteObject(string key)
        {
            await BlobCache.InMemory.Invalidate(key);
        }

        public async Task DeleteVariantObject(string key)
        {
            await BlobCache.InMemory.Invalidate(key);
        }
     
        public async Task DeleteModules(string key)
        {
            await BlobCache.InMemory.Invalidate($"{key}_modules");
        }

        public async Task<V> GetObjectDb<V>(string key, bool toCopy)
        {
            try
            {
                // Only a missing key is caught here; other read failures reach the caller, and a
                // missing key gives default(V).
                var retVal = await BlobCache.UserAccount.GetObject<V>(key);
                if (toCopy && retVal != null)
                {
                    Helper.Instance.CopyToObjectStore(key, retVal);
                }
                return retVal;
            }
            catch (KeyNotFoundException)
            {
            }

            return default(V);
        }
    }
}
