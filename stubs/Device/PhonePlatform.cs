/*
 * Stand-in for the phone's Xamarin.Forms platform: one main thread that runs, in order, what
 * BeginInvokeOnMainThread posts; timers whose callbacks run on it; named font sizes; the runtime
 * platform "Android"; the system resources that a new Application needs; and a synchronization
 * context (also ReactiveUI's main-thread scheduler), so that the app's awaits come back to the
 * main thread as on the phone. No renderer runs: pages stay Xamarin.Forms elements, which the
 * device shows as text.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Device
{
    public sealed class PhonePlatform : IPlatformServices
    {
        static readonly HttpClient http = new HttpClient();
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread mainThread;

        /// <summary>
        /// Set by the first Init; every later one keeps it.
        /// </summary>
        public static PhonePlatform Current { get; private set; }

        /// <summary>
        /// What the app's code threw on the main thread, kept for whoever drives the phone.
        /// </summary>
        public ConcurrentQueue<Exception> Errors { get; } = new ConcurrentQueue<Exception>();

        PhonePlatform()
        {
            mainThread = new Thread(Loop) { IsBackground = true, Name = "main" };
            mainThread.Start();
        }

        /// <summary>
        /// Makes the phone's platform the one Xamarin.Forms runs on, as Forms.Init does on a phone.
        /// </summary>
        public static PhonePlatform Init()
        {
            if (Current != null) return Current;
            Current = new PhonePlatform();
            Xamarin.Forms.Device.PlatformServices = Current;
            Xamarin.Forms.Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<SystemResources>();
            Xamarin.Forms.Device.SetFlags(new string[0]);
            // As ReactiveUI's Android registration does: its main-thread scheduler is the main thread.
            ReactiveUI.RxApp.MainThreadScheduler = new System.Reactive.Concurrency.SynchronizationContextScheduler(new MainContext(Current), false);
            return Current;
        }

        /// <summary>
        /// Takes what Device.OpenUri opens (set by the phone); printed when unset.
        /// </summary>
        public static Action<Uri> UriOpener { get; set; }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new MainContext(this));
            // Under a test runner ReactiveUI keeps its main-thread scheduler per thread: the main
            // thread's own is the main thread too.
            ReactiveUI.RxApp.MainThreadScheduler = new System.Reactive.Concurrency.SynchronizationContextScheduler(new MainContext(this), false);
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Report(e);
                }
            }
        }

        /// <summary>
        /// Keeps and prints an error that the app's code threw on the main thread.
        /// </summary>
        public void Report(Exception e)
        {
            Errors.Enqueue(e);
            Console.Error.WriteLine("main thread: " + e);
        }

        /// <summary>
        /// Runs a function on the main thread and waits for it, with what it throws.
        /// </summary>
        public T Run<T>(Func<T> function)
        {
            if (!IsInvokeRequired) return function();
            var done = new TaskCompletionSource<T>();
            queue.Add(() =>
            {
                try { done.SetResult(function()); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Waits until the main thread has run everything posted before this call.
        /// </summary>
        public void Settle()
        {
            Run(() => true);
        }

        /// <summary>
        /// Waits, at most the timeout, until the main thread has run everything posted before
        /// this call; false when it did not get there.
        /// </summary>
        public bool Settle(TimeSpan timeout)
        {
            if (!IsInvokeRequired) return true;
            var done = new ManualResetEventSlim();
            queue.Add(done.Set);
            return done.Wait(timeout);
        }

        public bool IsInvokeRequired => Thread.CurrentThread != mainThread;

        public string RuntimePlatform => Xamarin.Forms.Device.Android;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action)
        {
            queue.Add(action);
        }

        public Ticker CreateTicker()
        {
            return new PhoneTicker(this);
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public string GetHash(string input)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
        }

        public string GetMD5Hash(string input)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Title: return 24;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name)
        {
            return Color.Default;
        }

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            return await http.GetStreamAsync(uri, cancellationToken);
        }

        /// <summary>
        /// The app's own store: a folder "isolated" under its data folder (CAPTIVATEPRIME_DATA, else
        /// the user's local application data).
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            var data = Environment.GetEnvironmentVariable("CAPTIVATEPRIME_DATA");
            if (string.IsNullOrEmpty(data)) data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaptivatePrime");
            return new AppStore(Path.Combine(data, "isolated"));
        }

        public void OpenUriAction(Uri uri)
        {
            if (UriOpener != null) UriOpener(uri);
            else Console.WriteLine("open " + uri);
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => BeginInvokeOnMainThread(() =>
            {
                if (callback()) timer.Change(interval, Timeout.InfiniteTimeSpan);
                else timer.Dispose();
            }), null, interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication()
        {
            queue.CompleteAdding();
        }

        /// <summary>
        /// No view is drawn: an element asks for the size it was given.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            return new SizeRequest(new Size(Math.Min(widthConstraint, 360), Math.Min(heightConstraint, 40)));
        }

        /// <summary>
        /// The main thread's context: what an await posts back runs on the main thread.
        /// </summary>
        sealed class MainContext : SynchronizationContext
        {
            readonly PhonePlatform platform;

            public MainContext(PhonePlatform platform)
            {
                this.platform = platform;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                platform.BeginInvokeOnMainThread(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                platform.Run(() => { d(state); return true; });
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }

        sealed class AppStore : IIsolatedStorageFile
        {
            readonly string root;

            public AppStore(string root)
            {
                this.root = root;
                Directory.CreateDirectory(root);
            }

            string Full(string path)
            {
                return Path.Combine(root, path);
            }

            public Task CreateDirectoryAsync(string path)
            {
                Directory.CreateDirectory(Full(path));
                return Task.CompletedTask;
            }

            public Task<bool> GetDirectoryExistsAsync(string path)
            {
                return Task.FromResult(Directory.Exists(Full(path)));
            }

            public Task<bool> GetFileExistsAsync(string path)
            {
                return Task.FromResult(File.Exists(Full(path)));
            }

            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path)
            {
                return Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
            }

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access)
            {
                return Task.FromResult<Stream>(new FileStream(Full(path), mode, access));
            }

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
            {
                return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
            }
        }

        sealed class PhoneTicker : Ticker
        {
            readonly PhonePlatform platform;
            Timer timer;

            public PhoneTicker(PhonePlatform platform)
            {
                this.platform = platform;
            }

            protected override void EnableTimer()
            {
                timer = new Timer(_ => platform.BeginInvokeOnMainThread(() => SendSignals()), null, 16, 16);
            }

            protected override void DisableTimer()
            {
                timer?.Dispose();
                timer = null;
            }
        }

        /// <summary>
        /// The platform's own styles that Application looks up; the phone has none beyond the
        /// empty dictionary.
        /// </summary>
        sealed class SystemResources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources()
            {
                return new ResourceDictionary();
            }
        }
    }
}
