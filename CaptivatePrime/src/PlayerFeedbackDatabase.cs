/*
 * The local store of player feedback: one sqlite-net table of PlayerFeedbackInfo rows in
 * playerfeedback.db3 under the app's data folder (CAPTIVATEPRIME_DATA if set, else
 * LocalApplicationData/captivatePrime, where the app's other SQLite file lives). Rows hold the
 * learner's ratings of played modules, the "maybe later" and "rated" answers to the store prompt,
 * and the module last opened in the player for each course. The calls run at once, one at a
 * time, so calls made one after another without waiting still happen in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SQLite;

namespace CaptivatePrime
{
    public class PlayerFeedbackDatabase
    {
        static readonly object sync = new object();
        static PlayerFeedbackDatabase instance;

        readonly SQLiteConnection connection;

        PlayerFeedbackDatabase(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            connection = new SQLiteConnection(path);
            connection.CreateTable<PlayerFeedbackInfo>();
        }

        /// <summary>
        /// Made on first use when IntializeDataBaseInstance was not called before.
        /// </summary>
        public static PlayerFeedbackDatabase Instance
        {
            get
            {
                IntializeDataBaseInstance();
                return instance;
            }
        }

        /// <summary>
        /// Opens the database file and makes its table; later calls keep the open instance.
        /// </summary>
        public static void IntializeDataBaseInstance()
        {
            lock (sync)
            {
                if (instance == null)
                {
                    instance = new PlayerFeedbackDatabase(Path.Combine(DataFolder(), "playerfeedback.db3"));
                }
            }
        }

        static string DataFolder()
        {
            var dir = Environment.GetEnvironmentVariable("CAPTIVATEPRIME_DATA");
            if (string.IsNullOrEmpty(dir))
            {
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                    Environment.SpecialFolderOption.Create), "captivatePrime");
            }
            return dir;
        }

        public Task<List<PlayerFeedbackInfo>> GetPlayerFeedbacksAsync()
        {
            return Run(() => connection.Table<PlayerFeedbackInfo>().ToList());
        }

        /// <summary>
        /// Adds the row, or replaces the row with the same id.
        /// </summary>
        public Task<int> SavePlayerFeedbackAsync(PlayerFeedbackInfo item)
        {
            return Run(() => connection.InsertOrReplace(item));
        }

        /// <summary>
        /// Removes every row and returns how many there were.
        /// </summary>
        public Task<int> DeleteAllPlayerFeedbackAsync()
        {
            return Run(() => connection.DeleteAll<PlayerFeedbackInfo>());
        }

        Task<T> Run<T>(Func<T> work)
        {
            try
            {
                lock (connection)
                {
                    return Task.FromResult(work());
                }
            }
            catch (Exception e)
            {
                return Task.FromException<T>(e);
            }
        }
    }
}
