/*
 * The phone that runs the app. It launches the Android head's launcher activity as Android does,
 * keeps the activities' back stack and their lifecycle, routes each started intent to the
 * activity that names or declares it (web addresses go to the browser), starts and puts to sleep
 * the Xamarin.Forms application that an activity loads, and takes the user's commands: tap, type,
 * back, menu, sleep, resume. After each command it waits until the screen is still.
 */
using System;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using FormsApplication = Xamarin.Forms.Application;

namespace Device
{
    public sealed partial class Phone : IDisposable
    {
        readonly PhonePlatform platform;
        readonly List<Activity> stack = new List<Activity>();
        readonly HashSet<Activity> started = new HashSet<Activity>();
        readonly HashSet<Activity> resumed = new HashSet<Activity>();
        readonly Dictionary<Activity, (Activity Caller, int Code)> results = new Dictionary<Activity, (Activity, int)>();
        readonly List<string> notes = new List<string>();
        readonly Screen screen;
        Type[] activityTypes;
        FormsApplication app;
        Activity appActivity;
        Activity creating;
        bool appStarted;
        bool appAsleep;
        bool atHome;
        int errorsAtStart;
        int errorsSeen;
        int toastsSeen;

        /// <summary>The phone that runs now, if any.</summary>
        public static Phone Current { get; private set; }

        Phone(PhonePlatform platform)
        {
            this.platform = platform;
            Dialogs = new Dialogs();
            Browser = new Browser(this);
            screen = new Screen(this);
            errorsAtStart = errorsSeen = platform.Errors.Count;
            lock (Android.Widget.Toast.Shown)
            {
                toastsSeen = Android.Widget.Toast.Shown.Count;
            }
            Android.App.Application.ActivityStarter = intent => Deliver(intent, null, 0);
            Android.App.Application.ActivityForResultStarter = (caller, intent, code) => Deliver(intent, caller, code);
            Android.App.Application.ActivityFinished = activity => platform.BeginInvokeOnMainThread(() => Finished(activity));
            FormsApplicationActivity.Loaded = application => Load(application, creating ?? stack.LastOrDefault());
            PhonePlatform.UriOpener = uri => Open(uri.ToString());
        }

        internal PhonePlatform Platform => platform;

        internal Dialogs Dialogs { get; }

        /// <summary>The activity that loaded the Xamarin.Forms application.</summary>
        internal Activity AppActivity => appActivity;

        internal Browser Browser { get; }

        /// <summary>The Xamarin.Forms application that an activity loaded.</summary>
        public FormsApplication Application => app;

        /// <summary>The activities, the top one last.</summary>
        public IReadOnlyList<Activity> Activities => platform.Run(() => stack.ToList());

        /// <summary>What the app's code threw on the main thread since the phone started.</summary>
        public IReadOnlyList<Exception> Errors => platform.Errors.Skip(errorsAtStart).ToList();

        /// <summary>The page now on screen (the drawer's page while it is open).</summary>
        public Page CurrentPage => platform.Run(() => screen.Chain(true).LastOrDefault());

        /// <summary>
        /// Starts the phone with the Android head's launcher activity and returns once the first
        /// page is shown.
        /// </summary>
        public static Phone Start()
        {
            return Start(null);
        }

        /// <summary>
        /// Starts the phone; with an application given, that application is loaded and started
        /// directly, without the Android head's activities.
        /// </summary>
        public static Phone Start(Func<FormsApplication> application)
        {
            if (Current != null)
            {
                throw new InvalidOperationException("A phone is already running; dispose it first.");
            }
            // The app reads the phone's environment: Android's search path for programs.
            Environment.SetEnvironmentVariable("PATH", "/sbin:/system/sbin:/system/bin:/system/xbin:/odm/bin:/vendor/bin:/vendor/xbin");
            _ = HttpWatch.InFlight;
            var phone = Current = new Phone(PhonePlatform.Init());
            try
            {
                phone.Do(() =>
                {
                    if (application == null)
                    {
                        phone.LaunchApp();
                    }
                    else
                    {
                        phone.Load(application(), null);
                    }
                }, false);
                var clock = Stopwatch.StartNew();
                while (phone.platform.Run(() => phone.screen.Chain(false).Count == 0 && phone.stack.Count > 0) && phone.Errors.Count == 0
                    && clock.Elapsed.TotalSeconds < 60)
                {
                    Thread.Sleep(50);
                }
                phone.WaitStable(10000);
                phone.StartAndroidServices();
                return phone;
            }
            catch
            {
                phone.Dispose();
                throw;
            }
        }

        /// <summary>The screen as text, each thing that can be tapped or typed into numbered.</summary>
        public string Screen()
        {
            Settle();
            return platform.Run(() => screen.Render(Notes()).Text);
        }

        /// <summary>Waits until the screen shows the text; the screen then, or a TimeoutException.</summary>
        public string WaitFor(string text, int seconds = 15)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                var shown = Screen();
                if (shown.Contains(text, StringComparison.OrdinalIgnoreCase))
                {
                    return shown;
                }
                if (clock.Elapsed.TotalSeconds > seconds)
                {
                    throw new TimeoutException("The screen did not show \"" + text + "\":\n" + shown);
                }
                Thread.Sleep(100);
            }
        }

        public void Tap(int n)
        {
            Do(() => screen.Item(n).Tapped());
        }

        public void Type(int n, string text)
        {
            Do(() => screen.Item(n).Typed(text ?? ""));
        }

        public void Back()
        {
            Do(BackPressed);
        }

        /// <summary>Pulls down the refreshable list on screen (the first one shown), as a finger does.</summary>
        public void Pull()
        {
            Do(() => (screen.Pull ?? throw new InvalidOperationException("No list on this screen refreshes when pulled."))());
        }

        /// <summary>Opens or closes the drawer of the page's flyout.</summary>
        public void Menu()
        {
            Do(() =>
            {
                var flyout = screen.Chain(false).OfType<FlyoutPage>().LastOrDefault()
                    ?? throw new InvalidOperationException("This page has no menu.");
                flyout.IsPresented = !flyout.IsPresented;
            });
        }

        /// <summary>The home button: the app goes to the background.</summary>
        public void Sleep()
        {
            Do(GoHome);
        }

        /// <summary>Back to the app from the home screen (a new launch when it was closed).</summary>
        public void Resume()
        {
            Do(() =>
            {
                atHome = false;
                if (stack.Count > 0)
                {
                    Show(stack.Last());
                }
                else if (app != null && appActivity == null)
                {
                    Wake();
                }
                else
                {
                    LaunchApp();
                }
            });
        }

        /// <summary>
        /// Runs one command line (tap N, type N TEXT, back, menu, pull, sleep, resume, screen, player
        /// METHOD ARGS, ...); false for one it does not know.
        /// </summary>
        public bool Command(string line)
        {
            var parts = (line ?? "").Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return false;
            }
            switch (parts[0].ToLowerInvariant())
            {
                case "tap" when parts.Length == 2 && int.TryParse(parts[1], out var n):
                    Tap(n);
                    return true;
                case "type" when parts.Length >= 2 && int.TryParse(parts[1], out var m):
                    Type(m, parts.Length == 3 ? parts[2] : "");
                    return true;
                case "back":
                    Back();
                    return true;
                case "menu":
                    Menu();
                    return true;
                case "pull":
                    Pull();
                    return true;
                case "sleep":
                    Sleep();
                    return true;
                case "resume":
                    Resume();
                    return true;
                case "scan" when parts.Length >= 2:
                    Scan(string.Join(" ", parts.Skip(1)));
                    return true;
                case "share" when parts.Length >= 2:
                    Share(string.Join(" ", parts.Skip(1)));
                    return true;
                case "photo" when parts.Length >= 2:
                    Photo(string.Join(" ", parts.Skip(1)));
                    return true;
                case "pick" when parts.Length >= 2:
                    Pick(string.Join(" ", parts.Skip(1)));
                    return true;
                case "player" when parts.Length >= 2:
                    Player(parts[1], parts.Length == 3 ? parts[2] : "");
                    return true;
                case "screen":
                    return true;
                case "push" or "notifications" or "notification" or "link" or "network":
                    return AndroidCommand(parts[0].ToLowerInvariant(), string.Join(" ", parts.Skip(1)));
                default:
                    return false;
            }
        }

        /// <summary>Runs an action on the main thread as the user's, then waits until the screen is still.</summary>
        void Do(Action action, bool wait = true)
        {
            lock (notes)
            {
                notes.Clear();
            }
            errorsSeen = platform.Errors.Count;
            lock (Android.Widget.Toast.Shown)
            {
                toastsSeen = Android.Widget.Toast.Shown.Count;
            }
            try
            {
                platform.Run(() =>
                {
                    action();
                    return true;
                });
            }
            finally
            {
                if (wait)
                {
                    WaitStable(3000);
                }
            }
        }

        /// <summary>
        /// Waits until the main thread is idle and the screen text stayed the same for 300 ms, up
        /// to maxMs (longer while something loads).
        /// </summary>
        void WaitStable(int maxMs)
        {
            var clock = Stopwatch.StartNew();
            string last = null;
            long since = 0;
            while (true)
            {
                Thread.Sleep(30);
                Settle();
                var shown = platform.Run(() => screen.Render(Notes()));
                var busy = shown.Busy || Browser.Loading || HttpWatch.InFlight > 0;
                if (shown.Text != last)
                {
                    last = shown.Text;
                    since = clock.ElapsedMilliseconds;
                }
                else if (!busy && clock.ElapsedMilliseconds - since >= 300)
                {
                    return;
                }
                if (clock.ElapsedMilliseconds > (busy ? Math.Max(maxMs, 15000) : maxMs))
                {
                    return;
                }
            }
        }

        void Settle()
        {
            if (!platform.Settle(TimeSpan.FromSeconds(30)))
            {
                throw new TimeoutException("The main thread has been busy for 30 s (is it waiting for itself?).");
            }
        }

        /// <summary>Lines shown below the page: toasts, other apps opened and errors since the last command.</summary>
        List<string> Notes()
        {
            var lines = new List<string>();
            lock (Android.Widget.Toast.Shown)
            {
                lines.AddRange(Android.Widget.Toast.Shown.Skip(toastsSeen).Select(t => "toast: " + t.Text));
            }
            lock (notes)
            {
                lines.AddRange(notes);
            }
            lines.AddRange(platform.Errors.Skip(errorsSeen).Select(e => "! error: " + e.GetType().Name + ": " + e.Message));
            return lines;
        }

        internal void Note(string text)
        {
            lock (notes)
            {
                notes.Add(text);
            }
        }

        /// <summary>The app's other activity on top that shows views of its own (a player, a viewer), if any.</summary>
        internal Activity NativeActivity => stack.LastOrDefault() is Activity top && top != appActivity && top.ContentView != null
            && resumed.Contains(top) ? top : null;

        internal bool AtHome => atHome || (appActivity != null && !resumed.Contains(appActivity) && (stack.Count == 0 || !resumed.Contains(stack.Last())));

        // ---- the Android side: activities and intents ----

        Type[] ActivityTypes()
        {
            if (activityTypes == null)
            {
                Type[] types;
                try
                {
                    types = Assembly.Load("CaptivatePrimeDroid").GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                activityTypes = types.Where(t => typeof(Activity).IsAssignableFrom(t) && !t.IsAbstract
                    && t.GetCustomAttribute<ActivityAttribute>() != null).ToArray();
            }
            return activityTypes;
        }

        void LaunchApp()
        {
            var launcher = ActivityTypes().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>().MainLauncher)
                ?? throw new InvalidOperationException("The Android head has no activity with MainLauncher = true.");
            var intent = new Intent(Android.App.Application.Context, launcher);
            intent.SetAction(Intent.ActionMain);
            intent.Categories.Add(Intent.CategoryLauncher);
            Launch(launcher, intent, null, 0);
        }

        /// <summary>The activity of the app that the intent names, or whose intent filter declares it.</summary>
        Type Resolve(Intent intent)
        {
            var component = intent.Component;
            if (component != null)
            {
                return component.Type ?? ActivityTypes().FirstOrDefault(t => t.FullName == component.ClassName
                    || t.GetCustomAttribute<ActivityAttribute>().Name == component.ClassName);
            }
            if (intent.Action == null)
            {
                return null;
            }
            return ActivityTypes().FirstOrDefault(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => Matches(f, intent)));
        }

        static bool Matches(IntentFilterAttribute filter, Intent intent)
        {
            if (filter.Actions == null || !filter.Actions.Contains(intent.Action))
            {
                return false;
            }
            var data = intent.Data;
            if (data == null)
            {
                return filter.DataScheme == null;
            }
            return filter.DataScheme != null && string.Equals(filter.DataScheme, data.Scheme, StringComparison.OrdinalIgnoreCase)
                && (filter.DataHost == null || string.Equals(filter.DataHost, data.Host, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// An intent that a context starts: to the app's activity that takes it (started on the main
        /// thread once the caller is done, as on Android), a web address to the browser, a file or a
        /// share to another app (noted); nothing else takes it.
        /// </summary>
        void Deliver(Intent intent, Activity caller, int code)
        {
            var type = Resolve(intent);
            if (type != null)
            {
                platform.BeginInvokeOnMainThread(() => Launch(type, intent, caller, code));
                return;
            }
            var scheme = intent.Data?.Scheme?.ToLowerInvariant();
            if (intent.Component == null && intent.Action == Intent.ActionView && (scheme == "http" || scheme == "https"))
            {
                Browser.OpenExternal(intent.DataString);
                return;
            }
            if (intent.Component != null || (scheme != null && scheme != "file" && scheme != "content"))
            {
                throw new ActivityNotFoundException("No activity found to handle " + Describe(intent));
            }
            AskOtherApp(intent, caller, code);
            Note("other app: " + Describe(intent));
        }

        /// <summary>A URL opened outside a web view (Device.OpenUri, a custom scheme from the browser): a VIEW intent.</summary>
        internal void Open(string url)
        {
            try
            {
                Deliver(new Intent(Intent.ActionView, Android.Net.Uri.Parse(url)), null, 0);
            }
            catch (ActivityNotFoundException e)
            {
                Note(e.Message);
            }
        }

        static string Describe(Intent intent)
        {
            return (intent.Action ?? "") + " " + (intent.DataString ?? intent.Component?.ClassName ?? intent.Type ?? "");
        }

        static ActivityAttribute Attribute(Activity activity)
        {
            return activity.GetType().GetCustomAttribute<ActivityAttribute>();
        }

        void Launch(Type type, Intent intent, Activity caller, int code)
        {
            atHome = false;
            Browser.CloseExternal();
            var mode = type.GetCustomAttribute<ActivityAttribute>()?.LaunchMode ?? LaunchMode.Multiple;
            var top = stack.LastOrDefault();
            Activity existing = null;
            if (mode == LaunchMode.SingleTask || mode == LaunchMode.SingleInstance)
            {
                existing = stack.LastOrDefault(a => a.GetType() == type);
            }
            else if (mode == LaunchMode.SingleTop && top?.GetType() == type)
            {
                existing = top;
            }
            if (existing != null)
            {
                foreach (var above in stack.Skip(stack.IndexOf(existing) + 1).Reverse().ToList())
                {
                    Close(above);
                }
                Pause(existing);
                existing.PerformNewIntent(intent);
                Show(existing);
                return;
            }
            if (top != null)
            {
                Pause(top);
            }
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            stack.Add(activity);
            if (caller != null)
            {
                results[activity] = (caller, code);
            }
            creating = activity;
            try
            {
                activity.PerformCreate(null);
                if (!activity.IsFinishing)
                {
                    Show(activity);
                }
            }
            catch (Exception e)
            {
                // The activity crashed while it started: it goes, and the one below comes back.
                platform.Report(e);
                Guard(() => Close(activity));
                if (top != null && stack.Contains(top))
                {
                    Guard(() => Show(top));
                }
                return;
            }
            finally
            {
                creating = null;
            }
            if (top != null && stack.Contains(top) && stack.Last() != top)
            {
                if (Attribute(top)?.NoHistory == true)
                {
                    Close(top);
                }
                else
                {
                    Stop(top);
                }
            }
        }

        /// <summary>Brings an activity to the front: started when stopped, then resumed.</summary>
        void Show(Activity activity)
        {
            if (started.Add(activity))
            {
                activity.PerformStart();
                if (activity == appActivity && !appStarted)
                {
                    StartApp();
                }
            }
            if (resumed.Add(activity))
            {
                if (activity == appActivity)
                {
                    Wake();
                }
                activity.PerformResume();
            }
        }

        void Pause(Activity activity)
        {
            if (resumed.Remove(activity))
            {
                activity.PerformPause();
                if (activity == appActivity)
                {
                    Doze();
                }
            }
        }

        void Stop(Activity activity)
        {
            Pause(activity);
            if (started.Remove(activity))
            {
                activity.PerformStop();
            }
        }

        /// <summary>Takes a finished activity off the stack: stopped, destroyed, its result to its caller.</summary>
        void Close(Activity activity)
        {
            Stop(activity);
            stack.Remove(activity);
            if (activity.IsDestroyed)
            {
                return;
            }
            activity.PerformDestroy();
            if (results.Remove(activity, out var result) && stack.Contains(result.Caller))
            {
                result.Caller.PerformActivityResult(result.Code, activity.ResultCode, activity.ResultData);
            }
        }

        void Finished(Activity activity)
        {
            var wasTop = stack.LastOrDefault() == activity;
            Close(activity);
            if (wasTop && stack.Count > 0 && !atHome)
            {
                Show(stack.Last());
            }
        }

        void GoHome()
        {
            Browser.CloseExternal();
            atHome = true;
            Background();
        }

        /// <summary>The browser opens over the app, which goes to the background.</summary>
        internal void ToBrowser()
        {
            Background();
        }

        internal void ReturnFromBrowser()
        {
            if (stack.Count > 0)
            {
                Show(stack.Last());
            }
            else
            {
                Wake();
            }
        }

        void Background()
        {
            if (stack.Count > 0)
            {
                foreach (var activity in stack.ToList())
                {
                    Stop(activity);
                }
            }
            else if (app != null)
            {
                Doze();
            }
        }

        // ---- the Xamarin.Forms side ----

        /// <summary>An activity's LoadApplication: the phone keeps the application and starts it with the activity.</summary>
        void Load(FormsApplication application, Activity activity)
        {
            if (app != null && app != application)
            {
                app.PropertyChanged -= MainPageChanged;
            }
            app = application;
            appActivity = activity;
            appStarted = false;
            appAsleep = false;
            FormsApplication.Current = application;
            application.PropertyChanged += MainPageChanged;
            NativeScreen.Watch(application);
            if (activity == null || started.Contains(activity))
            {
                StartApp();
            }
        }

        void StartApp()
        {
            appStarted = true;
            Guard(app.SendStart);
        }

        void Wake()
        {
            if (appStarted && appAsleep)
            {
                appAsleep = false;
                Guard(app.SendResume);
            }
        }

        void Doze()
        {
            if (appStarted && !appAsleep)
            {
                appAsleep = true;
                Guard(app.SendSleep);
            }
        }

        /// <summary>What the app throws from its start, sleep or resume is shown; the phone's lifecycle goes on.</summary>
        void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                platform.Report(e);
            }
        }

        /// <summary>A new main page replaces what was shown, its modal pages too, as the platform does.</summary>
        void MainPageChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(FormsApplication.MainPage) || app.MainPage == null)
            {
                return;
            }
            var navigation = app.MainPage.Navigation;
            while (navigation.ModalStack.Count > 0)
            {
                var count = navigation.ModalStack.Count;
                navigation.PopModalAsync(false);
                if (navigation.ModalStack.Count == count)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// The back key: a dialog or the browser closes; else the top activity's own OnBackPressed
        /// when the app overrides it; else the page's back handling, then a pop, then the activity's.
        /// </summary>
        void BackPressed()
        {
            if (Dialogs.Cancel())
            {
                return;
            }
            if (Browser.CloseExternal())
            {
                ReturnFromBrowser();
                return;
            }
            if (atHome)
            {
                return;
            }
            var top = stack.LastOrDefault();
            if (top != null && (top != appActivity || top.GetType().GetMethod("OnBackPressed").DeclaringType.Assembly != typeof(Activity).Assembly))
            {
                top.OnBackPressed();
            }
            else if (app?.MainPage != null)
            {
                var navigation = app.MainPage.Navigation;
                var page = navigation.ModalStack.LastOrDefault() ?? app.MainPage;
                if (page.SendBackButtonPressed())
                {
                    return;
                }
                var stacked = screen.Chain(false).OfType<NavigationPage>().LastOrDefault(n => n.Navigation.NavigationStack.Count > 1);
                if (navigation.ModalStack.Count > 0)
                {
                    navigation.PopModalAsync();
                }
                else if (stacked != null)
                {
                    stacked.PopAsync();
                }
                else if (top != null)
                {
                    top.OnBackPressed();
                }
                else
                {
                    GoHome();
                }
            }
            if (top != null && top.IsTaskInBack)
            {
                GoHome();
            }
        }

        public void Dispose()
        {
            if (Current != this)
            {
                return;
            }
            platform.Run(() =>
            {
                foreach (var activity in stack.AsEnumerable().Reverse().ToList())
                {
                    Close(activity);
                }
                if (app != null)
                {
                    app.PropertyChanged -= MainPageChanged;
                }
                return true;
            });
            NativeScreen.Forget();
            Dialogs.Dispose();
            Android.App.Application.ActivityStarter = null;
            Android.App.Application.ActivityForResultStarter = null;
            Android.App.Application.ActivityFinished = null;
            FormsApplicationActivity.Loaded = null;
            PhonePlatform.UriOpener = null;
            Android.Webkit.WebView.PageLoader = null;
            Current = null;
        }
    }
}
