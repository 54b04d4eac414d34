/*
 * Stand-in for the Akavache package: the cache behind BlobCache. Entries live in a dictionary;
 * with a folder, each change is also written there (one JSON file per key) by Flush, or on its own
 * shortly after the change. Without a folder it is the in-memory cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Akavache
{
    /// <summary>
    /// Akavache backs UserAccount and LocalMachine with SQLite databases and InMemory with an
    /// in-memory cache, and it answers on a scheduler. This stub answers on the calling thread and
    /// stores one JSON file per key. Those files change only when Flush or Vacuum runs, or once the
    /// write scheduled by the first pending change fires about 200 ms later.
    /// </summary>
    internal sealed class FileBlobCache : IBlobCache
    {
        private sealed class Entry
        {
            public string Key { get; set; }
            public byte[] Data { get; set; }
            public DateTimeOffset? Expiration { get; set; }

            [JsonIgnore]
            public bool IsExpired
            {
                get { return Expiration.HasValue && Expiration.Value <= DateTimeOffset.UtcNow; }
            }
        }

        private static readonly TimeSpan writeDelay = TimeSpan.FromMilliseconds(200);
        private readonly string folder;
        private readonly object sync = new object();
        private readonly object writeSync = new object();
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        // Keys changed since the last write: the entry to save, or null for a file to delete.
        private readonly Dictionary<string, Entry> pending = new Dictionary<string, Entry>();
        private bool writeScheduled;

        public FileBlobCache(string folder)
        {
            this.folder = folder;
            if (folder == null)
            {
                return;
            }
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(folder, "*.json"))
            {
                try
                {
                    var entry = JsonConvert.DeserializeObject<Entry>(File.ReadAllText(file));
                    if (entry?.Key != null)
                    {
                        entries[entry.Key] = entry;
                    }
                }
                catch (Exception)
                {
                    // A damaged file is skipped, as if the key were absent.
                }
            }
        }

        public IObservable<Unit> Insert(string key, byte[] data, DateTimeOffset? absoluteExpiration = null)
        {
            return Run(() =>
            {
                var entry = new Entry { Key = key, Data = data, Expiration = absoluteExpiration };
                lock (sync)
                {
                    entries[key] = entry;
                    Changed(key, entry);
                }
                return Unit.Default;
            });
        }

        public IObservable<byte[]> Get(string key)
        {
            return Run(() =>
            {
                lock (sync)
                {
                    Entry entry;
                    if (key == null || !entries.TryGetValue(key, out entry) || entry.IsExpired)
                    {
                        throw new KeyNotFoundException("The given key '" + key + "' was not present in the cache.");
                    }
                    return entry.Data;
                }
            });
        }

        public IObservable<IEnumerable<string>> GetAllKeys()
        {
            return Run(() =>
            {
                lock (sync)
                {
                    return (IEnumerable<string>)entries.Values.Where(e => !e.IsExpired).Select(e => e.Key).ToList();
                }
            });
        }

        public IObservable<Unit> Invalidate(string key)
        {
            return Run(() =>
            {
                lock (sync)
                {
                    if (key != null && entries.Remove(key))
                    {
                        Changed(key, null);
                    }
                }
                return Unit.Default;
            });
        }

        public IObservable<Unit> InvalidateAll()
        {
            return Run(() =>
            {
                lock (sync)
                {
                    foreach (var key in entries.Keys.ToList())
                    {
                        entries.Remove(key);
                        Changed(key, null);
                    }
                }
                return Unit.Default;
            });
        }

        public IObservable<Unit> Vacuum()
        {
            return Run(() =>
            {
                lock (sync)
                {
                    foreach (var entry in entries.Values.Where(e => e.IsExpired).ToList())
                    {
                        entries.Remove(entry.Key);
                        Changed(entry.Key, null);
                    }
                }
                WritePending();
                return Unit.Default;
            });
        }

        public IObservable<Unit> Flush()
        {
            return Run(() =>
            {
                WritePending();
                return Unit.Default;
            });
        }

        /// <summary>
        /// Runs the operation now, so calls that nobody awaits still take effect, and hands back
        /// its result or its exception as an observable.
        /// </summary>
        private static IObservable<T> Run<T>(Func<T> operation)
        {
            try
            {
                return Observable.Return(operation());
            }
            catch (Exception ex)
            {
                return Observable.Throw<T>(ex);
            }
        }

        // Called under sync.
        private void Changed(string key, Entry entry)
        {
            if (folder == null)
            {
                return;
            }
            pending[key] = entry;
            if (!writeScheduled)
            {
                writeScheduled = true;
                Task.Delay(writeDelay).ContinueWith(_ => WritePending());
            }
        }

        private void WritePending()
        {
            if (folder == null)
            {
                return;
            }
            lock (writeSync)
            {
                List<KeyValuePair<string, Entry>> changes;
                lock (sync)
                {
                    changes = pending.ToList();
                    pending.Clear();
                    writeScheduled = false;
                }
                Directory.CreateDirectory(folder);
                foreach (var change in changes)
                {
                    var path = FileFor(change.Key);
                    if (change.Value == null)
                    {
                        File.Delete(path);
                        continue;
                    }
                    var temp = path + ".tmp";
                    File.WriteAllText(temp, JsonConvert.SerializeObject(change.Value));
                    File.Move(temp, path, true);
                }
            }
        }

        private string FileFor(string key)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            return Path.Combine(folder, Convert.ToHexString(hash) + ".json");
        }
    }
}
