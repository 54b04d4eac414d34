using System;
using System.Collections.Generic;
using System.Text;
using CaptivatePrime.Model;
using System.Linq;
using Xamarin.Forms;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Services;
using CaptivatePrime.Services.Api;
using System.Threading.Tasks;
using ReactiveUI;
using Splat;
using Plugin.Connectivity;
using CaptivatePrime.Utils.OfflineContent;
using CaptivatePrime.Utils.Exceptions;
using System.Net.Http;
using System.Net;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using CaptivatePrime.Helpers;
using System.Reflection;
using System.Collections;

namespace CaptivatePrime.Utils
{
    public partial class Helper
    {
        public void SetRecoAdminData(PaginatedObject<Recommendation> data)
        {
            // The save runs in the background without being awaited, so the flag is set before the
            // data is stored.
            Task.Run(async () => await Utils.DataStore.Instance.SaveHomeScreenData<PaginatedObject<Recommendation>>("homescreen_recoAdmin", data));
            hasRecoAdmin = true;
        }

        public PaginatedObject<Recommendation> GetRecoAdminData(string key)
        {
            return GetObjectFromStore<PaginatedObject<Recommendation>>(key);
        }

        public void SetRecoSkillData(PaginatedObject<Recommendation> data)
        {
            Task.Run(async () => await Utils.DataStore.Instance.SaveHomeScreenData<PaginatedObject<Recommendation>>("homescreen_recoSkill", data));
            hasRecoSkill = true;
        }

        public PaginatedObject<Recommendation> GetRecoSkillData(string key)
        {
            return GetObjectFromStore<PaginatedObject<Recommendation>>(key);
        }

        public void SetMyLearningData(string key, PaginatedObject<LearningObject> data)
        {
            Task.Run(async () => await Utils.DataStore.Instance.SaveHomeScreenData<PaginatedObject<LearningObject>>(key, data));
            hasMyLearning = true;
        }

        public PaginatedObject<LearningObject> GetMyLearningData(string key)
        {
            return GetObjectFromStore<PaginatedObject<LearningObject>>(key);
        }

        public async Task updateOfflineCourseStatus(string loid, bool candidateForLOL = false)
        {
            try
            {
                LearningObject lo =  await DataStore.Instance.GetObjectAndUpdate<LearningObject>(Helper.Instance.CreateKey(loid), () => FetchFunctions.GetModules(loid), false);
                String stored= await DataStore.Instance.GetFromCache("DateUpdated", loid);
                String fetched = lo.EffectiveModifiedDate;
                DateTime storedDate = new DateTime();
                if (stored != null)
                {
                    storedDate = DateTime.Parse(stored);
                }
                DateTime fetchedDate = DateTime.Parse(fetched);
                // The cache is refreshed unless this is a LoL check that found newer server
                // content; in that case the stale download is kept so it can be listed for update
                // instead of overwritten silently.
                if (!candidateForLOL || stored == null || !(fetchedDate > storedDate))
                {
                    await new CourseDownloader().updateCourseCache(lo);
                    await DataStore.Instance.UpdateMyLearningObject(lo);
                }               
            }
            catch (Exception e)
            {
            }
        }

        public async Task<LearningObject> FetchLO(string loid)
        {
            Func<Task<HttpResponseMessage>> fetchModules = () => FetchFunctions.GetModules(loid);
            Func<Task<HttpResponseMessage>> fetchSubLo = () => FetchFunctions.GetSubLo(loid);
            Func<Task<HttpResponseMessage>> fetch = fetchModules;
            // Courses and job aids are fetched with modules; only learning programs and
            // certifications that are not also course or job aid ids use the sub-LO endpoint.
            // Matching is by substring of the id.
            if (!loid.Contains(LearningObjectType.course.ToString()) && !loid.Contains(LearningObjectType.jobAid.ToString()))
            {
                if (loid.Contains(LearningObjectType.learningProgram.ToString()) || loid.Contains(LearningObjectType.certification.ToString()))
                {
                    fetch = fetchSubLo;
                }
            }
            LearningObject lo = await DataStore.Instance.GetObjectAndUpdate<LearningObject>(Helper.Instance.CreateKey(loid), fetch, true);
            return lo;
        }

        public async Task<LoLEntry> checkIfLOUpdated(string loid, LearningObjectType type)
        {
            try
            {
                LearningObject lo = await FetchLO(loid);
                String stored = await DataStore.Instance.GetFromCache("DateUpdated", loid);
                String fetched = lo.EffectiveModifiedDate;
                DateTime storedDate = new DateTime();
                if (stored != null)
                {
                    // Dates here must match "MM/dd/yyyy HH:mm:ss" exactly under invariant culture;
                    // a different format throws and is swallowed by the catch, giving null.
                    storedDate = DateTime.ParseExact(stored, "MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                }
                DateTime fetchedDate = DateTime.ParseExact(fetched, "MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

                // A missing stored date never counts as updated, so content downloaded before
                // dates were cached is not reported; returning null means no update or any
                // failure.
                if (stored != null && fetchedDate > storedDate)
                {
                    return new LoLEntry(lo.Id, lo.Name, lo.LoType);
                }
            }
            catch (Exception e){}
            return null;
        }

        public async Task updateOfflineLOStatus(string loid, bool candidateForLOL = false)
        {
            try
            {
               
                LearningObject lo = await DataStore.Instance.GetObjectAndUpdate<LearningObject>(Helper.Instance.CreateKey(loid),() => FetchFunctions.GetSubLo(loid), false);
                String stored = await DataStore.Instance.GetFromCache("DateUpdated", loid);
                String fetched = lo.EffectiveModifiedDate;
                DateTime storedDate = new DateTime();
                if (stored != null)
                {
                    storedDate = DateTime.Parse(stored);
                }
                DateTime fetchedDate = DateTime.Parse(fetched);
                // Same rule as for courses: with candidateForLOL set, a newer server date leaves
                // the cached learning program or certification untouched.
                if (!candidateForLOL || stored == null || !(fetchedDate > storedDate))
                {
                    await new LPCertDownloader().updateLOCache(lo);
                    await DataStore.Instance.UpdateMyLearningObject(lo);
                }
            }
            catch (Exception e) {}

        }

        public async Task RemoveRetiredOfflineLOs()
        {
            if (!Authorize.Instance.isAuthorized() || !DependencyService.Get<IPlatformServices>().CheckNetworkConnection()) 
            {
                return;
            }
            // Retired downloads are removed only when the account hides retired trainings; with no
            // account info loaded nothing is deleted.
            if (_accountInfo == null || _accountInfo.HideRetiredTrainings == false) 
            {
                return;
            }
            foreach (string loid in await DataStore.Instance.getListOfDownloadedLO())
            {
                HttpResponseMessage loBasicResponseMsg = null; 
                try
                {
                    // to see if the offline LO is inactive, request the server for loBasic and check
                    loBasicResponseMsg = await Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>().UserInitiated.GetBasicLO(loid, Authorize.Instance.getAuthForHeader());
                    loBasicResponseMsg.EnsureSuccessStatusCode();
                }
                catch (Exception e)
                {
                    // Only a 400 for the basic LO marks it as retired; network errors or other
                    // statuses leave the download in place.
                    if (loBasicResponseMsg != null && loBasicResponseMsg.StatusCode == HttpStatusCode.BadRequest) 
                    {
                        // if the server throws a bad request for loBasic, delete the LO here.
                        LearningObjectType loType;
                        // The type is inferred from substrings of the id; anything not matching
                        // course, jobaid or certification is treated as a learning program.
                        if (loid.Contains("course")) loType = LearningObjectType.course;
                        else if (loid.Contains("jobaid")) loType = LearningObjectType.jobAid;
                        else if (loid.Contains("certification")) loType = LearningObjectType.certification;
                        else loType = LearningObjectType.learningProgram;
                        await CrossPlatformDownloader.Instance.DeleteLO(loid, loType);
                    }
                }
                loBasicResponseMsg = null;
            }
        }

        public void GetAppPermissions()
        {
            platformServices.GetAppPermissions();
        }

        public bool CheckStoragePermission()
        {
            return platformServices.CheckStoragePermission();
        }

        public bool CheckCameraPermission()
        {
            return platformServices.CheckCameraPermission();
        }

        public bool CheckLocationPermission()
        {
            return platformServices.CheckLocationPermission();
        }

        public void UpdateLoLContent(List<string> coursesToUpdate, List<string> coursesToDelete, List<string> LPToUpdate, List<string> LPToDelete, List<string> certToUpdate, List<string> certToDelete, List<string> jaToUpdate, List<string> jaToDelete) {
            
            Task.Run(async () =>
            {
                // Each update deletes the old download before downloading again, so an update that
                // fails to download leaves the item absent rather than stale.
                foreach (string loToUpdate in coursesToUpdate)
                {
                    await CrossPlatformDownloader.Instance.DeleteLO(loToUpdate, LearningObjectType.course);
                    await CrossPlatformDownloader.Instance.Download(loToUpdate, LearningObjectType.course,true, false);
                }

                foreach (string courseToDelete in coursesToDelete)
                {
                    await CrossPlatformDownloader.Instance.DeleteLO(courseToDelete, LearningObjectType.course);
                }

                foreach (string loToUpdate in jaToUpdate)
                {
                    await CrossPlatformDownloader.Instance.DeleteLO(loToUpdate, LearningObjectType.jobAid);
                    await CrossPlatformDownloader.Instance.Download(loToUpdate, LearningObjectType.jobAid, true, false);
                }

                foreach (string courseToDelete in jaToDelete)
                {
                    await CrossPlatformDownloader.Instance.DeleteLO(courseToDelete, LearningObjectType.jobAid);
                }

                foreach (string loToUpdate in LPToUpdate)
                {
                    await CrossPlatformDownloader.Instance.DeleteLO(loToUpdate, LearningObjectType.learningProgram);
                    await CrossPlatformDownloader.Instance.Download(loToUpdate, LearningObjectType.learningProgram, true, false);
                }

                foreach (string courseToDelete in LPToDelete)
                {
                    await CrossPlatformDownloader.Instance.DeleteLO(courseToDelete, LearningObjectType.learningProgram);
                }

                foreach (string loToUpdate in certToUpdate)
                {
                    await CrossPlatformDownloader.Instance.DeleteLO(loToUpdate, LearningObjectType.certification);
                    await CrossPlatformDownloader.Instance.Download(loToUpdate, LearningObjectType.certification, true, false);
                }

                foreach (string courseToDelete in certToDelete)
                {
                    await CrossPlatformDownloader.Instance.DeleteLO(courseToDelete, LearningObjectType.certification);
                }
            });
        }

        public void CheckForLoL(bool isAppInForeground)
        {
            Task.Run(async () =>
            {
                try
                {
                        // LoL checks are skipped while the player is showing so content in use is
                        // not replaced underneath it; the one-second delay runs only when the
                        // check proceeds.
                        if (!IsAppOnPlayerPage())
                        {
                        await Task.Delay(1000);
                        await DataStore.Instance.updateOfflineStatus(true).ConfigureAwait(false);
                        }

                }
                catch (Exception e)
                {
                }

            });
        }

        public bool IsAppOnPlayerPage()
        {
            Page currentPage = Application.Current.MainPage;
            if (currentPage is WebViewPage ||
               (currentPage is NavigationPage && ((NavigationPage)currentPage).CurrentPage is WebViewPage) ||
               (currentPage.Navigation != null && currentPage.Navigation.ModalStack.LastOrDefault() is WebViewPage))
            {
                return true;
            }
            return false;
        }

        public int GetAppOrientation()
        {
            return appOrientation ;
        }

        public void SetAppOrientation(int val)
        {
            appOrientation = val;
        }

        public List<string> getListOfModules(LearningObject lo)
        {
            List<string> listOfModules = new List<string>();
            foreach (LearningObject course in lo.SubLOs.ToList())
            {
            }
            return listOfModules;
        }

        public string CreateHash(string input)
        {
            return platformServices.getHash(input);
        }

        public string ByteArrayToString(byte[] ba)
        {
            // Each byte becomes two lowercase hex digits, e.g. {0x0A, 0xFF} gives "0aff".
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString().ToLower();
        }

        public Dictionary<string, string> globalVarsForTracking()
        {
            IPlatformServices platformServices = DependencyService.Get<IPlatformServices>();
            Dictionary<string, String> globalMetaData = new Dictionary<string, String>();
            globalMetaData.Add("accountId", Authorize.Instance.getAccountId());
            // A hash of the user id is sent rather than the raw id; a null hash becomes an empty
            // string.
            globalMetaData.Add("userIdentifier", (this.platformServices.getHash(Authorize.Instance.getUserID()) ?? ""));
            globalMetaData.Add("networkState", (platformServices.CheckNetworkConnection() ? "Online" : "Offline"));
            globalMetaData.Add("interfaceLanguage", Helper.Instance.GetPreferredLanguage(1));
            globalMetaData.Add("AppVersion", this.platformServices.GetAppVersion());
            return globalMetaData;
        }


        public async Task<List<OfflineModule>> GetOfflineModuleDetails(IList<LearningObjectResource> loRes)
        {
            List<OfflineModule> listOfModules = new List<OfflineModule>();

            foreach (LearningObjectResource lores in loRes)
            {
                if (lores.Resources != null)
                {
                    foreach (Resource res in lores.Resources)
                    {
                        OfflineModule om = new OfflineModule();
                        om.ResourceId = res.Id;
                        om.InternalResourceId = res.InternalResourceId;
                        om.LoResourceId = lores.Id;
                        om.ContentType = res.ContentType;
                        om.Location = res.Location;
                        om.ContentStructureInfo = res.ContentStructureInfoUrl;
                        var loOfflineData = await GetOfflineResourceAndSize(res).ConfigureAwait(false);
                        // Resources without offline data get size 0 and a null URL, and
                        // GetTotalModuleSize below skips them.
                        om.ContentSize = loOfflineData != null ? loOfflineData.Item2 : 0;
                        om.ContentUrl = loOfflineData != null ? loOfflineData.Item1 : null;
                        om.IsZip = loOfflineData != null ? loOfflineData.Item3 : false;
                        om.IsBoxContent = loOfflineData != null ? loOfflineData.Item4 : false;
                        om.DownloadUrl = res.DownloadUrl;

                        listOfModules.Add(om);
                    }
                }
            }

            return listOfModules;

        }

        public long GetTotalModuleSize(IList<OfflineModule> modules)
        {
            long totSize = 0;
            foreach (OfflineModule om in modules)
            {
                // Only modules with an offline content URL count toward the total download size.
                if (om.ContentUrl != null)
                {
                    totSize += om.ContentSize;
                }
            }
            return totSize;
        }

        public void PopulateUpdatedData<V>(List<V> x, ReactiveList<V> ItemSource)
        {
            try
            {
                int originalCount = ItemSource.Count;
                // The list grows when the new data is longer: existing slots are overwritten in
                // place and the extra tail appended, e.g. 3 existing and 5 new overwrite 3 and add
                // 2.
                if (originalCount < x.Count)
                {
                    int numItemsToAdd = x.Count - originalCount;

                    for (int i = 0; i < x.Count - numItemsToAdd; i++)
                    {
                        ItemSource[i] = x[i];
                    }
                    for (int i = 0; i < numItemsToAdd; i++)
                    {
                        ItemSource.Add(x[originalCount + i]);
                    }
                }
                else
                {
                    // Over ten existing items, this removes only up to index 10, e.g. new count 4
                    // removes items 4 to 9; if the new count exceeds 10 the negative count throws
                    // and the catch leaves the list partly updated.
                    if (originalCount > 10)
                    {
                        // Items past index 10 are left in place here.
                        ItemSource.RemoveRange(x.Count, 10 - x.Count);
                    }
                    else
                    {
                        ItemSource.RemoveRange(x.Count, ItemSource.Count - x.Count);
                    }
                    for (int i = 0; i < x.Count; i++)
                    {
                        ItemSource[i] = x[i];
                    }
                }
            }
            catch (Exception e)
            {
            }
        }

        public void Signout()
        {
            // Both tokens are read before the background sign-out starts, since the local session
            // is cleared in the steps after it.
            var accToken = Authorize.Instance.GetAuthToken(true);
            var refToken = Authorize.Instance.GetAuthToken(false);
            System.Threading.Tasks.Task.Run(async () =>
            {
                await Authorize.Instance.signOutAsync(accToken, refToken);
            });
            // Listeners to "UserSignOut" are notified before the first page is pushed and the
            // stack is trimmed.
            MessagingCenter.Send<string>("", "UserSignOut");
            var navigationService = Locator.Current.GetService<INavigationService>();
            navigationService.PushAsync(new FirstPageViewModel());
            RemovePagesFromStack();
            platformServices.removeAnalyticsKey();
            platformServices.setCurrentViewMode(VIEWMODE.GRIDVIEW);

            _accountInfo = null;

            // Delete all the player feedback items in DB now that the user has signed out
            PlayerFeedbackDatabase.Instance.DeleteAllPlayerFeedbackAsync();

            platformServices.handleSignout();

            // Clear the cached homepage data
            ClearHomePageCache();

        }

        public void ClearHomePageCache()
        {
            // Clearing these flags makes the home screen reload each section instead of using
            // cached data from the previous user.
            hasMastHeadData = false;
            hasCalendarData = false;
            hasSocialPostData = false;
            // GetTerminology expands "|||NAME|||" to a plural and "||NAME||" to a singular;
            // plurals must be replaced first, because the two-bar pattern would otherwise match
            // inside a three-bar token and leave stray bars.
            hasLeaderboardData = false;
            hasUserRankEntry = false;
            hasUserInfoData = false;
            hasRecoSkill = false;
            hasRecoPeer = false;
            hasRecoAdmin = false;
            hasMyLearning = false;
            hasCatalogList = false;
            hasUserInfo = false;
        }

        public void DisableAccountListView()
        {
            MessagingCenter.Send<string>("", "DisableAccountListView");
        }

        public void DisableFirstPageView()
        {
            MessagingCenter.Send<string>("", "DisableFirstPageView");
        }

        public void RemovePagesFromStack()
        {
            Device.BeginInvokeOnMainThread(() => {
                var navigationService = Locator.Current.GetService<INavigationService>();
                
                List<Page> PageNavigationList = Application.Current.MainPage.Navigation.NavigationStack.ToList();
                if (PageNavigationList.Count > 0)
                {
                    // The top page, normally the first page pushed during sign-out, is kept; every
                    // page below it is removed.
                    PageNavigationList = PageNavigationList.GetRange(0, PageNavigationList.Count - 1);
                }
                foreach (Page testPage in PageNavigationList)
                {
                    try
                    {
                        // Search text is cleared before removal so a search page reused later does
                        // not show the previous user's query.
                        if (testPage.GetType().ToString().Equals("CaptivatePrime.SearchPage"))
                        {
                            (testPage as SearchPage).ViewModel.SearchText = string.Empty;
                        }
                        navigationService.RemovePage(testPage); 
                    }
                    catch (Exception e) { }
                }
            });
        }

        public void CheckAndPopulateTerminologies(AccountInfo accountInfo)
        {
            if(accountInfo == null)
            {
                return;
            }
            // Terms are loaded only once per session; a later account info is ignored until both
            // dictionaries are empty.
            if (singularNames.Count==0 && pluralNames.Count == 0)
            {
                PopulateTerminologies(accountInfo);
            }
        }

        public void PopulateTerminologies(AccountInfo accountInfo)
        {
            ReactiveList<Terminology> Terminologies = accountInfo.AccountTerminologies;
            if(Terminologies == null) { return; }
            Terminologies.All(terminology =>
            {
                // A repeated entity type overwrites the earlier entry, so the last term in the
                // list wins.
                if (singularNames.ContainsKey(terminology.EntityType))
                {
                    singularNames[terminology.EntityType] = terminology.Name;
                }
                else
                {
                    singularNames.Add(terminology.EntityType, terminology.Name);
                }
                if (pluralNames.ContainsKey(terminology.EntityType))
                {
                    pluralNames[terminology.EntityType] = terminology.PluralName;
                }
                else
                {
                    pluralNames.Add(terminology.EntityType, terminology.PluralName);
                }
                return true;

            });
        }


        public string GetTerminology(string str)
        {
            string ssep = "||";
            string psep = "|||";
            Regex rpg = new Regex("\\|\\|\\|(.+?)\\|\\|\\|");
            Regex rsg = new Regex("\\|\\|(.+?)\\|\\|");
            List<string> plurals = rpg.Matches(str).Cast<Match>().Select(s => s.Groups[1].Value).ToList();
            plurals.All(p => {
                if (pluralNames.ContainsKey(p))
                {
                    str = str.Replace(psep + p + psep, pluralNames[p]);
                }
                else
                {
                    // An entity type with no account term falls back to first letter kept, rest
                    // lowercased, e.g. "|||LEARNING_PROGRAM|||" becomes "Learning program" after
                    // the underscore replacement below.
                    str = str.Replace(psep + p + psep, p.Substring(0, 1) + p.Substring(1).ToLower());
                    // This replaces underscores in the whole string, not only in the token, so any
                    // underscore already present in the text is also turned into a space.
                    str = str.Replace('_', ' ');
                }
                return true;
            });
            List<string> Singulars = rsg.Matches(str).Cast<Match>().Select(s => s.Groups[1].Value).ToList();
            Singulars.All(s => {
                if (singularNames.ContainsKey(s))
                {
                    str = str.Replace(ssep + s + ssep, singularNames[s]);
                }
                else
                {
                    // Same fallback as for plurals: "||COURSE||" becomes "Course" when the account
                    // defines no term for COURSE.
                    str = str.Replace(ssep + s + ssep, s.Substring(0, 1) + s.Substring(1).ToLower());
                    str = str.Replace('_', ' ');
                }
                return true;
            });

            return str;
        }

        public void SetAvatarUrl(UserInfo ui)
        {
            var defaultAvatarUrl = "profile_default.png";
            // SVG avatars are replaced with the bundled default image, as are missing ones.
            if (ui == null || ui.AvatarUrl == null || ui.AvatarUrl.Contains(".svg"))
            {
                _avatarUrl = defaultAvatarUrl;
            }
            else
            {
                _avatarUrl = ui.AvatarUrl;
            }
            _userName = ui?.Name != null ? ui.Name : "";
        }

        public void SetUserName(String username)
        {
            _userName = username == null ? "" : username;
        }

        public string GetAvatarUrl()
        {
            if(_avatarUrl != null)
            {
                return _avatarUrl;
            }
            return "profile_default.png";
        }

        public string GetUserName()
        {
            if (_userName != null)
            {
                return _userName;
            }
            return "";
        }


        public V CopyToObjectStore<V>(string key, V source)
        {
            // The stored object is the one filled and returned; if the types differ it comes back
            // unchanged and source is ignored.
            V dest = GetObjectFromStore<V>(key);

            // Both the stored object and source must be non-null, or GetType throws.
            if (!dest.GetType().Equals(source.GetType()))
            {
                return dest;
            }

            // Collections are merged by appending source items to dest, so copying twice
            // duplicates entries; items the list rejects are skipped one by one.
            if (dest is IEnumerable)
            {
                var d = (source as IEnumerable).GetEnumerator();
                while (d.MoveNext())
                {

                    try
                    {
                        (dest as IList).Add(d.Current);
                    }
                    catch (Exception e) { }
                }
            }
            else
            {
                IEnumerable<PropertyInfo> destProps = dest.GetType().GetRuntimeProperties();
                foreach (PropertyInfo src in source.GetType().GetRuntimeProperties())
                {
                    foreach (PropertyInfo d in destProps)
                    {
                        // Properties are copied by matching name when the types are assignable;
                        // null source values never overwrite existing values.
                        if (d.Name == src.Name && d.CanWrite && src.CanRead && d.PropertyType.GetTypeInfo().IsAssignableFrom(src.PropertyType.GetTypeInfo()))
                        {
                            if (src.GetValue(source) == null)
                            {
                                break;
                            }
                            d.SetValue(dest, src.GetValue(source));
                            break;
                        }
                    }
                }
            }
            return dest;
        }

        public V CopyObject<V>(V dest, V source)
        {

            // Same rules as CopyToObjectStore, but on a caller-supplied destination; reflection
            // errors on one property skip only that property.
            if (!dest.GetType().Equals(source.GetType()))
            {
                return dest;
            }

            if (dest is IEnumerable)
            {
                var d = (source as IEnumerable).GetEnumerator();
                while (d.MoveNext())
                {

                    try
                    {
                        (dest as IList).Add(d.Current);
                    }
                    catch (Exception e) { }
                }
            }
            else
            {
                IEnumerable<PropertyInfo> destProps = dest.GetType().GetRuntimeProperties();
                foreach (PropertyInfo src in source.GetType().GetRuntimeProperties())
                {
                    foreach (PropertyInfo d in destProps)
                    {
                        try
                        {
                            if (d.Name == src.Name && d.CanWrite && src.CanRead && d.PropertyType.GetTypeInfo().IsAssignableFrom(src.PropertyType.GetTypeInfo()))
                            {
                                if (src.GetValue(source) != null)
                                {
                                    d.SetValue(dest, src.GetValue(source));
                                }
                                break;
                            }
                        }
                        catch (Exception e) { }
                    }
                }
            }

            return dest;
        }

        public async Task GetIframelyForPosts(List<Post> posts)
        {
            String type;
            foreach (Post p in posts)
            {
                type = p?.Resource?.ContentType;
                if (p != null && p.Text != null)
                {

                    if (p.Text.ToLower().Contains("http") || p.Text.ToLower().Contains("www"))
                    {
                        String url = platformServices.DetectFirstPostUrl(p.Text);
                        // Only the first URL in a post is looked up, and URLs already in the
                        // object store are not fetched again; a failed fetch skips that post.
                        if (!string.IsNullOrEmpty(url) && !Helper.Instance.objectStore.ContainsKey(url))
                        {
                            try
                            {
                                await DataStore.Instance.GetIframelyData(url, () => FetchFunctions.GetIframelyData(url));
                            }
                            catch (Exception e) { }
                        }
                    }
                }
            }
        }
    }
}
