using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using ReactiveUI;
using System.Linq;
using Akavache;
using Xamarin.Forms;
using System.Net.Http;
using System.Net.Http.Headers;
using CaptivatePrime.Services;
using OxyPlot;
using OxyPlot.Series;
using System.Collections;
using System.Reactive;
using System.Reactive.Linq;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Views;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using Newtonsoft.Json.Linq;
using FFImageLoading;
using System.Net;
using Newtonsoft.Json;
using System.Text;

namespace CaptivatePrime.Utils
{
    /// <summary>
    /// Contains utility functions used across the application.
    /// Use this to define any functions which are common to the app and 
    /// platform specific services are not required
    /// </summary>
    public partial class Helper
    {
        /// <summary>
        /// Resets the stored deep-link result and fills it from substring matches on the URL, then
        /// marks the app as opened from a deep link.
        /// </summary>
        public void ParseAndStoreDeepLinkResult(String url)
        {
            if(String.IsNullOrEmpty(url))
            {
                return;
            }

            deepLinkResult.openHomePage = false;
            deepLinkResult.openCatalogPage = false;
            deepLinkResult.openMyLearningPage = false;
            deepLinkResult.isNonLearner = false;
            deepLinkResult.accountId = "";
            deepLinkResult.userId = "";
            deepLinkResult.loId = "";
            // Order matters: "certificationId" is tested before "certification" because the second
            // is a prefix of the first.
            deepLinkResult.loType = url.Contains("jobAid") ? "jobAid" : url.Contains("course") ? "course" 
                : url.Contains("learningProgram") ? "learningProgram" : url.Contains("certificationId") ? "certificationId" :
                url.Contains("certification") ? "certification" : "unknown";
            // Only the first matching page flag is set, so home takes priority over catalog, and
            // catalog over my learning.
            if(url.Contains("showLearnerPage=true"))
            {
                deepLinkResult.openHomePage = true;
            }
            else if(url.Contains("showLearnerCatalog=true"))
            {
                deepLinkResult.openCatalogPage = true;
            }
            else if(url.Contains("showEnrollmentPage=true"))
            {
                deepLinkResult.openMyLearningPage = true;
            }
            if(url.Contains("/app/admin") || url.Contains("/app/author") || url.Contains("/app/manager") 
                || url.Contains("/app/instructor") || url.Contains("/app/integrationadmin"))
            {
                deepLinkResult.isNonLearner = true;
            }

            int i = 0;
            string searchStr1 = "userId";
            string searchStr2 = "accountId";

            if (url.Contains(searchStr1))
            {
                int startIndex = url.IndexOf(searchStr1);
                // Guards the Substring call so a name at the very end of the URL does not throw.
                if (startIndex + searchStr1.Length < url.Length)
                {
                    // Skips the name and one separator character, then collects the digits that
                    // follow; for "userId=123&" this gives "123".
                    string rest = url.Substring(startIndex + searchStr1.Length + 1);
                    for (i = 0; i < rest.Length && Char.IsDigit(rest[i]); i++)
                    {
                        deepLinkResult.userId += rest[i];
                    }
                }
            }
            if (url.Contains(searchStr2))
            {
                int startIndex = url.IndexOf(searchStr2);
                if (startIndex + searchStr2.Length < url.Length)
                {
                    string rest = url.Substring(startIndex + searchStr2.Length + 1);
                    for (i = 0; i < rest.Length && Char.IsDigit(rest[i]); i++)
                    {
                        deepLinkResult.accountId += rest[i];
                    }
                }
            }
            if(!deepLinkResult.loType.Equals("unknown"))
            {
                // Uses the first occurrence of the type name, which may be an earlier match
                // elsewhere in the URL than the intended parameter.
                int startIndex = url.IndexOf(deepLinkResult.loType);
                if (startIndex + deepLinkResult.loType.Length < url.Length)
                {
                    string rest = url.Substring(startIndex + deepLinkResult.loType.Length + 1);
                    for (i = 0; i < rest.Length && Char.IsDigit(rest[i]); i++)
                    {
                        deepLinkResult.loId += rest[i];
                    }
                }
            }
            isAppOpenedFromDeepLink = true;
            deepLinkUrl = url;
            
        }

        /// <summary>
        /// Acts on the parsed deep-link result; the branches are exclusive and run in order:
        /// non-learner link, page flags, account mismatch, direct learning object, then a subdomain
        /// check.
        /// </summary>
        public async void NavigateToDeepLink(String url = "")
        {
            isAppOpenedFromDeepLink = false;
            isAppLaunchedFromDeepLink = true;
            bool delayFlag = false;
            bool nonLearnerFlag = false;
            var platfromServices = DependencyService.Get<IPlatformServices>();
            if(deepLinkResult.isNonLearner)
            {
                nonLearnerFlag = true;
                if(Device.OS == TargetPlatform.iOS)
                {
                    await platformServices.ShowAlert(Strings.NoInternetConnection, Strings.DeepLinkNonLearnerError, Strings.Ok, "");
                    openUnreadAnnouncements();
                }
                else
                {
                    Task.Run(() =>
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            // The non-learner prompt is shown only when a URL was passed in.
                            if (url != null && !url.Equals(""))
                            {
                                var res = await platformServices.ShowAlertWithReturnStatus(Strings.NonLearnerDeepLinkTitle, Strings.NonLearnerDeepLinkMessage, Strings.Continue, Strings.GoBack);
                                // A false result means the second button was chosen, so the link
                                // is handed to the browser instead of the app.
                                if (!res)
                                {
                                    platfromServices.DisableDeepLink();
                                    platformServices.OpenUrl(url);
                                }
                                else
                                {
                                    openUnreadAnnouncements();
                                }
                            }
                        });
                    });
                }
            }
            else if (deepLinkResult.openHomePage)
            {
                Task.Run(() => {
                    ((AppViewModel)Application.Current.BindingContext).HomeButton.InvokeCommand(Observable.Return(Unit.Default));
                });
            }
            else if (deepLinkResult.openCatalogPage)
            {
                Task.Run(() => {
                    ((AppViewModel)Application.Current.BindingContext).CatalogButton.InvokeCommand(Observable.Return(Unit.Default));
                });
            }
            else if (deepLinkResult.openMyLearningPage)
            {
                Task.Run(() => {
                    ((AppViewModel)Application.Current.BindingContext).LearningButton.InvokeCommand(Observable.Return(Unit.Default));
                });
            }
            else if((!String.IsNullOrEmpty(deepLinkResult.userId) && !deepLinkResult.userId.Equals(Authorize.Instance.getUserID())) 
                || (!String.IsNullOrEmpty(deepLinkResult.accountId) && !deepLinkResult.accountId.Equals(Authorize.Instance.getAccountId())))
            {
                delayFlag = await platformServices.ShowAlert(Strings.NoInternetConnection, Strings.LoggedInSessionMismatch, Strings.Ok, "");
            }
            else if(!String.IsNullOrEmpty(deepLinkResult.accountId) && !String.IsNullOrEmpty(deepLinkResult.loId))
            {
                string loId = null;
                // "certificationId" links are opened with the plain "certification" prefix.
                if (deepLinkResult.loType.Equals("certificationId"))
                {
                    loId = "certification:" + deepLinkResult.loId;
                }
                else
                {
                    loId = deepLinkResult.loType + ":" + deepLinkResult.loId;
                }
                Instance.NavigateToPage(loId, null, false, false, true);
            }
            else if(Authorize.Instance.isAuthorized())
            {
                string restOfString = "";
                int index = -1;
                // The path segment after the host is treated as the subdomain only when it has no
                // further slash.
                if(deepLinkUrl.Length > (Paths.BLServerHostName + "/").Length)
                {
                    restOfString = deepLinkUrl.Substring((Paths.BLServerHostName + "/").Length);
                    index = restOfString.IndexOf('/');
                }
                if (index == -1)
                {
                    AccountInfo ai = _accountInfo;
                    if (Device.OS == TargetPlatform.iOS && ai == null)
                    {
                        ai = await DataStore.Instance.FetchFromOfflineStore<AccountInfo>("accountInfo", false);
                        if (ai == null)
                        {
                            try
                            {
                                ai = await DataStore.Instance.GetObjectAndUpdate<AccountInfo>("accountInfo", FetchFunctions.GetAccountInfo, 
                                    forceDownload: false, allowUserInitiated: true);
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                    // The subdomain in the link must match the account's subdomain, otherwise a
                    // session mismatch is reported.
                    if (ai != null && !ai.SubDomain.Equals(restOfString))
                    {
                        delayFlag = await platformServices.ShowAlert(Strings.NoInternetConnection, Strings.LoggedInSessionMismatch, 
                            Strings.Ok, "");
                    }
                }
            }
            // Clearing the stored URL keeps a later launch from reusing it.
            deepLinkUrl = "";
            // Waits 5 seconds before checking announcements unless an alert was already awaited.
            if (!delayFlag)
            {
                await Task.Delay(5000);
            }
            if(!nonLearnerFlag)
            {
                openUnreadAnnouncements();
            }
        }

        public void openUnreadAnnouncements()
        {
            Task.Run(async () => {
                await Instance.CheckForUnreadAnnouncements(true);
            });
        }
        public void NavigateToHomePage()
        {
            Device.BeginInvokeOnMainThread(() => {
                // Blocks the main thread on the async check; the result is cached once account
                // info has been read.
                if (CheckIfImmersiveAsync().GetAwaiter().GetResult())
                {
                    Application.Current.MainPage = new BrandingNavigationPage(new HomeScreenImmersive(true));
                }
                else
                {
                    Application.Current.MainPage = new BrandingNavigationPage(new HomeScreen(true));
                }

                MessagingCenter.Send<string>("", "NavigateToHomePostMemoryWarning");
            });
        }

        public async Task<bool> CheckIfImmersiveAsync()
        {
            String readorder = "";
            if (!immersiveAlreadyChecked)
            {

                var ai = DataStore.Instance.getAccountInfoIfExistsSync();
                readorder += "checked for a/c info. ";
                if (ai != null)
                {
                    // A missing layout counts as not immersive.
                    IsImmersive = ai.LearnerLayout?.Contains("IMMERSIVE") ?? false; 
                    readorder += ".. ai was not null, for info";
                    immersiveAlreadyChecked = true;
                }
                else if (platformServices?.CheckNetworkConnection() ?? false)
                {
                    await DataStore.Instance.UpdateAccountInfo(true);
                    AccountInfo ai2 = DataStore.Instance.getAccountInfoIfExistsSync();
                    readorder += ".. ai was null and fetched again. ";
                    
                    if (ai2 != null)
                    {
                        readorder += ".. ai was empty and ai2 is not empty. ";
                        IsImmersive = ai2.LearnerLayout?.Contains("IMMERSIVE") ?? false; 
                        Instance.setIsSocialEnabled(ai2.EnableSocialLearning);
                        immersiveAlreadyChecked = true;
                    }
                    else {
                        readorder += ".. ai2 was also null, info not reset";
                    }
                }
            }
            readorder = readorder + ".. final value of IsImmersive is " + IsImmersive;
            return IsImmersive;
            
        }

        /// <summary>
        /// "Start" is shown only for exactly one active instance that is not flexible and has no
        /// MQA; otherwise "Explore".
        /// </summary>
        public string RecoButtonValue(LearningObject LO)
        {
            bool isMqaEnabled = LO.IsMqaEnabled;
            bool isSingleInstance = true;
            ReactiveList<LearningObjectInstance> instanceList = LO.LearningObjInstance;
            int activeCount = 0;
            int lastActive = 0;

            if(instanceList != null)
            {
                for(int i = 0; i < instanceList.Count; i++)
                {
                    if (instanceList[i].State.Equals("Active"))
                    {
                        activeCount++;
                        lastActive =  i;
                    }

                    // Stops counting at two active instances because only the single-instance case
                    // matters.
                    if(activeCount > 1)
                    {
                        isSingleInstance = false;
                        break;
                    }
                }
            }

            if(activeCount == 0)
            {
                isSingleInstance = false;
            }

            // With no active instance, index 0 is used; a null instance list counts as flexible.
            bool isFlexibleInstance = LO.LearningObjInstance?[lastActive].IsFlexible ?? true;
            

            if(isSingleInstance && !isFlexibleInstance && !isMqaEnabled)
            {
                return Strings.Start;
            }
            else
            {
                return Strings.Explore;
            }            
        }

        public async Task NavigateToPage(string loid, LearningObject lo = null, bool isPartOfLO = false, bool isPreReq = false, bool isDeepLink = false)
        {
            LearningObject loResult;
            var _navService = Splat.Locator.Current.GetService<INavigationService>();
            if (lo == null)
            {
                IPlatformServices platformServices = DependencyService.Get<IPlatformServices>();
                bool? Offline = !platformServices.CheckNetworkConnection();
                // A download count of zero means the object is not downloaded.
                bool isLoDownloaded = await DataStore.Instance.GetDownloadCount(loid + "_downloaded") == 0 ? false : true;
                // The offline copy is used only when there is no network and the object has been
                // downloaded.
                if (Offline.Value && isLoDownloaded)
                {
                    LearningObject FetchedLO = await FetchLO(loid);
                    loResult = FetchedLO;
                }
                else
                {
                    IPrimeApiService<IAuthPrimeApi> primeApiService = Splat.Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();
                    IJsonApiConverter convertService = Splat.Locator.Current.GetService<IJsonApiConverter>();

                    var getMinimalLOMessage = await primeApiService.UserInitiated.GetMinimalLearningObject(loid, Authorize.Instance.getAuthForHeader());
                    try
                    {
                        getMinimalLOMessage.EnsureSuccessStatusCode();
                        LearningObject Fetchedlo = await convertService.Convert<LearningObject>(getMinimalLOMessage);
                        loResult = Fetchedlo;
                    }
                    catch(Exception)
                    {
                        if (isDeepLink)
                        {
                            this.platformServices.ShowAlert(Strings.NoInternetConnection, Strings.LONotExist, Strings.Ok, "");
                        }
                        // A bad request is taken as a retired training; when retired trainings are
                        // hidden the catalog is opened instead.
                        if(getMinimalLOMessage != null && getMinimalLOMessage.StatusCode == HttpStatusCode.BadRequest)
                        {
                            if (_accountInfo != null && _accountInfo.HideRetiredTrainings)
                            {
                                Task.Run(() => {
                                    ((AppViewModel)Application.Current.BindingContext).CatalogButton.InvokeCommand(Observable.Return(Unit.Default));
                                });
                            }
                        }
                        return;
                    }
                    
                }
            }
            else
            {
                loResult = lo;
            }
            // Enhanced learning programs are not opened; only an alert is shown.
            if (loResult != null && loResult.IsEnhancedLP)
            {
                await DependencyService.Get<IPlatformServices>().ShowAlert(Strings.Alert, Strings.EnhancedLPNotSupported, Strings.Ok, "");
            }
            else if (loResult.EnrolledLO != null)
            {
                // Opens the instance the learner is enrolled in; IndexOf returns -1 when no
                // instance matches.
                int instancenum = loResult.LearningObjInstance?.IndexOf(loResult.LearningObjInstance.Where(y => y.Id == loResult.EnrolledLO?.
                    EnrolledLOInstance?.Id).FirstOrDefault()) ?? 0;
                if (loResult.LoType == LearningObjectType.course)
                {
                    if (isPreReq)
                    {
                        _navService.PushAsync(new CoursePageViewModel(loResult.Id, instancenum, isPartOfLO));
                    }
                    else
                    {
                        // Prerequisites get a new page each time, while other courses reuse the
                        // cached page.
                        _navService.PushCachedPageAsync(typeof(CoursePageViewModel), loResult.Id, instancenum, isPartOfLO);
                    }

                }
                else if (loResult.LoType == LearningObjectType.jobAid)
                {
                    // Job aids open their first resource and assume one instance with at least one
                    // resource.
                    _navService.PushAsync(new WebViewPageViewModel(loResult.Id, loResult.LearningObjInstance[0].LOResources[0].Id, true));
                }
                else
                {
                    _navService.PushCachedPageAsync(typeof(LearningObjectOverviewViewModel), loResult.Id, instancenum, false);
                }

            }
            else if (loResult.LearningObjInstance != null && loResult.LearningObjInstance.Count > 1 && loResult.LoType != LearningObjectType.jobAid)
            {
                _navService.PushAsync(new CourseInstanceViewModel(loResult.Id));

            }
            else if (loResult.LoType == LearningObjectType.jobAid)
            {
                // An unenrolled job aid is enrolled in its first instance before it is opened.
                var unused = await (
                        Splat.Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>().UserInitiated.PostEnroll(
                            loResult.Id, loResult.LearningObjInstance[0].Id, null, Authorize.Instance.getAuthForHeader()));
                _navService.PushAsync(new WebViewPageViewModel(loResult.Id));
            }
            else if (loResult.LoType == LearningObjectType.course)
            {
                if (isPreReq)
                {
                    _navService.PushAsync(new CoursePageViewModel(loResult.Id, 0, false));
                }
                else
                {
                    _navService.PushCachedPageAsync(typeof(CoursePageViewModel), loResult.Id, 0, false);
                }
                
            }
            else
            {
                _navService.PushCachedPageAsync(typeof(LearningObjectOverviewViewModel), loResult.Id, 0, false);
            }
        }

        /// <summary>
        /// Groups list sizes into buckets of ten for the key; 0 to 9 items give prefix + "0", and
        /// 23 items give prefix + "2".
        /// </summary>
        public string getKey(IList<LearningObject> listSource, string prefix)
        {
            int count = listSource.Count();
            return prefix + (count / 10).ToString();
        }

        public void trackPlayerLaunch(string visitedFrom)
        {
            Dictionary<String, String> data = new Dictionary<string, string>();
            data.Add("PlayerLaunchedFrom", visitedFrom);
            _playerLaunchedFrom = visitedFrom;
            DependencyService.Get<IPlatformServices>().trackState1("PlayerLaunched", data);
        }
        public void trackAction1(string action, Dictionary<string, string> data)
        {
            DependencyService.Get<IPlatformServices>().trackAction1(action, data);
        }
        /// <summary>
        /// Returns true by default, including for empty ids or an object that is not stored or not
        /// enrolled.
        /// </summary>
        public bool shouldUpdateOfflineData(string loID, string loResourceId)
        {
            bool shouldUpdate = true;
            if (loID.Equals("")|| loResourceId.Equals(""))
            {
                return shouldUpdate;
            }
            string key = CreateKey(loID);
            LearningObject lo = GetObjectFromStore<LearningObject>(key);
            if(lo == null || lo.EnrolledLO == null)
            {
                return shouldUpdate;
            }
            LearningObjectResource Module = lo.EnrolledLO.EnrolledLOInstance.LOResources.SingleOrDefault(y => y.Id.Equals(loResourceId));
            if((Module != null) && Module.MultipleAttemptEnabled)
            {
                // Modules whose attempt ends when the player closes, or that have a timed attempt,
                // are handled by the attempt logic, so their offline data is not updated here.
                if(Module.MultipleAttempt.AttemptEndCriteria.Equals("PLAYER_CLOSE") || (Module.MultipleAttempt.AttemptDuration > 0))
                {
                    shouldUpdate = false;
                }
            }
            return shouldUpdate;
        }

        private async Task clearLOStateOnReset(string loID, string loResourceId)
        {
            var usrId = Authorize.Instance.getUserID();
            Dictionary<string, string> pathParams = new Dictionary<string, string>()
                {{ "loId", loID }, {"resourceId", loResourceId}, { "userId",  usrId}};
            string hostname = Paths.getBLServerHostName();
            string playerState = "/primeapi/v2/users/{userId}/playerState?loId={loId}&loResourceId={resourceId}";
            string urlToSave = hostname + BuildUri(playerState, pathParams);

            await DataStore.Instance.clearLOStateOnReset(loID, urlToSave);
        }

        /// <summary>
        /// Decides whether a multi-attempt module may be reset or launched from the offline copy of
        /// the learning object, and returns the result as a JSON string with a status code of 1, 2
        /// or 3 when something is refused.
        /// </summary>
        public async Task<string> handleModuleReset(string loID, string loResourceId, bool i_qp_reset, long i_qp_started_time, bool close)
        {
            string key = CreateKey(loID);
            LearningObject lo = GetObjectFromStore<LearningObject>(key);
            // Fallback JSON returned to the player when no attempt rules apply: launching is
            // allowed, no reset, and -1 attempts remaining.
            string failureString = "{\"canReset\":false,\"canLaunch\":true,\"attemptsRemaining\":-1,\"statusCode\":0}";
            if(lo == null || lo.EnrolledLO == null)
            {
                return failureString;
            }
            LearningObjectInstance enrolledInstance = lo.EnrolledLO.EnrolledLOInstance;
            LearningObjectResource Module = enrolledInstance.LOResources.SingleOrDefault(y => y.Id.Equals(loResourceId));
            bool canReset = false, canLaunch = true;
            int attemptsRemaining = 0;
            int statusCode = 0;
            // Module is dereferenced here without a null check, so the resource id must exist in
            // the enrolled instance's resources.
            if (!Module.MultipleAttemptEnabled) {
                return failureString;
            }
            else { //if module is multi attempt
                // Saved player state is cleared before an explicit reset or a module that ends its
                // attempt when the player closes, but not on the close event itself.
                if (!close && (i_qp_reset || Module.MultipleAttempt.AttemptEndCriteria.Equals("PLAYER_CLOSE")))
                {
                    await clearLOStateOnReset(loID, loResourceId);
                }
                   
            }

            if (Module.MultipleAttemptEnabled)
             {
                if (i_qp_reset || (!i_qp_reset && Module.MultipleAttempt.AttemptEndCriteria.Equals("PLAYER_CLOSE")))
                {
                    // With no attempt info the learner has never attempted the module, so a reset
                    // and a launch are both allowed.
                    if (Module.LearnerAttemptInfo == null)
                    {
                        canReset = true;
                        canLaunch = true;
                    }
                    else
                    {
                        // A new attempt is open when attempts are unlimited or fewer than the
                        // maximum have been finished; for example, 2 finished out of 3 still
                        // allows one more.
                        if (Module.MultipleAttempt.InfiniteAttempts || Module.LearnerAttemptInfo.AttemptsFinishedCount < Module.MultipleAttempt.MaxAttemptCount)
                        {
                            if(Module.IsCompletedAndSuccessful && Module.MultipleAttempt.StopAttemptOnSuccessfulComplete)
                            {
                                statusCode = 1;
                                canReset = false;
                                canLaunch = true;
                            }
                            else if (Module.MultipleAttempt.TimeBetweenAttempts > 0 && Module.LearnerAttemptInfo != null)
                            {
                                long startedTimeInSecs = i_qp_started_time;
                                // Converts the last attempt end time to Unix seconds so it can be
                                // compared with the player's start time.
                                var endtimeInSecs = (Module.LearnerAttemptInfo.LastAttemptEndTime.
                                    Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)));
                                long seconds = (long)endtimeInSecs.TotalSeconds;
                                // TimeBetweenAttempts is in minutes and the started time is in
                                // Unix seconds, so with a 30-minute gap and a last attempt ending
                                // at 1000, a start before 2800 is blocked with status 3.
                                if (startedTimeInSecs < ((Module.MultipleAttempt.TimeBetweenAttempts * 60) + seconds))
                                {
                                    statusCode = 3;
                                    canReset = false;
                                    canLaunch = false;
                                }
                                else
                                {
                                    canReset = true;
                                    canLaunch = true;
                                }
                            }
                            else
                            {
                                canReset = true;
                                canLaunch = true;
                            }
                        }
                        else
                        {
                            if (Module.LearnerAttemptInfo != null && Module.LearnerAttemptInfo.CurrentAttemptNumber > Module.MultipleAttempt.MaxAttemptCount)
                            {
                                canReset = false;
                                canLaunch = true;
                            }
                            else
                            {
                                statusCode = 2;
                                canLaunch = false;
                                canReset = false;
                            }
                        }
                    }
                }
            }
            // Once the learner is already past the last allowed attempt, the launch is still
            // permitted, so an exhausted learner can reopen the finished attempt but not start a
            // new one.
            if(!close && (!canReset && !canLaunch && Module.LearnerAttemptInfo.CurrentAttemptNumber > Module.MultipleAttempt.MaxAttemptCount))
            {
                canLaunch = true;
            }
            // Non-short-circuit OR: module info is written back when a reset is allowed or when
            // the player is closing, even if no reset applies.
            if (canReset | close)
            {
                updateModuleInfo(loID, loResourceId, close, i_qp_reset, canLaunch);
            }
            // -1 signals unlimited attempts; otherwise a learner with no attempt info gets the
            // full maximum count.
            attemptsRemaining = Module.MultipleAttempt.InfiniteAttempts ? -1 : Module.MultipleAttempt.MaxAttemptCount -
                (Module.LearnerAttemptInfo?.AttemptsFinishedCount ?? 0);

            // JSON is built by hand, so the field names and boolean spelling must match what the
            // player parses.
            return "{\"canReset\":" + (canReset ? "true" : "false") + ",\"canLaunch\":" + (canLaunch ? "true" : "false") +
                ",\"attemptsRemaining\":" + attemptsRemaining.ToString() + ",\"statusCode\":" + (statusCode).ToString() + "}";
        }

        public void updateModuleCompletion(string loID, string loResourceId, string moduletime)
        {
            string key = CreateKey(loID);
            LearningObject lo = GetObjectFromStore<LearningObject>(key);
            if(lo == null || lo.EnrolledLO == null)
            {
                return;
            }
            LearningObjectInstance enrolledInstance = lo.EnrolledLO.EnrolledLOInstance;
            LearningObjectResource Module = enrolledInstance.LOResources.SingleOrDefault(y => y.Id.Equals(loResourceId));
            if(Module != null && Module.MultipleAttemptEnabled && Module.MultipleAttempt != null)
            {
                // The index counts the resources before the match and is used to address
                // LOResourceGrades, which assumes both lists share the same order.
                int index = enrolledInstance.LOResources.TakeWhile(y => !y.Id.Equals(loResourceId)).Count();
                // An index equal to the count means no resource matched.
                if(index == (enrolledInstance.LOResources.Count))
                {
                    return;
                }
                lo.EnrolledLO.LOResourceGrades[index].DateCompleted = moduletime;

                // The save runs in the background, so this method returns before the store is
                // written.
                Task.Run(async () => {
                    await DataStore.Instance.SaveLOObject(lo);
                });
            }
        }

        public void updateModulePass(string loID, string loResourceId, string moduletime)
        {
            string key = CreateKey(loID);
            LearningObject lo = GetObjectFromStore<LearningObject>(key);
            if (lo == null || lo.EnrolledLO == null)
            {
                return;
            }
            LearningObjectInstance enrolledInstance = lo.EnrolledLO.EnrolledLOInstance;
            LearningObjectResource Module = enrolledInstance.LOResources.SingleOrDefault(y => y.Id.Equals(loResourceId));
            if (Module != null && Module.MultipleAttemptEnabled && Module.MultipleAttempt != null)
            {
                int index = enrolledInstance.LOResources.TakeWhile(y => !y.Id.Equals(loResourceId)).Count();
                if (index == (enrolledInstance.LOResources.Count))
                {
                    return;
                }
                // Passing records both the success time and the passed flag on the same grade
                // entry.
                lo.EnrolledLO.LOResourceGrades[index].DateSuccess = moduletime;
                lo.EnrolledLO.LOResourceGrades[index].HasPassed = true;
                Task.Run(async () => {
                    await DataStore.Instance.SaveLOObject(lo);
                });
            }
        }

        private async Task UpdateLOINFOAsync(string loId, string loResourceId, LearningObjectResource lor)
        {
            var usrId = Authorize.Instance.getUserID();
            string hostname = Paths.getBLServerHostName();
            string url = "/primeapi/v2/learningObjects/{loId}?include=enrollment.loResourceGrades,enrollment.loInstance.loResources.resources";
            string urlToSave = hostname + BuildUri(url, new Dictionary<string, string>()
                        {{ "loId", loId }});
            // Blocks on the stored course data; the cached response must already hold the key for
            // this URL, otherwise the indexer throws.
            Dictionary<string, string> store = DataStore.Instance.GetCourseData(loId).Result;
            var resp = store[urlToSave];
            var respObject = JObject.Parse(resp);
            string targetLOResId = loResourceId;
            int foundindex = -1;
            int index = 0;
            // Finds the resource's position in the "included" array of the cached JSON:API
            // response.
            foreach (JToken item in respObject["included"])
            {
                if (item["id"].ToString().Equals(targetLOResId))
                {
                    foundindex = index;
                    break;
                }
                index++;
            }
            if (foundindex == -1)
            {
                return;
            }
            string dateString = lor.LearnerAttemptInfo.LastAttemptEndTime.ToString(@"yyyy-MM-dd'T'HH:mm:ss.sssZ");
            // Only the learner attempt info is rewritten inside the cached response so the player
            // sees the updated counts while offline.
            JObject contentObj = JObject.Parse("{attemptsFinishedCount: " + lor.LearnerAttemptInfo.AttemptsFinishedCount.ToString() + ", currentAttemptNumber: " +
                lor.LearnerAttemptInfo.CurrentAttemptNumber.ToString() + ", lastAttemptEndedTime: \"" + dateString + "\"}");
            respObject["included"][foundindex]["attributes"]["learnerAttemptInfo"] = contentObj;

            var changedLOINFO = JsonConvert.SerializeObject(respObject);
            store[urlToSave] = changedLOINFO;
            await DataStore.Instance.SaveLODataForPlayer(loId, store);
            // Flushes so the modified response is persisted right away.
            await DataStore.Instance.flush();
        }
    }
}
