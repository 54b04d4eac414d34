namespace CaptivatePrime.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive;
    using System.Reactive.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Akavache;
    using CaptivatePrime.Model;
    using CaptivatePrime.Services.Api;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Plugin.Connectivity;
    using Xamarin.Forms;

    /// <summary>
    /// The Main datastore for the application.
    /// All API calls should be made out of this function
    /// Any additional batching .. etc need to be done here.
    /// </summary>
    public sealed partial class DataStore
    {
        public async Task GetCompleteLOsWithIds(string key, string ids, CancellationTokenSource tokenSource)
        {
            // A null or already cancelled token source skips the request, so nothing is written
            // under the key.
            if (tokenSource == null || tokenSource.IsCancellationRequested)
            {
                return;
            }

            try
            {
                var response = await apiService.UserInitiated.GetCompleteLOsWithIds(ids, Authorize.Instance.getAuthForHeader(false), tokenSource.Token);
                // The converted list is stored under the given key; any failure in the request or
                // conversion is swallowed, leaving whatever was cached before.
                await jsonApiConverter.ConvertList<LearningObject>(response, key, tokenSource, true);
            }
            catch (Exception e) { }
        }

        public async Task<string> GetResponseForPlayerFromServer(Func<Task<System.Net.Http.HttpResponseMessage>> fetchFunc)
        {
            var response = await fetchFunc();
            if (response != null)
            {
                try
                {
                    // Any non-success status, or a failure reading the body, yields an empty
                    // string rather than an exception, so callers cannot tell an error from an
                    // empty body.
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

        public async Task GetCompleteLOs<V>(string key, string param, CancellationTokenSource tokenSource)
            where V : PrimeJsonApiResponseBase
        {
            if (tokenSource == null || tokenSource.IsCancellationRequested)
            {
                return;
            }

            // Only LearningObject content is fetched here; any other type returns without a
            // request, so the Recommendation exception below never takes effect once this check
            // passes.
            if (typeof(V) != typeof(LearningObject))
            {
                return;
            }

            // An empty param is rejected before any request, so a missing filter never reaches the
            // server.
            if (string.IsNullOrEmpty(param) && typeof(V) != typeof(Recommendation))
            {
                return;
            }

            try
            {
                var response = await apiService.UserInitiated.GetCompleteLOs(param, Authorize.Instance.getAuthForHeader(false), tokenSource.Token);
                await jsonApiConverter.ConvertPaginatedObject<V>(response, key, tokenSource, true);
            }
            catch (Exception e) { }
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
                // Only a 401 is acted on; other failing status codes are swallowed and the method
                // returns normally. The request runs before the try, so a thrown fetch is not
                // caught here.
                if (response.StatusCode.Equals(System.Net.HttpStatusCode.Unauthorized))
                {
                    var responseJson = await jsonApiConverter.ExtractJsonContent(response);
                    // An invalid user state signs the user out before the security error is
                    // raised, so callers see the exception after the session is already cleared.
                    if (responseJson.SelectToken("$.code").ToString().Equals("USER_STATE_INVALID"))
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
            var response = await fetchFunc();
            var responseJson = await jsonApiConverter.ExtractJsonContent(response);

            // The JSON is kept in the in-memory object store under the URL itself, so a later
            // lookup by the same URL reads it from there.
            Helper.Instance.SetObjectInStore(url, responseJson);
            return responseJson;
        }

        private async Task<string> GetStringResponse(Func<Task<System.Net.Http.HttpResponseMessage>> fetchFunc)
        {
            var response = await fetchFunc();
            return await jsonApiConverter.ExtractJsonAsString(response);
        }

        public async Task<string> GetDataForKey(string key, Func<Task<System.Net.Http.HttpResponseMessage>> fetchFunc, bool force)
        {
            // The key and force flag are not used; every call goes to the server.
            return await GetStringResponse(fetchFunc);
        }

        public void ClearLRSPost()
        {
            try
            {
                // Removes the queued learning records; a missing entry is not an error.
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
            // For "base/content/x/y" the mapping is stored under "base/content"; for
            // "base/contentStructureInfo.json" it is stored under "base". Any other key leaves
            // mappingKey null.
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

            // The empty string is passed as the value to fall back on when the mapping is not
            // cached.
            return await GetFromCache(mappingKey, "");
        }

        public bool IfExistsOffline(string key)
        {
            // Content counts as offline only when its "_downloaded" count is above zero. Running
            // on the thread pool and waiting blocks the caller until the cache read finishes.
            var task = Task.Run(async () => await GetDownloadCount(key + "_downloaded") > 0);
            task.Wait();
            return task.Result;
        }

        public void invalidateData()
        {
            try
            {
                // User and in-memory caches and the object store are all cleared; an exception
                // part way through leaves the remaining ones intact.
                BlobCache.UserAccount.InvalidateAll();
                BlobCache.InMemory.InvalidateAll();
                Helper.Instance.InvalidateStore();
            }
            catch (Exception e) { }
        }

        private async Task<bool> checkIfLOEntryExistsInMyLearning(string loid)
        {
            var downloadedList = await getListOfDownloadedLO();
            return downloadedList.Contains(loid);
        }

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
            await BlobCache.UserAccount.InsertObject(key, x);
            // Flushing right after the insert writes the entry to disk before returning.
            await BlobCache.UserAccount.Flush();

            return Unit.Default;
        }

        private async Task<AccountInfo> GetAccountInfoFromCache()
        {
            try
            {
                string previousSubDomain = "previousSubDomain";
                // The in-memory object store is checked first so the persistent cache is read only
                // when it has no entry; any failure returns null.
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
                // User info is cached per user under the user ID followed by "_user"; a missing
                // entry returns null.
                var userobject = await BlobCache.UserAccount.GetObject<UserInfo>(Authorize.Instance.getUserID() + "_user");
                return userobject;
            }
            catch (Exception e)
            {

            }
            return null;
        }

        public async Task<Tuple<bool, bool, bool, bool>> GetEnabledModulesList()
        {
            try
            {
                string tenantConfig = "tenant_config";
                // The in-memory tenant config takes precedence over the cached copy.
                if (Helper.Instance.objectStore.ContainsKey(tenantConfig))
                {
                    var cfg = Helper.Instance.GetObjectFromStore<Config>(tenantConfig);
                    return getEnabledStatus(cfg);
                }

                var configObjects = await BlobCache.UserAccount.GetObject<Config>(tenantConfig);
                return getEnabledStatus(configObjects);
            }
            catch (Exception e) { }

            // With no readable config every module is reported as disabled.
            return new Tuple<bool, bool, bool, bool>(false, false, false, false);
        }
    }
}
