/*
 * Stand-in for the Akavache.Sqlite3 package: a blob cache kept in a SQLite file through
 * sqlite-net. A relative file name is taken inside the app's data folder. The constructor opens
 * the file and makes its table, and throws if it cannot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using SQLite;

namespace Akavache.Sqlite3
{
    public class SQLitePersistentBlobCache : IBlobCache, IDisposable
    {
        private sealed class CacheElement
        {
            [PrimaryKey]
            public string Key { get; set; }
            public byte[] Value { get; set; }
            // UTC ticks; 0 when the entry does not expire.
            public long Expiration { get; set; }
        }

        private readonly SQLiteConnection connection;

        /// <summary>
        /// Akavache's constructor also takes an optional IScheduler, which this stub does not
        /// accept.
        /// </summary>
        public SQLitePersistentBlobCache(string databaseFile)
        {
            var path = Path.IsPathRooted(databaseFile) ? databaseFile : Path.Combine(BlobCache.DataFolder, databaseFile);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            connection = new SQLiteConnection(path);
            connection.ExecuteScalar<string>("PRAGMA journal_mode=WAL");
            connection.CreateTable<CacheElement>();
        }

        public IObservable<Unit> Insert(string key, byte[] data, DateTimeOffset? absoluteExpiration = null)
        {
            return Run(() =>
            {
                connection.InsertOrReplace(new CacheElement
                {
                    Key = key,
                    Value = data,
                    Expiration = absoluteExpiration.HasValue ? absoluteExpiration.Value.UtcTicks : 0
                });
                return Unit.Default;
            });
        }

        public IObservable<byte[]> Get(string key)
        {
            return Run(() =>
            {
                var element = connection.Find<CacheElement>(key);
                if (element == null || IsExpired(element))
                {
                    throw new KeyNotFoundException("The given key '" + key + "' was not present in the cache.");
                }
                return element.Value;
            });
        }

        public IObservable<IEnumerable<string>> GetAllKeys()
        {
            return Run(() => (IEnumerable<string>)connection.Table<CacheElement>().ToList()
                .Where(e => !IsExpired(e)).Select(e => e.Key).ToList());
        }

        public IObservable<Unit> Invalidate(string key)
        {
            return Run(() =>
            {
                connection.Delete<CacheElement>(key);
                return Unit.Default;
            });
        }

        public IObservable<Unit> InvalidateAll()
        {
            return Run(() =>
            {
                connection.DeleteAll<CacheElement>();
                return Unit.Default;
            });
        }

        public IObservable<Unit> Flush()
        {
            return Run(() =>
            {
                connection.ExecuteScalar<int>("PRAGMA wal_checkpoint(FULL)");
                return Unit.Default;
            });
        }

        public IObservable<Unit> Vacuum()
        {
            return Run(() =>
            {
                connection.Execute("DELETE FROM CacheElement WHERE Expiration > 0 AND Expiration <= ?", DateTimeOffset.UtcNow.UtcTicks);
                connection.Execute("VACUUM");
                return Unit.Default;
            });
        }

        public void Dispose()
        {
            lock (connection)
            {
                connection.Dispose();
            }
        }

        private static bool IsExpired(CacheElement element)
        {
            return element.Expiration > 0 && element.Expiration <= DateTimeOffset.UtcNow.UtcTicks;
        }

        /// <summary>
        /// The work runs at once on the calling thread, under a lock on the connection, and comes
        /// back as an already-completed observable, whereas Akavache's SQLite cache queues
        /// operations and delivers results on a scheduler.
        /// </summary>
        private IObservable<T> Run<T>(Func<T> operation)
        {
            try
            {
                lock (connection)
                {
                    return Observable.Return(operation());
                }
            }
            catch (Exception ex)
            {
                return Observable.Throw<T>(ex);
            }
        }
    }
}
