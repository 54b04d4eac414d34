/*
 * Stand-in for Android.Content of Mono.Android: the context (its folders under the app's data
 * folder, shared preferences kept as JSON files, system services, starting activities through
 * Application.ActivityStarter), intents with their extras, receivers and component names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;

namespace Android.Content
{
    public enum FileCreationMode
    {
        Private = 0
    }

    /// <summary>
    /// The app's surroundings. Its folders are kept under one data folder: the environment
    /// variable CAPTIVATEPRIME_DATA, else LocalApplicationData/CaptivatePrime.
    /// </summary>
    public class Context : Java.Lang.Object
    {
        public const string ConnectivityService = "connectivity";
        public const string NotificationService = "notification";
        public const string DownloadService = "download";
        public const string InputMethodService = "input_method";
        public const string ActivityService = "activity";
        public const string LayoutInflaterService = "layout_inflater";
        public const string ClipboardService = "clipboard";

        static readonly Dictionary<string, object> services = new Dictionary<string, object>();

        public Context()
        {
        }

        /// <summary>The folder that holds everything the app keeps on the device.</summary>
        public static string DataRoot
        {
            get
            {
                var root = System.Environment.GetEnvironmentVariable("CAPTIVATEPRIME_DATA");
                if (string.IsNullOrEmpty(root))
                {
                    root = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "CaptivatePrime");
                }
                return root;
            }
        }

        /// <summary>A folder under the data folder, made if missing.</summary>
        internal static string DataFolder(string name)
        {
            var folder = Path.Combine(DataRoot, name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        public virtual string PackageName => "com.adobe.captivateprime";

        public virtual Context ApplicationContext => Android.App.Application.Context;

        public virtual Java.IO.File GetExternalFilesDir(string type)
        {
            var name = Path.Combine("external", "files");
            return new Java.IO.File(DataFolder(type == null ? name : Path.Combine(name, type)));
        }

        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
        {
            // The mode is ignored and the values are kept in a JSON file under the data folder's
            // shared_prefs, whereas Android keeps them in an XML file in the app's private
            // shared_prefs folder.
            return SharedPreferences.Open(name);
        }

        public virtual PackageManager PackageManager { get; } = new PackageManager();

        public virtual ContentResolver ContentResolver { get; } = new ContentResolver();

        public virtual AssetManager Assets { get; } = new AssetManager();

        public virtual Resources Resources => Resources.System;

        public virtual ApplicationInfo ApplicationInfo { get; } = new ApplicationInfo();

        /// <summary>Hands the intent to the device, which starts what it names.</summary>
        public virtual void StartActivity(Intent intent)
        {
            if (Android.App.Application.ActivityStarter == null)
            {
                throw new ActivityNotFoundException("No activity found to handle " + intent);
            }
            Android.App.Application.ActivityStarter(intent);
        }

        /// <summary>One object per service name, shared by every context.</summary>
        public virtual object GetSystemService(string name)
        {
            lock (services)
            {
                if (!services.TryGetValue(name, out var service))
                {
                    service = CreateService(name);
                    services[name] = service;
                }
                return service;
            }
        }

        object CreateService(string name)
        {
            switch (name)
            {
                case ConnectivityService:
                    return new Android.Net.ConnectivityManager();
                case NotificationService:
                    return new NotificationManager();
                case DownloadService:
                    return new DownloadManager();
                case InputMethodService:
                    return new Android.Views.InputMethods.InputMethodManager();
                case ActivityService:
                    return new ActivityManager();
                case LayoutInflaterService:
                    // The inflater is built with whichever context first asks for it and then
                    // handed to every later caller, whereas Android gives each context its own
                    // inflater.
                    return new Android.Views.LayoutInflater(this);
                case ClipboardService:
                    return new ClipboardManager();
                default:
                    return null;
            }
        }

        /// <summary>Receivers registered here get what SendBroadcast sends when their filter takes it.</summary>
        static readonly List<KeyValuePair<BroadcastReceiver, IntentFilter>> receivers = new List<KeyValuePair<BroadcastReceiver, IntentFilter>>();

        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers)
            {
                receivers.Add(new KeyValuePair<BroadcastReceiver, IntentFilter>(receiver, filter));
            }
            // This stub always returns null because it keeps no sticky broadcasts; Android returns
            // the last sticky intent that matches the filter, when there is one.
            return null;
        }

        public virtual void SendBroadcast(Intent intent)
        {
            List<BroadcastReceiver> targets;
            lock (receivers)
            {
                targets = receivers.Where(pair => pair.Value.Matches(intent)).Select(pair => pair.Key).ToList();
            }
            // Receivers run at once on the caller's thread before SendBroadcast returns, whereas
            // Android delivers broadcasts asynchronously on the main thread.
            foreach (var receiver in targets)
            {
                receiver.OnReceive(this, intent);
            }
        }

        /// <summary>Permissions that the device granted; a stand-in device grants all by default.</summary>
        public static Func<string, bool> PermissionChecker { get; set; }

        public virtual Permission CheckSelfPermission(string permission)
        {
            return PermissionChecker == null || PermissionChecker(permission) ? Permission.Granted : Permission.Denied;
        }

        public virtual void GrantUriPermission(string toPackage, Android.Net.Uri uri, ActivityFlags modeFlags)
        {
            // The mode flags are ignored here, so no read or write grant is told apart; Android
            // grants exactly the access those flags name.
            ContentResolver.Grant(toPackage, uri);
        }
    }

    public class ContextWrapper : Context
    {
        public ContextWrapper()
        {
        }
    }

    public class ActivityNotFoundException : Exception
    {
        public ActivityNotFoundException(string message) : base(message)
        {
        }
    }

    public enum TrimMemory
    {
        Complete = 80,
        UiHidden = 20,
        RunningCritical = 15
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 1,
        NoHistory = 1073741824,
        NewTask = 268435456,
        ClearTop = 67108864,
        ClearWhenTaskReset = 524288
    }

    /// <summary>
    /// What to start: an action, data, a component class, a type and extras. The device reads
    /// these to find the activity that takes the intent.
    /// </summary>
    public partial class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionPick = "android.intent.action.PICK";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";
        public const string ExtraInitialIntents = "android.intent.extra.INITIAL_INTENTS";

        Bundle extras;

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public Intent(Context packageContext, Type type)
        {
            Component = new ComponentName(packageContext, type);
        }

        public string Action { get; set; }

        public Android.Net.Uri Data { get; set; }

        public string DataString => Data?.ToString();

        public string Type { get; set; }

        public string Package { get; set; }

        public ComponentName Component { get; set; }

        public ActivityFlags Flags { get; set; }

        public ClipData ClipData { get; set; }

        public ICollection<string> Categories { get; } = new List<string>();

        /// <summary>A copy of the extras, or null when there are none, as on Android.</summary>
        public Bundle Extras => extras == null ? null : new Bundle(extras);

        Bundle Own => extras ?? (extras = new Bundle());

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            Type = null;
            return this;
        }

        public Intent SetType(string type)
        {
            Type = type;
            Data = null;
            return this;
        }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            Own.PutString(name, value);
            return this;
        }

        public Intent PutExtra(string name, bool value)
        {
            Own.PutBoolean(name, value);
            return this;
        }

        public Intent PutExtra(string name, int value)
        {
            Own.PutInt(name, value);
            return this;
        }

        public Intent PutExtra(string name, Java.Lang.Object value)
        {
            Own.Put(name, value);
            return this;
        }

        public Intent PutExtra(string name, IParcelable[] value)
        {
            Own.Put(name, value);
            return this;
        }

        public string GetStringExtra(string name)
        {
            return extras?.GetString(name);
        }

        public bool GetBooleanExtra(string name, bool defaultValue)
        {
            return extras == null ? defaultValue : extras.GetBoolean(name, defaultValue);
        }

        public Java.Lang.Object GetParcelableExtra(string name)
        {
            return extras?.Get(name) as Java.Lang.Object;
        }

        /// <summary>A chooser that wraps the target: the device opens the target itself.</summary>
        public static Intent CreateChooser(Intent target, string title)
        {
            var chooser = new Intent(ActionChooser);
            chooser.Own.Put(ExtraIntent, target);
            chooser.Own.PutString(ExtraTitle, title);
            return chooser;
        }

        public override string ToString()
        {
            return "Intent { act=" + Action + " dat=" + Data + " typ=" + Type + " cmp=" + Component?.ClassName + " }";
        }
    }

    public interface IParcelable : Android.Runtime.IJavaObject
    {
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(Context context, string className)
        {
            PackageName = context?.PackageName;
            ClassName = className;
        }

        public ComponentName(Context context, Type type)
        {
            PackageName = context?.PackageName;
            ClassName = type.FullName;
            Type = type;
        }

        public string PackageName { get; }

        public string ClassName { get; }

        /// <summary>The .NET class named, when the intent was made from a type.</summary>
        public Type Type { get; }

        public override string ToString()
        {
            return "ComponentInfo{" + PackageName + "/" + ClassName + "}";
        }
    }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action)
        {
            Actions.Add(action);
        }

        public IList<string> Actions { get; } = new List<string>();

        public bool Matches(Intent intent)
        {
            // Only the action is compared in this stub, whereas Android's matching also checks the
            // intent's categories, data and type against the filter.
            return Actions.Contains(intent.Action);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class ClipData : Java.Lang.Object
    {
        readonly List<Item> items = new List<Item>();

        public Item GetItemAt(int index)
        {
            // Nothing ever adds items in this stub, so this throws for every index, whereas an
            // Android ClipData is built with at least one item.
            return items[index];
        }

        public class Item : Java.Lang.Object
        {
            public Android.Net.Uri Uri { get; }
        }
    }

    public class ClipboardManager : Java.Lang.Object
    {
    }

    public interface IDialogInterface : Android.Runtime.IJavaObject
    {
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }

    /// <summary>
    /// Preferences kept in a JSON file, one per name, under the data folder's shared_prefs.
    /// Every Open of a name gives the same object, so edits are seen at once.
    /// </summary>
    public interface ISharedPreferences : Android.Runtime.IJavaObject
    {
        bool Contains(string key);
        string GetString(string key, string defValue);
        int GetInt(string key, int defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor : Android.Runtime.IJavaObject
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor Remove(string key);
        bool Commit();
        void Apply();
    }

    internal sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        static readonly Dictionary<string, SharedPreferences> open = new Dictionary<string, SharedPreferences>();
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly string path;

        SharedPreferences(string path)
        {
            this.path = path;
            if (File.Exists(path))
            {
                using (var document = JsonDocument.Parse(File.ReadAllText(path)))
                {
                    foreach (var property in document.RootElement.EnumerateObject())
                    {
                        values[property.Name] = Read(property.Value);
                    }
                }
            }
        }

        static object Read(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Number:
                    return element.TryGetInt64(out var whole) ? (object)whole : element.GetDouble();
                case JsonValueKind.Array:
                    return new HashSet<string>(element.EnumerateArray().Select(item => item.GetString()));
                default:
                    return null;
            }
        }

        public static SharedPreferences Open(string name)
        {
            var file = Path.Combine(Context.DataFolder("shared_prefs"), name + ".json");
            lock (open)
            {
                if (!open.TryGetValue(file, out var preferences))
                {
                    preferences = new SharedPreferences(file);
                    open[file] = preferences;
                }
                return preferences;
            }
        }

        T Get<T>(string key, T defValue, Func<object, T> convert)
        {
            lock (values)
            {
                return values.TryGetValue(key, out var value) && value != null ? convert(value) : defValue;
            }
        }

        public bool Contains(string key)
        {
            lock (values)
            {
                return values.ContainsKey(key);
            }
        }

        public string GetString(string key, string defValue)
        {
            // A stored value that is not a string is converted to text here, whereas Android
            // throws ClassCastException when the stored type differs.
            return Get(key, defValue, value => value as string ?? Convert.ToString(value));
        }

        public int GetInt(string key, int defValue)
        {
            // Any stored value that Convert.ToInt32 accepts is returned, even a numeric string,
            // whereas Android throws ClassCastException unless the stored value is an int.
            return Get(key, defValue, value => Convert.ToInt32(value));
        }

        public ISharedPreferencesEditor Edit()
        {
            return new Editor(this);
        }

        void Save(Dictionary<string, object> changes, HashSet<string> removed)
        {
            lock (values)
            {
                foreach (var key in removed)
                {
                    values.Remove(key);
                }
                foreach (var pair in changes)
                {
                    values[pair.Key] = pair.Value;
                }
                File.WriteAllText(path, JsonSerializer.Serialize(values));
            }
        }

        sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            readonly SharedPreferences owner;
            readonly Dictionary<string, object> changes = new Dictionary<string, object>();
            readonly HashSet<string> removed = new HashSet<string>();

            public Editor(SharedPreferences owner)
            {
                this.owner = owner;
            }

            ISharedPreferencesEditor Put(string key, object value)
            {
                if (value == null)
                {
                    removed.Add(key);
                    changes.Remove(key);
                }
                else
                {
                    changes[key] = value;
                }
                return this;
            }

            public ISharedPreferencesEditor PutString(string key, string value)
            {
                return Put(key, value);
            }

            public ISharedPreferencesEditor PutInt(string key, int value)
            {
                return Put(key, (long)value);
            }

            public ISharedPreferencesEditor PutBoolean(string key, bool value)
            {
                return Put(key, value);
            }

            public ISharedPreferencesEditor Remove(string key)
            {
                changes.Remove(key);
                removed.Add(key);
                return this;
            }

            public bool Commit()
            {
                // This always reports true, and a failed write throws from File.WriteAllText
                // instead of returning false as on Android; the editor also keeps its pending
                // changes afterwards, so committing it again rewrites them, whereas Android
                // empties the editor on commit.
                owner.Save(changes, removed);
                return true;
            }

            public void Apply()
            {
                // The file is written synchronously here, whereas Android's Apply updates memory
                // at once and writes to disk in the background.
                Commit();
            }
        }
    }
}
