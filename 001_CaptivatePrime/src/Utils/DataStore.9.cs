using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive;
using System.Reactive.Threading.Tasks;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

using Akavache;

using CaptivatePrime.Models;
using CaptivatePrime.Models.Content;
using CaptivatePrime.Models.DataStore;

using FFImageLoading.Svg.Forms;
using Xamarin.Forms;
using CaptivatePrime.Services;

using CaptivatePrime;

namespace CaptivatePrime.Utils
{
    public sealed partial class DataStore
    {

        /// <summary>
        /// Looks up a cached string by key, then falls back to the course's key-to-value dictionary
        /// stored under courseId. Returns null when neither holds the key or any read fails.
        /// </summary>
        public async Task<string> GetObject(string key, string courseId = "")
        {
            // The access token is stripped so the same resource maps to one cache key whatever
            // token was used.
            key = Helper.Instance.RemoveAccessToken(key);
            try
            {
                return await BlobCache.UserAccount.GetObject<string>(key);
            }
            catch (Exception)
            {
                try
                {
                    // An empty courseId means no per-course table, so the fallback is skipped.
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

        public async Task<Unit> AddToDownload(string key)
        {
            try
            {
                // A missing key reads as 0, so the first download stores 1.
                var count = await GetDownloadCount(key);
			    await BlobCache.UserAccount.InsertObject<int>(key, count + 1);
                return await BlobCache.UserAccount.Flush();
            }
            catch(Exception)
            {
                // Any failure here restarts the count at 1 rather than losing this download.
                await BlobCache.UserAccount.InsertObject<int>(key, 1);
                return await BlobCache.UserAccount.Flush();
            }
        }

        public async Task<int> RemoveFromDownload(string key)
        {
            try
            {
                int count = await DataStore.Instance.GetDownloadCount(key);
                // Only the last remaining download (count 1, or 0 when missing) deletes the
                // folder, e.g. 3 becomes 2 but 1 becomes 0 and removes files.
                if (count > 1)
                {
                    await BlobCache.UserAccount.InsertObject<int>(key, count-1);
                    await BlobCache.UserAccount.Flush();
                    return count-1;
                }
                else
                {
                    // The key must hold an underscore; the part before it names the course folder.
                    // Without one, Substring throws and the catch only invalidates the key,
                    // leaving the folder.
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
    }
}
