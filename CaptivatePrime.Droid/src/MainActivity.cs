/*
 * Hosts the Android entry activity, which sets up the Forms runtime, image loading, analytics
 * consent, navigation and notification channels, then routes launch and resume intents (deep
 * links, shared content, push notification taps) into shared navigation helpers. OnCreate compares
 * the stored app version with the installed one to decide whether to clear account data and which
 * page type's assembly to register view models from, then publishes the navigation service through
 * the Splat locator. OnResume, OnBackPressed and the notification handler later pull that service
 * back out of the locator. Update checks, device-integrity checks and player downloads run on
 * background tasks. Dialogs are marshalled onto the main thread, and the process exits when one is
 * dismissed. Process-wide exception hooks swallow a few known failures and rethrow the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Threading.Tasks;
using CaptivatePrime.Droid;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using ModernHttpClient;
using Plugin.FilePicker;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Plugin.DownloadManager;
using CaptivatePrime.Services;
using OxyPlot.Xamarin.Forms.Platform.Android;
using CaptivatePrime.ViewModels;
using Android.Net;
using System.IO;
using Firebase.Messaging;
using Plugin.DownloadManager.Abstractions;
using System.Net.Http.Headers;

using FFImageLoading;
using Splat;
using CaptivatePrime.Utils;
using Newtonsoft.Json;
using System.Reflection;
using System.Runtime;
using Android.Gms.Common;
using System.Diagnostics;
using FFImageLoading.Config;

using Android;
using Android.Content.PM;
using static CaptivatePrime.Resources.Strings;
using System.Diagnostics.CodeAnalysis;
using FFImageLoading.Helpers;
using Android.Preferences;
using AndroidX.AppCompat.Widget;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Model;

namespace CaptivatePrime.Droid {
    /// <summary>
    /// SingleTask makes Android hand later launch intents to the running instance through
    /// OnNewIntent instead of creating a second activity. Orientation and screen-size changes are
    /// declared as handled here, so rotating the device does not recreate the activity.
    /// </summary>
    [Activity(Label = "CaptivatePrime",
              Icon = "@drawable/icon",
              Theme = "@style/Theme.MainActivity",
              MainLauncher = false,
              Name ="com.adobe.captivateprime.MainActivity",
              ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize,
              LaunchMode = LaunchMode.SingleTask)]
    public class MainActivity : FormsApplicationActivity 
    {
        /// <summary>
        /// Set in OnCreate from Forms.Context and stays null until then.
        /// </summary>
        public static Android.Content.Context sContext = null;
        /// <summary>
        /// Assigned on every OnResume from the layout's toolbar view.
        /// </summary>
        public static AndroidX.AppCompat.Widget.Toolbar ToolBar { get; private set; }
        /// <summary>
        /// Assigned at the start of OnCreate, before any other setup step.
        /// </summary>
        internal static MainActivity Instance { get; private set; }

        /// <summary>
        /// Id of the channel that CreateNotificationChannel registers on API 26 and above.
        /// </summary>
        internal static readonly string CHANNEL_ID = "my_notification_channel";
        internal static readonly int NOTIFICATION_ID = 100;
        #region overrides


        /// <summary>
        /// The steps run in a fixed order: exception hooks, Forms flags and init, image loader,
        /// analytics consent, version and auth check, view-model registration, and finally
        /// LoadApplication. Intent handling and background downloads come only after the App
        /// instance exists.
        /// </summary>
        protected override void OnCreate(Bundle bundle) {
            base.OnCreate(bundle);
            
            Instance = this;
            // Both hooks are static handlers attached on each OnCreate, and they apply to the
            // whole process rather than to this activity alone.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;
            //to remove fileUriExposedException
            StrictMode.VmPolicy.Builder builder = new StrictMode.VmPolicy.Builder();
            StrictMode.SetVmPolicy(builder.Build());

            //to remove network on main thread exception
            StrictMode.SetThreadPolicy(new StrictMode.ThreadPolicy.Builder().PermitAll().Build());
           
            try{
                // Forms flags must be set before Forms.Init. Any failure here is ignored, so
                // startup continues with the default renderers.
                Forms.SetFlags("FastRenderers_Experimental");
            }catch (Exception){}
            Forms.Init(this, bundle);

            try{
                ZXing.Net.Mobile.Forms.Android.Platform.Init();
            }catch (Exception){}
           
            // A single HttpClient on the native message handler advertises gzip and deflate, and
            // the image service reuses it for its downloads.
            var client = new HttpClient(new NativeMessageHandler());
            client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
            client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("deflate"));

            ImageService.Instance.Initialize(new Configuration
            {
                ClearMemoryCacheOnOutOfMemory = true,
                HttpClient = client
               
            });
            // Essentials needs the activity and bundle before its APIs are used, and
            // OnRequestPermissionsResult forwards permission results to it.
            Xamarin.Essentials.Platform.Init(this, bundle);

            // Channel creation is skipped whenever Play Services reports any result other than
            // success.
            if (IsPlayServicesAvailable()) {
                CreateNotificationChannel();
            }
            
            ImageService.Instance.Initialize(new Configuration {
                ClearMemoryCacheOnOutOfMemory = true,
                HttpClient = client
            });
            FFImageLoading.Forms.Platform.CachedImageRenderer.Init(true);
            INavigationService navService = new NavigationService();
            Helper.FastCellCache = FastCellCache.Instance;

            // Stays false unless the stored and installed versions match. After an install or a
            // version change, the FirstPage assembly is registered.
            var isAuthorized = false;
            IPlatformServices platformServices = DependencyService.Get<IPlatformServices>();
            var preferences = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);

            // Only the exact string "1" grants analytics permission. A missing key, which defaults
            // to an empty string, or any other value denies it.
            var analyticsPermission = preferences.GetString("hasAnalyticsPermissionNew", "");
            Com.Adobe.Mobile.Config.SetContext(Android.App.Application.Context);
            if ("1".Equals(analyticsPermission)) {
                platformServices.setAnalyticsPermsission(true);
            }else{
                platformServices.setAnalyticsPermsission(false);
            }
            // Removes the older preference key so that only the new key is read. Failures while
            // editing are ignored.
            try{
            if (preferences.Contains("hasAnalyticsPermission"))
            preferences.Edit().Remove("hasAnalyticsPermission").Commit();
            }catch (Exception){}

           if(platformServices.CheckNetworkConnection()){
                // Fire-and-forget: the update dialog, if any, is posted back to the main thread
                // from CheckForUpdateAsync.
                Task.Run(() => CheckForUpdateAsync()); 
            } 

             Task.Run(async () => {
                await CheckForDeviceRooted();
            });
            

            // An empty stored version means no version has been recorded yet. That case resets the
            // launch counter and, below, clears account state.
            var storedAppVersion = preferences.GetString("storedAppVersion", "");
            if (string.IsNullOrEmpty(storedAppVersion)) {
                preferences.Edit().PutInt("PlayerLaunchAfterInstallationCount", 1).Commit();
            }

             var context = ApplicationContext;
            sContext = Forms.Context;
            // VersionName of the installed package, compared as an exact string with the stored
            // value.
            var currentAppVersion = context.PackageManager.GetPackageInfo(context.PackageName,0).VersionName;

            // Example: stored "" and installed "3.2" stores "3.2" and clears data. Stored "3.1"
            // and installed "3.2" only stores "3.2". Stored "3.2" and installed "3.2" reads the
            // real authorization state.
            if (!storedAppVersion.Equals(currentAppVersion)) {
                preferences.Edit().PutString("storedAppVersion", currentAppVersion).Commit();
                if (storedAppVersion.Equals("") ) {
                    // When the root folder already exists, the full clear-and-invalidate path
                    // runs. Otherwise only the account details are cleared.
                    if(Directory.Exists(platformServices.getCPRootFolder())){
                        Authorize.Instance.ClearAndInvalidateData();
                    }else{
                        Authorize.Instance.clearAccountDetails();
                    }
                }
            }else{
                isAuthorized = Authorize.Instance.isAuthorized();
            
            }
            if (!isAuthorized){
                navService.RegisterViewModels(typeof(FirstPage).Assembly);
            }else if(Helper.Instance.CheckIfImmersiveAsync().GetAwaiter().GetResult()){
                navService.RegisterViewModels(typeof(HomeScreenImmersive).Assembly);
            }else{
                navService.RegisterViewModels(typeof(HomeScreen).Assembly);
            }
            
            // Registered as a constant so that OnResume, OnBackPressed and HandleNotification all
            // resolve this same instance.
            Splat.Locator.CurrentMutable.RegisterConstant(navService, typeof(INavigationService), null);
            var accountId = Authorize.Instance.getAccountId();
            // The analytics user identifier is set only when an account id exists.
            if (accountId != null) { 
                Com.Adobe.Mobile.Config.UserIdentifier = accountId;
            }
            PlotViewRenderer.Init();
            LoadApplication(new App());
           
            // Turns on the share-target component at runtime. DontKillApp keeps the process alive
            // while the component state changes.
            ComponentName component = new ComponentName(context, "com.adobe.captivateprime.ShareExtension");
            if(component!=null&&context!=null){
                context.PackageManager.SetComponentEnabledSetting(component, Android.Content.PM.ComponentEnabledState.Enabled, Android.Content.PM.ComponentEnableOption.DontKillApp);
            }


            DependencyService.Get<IPlatformServices>().EnableDeepLink();
            
            // Handles a notification tap that cold-started the activity. Taps that arrive while it
            // is running come through OnNewIntent.
            if(Intent.GetBooleanExtra("IsPushNotificationClick",false)){
                string notificationPayload=Intent.GetStringExtra("PushNotificationData");
                HandleNotification(notificationPayload);
            }
            // Runs only when the device is online and authorized. The three steps are awaited in
            // sequence, so the player download sees the fetched path. Any exception ends the
            // sequence silently.
            Task.Run(async () => {
                try {
                    if(DependencyService.Get<IPlatformServices>().CheckNetworkConnection()
                && Authorize.Instance.isAuthorized()){
                       await Helper.Instance.FetchAndSetPlayerPath();
                       await Helper.Instance.DownloadPlayerAtLaunch();
                       await  Helper.Instance.DownloadMetaInfo();
                   }
                }
                catch (Exception) {
                   
                }
               
            });
            AndroidUtils.RegisterDownloadPathForAndroid();
        }

        /// <summary>
        /// Consumes one-shot flags from the current intent. Each flag is reset on the intent, so a
        /// later resume with the same intent does not act on it again.
        /// </summary>
        protected override void OnResume() {
            base.OnResume();
            Bundle extras = Intent.Extras;
            if (extras != null) {
                if (extras.GetBoolean("IsDeepLink")) {
                    Intent.PutExtra("IsDeepLink", false);
                    string linkData = extras.GetString("LinkData");

                    // The link is parsed and stored right away, but navigation waits 3 seconds and
                    // happens only if the user is then authorized and the opened-from-deep-link
                    // flag is still set.
                    Helper.Instance.ParseAndStoreDeepLinkResult(linkData);
                    Task.Run(async () => {
                        await Task.Delay(3000);
                        if (Authorize.Instance.isAuthorized()&& Helper.Instance.IsAppOpenedFromDeepLink()) {
                            // The flag is cleared before navigating, so a second pending delayed
                            // task will not navigate again.
                            Helper.Instance.SetIsAppOpenedFromDeepLink(false);
                            Device.BeginInvokeOnMainThread(() => {
                                Helper.Instance.NavigateToDeepLink(Helper.Instance.GetDeepLinkUrl());
                            });
                        }
                    });
                }

                if (extras.GetBoolean("IsShareExtension")) {
                    if (DependencyService.Get<IPlatformServices>().CheckNetworkConnection()) {
                        // The flag is reset only when online. While offline, the toast is shown
                        // and the flag stays set, so the next resume tries again.
                        Intent.PutExtra("IsShareExtension", false);
                        string type = extras.GetString("IntentType");
                        string info = extras.GetString("IntentInfo");
                        string fileName = extras.GetString("IntentFileName");

                        if (Authorize.Instance.isAuthorized()) {
                            if (!Helper.Instance.isSocialEnabled()) {
                                AndroidUtils.DisplayToast(SocialDisabled);
                            } else if (!type.StartsWith("text/") && !Helper.Instance.IsMediaSupported(Path.GetExtension(fileName))) {
                                AndroidUtils.DisplayToast(FileNotSupported);
                            } else { 
                                INavigationService navService = Locator.Current.GetService<INavigationService>();
                                if (navService != null) {
                                    navService.PushModalAsync(new SharePageViewModel(type, info, fileName));
                                }
                            }
                        
                        }
                    } else {
                        AndroidUtils.DisplayToast(InternetTryAgain);
                    }
                }

                if (extras.GetBoolean("IsPushNotificationClick")) {
                    Intent.PutExtra("IsPushNotificationClick", false);
                    string notificationPayload = extras.GetString("PushNotificationData","");
                }
            }

            ToolBar = this.FindViewById<AndroidX.AppCompat.Widget.Toolbar>(CaptivatePrime.Droid.Resource.Id.mainActivityToolbar);
            var currentpage = Xamarin.Forms.Application.Current.MainPage;
            // After a sign-out the first page and the account list are pushed on the drawer's page.
            if (currentpage is MasterDetailPage master)
            {
                // When the main page is a drawer, the checks below look at its Detail page
                // instead.
                currentpage = master.Detail;
            }
            // Each check matches the page itself, the current page of a NavigationPage, or the top
            // of the modal stack. If the user is already authorized while the account list or
            // first page is showing, that view is disabled.
            if ((currentpage is AccountList || (currentpage is Xamarin.Forms.NavigationPage && ((Xamarin.Forms.NavigationPage)currentpage).CurrentPage is AccountList) || (currentpage.Navigation!=null && currentpage.Navigation.ModalStack.LastOrDefault()!=null && currentpage.Navigation.ModalStack.LastOrDefault() is AccountList))) {
                if (Authorize.Instance.isAuthorized()) {
                    Helper.Instance.DisableAccountListView();
                }
            } else if((currentpage is FirstPage || (currentpage is Xamarin.Forms.NavigationPage && ((Xamarin.Forms.NavigationPage)currentpage).CurrentPage is FirstPage) || (currentpage.Navigation != null && currentpage.Navigation.ModalStack.LastOrDefault() != null && currentpage.Navigation.ModalStack.LastOrDefault() is FirstPage)))
            {
                if (Authorize.Instance.isAuthorized()){
                    Helper.Instance.DisableFirstPageView();
                }
            }
        }

        /// <summary>
        /// Precedence is modal stack, then navigation stack. Any missing service or stack returns
        /// without handling, so the system's default back behaviour is skipped too.
        /// </summary>
        public override void OnBackPressed() {
            INavigationService navService = Locator.Current.GetService<INavigationService>();
            if (navService == null)
                return;
            List<Page> stack = navService.GetNavStack();
            if (stack == null)
                return;
            List<Page> modalStack = navService.GetModalStack();
            if (modalStack == null)
                return;
            // Any open modal is popped first, and the announcement-open flag is cleared so it
            // matches the popped page.
            if (modalStack.Count >= 1) {
                if (Helper.Instance.IsAnnouncementPageOpened()) {
                    Helper.Instance.SetIsAnnouncementPageOpened(false);
                }
                navService.PopModalAsync();
            } else if (stack.Count > 1) {
                Page lastPage = stack.Last();
                // Back on a top-level page moves the task to the background instead of popping.
                // For example, a stack ending in CatalogPage is backgrounded, while one ending in
                // any other page is popped.
                if (lastPage != null &&
                    (lastPage.GetType() == typeof (HomeScreen) || 
                    lastPage.GetType() == typeof (HomeScreenImmersive)|| 
                    lastPage.GetType() == typeof (LearnerPage)|| 
                    lastPage.GetType() == typeof (CatalogPage)|| 
                    lastPage.GetType() == typeof (MyBoardsPage))){
                    this.MoveTaskToBack(true);
                } else {
                    navService.PopAsync();
                }
            } else  {
                // A navigation stack of zero or one page also backgrounds the app instead of
                // finishing it.
                this.MoveTaskToBack(true);
            }
        }

        public override void OnLowMemory() {
            CleanUpMemory();
        }

        /// <summary>
        /// The image memory cache is cleared at every trim level. A garbage collection is added
        /// only for the critical, UI-hidden and complete levels.
        /// </summary>
        public override void OnTrimMemory([GeneratedEnum] TrimMemory level) {
            ImageService.Instance.InvalidateMemoryCache();
            switch (level) {
                case TrimMemory.RunningCritical:
                case TrimMemory.UiHidden:
                case TrimMemory.Complete:
                    DependencyService.Get<IPlatformServices>().RunGarbageCollector();
                    break;
            }
            base.OnTrimMemory(level);
        }

        /// <summary>
        /// SingleTask delivers notification taps here when the activity already exists. The payload
        /// is handled the same way as at launch.
        /// </summary>
        protected override void OnNewIntent(Intent intent){
            base.OnNewIntent(intent);

            if(intent.GetBooleanExtra("IsPushNotificationClick",false)){
                string notificationPayload=intent.GetStringExtra("PushNotificationData");
                HandleNotification(notificationPayload);
            }
        }

        /// <summary>
        /// Converts the JSON payload and routes on its channel string. Social channels use
        /// ModelIds[1], while enrollment and other channels use ModelIds[0]. Any exception,
        /// including a conversion failure, ends handling with no message.
        /// </summary>
        void HandleNotification(string notificationPayload){
            try {
                IPlatformServices platformServices = DependencyService.Get<IPlatformServices>();
                platformServices.trackState1("NotificationClicked",null);
                PushNotificationData notificationData=Locator.Current.GetService<IJsonApiConverter>().ConvertNotification<PushNotificationData>(notificationPayload).Result;
                var ids = notificationData.ModelIds;

                var channel=notificationData.Channel;

                // Every channel starting with "social", in any letter case, is blocked with a
                // toast when social features are disabled.
                if (channel.StartsWith("social", StringComparison.InvariantCultureIgnoreCase)&& !Helper.Instance.isSocialEnabled()) {
                    Toast.MakeText(this, SocialDisabled, ToastLength.Long).Show();
                    return;
                }
                if (channel.Equals("social::commentedOnPost"))
                {
                    Helper.Instance.NavigateToViewPostPage(ids[1]);
                }
                else if (channel.Equals("social::commentedOnComment"))
                {
                    Helper.Instance.NavigateToRepliesPage(ids[1]);
                }
                else if (channel.Equals("social::postLive") ||
                  channel.Equals("social::addedAsModerator") ||
                  channel.Equals("social::postRejected"))
                {
                    Helper.Instance.NavigateToBoardPage(ids[1]);
                }
                else if (channel.Equals("announcement::received"))
                {
                    INavigationService navService = Locator.Current.GetService<INavigationService>();
                    // The notification object is refreshed from the API before the announcement
                    // modal is pushed, labelled as opened from the notifications tab.
                    Helper.Instance.updateNotificationObjectFromAPI(notificationData);
                    navService.PushModalAsync(new AnnouncementPageViewModel(notificationData, "Notifications Tab"));

            }else if(channel.Equals("certification::adminEnrollment") ||
                     channel.Equals("course::adminEnrollment")||
                     channel.Equals("learningProgram::adminEnrollment")
                    ){
                    Helper.Instance.NavigateToPage(notificationData.ModelIds[0],null,false,false);
                    } else {
                        // When the feedback for the course has already been submitted, the
                        // notification's Message is used as the module id. Otherwise the id stays
                        // null.
                        var feedbackModuleId=CheckCourseFeedbackSubmittedUtil.Instance.checkCourseFeedbackSubmitted(notificationData) ? notificationData.Message : null;
                        // Feedback links open the feedback form only when no submission exists. An
                        // already-submitted feedback link shows an alert instead, and any other
                        // payload navigates to the item in ModelIds[0].
                        if(notificationData.ModelIds.Count()>1 &&notificationData.ModelIds[1].Equals("feedbackLink")&& feedbackModuleId==null){
                            Locator.Current.GetService<INavigationService>().PushAsync(new CourseFeedbackViewModel(notificationData));
                            }else if(notificationData.ModelIds[1].Equals("feedbackLink")&& feedbackModuleId!=null){
                        platformServices.ShowAlert(CaptivatePrime.Resources.Strings.Notification, Helper.Instance.parseNotifData(notificationData, feedbackModuleId), Ok, "");
                         }else{
                        Helper.Instance.NavigateToPage(ids[0],null,false,false);
                        }
                    }
            } catch (Exception) {
                return;
            }
        }

        #endregion


        #region methods

        /// <summary>
        /// The large-object heap compaction setting applies to the next blocking full collection,
        /// which the forced collect then triggers. Finalizers are awaited before the player is
        /// closed.
        /// </summary>
        void CleanUpMemory() {
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            GC.WaitForPendingFinalizers();
            Helper.Instance.closePlayer();
            var currentpage = Xamarin.Forms.Application.Current.MainPage;
            // Matches a web view shown directly, as the current page of a NavigationPage, or at
            // the top of the modal stack. In any of these cases the user is warned and sent to the
            // home page.
            if ((currentpage is WebViewPage || (currentpage is Xamarin.Forms.NavigationPage && ((Xamarin.Forms.NavigationPage)currentpage).CurrentPage is WebViewPage) || (currentpage.Navigation != null && currentpage.Navigation.ModalStack.LastOrDefault() != null && currentpage.Navigation.ModalStack.LastOrDefault() is WebViewPage)))
            {
                showLowMemoryWarningAlert();
                Helper.Instance.NavigateToHomePage();
            }
        }

        void showLowMemoryWarningAlert() {

            AlertDialog alert = new AlertDialog.Builder(this).Create();
            alert.SetTitle(LowMemoryWarningTitle);
            alert.SetMessage(LowMemoryWarningMessage);
            // The button only dismisses the dialog, and no other action follows.
            alert.SetButton("OK", (c, ev) => {
            });
            alert.Show();
        }

        /// <summary>
        /// A failure the user cannot resolve finishes the activity. A resolvable failure keeps it
        /// running. Both return false.
        /// </summary>
        bool IsPlayServicesAvailable() {
            int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
            if (resultCode != ConnectionResult.Success) {
                if (!GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
                    this.Finish();
                return false;
            }
            return true;
        }

        void CreateNotificationChannel(){
            // Notification channels exist only from API 26, so older versions return with no
            // channel.
            if((int)Android.OS.Build.VERSION.SdkInt < 26)    {
                return;
            }
            var channel = new NotificationChannel(CHANNEL_ID,
                "Learner Notifications",
                NotificationImportance.Default)
            {
                Description = "Learner Notifications appear in this channel"
            };

            var notificationManager = (NotificationManager)GetSystemService(Context.NotificationService);
            notificationManager.CreateNotificationChannel(channel);
        }
        #endregion

        #region testingPurpose
        /// <summary>
        /// Unobserved task exceptions are ignored when they are cancellation or disposal errors
        /// from MobileAuthenticatedStream. Every other case rethrows the inner exception, which
        /// brings it back as an unhandled error.
        /// </summary>
        private static void TaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs unobservedTaskExceptionEventArgs) {
                string exceptionStr = unobservedTaskExceptionEventArgs?.Exception.ToString();

            // A null event argument makes the string null, so the handler returns without doing
            // anything.
            if (exceptionStr == null) return;
                if ((exceptionStr.Contains("System.Threading.Tasks.TaskCanceledException") || exceptionStr.Contains("ObjectDisposedException")) && exceptionStr.Contains("MobileAuthenticatedStream"))
                    return;

                throw unobservedTaskExceptionEventArgs.Exception.InnerException;

        }

        private static void CurrentDomainOnUnhandledException(object sender,
            UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            var exceptionStr = unhandledExceptionEventArgs?.ExceptionObject as Exception;
            // Out-of-memory errors are answered with a toast and one step back in navigation: a
            // modal is popped if any is open, otherwise a page is popped if the stack holds more
            // than one. Other exceptions rethrow their inner exception.
            if (exceptionStr.ToString().Contains("OutOfMemoryError") || exceptionStr.ToString().Contains("OutOfMemoryException"))
            {
                AndroidUtils.DisplayToast(OperationFailed);
                    INavigationService navService = Locator.Current.GetService<INavigationService>();
                    var stack = navService.GetNavStack();
                    if (navService.GetModalStack().Count >= 1)
                    {
                        navService.PopModalAsync();
                    }
                    else if(stack.Count > 1) 
                    {
                        navService.PopAsync();
                    }
                    return;
            }
            else
                throw (unhandledExceptionEventArgs.ExceptionObject as Exception).InnerException;
        }

        /// <summary>
        /// Scanner and Essentials permission requests both share this single callback, so each
        /// result is forwarded to both handlers.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            ZXing.Net.Mobile.Android.PermissionsHandler.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

        }
        #endregion
        #region UpdateDialog
        /// <summary>
        /// The dialog cannot be cancelled, and both buttons end the process. OK first opens the
        /// store page, and Close exits directly.
        /// </summary>
        async Task CheckForUpdateAsync()
        {
            if (await NeedUpdateAsync())
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                   var alertDialog = new AlertDialog.Builder(this);
                   alertDialog.SetTitle(NewUpdateTitle);
                    alertDialog.SetMessage(NewUpdateMessage);
                    alertDialog.SetCancelable(false);
                    alertDialog.SetPositiveButton(Ok, (sender, e) =>
                    {
                        GetUpdate();
                        System.Environment.Exit(0);
                    });
                   alertDialog.SetNegativeButton(Close, (sender, e) => {
                        System.Environment.Exit(0);
                    });
                    
                    alertDialog.Show();
                });
            }
        }
        /// <summary>
        /// Any one of a rooted device, an emulator or a virtual device type shows a non-cancelable
        /// alert whose only button kills the process.
        /// </summary>
        async Task CheckForDeviceRooted()
        {
            IHardwareSecurity hardwareSecurity = DependencyService.Get<IHardwareSecurity>();
            bool isJailBreaked = hardwareSecurity.IsJailBreaked();
            bool isInEmulator = hardwareSecurity.IsInEmulator();
            bool isVirtual = DeviceInfo.DeviceType == DeviceType.Virtual;
            if (isJailBreaked || isInEmulator || isVirtual)
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    var alertDialog = new AlertDialog.Builder(this);
                    alertDialog.SetTitle(Alert);
                    alertDialog.SetMessage(DeviceRootedAlertMessage);
                    alertDialog.SetCancelable(false);
                    alertDialog.SetPositiveButton(Ok, (sender, e) =>
                    {
                        System.Diagnostics.Process.GetCurrentProcess().Kill();
                    });
                    alertDialog.Show();
                });
            }
        }

        /// <summary>
        /// Returns false on any exception, such as having no network, so a failed check never
        /// prompts for an update.
        /// </summary>
        async Task<bool> NeedUpdateAsync()
        {
            try
            {
                var curVersion = this.PackageManager.GetPackageInfo(this.PackageName, 0).VersionName;
                var context = ApplicationContext;
                // Registers the non-authenticated API service lazily on each call, so the
                // unauthenticated version endpoint can be reached before sign-in.
                Locator.CurrentMutable.RegisterLazySingleton(() => new PrimeApiService<INonAuthPrimeApi>(), typeof(IPrimeApiService<INonAuthPrimeApi>), null);
                var newVersion = await Locator.Current.GetService<IPrimeApiService<INonAuthPrimeApi>>().UserInitiated.CheckMinSupportedVersion();
                // Uses an ordinal-free, culture-sensitive string comparison of the two version
                // names. For example, "3.1.0" against "3.2.0" compares below zero, so an update is
                // required.
                if (string.Compare(curVersion, newVersion) < 0)
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Tries the store app's market URI first. If no activity can handle it, the same package
        /// is opened through the store's web URL.
        /// </summary>
        void GetUpdate()
        {
            var context = ApplicationContext;
            try
            {
                Intent marketIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("market://details?id=" + context.PackageName));
                // NewTask is set on API 23 and below or above 27. For example, API 26 starts the
                // intent without the flag.
                if ((int)Android.OS.Build.VERSION.SdkInt <= 23 || (int)Android.OS.Build.VERSION.SdkInt > 27)
                     marketIntent.SetFlags(ActivityFlags.NewTask);
                this.StartActivity(marketIntent);
            }
            catch (ActivityNotFoundException)
            { 
                Intent marketIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("https://play.google.com/store/apps/details?id=" + context.PackageName));
                if ((int)Android.OS.Build.VERSION.SdkInt <= 23 || (int)Android.OS.Build.VERSION.SdkInt > 27)
                    marketIntent.SetFlags(ActivityFlags.NewTask);
                this.StartActivity(marketIntent);
            }
        }
        #endregion
    }


    /// <summary>
    /// Every message sent to this logger is discarded.
    /// </summary>
    public class CustomLogger : IMiniLogger
    {
        public void Debug(string message)
        {
        }

        public void Error(string errorMessage)
        {
        }

        public void Error(string errorMessage, Exception ex)
        {
            // Folds the exception text into the message and passes it to the single-argument
            // overload, which discards it as well.
            Error(errorMessage + System.Environment.NewLine + ex.ToString());
        }
    }
}
