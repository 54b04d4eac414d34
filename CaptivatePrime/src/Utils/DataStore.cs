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
using System.Reactive.Linq;
using Newtonsoft.Json;
using Plugin.Connectivity;
using Xamarin.Forms;
using Refit;
using FFImageLoading.Cache;
using FFImageLoading;
using System.Net.Http.Headers;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Runtime.CompilerServices;
using CaptivatePrime.Utils;
using Microsoft.AppCenter.Crashes;
using CaptivatePrime;
using System.Text;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using CaptivatePrime.Views;
using FFImageLoading.Svg.Forms;

namespace CaptivatePrime.Utils
{
    public sealed partial class DataStore
    {
        /// <summary>
        /// The one instance shared by the whole process; every caller reaches it through Instance,
        /// and the private constructor keeps any other from being made.
        /// </summary>
        private static readonly DataStore instance;

        /// <summary>
        /// The static constructor runs once, when the type is first touched, and the runtime
        /// guarantees that even if several threads touch it at the same time, so the instance is
        /// built exactly once.
        /// </summary>
        static DataStore() { instance = new DataStore(); }
        /// <summary>
        /// Runs once, before any member can use the caches, so the Akavache setup below is in place
        /// for every later call.
        /// </summary>
        private DataStore()
        {
            // Akavache needs the application name before the caches are first used, because it
            // decides where the caches are stored; it is set here ahead of EnsureInitialized for
            // that reason.
            BlobCache.ApplicationName = "captivatePrime";
            BlobCache.EnsureInitialized();
            try
            {
                // Opens an SQLite blob cache on "lib.db" and disposes it at once, so the only
                // lasting effect is on the file itself. Any exception is swallowed, so a failure
                // here does not stop the singleton from being built.
                new SQLitePersistentBlobCache("lib.db").Dispose();
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// Shuts the Akavache caches down, which flushes pending writes, and blocks until that
        /// finishes. The static field keeps the instance reachable, so this can only run while the
        /// runtime finalizes objects at teardown.
        /// </summary>
        ~DataStore() { BlobCache.Shutdown().Wait(); }

        /// <summary>
        /// The shared instance; every other member in this class is reached through it.
        /// </summary>
        public static DataStore Instance { get { return instance; } }

        public void resetAPIService()
        {

        }

        /// <summary>
        /// Resolved from Splat's locator on every access rather than held in a field, so a service
        /// registered again later is picked up by the next call.
        /// </summary>
        private IPrimeApiService<IAuthPrimeApi> apiService
        {
            get { return ((IDependencyResolver)Locator.CurrentMutable).GetService<IPrimeApiService<IAuthPrimeApi>>(); }
        }

        /// <summary>
        /// Resolved per access like apiService. The converter turns API responses into model
        /// objects, and many calls below pass it a key under which the result is associated.
        /// </summary>
        private IJsonApiConverter jsonApiConverter
        {
            get { return ((IDependencyResolver)Locator.CurrentMutable).GetService<IJsonApiConverter>(); }
        }

        /// <summary>
        /// Keeps the chosen account under "previousSubDomain" both in the object store and in the
        /// user cache. GetAccountInfoFromCache reads the same key, checking the object store first.
        /// The returned string is the ToString of the Unit that FlushObject yields.
        /// </summary>
        public async Task<string> SaveSelectedSubdomain(AccountInfo ai)
        {
            Helper.Instance.SetObjectInStore("previousSubDomain", ai);
            var res = await FlushObject("previousSubDomain", ai);
            return res.ToString();
        }

        /// <summary>
        /// Turns any exception into an empty page. GetSearchResultsFromServer already catches its
        /// own failures and returns null, so callers can get null as well as an empty page.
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
        /// <summary>
        /// Same shape as getSearchResults: an empty page on an exception, but the inner method
        /// returns null on its own failures, so null also reaches the caller.
        /// </summary>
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

        /// <summary>
        /// The locale argument is fixed at "en". The converter gets the key "SocialBoardResults_"
        /// plus the search text, so each distinct query has its own key. Any failure, cancellation
        /// included, yields null.
        /// </summary>
        public async Task<PaginatedObject<SocialSearchObject>> GetSocialSearchResults(string searchText,CancellationTokenSource tokenSource)
        {
            try
            {
                var apiResponse = await apiService.UserInitiated.GetSocialSearchResults(searchText,"en",Authorize.Instance.getAuthForHeader(),tokenSource.Token);
                var res = await jsonApiConverter.ConvertPaginatedObject<SocialSearchObject>(apiResponse, $"SocialBoardResults_{searchText}", tokenSource);
                return res;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Returns the JSON body of the upload-info response as read by the converter; any failure
        /// yields null.
        /// </summary>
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
        /// <summary>
        /// Returns the raw body text of the signing call. The status code is not checked, so the
        /// body is returned whatever the status; only an exception (network or read) yields null.
        /// </summary>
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
        /// <summary>
        /// Converts the social search response into a page of posts keyed "searchResults" followed
        /// by the text; null on any failure or cancellation.
        /// </summary>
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
        /// <summary>
        /// Fetches search results, then marks which ones can be opened offline before returning the
        /// page. Null on any failure.
        /// </summary>
        async Task<PaginatedObject<SearchObject>> GetSearchResultsFromServer(string text, string filterParam,string langParam, CancellationTokenSource tokenSource)
        {
            try
            {
                var apiResponse = await apiService.UserInitiated.GetSearchResults(text, filterParam, langParam, Authorize.Instance.getAuthForHeader(), tokenSource.Token);
                var searchResult = await jsonApiConverter.ConvertPaginatedObject<SearchObject>(apiResponse, $"searchResults{text}", tokenSource);

                List<SearchObject> list;
                // The items are copied to a list while the page is locked, because the loop below
                // awaits, and a lock cannot be held across an await; the copy also lets other
                // threads change the page while the flags are set.
                lock (searchResult)
                {
                    list = searchResult.Data.ToList();
                }

                foreach (var item in list)
                {
                    // Items that are not job aids count as available offline outright. Job aids
                    // count only when a download count above zero is saved under
                    // "<id>_downloaded": count 2 gives true, while a missing key reads as 0
                    // (GetDownloadCount) and gives false.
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

        /// <summary>
        /// Blocks until the account is read (object store, then the user cache); false when no
        /// account is found.
        /// </summary>
        public bool getModuleResetForAccount()
        {
            AccountInfo account = this.getAccountInfoIfExistsSync();
            if (account != null)
            {
                return account.ModuleResetEnabled;
            }
            return false;
        }

        /// <summary>
        /// Runs the async lookup on a thread-pool thread and waits for it. Waiting there, rather
        /// than on the caller's context, keeps a UI thread that blocks here from deadlocking
        /// against the await's continuation. A failure surfaces as an AggregateException from Wait.
        /// </summary>
        private UserInfo getUserInfoIfExistsSync()
        {
            Task<UserInfo> task = Task.Run(async () => { return await getUserInfoIfExists();});
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// The user's UI locale, read synchronously; null when no user info is kept in the object
        /// store or the user cache.
        /// </summary>
        public String getUserUILocale()
        {
            UserInfo user =  getUserInfoIfExistsSync();
            if (user != null)
            {
                return user.UILocale;
            }
            return null;
        }

        /// <summary>
        /// Same blocking pattern as getUserInfoIfExistsSync; the result is null when neither the
        /// object store nor the two saved keys hold an account.
        /// </summary>
        public AccountInfo getAccountInfoIfExistsSync()
        {
            Task<AccountInfo> task = Task.Run(async () => { return await getAccountInfoIfExists(); });
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// Blocks on the saved immersive-list switches; the result is null when none were saved
        /// through SetImmersiveViewListDetails.
        /// </summary>
        public Tuple<bool,bool,bool,bool> getImmersiveListsDetails()
        {
            Task<Tuple<bool, bool, bool, bool>> task = Task.Run(async () => { return await getImmersiveListsDetailsIfAvailable(); });
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// The account's locale, or null when no account is kept.
        /// </summary>
        public String getAccountLocale()
        {
            AccountInfo account = this.getAccountInfoIfExistsSync();
            if (account != null)
            {
                return account.Locale;
            }
            return null;
        }

        /// <summary>
        /// The user's content locale, or null when no user info is kept.
        /// </summary>
        public String getUserContentLocale()
        {
            UserInfo user = this.getUserInfoIfExistsSync();
            if (user != null)
            {
                return user.ContentLocale;
            }
            return null;
        }

        /// <summary>
        /// With the default argument useCache is true, so a kept account is returned at once and
        /// the server copy arrives later in the background; with true the server is awaited.
        /// Example: UpdateAccountInfo(true) waits for FetchFunctions.GetAccountInfo before anything
        /// below runs. A null account stops the method, and any exception is swallowed.
        /// </summary>
        public async Task UpdateAccountInfo(bool shouldFetchFromServer = false)
        {
            try
            {
                var accountInfo = await DataStore.Instance.GetObjectAndUpdate<AccountInfo>("accountInfo", FetchFunctions.GetAccountInfo, !shouldFetchFromServer);
                if(accountInfo == null)
                {
                    return;
                }
                // Takes the effectiveness switch from the account just obtained, which on the
                // cached path can be the older kept copy.
                Helper.Instance.SetShouldShowEffectivenessIndex(accountInfo.ShowEffectiveness);
                // The account is read from memory first (getAccountInfoIfExists, and the helper's
                // stored account that pages and action bars read for the offline setting and the
                // theme), so the one just fetched replaces what an earlier sign-in left there.
                Helper.Instance.SetObjectInStore("accountInfo", accountInfo);
                Helper.Instance.setStoredAccountInfo(accountInfo);
                // Persists the account under "accountInfo", the key GetAccountInfo and
                // getAccountInfoIfExists read back on the next start.
                await DataStore.Instance.FlushObject("accountInfo", accountInfo);
                Helper.Instance.PopulateTerminologies(accountInfo);
                // The terminologies are also written to the secured data provider as flat strings.
                // Each term goes under "term0", "term1", and so on, as
                // "EntityType,Locale,Name,PluralName", and an index record under
                // Helper.EXTENSION_TERMINOLOGIES lists those keys; with two terms the index value
                // is "term0,term1".
                if (accountInfo?.AccountTerminologies != null)
                {
                    ReactiveUI.ReactiveList<Terminology> terms = accountInfo?.AccountTerminologies;
                    ISecuredDataProvider provider = Xamarin.Forms.DependencyService.Get<ISecuredDataProvider>();
                    List<string> termKeys = new List<string>();
                    for (int i = 0; i < terms.Count; i++)
                    {
                        string termKey = "term" + i.ToString();
                        string termValue = terms[i].EntityType + "," + terms[i].Locale + "," + terms[i].Name + "," + terms[i].PluralName;
                        termKeys.Add(termKey);
                        provider.StoreRecord(termKey, termValue);
                    }
                    provider.StoreRecord(Helper.EXTENSION_TERMINOLOGIES, string.Join(",", termKeys));
                }
            }
            catch(Exception ex)
            { }
        }

        /// <summary>
        /// Returns an empty list in three cases: a null or cancelled token source, or a page whose
        /// Next link is null, which marks the last page. Callers cannot tell these apart from the
        /// result.
        /// </summary>
        public async Task<ReactiveList<T>> getNextData<T>(PaginatedObject<T> po, String key, CancellationTokenSource tokenSource, bool useCache = true) where T : PrimeJsonApiResponseBase
        {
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

        /// <summary>
        /// Loads the page behind po.Next, moves po.Next on to the page after it, marks offline
        /// availability, and starts a background fetch of complete learning objects for the same
        /// page. Any failure yields an empty list, and po.Next is then left as it was.
        /// </summary>
        public async Task<ReactiveList<T>> GetNextDataFromServer<T>(PaginatedObject<T> po, String key, CancellationTokenSource tokenSource) where T : PrimeJsonApiResponseBase
        {
            if (tokenSource != null && !tokenSource.IsCancellationRequested)
            {
                // URL string format
                string nexturl = po.Next;

                // The link is captured before the request because po.Next is overwritten below
                // with the following page's link, while the background complete-object fetch must
                // ask for the page just loaded. A null response skips to the empty list at the
                // end.
                HttpResponseMessage resp = await po.GetNextData(key);
                
                if (resp != null)
                {
                    try
                    {
                        // The converter returns a pair: Item1 holds the page's items and Item2 the
                        // raw JSON. The next link is read from "$.next"; when absent it becomes
                        // null, and the next getNextData call then stops.
                        var result = await jsonApiConverter.ConvertPaginatedList<T>(resp, key, tokenSource);
                        JToken jToken = result.Item2;
                        string next = jToken.SelectToken("$.next")?.ToObject<string>();
                        po.Next = next;
                        //iterate over result.Item1 and mark IsAvailableOffline as appropriate
                        ReactiveList<T> dataList = result.Item1; ;
                        List<T> dataItems = new List<T>();
                        // The items are copied under the list's lock so the awaits in the loop
                        // below work on a stable snapshot.
                        lock(dataList)
                        dataItems.AddRange(dataList);
                        // Learning objects get their own offline flag from "<id>_downloaded";
                        // recommendations get the flag on their inner learning object, as the
                        // comment below notes. Items of other types are left untouched.
                        foreach (PrimeJsonApiResponseBase item in dataItems)
                        {
                            if (item is LearningObject)
                            {
                                (item as LearningObject).IsAvailableOffline = await DataStore.Instance.GetDownloadCount(item.Id + "_downloaded") > 0 ? true : false;
                            }
                            else if (item is Recommendation)
                            {
                                LearningObject lo = (item as Recommendation).LO;
                                // A recommendation's offline flag goes on its inner learning
                                // object, and it is looked up by that learning object's id.
                                lo.IsAvailableOffline = await DataStore.Instance.GetDownloadCount(lo.Id + "_downloaded") > 0 ? true : false;
                            }
                        }

                        // Runs without being awaited; GetCompleteNextLOs catches its own errors.
                        // It gets nexturl, the link of the page just converted, not the updated
                        // po.Next.
                        _ = Task.Run(() => { this.GetCompleteNextLOs<T>(key, nexturl, tokenSource); }, tokenSource.Token);

                        // The page's list goes under the key, replacing what was there.
                        // FillStoredItems looks this key up when the complete objects arrive, so
                        // they land on these items only if this entry is still in place then.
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

        /// <summary>
        /// Fetches the complete form of the page at url and copies it onto the items stored under
        /// key. Other item types return at once, and failures are swallowed.
        /// </summary>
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
                    var complete = await jsonApiConverter.ConvertPaginatedList<T>(resp, key, tokenSource);
                    FillStoredItems(key, complete.Item1);
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Blocks a thread-pool thread on getLOIfExists; null when neither the object store nor the
        /// user cache holds a list under the key.
        /// </summary>
        private PaginatedObject<LearningObject> getLOIfExistsSync(string key)
        {
            Task<PaginatedObject<LearningObject>> task = Task.Run(async () => { return await getLOIfExists(key); });
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// Collects the ids of both downloaded lists, learning first, then job aids. Duplicates are
        /// kept, and an empty list comes back when neither list exists. The job aid list is read
        /// through the blocking wrapper, which ties up a thread while this method awaits.
        /// </summary>
        public async Task<List<string>> getListOfDownloadedLO()
        {
            List<string> loList = new List<string>();
            var loOnlinePo = await getLOIfExists("MyOfflineLearning");
            if(loOnlinePo != null)
            {
                // All is used as a loop: the lambda returns true so every element is visited and
                // its id added.
                loOnlinePo.Data.All(x =>
                {
                    loList.Add(x.Id);
                    return true;
                });
            }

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

        /// <summary>
        /// Builds a new page whose items are the instances CopyToObjectStore hands back for each
        /// item's Key, so the list shares objects with the object store. The new page has no Next
        /// link, and it replaces whatever page was kept under the key.
        /// </summary>
        private PaginatedObject<V> CopyOfflineLearningToStore<V>(string key, PaginatedObject<V> result) where V : PrimeJsonApiResponseBase
        {
            ReactiveList<V> loList = new ReactiveList<V>();
            foreach (V item in result.Data)
            {
                loList.Add(Helper.Instance.CopyToObjectStore<V>(item.Key, item));
            }
            PaginatedObject<V> newResult = new PaginatedObject<V>();
            newResult.Data = loList;
            Helper.Instance.SetObjectInStore(key, newResult);
            return newResult;

        }

        /// <summary>
        /// Returns one object for the key, preferring the kept copy. Example with useCache: the key
        /// is missing from the object store but saved offline, so FetchFromOfflineStore puts the
        /// copy in the store, a background task refreshes it, and the stored instance is returned.
        /// With nothing kept, the server is awaited. A cancelled global token returns default.
        /// </summary>
        public async Task<V> GetObjectAndUpdate<V>(string key, Func<Task<HttpResponseMessage>> fetchFunc, Boolean useCache = true, Boolean isPersistent = false) where V : PrimeJsonApiResponseBase
        {
            if (!Helper.Instance.TokenSource.IsCancellationRequested)
            {
                // With the cache, the stored or offline value is returned now, and the server
                // result arrives later through the background task; the value returned can
                // therefore be stale.
                if (useCache)
                {
                    // toStore is true, so a saved copy found here lands in the object store and
                    // the check below sees it.
                    if (!Helper.Instance.objectStore.ContainsKey(key))
                    {
                       await FetchFromOfflineStore<V>(key, true);
                    }
                    // With nothing kept yet the server's object is waited for and kept, as
                    // GetObjectListAndUpdate does; when the server gives nothing, nothing is
                    // handed back.
                    if (!Helper.Instance.objectStore.ContainsKey(key))
                    {
                        var first = await this.GetObjectFromServer<V>(key, fetchFunc, isPersistent);
                        if (first == null)
                        {
                            return default(V);
                        }
                        // The server object is copied into the object store and the stored
                        // instance is read back, so callers and later refreshes share one
                        // instance.
                        Helper.Instance.CopyToObjectStore(key, first);
                        return Helper.Instance.GetObjectFromStore<V>(key);
                    }
                    // The server's object is copied into the stored one that is returned here, so
                    // what was bound to it shows the fresh values.
                    _ = Task.Run(async () =>
                    {
                        var fresh = await this.GetObjectFromServer<V>(key, fetchFunc, isPersistent);
                        if (fresh != null)
                        {
                            Helper.Instance.CopyToObjectStore(key, fresh);
                        }
                    }, Helper.Instance.TokenSource.Token);
                    return Helper.Instance.GetObjectFromStore<V>(key);
                }
                // Without the cache the server's object is returned directly; this path does not
                // put it into the object store.
                return await GetObjectFromServer<V>(key, fetchFunc, isPersistent);
            }
            return default(V);
        }

        /// <summary>
        /// Converts the fetched response into the object and, when isPersistent, saves it under the
        /// key. fetchFunc is called outside the try, so an exception it throws reaches the caller;
        /// a null response or a conversion or save failure gives default.
        /// </summary>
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

        /// <summary>
        /// Returns the list kept under the key, filling it first from the user cache or, failing
        /// that, from the server. Null only when the token source is null or cancelled.
        /// </summary>
        public async Task<ReactiveList<V>> GetObjectListAndUpdate<V>(string key, Func<Task<HttpResponseMessage>> fetchFunc, CancellationTokenSource tokenSource) where V : PrimeJsonApiResponseBase
        {
            if (tokenSource != null && !tokenSource.IsCancellationRequested)
            {
                if (!Helper.Instance.objectStore.ContainsKey(key))
                {
                    await FetchFromOfflineStore<ReactiveList<V>>(key, true);
                }
                // With nothing kept yet the server's list is waited for and kept; otherwise the
                // kept list is returned now and takes the server's items when they arrive.
                if (!Helper.Instance.objectStore.ContainsKey(key))
                {
                    var first = await this.GetObjectListFromServer<V>(key, fetchFunc, tokenSource);
                    if (first != null)
                    {
                        Helper.Instance.SetObjectInStore(key, first);
                    }
                    // The list is read back from the object store so callers get the stored
                    // instance; when the server gave nothing, this is whatever the store has for
                    // the key.
                    return Helper.Instance.GetObjectFromStore<ReactiveList<V>>(key);
                }
                // The background refresh replaces the kept list's contents in place rather than
                // swapping the entry, so the instance already handed back shows the server items.
                // A null server result leaves the list unchanged.
                _ = Task.Run(async () =>
                {
                    var fresh = await this.GetObjectListFromServer<V>(key, fetchFunc, tokenSource);
                    var kept = Helper.Instance.GetObjectFromStore<ReactiveList<V>>(key);
                    if (fresh != null)
                    {
                        // The lock is on the list object itself, the same object FillStoredItems
                        // and FilterList lock while they copy items, so readers never enumerate it
                        // halfway through Clear and AddRange.
                        lock (kept)
                        {
                            kept.Clear();
                            kept.AddRange(fresh);
                        }
                    }
                }, tokenSource.Token);
                return Helper.Instance.GetObjectFromStore<ReactiveList<V>>(key);
            }
            else
            {
                return null;
            }
        }
               
        
        /// <summary>
        /// Null when the token source is null or cancelled, when fetchFunc gives no response, or
        /// when conversion fails. An exception thrown by fetchFunc itself propagates.
        /// </summary>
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

        /// <summary>
        /// Picks a source for a page. Offline, the downloaded list under offlineKey is used, or
        /// null without one. Online with a kept page and useCache, the kept page is returned and
        /// refreshed in the background. Otherwise the server is awaited.
        /// </summary>
        public async Task<PaginatedObject<V>> GetPaginatedObjectAndUpdate<V>(string key, string param, Func<Task<HttpResponseMessage>> fetchFunc, CancellationTokenSource tokenSource, string offlineKey = null, Boolean useCache = true) where V : PrimeJsonApiResponseBase
        {
            if (tokenSource != null && !tokenSource.IsCancellationRequested)
            {
                var platformService = Xamarin.Forms.DependencyService.Get<IPlatformServices>();
                // The network check comes first, so no request is tried offline; with no network
                // and no offlineKey the result is null.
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
                // useCache false skips the kept page and waits for the server even when one
                // exists.
                if (Helper.Instance.objectStore.ContainsKey(key) && useCache)
                {
                    // Paging moved the stored page's next link on: the server's page gives it back,
                    // and its items, announced as one reset that the lists on screen follow. The
                    // stored page, which the lists hold, stays the one kept under the key.
                    var kept = Helper.Instance.GetObjectFromStore<PaginatedObject<V>>(key);
                    // The refresh task is added to Helper's task list rather than discarded.
                    Helper.Instance.taskList.Add(Task.Run(async () =>
                    {
                        var fresh = await this.GetPaginatedObjectFromServer<V>(key, param, fetchFunc, offlineKey, tokenSource);
                        if (fresh != null && kept != null)
                        {
                            // The next link is updated at once, off the main thread, before the
                            // items change, so a paging call after this point continues from the
                            // server's first page.
                            kept.Next = fresh.Next;
                            // The lists that follow the stored page are on screen: its items change
                            // on the main thread.
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                // ReactiveUI's SuppressChangeNotifications holds back the per-item
                                // events during Clear and AddRange and raises a single reset when
                                // the block is disposed, so lists on screen redraw once.
                                using (kept.Data.SuppressChangeNotifications())
                                {
                                    kept.Data.Clear();
                                    kept.Data.AddRange(fresh.Data);
                                }
                            });
                            // GetPaginatedObjectFromServer stored its own new page under the key;
                            // this puts the kept page back, so the entry stays the instance the
                            // screens hold. It can run before the main-thread swap above, which is
                            // harmless because the instance is the same.
                            Helper.Instance.SetObjectInStore(key, kept);
                        }
                    }, tokenSource.Token));
                    return kept;
                }
                // Nothing kept, or the cache is bypassed: the server page is awaited and stored
                // under the key by the call.
                return await this.GetPaginatedObjectFromServer<V>(key, param, fetchFunc, offlineKey, tokenSource);
            }
            return null;
        }

        /// <summary>
        /// Fetches and converts one page, stores it under the key and, when fetchCompleteLO is set,
        /// starts the background complete-object fetch. A null response falls back to the offline
        /// list when offlineKey is given.
        /// </summary>
        public async Task<PaginatedObject<V>> GetPaginatedObjectFromServer<V>(string key, string param, Func<Task<HttpResponseMessage>> fetchFunc, string offlineKey, CancellationTokenSource tokenSource, bool fetchCompleteLO = true) where V : PrimeJsonApiResponseBase
        {
            if (tokenSource != null && !tokenSource.IsCancellationRequested)
            {
                HttpResponseMessage resp = await fetchFunc();

                if (resp != null)
                {
                    try
                    {
                        // The old entry is removed before conversion and the new page stored after
                        // it, so a conversion failure leaves the key empty rather than holding the
                        // old page.
                        Helper.Instance.RemoveKeyFromStore(key);
                        PaginatedObject<V> result = await jsonApiConverter.ConvertPaginatedObject<V>(resp, key, tokenSource);
                        if (fetchCompleteLO)
                        {
                            // Runs in the background and is tracked in Helper's task list.
                            // GetCompleteLOs returns at once unless V is LearningObject and param
                            // is not empty.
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
                    // A null response is treated like having no network: the downloaded list under
                    // offlineKey when there is one.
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
      
        /// <summary>
        /// Requests minimal learning objects in batches of ten ids, each converted under
        /// "key_&lt;offset&gt;", and starts a complete-object fetch per batch. Example: 23 ids give
        /// batches at offsets 0, 10 and 20 of 10, 10 and 3 ids under "key_0", "key_10" and
        /// "key_20". The input list is returned unchanged; the results reach callers only through
        /// the converter's keys.
        /// </summary>
        public async Task<List<string>> GetObjectsWithIds(string key, List<string> ids, CancellationTokenSource tokenSource)
        {
            if (tokenSource != null && !tokenSource.IsCancellationRequested)
            {
                var offlineService = ((IDependencyResolver)Splat.Locator.CurrentMutable).GetService<INavigationService>();
                int counter = 0;
                while (counter < ids.Count)
                {
                    // Skip and Take cut the batch for this offset; the last batch can be shorter
                    // than ten.
                    string loIds = string.Join(",", ids.Skip(counter).Take(10));
                    try
                    {
                        HttpResponseMessage response = await apiService.UserInitiated.GetMinimalLOsWithIds(loIds, Authorize.Instance.getAuthForHeader(), tokenSource.Token);
                        await jsonApiConverter.ConvertList<LearningObject>(response, key + "_" + counter, tokenSource);
                    }
                    catch (Exception ex)
                    { }
                    // The offset is copied into a fresh local because the lambda below runs later;
                    // capturing counter itself would read the value after later increments.
                    int batchOffset = counter;
                    _ = Task.Run(() => { GetCompleteLOsWithIds(key + "_" + batchOffset, loIds, tokenSource); }, tokenSource.Token);
                    counter += 10;
                }
                
            }
            return ids;
        }

        /// <summary>
        /// Fetches complete objects for a comma-separated id batch and converts them under the
        /// batch's key. A null or cancelled token source returns at once, and failures are
        /// swallowed.
        /// </summary>
        public async Task GetCompleteLOsWithIds(string key, string ids, CancellationTokenSource tokenSource)
        {
            if (tokenSource == null || tokenSource.IsCancellationRequested)
            {
                return;
            }

            try
            {
                var response = await apiService.UserInitiated.GetCompleteLOsWithIds(ids, Authorize.Instance.getAuthForHeader(false), tokenSource.Token);
                await jsonApiConverter.ConvertList<LearningObject>(response, key, tokenSource, true);
            }
            catch (Exception e) { }
        }

        /// <summary>
        /// Returns the body text of a successful response, or an empty string when the response is
        /// null, has an error status, or cannot be read. An exception from fetchFunc itself
        /// propagates.
        /// </summary>
        public async Task<string> GetResponseForPlayerFromServer(Func<Task<System.Net.Http.HttpResponseMessage>> fetchFunc)
        {
            var response = await fetchFunc();
            if (response != null)
            {
                try
                {
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync();
                }
                catch (Exception e)
                {
                    return string.Empty;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Fetches the complete form of a page's learning objects with the same query as the page,
        /// and copies them onto the items stored under key. A null or cancelled token, another
        /// type, or an empty param returns at once, and failures are swallowed.
        /// </summary>
        public async Task GetCompleteLOs<V>(string key, string param, CancellationTokenSource tokenSource)
            where V : PrimeJsonApiResponseBase
        {
            if (tokenSource == null || tokenSource.IsCancellationRequested)
            {
                return;
            }

            if (typeof(V) != typeof(LearningObject))
            {
                return;
            }

            // By this point V is LearningObject, so the second test holds and the check returns
            // only when param is null or empty.
            if (string.IsNullOrEmpty(param) && typeof(V) != typeof(Recommendation))
            {
                return;
            }

            try
            {
                var response = await apiService.UserInitiated.GetCompleteLOs(param, Authorize.Instance.getAuthForHeader(false), tokenSource.Token);
                var complete = await jsonApiConverter.ConvertPaginatedObject<V>(response, key, tokenSource, true);
                FillStoredItems(key, complete.Data);
            }
            catch (Exception e) { }
        }

        /// <summary>
        /// Copies the complete objects into the items of the same id in the page or list stored
        /// under the key, which the lists on screen hold, so that they show the complete data.
        /// </summary>
        void FillStoredItems<V>(string key, IEnumerable<V> complete) where V : PrimeJsonApiResponseBase
        {
            Helper.Instance.objectStore.TryGetValue(key, out var stored);
            // The stored value may be a page or a bare list; a value of any other type, or no
            // value, makes both casts null and nothing is filled.
            var items = (stored as PaginatedObject<V>)?.Data ?? stored as ReactiveList<V>;
            if (items == null)
            {
                return;
            }
            List<V> shown;
            // The shown items are snapshotted under the list's lock, so the copying below does not
            // hold the lock.
            lock (items)
            {
                shown = items.ToList();
            }
            foreach (var item in complete)
            {
                // Every shown item with the complete item's id is filled, not just the first, and
                // the complete item itself is skipped when it is already in the list. Example:
                // "catalog_0" shows A (id 1) and B (id 2); a complete object with id 2 is copied
                // onto B only.
                foreach (var same in shown.Where(x => x != null && x != item && x.Id == item.Id))
                {
                    Helper.Instance.CopyObject(same, item);
                }
            }
        }

        /// <summary>
        /// Loads the offline learning stored for the key.
        /// </summary>
        /// <returns>The offline learning, or null if it is not found.</returns>
        /// <param name="key">The key into the cache.</param>
        /// <param name="offlineKey">The offline key.</param>
        /// <typeparam name="V">Object type.</typeparam>
        private async Task<PaginatedObject<V>> FetchOfflineLearning<V>(string key, string offlineKey)
            where V : PrimeJsonApiResponseBase
        {
            // Only KeyNotFoundException becomes null; LoadOfflineLearning also throws it when the
            // saved page has no Data. Other exceptions propagate.
            try
            {
                return await this.LoadOfflineLearning<V>(key, offlineKey);
            }
            catch (KeyNotFoundException)
            {
                return default;
            }
        }

        /// <summary>
        /// Checks the system response status code. IF 401, unauth call made.
        /// </summary>
        /// <param name="fetchFunc">API Call.</param>
        /// <returns></returns>
        public async Task CheckSystemStatus(Func<Task<System.Net.Http.HttpResponseMessage>> fetchFunc)
        {
            // fetchFunc runs outside the try, so its own exceptions reach the caller, and a null
            // response is ignored.
            var response = await fetchFunc();
            try
            {
                if (response != null)
                {
                    response.EnsureSuccessStatusCode();
                }
            }
            catch
            {
                // Only a 401 is acted on; other error statuses are swallowed here. The response is
                // not null in this block, because the try only throws after the null check passes.
                if (response.StatusCode.Equals(System.Net.HttpStatusCode.Unauthorized))
                {
                    var responseJson = await jsonApiConverter.ExtractJsonContent(response);
                    // A "USER_STATE_INVALID" code signs the user out first; the SecurityException
                    // below is thrown for every 401 either way.
                    if (responseJson.SelectToken("$.code")?.ToString() == "USER_STATE_INVALID")
                    {
                        Helper.Instance.Signout();
                    }
                    throw new SecurityException("SecurityError"); ;
                }
            }
        }

        /// <summary>
        /// GET the Iframely detail data for the passed URL.
        /// </summary>
        /// <returns>The iframely data.</returns>
        /// <param name="url">URL.</param>
        public async Task<JToken> GetIframelyData(string url, Func<Task<System.Net.Http.HttpResponseMessage>> fetchFunc)
        {
            // The JSON is kept in the object store under the URL itself. The status code is not
            // checked, so an error body is kept and returned too.
            var response = await fetchFunc();
            var responseJson = await jsonApiConverter.ExtractJsonContent(response);

            Helper.Instance.SetObjectInStore(url, responseJson);
            return responseJson;
        }

        /// <summary>
        /// Returns the response text of fetchFunc; GetStringResponse throws on an error status.
        /// </summary>
        public async Task<string> GetDataForKey(string key, Func<Task<System.Net.Http.HttpResponseMessage>> fetchFunc, bool force = false)
        {
            return await GetStringResponse(fetchFunc);
        }

        /// <summary>
        /// Removes the saved queue of player calls; only a missing key is caught.
        /// </summary>
        public void ClearLRSPost()
        {
            try
            {
                BlobCache.UserAccount.InvalidateObject<List<Tuple<string, string, string, string>>>("LRSPost");
            }
            catch (KeyNotFoundException) { }
        }

        /// <summary>
        /// Gets the cached mapping path for a content or content structure key.
        /// </summary>
        /// <returns>The mapping path.</returns>
        /// <param name="key">Key.</param>
        public async Task<string> getMappingPath(string key)
        {
            string basePath = null;
            string mappingKey = null;
            if (key.Contains("/content/"))
            {
                basePath = key.Split(new string[] { "/content/" }, StringSplitOptions.None)[0];
                mappingKey = basePath + "/content";
            }
            else if (key.Contains("/contentStructureInfo.json"))
            {
                basePath = key.Split(new string[] { "/contentStructureInfo.json" }, StringSplitOptions.None)[0];
                mappingKey = basePath;
            }

            return await GetFromCache(mappingKey, "");
        }

        /// <summary>
        /// Blocks until the download count under "&lt;key&gt;_downloaded" is read; true only when
        /// it is above zero.
        /// </summary>
        public bool IfExistsOffline(string key)
        {
            var task = Task.Run(async () => await GetDownloadCount(key + "_downloaded") > 0);
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// Empties the user cache, the in-memory cache and the object store; any exception is
        /// swallowed.
        /// </summary>
        public void invalidateData()
        {
            try
            {
                BlobCache.UserAccount.InvalidateAll();
                BlobCache.InMemory.InvalidateAll();
                Helper.Instance.InvalidateStore();
            }
            catch (Exception e) { }
        }

        /// <summary>
        /// Searches both downloaded lists, learning and job aids, for the id.
        /// </summary>
        private async Task<bool> checkIfLOEntryExistsInMyLearning(string loid)
        {
            var downloadedList = await getListOfDownloadedLO();
            return downloadedList.Contains(loid);
        }

        /// <summary>
        /// Removes the key from the user cache only; the object store keeps its copy.
        /// </summary>
        public void ClearCacheEntry(string key)
        {
            BlobCache.UserAccount.Invalidate(key);
        }

        /// <summary>
        /// Inserts the object into the user cache and flushes the cache.
        /// </summary>
        /// <returns>Unit.</returns>
        /// <param name="key">The key into the cache.</param>
        /// <param name="x">The object to store.</param>
        private async Task<Unit> UpdateASync<T>(string key, T x)
        {
            // The flush after the insert pushes the write to disk, so it survives the app being
            // killed.
            await BlobCache.UserAccount.InsertObject(key, x);
            await BlobCache.UserAccount.Flush();

            return Unit.Default;
        }

        /// <summary>
        /// Reads "previousSubDomain", the account saved by SaveSelectedSubdomain: the object store
        /// first, then the user cache. Null on any failure, including a missing key.
        /// </summary>
        private async Task<AccountInfo> GetAccountInfoFromCache()
        {
            try
            {
                string previousSubDomain = "previousSubDomain";
                if (Helper.Instance.objectStore.ContainsKey(previousSubDomain))
                {
                    return Helper.Instance.GetObjectFromStore<AccountInfo>(previousSubDomain);
                }

                return await BlobCache.UserAccount.GetObject<AccountInfo>(previousSubDomain);
            }
            catch (Exception e) { }
            return null;
        }

        /// <summary>
        /// Gets the user info by ID from the local cache.
        /// </summary>
        /// <returns>The user info by I.</returns>
        public async Task<UserInfo> GetUserInfoByID()
        {
            try
            {
                var userobject = await BlobCache.UserAccount.GetObject<UserInfo>(Authorize.Instance.getUserID() + "_user");
                return userobject;
            }
            catch (Exception e)
            {

            }
            return null;
        }

        /// <summary>
        /// The four module switches in the order gamification, social, offline, module reset.
        /// </summary>
        static Tuple<bool, bool, bool, bool> getEnabledStatus(Config config)
        {
            return Tuple.Create(config.GamificationEnabled, config.EnableSocialLearning, config.EnableOffline, config.ModuleResetEnabled);
        }

        /// <summary>
        /// The object store's "tenant_config" is used when present, otherwise the saved one. A
        /// missing or unreadable config yields four false switches.
        /// </summary>
        public async Task<Tuple<bool, bool, bool, bool>> GetEnabledModulesList()
        {
            try
            {
                string tenantConfig = "tenant_config";
                if (Helper.Instance.objectStore.ContainsKey(tenantConfig))
                {
                    var cfg = Helper.Instance.GetObjectFromStore<Config>(tenantConfig);
                    return getEnabledStatus(cfg);
                }

                var configObjects = await BlobCache.UserAccount.GetObject<Config>(tenantConfig);
                return getEnabledStatus(configObjects);
            }
            catch (Exception e) { }

            return new Tuple<bool, bool, bool, bool>(false, false, false, false);
        }

        /// <summary>
        /// Returns null rather than throwing when nothing was saved or the entry cannot be read.
        /// </summary>
        public async Task<Tuple<bool, bool, bool, bool>> GetImmersiveViewListDetails()

        {

            try

            {
                var retVal = await BlobCache.UserAccount.GetObject<Tuple<bool, bool, bool, bool>> ("ImmersiveListDetails");
                return retVal;
            }
            catch(Exception )
            {

            }

            return null;
        }
        /// <summary>
        /// Flushes right after the insert so the switches are on disk before the call completes.
        /// </summary>
        public async Task SetImmersiveViewListDetails(Tuple<bool, bool, bool, bool> immersiveListDetails)
        {
            await BlobCache.UserAccount.InsertObject<Tuple<bool, bool, bool, bool>>("ImmersiveListDetails", immersiveListDetails);
            await BlobCache.UserAccount.Flush();
        }
        /// <summary>
        /// Reads the account saved under "accountInfo"; null on any failure.
        /// </summary>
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
        /// <summary>
        /// Inserts without a flush; the bytes reach disk with the cache's next flush.
        /// </summary>
        public async Task SetAccountLogo(byte[] bytes)
        {
            await BlobCache.UserAccount.Insert("accountLogoImage", bytes);
        }
        /// <summary>
        /// An insert failure is swallowed, and the flush after it still runs.
        /// </summary>
        public async Task<Unit> SetObjectDb<T>(string key, T data)
        {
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

        /// <summary>
        /// Only a missing key becomes null; other read errors propagate.
        /// </summary>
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
      
        /// <summary>
        /// The saved page under the key, or null on any failure.
        /// </summary>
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
        
        /// <summary>
        /// Refills the list kept under "{key}_list" in place with the saved items, each swapped for
        /// the object store's instance under its Key, so screens bound to that list update. The
        /// page returned wraps the same list. Any failure yields null.
        /// </summary>
        public async Task<PaginatedObject<V>> GetOfflineList<V>(string offlineKey, string key) where V : PrimeJsonApiResponseBase

        {
            try
            {
                var retVal = await BlobCache.UserAccount.GetObject<PaginatedObject<V>>(offlineKey);
                var offlineList = Helper.Instance.GetObjectFromStore<ReactiveList<V>>($"{key}_list");
                offlineList.Clear();
                foreach(var item in retVal.Data)
                {
                    offlineList.Add(Helper.Instance.CopyToObjectStore(item.Key, item));
                }
                return new PaginatedObject<V> { Data = offlineList };
            }

            catch(Exception ex)
            {

            }

            return null;
        }
        /// <summary>
        /// Invalidates only the in-memory Akavache cache; the user cache and the object store keep
        /// their copies.
        /// </summary>
        public async Task DeleteObject(string key)
        {
            await BlobCache.InMemory.Invalidate(key);
        }

        /// <summary>
        /// Same effect as DeleteObject: the in-memory cache entry for the key is dropped.
        /// </summary>
        public async Task DeleteVariantObject(string key)
        {
            await BlobCache.InMemory.Invalidate(key);
        }
     
        /// <summary>
        /// Drops "&lt;key&gt;_modules" from the in-memory cache only.
        /// </summary>
        public async Task DeleteModules(string key)
        {
            await BlobCache.InMemory.Invalidate($"{key}_modules");
        }

        /// <summary>
        /// With toCopy, a value found is also copied into the object store under the same key. A
        /// missing key gives default; other exceptions propagate.
        /// </summary>
        public async Task<V> GetObjectDb<V>(string key, bool toCopy)
        {
            try
            {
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

        /// <summary>
        /// Removes the entry whose Key equals loid from the downloaded list of its type:
        /// MyOfflineJobAid for job aids, MyOfflineLearning for the rest. loid is matched against
        /// Key, not Id.
        /// </summary>
        public async Task<Unit> StoreOfflineJobAidMetadata(string loid, LearningObjectType lotype)
        {
            PaginatedObject<LearningObject> myJobAidList = null;
            string userJobAidKey = "";
            if(lotype == LearningObjectType.jobAid)
            {
                userJobAidKey = "MyOfflineJobAid"; 
            }
            else
            {
                userJobAidKey = "MyOfflineLearning";
            }
            
            try
            {
                // The object store's list is used when present; otherwise the saved one, copied
                // into the store first so both hold the same instances.
                if(Helper.Instance.objectStore.ContainsKey(userJobAidKey))
                {
                    myJobAidList = Helper.Instance.GetObjectFromStore<PaginatedObject<LearningObject>>(userJobAidKey);
                }
                else
                {
                    // A missing key makes the read throw KeyNotFoundException, which the catch at
                    // the end swallows, so there is nothing to remove and the method returns.
                    var pulledObject = await Akavache.BlobCache.UserAccount.GetObject<PaginatedObject<LearningObject>>(userJobAidKey).FirstOrDefaultAsync();
                    if (pulledObject != null && pulledObject.Data != null)
                    {
                        myJobAidList = CopyOfflineLearningToStore(userJobAidKey, pulledObject);
                    }
                    else
                    {
                        myJobAidList = pulledObject;
                    }
                }

                if(myJobAidList != null)
                {
                    // The entries whose Key is not loid are kept. The three branches below depend
                    // on how many remain.
                    List<LearningObject> newJobAidsToUpdate = myJobAidList.Data.Where((arg) => arg.Key != loid).ToList();
                    int updatedJobAidsCount = newJobAidsToUpdate.Count;
                    // When no entry matches loid, the list would come out unchanged, so nothing
                    // is written.
                    if (myJobAidList.Data.ToList().Count == updatedJobAidsCount)
                    {
                        return await Task.Run(() => { return Unit.Default; });
                    }
                    else
                    {
                        // When every entry matches, the key is dropped from both the in-memory
                        // store and the Akavache cache, rather than storing an empty list.
                        if(updatedJobAidsCount == 0)
                        {
                            Helper.Instance.RemoveKeyFromStore(userJobAidKey);
                            await Akavache.BlobCache.UserAccount.Invalidate(userJobAidKey);
                            return await Task.Run(() => { return Unit.Default; });
                        }
                        // Otherwise the stored list is replaced by the remaining entries and
                        // written back under the same key.
                        myJobAidList.Data = new ReactiveList<LearningObject>(newJobAidsToUpdate);
                        await FlushObject(userJobAidKey, myJobAidList);
                    }
                }
            }
            catch (KeyNotFoundException)
            {

            }

            return await Task.Run(() => { return Unit.Default; });
        }

        /// <summary>
        /// Adds the item to MyOfflineLearning unless either downloaded list already has its id, in
        /// which case UpdateMyLearningObject replaces that entry, so an id is not listed twice.
        /// </summary>
        public async Task<Unit> StoreMyLearningMetaInformation(LearningObject loObject)
        {
            if(await checkIfLOEntryExistsInMyLearning(loObject.Id))
            {
                return await UpdateMyLearningObject(loObject);
            }
            ReactiveList<LearningObject> myLearningList = new ReactiveList<LearningObject>();
            myLearningList.Add(loObject);
            PaginatedObject<LearningObject> pulledObject = null;
            string userAssignmentKey = "MyOfflineLearning";
            try
            {
                // The list is taken from the object store or loaded from the user cache and copied
                // into the store, so the append below also changes what screens bound to the list
                // show.
                if (Helper.Instance.objectStore.ContainsKey(userAssignmentKey))
                {
                    pulledObject = Helper.Instance.GetObjectFromStore<PaginatedObject<LearningObject>>(userAssignmentKey);
                }
                else
                {
                    var dataPresent = await Akavache.BlobCache.UserAccount.GetObject<PaginatedObject<LearningObject>>(userAssignmentKey).FirstOrDefaultAsync();
                    if (dataPresent != null && dataPresent.Data != null)
                    {
                        pulledObject = CopyOfflineLearningToStore(userAssignmentKey, dataPresent);
                    }
                    else
                    {
                        pulledObject = dataPresent;
                    }
                
                }
                
                // A saved entry without a list starts a new one-item page. That page is written to
                // the user cache only; the not-found path below also puts it in the object store.
                if (pulledObject == null)
                {
                    pulledObject = new PaginatedObject<LearningObject>();
                    pulledObject.Data = myLearningList;
                    pulledObject.Next = null;
                }
                else
                {
                    
                    // The item is appended as given, not swapped for an object store instance.
                    pulledObject.Data.AddRange(myLearningList);
                }
                await FlushObject(userAssignmentKey, pulledObject);
            }
            catch (KeyNotFoundException)
            {
                PaginatedObject<LearningObject> newObj = new PaginatedObject<LearningObject>();
                newObj.Data = myLearningList;
                newObj.Next = null;
                Helper.Instance.SetObjectInStore(userAssignmentKey, newObj);
                await FlushObject(userAssignmentKey, newObj);
            }

            return await Task.Run(() => { return Unit.Default; });
        }

        /// <summary>
        /// Appends the item to MyOfflineLearning without checking for an existing entry, so calling
        /// it twice for the same item lists it twice.
        /// </summary>
        public async Task<Unit> StoreOfflineLearningMetaInformation(LearningObject loObject)
        {
            if (loObject == null)
            {
                return await Task.Run(() => { return Unit.Default; });
            }
            
            ReactiveList<LearningObject> myLearningList = new ReactiveList<LearningObject>();
            myLearningList.Add(loObject);
            PaginatedObject<LearningObject> pulledObject = null;
            string userAssignmentKey = "MyOfflineLearning";
            try
            {
                // Same load order as StoreMyLearningMetaInformation: object store first, then the
                // saved list copied into the store.
                if (Helper.Instance.objectStore.ContainsKey(userAssignmentKey))
                {
                    pulledObject = Helper.Instance.GetObjectFromStore<PaginatedObject<LearningObject>>(userAssignmentKey);
                }
                else
                {
                    var dataPresent = await Akavache.BlobCache.UserAccount.GetObject<PaginatedObject<LearningObject>>(userAssignmentKey).FirstOrDefaultAsync();
                    if (dataPresent != null && dataPresent.Data != null)
                    {
                        pulledObject = CopyOfflineLearningToStore(userAssignmentKey, dataPresent);
                    }
                    else
                    {
                        pulledObject = dataPresent;
                    }

                }

                // A new page is put in the object store here as well as written to the user cache.
                if (pulledObject == null)
                {
                    pulledObject = new PaginatedObject<LearningObject>();
                    pulledObject.Data = myLearningList;
                    pulledObject.Next = null;
                    Helper.Instance.SetObjectInStore(userAssignmentKey, pulledObject);
                }
                else
                {
                    // For an existing list, the item is copied into the object store under its own
                    // Key and that stored copy is added to Data before the list is flushed.
                    pulledObject.Data.Add(Helper.Instance.CopyToObjectStore(loObject.Key, loObject));
                }
                await FlushObject(userAssignmentKey, pulledObject);
            }
            catch (KeyNotFoundException)
            {
                PaginatedObject<LearningObject> newObj = new PaginatedObject<LearningObject>();
                newObj.Data = myLearningList;
                newObj.Next = null;
                Helper.Instance.SetObjectInStore(userAssignmentKey, newObj);
                await FlushObject(userAssignmentKey, newObj);
            }
            catch (Exception)
            {
                // Any other failure writes the list already read again, with what it holds. When
                // no list could be read the failure is passed on, so the stored entries are not
                // overwritten.
                if (pulledObject == null)
                {
                    throw;
                }
                Helper.Instance.SetObjectInStore(userAssignmentKey, pulledObject);
                await FlushObject(userAssignmentKey, pulledObject);
            }

            return await Task.Run(() => { return Unit.Default; });
        }

		/// <summary>
		/// Appends the job aid to MyOfflineJobAid without checking for an existing entry;
		/// SaveMyJobAid does that check before calling here.
		/// </summary>
		public async Task<Unit> SaveToDBOffline (LearningObject loObject)
		{
            var userdata = new ReactiveList<LearningObject> { loObject };
            string keyid = "MyOfflineJobAid";
            try
            {
                // The list comes from the object store when present, else from the user cache; a
                // missing saved key throws KeyNotFoundException and the catch builds a new list.
                var jobsinfo = Helper.Instance.objectStore.ContainsKey(keyid) ? Helper.Instance.GetObjectFromStore<PaginatedObject<LearningObject>>(keyid) : await BlobCache.UserAccount.GetObject<PaginatedObject<LearningObject>>(keyid).FirstOrDefaultAsync();
                // Even a list taken from the object store is copied again by
                // CopyOfflineLearningToStore, which stores a new page under the key; the append
                // below goes into that new page.
                var jobs = jobsinfo != null && jobsinfo.Data != null ? CopyOfflineLearningToStore(keyid, jobsinfo) : jobsinfo;
                if (jobs == null)
                {
                    jobs = new PaginatedObject<LearningObject>();
                    jobs.Data = userdata;
                    jobs.Next = null;
                }
                else
                {
                    jobs.Data.AddRange(userdata);
                }
                await FlushObject(keyid, jobs);
            }
            catch (KeyNotFoundException ex)
            {
                // Store this for sync purposes
                var newjobs = new PaginatedObject<LearningObject>();
                newjobs.Data = userdata;
                newjobs.Next = null;
                Helper.Instance.SetObjectInStore(keyid, newjobs);
                await FlushObject(keyid, newjobs);
            }
			return await Task.Run(() => Unit.Default); // background
		}

        /// <summary>
        /// Moves offline data saved under the old key scheme to the current keys, once per user
        /// cache: the "UpdatedKeys" flag is read first and written at the end. A missing flag
        /// counts as false.
        /// </summary>
        public async Task MigrateUserOfflineData()
        {
            bool keyupdated = false;
            try
            {
                keyupdated = await BlobCache.UserAccount.GetObject<bool>("UpdatedKeys");
            }
            catch (KeyNotFoundException ex) { }
            if (!keyupdated)
            {
                // Old keys are the prefix plus the item id: with an id "X", a course's page is
                // found under "MyLOPageDetails_X" and its notes under "MyLOPageNotesDetails_X".
                var migrater = new KeymappingForOffline();
                migrater.courseKey = "MyLOPageDetails_";
                migrater.lpCertKey = "MySubLOPageDetails_";
                migrater.notesKey = "MyLOPageNotesDetails_";
                // All keys are read once here, and every existence check during the migration uses
                // this snapshot.
                migrater.allKeys = await BlobCache.UserAccount.GetAllKeys();
                if (migrater.allKeys.Contains("MyOfflineLearning"))
                {
                    var myLearning = await BlobCache.UserAccount.GetObject<PaginatedObject<LearningObject>>("MyOfflineLearning");
                    if (myLearning != null)
                    {
                        await migrater.updateUserKeys(myLearning);
                    }
                }

                if (migrater.allKeys.Contains("MyOfflineJobAid"))
                {
                    var myJobAids = await BlobCache.UserAccount.GetObject<PaginatedObject<LearningObject>>("MyOfflineJobAid");
                    if (myJobAids != null)
                    {
                        await migrater.updateUserKeys(myJobAids);
                    }
                }

                // The user entry moves from "<userId>_user" to the key the user object reports,
                // and the old entry is removed.
                if (migrater.allKeys.Contains(Authorize.Instance.getUserID() + "_user"))
                {
                    var userInfo = await BlobCache.UserAccount.GetObject<UserInfo>(Authorize.Instance.getUserID() + "_user");
                    await BlobCache.UserAccount.InsertObject(userInfo.Key, userInfo);
                    await BlobCache.UserAccount.InvalidateObject<UserInfo>(Authorize.Instance.getUserID() + "_user");
                }
                // The flag is inserted without a flush; it reaches disk with the cache's next
                // flush.
                await BlobCache.UserAccount.InsertObject("UpdatedKeys", true);
            }
        }

        /// <summary>
        /// Holds the old key prefixes and the snapshot of keys for one migration run;
        /// updateUserKeys moves the entries of one downloaded list.
        /// </summary>
        sealed class KeymappingForOffline
        {
            public string courseKey;
            public string lpCertKey;
            public IEnumerable<string> allKeys;
            public string notesKey;
                   
            /// <summary>
            /// Moves each listed item's saved page, and its notes, from the old keys to the current
            /// ones. A missing key skips the rest of that item, and the other items go on.
            /// </summary>
            internal async Task updateUserKeys (PaginatedObject<LearningObject> pobject)
            {
                foreach (var lo in pobject.Data)
                {
                    try
                    {                        
                        // Courses and job aids used the course prefix; learning programs and
                        // certifications used the sub-LO prefix.
                        var key = lo.LoType.Equals(LearningObjectType.course) || lo.LoType.Equals(LearningObjectType.jobAid) ? courseKey : lpCertKey;
                        if (allKeys.Contains(key + lo.Id))
                        {
                            var newLO = await BlobCache.UserAccount.GetObject<LearningObject>(key + lo.Id);
                            await BlobCache.UserAccount.InsertObject(lo.Key, newLO);
                            await BlobCache.UserAccount.InvalidateObject<LearningObject>(key + lo.Id);
                        }
                        // Job aids have no notes to move. Notes move to "<id>_notes", the key
                        // DownloadNotesActivity and the offline note calls use.
                        if (!lo.LoType.Equals(LearningObjectType.jobAid) && allKeys.Contains(notesKey + lo.Id))
                        {
                            var newNotes = await BlobCache.UserAccount.GetObject<IEnumerable<Notes>>(notesKey + lo.Id);
                            await BlobCache.UserAccount.InsertObject(lo.Id + "_notes", newNotes);
                            await BlobCache.UserAccount.InvalidateObject<IEnumerable<Notes>>(notesKey + lo.Id);
                        }
                    }
                    catch (KeyNotFoundException ex)
                    {

                    }
                }
            }
        }

		/// <summary>
		/// Writes pending user cache entries to disk.
		/// </summary>
		async Task<Unit> FlushToDisk ()
		{
			return await BlobCache.UserAccount.Flush();
		}

        /// <summary>
        /// Saves under the object's Key in both the user cache and the object store, then flushes,
        /// so the copy is on disk when the task completes.
        /// </summary>
        public async Task<Unit> SaveLearningObject(LearningObject loObject)
        {
            await BlobCache.UserAccount.InsertObject(loObject.Key, loObject);
            Helper.Instance.SetObjectInStore(loObject.Key, loObject);
            return await BlobCache.UserAccount.Flush();
        }

        /// <summary>
        /// Inserts only: no flush and no object store copy.
        /// </summary>
        public async Task<Unit> InsertLearningObject(LearningObject loObject)
        {
            return await BlobCache.UserAccount.InsertObject(loObject.Key, loObject);
        }

        /// <summary>
        /// Fetches the item's notes and saves them under "&lt;loid&gt;_notes". The list is read
        /// from the object store two seconds after conversion, under the key given to the
        /// converter, then copied under its lock before saving.
        /// </summary>
        public async Task<Unit> DownloadNotesActivity(string loid)
        {
            var key = loid + "_notes";
            var networkReply = await apiService.UserInitiated.GetNotes(loid, Authorize.Instance.getAuthForHeader());
            var _ = await jsonApiConverter.ConvertList<Notes>(networkReply, key, Helper.Instance.TokenSource);

            await Task.Delay(2000);
            var notes = Helper.Instance.GetObjectFromStore<ReactiveList<Notes>>(key);
            ReactiveList<Notes> newNotes;
            lock (notes)
            {
                newNotes = new ReactiveList<Notes>(notes);
            }

            await BlobCache.UserAccount.InsertObject(key, newNotes);
            await BlobCache.UserAccount.Flush();
            return Unit.Default;
        }

        /// <summary>
        /// Inserts the dictionary and flushes it to disk.
        /// </summary>
        public async Task<Unit> InsertDictionary(string key, Dictionary<string, string> val)
        {
            await BlobCache.UserAccount.InsertObject(key, val);
            return await BlobCache.UserAccount.Flush();
        }

        /// <summary>
        /// Refreshes the downloaded state kept for saved items and, with lolIsEnabled, offers
        /// changed items for update. On Android with lolIsEnabled it returns 0 right after
        /// scheduling the offer, skipping the status refresh below.
        /// </summary>
        public async Task<int> DownloadLoLActivity(bool lolIsEnabled)
        {
            var tokenList = await this.getListOfDownloadedLO();
            var alldownloadedKeysAndOthers = await Observable.GetAwaiter(BlobCache.UserAccount.GetAllKeys());
            if (lolIsEnabled)
            {
				// The candidate list is built before the main-thread work is scheduled.
				var listofLoLCandidates = await this.getListOfLOLCandidates(tokenList);
				Device.BeginInvokeOnMainThread
				(
					() =>
					{
						DependencyService.Get<IPlatformServices>();
						// With candidates, the update page is pushed; with none, the flag that
						// marks a check in progress is cleared so a later check can run.
						if (listofLoLCandidates.Count > 0)
						{
							Device.BeginInvokeOnMainThread
							(
								() =>
								{
									Locator.CurrentMutable.GetService<INavigationService>().PushAsync(new ViewModels.LoLPageViewModel(listofLoLCandidates));
								}
							);
						}
						else
						{
							Helper.Instance.SetIsAlreadyCheckngForLOL(false);
						}
					}
				);
				if (Device.RuntimePlatform == "Android")
				{
					return 0;
				}
			}

            // Course download keys: those containing "_downloaded" and starting "course:".
            // "course:55_downloaded" gives "course:55", which counts as downloaded only when a
            // downloaded list holds that id.
            List<string> downloadedStringCourses
                = alldownloadedKeysAndOthers.Where(x => x.Contains("_downloaded")).ToList()
                                            .Where(x => x.StartsWith("course:")).ToList();
            var courseKeys = new List<string>();
            downloadedStringCourses.All(x => { courseKeys.Add(x.Replace("_downloaded", "")); return true; });
            foreach (string key in courseKeys)
            {
                bool isDownloaded = tokenList.Contains(key);
                await Helper.Instance.updateOfflineCourseStatus(key, isDownloaded);
            }

            // The remaining download keys, every other prefix, go through the same test, updated
            // as learning objects rather than courses.
            List<string> downloadedStringLOs
                = alldownloadedKeysAndOthers.Where(x => x.Contains("_downloaded")).ToList()
                                                     .Where(x => !(x.StartsWith("course:"))).ToList();
            var loKeys = new List<string>();
            downloadedStringLOs.All(x => { loKeys.Add(x.Replace("_downloaded", "")); return true; });
            foreach (string key in loKeys)
            {
                bool isDonwloaded = tokenList.Contains(key);
                await Helper.Instance.updateOfflineLOStatus(key, isDonwloaded);
            }
            await BlobCache.UserAccount.Flush();

            return 0;
        }

        /// <summary>
        /// Returns an entry from DummyMethodForLoList for each id in loList that has no non-course
        /// "_downloaded" key; ids are compared with the suffix removed.
        /// </summary>
        async Task<List<LoLEntry>> getListOfLOLCandidates(List<string>loList)
        {
            var allKeysTask = Observable.GetAwaiter(BlobCache.UserAccount.GetAllKeys());
            var alreadyChanged = await allKeysTask;
            var alreadyChangedLoL = alreadyChanged.Where(x => x.Contains("_downloaded") && (!x.StartsWith("course:"))).ToList();
            var loKeys = new List<string>();
            alreadyChangedLoL.All(x => { loKeys.Add(x.Replace("_downloaded", "")); return true; });

            var newloList = new List<LoLEntry>();
            foreach (var fileID in loList)
            {
                var loList_fileID = fileID.Replace("_downloaded", "");
                if (!loKeys.Contains(loList_fileID))
                {
                    var dummyLoLEntry = await this.apiService.UserInitiated.DummyMethodForLoList(loList_fileID);
                    newloList.Add(dummyLoLEntry);
                }
            }
            return newloList;
        }

        /// <summary>
        /// Checks if there is any change to LO since its downloaded.
        /// </summary>
        /// <returns>list of LO that are updated since they are downloaded.</returns>
        /// <param name="loList">LO List</param>
        public async Task<List<LoLEntry>> CheckForLatestLOs(System.Collections.Generic.List<string> loList)
        {
            
            var lolist = new List<LoLEntry>();
            var keys = await BlobCache.UserAccount.GetAllKeys();
            var downloadedKeys = keys.Where(x => x.Contains("_downloaded")).ToList();
            // Keys starting "jobAid:" are checked as job aids.
            var jaKeys = downloadedKeys.Where(x => x.StartsWith("jobAid:")).ToList();
            List<string> jobAidios;
            jobAidios = new List<string>();
            jaKeys.All(x => { jobAidios.Add(x); return true; });
            foreach (var item in jobAidios)
            {
                if (loList.Contains(item))
                {
                    LoLEntry lol = await Helper.Instance.checkIfLOUpdated(item, LearningObjectType.jobAid);
                    if (lol != null)
                    {
                        lolist.Add(lol);
                    }
                }
            }
            var courseKeys = downloadedKeys.Where(x => x.StartsWith("course:")).ToList();

            List<String> courseIds;
            courseIds = new List<string>();
            courseKeys.All(x => { courseIds.Add(x); return true; });


            foreach (var item in courseIds)
            {
                if (loList.Contains(item))
                {
                    LoLEntry lol = await Helper.Instance.checkIfLOUpdated(item, LearningObjectType.course);
                    if (lol != null)
                    {
                        lolist.Add(lol);
                    }
                }
            }
            // Keys with neither prefix are checked with the learningProgram type.
            var loKeys = downloadedKeys.Where(x => !x.StartsWith("course:") && !x.StartsWith("jobAid:")).ToList();

            List<string> loIds;
            loIds = new List<string>();
            loKeys.All(x => { loIds.Add(x); return true; });


            foreach (var item in loIds)
            {
                if (loList.Contains(item))
                {
                    LoLEntry lol = await Helper.Instance.checkIfLOUpdated(item, LearningObjectType.learningProgram);
                    if (lol != null)
                    {
                        lolist.Add(lol);
                    }
                }
            }

            return lolist;


        }
        /// <summary>
        /// Geting the Key from Blob storage return the Value or make a Service call.
        /// </summary>
        /// <returns>(Task<string>)If data is present in Blob Storage, data is returned. 
        ///         If data is not present in Blob Storage, Service call is made and data from Service is returned.
        /// </returns>
        /// <param name="key">Key. when searched in Blob Storage, return Value of the key</param>
        /// <param name="fetchFunc">when force=False, <parmref name="fetchFunc"/>Service Call</paramref></param>
        /// <param name="force">If force = true, <parmref name="fetchFunc"/>Service Call</paramref> is made and data is returned. 
        ///                     If force = false, <parmref name="key"/>key</paramref> is searched and corresponding Value is returned.
        /// </param>
        public async Task<string> GetContents(string key, Func<Task<HttpResponseMessage>> fetchFunc, bool force = false)
        {
            // Returns the text saved under the key, fetching and saving it when absent. force
            // throws on purpose to jump to the catch, which always fetches and overwrites the
            // entry.
            try
            {
                if (force) throw new Exception();

                // Akavache's GetOrFetchObject returns the cached value or runs the fetch and
                // caches the result; a failed fetch lands in the catch below, which tries the
                // fetch once more.
                var contentResponse = await BlobCache.UserAccount.GetOrFetchObject(
                key,
                async () =>
                {
                    return await GetStringResponse(fetchFunc);
                });

                return contentResponse;
            }
            catch (Exception)
            {
                // A second failure here propagates to the caller. The insert is not flushed;
                // SaveAsCache flushes afterwards.
                var contentResponse = await GetStringResponse(fetchFunc);

                await BlobCache.UserAccount.InsertObject(key, contentResponse);

                return contentResponse;
            }
        }



        public async Task<string> GetStringResponse(Func<Task<HttpResponseMessage>> fetchFunc)
        {
            // An error status throws, so an error page is neither returned nor cached as content.
            // If fetchFunc itself faults, fetchTask.Result rethrows the failure wrapped in an
            // AggregateException.
            return await fetchFunc.Invoke().ContinueWith(fetchTask =>
              {
                  return fetchTask.Result.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
              }).Unwrap();
        }

        /// <summary>
        /// Saves a string value in Blob storage under the given key.
        /// </summary>
        /// <param name="key">Key.</param>
        /// <param name="val">Value.</param>
        public async Task<Unit> SaveStringData(string key, string val)
        {
            // Inserts without a flush.
            return await BlobCache.UserAccount.InsertObject(key, val);
        }

        /// <summary>
        /// Queues the LRS call and schedules the sync job.
        /// </summary>
        /// <param name="lrspost">Item1:URL </param>
        /// <param name="lrspost">Item2:Data </param>
        /// <param name="lrspost">Item3:Token </param>
        /// <param name="lrspost">Item4:Method Type (Post,Put,Patch).</param>
        public async void InjectLRSCall(Tuple<string, string, string, string> lrspost)
        {
            IPlatformServices platformservices = DependencyService.Get<IPlatformServices>();
            bool hasItem = false;
            try
            {
                var alllrsPost = BlobCache.UserAccount.GetObject<List<Tuple<string, string, string, string>>>("LRSPost").GetAwaiter().GetResult();
                // Calls on offline notes, whose URL contains "/note" and "offlineNoteID", are
                // folded into the queue rather than appended.
                if (lrspost.Item1.Contains("/note") && lrspost.Item1.Contains("offlineNoteID"))
                {
                    // A PATCH replaces the body of the queued call to the same URL, keeping its
                    // other fields, and deletes the file named by the old Item2. Only the first
                    // match is replaced.
                    if (lrspost.Item4.Equals("PATCH"))
                    {
                        for (int i = 0; i < alllrsPost.Count; i++)
                        {
                            if (alllrsPost[i].Item1.Equals(lrspost.Item1))
                            {
                                platformservices.DeleteFile(alllrsPost[i].Item2);
                                alllrsPost[i] = Tuple.Create(alllrsPost[i].Item1, lrspost.Item2, alllrsPost[i].Item3, alllrsPost[i].Item4);
                                break;
                            }
                        }
                    }
                    else if (lrspost.Item4.Equals("DELETE")) {
                        alllrsPost.RemoveAll(x => x.Item1.Equals(lrspost.Item1));
                    }
                    else {
                        alllrsPost.Add(lrspost);
                    }
                }
                else {
                    alllrsPost.Add(lrspost);
                }

                await BlobCache.UserAccount.InsertObject("LRSPost", alllrsPost);
                platformservices.ScheduleJob();
            }
            catch (KeyNotFoundException)
            {
                // With no queue saved, a new one holding only this call is written below; the job
                // is not scheduled on that path.
                hasItem = true;
            }
            if (hasItem)
            {
                var alluserLRS = new List<Tuple<string, string, string, string>>();
                alluserLRS.Add(lrspost);
                await BlobCache.UserAccount.InsertObject("LRSPost", alluserLRS);
            }
            // One flush covers both write paths.
            await BlobCache.UserAccount.Flush();
        }

        /// <summary>
        /// Update Local Note from offline to Server
        /// </summary>
        /// <returns>The local note offline to server.</returns>
        /// <param name="courseId">Course identifier.</param>
        /// <param name="keyurl">Key has Course SEQID as Prefix.</param>
        /// <note> Update Local Note from offline to Server</note>
        public async Task UpdateLocalNoteOfflineToServer(string courseId, string keyurl)
        {
            var t = await BlobCache.UserAccount.GetObject<Dictionary<string, string>>(courseId);
            if (t != null && t.ContainsKey(keyurl))
            {
                t[keyurl] = "";
                await SaveLODataForPlayer(courseId, t);
            }
        }
        /// <summary>
        /// Gets the course data for player.
        /// </summary>
        /// <returns>The L object data for player.</returns>
        /// <param name="courseId">Course identifier.</param>
        public async Task<Dictionary<string,string>> GetCourseDataForPlayer(string courseId) {
            var t = await BlobCache.UserAccount.GetObject<Dictionary<string, string>>(courseId);
            return t;
        }

        /// <summary>
        /// Creates the course data for player.
        /// </summary>
        /// <returns>The L object data for player.</returns>
        /// <param name="courseId">Course identifier.</param>
        /// <param name="noteKey">Note.</param>
        /// <param name="data">Data.</param>
        /// <param name="currentNoteId">Current note identifier.</param>
        public async Task CreateLOObjectDataForPayer(string courseId, string noteKey, string data, string currentNoteId)
        {
            var t = await BlobCache.UserAccount.GetObject<Dictionary<string, string>>(courseId);
            if (t != null && t.ContainsKey(noteKey))
            {
                try
                {
                    var outerJson = JObject.Parse(t[noteKey]);
                    var dataArray = (JArray)outerJson["data"];
                    var json1 = JObject.Parse(data);
                    json1["data"]["id"] = currentNoteId;
                    dataArray.Add(json1["data"]);
                    outerJson["data"] = dataArray;
                    t[noteKey] = JsonConvert.SerializeObject(outerJson);
                    await SaveLODataForPlayer(courseId, t);
                }
                catch (Exception) {
                }
            }
         }

        /// <summary>
        /// Updates the course data for player.
        /// </summary>
        /// <returns>The L object data for player.</returns>
        /// <param name="courseId">Course identifier.</param>
        /// <param name="noteKey">Note key.</param>
        /// <param name="data">Data.</param>
        /// <param name="currentNoteId">Current note identifier.</param>
        public async Task UpdateLOObjectDataForPlayer(string courseId, string noteKey, string data, string currentNoteId)
        {
            var courseData = await BlobCache.UserAccount.GetObject<Dictionary<string, string>>(courseId);

            if (courseData != null && courseData.ContainsKey(noteKey))
            {
                try
                {
                    var outerJson = JObject.Parse(courseData[noteKey]);
                    var dataArray = (JArray)outerJson["data"];
                    var jobject = dataArray.SelectToken($"$.[?(@.id == '{currentNoteId}')]");
                    var json1 = JObject.Parse(data);
                    var updateIndex = dataArray.IndexOf(jobject);
                    dataArray[updateIndex] = json1["data"];
                    outerJson["data"] = dataArray;
                    courseData[noteKey] = JsonConvert.SerializeObject(outerJson);
                    await SaveLODataForPlayer(courseId, courseData);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Deletes the course data for player.
        /// </summary>
        /// <returns>The course data for player.</returns>
        /// <param name="courseId">Course identifier.</param>
        /// <param name="noteKey">Note identifier.</param>
        /// <param name="currentNoteId">Current note identifier.</param>
        /// <param name="note">Note.</param>
        /// <param name="notesList">Notes list.</param>
        public async Task DeleteOfflineObjectDataForPlayer(string courseId, string noteKey, string currentNoteId, Notes note,List<Notes> notesList)
        {
            var courseData = await BlobCache.UserAccount.GetObject<Dictionary<string, string>>(courseId);
            if (courseData != null && courseData.ContainsKey(noteKey))
            {
                if (currentNoteId.Split('_')[1].Equals("offline"))
                {
                    // Offline notes are removed from the list by reference, while other notes are
                    // removed by the first entry whose Id matches the id.
                    notesList.Remove(note);
                    // The saved JSON loses the entry with this id, found by the same JSONPath
                    // filter in both branches.
                    var outerJson = JObject.Parse(courseData[noteKey]);
                    var dataArray = (JArray)outerJson["data"];
                    var jobject = dataArray.SelectToken($"$.[?(@.id == '{currentNoteId}')]");
                    var updateIndex = dataArray.IndexOf(jobject);
                    dataArray.RemoveAt(updateIndex);
                    outerJson["data"] = dataArray;
                    courseData[noteKey] = JsonConvert.SerializeObject(outerJson);
                }
                else
                {
                    notesList.Remove(notesList.FirstOrDefault(e => e.Id.Equals(currentNoteId)));
                    var outerJson = JObject.Parse(courseData[noteKey]);
                    var dataArray = (JArray)outerJson["data"];
                    var jobject = dataArray.SelectToken($"$.[?(@.id == '{currentNoteId}')]");
                    dataArray.Remove(jobject);
                    outerJson["data"] = dataArray;
                    courseData[noteKey] = JsonConvert.SerializeObject(outerJson);
                }
                await SaveLODataForPlayer(courseId, courseData);
            }
        }

        /// <summary>
        /// Saves the data from player.
        /// </summary>
        /// <returns>The LO data for player.</returns>
        /// <param name="courseId">Course identifier.</param>
        /// <param name="LoData">Lo data.</param>
        public async Task<Unit> SaveLODataForPlayer(string courseId, Dictionary<string,string> LoData) {
            // Inserts without a flush; the course's player data is one dictionary keyed by request
            // URL.
            return await BlobCache.UserAccount.InsertObject(courseId, LoData);
        }

        /// <summary>
        /// Applies a player request made offline to the running course's saved player data. Note
        /// requests add, update or delete notes in the saved notes list and in the course's JSON;
        /// "State" requests replace the saved state. Other URLs are ignored.
        /// </summary>
        public async Task SaveResponseOffline(string key, string data, string httpmethod)
        {
            string courseId = Helper.Instance.getCurrentRunningOfflineLOId();

            // Enumerable.Count counts the id's characters, so an empty id means no offline course
            // is running and nothing is saved.
            if (Enumerable.Count(courseId).Equals(0))
                return;

            int lastIndexOf = key.IndexOf(':') + 3;
            string prefix = key.Substring(0, lastIndexOf);
            string suffix = key.Substring(lastIndexOf);
            suffix = suffix.Replace("//", "/");
            key = prefix + suffix;

            if (key.Contains("note"))
            {
                Dictionary<string, string> courseData = await BlobCache.UserAccount.GetObject<Dictionary<string, string>>(courseId);
                string currentNoteId = key.Substring(key.LastIndexOf('/') + 1);
                key = key.Replace("/" + currentNoteId, "");
                Notes note = null;

                // Removes the note with this id from the JSON under noteKey; a missing key is
                // skipped and a parse or lookup failure is swallowed.
                void RemoveNoteFromCourseData(string noteKey)
                {
                    if (courseData.ContainsKey(noteKey))
                    {
                        try
                        {
                            JObject json = JObject.Parse(courseData[noteKey]);
                            JArray jsonData = (JArray)json["data"];
                            JToken JTokenTodelete = ((JToken)jsonData).SelectToken("$.[?(@.id == '" + currentNoteId + "')]");
                            jsonData.RemoveAt(jsonData.IndexOf(JTokenTodelete));
                            json["data"] = jsonData;
                            courseData[noteKey] = JsonConvert.SerializeObject(json);
                        }
                        catch (Exception) { }
                    }
                }

                // Removes the note from the saved "<courseId>_notes" list, dropping the list when
                // it becomes empty, and clears the object store copy so it cannot show the removed
                // note.
                async Task RemoveNoteFromNotesList()
                {
                    try
                    {
                        List<Notes> notesList = await BlobCache.UserAccount.GetObject<List<Notes>>(courseId + "_notes");
                        int index = notesList.FindIndex(x => x.Id == currentNoteId);
                        notesList.RemoveAt(index);
                        if (notesList.Count.Equals(0))
                            await BlobCache.UserAccount.InvalidateObject<List<Notes>>(courseId + "_notes");
                        else
                            await BlobCache.UserAccount.InsertObject(courseId + "_notes", notesList);
                        object nullObject;
                        Helper.Instance.objectStore.TryRemove(courseId + "_notes", out nullObject);
                    }
                    catch (Exception) { }
                }

                void UpdateNoteInCourseData(string noteKey)
                {
                    try
                    {
                        JObject noteInDatastore = JObject.Parse(courseData[noteKey]);
                        // The note is found by id in the collection, as in RemoveNoteFromCourseData.
                        // Only the text attribute is copied from the request body; the other
                        // fields of the cached note stay as they are.
                        noteInDatastore["data"].SelectToken("$.[?(@.id == '" + currentNoteId + "')]")["attributes"]["text"] = JObject.Parse(data)["data"]["attributes"]["text"];
                        courseData[noteKey] = JsonConvert.SerializeObject(noteInDatastore);
                    }
                    catch (Exception) { }
                }

                // Copies the new text onto the note with this id in the saved notes list and
                // clears the object store copy.
                async Task UpdateNoteInNotesList()
                {
                    try
                    {
                        JObject json = JObject.Parse(data);
                        List<Notes> notesList = await BlobCache.UserAccount.GetObject<List<Notes>>(courseId + "_notes");
                        int index = notesList.FindIndex(x => x.Id == currentNoteId);
                        notesList[index].Text = json["data"]["attributes"]["text"].ToString();
                        await BlobCache.UserAccount.InsertObject(courseId + "_notes", notesList);
                        object nullObject;
                        Helper.Instance.objectStore.TryRemove(courseId + "_notes", out nullObject);
                    }
                    catch (Exception) { }
                }

                // Appends the request's note, with currentNoteId as its id, to the JSON under
                // noteKey when the key exists.
                void AddNoteToCourseData(string noteKey)
                {
                    if (courseData.ContainsKey(noteKey))
                    {
                        try
                        {
                            JObject json = JObject.Parse(courseData[noteKey]);
                            JArray jsonData = (JArray)json["data"];
                            JObject newNote = (JObject)JObject.Parse(data)["data"];
                            newNote["id"] = currentNoteId;
                            jsonData.Add(newNote);
                            json["data"] = jsonData;
                            courseData[noteKey] = JsonConvert.SerializeObject(json);
                        }
                        catch (Exception) { }
                    }
                }

                // The request body is wrapped in a response so the converter can build the note
                // from it. With no saved list the read throws, and the note is added to a new
                // list.
                async Task AddNoteToNotesList()
                {
                    HttpResponseMessage mockResponse = new HttpResponseMessage();
                    mockResponse.Content = new StringContent(data);
                    List<Notes> notesList = new List<Notes>();
                    try
                    {
                        note = await jsonApiConverter.Convert<Notes>(mockResponse, null);
                        note.Id = currentNoteId;
                        notesList = await BlobCache.UserAccount.GetObject<List<Notes>>(courseId + "_notes");
                    }
                    catch (Exception)
                    {
                    }
                    notesList.Add(note);
                    await BlobCache.UserAccount.InsertObject(courseId + "_notes", notesList);
                    object nullObject;
                    Helper.Instance.objectStore.TryRemove(courseId + "_notes", out nullObject);
                }

                // DELETE and PATCH only run when the collection URL is already in the course data;
                // the add path runs regardless, and AddNoteToCourseData checks each key itself.
                if (httpmethod.Equals("DELETE"))
                {
                    if (courseData.ContainsKey(key))
                    {
                        await RemoveNoteFromNotesList();
                        RemoveNoteFromCourseData(key);
                        RemoveNoteFromCourseData(Regex.Replace(key, "resources/.*/", ""));

                        await SaveLODataForPlayer(courseId, courseData);
                    }

                }
                else if (httpmethod.Equals("PATCH"))
                {
                    if (courseData.ContainsKey(key))
                    {
                        await UpdateNoteInNotesList();
                        UpdateNoteInCourseData(key);
                        UpdateNoteInCourseData(Regex.Replace(key, "resources/.*/", ""));

                        await SaveLODataForPlayer(courseId, courseData);
                    }
                }
                else
                {
                    await AddNoteToNotesList();
                    AddNoteToCourseData(key);
                    AddNoteToCourseData(Regex.Replace(key, "resources/.*/", ""));

                    await SaveLODataForPlayer(courseId, courseData);
                }

            }
            else if (key.Contains("State"))
            {
                // A state response replaces the saved one only when the URL was saved before; the
                // course data read throws when the course has none.
                Dictionary<string, string> courseData = await BlobCache.UserAccount.GetObject<Dictionary<string, string>>(courseId);

                if (courseData.ContainsKey(key))
                {
                    courseData[key] = data;
                    await SaveLODataForPlayer(courseId, courseData);
                }
            }
        }


        /// <summary>
        /// Any failure, a missing course included, gives an empty dictionary rather than null.
        /// </summary>
        public async Task<Dictionary<string, string>> getLODataForPlayer(string loid)
        {
            try
            {
                Dictionary<string, string> loData = await BlobCache.UserAccount.GetObject<Dictionary<string, string>>(loid);

                return loData;
            }
            catch (Exception e)
            {
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Null both when no queue is saved and when it cannot be read.
        /// </summary>
        public async Task<List<Tuple<string, string, string, string>>> getLRSObject()
        {
            try
            {
                List<Tuple<string, string, string, string>> loData = await BlobCache.UserAccount.GetObject<List<Tuple<string, string, string, string>>>("LRSPost");
                return loData;
            }
            catch (KeyNotFoundException e)
            {
                return null;
            }
            catch (Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// The access token is stripped first, so the lookup matches keys saved without it. The
        /// lookup tries the string saved under the key, then the entry in the course's player data
        /// when courseId is given; null otherwise.
        /// </summary>
        public async Task<string> GetObject(string key, string courseId = "")
        {
            key = Helper.Instance.RemoveAccessToken(key);
            try
            {
                return await BlobCache.UserAccount.GetObject<string>(key);
            }
            catch (Exception)
            {
                try
                {
                    if (courseId != "")
                    {
                        var data = await BlobCache.UserAccount.GetObject<Dictionary<string, string>>(courseId);
                        return data[key];
                    }
                    return await Task.FromResult<string>(null);
                }
                catch (Exception)
                {
                    return await Task.FromResult<string>(null);
                }
            }
        }
      
        /// <summary>
        /// Removes the key from the user cache and flushes; any failure still returns Unit.
        /// </summary>
        public async Task<Unit> Invalidate(string key)
        {
            try
            {
                await BlobCache.UserAccount.Invalidate(key);
                return await BlobCache.UserAccount.Flush();
            }
            catch (Exception)
            {
                return await Task.Run(()=> { return Unit.Default; });
            }
        }

        /// <summary>
        /// GetDownloadCount reads 0 for a missing key, so the first call stores 1 and the second 2.
        /// The catch covers a failed write and stores 1.
        /// </summary>
        public async Task<Unit> AddToDownload(string key)
        {
            try
            {
                var count = await GetDownloadCount(key);
			    await BlobCache.UserAccount.InsertObject<int>(key, count + 1);
                return await BlobCache.UserAccount.Flush();
            }
            catch(Exception)
            {
                await BlobCache.UserAccount.InsertObject<int>(key, 1);
                return await BlobCache.UserAccount.Flush();
            }
        }

        /// <summary>
        /// Above 1 the count is lowered and saved. Otherwise the course folder is removed and the
        /// key dropped: "course:9_downloaded" at count 1 removes folder "course:9" and returns 0. A
        /// key without '_' makes Substring throw, and the catch drops the key.
        /// </summary>
        public async Task<int> RemoveFromDownload(string key)
        {
            try
            {
                int count = await DataStore.Instance.GetDownloadCount(key);
                if (count > 1)
                {
                    await BlobCache.UserAccount.InsertObject<int>(key, count-1);
                    await BlobCache.UserAccount.Flush();
                    return count-1;
                }
                else
                {
                    DependencyService.Get<IPlatformServices>().removeCourseFolder(key.Substring(0, key.IndexOf("_")));
                    await BlobCache.UserAccount.Invalidate(key);
                    return 0;
                }
            }
            catch(Exception)
            {
                await BlobCache.UserAccount.Invalidate(key);
                return 0;
            }
        }

        /// <summary>
        /// 0 for a missing or unreadable count, so callers treat "not downloaded" and "cannot read"
        /// alike.
        /// </summary>
        public async Task<int> GetDownloadCount(string key)
        {
            try
            {
                return await BlobCache.UserAccount.GetObject<int>(key);
            }
            catch(Exception)
            {
                return await Task.FromResult(0);
            }
        }

        /// <summary>
        /// The network state as the connectivity plugin reports it.
        /// </summary>
        public Plugin.Connectivity.Abstractions.IConnectivity Connectivity
        {
            get { return CrossConnectivity.Current; }
        }

        /// <summary>
        /// Writes the object to the user cache under the key and flushes it to disk.
        /// </summary>
        public async Task<Unit> FlushObject<T>(string key, T obj)
        {
            return await UpdateASync(key, obj);
        }

        /// <summary>
        /// Flushes the user cache to disk.
        /// </summary>
        public async Task<Unit> flush()
        {
            return await FlushToDisk();
        }

        /// <summary>
        /// Reads what was saved under the key in the user cache; default when nothing readable is
        /// stored. With toStore the value is also copied into the object store under the key.
        /// </summary>
        public async Task<T> FetchFromOfflineStore<T>(string key, bool toStore)
        {
            try
            {
                var value = await BlobCache.UserAccount.GetObject<T>(key);
                if (toStore && value != null)
                {
                    // The returned object is the instance CopyToObjectStore hands back, so the
                    // caller shares it with the object store.
                    return Helper.Instance.CopyToObjectStore(key, value);
                }
                return value;
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        /// <summary>
        /// Saves a home screen section so that FetchFromOfflineStore finds it on the next start.
        /// </summary>
        public async Task<Unit> SaveHomeScreenData<T>(string key, T data)
        {
            // A null value writes nothing, so the copy saved earlier stays for the next start.
            if (data == null)
            {
                return Unit.Default;
            }
            try
            {
                await BlobCache.UserAccount.InsertObject(key, data);
                return await BlobCache.UserAccount.Flush();
            }
            catch (Exception)
            {
                // A list changed while it was being written is saved again on its next update.
                return Unit.Default;
            }
        }

        /// <summary>
        /// Keeps a string in the user cache under the key.
        /// </summary>
        public async Task<Unit> SaveAsCache(string key, string value)
        {
            await BlobCache.UserAccount.InsertObject(key, value);
            return await BlobCache.UserAccount.Flush();
        }

        /// <summary>
        /// Keeps the response text of fetchFunc in the user cache under the key and returns it.
        /// Without force an entry already cached is kept and returned; a failed fetch throws.
        /// </summary>
        public async Task<string> SaveAsCache(string key, Func<Task<HttpResponseMessage>> fetchFunc, bool force)
        {
            var content = await GetContents(key, fetchFunc, force);
            await BlobCache.UserAccount.Flush();
            return content;
        }

        /// <summary>
        /// The value cached under the key. When the key is not cached on its own and the second
        /// argument is the id of a course whose player data (SaveLODataForPlayer) holds the key,
        /// that entry is returned; otherwise the second argument is returned.
        /// </summary>
        public async Task<T> GetFromCache<T>(string key, T defaultValue)
        {
            if (key != null)
            {
                try
                {
                    return await BlobCache.UserAccount.GetObject<T>(key);
                }
                catch (Exception)
                {
                }
                // The default doubles as a course id only when it is a non-empty string:
                // GetFromCache("u", "course:1") returns the player data's entry for "u" when the
                // key is not cached on its own. getMappingPath passes "", which skips this lookup.
                var courseId = defaultValue as string;
                if (!string.IsNullOrEmpty(courseId))
                {
                    var courseData = await getLODataForPlayer(courseId);
                    string value;
                    if (courseData.TryGetValue(key, out value))
                    {
                        return (T)(object)value;
                    }
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Drops the key from the object store and from the user cache.
        /// </summary>
        public async Task<Unit> RemoveFromCache(string key)
        {
            Helper.Instance.RemoveKeyFromStore(key);
            return await Invalidate(key);
        }

        public async Task<Unit> AddOrIncreaseDownoadCount(string key)
        {
            return await AddToDownload(key);
        }

        /// <summary>
        /// Lowers the download count; at zero the count and the course folder are removed.
        /// </summary>
        public async Task<int> ReduceOrRemoveDownloadCount(string key)
        {
            return await RemoveFromDownload(key);
        }

        /// <summary>
        /// Saves the learning object under its key, in the user cache and the object store.
        /// </summary>
        public async Task<Unit> SaveLOObject(LearningObject loObject)
        {
            if (loObject == null)
            {
                return Unit.Default;
            }
            return await SaveLearningObject(loObject);
        }

        /// <summary>
        /// Saves a learning program or certification, and each of its sub-items that has no copy
        /// of its own yet, so its page can be shown offline.
        /// </summary>
        public async Task<Unit> SaveSubLOObject(LearningObject loObject)
        {
            if (loObject == null)
            {
                return Unit.Default;
            }
            // The keys are read once, so a sub-item listed twice is inserted twice.
            var keys = (await BlobCache.UserAccount.GetAllKeys()).ToList();
            if (loObject.SubLOs != null)
            {
                List<LearningObject> subLos;
                // Sub-items are snapshotted under the collection's lock before the awaited
                // inserts.
                lock (loObject.SubLOs)
                {
                    subLos = loObject.SubLOs.ToList();
                }
                foreach (var subLo in subLos.Where(x => x?.Id != null && x.Type != null))
                {
                    try
                    {
                        if (!keys.Contains(subLo.Key))
                        {
                            // Inserted without a flush; the flush in SaveLearningObject below
                            // writes these to disk too.
                            await InsertLearningObject(subLo);
                        }
                    }
                    catch (ArgumentException)
                    {
                        // A sub-item of an unknown type has no key to be saved under.
                    }
                }
            }
            return await SaveLearningObject(loObject);
        }

        /// <summary>
        /// Adds the item to the downloaded learning list, or updates its entry there.
        /// </summary>
        public async Task<Unit> SaveMyLearningObject(LearningObject loObject)
        {
            return await StoreMyLearningMetaInformation(loObject);
        }

        /// <summary>
        /// Adds the job aid to the downloaded job aid list, or updates its entry there.
        /// </summary>
        public async Task<Unit> SaveMyJobAid(LearningObject loObject)
        {
            // Searches both downloaded lists; a found id is updated in place, otherwise the job
            // aid is appended to MyOfflineJobAid.
            if (await checkIfLOEntryExistsInMyLearning(loObject.Id))
            {
                return await UpdateMyLearningObject(loObject);
            }
            return await SaveToDBOffline(loObject);
        }

        /// <summary>
        /// Replaces the entry with the same id in the downloaded lists (MyOfflineLearning,
        /// MyOfflineJobAid) and writes the changed list back. An item not listed is not added.
        /// </summary>
        public async Task<Unit> UpdateMyLearningObject(LearningObject loObject)
        {
            if (loObject?.Id == null)
            {
                return Unit.Default;
            }
            // Both lists are read through getLOIfExists, which copies a saved list into the object
            // store, so the replacement below also reaches the stored instance.
            foreach (var listKey in new[] { "MyOfflineLearning", "MyOfflineJobAid" })
            {
                var list = await getLOIfExists(listKey);
                if (list?.Data == null)
                {
                    continue;
                }
                bool changed = false;
                lock (list.Data)
                {
                    for (int i = 0; i < list.Data.Count; i++)
                    {
                        // Every entry with the id is replaced, duplicates included, and the new
                        // object is marked available offline before it goes in.
                        if (list.Data[i]?.Id == loObject.Id)
                        {
                            loObject.IsAvailableOffline = true;
                            list.Data[i] = loObject;
                            changed = true;
                        }
                    }
                }
                if (changed)
                {
                    await FlushObject(listKey, list);
                }
            }
            return Unit.Default;
        }

        /// <summary>
        /// Removes the item from its downloaded list (job aids from MyOfflineJobAid, the rest
        /// from MyOfflineLearning) and drops its saved copy; an emptied list is removed.
        /// </summary>
        public async Task<Unit> RemoveFromMyLearningObject(string loid, LearningObjectType lotype)
        {
            // Entries are matched by Id here, while StoreOfflineJobAidMetadata matches by Key.
            string listKey = lotype == LearningObjectType.jobAid ? "MyOfflineJobAid" : "MyOfflineLearning";
            var list = await getLOIfExists(listKey);
            if (list?.Data != null)
            {
                int left;
                lock (list.Data)
                {
                    foreach (var item in list.Data.Where(x => x?.Id == loid).ToList())
                    {
                        list.Data.Remove(item);
                    }
                    left = list.Data.Count;
                }
                if (left == 0)
                {
                    Helper.Instance.RemoveKeyFromStore(listKey);
                    await BlobCache.UserAccount.Invalidate(listKey);
                }
                else
                {
                    await FlushObject(listKey, list);
                }
            }

            // The saved copy of the item lives under CreateKey(loid). The in-memory object stays
            // but is flagged as not offline, so views showing it update, and Invalidate flushes
            // the removal.
            string loKey = Helper.Instance.CreateKey(loid);
            if (Helper.Instance.objectStore.ContainsKey(loKey))
            {
                var lo = Helper.Instance.GetObjectFromStore<LearningObject>(loKey);
                if (lo != null)
                {
                    lo.IsAvailableOffline = false;
                }
            }
            return await Invalidate(loKey);
        }

        /// <summary>
        /// Fetches the notes of the item and saves them under "{loid}_notes".
        /// </summary>
        public async Task<Unit> SaveLONotes(string loid)
        {
            return await DownloadNotesActivity(loid);
        }

        /// <summary>
        /// The player data saved for the course (SaveLODataForPlayer); empty when none.
        /// </summary>
        public async Task<Dictionary<string, string>> GetCourseMetaData(string loid)
        {
            return await getLODataForPlayer(loid);
        }

        /// <summary>
        /// The saved player responses of the course, keyed by request URL; empty when none.
        /// </summary>
        public async Task<Dictionary<string, string>> GetCourseData(string loid)
        {
            return await getLODataForPlayer(loid);
        }

        /// <summary>
        /// Drops the saved player state of a reset module from the course's player data, so the
        /// player starts it afresh offline.
        /// </summary>
        public async Task clearLOStateOnReset(string loid, string urlToSave)
        {
            var courseData = await getLODataForPlayer(loid);
            bool removed = courseData.Remove(urlToSave);
            // Both the URL as given and its form without the access token are removed, because
            // GetObject looks entries up without the token. The data is saved and flushed only
            // when one was removed.
            removed = courseData.Remove(Helper.Instance.RemoveAccessToken(urlToSave)) || removed;
            if (removed)
            {
                await SaveLODataForPlayer(loid, courseData);
                await BlobCache.UserAccount.Flush();
            }
        }

        /// <summary>
        /// Refreshes the offline state of downloaded items and, with lolIsEnabled, offers the
        /// ones changed on the server for update.
        /// </summary>
        public async Task<int> updateOfflineStatus(bool lolIsEnabled = false)
        {
            return await DownloadLoLActivity(lolIsEnabled);
        }

        /// <summary>
        /// Moves offline data saved under the old key scheme to the current keys (once).
        /// </summary>
        public async Task UpdateOfflineKeys()
        {
            await MigrateUserOfflineData();
        }

        /// <summary>
        /// Drops a catalog list and its later pages ("..._1", "..._2", ...) from the caches, so the
        /// next load asks the server.
        /// </summary>
        public async Task removeCatalogFromCache(string key)
        {
            await removePagedListFromCache(key);
        }

        public async Task removeMyJobAidFromCache(string key)
        {
            await removePagedListFromCache(key);
        }

        /// <summary>
        /// Drops the in-memory copy of the course and its modules, so the next load fetches them.
        /// </summary>
        public async Task removeModuleFromCache(string loid)
        {
            // The object store entry and the in-memory "<key>_modules" entry are dropped; the user
            // cache keeps its saved copy.
            string key = Helper.Instance.CreateKey(loid);
            Helper.Instance.RemoveKeyFromStore(key);
            await DeleteModules(key);
        }

        /// <summary>
        /// Drops the key and its numbered siblings from the object store and the in-memory cache.
        /// With "catalog_0" the prefix is "catalog_", so "catalog_0", "catalog_1" and "catalog_12"
        /// go, but not "catalog_x". A key without '_' such as "catalog" uses "catalog_" and also
        /// drops itself. The user cache is left alone.
        /// </summary>
        private async Task removePagedListFromCache(string key)
        {
            int cut = key.LastIndexOf('_');
            string prefix = cut >= 0 ? key.Substring(0, cut + 1) : key + "_";
            var keys = Helper.Instance.objectStore.Keys
                .Where(k => k == key || (k.Length > prefix.Length && k.StartsWith(prefix, StringComparison.Ordinal) && k.Substring(prefix.Length).All(char.IsDigit)))
                .ToList();
            foreach (var k in keys)
            {
                Helper.Instance.RemoveKeyFromStore(k);
                await BlobCache.InMemory.Invalidate(k);
            }
        }

        /// <summary>
        /// The catalogue filter list: the saved copy goes into the object store, then, online, the
        /// server's list replaces it and is saved.
        /// </summary>
        public async Task<PaginatedObject<Catalog>> getFilterOptionsFromDB()
        {
            const string key = "catalogFilters";
            // The saved copy goes into the object store only when the key is not there yet, so a
            // kept list is not overwritten by an older saved one.
            var stored = await FetchFromOfflineStore<PaginatedObject<Catalog>>(key, !Helper.Instance.objectStore.ContainsKey(key));
            var platformService = DependencyService.Get<IPlatformServices>();
            if (platformService == null || !platformService.CheckNetworkConnection())
            {
                return stored;
            }
            // fetchCompleteLO is false, so no complete-object request follows; a failed or empty
            // fetch falls back to the saved copy, which can be null.
            var fresh = await GetPaginatedObjectFromServer<Catalog>(key, string.Empty, FetchFunctions.GetCatalogFilters, null, Helper.Instance.TokenSource, false);
            if (fresh?.Data == null)
            {
                return stored;
            }
            await FlushObject(key, fresh);
            return fresh;
        }

        /// <summary>
        /// The downloaded items saved under offlineKey, copied into the object store under key.
        /// Throws KeyNotFoundException when nothing is saved.
        /// </summary>
        private async Task<PaginatedObject<V>> LoadOfflineLearning<V>(string key, string offlineKey) where V : PrimeJsonApiResponseBase
        {
            var stored = await BlobCache.UserAccount.GetObject<PaginatedObject<V>>(offlineKey);
            if (stored?.Data == null)
            {
                throw new KeyNotFoundException(offlineKey);
            }
            return CopyOfflineLearningToStore(key, stored);
        }

        /// <summary>
        /// The downloaded list under the key: the object store's copy, else the saved one (then
        /// copied into the store); null when there is none.
        /// </summary>
        private async Task<PaginatedObject<LearningObject>> getLOIfExists(string key)
        {
            // A stored entry without Data falls through to the saved copy.
            if (Helper.Instance.objectStore.ContainsKey(key))
            {
                var inStore = Helper.Instance.GetObjectFromStore<PaginatedObject<LearningObject>>(key);
                if (inStore?.Data != null)
                {
                    return inStore;
                }
            }
            try
            {
                var stored = await BlobCache.UserAccount.GetObject<PaginatedObject<LearningObject>>(key);
                return stored?.Data != null ? CopyOfflineLearningToStore(key, stored) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The object store is checked under "&lt;userId&gt;_user" before the saved copy under the
        /// same key.
        /// </summary>
        private async Task<UserInfo> getUserInfoIfExists()
        {
            string key = Authorize.Instance.getUserID() + "_user";
            if (Helper.Instance.objectStore.ContainsKey(key))
            {
                return Helper.Instance.GetObjectFromStore<UserInfo>(key);
            }
            return await GetUserInfoByID();
        }

        /// <summary>
        /// Order: the object store's "accountInfo", the saved "accountInfo", then the saved
        /// "previousSubDomain"; null when all are empty.
        /// </summary>
        private async Task<AccountInfo> getAccountInfoIfExists()
        {
            if (Helper.Instance.objectStore.ContainsKey("accountInfo"))
            {
                return Helper.Instance.GetObjectFromStore<AccountInfo>("accountInfo");
            }
            return await GetAccountInfo() ?? await GetAccountInfoFromCache();
        }

        private async Task<Tuple<bool, bool, bool, bool>> getImmersiveListsDetailsIfAvailable()
        {
            return await GetImmersiveViewListDetails();
        }

        public async Task<List<Tuple<string, string, string, string>>> GetLRSPostAsync()
        {
            return await getLRSObject();
        }

        /// <summary>
        /// Queues a player call (URL, body file, content type, method) for the sync job.
        /// </summary>
        public void SaveLRSPost(Tuple<string, string, string, string> lrspost)
        {
            // InjectLRSCall is async void, so this returns before the queue is written.
            InjectLRSCall(lrspost);
        }

        /// <summary>
        /// Applies a player call made offline to the saved player data of the running course.
        /// </summary>
        public async Task UpdateOfflineData(string url, string data, string httpMethod)
        {
            await SaveResponseOffline(url, data, httpMethod);
        }

        /// <summary>
        /// The home screen catalogue list: the saved copy is handed to onData first (with
        /// useCache), then the server's list; isPersistent saves the server's list.
        /// </summary>
        public async Task<ReactiveList<Catalog>> GetCatalogActivitiesAndUpdate(Func<ReactiveList<Catalog>, Task> onData, Func<Catalog, bool> filter, bool useCache = true, bool isPersistent = false)
        {
            // onData can run twice: with the saved copy first (with useCache and a non-empty
            // copy), then with the server's list. The saved copy is not put into the object store.
            // When the server gives nothing the result is null and onData is not called a second
            // time.
            const string savedKey = "homescreen_catalog";
            if (useCache)
            {
                var saved = await FetchFromOfflineStore<ReactiveList<Catalog>>(savedKey, false);
                if (saved != null && saved.Count > 0)
                {
                    await onData(FilterList(saved, filter));
                }
            }
            // The server list is fetched under "catalogList" and filtered before it is saved or
            // handed out.
            var fresh = await GetObjectListFromServer<Catalog>("catalogList", FetchFunctions.GetCatalogList, Helper.Instance.TokenSource);
            if (fresh == null)
            {
                return null;
            }
            var list = FilterList(fresh, filter);
            if (isPersistent)
            {
                await SaveHomeScreenData(savedKey, list);
            }
            await onData(list);
            return list;
        }

        /// <summary>
        /// The learner's bookmarked items that no recommendation list in the object store already
        /// shows: the saved copy first, then the server's.
        /// </summary>
        public async Task<ReactiveList<LearningObject>> GetBookmarksNotInRecoAndUpdate(Func<ReactiveList<LearningObject>, Task> onData, Func<LearningObject, bool> filter)
        {
            // Bookmarks are filtered against the recommendations in the object store at each call,
            // so one shown in a recommendation list is left out. The server's list is saved every
            // time, unlike the catalogue's isPersistent switch.
            const string savedKey = "homescreen_bookmarks";
            const string param = "filter.bookmarks=true&sort=-date&filter.ignoreEnhancedLP=false";
            var saved = await FetchFromOfflineStore<ReactiveList<LearningObject>>(savedKey, false);
            if (saved != null && saved.Count > 0)
            {
                await onData(FilterList(saved, x => NotInReco(x) && (filter == null || filter(x))));
            }
            var tokenSource = Helper.Instance.TokenSource;
            // The page is fetched under "bookmarks_0" without a complete-object request.
            var fresh = await GetPaginatedObjectFromServer<LearningObject>("bookmarks_0", param, () => FetchFunctions.GetHomeLearning(param, tokenSource.Token), null, tokenSource, false);
            if (fresh?.Data == null)
            {
                return null;
            }
            var list = FilterList(fresh.Data, x => NotInReco(x) && (filter == null || filter(x)));
            await SaveHomeScreenData(savedKey, list);
            await onData(list);
            return list;
        }

        /// <summary>
        /// One page of announcements: the copy kept from the last fetch goes to onCached, and the
        /// running server fetch to onFetched; the fetched page is saved for the next start.
        /// </summary>
        public async Task<PaginatedObject<Announcement>> GetAnnouncementsAndUpdate(int page, Func<PaginatedObject<Announcement>, Task> onCached, Func<Task<PaginatedObject<Announcement>>, Task> onFetched)
        {
            // Each page has its own key, "homescreen_announcements_<page>". A kept page goes to
            // onCached first; onFetched receives the running fetch task itself, so the caller
            // chooses when to await it.
            string key = "homescreen_announcements_" + page;
            var tokenSource = Helper.Instance.TokenSource;
            var cached = Helper.Instance.objectStore.ContainsKey(key)
                ? Helper.Instance.GetObjectFromStore<PaginatedObject<Announcement>>(key)
                : await FetchFromOfflineStore<PaginatedObject<Announcement>>(key, true);
            if (cached?.Data != null)
            {
                await onCached(cached);
            }

            async Task<PaginatedObject<Announcement>> FetchAndSave()
            {
                var fresh = await GetPaginatedObjectFromServer<Announcement>(key, string.Empty, () => FetchFunctions.GetAnnouncements(tokenSource.Token), null, tokenSource, false);
                if (fresh?.Data != null)
                {
                    await FlushObject(key, fresh);
                }
                return fresh;
            }

            // The fetch starts here, before onFetched runs, so it is already under way when the
            // caller gets the task.
            var fetch = FetchAndSave();
            await onFetched(fetch);
            return await fetch;
        }

        /// <summary>
        /// Returns a new list; the source is locked only while it is enumerated, and null items are
        /// dropped.
        /// </summary>
        private static ReactiveList<T> FilterList<T>(ReactiveList<T> source, Func<T, bool> filter)
        {
            lock (source)
            {
                return new ReactiveList<T>(source.Where(x => x != null && (filter == null || filter(x))).ToList());
            }
        }

        /// <summary>
        /// True when no recommendation page in the object store holds the item.
        /// </summary>
        private static bool NotInReco(LearningObject lo)
        {
            // Scans a snapshot of every object store value, so each call costs time in proportion
            // to the store's size. Only pages of recommendations count; other values are skipped.
            foreach (var value in Helper.Instance.objectStore.Values.ToList())
            {
                var page = value as PaginatedObject<Recommendation>;
                if (page?.Data == null)
                {
                    continue;
                }
                lock (page.Data)
                {
                    if (page.Data.Any(r => r?.LO?.Id != null && r.LO.Id == lo.Id))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The server address of a path under the API; the immersive home keys its sections by it.
        /// Once sign-out has forgotten the server, the path stands alone.
        /// </summary>
        public string GetAbsoluteUrl(string path)
        {
            return Paths.getBLServerHostName()?.TrimEnd('/') + "/primeapi/v2/" + path.TrimStart('/');
        }

        /// <summary>
        /// The signed-in user from the server (saved under the key), or the copy saved last time.
        /// </summary>
        public IObservable<UserInfo> GetMeUserInfoAsync(Pagination paging, string key)
        {
            // The server is asked with useCache false and isPersistent true; when that yields
            // null, the copy saved under the key is used. Observable.FromAsync starts the work on
            // each subscription.
            return Observable.FromAsync(async () => await GetObjectAndUpdate<UserInfo>(key, FetchFunctions.GetUserInfo, false, true)
                ?? await FetchFromOfflineStore<UserInfo>(key, false));
        }

        /// <summary>
        /// The first page of the points leaderboard, each user with the rank of their place. The
        /// learning-object restriction of leaderboard entries is not sent: the endpoint takes none.
        /// </summary>
        public IObservable<PaginatedObject<UserInfo>> GetLeaderboardAsync(Pagination paging, DateTime starttime = default, string Absurl = null)
        {
            // Without Absurl the key is the absolute leaderboard URL for the list type. Ranks
            // follow the order received: the first entry gets 1, the second 2. Load time is logged
            // only when starttime is given.
            var key = Absurl ?? GetAbsoluteUrl("users?filter=gamificationAll&list=" + paging.Type);
            return FetchPage<UserInfo>(key, paging, _ => FetchFunctions.GetLeaderboard()).Do(page =>
            {
                for (int i = 0; i < (page?.Data?.Count ?? 0); i++)
                {
                    page.Data[i].currentRank = i + 1;
                }
                if (starttime != default)
                {
                    Logger.WriteLine("LEADERBOARD_LOAD", paging.Type.ToString(), starttime.ToString(), (DateTime.Now - starttime).TotalSeconds.ToString());
                }
            });
        }

        /// <summary>
        /// The leaderboard widget's policy, read from the account's additional settings
        /// (useAdvancedPolicy, loRestriction); both stay unset when the account has none.
        /// </summary>
        public IObservable<LeaderboardTabWidget> GetLeaderboardConfigAsync(PaginationType type)
        {
            // A failed response gives an empty settings object, so both policy fields keep their
            // defaults. A body that is not valid JSON reaches the observer as an error.
            return Observable.FromAsync(async () =>
            {
                var resp = await apiService.UserInitiated.GetBrightCoveMetaData(Authorize.Instance.getAuthForHeader(false));
                var settings = resp.IsSuccessStatusCode ? JObject.Parse(await resp.Content.ReadAsStringAsync()) : new JObject();
                return settings.ToObject<LeaderboardTabWidget>();
            });
        }

        /// <summary>
        /// One page of home social posts, saved under the key and falling back to the saved page.
        /// </summary>
        public IObservable<PaginatedObject<Post>> GetPostsAsync(Pagination paging, string key)
        {
            return FetchPage<Post>(key, paging, _ => FetchFunctions.GetHomeSocialPosts());
        }

        /// <summary>
        /// One page of calendar events, under the same save-and-fallback rule as FetchPage.
        /// </summary>
        public IObservable<PaginatedObject<UserCalendar>> GetCalendarEventsAsync(Pagination paging, string key)
        {
            return FetchPage<UserCalendar>(key, paging, _ => FetchFunctions.GetCalendarEvents());
        }

        public IObservable<PaginatedObject<MastheadAnnouncementData>> GetMastheadAnnouncementsAsync(Pagination paging, string key)
        {
            return FetchPage<MastheadAnnouncementData>(key, paging, FetchFunctions.GetMastheadAnnouncements);
        }

        /// <summary>
        /// Skill-based recommendations, each marked com_Recommended.
        /// </summary>
        public IObservable<PaginatedObject<Recommendation>> GetHomeRecommendationsAsync(Pagination paging, string key)
        {
            return FetchRecommendations(paging, key, "skill_based", Content_List_Type.com_Recommended);
        }

        /// <summary>
        /// Peer-based recommendations, each marked com_Peer_Reco.
        /// </summary>
        public IObservable<PaginatedObject<Recommendation>> GetHomePeerRecommendationsAsync(Pagination paging, string key)
        {
            return FetchRecommendations(paging, key, "peer_based", Content_List_Type.com_Peer_Reco);
        }

        /// <summary>
        /// Admin-generated recommendations, each marked com_Admin_Reco.
        /// </summary>
        public IObservable<PaginatedObject<Recommendation>> GetHomeAdminRecommendationsAsync(Pagination paging, string key)
        {
            return FetchRecommendations(paging, key, "admin_generated", Content_List_Type.com_Admin_Reco);
        }

        /// <summary>
        /// The first page of the admin's recommendations, at most paging.take of them.
        /// </summary>
        public IObservable<ReactiveList<Recommendation>> GetMoreRecosFromAdminAsync(Pagination paging, string key)
        {
            // Take cuts the page to paging.take entries; a page without Data becomes null.
            return FetchRecommendations(paging, key, "admin_generated", Content_List_Type.com_Admin_Reco)
                .Select(page => page?.Data == null ? null : new ReactiveList<Recommendation>(page.Data.Take(paging.take)));
        }

        /// <summary>
        /// The learner's enrolled and started learning from the offset in paging.stringToken,
        /// paging.take at a time, newest enrolment first, without the item it follows.
        /// </summary>
        public IObservable<ReactiveList<LearningObject>> GetHomeErollmentsLoAsync(Pagination paging, LearningObject after)
        {
            // The offset is read from the end of paging.stringToken: "&page%5Boffset%5D=20" with
            // take 10 asks for entries 21 to 30 under "mylearning_home_offset_20".
            var offset = PageOffset(paging);
            var param = "filter.loTypes=course%2ClearningProgram%2Ccertification%2CjobAid&include=enrollment%2Cskills.skillLevel.skill"
                + "&filter.learnerState=enrolled%2Cstarted&sort=-dateEnrolled&omitDeprecated=true&showLoContentSource=true&filter.ignoreEnhancedLP=false"
                + "&page%5Blimit%5D=" + paging.take + "&page%5Boffset%5D=" + offset;
            var tokenSource = Helper.Instance.TokenSource;
            return Observable.FromAsync(async () =>
            {
                var page = await GetPaginatedObjectFromServer<LearningObject>("mylearning_home_offset_" + offset, param, () => FetchFunctions.GetHomeLearning(param, tokenSource.Token), null, tokenSource, false);
                // The item given as after is removed by id, so the entry the caller already shows
                // is not repeated.
                return page?.Data == null ? null : new ReactiveList<LearningObject>(page.Data.Where(x => after == null || x.Id != after.Id));
            });
        }

        /// <summary>
        /// The leaderboard's next page (from its next link, paging.take entries), ranked on from the
        /// entries it has; its pageInfo counts them in.
        /// </summary>
        public IObservable<ReactiveList<UserInfo>> GetRankEntries(Pagination paging, PaginatedObject<UserInfo> board)
        {
            return Observable.FromAsync(async () =>
            {
                // The entries already ranked come from pageInfo.transactionCount, else the count
                // of Data, else 0.
                var ranked = board.pageInfo?.transactionCount ?? board.Data?.Count ?? 0;
                if (board.Next != null && paging.take > 0)
                {
                    // The page size in the next link is set to paging.take, whether the brackets
                    // are plain or URL-encoded: "page[limit]=10" with take 25 becomes
                    // "page[limit]=25". "${1}" keeps the group reference apart from the digits
                    // that follow it.
                    board.Next = Regex.Replace(board.Next, @"(page(\[|%5B)limit(\]|%5D)=)\d+", "${1}" + paging.take);
                }
                // The key names the offset, so each loaded page is kept apart; an empty result
                // leaves the ranks and the count unchanged.
                var entries = await getNextData(board, GetAbsoluteUrl("users?filter=gamificationAll&from=" + ranked), Helper.Instance.TokenSource, false);
                for (int i = 0; i < entries.Count; i++)
                {
                    // Ranks continue from the entries already ranked: with 10 ranked and 5 new
                    // entries, these get 11 to 15 and the count becomes 15.
                    entries[i].currentRank = ranked + i + 1;
                }
                if (board.pageInfo != null)
                {
                    board.pageInfo.transactionCount = ranked + entries.Count;
                }
                return entries;
            });
        }

        /// <summary>
        /// The learner's learning counts (the pending-count statistics).
        /// </summary>
        public IObservable<ReactiveList<Count>> GetLearningObjectCountsAsync(string key)
        {
            // The counts are fetched on each subscription and are not kept.
            return Observable.FromAsync(() => GetObjectListFromServer<Count>(key, FetchFunctions.GetPendingLOCount, Helper.Instance.TokenSource));
        }

        /// <summary>
        /// Enrols in every learning path of the plan; the plan when all succeeded, else null.
        /// </summary>
        public async Task<PathwayPlan> EnrollObject(PathwayPlan plan)
        {
            // Stops at the first failure, so paths enrolled before it stay enrolled; a plan with
            // no paths is returned as it is.
            foreach (var id in plan.learningPaths)
            {
                if (!await EnrollInFirstInstance(id))
                {
                    return null;
                }
            }
            return plan;
        }

        /// <summary>
        /// Enrols in each learning object of llist and in solo (the one enrolled on its own);
        /// true when all succeeded. isCat (picked from a catalogue) also drops the kept catalogue
        /// lists, so they show the new enrolment.
        /// </summary>
        public async Task<bool> EnrollCatalogLO(List<string> llist, bool isCat, string solo)
        {
            // The listed ids and solo are merged, empties dropped and duplicates removed; with
            // none left the result is false. Unlike EnrollObject, every id is tried even after one
            // fails.
            var ids = (llist ?? new List<string>()).Append(solo).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            var enrolled = ids.Count > 0;
            foreach (var id in ids)
            {
                enrolled &= await EnrollInFirstInstance(id);
            }
            // Every object store key starting with "catalog" is dropped whether or not the
            // enrolments succeeded.
            if (isCat)
            {
                foreach (var key in Helper.Instance.objectStore.Keys.Where(k => k.StartsWith("catalog", StringComparison.Ordinal)).ToList())
                {
                    Helper.Instance.RemoveKeyFromStore(key);
                }
            }
            return enrolled;
        }

        /// <summary>
        /// A page of recommendations that fetch loads, kept and then handed out as each new value:
        /// with useCache the kept copy first; then the server's page, asked up to attempts times,
        /// or null when none came. The page is saved for the next start when isPersistent (null:
        /// as useCache).
        /// </summary>
        public IObservable<PaginatedObject<V>> GetPaginatedObjectAndUpdate<V>(string key, string param, Func<Task<HttpResponseMessage>> fetchFunc, CancellationTokenSource tokenSource, bool? isPersistent, bool useCache, int attempts) where V : PrimeJsonApiResponseBase
        {
            // The kept page comes first, from the object store or the saved copy, and only when it
            // has Data. Without useCache nothing is emitted before the server's page.
            var cached = !useCache ? Observable.Empty<PaginatedObject<V>>() : Observable.FromAsync(async () => Helper.Instance.objectStore.ContainsKey(key)
                ? Helper.Instance.GetObjectFromStore<PaginatedObject<V>>(key) : await FetchFromOfflineStore<PaginatedObject<V>>(key, true)).Where(x => x?.Data != null);
            // A null page is turned into an error so Retry asks the server again: with attempts 3
            // there are up to three requests, and 0 or less counts as 1. After the last failure a
            // single null is emitted instead of an error.
            var fresh = Observable.FromAsync(() => GetPaginatedObjectFromServer<V>(key, param, fetchFunc, null, tokenSource, false))
                .SelectMany(x => x == null ? Observable.Throw<PaginatedObject<V>>(new HttpRequestException("No page for " + key)) : Observable.Return(x))
                .Retry(Math.Max(1, attempts))
                .Catch(Observable.Return<PaginatedObject<V>>(null))
                .SelectMany(async x =>
                {
                    // With isPersistent null, useCache decides whether the page is saved for the
                    // next start.
                    if (x != null && (isPersistent ?? useCache))
                    {
                        await SaveHomeScreenData(key, x);
                    }
                    return x;
                });
            // Concat subscribes to the server fetch only after the cached part completes, so the
            // kept page reaches observers before the request starts.
            return cached.Concat(fresh);
        }

        /// <summary>
        /// One page of a home section: the server's page (saved under the key for the next start)
        /// or, when the server gives none, the page saved last time; pageInfo holds the page size
        /// asked for and the entries received.
        /// </summary>
        IObservable<PaginatedObject<V>> FetchPage<V>(string key, Pagination paging, Func<CancellationToken, Task<HttpResponseMessage>> fetch) where V : PrimeJsonApiResponseBase
        {
            // The token source is captured once, so requests started from this observable all use
            // it.
            var tokenSource = Helper.Instance.TokenSource;
            return Observable.FromAsync(async () =>
            {
                var page = await GetPaginatedObjectFromServer<V>(key, string.Empty, () => fetch(tokenSource.Token), null, tokenSource, false);
                if (page?.Data != null)
                {
                    // A page with items is saved under the key; otherwise the page saved last time
                    // is read without being put into the object store.
                    await SaveHomeScreenData(key, page);
                }
                else
                {
                    page = await FetchFromOfflineStore<PaginatedObject<V>>(key, false);
                }
                if (page?.Data != null)
                {
                    // With take 10 and 7 entries received, pageInfo holds take 10 and
                    // transactionCount 7; with no paging, take is the number of entries.
                    page.pageInfo = new PageInfo { take = paging?.take ?? page.Data.Count, transactionCount = page.Data.Count };
                }
                return page;
            });
        }

        /// <summary>
        /// The first page of one kind of recommendation (recType), each card marked with its list;
        /// includedData names the skills of the recommended items.
        /// </summary>
        IObservable<PaginatedObject<Recommendation>> FetchRecommendations(Pagination paging, string key, string recType, string listType)
        {
            // Each card's listType is set before the skills are collected.
            return FetchPage<Recommendation>(key, paging, ct => FetchFunctions.GetHomeRecommendations(recType, ct)).Do(page =>
            {
                if (page?.Data == null)
                {
                    return;
                }
                foreach (var reco in page.Data)
                {
                    reco.listType = listType;
                }
                // Skill names are collected from every recommended item's skills, blanks dropped
                // and duplicates removed; with none the skills reference is left null.
                var skills = page.Data.Where(r => r.LO?.LearningObjSkills != null).SelectMany(r => r.LO.LearningObjSkills)
                    .Select(s => s.skillLevel?.Skills?.Name).Where(n => !string.IsNullOrEmpty(n)).Distinct()
                    .Select(n => new NamedReference { name = n }).ToList();
                page.includedData = new IncludedData { references = new IncludedReferences { skills = skills.Count > 0 ? skills : null } };
            });
        }

        /// <summary>
        /// Enrols in the learning object's first instance; true when the server took it.
        /// </summary>
        async Task<bool> EnrollInFirstInstance(string loId)
        {
            // Loads the learning object to find its instances and enrols in the first one; with no
            // instance the call is not made and false is returned.
            var auth = Authorize.Instance.getAuthForHeader(false);
            var lo = await jsonApiConverter.Convert<LearningObject>(await apiService.UserInitiated.GetJobAidForEnrollment(loId, auth));
            var instance = lo?.LearningObjInstance?.FirstOrDefault()?.Id;
            if (instance == null)
            {
                return false;
            }
            var resp = await apiService.UserInitiated.PostEnroll(loId, instance, null, auth);
            // Only the status code counts; the response body is not read.
            return resp.IsSuccessStatusCode;
        }

        /// <summary>
        /// The offset at the end of paging.stringToken ("&amp;page%5Boffset%5D=20" gives 20); 0 when
        /// it has none.
        /// </summary>
        static int PageOffset(Pagination paging)
        {
            // Parses what follows the last '=': "&page%5Boffset%5D=20" gives 20. Without '=',
            // LastIndexOf is -1 and the whole token is parsed, so an empty or non-numeric token
            // gives 0.
            var token = paging?.stringToken ?? string.Empty;
            int.TryParse(token.Substring(token.LastIndexOf('=') + 1), out var offset);
            return offset;
        }
    }
}
