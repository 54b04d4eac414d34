/*
 * Stand-in for the Akavache package: the static BlobCache with the app's caches. UserAccount and
 * LocalMachine keep their entries in files under the app's data folder (the CAPTIVATEPRIME_DATA
 * environment variable if set, else LocalApplicationData/ApplicationName); InMemory keeps them in
 * memory only.
 */
using System;
using System.IO;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Akavache
{
    public static class BlobCache
    {
        private static readonly object sync = new object();
        private static string applicationName;
        private static bool exitHooked;
        private static FileBlobCache userAccount;
        private static FileBlobCache localMachine;
        private static FileBlobCache inMemory;

        public static string ApplicationName
        {
            get { return applicationName ?? Assembly.GetEntryAssembly()?.GetName().Name ?? "Akavache"; }
            set { applicationName = value; }
        }

        public static IBlobCache UserAccount
        {
            get { EnsureInitialized(); return userAccount; }
        }

        public static IBlobCache LocalMachine
        {
            get { EnsureInitialized(); return localMachine; }
        }

        public static IBlobCache InMemory
        {
            get { EnsureInitialized(); return inMemory; }
        }

        /// <summary>
        /// The app's data folder: CAPTIVATEPRIME_DATA if set, else LocalApplicationData/ApplicationName.
        /// </summary>
        internal static string DataFolder
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("CAPTIVATEPRIME_DATA");
                if (string.IsNullOrEmpty(dir))
                {
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                        Environment.SpecialFolderOption.Create), ApplicationName);
                }
                return dir;
            }
        }

        public static void EnsureInitialized()
        {
            lock (sync)
            {
                if (userAccount != null)
                {
                    return;
                }
                var root = Path.Combine(DataFolder, "BlobCache");
                userAccount = new FileBlobCache(Path.Combine(root, "userAccount"));
                localMachine = new FileBlobCache(Path.Combine(root, "localMachine"));
                inMemory = new FileBlobCache(null);
                if (!exitHooked)
                {
                    // Pending writes are saved when the process ends without a Shutdown.
                    AppDomain.CurrentDomain.ProcessExit += (s, e) => Shutdown().Wait();
                    exitHooked = true;
                }
            }
        }

        /// <summary>
        /// Writes every pending change to disk and releases the caches; the next use opens them
        /// again from the data folder.
        /// </summary>
        public static Task Shutdown()
        {
            FileBlobCache[] caches;
            lock (sync)
            {
                caches = new[] { userAccount, localMachine, inMemory };
                userAccount = localMachine = inMemory = null;
            }
            return Task.Run(async () =>
            {
                foreach (var cache in caches)
                {
                    if (cache != null)
                    {
                        await cache.Flush();
                    }
                }
            });
        }
    }
}
