/*
 * The app's local key/value store (App.Database): CacheData rows in one sqlite-net table in
 * cachedata.db3 under the app's data folder (CAPTIVATEPRIME_DATA if set, else
 * LocalApplicationData/captivatePrime), beside the player feedback database. A key holds one row;
 * calls run one at a time.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CaptivatePrime.Model;
using SQLite;

namespace CaptivatePrime
{
    public class CacheDatabase
    {
        static readonly Lazy<CacheDatabase> instance = new Lazy<CacheDatabase>(() => new CacheDatabase());

        readonly SQLiteConnection connection;

        CacheDatabase()
        {
            var dir = Environment.GetEnvironmentVariable("CAPTIVATEPRIME_DATA");
            if (string.IsNullOrEmpty(dir))
            {
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                    Environment.SpecialFolderOption.Create), "captivatePrime");
            }
            Directory.CreateDirectory(dir);
            connection = new SQLiteConnection(Path.Combine(dir, "cachedata.db3"));
            connection.CreateTable<CacheData>();
        }

        public static CacheDatabase Instance => instance.Value;

        /// <summary>
        /// The row kept under the key, or null.
        /// </summary>
        public CacheData GetData(string key)
        {
            lock (connection)
            {
                return connection.Table<CacheData>().Where(x => x.key == key).FirstOrDefault();
            }
        }

        /// <summary>
        /// Keeps the row in place of the one kept under the same key.
        /// </summary>
        public void InsertUpdateData(CacheData data)
        {
            lock (connection)
            {
                connection.RunInTransaction(() =>
                {
                    connection.Execute("DELETE FROM \"CacheData\" WHERE \"key\" = ?", data.key);
                    connection.Insert(data);
                });
            }
        }

        public Task InsertUpdateDataAsync(CacheData data)
        {
            return Task.Run(() => InsertUpdateData(data));
        }
    }
}
