using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using Akavache;
using Newtonsoft.Json.Linq;
using CaptivatePrime.Model;
using CaptivatePrime.Services.Api;
using System.Reactive;
using System.Diagnostics.CodeAnalysis;
using CaptivatePrime.Services;
using Akavache.Sqlite3;
using SQLite;
using ReactiveUI;
using Splat;

namespace CaptivatePrime.Utils
{
    public sealed partial class DataStore
    {
        private static readonly DataStore instance;

        static DataStore() { instance = new DataStore(); }
        private DataStore()
        {
            BlobCache.ApplicationName = "captivatePrime";
            BlobCache.EnsureInitialized();
            try
            {
                // The SQLite cache constructor throws on failure, which is ignored here, so
                // construction always completes.
                new SQLitePersistentBlobCache("lib.db");
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// Blocks the finalizer thread until Akavache has flushed its caches to disk.
        /// </summary>
        ~DataStore() { BlobCache.Shutdown().Wait(); }

        public static DataStore Instance { get { return instance; } }

        public void resetAPIService()
        {

        }

        private IPrimeApiService<IAuthPrimeApi> apiService
        {
            get { return ((IDependencyResolver)Locator.CurrentMutable).GetService<IPrimeApiService<IAuthPrimeApi>>(); }
        }

        private IJsonApiConverter jsonApiConverter
        {
            get { return ((IDependencyResolver)Locator.CurrentMutable).GetService<IJsonApiConverter>(); }
        }

        public async Task<string> SaveSelectedSubdomain(AccountInfo ai)
        {
            Helper.Instance.SetObjectInStore("previousSubDomain", ai);
            var res = await FlushObject("previousSubDomain", ai);
            return res.ToString();
        }

        /// <summary>
        /// Every failure comes back as an empty page rather than an exception or null. The server
        /// helper already returns null on errors, so callers may still get null.
        /// </summary>
        public async Task<PaginatedObject<SearchObject>> getSearchResults(string text, string filterParam, string langParam, CancellationTokenSource tokenSource)
        {
            try
            {
                return await GetSearchResultsFromServer(text, filterParam, langParam, tokenSource);
            }
            catch (Exception)
            {
                return new PaginatedObject<SearchObject>();
            }
        }
        public async Task<PaginatedObject<Post>> getSearchResultsForSocial(string text, CancellationTokenSource tokenSource)
        {
            try
            {
                return await GetSearchResultsForSocialFromServer(text, tokenSource);
            }
            catch (Exception)
            {
                return new PaginatedObject<Post>();
            }
        }

        public async Task<PaginatedObject<SocialSearchObject>> GetSocialSearchResults(string searchText,CancellationTokenSource tokenSource)
        {
            try
            {
                // The search language is always "en", whatever the user's locale.
                var apiResponse = await apiService.UserInitiated.GetSocialSearchResults(searchText,"en",Authorize.Instance.getAuthForHeader(),tokenSource.Token);
                var res = await jsonApiConverter.ConvertPaginatedObject<SocialSearchObject>(apiResponse, $"SocialBoardResults_{searchText}", tokenSource);
                return res;
            }
            catch (Exception)
            {
                // These server calls return null on any failure, including cancellation.
                return null;
            }
        }
        public async Task<JToken> GetUploadInfo()
        {
            try {
                var tokenSource = new CancellationTokenSource();
                var apiResponse = await apiService.UserInitiated.GetUploadInfo(Authorize.Instance.getAuthForHeader());
                var res = await jsonApiConverter.ExtractJsonContent(apiResponse);
                return res;
            }
            catch (Exception)
            {
                return null;
            }
        }
        public async Task<string> SignUpload(string to_sign,string datetime) {
            try
            {
                var apiResponse = await apiService.UserInitiated.SignUpload(to_sign, datetime, Authorize.Instance.getAuthForHeader());
                var res = await apiResponse.Content.ReadAsStringAsync();
                return res;
            }
            catch (Exception)
            {
                return null;
            }
        }
        async Task<PaginatedObject<Post>> GetSearchResultsForSocialFromServer(string text, CancellationTokenSource tokenSource)
        {
            try
            {
                var apiResponse = await apiService.UserInitiated.GetSearchResultsForSocial(text, Authorize.Instance.getAuthForHeader(), tokenSource.Token);
                var res = await jsonApiConverter.ConvertPaginatedObject<Post>(apiResponse, $"searchResults{text}", tokenSource);
                return res;
            }
            catch (Exception)
            {
                return null;
            }
        }
        async Task<PaginatedObject<SearchObject>> GetSearchResultsFromServer(string text, string filterParam,string langParam, CancellationTokenSource tokenSource)
        {
            try
            {
                var apiResponse = await apiService.UserInitiated.GetSearchResults(text, filterParam, langParam, Authorize.Instance.getAuthForHeader(), tokenSource.Token);
                var searchResult = await jsonApiConverter.ConvertPaginatedObject<SearchObject>(apiResponse, $"searchResults{text}", tokenSource);

                List<SearchObject> list;
                // Locked because the converter may hand back a shared cached object that other
                // threads also touch.
                lock (searchResult)
                {
                    list = searchResult.Data.ToList();
                }

                // Any subtype other than job aid is marked as available offline. Job aids count
                // only when they have a download count above zero.
                foreach (var item in list)
                {
                    if (item.ModelSubType != LearningObjectType.jobAid)
                    {
                        item.IsAvailableOffline = true;
                    }
                    else
                    {
                        item.IsAvailableOffline = await DataStore.Instance.GetDownloadCount(item.Id + "_downloaded") > 0 ? true : false;
                    }
                }
                return searchResult;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool getModuleResetForAccount()
        {
            AccountInfo account = this.getAccountInfoIfExistsSync();
            if (account != null)
            {
                return account.ModuleResetEnabled;
            }
            return false;
        }

        private UserInfo getUserInfoIfExistsSync()
        {
            // These wrappers block the caller until the cache lookup ends. Task.Run keeps the
            // await off the caller's context, which would otherwise deadlock if called from the UI
            // thread.
            Task<UserInfo> task = Task.Run(async () => { return await getUserInfoIfExists();});
            task.Wait();
            return task.Result;
        }

        public String getUserUILocale()
        {
            UserInfo user =  getUserInfoIfExistsSync();
            if (user != null)
            {
                return user.UILocale;
            }
            return null;
        }

        public AccountInfo getAccountInfoIfExistsSync()
        {
            Task<AccountInfo> task = Task.Run(async () => { return await getAccountInfoIfExists(); });
            task.Wait();
            return task.Result;
        }

        public Tuple<bool,bool,bool,bool> getImmersiveListsDetails()
        {
            Task<Tuple<bool, bool, bool, bool>> task = Task.Run(async () => { return await getImmersiveListsDetailsIfAvailable(); });
            task.Wait();
            return task.Result;
        }

        public String getAccountLocale()
        {
            AccountInfo account = this.getAccountInfoIfExistsSync();
            if (account != null)
            {
                return account.Locale;
            }
            return null;
        }

        public String getUserContentLocale()
        {
            UserInfo user = this.getUserInfoIfExistsSync();
            if (user != null)
            {
                return user.ContentLocale;
            }
            return null;
        }

        public async Task UpdateAccountInfo(bool shouldFetchFromServer = false)
        {
            try
            {
                // UseCache is the negation of shouldFetchFromServer. The default of false returns
                // cached data at once and refreshes it in the background.
                var accountInfo = await DataStore.Instance.GetObjectAndUpdate<AccountInfo>("accountInfo", FetchFunctions.GetAccountInfo, !shouldFetchFromServer);
                if(accountInfo == null)
                {
                    return;
                }
                Helper.Instance.SetShouldShowEffectivenessIndex(accountInfo.ShowEffectiveness);
                // Flushing saves the account to disk so that it is still there offline on the next
                // start.
                await DataStore.Instance.FlushObject("accountInfo", accountInfo);
                Helper.Instance.PopulateTerminologies(accountInfo);
                if (accountInfo?.AccountTerminologies != null)
                {
                    ReactiveUI.ReactiveList<Terminology> terms = accountInfo?.AccountTerminologies;
                    ISecuredDataProvider provider = Xamarin.Forms.DependencyService.Get<ISecuredDataProvider>();
                    List<string> termKeys = new List<string>();
                    // Each terminology is stored under "term0", "term1", and so on as
                    // "EntityType,Locale,Name,PluralName". Three terms are written as term0 to
                    // term2, and the index record holds "term0,term1,term2". The fields are joined
                    // with commas and are not escaped.
                    for (int i = 0; i < terms.Count; i++)
                    {
                        string termKey = "term" + i.ToString();
                        string termValue = terms[i].EntityType + "," + terms[i].Locale + "," + terms[i].Name + "," + terms[i].PluralName;
                        termKeys.Add(termKey);
                        provider.StoreRecord(termKey, termValue);
                    }
                    // The index is written after all the terms, so it only ever names records that
                    // are already stored.
                    provider.StoreRecord(Helper.EXTENSION_TERMINOLOGIES, string.Join(",", termKeys));
                }
            }
            catch(Exception ex)
            { }
        }

        public async Task<ReactiveList<T>> getNextData<T>(PaginatedObject<T> po, String key, CancellationTokenSource tokenSource, bool useCache = true) where T : PrimeJsonApiResponseBase
        {
            // A null token source counts as cancelled and gives an empty list, not null. Po.Next
            // being null means the last page has been reached.
            if (tokenSource != null && !tokenSource.IsCancellationRequested)
            {
                if (po.Next == null)
                {
                    return new ReactiveList<T>();
                }
                return await this.GetNextDataFromServer<T>(po, key, tokenSource);
            }
            return new ReactiveList<T>();
        }

        public async Task<ReactiveList<T>> GetNextDataFromServer<T>(PaginatedObject<T> po, String key, CancellationTokenSource tokenSource) where T : PrimeJsonApiResponseBase
        {
            if (tokenSource != null && !tokenSource.IsCancellationRequested)
            {
                // URL string format
                string nexturl = po.Next;

                HttpResponseMessage resp = await po.GetNextData(key);
                
                if (resp != null)
                {
                    try
                    {
                        var result = await jsonApiConverter.ConvertPaginatedList<T>(resp, key, tokenSource);
                        JToken jToken = result.Item2;
                        string next = jToken.SelectToken("$.next")?.ToObject<string>();
                        po.Next = next;
                        //iterate over result.Item1 and mark IsAvailableOffline as appropriate
                        ReactiveList<T> dataList = result.Item1; ;
                        List<T> dataItems = new List<T>();
                        // The items are copied while the list is locked, so the awaits in the loop
                        // below never hold the lock or walk a list that may change.
                        lock(dataList)
                        dataItems.AddRange(dataList);
                        foreach (PrimeJsonApiResponseBase item in dataItems)
                        {
                            if (item is LearningObject)
                            {
                                (item as LearningObject).IsAvailableOffline = await DataStore.Instance.GetFromCache(item.Id+"_downloaded", "") == "true" ? true : false;
                            }
                            else if (item is Recommendation)
                            {
                                LearningObject lo = (item as Recommendation).LO;
                                // A recommendation's offline flag goes on its inner learning
                                // object, but it is looked up by the recommendation's own id.
                                lo.IsAvailableOffline = await DataStore.Instance.GetFromCache(item.Id + "_downloaded", "") == "true" ? true : false;
                            }
                        }

                        // The full data for the same page is fetched in the background and is not
                        // awaited.
                        _ = Task.Run(() => { this.GetCompleteNextLOs<T>(key, nexturl, tokenSource); }, tokenSource.Token);

                        Helper.Instance.SetObjectInStore(key, dataList);

                        return dataList;
                    }
                    catch (Exception ex)
                    {
                        return new ReactiveList<T>();
                    }
                }
            }
            return new ReactiveList<T>();
        }

        async Task GetCompleteNextLOs<T>(String key, string url, CancellationTokenSource tokenSource) where T : PrimeJsonApiResponseBase
        {
            if (tokenSource != null && !tokenSource.IsCancellationRequested)
            {
                //only fetch for learning objects
                if (typeof(T) != typeof(LearningObject))
                {
                    return;
                }

                try
                {
                    HttpResponseMessage resp = await apiService.UserInitiated.GetNextCompleteLO(url,Authorize.Instance.getAuthForHeader(), tokenSource.Token);
                    await jsonApiConverter.ConvertPaginatedList<T>(resp, key, tokenSource);
                }
                catch (Exception ex)
                {
                }
            }
        }

        private PaginatedObject<LearningObject> getLOIfExistsSync(string key)
        {
            Task<PaginatedObject<LearningObject>> task = Task.Run(async () => { return await getLOIfExists(key); });
            task.Wait();
            return task.Result;
        }

        public async Task<List<string>> getListOfDownloadedLO()
        {
            List<string> loList = new List<string>();
            var loOnlinePo = await getLOIfExists("MyOfflineLearning");
            if(loOnlinePo != null)
            {
                loOnlinePo.Data.All(x =>
                {
                    loList.Add(x.Id);
                    return true;
                });
            }

            // The offline list is awaited, but the job aid list goes through the blocking wrapper;
            // both are added to a single list of ids.
            var loJobAidPo = this.getLOIfExistsSync("MyOfflineJobAid");
            if (loJobAidPo != null)
            {
                loJobAidPo.Data.All(x =>
                {
                    loList.Add(x.Id);
                    return true;
                });
            }
            return loList;
        }

        private PaginatedObject<V> CopyOfflineLearningToStore<V>(string key, PaginatedObject<V> result) where V : PrimeJsonApiResponseBase
        {
            ReactiveList<V> loList = new ReactiveList<V>();
            foreach (V item in result.Data)
            {
                // Each item is copied into the shared object store under its own key, so both this
                // list and single-object lookups use the same instances.
                loList.Add(Helper.Instance.CopyToObjectStore<V>(item.Key, item));
            }
            PaginatedObject<V> newResult = new PaginatedObject<V>();
            newResult.Data = loList;
            Helper.Instance.SetObjectInStore(key, newResult);
            return newResult;

        }

        public async Task<V> GetObjectAndUpdate<V>(string key, Func<Task<HttpResponseMessage>> fetchFunc, Boolean useCache = true, Boolean isPersistent = false) where V : PrimeJsonApiResponseBase
        {
            if (!Helper.Instance.TokenSource.IsCancellationRequested)
            {
                // With the cache, the stored or offline value is returned now, and the server
                // result arrives later through the background task; the value returned can
                // therefore be null or stale.
                if (useCache)
                {
                    // The offline store is read only when memory holds nothing for this key, so an
                    // object already in memory always wins.
                    if (!Helper.Instance.objectStore.ContainsKey(key))
                    {
                       await FetchFromOfflineStore<V>(key, true);
                    }
                    _ = Task.Run(() => { this.GetObjectFromServer<V>(key, fetchFunc, isPersistent); }, Helper.Instance.TokenSource.Token);
                    return Helper.Instance.GetObjectFromStore<V>(key);
                }
                return await GetObjectFromServer<V>(key, fetchFunc, isPersistent);
            }
            // Cancellation on the shared helper token gives default, which is null for these
            // reference types.
            return default(V);
        }

        private async Task<V> GetObjectFromServer<V>(string key, Func<Task<HttpResponseMessage>> fetchFunc, Boolean isPersistent) where V : PrimeJsonApiResponseBase
        {
            if (!Helper.Instance.TokenSource.IsCancellationRequested)
            {
                HttpResponseMessage resp = await fetchFunc();

                if (resp != null)
                {
                    try
                    {
                        V obj = await jsonApiConverter.Convert<V>(resp, key);
                        // Only persistent objects are written to disk; the rest stay in memory
                        // until the next fetch.
                        if (isPersistent)
                        {
                            await this.FlushObject<V>(key, obj);
                        }
                        return obj;
                    }
                    catch (Exception ex)
                    {
                        return default(V);
                    }
                }
            }
            return default(V);
        }

        public async Task<ReactiveList<V>> GetObjectListAndUpdate<V>(string key, Func<Task<HttpResponseMessage>> fetchFunc, CancellationTokenSource tokenSource) where V : PrimeJsonApiResponseBase
        {
            if (tokenSource != null && !tokenSource.IsCancellationRequested)
            {
                // Works the same way as GetObjectAndUpdate, except that there is no option to skip
                // the cache.
                if (!Helper.Instance.objectStore.ContainsKey(key))
                {
                    await FetchFromOfflineStore<ReactiveList<V>>(key, true);
                }
                _ = Task.Run(() => { this.GetObjectListFromServer<V>(key, fetchFunc, tokenSource); }, tokenSource.Token);
                return Helper.Instance.GetObjectFromStore<ReactiveList<V>>(key);
            }
            else
            {
                return null;
            }
        }
               
        
        private async Task<ReactiveList<V>> GetObjectListFromServer<V>(string key, Func<Task<HttpResponseMessage>> fetchFunc, CancellationTokenSource tokenSource) where V : PrimeJsonApiResponseBase
        {
            if (tokenSource != null && !tokenSource.IsCancellationRequested)
            {
                HttpResponseMessage resp = await fetchFunc();

                if (resp != null)
                {
                    try
                    {
                        return await jsonApiConverter.ConvertList<V>(resp, key, tokenSource);
                    }
                    catch (Exception ex)
                    {
                        return null;
                    }
                }
            }
            return null;
        }

        public async Task<PaginatedObject<V>> GetPaginatedObjectAndUpdate<V>(string key, string param, Func<Task<HttpResponseMessage>> fetchFunc, CancellationTokenSource tokenSource, string offlineKey, Boolean useCache = true) where V : PrimeJsonApiResponseBase
        {
            if (tokenSource != null && !tokenSource.IsCancellationRequested)
            {
                var platformService = Xamarin.Forms.DependencyService.Get<IPlatformServices>();
                // Without a network, a list with an offline key is built from downloaded content;
                // a list without one returns null, so callers must handle null.
                if (!platformService.CheckNetworkConnection())
                {
                    if (!String.IsNullOrEmpty(offlineKey))
                    {
                        return await this.FetchOfflineLearning<V>(key, offlineKey);
                    }
                    else
                    {
                        return null;
                    }
                }
                // With a cached copy the stored object is returned at once, and the server refresh
                // runs in the background and replaces it later. Pass useCache false to wait for
                // the server.
                if (Helper.Instance.objectStore.ContainsKey(key) && useCache)
                {
                    Helper.Instance.taskList.Add(Task.Run(() => { this.GetPaginatedObjectFromServer<V>(key, param, fetchFunc, offlineKey, tokenSource); }, tokenSource.Token));
                    return Helper.Instance.GetObjectFromStore<PaginatedObject<V>>(key);
                }
                return await this.GetPaginatedObjectFromServer<V>(key, param, fetchFunc, offlineKey, tokenSource);
            }
            return null;
        }

        public async Task<PaginatedObject<V>> GetPaginatedObjectFromServer<V>(string key, string param, Func<Task<HttpResponseMessage>> fetchFunc, string offlineKey, CancellationTokenSource tokenSource, bool fetchCompleteLO = true) where V : PrimeJsonApiResponseBase
        {
            if (tokenSource != null && !tokenSource.IsCancellationRequested)
            {
                HttpResponseMessage resp = await fetchFunc();

                if (resp != null)
                {
                    try
                    {
                        // The old entry is cleared before conversion, so a conversion failure
                        // leaves no stale copy under this key.
                        Helper.Instance.RemoveKeyFromStore(key);
                        PaginatedObject<V> result = await jsonApiConverter.ConvertPaginatedObject<V>(resp, key, tokenSource);
                        if (fetchCompleteLO)
                        {
                            // Full learning object data is loaded in the background after the
                            // first page; the page is returned without waiting for it.
                            Helper.Instance.taskList.Add(Task.Run(() => GetCompleteLOs<V>(key, param, tokenSource), tokenSource.Token));
                        }
                        Helper.Instance.SetObjectInStore(key, result);
                        return result;
                    }
                    catch (Exception ex)
                    {
                        return null;
                    }
                }
                else
                {
                    // A null response falls back to downloaded content just as the offline path
                    // above does.
                    if (!String.IsNullOrEmpty(offlineKey))
                    {
                        return await this.FetchOfflineLearning<V>(key, offlineKey);
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            return null;
        }
      
        public async Task<List<string>> GetObjectsWithIds(string key, List<string> ids, CancellationTokenSource tokenSource)
        {
            if (tokenSource != null && !tokenSource.IsCancellationRequested)
            {
                var offlineService = ((IDependencyResolver)Splat.Locator.CurrentMutable).GetService<INavigationService>();
                int counter = 0;
                // Ids are sent in batches of ten; the batch holding ids 10 to 19 is cached under
                // key + "_10", and its full fetch starts after its minimal fetch. A failed batch
                // is skipped and the loop still moves on.
                while (counter < ids.Count)
                {
                    string loIds = string.Join(",", ids.Skip(counter).Take(10));
                    try
                    {
                        HttpResponseMessage response = await apiService.UserInitiated.GetMinimalLOsWithIds(loIds, Authorize.Instance.getAuthForHeader(), tokenSource.Token);
                        await jsonApiConverter.ConvertList<LearningObject>(response, key + "_" + counter, tokenSource);
                    }
                    catch (Exception ex)
                    { }
                    // The lambda captures a copy, so each background fetch keeps its own batch
                    // offset while the loop keeps adding to counter.
                    int batchOffset = counter;
                    _ = Task.Run(() => { GetCompleteLOsWithIds(key + "_" + batchOffset, loIds, tokenSource); }, tokenSource.Token);
                    counter += 10;
                }
                
            }
            // The same id list is always returned; the caller gets the results through the cache
            // keys, not through this value.
            return ids;
        }
    }
}
