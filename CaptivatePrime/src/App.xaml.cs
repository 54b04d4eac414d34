/*
 * Starts the app and keeps its offline learning content up to date. The constructor registers API
 * services in Splat's locator and, for a signed-in user, refreshes account data in the background.
 * OnStart blocks until offline keys are updated and picks the first page by sign-in state. It then
 * queues page caching, offline-status and retired-item work, and starts App Center with a crash
 * filter and a user prompt. The foreground flag set by OnSleep and OnResume works with Helper's
 * "already checking" and "check later" flags so that CheckForLoL starts only in the foreground,
 * off the player page, and when no check is already running.
 */
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Plugin.Connectivity;
using Splat;
using System;
using System.Threading.Tasks;
using CaptivatePrime.Resources;
using CaptivatePrime.Services;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaptivatePrime
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Xamarin.Forms.Application
	{
        /// <summary>
        /// Written by the lifecycle callbacks and read from background tasks in the connectivity
        /// handler; it is true from construction until the first OnSleep.
        /// </summary>
        bool _isAppInForeground;
        /// <summary>
        /// Tag for the AppCenterLog line written in ConfirmationHandler.
        /// </summary>
        const string LogTag = "AppCenterXamarinDemo";

        public App()
		{
            InitializeComponent();
            _isAppInForeground = true;

            // Cleared at construction so the connectivity handler and OnResume start from an unset
            // flag.
            Helper.Instance.SetIsAlreadyCheckngForLOL(false);
            // Records the thread running the constructor as Helper's main thread id.
            Helper.Instance.InitializeMainThreadId(Environment.CurrentManagedThreadId);
            Authorize authorize = Authorize.Instance;
            if (authorize.isAuthorized())
            {
                Paths.shouldUseLoginApi = false;
                authorize.checkAndUpdateUserLoggedInServer();
                // The two Prime API services are registered only for a signed-in user;
                // RegisterLazySingleton builds each instance on its first resolve, not here.
                Locator.CurrentMutable.RegisterLazySingleton(() => new PrimeApiService<INonAuthPrimeApi>(), typeof(IPrimeApiService<INonAuthPrimeApi>));
                Locator.CurrentMutable.RegisterLazySingleton(() => new PrimeApiService<IAuthPrimeApi>(), typeof(IPrimeApiService<IAuthPrimeApi>));
                // Not awaited, so the constructor returns at once and any exception from
                // UpdateAccountInfo is not observed here.
                Task.Run(async () =>
                {
                    await DataStore.Instance.UpdateAccountInfo(true);
                });
            }
            
            // Registered for every user, signed in or not.
            Locator.CurrentMutable.RegisterLazySingleton(() => new JsonApiConverter(), typeof(IJsonApiConverter));
            // Refit generates the IBCApi client for the fixed base address; it is created on its
            // first resolve.
            Locator.CurrentMutable.RegisterLazySingleton(() => Refit.RestService.For<IBCApi>("https://edge.api.brightcove.com"), typeof(IBCApi));
        }

        public static string AppName
        {
            get{ return "CaptivatePrime"; }
        }

        protected override void OnStart()
        {
            // Sign-in state is read once, and every branch below uses this snapshot.
            bool authorized = Authorize.Instance.isAuthorized();
            // Set before AppCenter.Start runs below, and set again after it.
            Crashes.ShouldAwaitUserConfirmation = ConfirmationHandler;
            IPlatformServices platfromServices = DependencyService.Get<IPlatformServices>();

            // Handle when your app starts
            if ((Device.RuntimePlatform == "iOS" || Device.RuntimePlatform == "Android") && authorized)
            {
                Task.Run(() =>
                {
                    Helper.Instance.setUserLocale();
                });
            }
            Helper.Instance.GetAppPermissions();
            // Wait() blocks OnStart until offline keys are updated; a failure surfaces here as an
            // AggregateException.
            Task.Run(async () =>
            {
                await DataStore.Instance.UpdateOfflineKeys();
            }).Wait();
            platfromServices.AddNoMediaFile();
            if (!authorized)
            {
                // Signed-out users start at FirstPage inside navigation; on iOS MasterPage is
                // wrapped in a NavigationPage, while other platforms use it directly.
                MainPage = new NavigationPage(new FirstPage());
            }
            else
            {
                if (Device.RuntimePlatform == "iOS")
                {
                    MainPage = new NavigationPage(new MasterPage());
                }
                else
                {
                    MainPage = new MasterPage();
                }

                // Caching and the offline-status refresh run only when platform services report a
                // connection.
                if (platfromServices.CheckNetworkConnection())
                {
                    // The task is added to Helper.taskList so other code can track it; the lambda
                    // has no await, so CachePages runs synchronously on a pool thread.
                    Helper.Instance.taskList.Add(Task.Run(async () =>
                    {
                        Helper.Instance.CachePages();
                    }));
                    // The already-checking flag is set first, so the connectivity handler and
                    // OnResume skip CheckForLoL while this task waits 5 seconds and then updates
                    // offline status.
                    Task.Run(async () =>
                    {
                        Helper.Instance.SetIsAlreadyCheckngForLOL(true);
                        await Task.Delay(5000);
                        await platfromServices.DelayActionAsync(0).ConfigureAwait(false);

                        await DataStore.Instance.updateOfflineStatus(true).ConfigureAwait(false);
                    });
                }
                Task.Run(() =>
                {
                    platfromServices.SchedulePingJob();
                });
                // Waits 2 seconds (2 * 1000 ms) before removing retired offline items, so start-up
                // continues first.
                Task.Run(async () =>
                {
                    await Task.Delay(2 * 1000);
                    await Helper.Instance.RemoveRetiredOfflineLOs();
                });
            }
            // QE, QE2 and UAT all pass the QE identifiers, and PROD passes the production ones;
            // any other value leaves App Center unstarted, but SetUserId and the Crashes callbacks
            // below still run.
            switch (Helper.Instance.GetDevEnv())
            {
                case UtilityConstants.Env.QE:
                    // The string joins per-platform ids as "ios=...;android=...", which App Center
                    // splits to pick the id for the running platform.
                    AppCenter.Start($"ios=" + Strings.HockeyAppIdiOSQE + ";" +
                                    $"android=" + Strings.HockeyAppIdAndroidQE,
                                    typeof(Analytics), typeof(Crashes));
                    break;
                case UtilityConstants.Env.QE2:
                    AppCenter.Start($"ios=" + Strings.HockeyAppIdiOSQE + ";" +
                                    $"android=" + Strings.HockeyAppIdAndroidQE,
                                    typeof(Analytics), typeof(Crashes));
                    break;
                case UtilityConstants.Env.UAT:
                    AppCenter.Start($"ios=" + Strings.HockeyAppIdiOSQE + ";" +
                                    $"android=" + Strings.HockeyAppIdAndroidQE,
                                    typeof(Analytics), typeof(Crashes));
                    break;
                case UtilityConstants.Env.PROD:
                    AppCenter.Start($"ios=" + Strings.HockeyAppIdiOSProd + ";" +
                                    $"android=" + Strings.HockeyAppIdAndroidProd,
                                    typeof(Analytics), typeof(Crashes));
                    break;
            }

            IPlatformServices ps = DependencyService.Get<IPlatformServices>();
            // Joins the account id and the platform hash of the user id; for example, account "42"
            // and hash "ab12" give "42_ab12".
            AppCenter.SetUserId(Authorize.Instance.getAccountId() + "_" + ps.getHash(Authorize.Instance.getUserID()));
            Crashes.ShouldAwaitUserConfirmation = ConfirmationHandler;
            // Returning false drops a report. Only Android traces mentioning task cancellation or
            // network and stream types are dropped, and all other reports are processed.
            Crashes.ShouldProcessErrorReport = report =>
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    var stackTrace = report?.StackTrace;
                    if (stackTrace != null && (stackTrace.Contains("System.Threading.Tasks.TaskCanceledException") || stackTrace.Contains("System.Net") || stackTrace.Contains("Java.Net") || stackTrace.Contains("Javax.Net") || stackTrace.Contains("MobileAuthenticatedStream")))
                    {
                        // Cancelled by User, so no need to report to Azure. Don't want to increase crash counts.
                        return false;
                    }
                }
                return true;
            };
            
            // On reconnect, iOS runs a delayed check on a pool thread. Elsewhere, being in the
            // background on Android or being on the player page defers the check through the
            // check-later flag, which OnResume reads. Losing the connection clears that flag.
            CrossConnectivity.Current.ConnectivityChanged += (sender, args) =>
            {
                if (args.IsConnected)
                {
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        Task.Run(async () =>
                        {
                            await platfromServices.DelayActionAsync(0).ConfigureAwait(false);
                            // Foreground and player-page state are read after the delay, so they
                            // reflect the state at that point.
                            if (IsAppInForeground() && !Helper.Instance.IsAppOnPlayerPage())
                            {
                                await platfromServices.updateOfflineStatus(1000).ConfigureAwait(false);
                                // The already-checking flag lets only one of this handler,
                                // OnResume and the OnStart task start CheckForLoL.
                                if (!Helper.Instance.IsAlreadyCheckngForLOL())
                                {
                                    Helper.Instance.SetIsAlreadyCheckngForLOL(true);
                                    Helper.Instance.CheckForLoL(true);
                                }
                            }
                        });
                    }
                    else if ((!IsAppInForeground() && Device.RuntimePlatform == Device.Android) || Helper.Instance.IsAppOnPlayerPage())
                    {
                        Helper.Instance.setCheckForLOLLater(true);
                    }
                    else
                    {
                        if (!Helper.Instance.IsAlreadyCheckngForLOL())
                        {
                            Helper.Instance.SetIsAlreadyCheckngForLOL(true);
                            Helper.Instance.CheckForLoL(true);
                        }
                    }
                }
                else
                {
                    Helper.Instance.setCheckForLOLLater(false);
                }
            };
		}

        /// <summary>
        /// Shows the dialog on the main thread and returns at once, so Crashes keeps pending
        /// reports until NotifyUserConfirmation receives the choice.
        /// </summary>
        bool ConfirmationHandler()
        {
            // Getting user confirmation.
            Device.BeginInvokeOnMainThread(async () =>
            {
                string ok = await DependencyService.Get<IPlatformServices>().ShowAlertWithReturnStatus(Strings.CrashDialogTitle, Strings.CrashDialogMessage, Strings.SendReport, Strings.AlwaysSend, Strings.DontSend);
                UserConfirmation mocked;
                // The result is compared with fixed English labels, and any other returned text
                // maps to DontSend.
                if(ok == "Send Report")
                {
                    mocked = UserConfirmation.Send;
                }else if(ok=="Always Send")
                {
                    mocked = UserConfirmation.AlwaysSend;
                }
                else
                {
                    mocked = UserConfirmation.DontSend;
                }
                AppCenterLog.Debug(LogTag, $"User selected confirmation option: \"" + ok + "\"");
                Crashes.NotifyUserConfirmation(mocked);
            });

            // Return true so the confirmation callback knows that we're handling the decision ourselves.
            return true;
        }

        /// <summary>
        /// While this is false, the connectivity handler on Android defers the check instead of
        /// running it.
        /// </summary>
        protected override void OnSleep()
        {
            _isAppInForeground = false;
            DependencyService.Get<IPlatformServices>().trackState1("AppInBackground", null);
        }

        /// <summary>
        /// With a connection, runs the deferred check if it is flagged, and always on iOS; on the
        /// player page the check stays deferred. The early return when a check is already running
        /// leaves the check-later flag as it was.
        /// </summary>
        protected override void OnResume()
        {
            _isAppInForeground = true;
            IPlatformServices ps = DependencyService.Get<IPlatformServices>();
            ps.trackState1("AppInForeground", null);
            ps.trackPreviousValidState();
            bool isConnected = ps.CheckNetworkConnection();
            if ((Helper.Instance.CheckForLOLLater() || Device.RuntimePlatform == Device.iOS) && isConnected)
            {
                if (Helper.Instance.IsAppOnPlayerPage())
                {
                    Helper.Instance.setCheckForLOLLater(true);
                }
                else
                {
                    if (Helper.Instance.IsAlreadyCheckngForLOL())
                    {
                        return;
                    }
                    Helper.Instance.SetIsAlreadyCheckngForLOL(true);
                    Helper.Instance.CheckForLoL(true);
                    Helper.Instance.setCheckForLOLLater(false);
                }
            }
        }

        /// <summary>
        /// Read by the connectivity handler from pool threads.
        /// </summary>
        public bool IsAppInForeground()
        {
            return _isAppInForeground;
        }

        /// <summary>
        /// MessagingCenter message names sent by the immersive home.
        /// </summary>
        public const string OPEN_LEARNING_LIST = "OPEN_LEARNING_LIST";
        public const string REVIEW_PAGE = "REVIEW_PAGE";
        public const string OPEN_LO_DETAIL_PAGE = "OPEN_LO_DETAIL_PAGE";
        public const string GO_TO_CATALOGDETAILS = "GO_TO_CATALOGDETAILS";
        public const string GO_TO_SOCIALPOST = "GO_TO_SOCIALPOST";
        public const string GO_TO_SOCIALSCREEN = "GO_TO_SOCIALSCREEN";
        public const string OPEN_CATALOG_SCREEN = "OPEN_CATALOG_SCREEN";
        public const string TAPPED_ON_MASTHEAD_ANNOUNCEMENT = "TAPPED_ON_MASTHEAD_ANNOUNCEMENT";
        public const string TAPPED_ON_MASTHEAD_ANNOUNCEMENT_PLAINTEXT = "TAPPED_ON_MASTHEAD_ANNOUNCEMENT_PLAINTEXT";
        public const string RESET_MASTHEAD_TIMER = "RESET_MASTHEAD_TIMER";
        public const string RELOAD_PATHWAYS = "RELOAD_PATHWAYS";
        public const string RELOAD_CATALOGDETAILS = "RELOAD_CATALOGDETAILS";
        public const string OPEN_ENROLL_ALERT = "OPEN_ENROLL_ALERT";
        public const string OPEN_CUSTOM_PLANS = "OPEN_CUSTOM_PLANS";

        /// <summary>
        /// The local key/value store.
        /// </summary>
        public static CacheDatabase Database => CacheDatabase.Instance;

        /// <summary>
        /// Settings the app fixes for itself: URLPages opens a masthead's link in a web page
        /// (its target is the announcement's action link) rather than as a catalogue id.
        /// </summary>
        public static class AppDefinedSettings
        {
            public static bool URLPages { get; set; } = true;
        }
	}
}
