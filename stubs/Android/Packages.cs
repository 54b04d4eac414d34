/*
 * Stand-ins for the Android-only packages that the Android head calls: Xamarin.Auth's account
 * store (kept in a JSON file under the data folder), Plugin.FilePicker (the device chooses the
 * file through CrossFilePicker.FileChooser) and the analytics SDK Com.Adobe.Mobile, which logs
 * what it is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Auth
{
    public class Account
    {
        /// <summary>For the account store, which reads accounts back from its file.</summary>
        public Account()
        {
        }

        public Account(string username, IDictionary<string, string> properties)
        {
            Username = username;
            if (properties != null)
            {
                foreach (var pair in properties)
                {
                    Properties[pair.Key] = pair.Value;
                }
            }
        }

        public string Username { get; set; }

        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>Accounts per service, kept in accounts.json under the data folder.</summary>
    public class AccountStore
    {
        static readonly object gate = new object();

        static string FilePath => Path.Combine(Android.Content.Context.DataFolder("files"), "accounts.json");

        public static AccountStore Create()
        {
            return new AccountStore();
        }

        public static AccountStore Create(Android.Content.Context context)
        {
            return new AccountStore();
        }

        static Dictionary<string, List<Account>> Load()
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, List<Account>>>(File.ReadAllText(FilePath))
                : new Dictionary<string, List<Account>>();
        }

        static void Keep(Dictionary<string, List<Account>> all)
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
        }

        public IEnumerable<Account> FindAccountsForService(string serviceId)
        {
            lock (gate)
            {
                return Load().TryGetValue(serviceId, out var accounts) ? accounts : new List<Account>();
            }
        }

        /// <summary>Saves the account, replacing one of the same user name.</summary>
        public void Save(Account account, string serviceId)
        {
            lock (gate)
            {
                var all = Load();
                if (!all.TryGetValue(serviceId, out var accounts))
                {
                    all[serviceId] = accounts = new List<Account>();
                }
                accounts.RemoveAll(a => a.Username == account.Username);
                accounts.Add(account);
                Keep(all);
            }
        }

        public void Delete(Account account, string serviceId)
        {
            lock (gate)
            {
                var all = Load();
                if (all.TryGetValue(serviceId, out var accounts) && accounts.RemoveAll(a => a.Username == account.Username) > 0)
                {
                    Keep(all);
                }
            }
        }
    }
}

namespace Plugin.FilePicker.Abstractions
{
    /// <summary>A picked file: its name, its path, and its content read on demand.</summary>
    public class FileData : IDisposable
    {
        public FileData(string filePath, string fileName)
        {
            FilePath = filePath;
            FileName = fileName;
        }

        public string FilePath { get; set; }

        public string FileName { get; set; }

        /// <summary>The content: a file path, or a content: or file: URI, as the picker gives it.</summary>
        public Stream GetStream()
        {
            if (FilePath.Contains("://"))
            {
                return Android.App.Application.Context.ContentResolver.OpenInputStream(Android.Net.Uri.Parse(FilePath));
            }
            return File.OpenRead(FilePath);
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }

    public interface IFilePicker
    {
        Task<FileData> PickFile(string[] allowedTypes = null);
    }
}

namespace Plugin.FilePicker
{
    using Plugin.FilePicker.Abstractions;

    public static class CrossFilePicker
    {
        /// <summary>Chooses a file for the allowed types: its path or URI, or null when cancelled (set by the device).</summary>
        public static Func<string[], Task<string>> FileChooser { get; set; }

        public static IFilePicker Current { get; } = new Picker();

        sealed class Picker : IFilePicker
        {
            public async Task<FileData> PickFile(string[] allowedTypes = null)
            {
                if (FileChooser == null)
                {
                    return null;
                }
                var chosen = await FileChooser(allowedTypes);
                if (chosen == null)
                {
                    return null;
                }
                var name = chosen.Contains("://")
                    ? Path.GetFileName(Android.Content.ContentResolver.PathOf(Android.Net.Uri.Parse(chosen)) ?? chosen)
                    : Path.GetFileName(chosen);
                return new FileData(chosen, name);
            }
        }
    }
}

namespace Com.Adobe.Mobile
{
    public enum MobilePrivacyStatus
    {
        MobilePrivacyStatusOptIn,
        MobilePrivacyStatusOptOut,
        MobilePrivacyStatusUnknown
    }

    public static class Config
    {
        public static Android.Content.Context Context { get; private set; }

        public static string UserIdentifier { get; set; }

        public static MobilePrivacyStatus PrivacyStatus { get; set; } = MobilePrivacyStatus.MobilePrivacyStatusUnknown;

        public static void SetContext(Android.Content.Context context)
        {
            Context = context;
        }
    }

    /// <summary>Writes each tracked state and action to standard error when tracking is allowed.</summary>
    public static class Analytics
    {
        static void Log(string kind, string name, IDictionary<string, Java.Lang.Object> data)
        {
            if (Config.PrivacyStatus == MobilePrivacyStatus.MobilePrivacyStatusOptOut)
            {
                return;
            }
            var values = data == null ? "" : string.Join(", ", data.Select(pair => pair.Key + "=" + pair.Value));
            Console.Error.WriteLine("analytics " + kind + " " + name + " {" + values + "}");
        }

        public static void TrackState(string state, IDictionary<string, Java.Lang.Object> contextData)
        {
            Log("state", state, contextData);
        }

        public static void TrackAction(string action, IDictionary<string, Java.Lang.Object> contextData)
        {
            Log("action", action, contextData);
        }
    }
}
