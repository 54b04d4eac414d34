/*
 * Stand-in for the AndroidX (and Guava future) packages that the Android head calls: permission
 * and compat helpers, file provider URIs over the data folder, notifications, the toolbar, the
 * pull-to-refresh layout, an LRU cache, and WorkManager, which really runs each unique work on
 * a background thread by making its worker class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Views;

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission)
        {
            return context.CheckSelfPermission(permission);
        }

        public static Android.Graphics.Drawables.Drawable GetDrawable(Context context, int id)
        {
            // Returns a new empty Drawable whatever the id, whereas AndroidX loads the drawable
            // resource that the id names through the context's resources.
            return new Android.Graphics.Drawables.Drawable();
        }
    }

    /// <summary>
    /// Content URIs for files: content://AUTHORITY/root/ABSOLUTE-PATH, which the content
    /// resolver turns back into the path.
    /// </summary>
    public class FileProvider : Java.Lang.Object
    {
        /// <summary>
        /// Any path is accepted and placed under the fixed "/root" segment. AndroidX FileProvider
        /// maps the file through the paths declared in the provider's XML metadata and throws
        /// IllegalArgumentException when the file lies outside them.
        /// </summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            var path = file.AbsolutePath.Replace('\\', '/');
            var encoded = string.Join("/", Array.ConvertAll(path.Split('/'), Uri.EscapeDataString));
            return Android.Net.Uri.Parse("content://" + authority + "/root" + (encoded.StartsWith("/") ? "" : "/") + encoded);
        }

        internal static string PathOf(Android.Net.Uri uri)
        {
            var text = uri.ToString();
            var afterAuthority = text.IndexOf('/', "content://".Length);
            if (afterAuthority < 0)
            {
                return null;
            }
            var rest = text.Substring(afterAuthority);
            if (!rest.StartsWith("/root/"))
            {
                return null;
            }
            return Uri.UnescapeDataString(rest.Substring("/root".Length));
        }
    }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            activity.RequestPermissions(permissions, requestCode);
        }

        public static bool ShouldShowRequestPermissionRationale(Activity activity, string permission)
        {
            return activity.ShouldShowRequestPermissionRationale(permission);
        }
    }

    public static class NotificationCompat
    {
        public class BigTextStyle : Java.Lang.Object
        {
            public string Text { get; private set; }

            public BigTextStyle BigText(string text)
            {
                Text = text;
                return this;
            }
        }

        /// <summary>Builds a notification from what is set on it.</summary>
        public class Builder : Java.Lang.Object
        {
            /// <summary>
            /// Build hands back this one instance on every call, and SmallIcon, Style and Color
            /// stay on the builder without ever reaching the notification. AndroidX builds a fresh
            /// Notification that carries them.
            /// </summary>
            readonly Notification notification = new Notification();

            public Builder(Context context, string channelId)
            {
                notification.ChannelId = channelId;
            }

            public int SmallIcon { get; private set; }

            public BigTextStyle Style { get; private set; }

            public int Color { get; private set; }

            public Builder SetSmallIcon(int icon)
            {
                SmallIcon = icon;
                return this;
            }

            public Builder SetStyle(BigTextStyle style)
            {
                Style = style;
                return this;
            }

            public Builder SetContentText(string text)
            {
                notification.ContentText = text;
                return this;
            }

            public Builder SetAutoCancel(bool autoCancel)
            {
                notification.AutoCancel = autoCancel;
                return this;
            }

            public Builder SetContentIntent(PendingIntent intent)
            {
                notification.ContentIntent = intent;
                return this;
            }

            public Builder SetColor(int argb)
            {
                Color = argb;
                return this;
            }

            public Notification Build()
            {
                return notification;
            }
        }
    }

    /// <summary>Posts notifications through the context's notification manager.</summary>
    public class NotificationManagerCompat : Java.Lang.Object
    {
        readonly NotificationManager manager;

        NotificationManagerCompat(NotificationManager manager)
        {
            this.manager = manager;
        }

        public static NotificationManagerCompat From(Context context)
        {
            return new NotificationManagerCompat((NotificationManager)context.GetSystemService(Context.NotificationService));
        }

        public void Notify(int id, Notification notification)
        {
            manager.Notify(id, notification);
        }

        public void CancelAll()
        {
            manager.CancelAll();
        }
    }
}

namespace AndroidX.Core.View
{
    public static class MenuItemCompat
    {
        public interface IOnActionExpandListener : Android.Runtime.IJavaObject
        {
            bool OnMenuItemActionCollapse(IMenuItem item);
            bool OnMenuItemActionExpand(IMenuItem item);
        }
    }
}

namespace AndroidX.AppCompat.Widget
{
    public class Toolbar : Android.Views.ViewGroup
    {
        public Toolbar(Context context) : base(context)
        {
        }
    }
}

namespace AndroidX.AppCompat.Widget
{
    public class AppCompatEditText : Android.Widget.EditText
    {
        public AppCompatEditText(Context context) : base(context)
        {
        }
    }
}

namespace AndroidX.SwipeRefreshLayout.Widget
{
    /// <summary>Pull to refresh: PerformRefresh is the pull; it sets Refreshing and raises Refresh.</summary>
    public class SwipeRefreshLayout : Android.Views.ViewGroup
    {
        public SwipeRefreshLayout(Context context) : base(context)
        {
        }

        public bool Refreshing { get; set; }

        public event EventHandler Refresh;

        public void PerformRefresh()
        {
            Refreshing = true;
            Refresh?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace AndroidX.Collection
{
    public class LruCache : Android.Util.LruCache
    {
        public LruCache(int maxSize) : base(maxSize)
        {
        }
    }
}

namespace Google.Common.Util.Concurrent
{
    public interface IListenableFuture : Android.Runtime.IJavaObject
    {
        Java.Lang.Object Get();
    }
}

namespace AndroidX.Concurrent.Futures
{
    /// <summary>Makes a future that the resolver's completer completes.</summary>
    public static class CallbackToFutureAdapter
    {
        public static Google.Common.Util.Concurrent.IListenableFuture GetFuture(IResolver resolver)
        {
            var completer = new Completer();
            resolver.AttachCompleter(completer);
            return completer.Future;
        }

        public interface IResolver : Android.Runtime.IJavaObject
        {
            Java.Lang.Object AttachCompleter(Completer p0);
        }

        /// <summary>Sets the future's value once; later calls return false.</summary>
        public sealed class Completer : Java.Lang.Object
        {
            internal SettableFuture Future { get; } = new SettableFuture();

            public bool Set(Java.Lang.Object value)
            {
                return Future.TrySet(value);
            }
        }

        internal sealed class SettableFuture : Java.Lang.Object, Google.Common.Util.Concurrent.IListenableFuture
        {
            readonly TaskCompletionSource<Java.Lang.Object> source = new TaskCompletionSource<Java.Lang.Object>();

            public bool TrySet(Java.Lang.Object value)
            {
                return source.TrySetResult(value);
            }

            public Java.Lang.Object Get()
            {
                return source.Task.GetAwaiter().GetResult();
            }
        }
    }
}

namespace AndroidX.Work
{
    public enum ExistingWorkPolicy
    {
        Keep = 1
    }

    public sealed class WorkerParameters : Java.Lang.Object
    {
        internal WorkerParameters(Guid id, ICollection<string> tags)
        {
            Id = id;
            Tags = tags;
        }

        public Guid Id { get; }

        public ICollection<string> Tags { get; }
    }

    /// <summary>A unit of background work. StartWork gives a future of its Result.</summary>
    public abstract class ListenableWorker : Java.Lang.Object
    {
        protected ListenableWorker(Context appContext, WorkerParameters workerParams)
        {
            ApplicationContext = appContext;
            Parameters = workerParams;
        }

        public Context ApplicationContext { get; }

        WorkerParameters Parameters { get; }

        public abstract Google.Common.Util.Concurrent.IListenableFuture StartWork();

        /// <summary>
        /// The WorkManager here never calls OnStopped, while AndroidX calls it when the running
        /// work is cancelled or stopped.
        /// </summary>
        public virtual void OnStopped()
        {
        }

        public class Result : Java.Lang.Object
        {
            Result(bool success)
            {
                Succeeded = success;
            }

            public bool Succeeded { get; }

            public static Result InvokeSuccess()
            {
                return new Result(true);
            }

            public static Result InvokeFailure()
            {
                return new Result(false);
            }
        }
    }

    public abstract class WorkRequest : Java.Lang.Object
    {
        protected WorkRequest(Type workerType, ICollection<string> tags)
        {
            WorkerType = workerType;
            Tags = tags;
        }

        public Guid Id { get; } = Guid.NewGuid();

        public Type WorkerType { get; }

        public ICollection<string> Tags { get; }
    }

    public sealed class OneTimeWorkRequest : WorkRequest
    {
        OneTimeWorkRequest(Type workerType, ICollection<string> tags) : base(workerType, tags)
        {
        }

        public sealed class Builder : Java.Lang.Object
        {
            readonly Type workerType;
            readonly List<string> tags = new List<string>();

            public Builder(Type workerType)
            {
                this.workerType = workerType;
            }

            public Builder AddTag(string tag)
            {
                tags.Add(tag);
                return this;
            }

            public OneTimeWorkRequest Build()
            {
                return new OneTimeWorkRequest(workerType, tags);
            }
        }
    }

    public sealed class WorkContinuation : Java.Lang.Object
    {
        readonly WorkManager manager;
        readonly string name;
        readonly ExistingWorkPolicy policy;
        readonly OneTimeWorkRequest request;

        internal WorkContinuation(WorkManager manager, string name, ExistingWorkPolicy policy, OneTimeWorkRequest request)
        {
            this.manager = manager;
            this.name = name;
            this.policy = policy;
            this.request = request;
        }

        public void Enqueue()
        {
            manager.Run(name, policy, request);
        }
    }

    /// <summary>
    /// Runs work: each request's worker is made with (Context, WorkerParameters) and started on a
    /// background thread. Unique work with Keep is dropped while one of that name is unfinished.
    /// </summary>
    public sealed class WorkManager : Java.Lang.Object
    {
        static WorkManager instance;
        readonly Dictionary<string, Task> running = new Dictionary<string, Task>();
        readonly Context context;

        WorkManager(Context context)
        {
            this.context = context;
        }

        public static WorkManager GetInstance(Context context)
        {
            return instance ?? (instance = new WorkManager(context.ApplicationContext ?? context));
        }

        public WorkContinuation BeginUniqueWork(string uniqueWorkName, ExistingWorkPolicy existingWorkPolicy, OneTimeWorkRequest work)
        {
            return new WorkContinuation(this, uniqueWorkName, existingWorkPolicy, work);
        }

        internal void Run(string name, ExistingWorkPolicy policy, OneTimeWorkRequest request)
        {
            lock (running)
            {
                if (policy == ExistingWorkPolicy.Keep && running.TryGetValue(name, out var current) && !current.IsCompleted)
                {
                    return;
                }
                // The work starts at once on a thread-pool thread and is kept only in memory.
                // Nothing is persisted, no constraints are checked and no retry is made. An
                // exception from the worker stays on the task. AndroidX stores work in its
                // database and applies constraints and retry rules.
                running[name] = Task.Run(() =>
                {
                    var parameters = new WorkerParameters(request.Id, request.Tags);
                    var worker = (ListenableWorker)Activator.CreateInstance(request.WorkerType, context, parameters);
                    return worker.StartWork().Get();
                });
            }
        }
    }
}
