/*
 * Stand-in for the Akavache package: the object methods on IBlobCache. Objects are stored as
 * Newtonsoft.Json text under their key, next to the raw byte entries.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Akavache
{
    public static class JsonSerializationMixin
    {
        public static IObservable<Unit> InsertObject<T>(this IBlobCache blobCache, string key, T value,
            DateTimeOffset? absoluteExpiration = null)
        {
            byte[] data;
            try
            {
                data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
            }
            catch (Exception ex)
            {
                return Observable.Throw<Unit>(ex);
            }
            return blobCache.Insert(key, data, absoluteExpiration);
        }

        public static IObservable<T> GetObject<T>(this IBlobCache blobCache, string key)
        {
            return blobCache.Get(key).Select(data => JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data)));
        }

        public static IObservable<Unit> InvalidateObject<T>(this IBlobCache blobCache, string key)
        {
            return blobCache.Invalidate(key);
        }

        /// <summary>
        /// Returns the cached object, or runs fetchFunc, stores what it gives and returns that.
        /// </summary>
        public static IObservable<T> GetOrFetchObject<T>(this IBlobCache blobCache, string key, Func<Task<T>> fetchFunc,
            DateTimeOffset? absoluteExpiration = null)
        {
            return blobCache.GetObject<T>(key).Catch<T, Exception>(_ =>
                Observable.FromAsync(fetchFunc).SelectMany(value =>
                    blobCache.InsertObject(key, value, absoluteExpiration).Select(__ => value)));
        }
    }
}
