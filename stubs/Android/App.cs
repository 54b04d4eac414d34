/*
 * Stand-in for Android.App of Mono.Android: the application and its hooks to the device, the
 * activity with its lifecycle (the device calls Perform*, which call the overridable On*),
 * services, dialogs, the action bar, notifications (kept), the download manager (which really
 * downloads, over HttpClient) and the manifest attributes, which are only kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.OS;
using Android.Views;

namespace Android.App
{
    /// <summary>
    /// The application object. Application.Context is the first one made, or one made on demand.
    /// The device sets the hooks through which started activities and finished ones reach it.
    /// </summary>
    public class Application : ContextWrapper
    {
        static Application current;

        public Application()
        {
            if (current == null)
            {
                current = this;
            }
        }

        public static Android.Content.Context Context
        {
            get
            {
                if (current == null)
                {
                    current = new Application();
                }
                return current;
            }
        }

        /// <summary>Takes every intent that a context starts (set by the device).</summary>
        public static Action<Intent> ActivityStarter { get; set; }

        /// <summary>Takes an activity's StartActivityForResult: the caller, the intent, the request code (set by the device).</summary>
        public static Action<Activity, Intent, int> ActivityForResultStarter { get; set; }

        /// <summary>Told when an activity calls Finish (set by the device).</summary>
        public static Action<Activity> ActivityFinished { get; set; }
    }

    public enum Result
    {
        Canceled = 0,
        Ok = -1
    }

    /// <summary>
    /// An activity. The device calls Perform* in Android's order; they call the On* methods that
    /// the app overrides.
    /// </summary>
    public partial class Activity : ContextThemeWrapper
    {
        Window window;
        ActionBar actionBar;

        public Activity()
        {
        }

        public virtual Intent Intent { get; set; } = new Intent();

        public bool IsFinishing { get; private set; }

        public bool IsDestroyed { get; private set; }

        /// <summary>Set by MoveTaskToBack: the task went behind the home screen.</summary>
        public bool IsTaskInBack { get; private set; }

        public Result ResultCode { get; private set; } = Result.Canceled;

        public Intent ResultData { get; private set; }

        public ScreenOrientation RequestedOrientation { get; set; } = ScreenOrientation.Unspecified;

        public Window Window => window ?? (window = new Window(this));

        public virtual ActionBar ActionBar => actionBar ?? (actionBar = new ActionBar());

        public LayoutInflater LayoutInflater => (LayoutInflater)GetSystemService(LayoutInflaterService);

        /// <summary>The view set by SetContentView.</summary>
        public View ContentView { get; private set; }

        public virtual void SetContentView(int layoutResId)
        {
            SetContentView(LayoutInflater.Inflate(layoutResId, null));
        }

        public virtual void SetContentView(View view)
        {
            ContentView = view;
            Window.DecorView.RemoveAllViews();
            if (view != null)
            {
                Window.DecorView.AddView(view);
            }
        }

        /// <summary>A view of the window, else of the action bar's custom view, as Android looks in both.</summary>
        public T FindViewById<T>(int id) where T : View
        {
            return Window.DecorView.FindViewById<T>(id) ?? ActionBar?.CustomView?.FindViewById<T>(id);
        }

        public View FindViewById(int id)
        {
            return Window.DecorView.FindViewById(id) ?? ActionBar?.CustomView?.FindViewById(id);
        }

        public virtual void Finish()
        {
            if (IsFinishing)
            {
                return;
            }
            IsFinishing = true;
            Android.App.Application.ActivityFinished?.Invoke(this);
        }

        public bool MoveTaskToBack(bool nonRoot)
        {
            // The nonRoot argument is ignored, and the call always returns true after setting the
            // flag. Android moves the task only when the activity is the task's root or nonRoot is
            // true, and returns false when nothing moved.
            IsTaskInBack = true;
            return true;
        }

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            if (Android.App.Application.ActivityForResultStarter != null)
            {
                Android.App.Application.ActivityForResultStarter(this, intent, requestCode);
            }
            else
            {
                StartActivity(intent);
            }
        }

        /// <summary>Runs the action on the main thread: now when already on it.</summary>
        public void RunOnUiThread(Action action)
        {
            MainThread.Run(action);
        }

        public void RequestPermissions(string[] permissions, int requestCode)
        {
            // No permission dialog is shown. Each result is the permission's current
            // CheckSelfPermission value, delivered back through OnRequestPermissionsResult.
            // Android asks the user and reports what they chose.
            var results = permissions.Select(permission => CheckSelfPermission(permission)).ToArray();
            RunOnUiThread(() => OnRequestPermissionsResult(requestCode, permissions, results));
        }

        public bool ShouldShowRequestPermissionRationale(string permission)
        {
            // Always false here. Android returns true when the app has asked before and the user
            // denied the permission.
            return false;
        }

        // The device's entry points, in Android's order.
        public void PerformCreate(Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
        }

        public void PerformStart()
        {
            OnStart();
        }

        public void PerformResume()
        {
            IsTaskInBack = false;
            OnResume();
        }

        public void PerformPause()
        {
            OnPause();
        }

        public void PerformStop()
        {
            OnStop();
        }

        public void PerformDestroy()
        {
            IsDestroyed = true;
            OnDestroy();
        }

        public void PerformNewIntent(Intent intent)
        {
            OnNewIntent(intent);
        }

        public void PerformActivityResult(int requestCode, Result resultCode, Intent data)
        {
            OnActivityResult(requestCode, resultCode, data);
        }

        public void PerformConfigurationChanged(Configuration newConfig)
        {
            OnConfigurationChanged(newConfig);
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnConfigurationChanged(Configuration newConfig)
        {
        }

        /// <summary>Back with nothing overriding it finishes the activity, as on Android.</summary>
        public virtual void OnBackPressed()
        {
            Finish();
        }

        public virtual void OnLowMemory()
        {
        }

        public virtual void OnTrimMemory(TrimMemory level)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }

    /// <summary>Runs work on Xamarin.Forms' main thread once the platform is up; inline before that.</summary>
    internal static class MainThread
    {
        public static void Run(Action action)
        {
            bool invokeRequired;
            try
            {
                invokeRequired = Xamarin.Forms.Device.IsInvokeRequired;
            }
            catch (InvalidOperationException)
            {
                invokeRequired = false;
            }
            if (invokeRequired)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(action);
            }
            else
            {
                action();
            }
        }
    }

    public class Service : ContextWrapper
    {
        public Service()
        {
        }
    }

    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        public Dialog(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public bool IsShowing { get; private set; }

        public bool Cancelable { get; set; } = true;

        /// <summary>The dialog's view, set by SetContentView.</summary>
        public View ContentView { get; private set; }

        public HashSet<int> Features { get; } = new HashSet<int>();

        public bool RequestWindowFeature(int featureId)
        {
            // Features may be requested at any time. Android throws an AndroidRuntimeException if
            // a feature is requested after content has been added.
            return Features.Add(featureId);
        }

        public void SetContentView(int layoutResId)
        {
            ContentView = LayoutInflater.From(Context).Inflate(layoutResId, null);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return ContentView?.FindViewById<T>(id);
        }

        public View FindViewById(int id)
        {
            return ContentView?.FindViewById(id);
        }

        public string Title { get; set; }

        /// <summary>The dialog now on screen, for a device that shows it.</summary>
        public static Dialog Showing { get; private set; }

        public void SetTitle(string title)
        {
            Title = title;
        }

        public void SetCancelable(bool flag)
        {
            Cancelable = flag;
        }

        public virtual void Show()
        {
            IsShowing = true;
            Showing = this;
        }

        public void Dismiss()
        {
            IsShowing = false;
            if (Showing == this)
            {
                Showing = null;
            }
        }

        public void Cancel()
        {
            Dismiss();
        }
    }

    public enum DialogButtonType
    {
        Positive = -1,
        Negative = -2,
        Neutral = -3
    }

    /// <summary>A dialog with a message and up to three buttons; Click presses one of them.</summary>
    public class AlertDialog : Dialog
    {
        readonly Dictionary<DialogButtonType, KeyValuePair<string, EventHandler<DialogClickEventArgs>>> buttons =
            new Dictionary<DialogButtonType, KeyValuePair<string, EventHandler<DialogClickEventArgs>>>();

        public AlertDialog(Context context) : base(context)
        {
        }

        public string Message { get; set; }

        public void SetMessage(string message)
        {
            Message = message;
        }

        public void SetButton(string text, EventHandler<DialogClickEventArgs> handler)
        {
            SetButton(DialogButtonType.Positive, text, handler);
        }

        public void SetButton(DialogButtonType which, string text, EventHandler<DialogClickEventArgs> handler)
        {
            buttons[which] = new KeyValuePair<string, EventHandler<DialogClickEventArgs>>(text, handler);
        }

        /// <summary>The list of choices, set by the builder's SetItems.</summary>
        public string[] Items { get; private set; }

        EventHandler<DialogClickEventArgs> itemHandler;

        internal void SetItems(string[] items, EventHandler<DialogClickEventArgs> handler)
        {
            Items = items;
            itemHandler = handler;
        }

        /// <summary>Picks choice number which: its handler runs, then the dialog goes away.</summary>
        public void ClickItem(int which)
        {
            itemHandler?.Invoke(this, new DialogClickEventArgs(which));
            Dismiss();
        }

        public IReadOnlyDictionary<DialogButtonType, string> Buttons => buttons.ToDictionary(pair => pair.Key, pair => pair.Value.Key);

        /// <summary>Presses a button: runs its handler, then the dialog goes away.</summary>
        public void Click(DialogButtonType which)
        {
            if (buttons.TryGetValue(which, out var button))
            {
                button.Value?.Invoke(this, new DialogClickEventArgs((int)which));
            }
            Dismiss();
        }

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog dialog;

            public Builder(Context context)
            {
                dialog = new AlertDialog(context);
            }

            public Builder SetTitle(string title)
            {
                dialog.SetTitle(title);
                return this;
            }

            public Builder SetMessage(string message)
            {
                dialog.SetMessage(message);
                return this;
            }

            public Builder SetCancelable(bool cancelable)
            {
                dialog.SetCancelable(cancelable);
                return this;
            }

            public Builder SetItems(Java.Lang.ICharSequence[] items, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.SetItems(Array.ConvertAll(items, item => item?.ToString()), handler);
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.SetButton(DialogButtonType.Positive, text, handler);
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.SetButton(DialogButtonType.Negative, text, handler);
                return this;
            }

            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.SetButton(DialogButtonType.Neutral, text, handler);
                return this;
            }

            public AlertDialog Create()
            {
                // Returns the same dialog each time. Android's AlertDialog.Builder.Create
                // constructs a new dialog on every call.
                return dialog;
            }

            public AlertDialog Show()
            {
                dialog.Show();
                return dialog;
            }
        }
    }

    /// <summary>The bar at the top of an activity: what is set on it is kept.</summary>
    public partial class ActionBar : Java.Lang.Object
    {
        public Android.Graphics.Drawables.Drawable BackgroundDrawable { get; private set; }
        public bool DisplayShowCustomEnabled { get; private set; }
        public bool DisplayHomeAsUpEnabled { get; private set; }
        public bool DisplayShowTitleEnabled { get; private set; } = true;
        public View CustomView { get; private set; }
        public int HomeAsUpIndicator { get; private set; }
        public int Icon { get; private set; }
        public float Elevation { get; set; }

        public void SetBackgroundDrawable(Android.Graphics.Drawables.Drawable drawable)
        {
            BackgroundDrawable = drawable;
        }

        public void SetDisplayShowCustomEnabled(bool enabled)
        {
            DisplayShowCustomEnabled = enabled;
        }

        public void SetDisplayHomeAsUpEnabled(bool enabled)
        {
            DisplayHomeAsUpEnabled = enabled;
        }

        public void SetDisplayShowTitleEnabled(bool enabled)
        {
            DisplayShowTitleEnabled = enabled;
        }

        public void SetCustomView(View view, LayoutParams layoutParams)
        {
            CustomView = view;
            if (view != null)
            {
                view.LayoutParameters = layoutParams;
            }
        }

        public void SetHomeAsUpIndicator(int resId)
        {
            HomeAsUpIndicator = resId;
        }

        public void SetIcon(int resId)
        {
            Icon = resId;
        }

        public class LayoutParams : ViewGroup.MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }
        }
    }

    public enum NotificationImportance
    {
        Default = 3
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public string Description { get; set; }
    }

    public class Notification : Java.Lang.Object
    {
        public string ChannelId { get; set; }
        public string ContentText { get; set; }
        public PendingIntent ContentIntent { get; set; }
        public bool AutoCancel { get; set; }
    }

    /// <summary>Keeps the channels and the notifications posted, by id.</summary>
    public class NotificationManager : Java.Lang.Object
    {
        public Dictionary<string, NotificationChannel> Channels { get; } = new Dictionary<string, NotificationChannel>();

        public Dictionary<int, Notification> Posted { get; } = new Dictionary<int, Notification>();

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            Channels[channel.Id] = channel;
        }

        public void Notify(int id, Notification notification)
        {
            Posted[id] = notification;
        }

        public void CancelAll()
        {
            Posted.Clear();
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 1073741824
    }

    /// <summary>An intent to start later, with the context it was made in.</summary>
    public class PendingIntent : Java.Lang.Object
    {
        PendingIntent(Context context, Intent intent)
        {
            Context = context;
            Intent = intent;
        }

        public Context Context { get; }

        public Intent Intent { get; }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            // The requestCode and flags are ignored, so two calls always give separate objects
            // holding their own intents. Android uses the request code and flags such as OneShot
            // to match, reuse or limit pending intents.
            return new PendingIntent(context, intent);
        }
    }

    /// <summary>What the memory of the machine holds, for ActivityManager.GetMemoryInfo; the app's own process.</summary>
    public class ActivityManager : Java.Lang.Object
    {
        Context context;

        public static ActivityManager FromContext(Context context)
        {
            var manager = (ActivityManager)context.GetSystemService(Android.Content.Context.ActivityService);
            manager.context = context;
            return manager;
        }

        /// <summary>The processes an app may see of the running ones: its own.</summary>
        public IList<RunningAppProcessInfo> RunningAppProcesses => new List<RunningAppProcessInfo>
        {
            new RunningAppProcessInfo { ProcessName = context.PackageName }
        };

        public class RunningAppProcessInfo : Java.Lang.Object
        {
            public string ProcessName { get; set; }
        }

        public void GetMemoryInfo(MemoryInfo outInfo)
        {
            // The figures come from the .NET GC's view of memory rather than the system's.
            // Threshold is fixed at a tenth of the total. For example, a total of 8000 MB with a
            // load of 7500 MB gives 500 MB available, which is below the 800 MB threshold, so
            // LowMemory is true.
            var info = GC.GetGCMemoryInfo();
            outInfo.TotalMem = info.TotalAvailableMemoryBytes;
            outInfo.AvailMem = Math.Max(0, info.TotalAvailableMemoryBytes - info.MemoryLoadBytes);
            outInfo.Threshold = info.TotalAvailableMemoryBytes / 10;
            outInfo.LowMemory = outInfo.AvailMem < outInfo.Threshold;
        }

        public class MemoryInfo : Java.Lang.Object
        {
            public long AvailMem { get; set; }
            public long TotalMem { get; set; }
            public long Threshold { get; set; }
            public bool LowMemory { get; set; }
        }
    }

    public enum DownloadStatus
    {
        Pending = 1,
        Running = 2,
        Successful = 8,
        Failed = 16
    }

    [Flags]
    public enum DownloadNetwork
    {
        Mobile = 1,
        Wifi = 2
    }

    public enum DownloadVisibility
    {
        Hidden = 2
    }

    /// <summary>
    /// Downloads files over HTTP in the background, each under an id; Query reports how far
    /// each has come as a cursor with Android's column names. A server on this machine is trusted
    /// with the certificate it made for itself, as a phone set up for it.
    /// </summary>
    public class DownloadManager : Java.Lang.Object
    {
        public const string ColumnId = "_id";
        public const string ColumnStatus = "status";
        public const string ColumnBytesDownloadedSoFar = "bytes_so_far";
        public const string ColumnTotalSizeBytes = "total_size";
        public const string ColumnLocalUri = "local_uri";
        public const string ColumnUri = "uri";

        static readonly HttpClient http = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
                errors == System.Net.Security.SslPolicyErrors.None || request.RequestUri.IsLoopback
        });
        readonly Dictionary<long, Entry> entries = new Dictionary<long, Entry>();
        long lastId;

        sealed class Entry
        {
            public Request Request;
            public DownloadStatus Status = DownloadStatus.Pending;
            public long Done;
            public long Total = -1;
            public string Path;
        }

        public long Enqueue(Request request)
        {
            var entry = new Entry { Request = request, Path = request.DestinationPath };
            long id;
            lock (entries)
            {
                id = ++lastId;
                entries[id] = entry;
            }
            // The allowed network types, roaming and visibility settings are only kept on the
            // request and never checked. Android's DownloadManager honours them when it schedules
            // and shows the download.
            Task.Run(() => Run(entry));
            return id;
        }

        static async Task Run(Entry entry)
        {
            try
            {
                entry.Status = DownloadStatus.Running;
                using (var response = await http.GetAsync(entry.Request.Uri.ToString(), HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    entry.Total = response.Content.Headers.ContentLength ?? -1;
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(entry.Path));
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = File.Create(entry.Path))
                    {
                        var buffer = new byte[81920];
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read);
                            entry.Done += read;
                        }
                    }
                    if (entry.Total < 0)
                    {
                        entry.Total = entry.Done;
                    }
                }
                entry.Status = DownloadStatus.Successful;
            }
            catch (Exception)
            {
                entry.Status = DownloadStatus.Failed;
            }
        }

        public ICursor InvokeQuery(Query query)
        {
            var cursor = new MatrixCursor(new[] { ColumnId, ColumnStatus, ColumnBytesDownloadedSoFar, ColumnTotalSizeBytes, ColumnLocalUri, ColumnUri });
            lock (entries)
            {
                foreach (var pair in entries.Where(pair => query.Ids.Count == 0 || query.Ids.Contains(pair.Key)))
                {
                    var entry = pair.Value;
                    var local = entry.Status == DownloadStatus.Successful ? "file://" + entry.Path : null;
                    cursor.AddRow(new object[] { pair.Key, (int)entry.Status, entry.Done, entry.Total, local, entry.Request.Uri.ToString() });
                }
            }
            return cursor;
        }

        public class Request : Java.Lang.Object
        {
            public Request(Android.Net.Uri uri)
            {
                Uri = uri;
                DestinationPath = System.IO.Path.Combine(Android.Content.Context.DataFolder("cache"), Guid.NewGuid().ToString("N"));
            }

            public Android.Net.Uri Uri { get; }
            public string DestinationPath { get; private set; }
            public DownloadNetwork AllowedNetworkTypes { get; private set; }
            public bool AllowedOverRoaming { get; private set; }
            public bool VisibleInDownloadsUi { get; private set; }
            public DownloadVisibility NotificationVisibility { get; private set; }

            public Request SetAllowedNetworkTypes(DownloadNetwork flags)
            {
                AllowedNetworkTypes = flags;
                return this;
            }

            public Request SetAllowedOverRoaming(bool allowed)
            {
                AllowedOverRoaming = allowed;
                return this;
            }

            public Request SetVisibleInDownloadsUi(bool visible)
            {
                VisibleInDownloadsUi = visible;
                return this;
            }

            public Request SetNotificationVisibility(DownloadVisibility visibility)
            {
                NotificationVisibility = visibility;
                return this;
            }

            /// <summary>The file goes to dirType/subPath under the context's external files folder.</summary>
            public Request SetDestinationInExternalFilesDir(Context context, string dirType, string subPath)
            {
                DestinationPath = System.IO.Path.Combine(context.GetExternalFilesDir(dirType).Path, subPath ?? "");
                return this;
            }
        }

        public class Query : Java.Lang.Object
        {
            internal List<long> Ids { get; } = new List<long>();

            public Query SetFilterById(params long[] ids)
            {
                Ids.AddRange(ids);
                return this;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public string Name { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataHost { get; set; }
        public string[] DataMimeTypes { get; set; }
        public bool AutoVerify { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
        public string Permission { get; set; }
    }
}

namespace Android.App.Job
{
    public class JobInfo : Java.Lang.Object
    {
    }
}
