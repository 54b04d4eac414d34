using System;
using System.Linq;
using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Services;
using CaptivatePrime.Services.Dependencies;
using CaptivatePrime.CustomViews.Utils;
using Xamarin.Forms.Xaml;
using Splat;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using System.Collections.Generic;
using Plugin.DownloadManager.Abstractions;
using System.IO;
using System.Text;
using Plugin.Connectivity;
using System.Threading.Tasks;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Views;
using System.Net.Http;
using ICSharpCode.SharpZipLib.Zip;
using System.Net.Http.Headers;
using CaptivatePrime.Repositories;
using System.Reactive.Linq;
using System.Reactive;
using HtmlAgilityPack;
using CaptivatePrime.Views.Main;
using NavigationPage = CaptivatePrime.Views.NavigationPage;
using View = Xamarin.Forms.View;
using DBCatalog = CaptivatePrime.Services.SQLite.SQLiteData.DBCatalog;
using DBCategory = CaptivatePrime.Services.SQLite.SQLiteData.DBCategory;
using DBCertificate = CaptivatePrime.Services.SQLite.SQLiteData.DBCertificate;
using DBLearningObject = CaptivatePrime.Services.SQLite.SQLiteData.DBLearningObject;
using DBPlaylist = CaptivatePrime.Services.SQLite.SQLiteData.DBPlaylist;
using CaptivatePrime.Views.MyLibrary;
using CaptivatePrime.Services.SQLite;

namespace CaptivatePrime.Utils
{
    public partial class Helper
    {
        public bool isSocialEnabled()
        {
            return _isSocialEnabled;
        }

        public void setIsSocialEnabled(bool status)
        {
            _isSocialEnabled = status;
            ISecuredDataProvider secureProvider = DependencyService.Get<ISecuredDataProvider>();
            // The flag is persisted as the text "Enabled" or "Disabled" in secure storage, and it
            // is also kept in memory.
            if (status == true)
                secureProvider.StoreRecord(Helper.SOCIAL_STATUS, "Enabled");
            else
                secureProvider.StoreRecord(Helper.SOCIAL_STATUS, "Disabled");
        }

        public string cancelButtonText()
        {
            return Strings.Cancel;
        }



        public AccountInfo getStoredAccountInfo()
        {

            return _accountInfo;
        }

        public bool getEnableOffline()
        {
            // With no account info loaded, offline use is allowed by default.
            return _accountInfo == null ? true : _accountInfo.EnableOffline;
        }

        public void setStoredAccountInfo(AccountInfo ai)
        {
            _accountInfo = ai;
        }

        public string getAppVersion()
        {
            return DependencyService.Get<IPlatformServices>().GetAppVersion();
        }

        public void ResetFilterPages(string filter, string catalogfilter, Page page)
        {
            Page _filterPage = (Page)GetCachedPages(filter);
            Page _catFilterPage = (Page)GetCachedPages(catalogfilter);
            if (_filterPage != null)
            {
                (_filterPage as FilterPage).ViewModel = new FilterPageViewModel(filter);
                (_filterPage as FilterPage).resetFilterPage(page, filter);
            }
            if (_catFilterPage != null)
            {
                (_catFilterPage as CatalogFilter).ViewModel = new CatalogFilterPageViewModel(catalogfilter);
                (_catFilterPage as CatalogFilter).resetFilterPage(page, catalogfilter);
            }
        }

        public bool IsDisabledApp()
        {
            AccountInfo ai = DataStore.Instance.getAccountInfoIfExistsSync();
            if (ai != null && ai.DisabledApps != null)
            {
                // The account is disabled for this app when its disabled-apps list contains
                // "mobile".
                if (ai.DisabledApps.Contains("mobile"))
                    return true;
            }

            return false;
        }
        public async Task DownloadMetaInfo()
        {
            if (Authorize.Instance.isAuthorized())
            {
                var baseUrl = Paths.getBLServerHostName();
                var apiService = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();

                // The user-with-account entry is cached under two keys, with and without a
                // separating "/". The last argument differs between the two calls.
                DataStore.Instance.SaveAsCache(baseUrl + USER_INFO_WITH_ACCOUNT, () => { return apiService.UserInitiated.GetUserWithAccountDetails(Authorize.Instance.getAuthForHeader(false)); }, false);
                DataStore.Instance.SaveAsCache(baseUrl + "/" + USER_INFO_WITH_ACCOUNT, () => { return apiService.UserInitiated.GetUserWithAccountDetails(Authorize.Instance.getAuthForHeader(false)); }, true);
                DataStore.Instance.SaveAsCache(baseUrl + ACCOUNT_INFO, () => { return apiService.UserInitiated.GetBrightCoveMetaData(Authorize.Instance.getAuthForHeader(false)); }, false);
                DataStore.Instance.SaveAsCache(baseUrl + ADDITIONAL_ACCOUNT_INFO, () => { return apiService.UserInitiated.GetAccountInfo(Authorize.Instance.getAuthForHeader(false)); }, false);
                DataStore.Instance.SaveAsCache(baseUrl + USER_INFO, () => { return apiService.UserInitiated.GetUserDetails(Authorize.Instance.getAuthForHeader(false)); }, false);
                // The key check is awaited, but the cache calls above are not, so they may still
                // be in progress when this method returns.
                await CheckAndStoreBCov();
            }
        }

        public async Task<Unit> CheckAndStoreBCov()
        {
            try
            {
                ISecuredDataProvider secureProvider = DependencyService.Get<ISecuredDataProvider>();
                // The video-platform keys are fetched once per device. After the account id is
                // stored, later calls return without any network request.
                if (!secureProvider.Retreive(PROVIDER_NAME, BRIGHTCOVE_KEY).ContainsKey("BRIGHTCOVE_ACCOUNT_ID"))
                {
                    var apiService = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();
                    var convertService = Locator.Current.GetService<IJsonApiConverter>();
                    var response = await apiService.UserInitiated.GetBrightCoveMetaData(Authorize.Instance.getAuthForHeader(false));
                    response.EnsureSuccessStatusCode();
                    var result = await convertService.ExtractJsonContent(response);
                    Dictionary<string, string> dict = result.ToObject<Dictionary<string, string>>();
                    secureProvider.Store(BRIGHTCOVE_KEY, PROVIDER_NAME, dict);
                }

            }
            catch (Exception ex)
            {
            }
            return Unit.Default;
        }

        public string GetBrightCoveId()
        {
            // The empty string means the id is not cached yet. If secure storage has no id either,
            // the method returns empty and retries the lookup on the next call.
            if (_bCovKey.Equals(""))
            {
                ISecuredDataProvider secureProvider = DependencyService.Get<ISecuredDataProvider>();
                Dictionary<string, string> bInfo = secureProvider.Retreive(PROVIDER_NAME, BRIGHTCOVE_KEY);
                if (bInfo.ContainsKey("BRIGHTCOVE_ACCOUNT_ID"))
                {
                    _bCovKey = bInfo["BRIGHTCOVE_ACCOUNT_ID"];
                }
            }
            return _bCovKey;
        }

        public string GetBrightCovePolicy()
        {
            if (_bCovPolicy.Equals(""))
            {
                ISecuredDataProvider secureProvider = DependencyService.Get<ISecuredDataProvider>();
                Dictionary<string, string> bInfo = secureProvider.Retreive(PROVIDER_NAME, BRIGHTCOVE_KEY);
                if (bInfo.ContainsKey("BRIGHTCOVE_ACCOUNT_POLICY"))
                {
                    _bCovPolicy = bInfo["BRIGHTCOVE_ACCOUNT_POLICY"];
                }
            }

            // The header prefix is always returned, even when no policy has been stored.
            return "BCOV-Policy " + _bCovPolicy;
        }

        public async Task DownloadPlayerAtLaunch()
        {
            IPlatformServices dm = DependencyService.Get<IPlatformServices>();
            IPlatformDownloadManager nativedm = DependencyService.Get<IPlatformDownloadManager>();
            var service = Locator.Current.GetService<IPrimeApiService<INonAuthPrimeApi>>();
            string playerUrl = await service.UserInitiated.GetPlayerPathUrl();
            var playerLocalUrl = await DataStore.Instance.GetFromCache("player", "");
            var cpRootFolder = dm.getCPRootFolder();
            // The lock only guards the synchronous part of this method. The download runs
            // asynchronously, and the "player" cache entry is written only when the download
            // completes, so a launch before that completes sees the old URL and starts the
            // download again.
            lock (lockObject)
            {
                // The player is fetched and the bundled media player is unpacked only when the
                // server's player URL differs from the last one that finished downloading.
                if (!string.Equals(playerLocalUrl, playerUrl))
                {
                    nativedm.Download(playerUrl, cpRootFolder, "player.zip", true, "CaptivatePrimePlayer")
                        .Subscribe(x => { }, e => { }, async () =>
                         {
                             await DataStore.Instance.SaveAsCache("player", playerUrl);
                         });
                    using (Stream s = dm.getFromAssetFolder("cdn/mediaelementplayer.zip"))
                    {
                        using (var streamToReadFrom = new MemoryStream())
                        {
                            // The asset stream can be null, and then there is nothing to unzip.
                            if (s != null)
                            {
                                s.CopyTo(streamToReadFrom);
                                Helper.Instance.UnzipFromStream(Paths.getOfflineVideoPlayerDirectory(), streamToReadFrom);
                            }
                        }
                    }
                }
            }
        }

        public bool ContainsMetaError(string result)
        {
            if (result == null)
                return false;
            return result.Contains(@"""errors"":");
        }


        public async Task<string> GetAsyncAnnouncementsHttpCall()
        {
            try
            {
                HttpClient client = new HttpClient()
                {
                    BaseAddress = new Uri(Paths.getBLServerHostName()),
                    DefaultRequestHeaders = { Accept = { new MediaTypeWithQualityHeaderValue("application/vnd.api+json") } }
                };

                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", Authorize.Instance.getAuthForHeader(false));

                var userId = Authorize.Instance.getUserID();
                var userLocale = Helper.Instance.GetPreferredLanguage();
                var url = ANNOUNCEMENT_INFO.Replace("{userId}", userId).Replace("{userLocale}", userLocale);
                // .Result blocks the calling thread until the response arrives.
                HttpResponseMessage response = client.GetAsync(url).Result;

                if (response.IsSuccessStatusCode)
                {
                    var notifications = response.Content.ReadAsStringAsync().Result;
                    // Besides returning the raw text, this converts the same response and stores
                    // the page under "announcements_0".
                    var paginatedAnnouncements = await jsonApiConverter.ConvertPaginatedObject<PushNotificationData>(response, "announcements_0", Helper.Instance.TokenSource);
                    Helper.Instance.SetObjectInStore("announcements_0", paginatedAnnouncements);
                    return notifications;
                }

            }
            catch (Exception ex)
            {
                
            }
            // Any failure or non-success status yields an empty JSON:API data array, so callers
            // always receive parseable JSON.
            return "{\"data\":[]}";
        }

        public void setUnreadAnnouncementCount(int val)
        {
            _unreadAnnouncementCount = val;
            // The header message is sent on the main thread. A negative count updates the stored
            // value but sends neither message.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (val > 0)
                    MessagingCenter.Send<string>("", "ShowAnnOnHeader");
                else if (val == 0)
                    MessagingCenter.Send<string>("", "HideAnnFromHeader");
            });
        }

        public int getUnreadAnnouncementCount()
        {
            return _unreadAnnouncementCount;
        }

        public string AnnouncementMenuString()
        {
            if (_unreadAnnouncementCount == 0)
                return Strings.Announcements;
            return Strings.Announcements + " (" + _unreadAnnouncementCount.ToString() + ")";
        }

        public string parseNotifData(PushNotificationData payload, string notifMessage)
        {
            try
            {
                List<string> modelNames = payload.ModelNames;
                string message = notifMessage;
                int index = 0;
                foreach (string name in modelNames)
                {
                    // Both the triple-brace and double-brace placeholders are replaced. The
                    // triple-brace form goes first, because replacing "{{name0}}" first would
                    // leave stray braces around it. For example, "{{{name0}}} done" with "Quiz"
                    // gives "Quiz done".
                    message = message.Replace("{{{name" + index.ToString() + "}}}", name);
                    message = message.Replace("{{name" + index.ToString() + "}}", name);
                    index++;
                }
                return message;
            }
            catch (Exception ex)
            {
                // A null list of names or a null message falls back to the default text.
                return Strings.DefaultNotificationMessage;
            }
        }

        public bool isBackgroundColorLight()
        {
            AccountInfo accountInfo = Helper.Instance.getStoredAccountInfo();
            try
            {
                string brandColor = JObject.Parse(accountInfo.ThemeData)["brandColor"].ToString();
                int red, green, blue;
                // A short value such as "#abc" is shorthand, so each digit is doubled: "#abc"
                // becomes aa, bb, cc, giving 170, 187, 204. Anything of 7 or more characters is
                // read as #RRGGBB, and any characters past the sixth hex digit are ignored.
                if (brandColor.Length < 7)
                {
                    red = Convert.ToInt32(string.Concat(brandColor[1], brandColor[1]), 16);
                    green = Convert.ToInt32(string.Concat(brandColor[2], brandColor[2]), 16);
                    blue = Convert.ToInt32(string.Concat(brandColor[3], brandColor[3]), 16);
                }
                else
                {
                    red = Convert.ToInt32(brandColor.Substring(1, 2), 16);
                    green = Convert.ToInt32(brandColor.Substring(3, 2), 16);
                    blue = Convert.ToInt32(brandColor.Substring(5, 2), 16);
                }
                // Perceived brightness is a weighted sum of the channels (0.299 red, 0.587 green,
                // 0.114 blue). For example, #808080 gives 128*1.0 = 128, which counts as light
                // because the test is >= 128. Pure #0000FF gives 255*0.114 ≈ 29, which counts as
                // dark.
                if (red * 0.299 + green * 0.587 + blue * 0.114 >= 128d)
                    return true;
                return false;
            }
            catch (Exception ex)
            {
                // If there is no account info, no theme data, no brandColor or an unparsable
                // color, the theme is treated as light.
                return true;
            }
        }

        public string iOSDeviceToken()
        {
            return _iOSDeviceToken;
        }

        public void setiOSDeviceToken(string token)
        {
            _iOSDeviceToken = token;
        }

        private IJsonApiConverter jsonApiConverter
        {
            get
            {
                return Locator.Current.GetService<IJsonApiConverter>();
            }
        }

        public string getCurrentViewMode()
        {          

            return Enum.GetName(typeof(VIEWMODE), platformServices.getCurrentViewMode());
        }

        public int setCurrentViewMode(VIEWMODE viewMode)
        {
            
            platformServices.setCurrentViewMode(viewMode);
            return (0);
        }

        //used to get fileName from url
        public string GetFileNameFromUrl(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                uri = new Uri(new Uri("https://learning.example/primeapi/v2"), url);
            
            return Path.GetFileName(uri.LocalPath);
        }

        public void DirectoryCopy(string sourceDirName, string destDirName,
bool copySubDirs)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            bool exists = dir.Exists;

            // This throws if the source directory does not exist. Existing files in the
            // destination are overwritten.
            DirectoryInfo[] dirs = dir.GetDirectories();
            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                file.CopyTo(temppath, true);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    // Each subdirectory is copied by recursion, and the same copySubDirs flag is
                    // passed down.
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }

        public async Task<PaginatedObject<PushNotificationData>> fetchLatestAnnouncements()
        {
            try
            {
                var convertService = Locator.Current.GetService<IJsonApiConverter>();

                var client = new HttpClient { BaseAddress = new Uri(Paths.getBLServerHostName()), DefaultRequestHeaders = { Accept = { new MediaTypeWithQualityHeaderValue("application/vnd.api+json") } } };
                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", Authorize.Instance.getAuthForHeader(false));

                var userId = Authorize.Instance.getUserID();
                var userLocale = Helper.Instance.GetPreferredLanguage();
                var url = ANNOUNCEMENT_INFO.Replace("{userId}", userId).Replace("{userLocale}", userLocale);
                var response = client.GetAsync(url).Result;
                // This returns null on any exception. A non-success response is passed to the
                // converter without a status check.
                var pageItem = await convertService.ConvertPaginatedObject<PushNotificationData>(response, "announcements_0", Helper.Instance.TokenSource);
                return pageItem;
            }
            catch (Exception ex)
            {
                return null;
            }
        }


        public PushNotificationData updateNotificationObjectFromAPI(PushNotificationData notificationData)
        {
            PaginatedObject<PushNotificationData> paginatedAnnouncements = null;
            // Only announcements marked "TEXT" are used as given. Anything else, including a null
            // payload or a null announcement, is refetched.
            var isHTML = notificationData?.Announcement?.ContentType != "TEXT";
            if (isHTML)
            {
                // This blocks on the async fetch, so it should not be called from the UI thread.
                paginatedAnnouncements = fetchLatestAnnouncements().Result;
                if(paginatedAnnouncements != null && paginatedAnnouncements.Data != null)
                notificationData = paginatedAnnouncements.Data.FirstOrDefault(p => p.Id == notificationData.Id);
            }
            return notificationData;
        }

        private bool HtmlIsJustText(HtmlNode rootNode)
        {
            // The text counts as plain when every descendant node is a text node.
            return rootNode.Descendants().All(n => n.NodeType == HtmlNodeType.Text);
        }

        public bool ContainsHTMLElements(string text)
        {
            HtmlDocument htmlDocument = new HtmlDocument();
            htmlDocument.LoadHtml(text);
            return !HtmlIsJustText(htmlDocument.DocumentNode);
        }

        public async Task<bool> IsOfflineDisabledAsync()
        {
            bool isOfflineDisabled;
            var platformServices = DependencyService.Get<IPlatformServices>();
            if (!platformServices.CheckNetworkConnection())
                return false;
            var apiService = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();

            try
            {
                var acRes = await apiService.UserInitiated.GetAccountInfo(Authorize.Instance.getAuthForHeader(false));
                var _accountInfo = await jsonApiConverter.Convert<AccountInfo>(acRes);
                // If the account fetch or its conversion fails, offline use is treated as
                // disabled. With no network connection, however, the method reports it as enabled.
                isOfflineDisabled = _accountInfo.Equals(null) ? true : !_accountInfo.EnableOffline;

            }
            catch (Exception ex) { isOfflineDisabled = true; }
            return isOfflineDisabled;
        }

        /// <summary>
        /// This strips the access_token parameter from a URL. If the token is the first query
        /// parameter, everything from the "?" onward is dropped, so any parameters after it are
        /// lost too. If it appears later, only that one "&amp;access_token=..." segment is cut out.
        /// </summary>
        public string RemoveAccessToken(string url)
        {
            string result = url;
            if (result.Contains("access_token"))
            {
                if (result.Contains("?access_token"))
                {
                    result = result.Substring(0, result.IndexOf("?"));
                }
                else if (result.Contains("&access_token"))
                {
                    // The remainder starts just after the "&" of the token parameter, so its next
                    // "&" marks where the following parameter begins. For
                    // "a?x=1&access_token=T&y=2", the result is "a?x=1" plus "&y=2".
                    string remainder = result.Substring(result.IndexOf("&access_token") + 1);
                    result = result.Substring(0, result.IndexOf("&access_token"));
                    if (remainder.Contains("&"))
                    {
                        remainder = remainder.Substring(remainder.IndexOf("&"));
                        result += remainder;
                    }
                }
            }
            return result;
        }

        private async void ShowAnnouncementPageIfOnHomeScreen()
        {
            var navigationService = Locator.Current.GetService<INavigationService>();
            List<Page> navStack = navigationService.GetNavStack();
            if (navStack != null && navStack.Count > 0)
            {
                var topPageType = navStack[navStack.Count - 1].GetType();
                // The announcement page opens automatically only when a home screen is on top of
                // the navigation stack.
                if (topPageType == typeof(HomeScreenImmersive) || topPageType == typeof(HomeScreen))
                {
                    navigationService.PushModalAsync(new AnnouncementPageViewModel(null, "Auto Popup"));
                    IsHomeTabCurrentTab = false;
                }
            }
        }

        private async void ConfirmAndShowAnnouncementPage()
        {
            if (await platformServices.ShowAlert(Strings.Notification, Strings.NewAnnouncementNotice, Strings.Open, Strings.ReadLater))
            {
                Locator.Current.GetService<INavigationService>().PushModalAsync(new AnnouncementPageViewModel(null, "Auto Popup"));
                IsHomeTabCurrentTab = false;
            }
            else
            {
                // Choosing "read later" clears the opened flag, so the page can be offered again.
                Helper.Instance.SetIsAnnouncementPageOpened(false);
            }
        }
    }
}
