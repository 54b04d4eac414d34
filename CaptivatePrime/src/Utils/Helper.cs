using System;
using Microsoft.AppCenter.Analytics;
using Xamarin.Forms;
using System.Net.Http;
using System.Threading.Tasks;
using CaptivatePrime.Resources;
using System.Linq;
using System.Reactive.Linq;
using ReactiveUI;
using Newtonsoft.Json;
using CaptivatePrime.Model;
using CaptivatePrime.Services;
using System.Threading;
using System.Collections.Generic;
using Splat;
using Plugin.DownloadManager;
using System.Globalization;
using Plugin.Connectivity;
using System.Collections.Concurrent;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Views;
using Microsoft.AppCenter.Crashes;
using System.Reactive.Concurrency;
using FFImageLoading.Svg.Forms;
using FFImageLoading.Forms;
using PanCardView.Controls;
using Newtonsoft.Json.Linq;
using Akavache;
using System.Net.Http.Headers;
using OxyPlot;
using OxyPlot.Series;
using System.Collections;
using System.Reactive;
using CaptivatePrime.ViewModels;
using FFImageLoading;
using System.Net;
using System.Text;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using ApiFuncType = System.Func<string, System.Collections.Generic.Dictionary<string, string>, System.Threading.CancellationToken, System.Threading.Tasks.Task<string>>;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Reflection;
using MvvmHelpers;
using Refit;
using Xamarin.Forms.Xaml;
using Plugin.DownloadManager.Abstractions;
using HtmlAgilityPack;
using View = Xamarin.Forms.View;

namespace CaptivatePrime.Utils
{
    public partial class Helper
    {
        /// <summary>
        /// Built once, when the type is first touched; the private constructor keeps any other
        /// instance from being made, and the Instance property hands out this one.
        /// </summary>
        private static readonly Helper instance = new Helper();
        /// <summary>
        /// Platform-specific services resolved once in the constructor; many members call through
        /// this field, while some resolve their own copy from DependencyService at the point of
        /// use.
        /// </summary>
        private IPlatformServices platformServices;

        public ReactiveCommand<System.Reactive.Unit, string> GetCacheInfo { get; protected set; }

        public ReactiveCommand<System.Reactive.Unit, LearningObject> GetCacheLOInfo { get; protected set; }

        /// <summary>
        /// Assigned anew each time setUserLocale runs, together with fresh subscriptions; it is
        /// null until that first call.
        /// </summary>
        public ReactiveCommand<System.Reactive.Unit, UserInfo> SetUserLocale { get; protected set; }

        public static IFastCellCache FastCellCache { get; set; }

        /// <summary>
        /// Shared by UnzipFromStream and DownloadPlayerAtLaunch so that only one extraction or
        /// player download check runs at a time. DownloadPlayerAtLaunch calls UnzipFromStream while
        /// it already holds this lock; C# monitors are re-entrant on the same thread, so the nested
        /// lock does not block.
        /// </summary>
        static object lockObject = new object();

        /// <summary>
        /// Provider name given to the secured data provider, together with a record name, for the
        /// recent-search list and the BCOV record.
        /// </summary>
        static string PROVIDER_NAME = "captivatePrimeMobile";

        static string SEARCH_RESULTS = "SearchResults";

        public static string SOCIAL_STATUS = "SocialStatus";

        public static string EXTENSION_LOCALE = "ExtensionLocale";

        public static string EXTENSION_TERMINOLOGIES = "ExtensionTerminologies";

        /// <summary>
        /// Four language slots filled by index. Slot 0 holds the device language from
        /// SaveDeviceLanguage; slots 1 to 3 are rewritten on every GetPreferredLanguage(int) call
        /// with the user UI locale, the current UI culture and the account locale. Built from a
        /// four-element array so that indexing works before anything is saved; every slot starts
        /// null.
        /// </summary>
        private static List<string> langPrefrences = new List<string>(new string[4]);

        /// <summary>
        /// View cache keyed by view-model type name or by filter key. It is static and concurrent,
        /// so entries live as long as the process and can be written from the main thread and pool
        /// threads alike.
        /// </summary>
        private static ConcurrentDictionary<string, IViewFor> CachedPages = new ConcurrentDictionary<string, IViewFor>();

        /// <summary>
        /// Static sign-in flag, read and written only through GetHasSignedIn and SetHasSignedIn
        /// here.
        /// </summary>
        static bool hasSignedIn = false;

        /// <summary>
        /// Id of the offline LO that is running now, kept through setCurrentRunningOfflineLOId and
        /// getCurrentRunningOfflineLOId.
        /// </summary>
        private static string currentRunningOfflineLOId = "";

        /// <summary>
        /// Read and written here only through setCheckForLOLLater and CheckForLOLLater;
        /// isAlreadyCheckngForLOL below is handled the same way by its own pair.
        /// </summary>
        private bool checkForLOLLater = false;

        private bool isAlreadyCheckngForLOL = false;

        /// <summary>
        /// Set by ParseAndStoreDeepLinkResult when a link is stored; cleared by NavigateToDeepLink
        /// and by FollowDeepLinkAfterSignIn before it follows the link, so a stored link is acted
        /// on once.
        /// </summary>
        private bool isAppOpenedFromDeepLink = false;

        /// <summary>
        /// Static; set when NavigateToDeepLink starts and cleared at the end of
        /// FollowDeepLinkAfterSignIn, which skips its own announcement check while the flag is set.
        /// </summary>
        public static bool isAppLaunchedFromDeepLink = false;

        /// <summary>
        /// Number of unread announcements already known in this session;
        /// GetUnreadAnnouncementsOnHomeScreenAppear stays quiet unless the new unread count is
        /// larger, or a dialog is asked for.
        /// </summary>
        private int _announcementsCountInSession = 0;

        /// <summary>
        /// A struct field, so ParseAndStoreDeepLinkResult changes its members in place; a copy
        /// taken into a local would not see later changes.
        /// </summary>
        public DeepLinkResult deepLinkResult;

        private int appOrientation;

        /// <summary>
        /// Replaced by RefreshUploadCancellationTokenSource; code that took a token from the old
        /// source sees it cancelled once a new upload starts.
        /// </summary>
        public System.Threading.CancellationTokenSource UploadCancellationTokenSource { get; set; }

        /// <summary>
        /// Managed thread id of the UI thread, set by InitializeMainThreadId; it holds 0 until
        /// then, and IsOnMainThread compares against it.
        /// </summary>
        private int MainThreadId;

        private bool _shouldShowEffectiveness = false;

        public bool IsSocialChecked { get; set; }

        /// <summary>
        /// Raw URL of the last stored deep link. NavigateToDeepLink reads it for the subdomain
        /// check and empties it when done.
        /// </summary>
        private string deepLinkUrl = "";

        private bool _isSocialEnabled = false;

        /// <summary>
        /// Account settings set by setStoredAccountInfo and cleared by Signout. When it is null,
        /// tile colours use the default palette, getEnableOffline reports true, and
        /// RemoveRetiredOfflineLOs does nothing.
        /// </summary>
        private AccountInfo _accountInfo = null;
        /// <summary>
        /// Where the player was last opened from, saved by trackPlayerLaunch and sent by
        /// closePlayer when the user returns to an LO page.
        /// </summary>
        private string _playerLaunchedFrom = "Course";

        public static DateTime starttime;

        public static DateTime endtime;

        public bool IsLODownloaded;

        /// <summary>
        /// Player location returned by FetchAndSetPlayerPath; GetPlayerPath prefers it when the
        /// offline player file exists.
        /// </summary>
        public string _latestPlayerPath;

        /// <summary>
        /// Relative request for the user's notifications: the userId placeholder is filled in
        /// before the call, and the query asks for a page of 10 unread items limited to
        /// announcements.
        /// </summary>
        public static string ANNOUNCEMENT_INFO = "primeapi/v2/users/{userId}/userNotifications?page[limit]=10&read=false&announcementsOnly=true&language={userlocale}";

        private static string BRIGHTCOVE_KEY = "BCOVKey";

        /// <summary>
        /// Cached BCOV account id and policy. Each is read from secure storage on first use and
        /// kept for the rest of the process.
        /// </summary>
        private static string _bCovKey = "";

        private static string _bCovPolicy = "";

        /// <summary>
        /// Set while an announcement check or the announcement page is in progress, so a second
        /// check returns at once instead of showing the page twice.
        /// </summary>
        private bool isAnnouncementPageOpened;

        /// <summary>
        /// Guards the test-and-set of isAnnouncementPageOpened in
        /// GetUnreadAnnouncementsOnHomeScreenAppear, where checks can start on several threads at
        /// once.
        /// </summary>
        public static readonly object announcementPageLock = new object();

        /// <summary>
        /// Cleared by closePlayer when the player closes.
        /// </summary>
        public bool ShouldHideStatus;

        private string _avatarUrl;

        private string _userName;

        /// <summary>
        /// Cached answer of CheckIfImmersiveAsync, true when the account's learner layout contains
        /// IMMERSIVE.
        /// </summary>
        public bool IsImmersive;

        public bool BoardPageLoaded;

        public bool QRScannedPageIsActive;

        public bool SchemeRegistered;

        /// <summary>
        /// Each theme list below holds exactly 12 colours. GetTileColor and GetRandomTileColor take
        /// an index modulo 12, so every list must keep at least 12 entries or lookups go out of
        /// range.
        /// </summary>
        private List<Color> PrimeDefault_colors = new List<Color>
        {
            Color.FromHex("455D88"),
            Color.FromHex("BDB4B4"),
            Color.FromHex("4D728F"),
            Color.FromHex("787C80"),
            Color.FromHex("859072"),
            Color.FromHex("84767E"),
            Color.FromHex("6AA0AA"),
            Color.FromHex("A2988F"),
            Color.FromHex("7390A5"),
            Color.FromHex("65747B"),
            Color.FromHex("487789"),
            Color.FromHex("BFA47A")

        };


        /// <summary>
        /// Registered under the theme name "Autumn" in FillThemeTilecolors.
        /// </summary>
        private List<Color> Autumn_colors = new List<Color>
        {
            Color.FromHex("CC7A7A"),
            Color.FromHex("E8C367"),
            Color.FromHex("E0A168"),
            Color.FromHex("F29B5F"),
            Color.FromHex("CCA691"),
            Color.FromHex("E2B788"),
            Color.FromHex("DA9084"),
            Color.FromHex("DD756B"),
            Color.FromHex("D89B8F"),
            Color.FromHex("F2AB6A"),
            Color.FromHex("E6BFBF"),
            Color.FromHex("A58499")
        };

        /// <summary>
        /// Registered under the theme name "Carnival" in FillThemeTilecolors.
        /// </summary>
        private List<Color> Carnival_colors = new List<Color>
        {
            Color.FromHex("19277C"),
            Color.FromHex("2D9BD8"),
            Color.FromHex("2CCDDD"),
            Color.FromHex("6FCE98"),
            Color.FromHex("E55C5C"),
            Color.FromHex("756DBF"),
            Color.FromHex("F29E57"),
            Color.FromHex("A8548C"),
            Color.FromHex("66AA9D"),
            Color.FromHex("9C65B8"),
            Color.FromHex("57CAF2"),
            Color.FromHex("F9C94F")
        };

        /// <summary>
        /// Registered under the theme name "Pebbles" in FillThemeTilecolors.
        /// </summary>
        private List<Color> Pebbles_colors = new List<Color>
        {
            Color.FromHex("626B99"),
            Color.FromHex("7AABCC"),
            Color.FromHex("8FC6CC"),
            Color.FromHex("BECCB6"),
            Color.FromHex("D88A82"),
            Color.FromHex("827DAF"),
            Color.FromHex("CCAF8F"),
            Color.FromHex("AF82A2"),
            Color.FromHex("79B5AA"),
            Color.FromHex("AF7D7D"),
            Color.FromHex("6B99B2"),
            Color.FromHex("DDC587")
        };

        /// <summary>
        /// Registered under the theme name "Winter Sky"; the key has a space, matching the name in
        /// the account theme data.
        /// </summary>
        private List<Color> WinterSky_colors = new List<Color>
        {
            Color.FromHex("6B99B2"),
            Color.FromHex("439BBA"),
            Color.FromHex("7AABCC"),
            Color.FromHex("61C1DB"),
            Color.FromHex("8FC6CC"),
            Color.FromHex("BCCCAA"),
            Color.FromHex("BECCB6"),
            Color.FromHex("C9C6AF"),
            Color.FromHex("BFC4B8"),
            Color.FromHex("A5BEB9"),
            Color.FromHex("7FABAF"),
            Color.FromHex("649EA7")
        };

        /// <summary>
        /// Registered under the theme name "Vivid" in FillThemeTilecolors.
        /// </summary>
        private List<Color> vivid_colors = new List<Color>
        {
            Color.FromHex("075A20"),
            Color.FromHex("008099"),
            Color.FromHex("0A852F"),
            Color.FromHex("9F52CB"),
            Color.FromHex("4568F2"),
            Color.FromHex("AD5700"),
            Color.FromHex("C74E1F"),
            Color.FromHex("474747"),
            Color.FromHex("D23B00"),
            Color.FromHex("737373"),
            Color.FromHex("007AB8"),
            Color.FromHex("99157A")
        };

        /// <summary>
        /// Main in-memory cache shared by pages and helpers. Keys include CreateKey results for
        /// LOs, "CatalogList", "announcements_0", post URLs and media content ids. Values are
        /// untyped, so readers cast; GetObjectFromStore copes with a wrong type by returning a
        /// fresh object.
        /// </summary>
        public ConcurrentDictionary<string, object> objectStore = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// A plain Dictionary, so every method here that touches it takes a lock on the dictionary
        /// itself.
        /// </summary>
        public IDictionary<string, object> tempObjectStore = new Dictionary<string, object>();

        /// <summary>
        /// Cancellation sources by key; each accessor locks the dictionary.
        /// </summary>
        public IDictionary<string, CancellationTokenSource> tokenStore = new Dictionary<string, CancellationTokenSource>();

        /// <summary>
        /// Entity type to the account's singular display name (and to the plural name in
        /// pluralNames below). Filled by PopulateTerminologies, read by GetTerminology, emptied by
        /// InvalidateStore.
        /// </summary>
        public IDictionary<string, string> singularNames = new Dictionary<string, string>();

        public IDictionary<string, string> pluralNames = new Dictionary<string, string>();

        /// <summary>
        /// Passed to the paginated announcement conversions as their cancellation source.
        /// </summary>
        public CancellationTokenSource TokenSource = new CancellationTokenSource();

        public List<Task> taskList = new List<Task>();

        public Dictionary<string, int> retryCount = new Dictionary<string, int>();

        /// <summary>
        /// Relative paths that DownloadMetaInfo appends to the server host name to build cache keys
        /// for the responses it saves.
        /// </summary>
        public readonly string ACCOUNT_INFO = "/primeapi/v2/account";

        public readonly string ADDITIONAL_ACCOUNT_INFO = "/primeapi/v2/additionalAccountSettings";

        public readonly string USER_INFO = "/primeapi/v2/user";

        public readonly string USER_INFO_WITH_ACCOUNT = "/primeapi/v2/user?include=account";

        private string _browseBycatalogID = "";

        public bool ShouldRegisterUrlProtocol = true;

        /// <summary>
        /// Theme name to colour list; filled once by the constructor.
        /// </summary>
        private Dictionary<string, List<Color>> ThemeTileColors = new Dictionary<string, List<Color>>();

        /// <summary>
        /// Full UI locale to the short code returned by GetCurrentLocaleInTwoChars. Some codes are
        /// not the locale's first two letters (ko-KR gives kr, zh-CN gives cn), so the table cannot
        /// be replaced by cutting the string.
        /// </summary>
        private Dictionary<string, string> localeMap = new Dictionary<string, string>
        {
            { "en-US", "en" },
            { "de-DE", "de" },
            { "fr-FR", "fr" },
            { "it-IT", "it" },
            { "es-ES", "es" },
            { "ja-JP", "ja" },
            { "ko-KR", "kr" },
            { "nl-NL", "nl" },
            { "nb-NO", "nb" },
            { "pl-PL", "pl" },
            { "pt-BR", "pt" },
            { "ru-RU", "ru" },
            { "th-TH", "th" },
            { "tr-TR", "tr" },
            { "zh-CN", "cn" }
        };

        private string _iOSDeviceToken = "";



        /// <summary>
        /// Private, so Instance is the only way in. Field initialisers have already built the
        /// colour lists by the time this body runs, which is why FillThemeTilecolors can register
        /// them here.
        /// </summary>
        private Helper()
        {

            // Subscribes an empty handler to the download manager's CollectionChanged event.
            CrossDownloadManager.Current.CollectionChanged += (sender, e) =>
            {
            };

            platformServices = DependencyService.Get<IPlatformServices>();
            FillThemeTilecolors();
        }

        public static Helper Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so this must run only once; the singleton
        /// constructor is its only caller here.
        /// </summary>
        private void FillThemeTilecolors()
        {
            ThemeTileColors.Add("Autumn", Autumn_colors);
            ThemeTileColors.Add("Carnival", Carnival_colors);
            ThemeTileColors.Add("Prime Default", PrimeDefault_colors);
            ThemeTileColors.Add("Pebbles", Pebbles_colors);
            ThemeTileColors.Add("Winter Sky", WinterSky_colors);
            ThemeTileColors.Add("Vivid", vivid_colors);



        }

        /// <summary>
        /// Divides by 1024 until the value drops under 1024 or the largest suffix is reached, then
        /// prints up to one decimal. Example: 1536 takes one division to 1.5 and gives "1.5 KB"; 0
        /// gives "0 B"; 5 × 1024^5 stops at TB after four divisions and gives "5120 TB".
        /// </summary>
        public string GetBytesReadable(double byteCount)
        {
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            int i;
            // The loop has an empty body: the header does the work, and its bound suffix.Length -
            // 1 keeps i on a valid index.
            for (i = 0; byteCount >= 1024 && i < suffix.Length - 1; i++, byteCount /= 1024)
            {
            }

            return String.Format("{0:0.#} {1}", byteCount, suffix[i]);
        }

        private bool _showNextCard = true;

        /// <summary>
        /// Appends each skill name and ", " to the skills label from GetTerminology. Example:
        /// skills A and B give the label followed by "A, B". A null list returns just the label;
        /// nothing is placed between the label and the first name.
        /// </summary>
        public string PopulateSkills(ReactiveList<Skill> skills)
        {
            String skillString = GetTerminology(Strings.SkillsWithColon);
            if (skills != null)
            {
                foreach (Skill skill in skills)
                {
                    skillString += skill.Name + ", ";
                }

                // This strips the trailing ", " after the last skill. An empty list leaves the
                // terminology label as it is.
                if (skills.Count > 0)
                {
                    skillString = skillString.Substring(0, skillString.Length - 2);
                }
            }
            return skillString;
        }


        /// <summary>
        /// Builds {data:{type:"learningObjectResource", attributes:{submissionUrl}, id}}, the
        /// JSON:API body shape for patching a resource; the caller serialises it.
        /// </summary>
        public Dictionary<string, object> GeneratePatchResourceParams(string resourceId, string submissionUrl)
        {
            Dictionary<string, object> attributes = new Dictionary<string, object>
            {
                { "submissionUrl", submissionUrl }

            };

            var myType = "learningObjectResource";
            Dictionary<string, object> data = new Dictionary<string, object>
            {

                {"type", myType },
                {"attributes",  attributes},
                {"id", resourceId }

            };


            Dictionary<string, object> parent = new Dictionary<string, object>
            {

                { "data", data }
            };

            return parent;
        }


        /// <summary>
        /// Same body shape as GeneratePatchResourceParams, but the type is
        /// learningObjectInstanceEnrollment and the attribute is named url.
        /// </summary>
        public Dictionary<string, object> GenerateExtCertParams(string resourceId, string submissionUrl)
        {
            Dictionary<string, object> attributes = new Dictionary<string, object>
            {
                { "url", submissionUrl }

            };

            var myType = "learningObjectInstanceEnrollment";
            Dictionary<string, object> data = new Dictionary<string, object>
            {

                {"type", myType },
                {"attributes",  attributes},
                {"id", resourceId }

            };


            Dictionary<string, object> parent = new Dictionary<string, object>
            {

                { "data", data }
            };

            return parent;
        }





        /// <summary>
        /// Cancels the source still in use, unless it is already cancelled, and installs a fresh
        /// one. Start each upload after this call, since tokens from the old source report
        /// cancellation from now on.
        /// </summary>
        public void RefreshUploadCancellationTokenSource()
        {
            if (UploadCancellationTokenSource != null && !UploadCancellationTokenSource.IsCancellationRequested)
            {
                UploadCancellationTokenSource.Cancel();
            }
            UploadCancellationTokenSource = new CancellationTokenSource();
        }


        /// <summary>
        /// Chooses the resource part of a post: null when isOriginalResource is set, an empty
        /// object for TEXT, otherwise contentType plus data. postId becomes the data id, so a new
        /// post passes null. Example: contentType "TEXT" gives attributes.resource = {}.
        /// </summary>
        public Dictionary<string, object> GenerateCreatePostParams(string contentType, string title, string postData, string postingType = "DEFAULT", string pollData = null, string postId = null, bool isOriginalResource = false)
        {
            Dictionary<string, Object> resource;

            if (isOriginalResource)
            {
                resource = null;
            }
            else if (contentType == "TEXT")
            {
                resource = new Dictionary<string, Object>();
            }
            else
            {
                resource = new Dictionary<string, Object>
                {
                    { "contentType", contentType },
                    { "data", postData }
                };
            }

            return GenerateCommonParams(resource, pollData, title, postingType, "post", postId);
        }

        /// <summary>
        /// Body for flagging a comment as the right answer or not: {data:{type:"comment",
        /// attributes:{isCorrectAnswer}, id: commentId}}.
        /// </summary>
        public Dictionary<string, object> GenerateParamsForMarkingRightAnswer(string commentId, bool isCorrectAnswer)
        {
            Dictionary<string, object> attributes = new Dictionary<string, object>
            {
                { "isCorrectAnswer", isCorrectAnswer }
            };

            var myType  = "comment";
            Dictionary<string, object> data = new Dictionary<string, object>
            {

                {"type", myType },
                {"attributes",  attributes},
                {"id", commentId }

            };


            Dictionary<string, object> parent = new Dictionary<string, object>
            {

                { "data", data }
            };

            return parent;


        }

        /// <summary>
        /// Like GenerateCreatePostParams but the type is a parameter and TEXT depends on the id.
        /// TEXT without an id (a new item) sends a null resource, while TEXT with an id sends an
        /// empty object. Example: editing a text comment with id "5" gives resource {} and data.id
        /// "5".
        /// </summary>
        public Dictionary<string, object> GeneratePostBodyParams(string contentType, string title, string postData, string postingType = "DEFAULT", string pollData = null, string type = "post", string id = null, bool isOriginalResource = false)
        {
            Dictionary<string, Object> resource;

            if (isOriginalResource || (contentType == "TEXT" && id == null))
            {
                resource = null;
            }
            else if (contentType == "TEXT" && id != null)
            {
                resource = new Dictionary<string, Object>();
            }
            else
            {

                resource = new Dictionary<string, Object>
                {
                    { "contentType", contentType },
                    { "data", postData }
                };
            }
            return GenerateCommonParams(resource, pollData, title, postingType, type, id);
        }




        /// <summary>
        /// Shared envelope for the post builders: state is always ACTIVE, pollData goes into
        /// otherData, and the title into text. Null values stay as dictionary entries, so how they
        /// appear in JSON depends on the caller's serializer settings.
        /// </summary>
        public Dictionary<string, object> GenerateCommonParams(Dictionary<string, object> resource, string pollData, string title, string postingType, string type, string postId = null)
        {
            Dictionary<string, object> attributes = new Dictionary<string, object>
            {
                { "otherData", pollData },
                { "state", "ACTIVE" },
                { "text", title},
                { "resource", resource },
                { "postingType", postingType }
            };

            var myType = type;

            Dictionary<string, object> data = new Dictionary<string, object>
            {

                {"type", myType },
                {"attributes",  attributes},
                { "id", postId }

            };


            Dictionary<string, object> parent = new Dictionary<string, object>
            {

                { "data", data }
            };

            return parent;
        }



        /// <summary>
        /// Same envelope with type reportAbuse, but data carries no id.
        /// </summary>
        public Dictionary<string, object> ReportAbuseBodyParams(string reason)
        {
            Dictionary<string, object> attributes = new Dictionary<string, object>
            {
                { "reason", reason},

            };

            var myType = "reportAbuse";
            Dictionary<string, object> data = new Dictionary<string, object>
            {

                {"type", myType },
                {"attributes",  attributes}

            };


            Dictionary<string, object> parent = new Dictionary<string, object>
            {

                { "data", data }
            };
            return parent;
        }


        /// <summary>
        /// Labels a set of modules. If every module has the first one's ModuleType, then Activity,
        /// Classroom or Virtual Classroom gives that type through GetTerminology, and any other
        /// type gives SelfPaced. Mixed types, or a null or empty list, give Blended. Example:
        /// [Classroom, Classroom] gives Classroom; [Classroom, Activity] gives Blended.
        /// </summary>
        public String CourseType(IList<LearningObjectResource> LOResources)
        {

            // Counts the modules whose type differs from the first one's; a count of zero means
            // all are alike. Null entries count as having a null type.
            if (LOResources?.Count > 0 && LOResources.Select(x => x?.ModuleType).Where(y => y != LOResources?[0]?.ModuleType).Count() == 0)
            {
                // If the first resource or its module type is null, it is labelled self-paced.
                var tlo = LOResources[0]?.ModuleType;

                if (tlo != "Activity" && tlo != "Classroom" && tlo != "Virtual Classroom")
                {
                    return Instance.GetTerminology(Strings.SelfPaced);
                }
                return Instance.GetTerminology(tlo);
            }

            return Instance.GetTerminology(Strings.Blended);
        }

        /// <summary>
        /// Reads the comma-joined record that SaveRecentSearches writes. No record gives an empty
        /// list; a stored "b,a" comes back as ["b","a"], newest first.
        /// </summary>
        public IList<string> GetRecentSearches()
        {
            Dictionary<string, string> data = DependencyService.Get<ISecuredDataProvider>().Retreive(PROVIDER_NAME, SEARCH_RESULTS);

			if(!data.ContainsKey("search_result")) 
            {
				return new List<string>();
			}

			string searches = data["search_result"];
			// Split on an empty stored value yields a single empty entry, which SaveRecentSearches
			// filters out when it rewrites the list.
			return searches.Split(',');
        }


        /// <summary>
        /// Static, so the sign-in flag is shared across the process.
        /// </summary>
        public bool GetHasSignedIn()
        {
            return hasSignedIn;
        }

        public void SetHasSignedIn(bool signedIn)
        {
            hasSignedIn = signedIn;
        }

        /// <summary>
        /// Stores the device language in slot 0; GetPreferredLanguage(int) never refreshes that
        /// slot, so it keeps this value until the next call here.
        /// </summary>
        public void SaveDeviceLanguage(String devicelang)
        {
            langPrefrences[0] = devicelang;
        }

        /// <summary>
        /// The language the app is shown in: the user's UI locale, else the account's, else the
        /// device language, else the current UI culture; empty when none is known.
        /// </summary>
        public String GetPreferredLanguage()
        {
            // Reading slot 1 refreshes slots 1 to 3, so the others are read as they now stand.
            var lang = GetPreferredLanguage(1);
            // Example: user UI locale empty, account locale "fr-FR", device language "de-DE" gives
            // "fr-FR". With all four slots empty or null the loop leaves lang empty.
            foreach (int slot in new[] { 3, 0, 2 })
            {
                if (string.IsNullOrEmpty(lang))
                {
                    lang = langPrefrences[slot];
                }
            }
            // A later slot can be null, so the ?? keeps the result a non-null string.
            return lang ?? "";
        }

        /// <summary>
        /// Every call refreshes slots 1 to 3 from the data store and the current UI culture, then
        /// returns the asked slot with null mapped to "". An index outside 0 to 3 gives "".
        /// globalVarsForTracking asks for slot 1, the user UI locale.
        /// </summary>
        public String GetPreferredLanguage(int lang)
        {
            langPrefrences[1] = DataStore.Instance.getUserUILocale();
            langPrefrences[2] = CultureInfo.CurrentUICulture.Name;
            langPrefrences[3] = DataStore.Instance.getAccountLocale();

            switch (lang)
            {
                case 0: return langPrefrences[0] != null ? langPrefrences[0] : "";
                case 1: return langPrefrences[1] != null ? langPrefrences[1] : "";
                case 2: return langPrefrences[2] != null ? langPrefrences[2] : "";
                case 3: return langPrefrences[3] !=null ? langPrefrences[3] : "";
                default: return "";
            }
        }

        public int GetDevEnv()
        {
            return 3;
        }

        private Boolean _isPlayerAlreadyLaunched = false;

        /// <summary>
        /// Set once account info has been read by CheckIfImmersiveAsync; ClearHomePageCache resets
        /// it so the next user's layout is read again.
        /// </summary>
        private bool immersiveAlreadyChecked = false;
        public bool GotRecoDataInBackgroundOnce_homeScreen = false;

        public ReactiveList<MastheadAnnouncementData> mastheadData = new ReactiveList<MastheadAnnouncementData>();
        public ReactiveList<UserCalendar> calendarData = new ReactiveList<UserCalendar>();
        public ReactiveList<Catalog> catalogData = new ReactiveList<Catalog>();
        /// <summary>
        /// Each has-flag below is set by its matching Set method, often before the background save
        /// ends, and cleared by ClearHomePageCache.
        /// </summary>
        public bool hasMastHeadData = false;
        public bool hasCalendarData = false;

        public ReactiveList<Post> socialPostData = new ReactiveList<Post>();
        public ReactiveList<Leaderboard> leaderboardData = new ReactiveList<Leaderboard>();
        public ReactiveList<Leaderboard> userRankEntry = new ReactiveList<Leaderboard>();
        public bool hasSocialPostData = false;
        public bool hasLeaderboardData = false;
        public bool hasUserRankEntry = false;

        public ReactiveList<Recommendation> recoPeerData = new ReactiveList<Recommendation>();

        public PaginatedObject<Recommendation> paginatedRecoPeerData = new PaginatedObject<Recommendation>();
        public PaginatedObject<Recommendation> paginatedRecoAdminData = new PaginatedObject<Recommendation>();
        public PaginatedObject<Recommendation> paginatedRecoSkillData = new PaginatedObject<Recommendation>();
        public PaginatedObject<LearningObject> paginatedMyLearningData = new PaginatedObject<LearningObject>();

        /// <summary>
        /// Held for the home page; the has-flags beside it are cleared by ClearHomePageCache.
        /// </summary>
        public UserInfo homePageUserInfo = null;
        public bool hasUserInfoData = false;

        public bool hasRecoSkill = false;
        public bool hasRecoPeer = false;
        public bool hasRecoAdmin = false;

        public bool hasMyLearning = false;
        public bool hasCatalogList = false;
        public bool hasUserInfo = false;

        /// <summary>
        /// Theme name read from the account's ThemeData the first time a tile colour is needed with
        /// an account set, then reused on later calls.
        /// </summary>
        private string currentTheme;

        /// <summary>
        /// Set through SetHamburgerMenuOpened; while it is true,
        /// GetUnreadAnnouncementsOnHomeScreenAppear shows neither the page nor the dialog.
        /// </summary>
        private bool hamburgerMenuOpened = false;

        /// <summary>
        /// Unread count last set by setUnreadAnnouncementCount; AnnouncementMenuString shows it in
        /// the menu label.
        /// </summary>
        private int _unreadAnnouncementCount = 0;

        /// <summary>
        /// Runs on a pool thread without returning a task. It asks the server for the share
        /// location of an LO resource and opens it on the main thread only when the location
        /// contains the expected host. Any failure, including a non-success status thrown by
        /// EnsureSuccessStatusCode, is swallowed, so the caller sees nothing happen.
        /// </summary>
        public void handleLinkedInContent(string loid, string loresid, string resid)
        {
            Task.Run(async () =>
            {
                try
                {
                    var apiService = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();
                    var jsonService = Locator.Current.GetService<IJsonApiConverter>();
                    var platfromServices = DependencyService.Get<IPlatformServices>();

                    var apiResult = await apiService.UserInitiated.GetLinkedInInfo(loid, loresid, resid, Authorize.Instance.getAuthForHeader());
                    apiResult.EnsureSuccessStatusCode();

                    // Blocking on .Result is done inside Task.Run, so it holds a pool thread
                    // rather than the UI thread.
                    var result = JsonConvert.DeserializeObject<LinkedInInfo>(apiResult.Content.ReadAsStringAsync().Result);

                    string url = result.Location;

                    // Other locations are dropped without opening anything.
                    if (url.Contains("linkedin.com"))
                    {
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                        {
                            platfromServices.OpenUrl(url);
                        });
                    }
                }

                catch (Exception )
                {
                }
            });
        }


        public bool IsHomeTabCurrentTab = true;


        /// <summary>
        /// Tiles with an image get Transparent. Otherwise a fixed index comes from the id's number:
        /// "lotype:" is removed and the rest parsed, then taken modulo 12. Example: lotype
        /// "course", loid "course:12345" gives 12345 % 12 = 9, the tenth colour of the theme. The
        /// same id always gets the same colour.
        /// </summary>
        public Color GetTileColor(string imageurl, string lotype, string loid)
        {
            if (imageurl != null) {
				return Color.Transparent;
			}

			var subStr = lotype + ":";
			var indexOfSubStr = loid.IndexOf(subStr, StringComparison.CurrentCulture);
			if (indexOfSubStr < 0)
			{
				// No "lotype:" part: the whole id is parsed. TryParse sets 0 when parsing fails,
				// so such ids get the first colour.
				Int32.TryParse(loid, out indexOfSubStr);
			}
			else
			{
				Int32.TryParse(loid.Remove(indexOfSubStr, subStr.Length), out indexOfSubStr);
			}

			// Keeps the index inside the 12-entry theme lists.
			indexOfSubStr = indexOfSubStr % 12;

			try
			{
				if (_accountInfo != null)
				{
                    // The theme name is parsed once and kept in currentTheme. A theme name missing
                    // from ThemeTileColors, or bad ThemeData, throws inside the try, and the
                    // default palette is used.
                    if(currentTheme == null){
                        var currentThemeJsonData = JObject.Parse(_accountInfo.ThemeData);
                        currentTheme = (currentThemeJsonData["name"]).ToString();

                    }
					return ThemeTileColors[currentTheme][indexOfSubStr];
				}
			}
			catch (Exception)
			{
			}
			// Used when no account is set or the themed lookup failed.
			return PrimeDefault_colors[indexOfSubStr];
		}

        /// <summary>
        /// Same theme lookup as GetTileColor, but the index is random, so the same item can get a
        /// different colour on each call. Tiles with an image still get Transparent.
        /// </summary>
        public Color GetRandomTileColor(string imageurl, string name, string loid)
        {
            if (imageurl != null)
            {
                return Color.Transparent;
            }

            // Random.Next() never returns a negative number, so the remainder stays in 0 to 11.
            var rnd = new Random();
            var randomNum = rnd.Next()% 12;

            try
            {
                if (_accountInfo != null)
                {
                    if(currentTheme == null){
                        var currentThemeJsonData = JObject.Parse(_accountInfo.ThemeData);
                        currentTheme = (currentThemeJsonData["name"]).ToString();
                    }

                    return ThemeTileColors[currentTheme][randomNum];
                }
            }
            catch (Exception)
            {
            }
            return PrimeDefault_colors[randomNum];
        }

        /// <summary>
        /// Returns null when nothing is cached under the key.
        /// </summary>
        public IViewFor GetCachedPages(string key)
        {
            if (CachedPages.ContainsKey(key))
            {
                return CachedPages[key];
            }
            return null;
        }

        /// <summary>
        /// Adds or replaces the view stored under the key.
        /// </summary>
        public void SetCachedPages(string key, IViewFor view)
        {
            CachedPages[key] = view;
        }

        /// <summary>
        /// Get-or-create: a missing key gets a new V from its parameterless constructor, which is
        /// stored and returned, so callers get an empty object rather than null for a missing key.
        /// V must have a public parameterless constructor. BadgeModel keys get "_badgeModel"
        /// appended, so a badge model and another type can share a base key.
        /// </summary>
        public V GetObjectFromStore<V>(string key)
        {
            {
                if (typeof(V).Equals(typeof(BadgeModel)))
                {
                    key += "_badgeModel";
                }
                try
                {
                    // If another thread adds the key between the check and TryAdd, TryAdd does
                    // nothing and the read below returns the other thread's object.
                    if (!objectStore.ContainsKey(key))
                    {
                        objectStore.TryAdd(key, (V)Activator.CreateInstance(typeof(V)));
                    }

                    return (V)objectStore[key];
                }
                catch (InvalidCastException)
                {
                    // The stored value is not a V: a fresh, unstored V is returned, and the stored
                    // value is left as it was.
                    return (V)Activator.CreateInstance(typeof(V));
                }
            }
        }

        /// <summary>
        /// Adds or replaces the value. No "_badgeModel" suffix is applied here, so a BadgeModel
        /// stored under key k is found by GetObjectFromStore&lt;BadgeModel&gt; only if it was
        /// stored under k + "_badgeModel".
        /// </summary>
        public void SetObjectInStore(string key, object obj)
        {
            {
                if (!objectStore.ContainsKey(key))
                {
                    objectStore.TryAdd(key, obj);
                }
                else
                {
                    objectStore[key] = obj;
                }
            }
        }

        /// <summary>
        /// Removes the key if present; a missing key is ignored.
        /// </summary>
        public void RemoveKeyFromStore(string key)
        {
            lock (objectStore)
            {
                if (objectStore.ContainsKey(key))
                {
                    object removedObject;
                    objectStore.TryRemove(key, out removedObject);
                }
            }
        }

        /// <summary>
        /// Same get-or-create rule as GetObjectFromStore, under a lock on the dictionary. Unlike
        /// that method it has no cast fallback: a stored object of another type makes the cast
        /// throw InvalidCastException to the caller.
        /// </summary>
        public V GetTempObjectFromStore<V>(string key)
        {
            if (typeof(V).Equals(typeof(BadgeModel)))
            {
                key += "_badgeModel";
            }

            lock (tempObjectStore)
            {
                if (!tempObjectStore.ContainsKey(key))
                {
                    tempObjectStore.Add(key, (V)Activator.CreateInstance(typeof(V)));
                }

                // The value returned may have been stored by SetTempObjectInStore under a
                // different V; only the cast here checks the type.
                return (V)tempObjectStore[key];
            }
        }

        /// <summary>
        /// V is needed only to decide the BadgeModel suffix; obj is stored untyped.
        /// </summary>
        public void SetTempObjectInStore<V>(string key, object obj)
        {
            if (typeof(V).Equals(typeof(BadgeModel)))
            {
                key += "_badgeModel";
            }

            lock (tempObjectStore)
            {
                if (!tempObjectStore.ContainsKey(key))
                {
                    tempObjectStore.Add(key, obj);
                }
                else
                {
                    tempObjectStore[key] = obj;
                }
            }
        }

        /// <summary>
        /// Returns null when no source is stored under the key.
        /// </summary>
        public CancellationTokenSource GetTokenFromSource(string key)
        {
            lock (tokenStore)
            {

                if (tokenStore.ContainsKey(key))
                {
                    return (CancellationTokenSource)tokenStore[key];
                }

                return null;
            }
        }

        /// <summary>
        /// Replaces any source already stored under the key without cancelling it, so a caller that
        /// needs the old one stopped must cancel it first.
        /// </summary>
        public void SetTokenInStore(string key, CancellationTokenSource tokenSource)
        {
            lock (tokenStore)
            {
                if (!tokenStore.ContainsKey(key))
                {
                    tokenStore.Add(key, tokenSource);
                }
                else
                {
                    tokenStore[key] = tokenSource;
                }
            }
        }

        /// <summary>
        /// Removes the key if present; the source itself is not cancelled.
        /// </summary>
        public void RemoveKeyFromTokenStore(string key)
        {
            lock (tokenStore)
            {

                if (tokenStore.ContainsKey(key))
                {
                    tokenStore.Remove(key);
                }
            }
        }

        /// <summary>
        /// Uses the same "_badgeModel" suffix rule as the other temp-store methods, so remove with
        /// the V that was used to store.
        /// </summary>
        public void RemoveKeyFromTempStore<V>(string key)
        {
            if (typeof(V).Equals(typeof(BadgeModel)))
            {
                key += "_badgeModel";
            }

            lock (tempObjectStore)
            {

                if (tempObjectStore.ContainsKey(key))
                {
                    tempObjectStore.Remove(key);
                }
            }
        }

        /// <summary>
        /// Empties objectStore, tempObjectStore and both terminology maps; cached pages and tokens
        /// stay. After this, GetObjectFromStore hands out new empty objects, and GetTerminology
        /// formats raw entity names until PopulateTerminologies runs again.
        /// </summary>
        public void InvalidateStore()
        {
            objectStore.Clear();
            lock (tempObjectStore)
            {
                tempObjectStore.Clear();
            }
            singularNames.Clear();
            pluralNames.Clear();
        }


        /// <summary>
        /// Key for an LO in objectStore. shouldUpdateOfflineData, handleModuleReset and the update
        /// methods read LOs under this form, so stores must use it too.
        /// </summary>
        public string CreateKey(string id)
        {
            return id + "_" + "learningObject";
        }

        /// <summary>
        /// General form: id and type joined by "_", e.g. ("42", "badge") gives "42_badge".
        /// </summary>
        public string CreateKey(string id, string type)
        {
            return id + "_" + type;
        }

        /// <summary>
        /// Not enrolled: Enroll when the instance at loIindex exists, is not Retired, and is either
        /// a certification or has a completion deadline today or later; otherwise RegisterInterest.
        /// Any parse or index failure gives Enroll. Enrolled: the enrolment state picks Start,
        /// Continue, Waitlisted, PendingApproval, or Revisit for any other state.
        /// </summary>
        public string GetContentButtonState(LearningObject LearningObjectInfo,int loIindex)
        {
            String ButtonTitle = "";
            if (LearningObjectInfo.EnrolledLO == null)
            {
                try
                {
                    // The deadline is parsed as MM/dd/yyyy HH:mm:ss with Unspecified kind, which
                    // ToLocalTime treats as UTC. A deadline falling at midnight today compares
                    // equal to DateTime.Today and still counts as open. A null instance list makes
                    // the condition false and gives RegisterInterest.
                    ButtonTitle = LearningObjectInfo.LearningObjInstance != null && LearningObjectInfo.LearningObjInstance[loIindex].State != "Retired" && (LearningObjectInfo.LoType == LearningObjectType.certification || DateTime.Compare(DateTime.ParseExact(LearningObjectInfo.LearningObjInstance[loIindex].CompletionDeadline, "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture).ToLocalTime(), DateTime.Today) >= 0) ? Strings.EnrollButton : Strings.RegisterInterestButton;
                }
                catch (Exception)
                {
                    ButtonTitle = Strings.EnrollButton;
                }
            }
            else
            {
                // Example: state "STARTED" gives Continue; "COMPLETED", or any state not listed,
                // gives Revisit.
                ButtonTitle = (LearningObjectInfo.EnrolledLO.State == "ENROLLED") ? Strings.StartButton : (LearningObjectInfo.EnrolledLO.State == "STARTED") ? Strings.ContinueButton : (LearningObjectInfo.EnrolledLO.State == "WAITING") ? Strings.WaitlistedButton : (LearningObjectInfo.EnrolledLO.State == "PENDING_APPROVAL") ? Strings.PendingApprovalButton : Strings.RevisitButton;
            }

            return ButtonTitle;
        }
        /// <summary>
        /// Requires an enrolment: a null EnrolledLO throws.
        /// </summary>
        public string GetLearningObjectState(LearningObject LearningObjectInfo)
        {
            return LearningObjectInfo.EnrolledLO.State;
        }

        public void SaveRecentSearches(String newSearchString)
        {
            // Newest first, each text once, at most five, in the same comma-separated record that
            // GetRecentSearches reads.
            var text = newSearchString?.Trim();
            if (String.IsNullOrEmpty(text))
            {
                return;
            }
            // Example: stored "b,a" and new text "a" gives "a,b": the old "a" is removed before
            // the new one is put first. Take(5) drops the oldest beyond five.
            var searches = GetRecentSearches().Where(s => s != text && s.Length > 0).Prepend(text).Take(5);
            DependencyService.Get<ISecuredDataProvider>().Store(SEARCH_RESULTS, PROVIDER_NAME, new Dictionary<string, string> { { "search_result", String.Join(",", searches) } });
        }

        /// <summary>
        /// Resets every deepLinkResult field before reading the URL, so nothing from an earlier
        /// link is carried over. The URL is read only by substring tests, not parsed, so any
        /// occurrence anywhere in it counts. Null or empty input returns without changing the
        /// stored result or the flags.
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
            // First match wins, in this order. certificationId is tested before certification
            // because the shorter name is a prefix of it. Example: a URL containing both "course"
            // and "learningProgram" gets "course".
            deepLinkResult.loType = url.Contains("jobAid") ? "jobAid" : url.Contains("course") ? "course" 
                : url.Contains("learningProgram") ? "learningProgram" : url.Contains("certificationId") ? "certificationId" :
                url.Contains("certification") ? "certification" : "unknown";
            // Only one page flag is set: the first show...=true that the URL contains.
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
            // Links into the admin, author, manager, instructor or integration admin areas are
            // treated as non-learner links.
            if(url.Contains("/app/admin") || url.Contains("/app/author") || url.Contains("/app/manager") 
                || url.Contains("/app/instructor") || url.Contains("/app/integrationadmin"))
            {
                deepLinkResult.isNonLearner = true;
            }

            // For userId, accountId and the LO type, skips the name plus one separator character
            // and collects the digits after it. Example: ".../userId/123/accountId=45/course/678"
            // gives userId "123", accountId "45" and loId "678". Only the first occurrence counts,
            // and a non-digit right after the separator gives an empty id.
            int i = 0;
            string searchStr1 = "userId";
            string searchStr2 = "accountId";

            if (url.Contains(searchStr1))
            {
                int startIndex = url.IndexOf(searchStr1);
                // Makes sure at least one character follows the name, so the Substring below stays
                // in range; exactly one character leaves rest empty and no digits are read.
                if (startIndex + searchStr1.Length < url.Length)
                {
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
            // Marks the link as pending: FollowDeepLinkAfterSignIn checks this flag, and
            // NavigateToDeepLink clears it.
            isAppOpenedFromDeepLink = true;
            deepLinkUrl = url;
            
        }

        /// <summary>
        /// async void, so the caller cannot await it and exceptions after the first await do not
        /// reach the caller. Branches, in order: non-learner link, page flags, a user or account
        /// that differs from the signed-in one, an LO link, and finally a subdomain check for other
        /// signed-in links. Unless a mismatch alert returned true it then waits 5 seconds and
        /// checks announcements, except in the non-learner branch, which does that itself.
        /// </summary>
        public async void NavigateToDeepLink(String url = "")
        {
            // isAppLaunchedFromDeepLink is set so that FollowDeepLinkAfterSignIn does not start
            // its own announcement check while this one is in progress.
            isAppOpenedFromDeepLink = false;
            isAppLaunchedFromDeepLink = true;
            bool delayFlag = false;
            bool nonLearnerFlag = false;
            var platfromServices = DependencyService.Get<IPlatformServices>();
            // On iOS an alert is shown and announcements are checked. Elsewhere the user is asked;
            // when the alert returns false, deep links are turned off and the URL is handed to
            // OpenUrl, and when it returns true, announcements are checked instead.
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
                    // An empty or null url in this branch shows nothing.
                    Task.Run(() =>
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            if (url != null && !url.Equals(""))
                            {
                                var res = await platformServices.ShowAlertWithReturnStatus(Strings.NonLearnerDeepLinkTitle, Strings.NonLearnerDeepLinkMessage, Strings.Continue, Strings.GoBack);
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
                // Each page flag invokes the matching AppViewModel button command from a pool
                // thread.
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
                // The ids in the link are compared as strings with the signed-in user and account;
                // any difference shows the mismatch alert instead of opening content.
                delayFlag = await platformServices.ShowAlert(Strings.NoInternetConnection, Strings.LoggedInSessionMismatch, Strings.Ok, "");
            }
            else if(!String.IsNullOrEmpty(deepLinkResult.accountId) && !String.IsNullOrEmpty(deepLinkResult.loId))
            {
                string loId = null;
                // certificationId links become "certification:<id>"; other types give
                // "<type>:<id>", the id format NavigateToPage expects.
                if (deepLinkResult.loType.Equals("certificationId"))
                {
                    loId = "certification:" + deepLinkResult.loId;
                }
                else
                {
                    loId = deepLinkResult.loType + ":" + deepLinkResult.loId;
                }
                // Passes isDeepLink true, so a failed lookup there shows a does-not-exist alert.
                Instance.NavigateToPage(loId, null, false, false, true);
            }
            else if(Authorize.Instance.isAuthorized())
            {
                string restOfString = "";
                int index = -1;
                // Takes the part after "<host>/". When it holds no further "/", it is treated as a
                // subdomain and compared with the account's SubDomain. Example: "<host>/acme"
                // gives "acme"; "<host>/acme/x" contains a "/" and is not checked.
                if(deepLinkUrl.Length > (Paths.BLServerHostName + "/").Length)
                {
                    restOfString = deepLinkUrl.Substring((Paths.BLServerHostName + "/").Length);
                    index = restOfString.IndexOf('/');
                }
                if (index == -1)
                {
                    AccountInfo ai = _accountInfo;
                    // On iOS only, an account that is not in memory is read from the offline
                    // store, then from the server; if both fail, ai stays null and the check is
                    // skipped.
                    if (Device.OS == TargetPlatform.iOS && ai == null)
                    {
                        ai = await DataStore.Instance.FetchFromOfflineStore<AccountInfo>("accountInfo", false);
                        if (ai == null)
                        {
                            try
                            {
                                ai = await DataStore.Instance.GetObjectAndUpdate<AccountInfo>("accountInfo", FetchFunctions.GetAccountInfo, true);
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                    // The comparison is exact and case-sensitive.
                    if (ai != null && !ai.SubDomain.Equals(restOfString))
                    {
                        delayFlag = await platformServices.ShowAlert(Strings.NoInternetConnection, Strings.LoggedInSessionMismatch, 
                            Strings.Ok, "");
                    }
                }
            }
            // Consumed here, so a later call does not act on the same link.
            deepLinkUrl = "";
            // Waits only when no alert returned true, giving navigation time to settle before
            // announcements are checked.
            if (!delayFlag)
            {
                await Task.Delay(5000);
            }
            // The non-learner branch has already scheduled its own check or hands the user to
            // OpenUrl, so it does not get a second check here.
            if(!nonLearnerFlag)
            {
                openUnreadAnnouncements();
            }
        }

        /// <summary>
        /// Runs on a pool thread without being awaited, and passes true so the user is asked before
        /// the page opens.
        /// </summary>
        public void openUnreadAnnouncements()
        {
            Task.Run(async () => {
                await Instance.CheckForUnreadAnnouncements(true);
            });
        }
        /// <summary>
        /// Replaces the whole main page, not just a pushed page, so the earlier navigation stack is
        /// dropped. It then broadcasts NavigateToHomePostMemoryWarning.
        /// </summary>
        public void NavigateToHomePage()
        {
            Device.BeginInvokeOnMainThread(async () => {
                // Awaits the check on the main thread without blocking it; the result is cached
                // once account info has been read.
                if (await CheckIfImmersiveAsync())
                {
                    Application.Current.MainPage = new BrandingNavigationPage(new HomeScreenImmersive(true));
                }
                else
                {
                    Application.Current.MainPage = new BrandingNavigationPage(new HomeScreen(true));
                }

                // Sent on the main thread after MainPage is set, so listeners see the new home
                // page.
                MessagingCenter.Send<string>("", "NavigateToHomePostMemoryWarning");
            });
        }

        /// <summary>
        /// The answer is cached: once account info has been read, later calls return IsImmersive at
        /// once until ClearHomePageCache clears the flag. With no account in memory and a network
        /// connection, the account is refreshed from the server and read again. Offline with no
        /// account, it returns the last IsImmersive (false at start) and tries again next time.
        /// </summary>
        public async Task<bool> CheckIfImmersiveAsync()
        {
            String readorder = "";
            // The social-learning switch is set from the same account, so both settings are read
            // together.
            if (!immersiveAlreadyChecked)
            {

                var ai = DataStore.Instance.getAccountInfoIfExistsSync();
                readorder += "checked for a/c info. ";
                if (ai != null)
                {
                    IsImmersive = ai.LearnerLayout?.Contains("IMMERSIVE") ?? false; 
                    Instance.setIsSocialEnabled(ai.EnableSocialLearning);
                    readorder += ".. ai was not null, for info";
                    immersiveAlreadyChecked = true;
                }
                else if (platformServices?.CheckNetworkConnection() ?? false)
                {
                    // Waits for the refresh before reading the account again.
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
        /// Start only when exactly one instance is Active, that instance is not flexible, and
        /// IsMqaEnabled is false; otherwise Explore. Example: states [Retired, Active] with
        /// IsFlexible false and IsMqaEnabled false give Start; [Active, Active] give Explore.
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

                    // Stops as soon as a second Active instance is found, since a second one
                    // already rules out Start.
                    if(activeCount > 1)
                    {
                        isSingleInstance = false;
                        break;
                    }
                }
            }

            // No Active instance also counts as not single, so it gives Explore.
            if(activeCount == 0)
            {
                isSingleInstance = false;
            }

            // lastActive is the index of the single Active instance found above. A null instance
            // list makes IsFlexible default to true, which also gives Explore.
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

        /// <summary>
        /// Opens the right page for an LO. Without lo given, the LO is loaded (see below), and a
        /// failed server lookup returns early. Routing then follows enrolment state, number of
        /// instances and LO type. isPreReq makes courses push a new page instead of reusing a
        /// cached one. isDeepLink only decides whether a failed lookup shows an alert.
        /// </summary>
        public async Task NavigateToPage(string loid, LearningObject lo = null, bool isPartOfLO = false, bool isPreReq = false, bool isDeepLink = false)
        {
            LearningObject loResult;
            var _navService = Splat.Locator.Current.GetService<INavigationService>();
            // No LO given: offline with a downloaded copy it is built from local data through
            // FetchLO; otherwise a minimal copy is fetched from the server.
            if (lo == null)
            {
                IPlatformServices platformServices = DependencyService.Get<IPlatformServices>();
                bool? Offline = !platformServices.CheckNetworkConnection();
                // Any non-zero count stored under "<loid>_downloaded" means an offline copy
                // exists.
                bool isLoDownloaded = await DataStore.Instance.GetDownloadCount(loid + "_downloaded") == 0 ? false : true;
                if (Offline.Value && isLoDownloaded)
                {
                    LearningObject FetchedLO = await FetchLO(loid);
                    loResult = FetchedLO;
                }
                else
                {
                    IPrimeApiService<IAuthPrimeApi> primeApiService = Splat.Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();
                    IJsonApiConverter convertService = Splat.Locator.Current.GetService<IJsonApiConverter>();

                    HttpResponseMessage getMinimalLOMessage = null;
                    try
                    {
                        getMinimalLOMessage = await primeApiService.UserInitiated.GetMinimalLearningObject(loid, Authorize.Instance.getAuthForHeader());
                        getMinimalLOMessage.EnsureSuccessStatusCode();
                        LearningObject Fetchedlo = await convertService.Convert<LearningObject>(getMinimalLOMessage);
                        loResult = Fetchedlo;
                    }
                    catch(Exception)
                    {
                        // On failure: a does-not-exist alert for deep links; for an HTTP 400 when
                        // the account hides retired trainings, the user is sent to the catalog. In
                        // every failure case the method returns without navigating.
                        if (isDeepLink)
                        {
                            this.platformServices.ShowAlert(Strings.NoInternetConnection, Strings.LONotExist, Strings.Ok, "");
                        }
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
            // Enhanced learning programs are not opened; an alert says so.
            if (loResult != null && loResult.IsEnhancedLP)
            {
                await DependencyService.Get<IPlatformServices>().ShowAlert(Strings.Alert, Strings.EnhancedLPNotSupported, Strings.Ok, "");
            }
            else if (loResult.EnrolledLO != null)
            {
                // Index of the enrolled instance in the LO's instance list: IndexOf on the first
                // match, -1 when nothing matches (FirstOrDefault gives null), 0 when the list is
                // null.
                int instancenum = loResult.LearningObjInstance?.IndexOf(loResult.LearningObjInstance.Where(y => y.Id == loResult.EnrolledLO?.
                    EnrolledLOInstance?.Id).FirstOrDefault()) ?? 0;
                if (loResult.LoType == LearningObjectType.course)
                {
                    // A prerequisite pushes a fresh course page; otherwise the cached course page
                    // is reused with the instance index and isPartOfLO.
                    if (isPreReq)
                    {
                        _navService.PushAsync(new CoursePageViewModel(loResult.Id, instancenum, isPartOfLO));
                    }
                    else
                    {
                        _navService.PushCachedPageAsync(typeof(CoursePageViewModel), loResult.Id, instancenum, isPartOfLO);
                    }

                }
                else if (loResult.LoType == LearningObjectType.jobAid)
                {
                    // An enrolled job aid opens its first resource of the first instance in the
                    // web view.
                    _navService.PushAsync(new WebViewPageViewModel(loResult.Id, loResult.LearningObjInstance[0].LOResources[0].Id, true));
                }
                else
                {
                    _navService.PushCachedPageAsync(typeof(LearningObjectOverviewViewModel), loResult.Id, instancenum, false);
                }

            }
            else if (loResult.LearningObjInstance != null && loResult.LearningObjInstance.Count > 1 && loResult.LoType != LearningObjectType.jobAid)
            {
                // Not enrolled and several instances (not a job aid): the user chooses an instance
                // first.
                _navService.PushAsync(new CourseInstanceViewModel(loResult.Id));

            }
            else if (loResult.LoType == LearningObjectType.jobAid)
            {
                // A job aid that is not enrolled is enrolled into its first instance, and the
                // request is awaited before the web view opens.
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
        /// Page key from the list size: prefix plus count / 10. Example: 25 items give prefix +
        /// "2"; 0 to 9 items give prefix + "0".
        /// </summary>
        public string getKey(IList<LearningObject> listSource, string prefix)
        {
            int count = listSource.Count();
            return prefix + (count / 10).ToString();
        }

        /// <summary>
        /// Saves the origin for closePlayer and reports a PlayerLaunched state with it.
        /// </summary>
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
        /// Returns true (update) by default. It gives false only for a known, enrolled LO whose
        /// module has multiple attempts and either ends an attempt on player close or has an
        /// attempt duration above 0. Empty ids or an LO with no enrolment return true.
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
            // SingleOrDefault throws if two modules share the id; none found gives null and the
            // default true.
            LearningObjectResource Module = lo.EnrolledLO.EnrolledLOInstance.LOResources.SingleOrDefault(y => y.Id.Equals(loResourceId));
            if((Module != null) && Module.MultipleAttemptEnabled)
            {
                if(Module.MultipleAttempt.AttemptEndCriteria.Equals("PLAYER_CLOSE") || (Module.MultipleAttempt.AttemptDuration > 0))
                {
                    shouldUpdate = false;
                }
            }
            return shouldUpdate;
        }

        /// <summary>
        /// Builds the player-state URL for this user, LO and module with BuildUri, then asks the
        /// data store to clear the state saved under it. Example: loId "course:1" gives
        /// "&lt;host&gt;/primeapi/v2/users/&lt;user&gt;/playerState?loId=course:1&amp;loResourceId=&lt;module&gt;".
        /// </summary>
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
        /// Answers the player with JSON holding canReset, canLaunch, attemptsRemaining and
        /// statusCode. The LO must be in objectStore under CreateKey(loID). statusCode is 1 when a
        /// successful completion stops further attempts, 2 when attempts are used up, 3 when the
        /// wait between attempts has not passed, and 0 otherwise.
        /// </summary>
        public async Task<string> handleModuleReset(string loID, string loResourceId, bool i_qp_reset, long i_qp_started_time, bool close)
        {
            string key = CreateKey(loID);
            LearningObject lo = GetObjectFromStore<LearningObject>(key);
            // Sent for an unknown or unenrolled LO and for single-attempt modules: no reset,
            // launch allowed, attempts reported as -1.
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
            if (!Module.MultipleAttemptEnabled) {
                return failureString;
            }
            else { //if module is multi attempt
                // Opening (not closing) with either a reset asked for or attempts ending on player
                // close: the saved player state is cleared first, so the new attempt starts clean.
                if (!close && (i_qp_reset || Module.MultipleAttempt.AttemptEndCriteria.Equals("PLAYER_CLOSE")))
                {
                    await clearLOStateOnReset(loID, loResourceId);
                }
                   
            }

            if (Module.MultipleAttemptEnabled)
             {
                // Same as i_qp_reset || criterion == PLAYER_CLOSE; other criteria without a reset
                // keep canReset false and canLaunch true.
                if (i_qp_reset || (!i_qp_reset && Module.MultipleAttempt.AttemptEndCriteria.Equals("PLAYER_CLOSE")))
                {
                    // No attempt info yet means no attempt has ended, so reset and launch are both
                    // allowed.
                    if (Module.LearnerAttemptInfo == null)
                    {
                        canReset = true;
                        canLaunch = true;
                    }
                    else
                    {
                        // Attempts remain when they are unlimited or fewer than the maximum have
                        // finished.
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
                                var endtimeInSecs = (Module.LearnerAttemptInfo.LastAttemptEndTime.
                                    Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)));
                                long seconds = (long)endtimeInSecs.TotalSeconds;
                                // Both sides are seconds since 1970: the start must be at least
                                // TimeBetweenAttempts minutes after the last end. Example: last
                                // end at 1000 s and 5 minutes between attempts means a start at
                                // 1300 s or later; a start at 1200 s gives status 3 and blocks
                                // both.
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
                            // Attempts used up: launching is still allowed when the current
                            // attempt number is already past the maximum; otherwise status 2
                            // blocks both.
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
            // On open, a blocked module whose current attempt number is past the maximum may still
            // launch.
            if(!close && (!canReset && !canLaunch && Module.LearnerAttemptInfo.CurrentAttemptNumber > Module.MultipleAttempt.MaxAttemptCount))
            {
                canLaunch = true;
            }
            // Records the attempt locally when a reset was allowed or the player is closing; | on
            // two bools gives the same result as ||.
            if (canReset | close)
            {
                updateModuleInfo(loID, loResourceId, close, i_qp_reset, canLaunch);
            }
            // -1 stands for unlimited attempts; otherwise maximum minus finished. Example: maximum
            // 3 with 1 finished gives 2; no attempt info counts as 0 finished.
            attemptsRemaining = Module.MultipleAttempt.InfiniteAttempts ? -1 : Module.MultipleAttempt.MaxAttemptCount -
                (Module.LearnerAttemptInfo?.AttemptsFinishedCount ?? 0);

            // Built by hand; every value is a bool or an int, so nothing needs escaping.
            return "{\"canReset\":" + (canReset ? "true" : "false") + ",\"canLaunch\":" + (canLaunch ? "true" : "false") +
                ",\"attemptsRemaining\":" + attemptsRemaining.ToString() + ",\"statusCode\":" + (statusCode).ToString() + "}";
        }

        /// <summary>
        /// For a multi-attempt module, stamps DateCompleted on the grade at the module's position
        /// and saves the LO on a pool thread. Grades are matched to modules by list position, so
        /// LOResourceGrades must be in the same order as LOResources.
        /// </summary>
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
                // Position of the module in the list; it equals Count when the id is not found,
                // which returns below.
                int index = enrolledInstance.LOResources.TakeWhile(y => !y.Id.Equals(loResourceId)).Count();
                if(index == (enrolledInstance.LOResources.Count))
                {
                    return;
                }
                // Changes the object held in objectStore, so readers of the store see the date
                // before the background save finishes.
                lo.EnrolledLO.LOResourceGrades[index].DateCompleted = moduletime;

                Task.Run(async () => {
                    await DataStore.Instance.SaveLOObject(lo);
                });
            }
        }

        /// <summary>
        /// Same as updateModuleCompletion, but records DateSuccess and sets HasPassed.
        /// </summary>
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
                lo.EnrolledLO.LOResourceGrades[index].DateSuccess = moduletime;
                lo.EnrolledLO.LOResourceGrades[index].HasPassed = true;
                Task.Run(async () => {
                    await DataStore.Instance.SaveLOObject(lo);
                });
            }
        }

        /// <summary>
        /// Patches the cached raw server response for the LO so the player sees the new attempt
        /// counts. It finds the "included" item whose id is the module id, replaces its
        /// attributes.learnerAttemptInfo with the counts and last end time, then saves and flushes
        /// the player data. A module id not found returns without saving.
        /// </summary>
        private async Task UpdateLOINFOAsync(string loId, string loResourceId, LearningObjectResource lor)
        {
            var usrId = Authorize.Instance.getUserID();
            string hostname = Paths.getBLServerHostName();
            string url = "/primeapi/v2/learningObjects/{loId}?include=enrollment.loResourceGrades,enrollment.loInstance.loResources.resources";
            string urlToSave = hostname + BuildUri(url, new Dictionary<string, string>()
                        {{ "loId", loId }});
            // .Result blocks until the stored course data is read; the entry under the built URL
            // must exist, or the indexer throws.
            Dictionary<string, string> store = DataStore.Instance.GetCourseData(loId).Result;
            var resp = store[urlToSave];
            var respObject = JObject.Parse(resp);
            string targetLOResId = loResourceId;
            int foundindex = -1;
            int index = 0;
            // Linear search through "included"; the first item with a matching id is patched.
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
            JObject contentObj = JObject.Parse("{attemptsFinishedCount: " + lor.LearnerAttemptInfo.AttemptsFinishedCount.ToString() + ", currentAttemptNumber: " +
                lor.LearnerAttemptInfo.CurrentAttemptNumber.ToString() + ", lastAttemptEndedTime: \"" + dateString + "\"}");
            // Only learnerAttemptInfo is replaced; the item's other attributes stay as the server
            // sent them.
            respObject["included"][foundindex]["attributes"]["learnerAttemptInfo"] = contentObj;

            var changedLOINFO = JsonConvert.SerializeObject(respObject);
            store[urlToSave] = changedLOINFO;
            // Saved before flush, so the changed text reaches the store before the flush call.
            await DataStore.Instance.SaveLODataForPlayer(loId, store);
            await DataStore.Instance.flush();
        }

    /// <summary>
    /// Keeps local attempt counters in step with the player. The LO must be in objectStore with an
    /// enrolment and an instance whose id occurs inside loResourceId. Both the enrolled module
    /// (loRes) and the same module in that instance (parentLO) get the same values. The LO is saved
    /// through CourseDownloader on a pool thread at the end.
    /// </summary>
    public void updateModuleInfo(string loID, string loResourceId, bool close, bool i_qp_reset, bool canlaunch)
    {
      string key = CreateKey(loID);
      LearningObject lo = GetObjectFromStore<LearningObject>(key);
      var loRes = lo.EnrolledLO.EnrolledLOInstance.LOResources.SingleOrDefault(y => y.Id.Equals(loResourceId));
      // The instance is the one whose id appears inside the module id; its copy of the module is
      // updated beside loRes.
      var parentLO = lo.LearningObjInstance.SingleOrDefault(y => loResourceId.Contains(y.Id)).LOResources.SingleOrDefault(y => y.Id.Equals(loResourceId));

      // Single-attempt modules, or modules missing from the enrolment, are left alone.
      if (loRes == null || !loRes.MultipleAttemptEnabled || loRes.MultipleAttempt == null)
      {
        return;
      }
      //attemptinfo is null
      if (loRes.LearnerAttemptInfo == null)
      {

        //total attempt=1 and close and player close
        if (close && loRes.MultipleAttempt.AttemptEndCriteria.Equals("PLAYER_CLOSE") )
        {
          // First close with attempts ending on player close: one attempt is finished and none is
          // in progress.
          loRes.LearnerAttemptInfo = new LearnerAttemptInfo();
          loRes.LearnerAttemptInfo.AttemptsFinishedCount = 1;
          loRes.LearnerAttemptInfo.CurrentAttemptNumber = 0;
          loRes.LearnerAttemptInfo.LastAttemptEndTime = DateTime.UtcNow;

          parentLO.LearnerAttemptInfo = new LearnerAttemptInfo();
          parentLO.LearnerAttemptInfo.AttemptsFinishedCount = 1;
          parentLO.LearnerAttemptInfo.CurrentAttemptNumber = 0;
          parentLO.LearnerAttemptInfo.LastAttemptEndTime = DateTime.UtcNow;

        }

        //ifattemptstatus is pass/completion and close an d criteria is pass/completion
        else if (close&& loRes.MultipleAttempt.AttemptEndCriteria.Equals("COMPLETION") )
        {
          // First close when attempts end on completion: attempt 1 stays in progress.
          loRes.LearnerAttemptInfo = new LearnerAttemptInfo();
          loRes.LearnerAttemptInfo.AttemptsFinishedCount = 0;
          loRes.LearnerAttemptInfo.CurrentAttemptNumber = 1;
          loRes.LearnerAttemptInfo.LastAttemptEndTime = DateTime.UtcNow;

          parentLO.LearnerAttemptInfo = new LearnerAttemptInfo();
          parentLO.LearnerAttemptInfo.AttemptsFinishedCount = 0;
          parentLO.LearnerAttemptInfo.CurrentAttemptNumber = 1;
          parentLO.LearnerAttemptInfo.LastAttemptEndTime = DateTime.UtcNow;
        }
        else if (close && loRes.MultipleAttempt.AttemptEndCriteria.Equals("NONE"))
        {
          // Criterion NONE: the attempt is counted as finished only if the module is completed;
          // otherwise attempt 1 stays open.
          loRes.LearnerAttemptInfo = new LearnerAttemptInfo();
          loRes.LearnerAttemptInfo.LastAttemptEndTime = DateTime.UtcNow;

          parentLO.LearnerAttemptInfo = new LearnerAttemptInfo();
          parentLO.LearnerAttemptInfo.LastAttemptEndTime = DateTime.UtcNow;
           
          // Example: completed gives finished 1 and current 0; not completed gives finished 0 and
          // current 1.
          if (loRes.IsCompleted)
          {
            loRes.LearnerAttemptInfo.AttemptsFinishedCount = 1;
            loRes.LearnerAttemptInfo.CurrentAttemptNumber = 0;

            parentLO.LearnerAttemptInfo.AttemptsFinishedCount = 1;
            parentLO.LearnerAttemptInfo.CurrentAttemptNumber = 0;
          }
          else
          {
            loRes.LearnerAttemptInfo.AttemptsFinishedCount =0;
            loRes.LearnerAttemptInfo.CurrentAttemptNumber = 1;

            parentLO.LearnerAttemptInfo.AttemptsFinishedCount = 0;
            parentLO.LearnerAttemptInfo.CurrentAttemptNumber = 1;
          }
        }
        else
          return;
        // The cached server response is patched too, but only when launching is allowed;
        // UpdateLOINFOAsync is started without waiting for it.
        if (close & canlaunch)
          UpdateLOINFOAsync(loID, loResourceId,loRes);
      }
      else
      {
        // Closing with launch allowed: an attempt in progress is closed out according to the end
        // criterion.
        if (close & canlaunch)
        { 
          // A current number of 0 means no attempt is in progress, so there is nothing to close.
          if (loRes.LearnerAttemptInfo.CurrentAttemptNumber != 0)
          {
            // Example: current attempt 2 on player close gives finished 2, current 0, and the end
            // time set to now.
            if (loRes.MultipleAttempt.AttemptEndCriteria.Equals("PLAYER_CLOSE"))
            {
              loRes.LearnerAttemptInfo.AttemptsFinishedCount = loRes.LearnerAttemptInfo.CurrentAttemptNumber;
              loRes.LearnerAttemptInfo.CurrentAttemptNumber = 0;
              loRes.LearnerAttemptInfo.LastAttemptEndTime = DateTime.UtcNow;

              parentLO.LearnerAttemptInfo.AttemptsFinishedCount = loRes.LearnerAttemptInfo.AttemptsFinishedCount;
              parentLO.LearnerAttemptInfo.CurrentAttemptNumber = 0;
              parentLO.LearnerAttemptInfo.LastAttemptEndTime = loRes.LearnerAttemptInfo.LastAttemptEndTime;
            }
            else
            {
              // Other criteria close the attempt only when the module is completed, but the end
              // time is moved to now either way.
              if (loRes.IsCompleted)
              {
                loRes.LearnerAttemptInfo.AttemptsFinishedCount = loRes.LearnerAttemptInfo.CurrentAttemptNumber;
                loRes.LearnerAttemptInfo.CurrentAttemptNumber = 0;

                parentLO.LearnerAttemptInfo.AttemptsFinishedCount = loRes.LearnerAttemptInfo.AttemptsFinishedCount;
                parentLO.LearnerAttemptInfo.CurrentAttemptNumber = 0;
              }
              // Copied into parentLO so both copies carry the same end time.
              loRes.LearnerAttemptInfo.LastAttemptEndTime = DateTime.UtcNow;

              parentLO.LearnerAttemptInfo.LastAttemptEndTime = loRes.LearnerAttemptInfo.LastAttemptEndTime;
            }
          }
          //update lo info here

          if (canlaunch)
            UpdateLOINFOAsync(loID, loResourceId,loRes);

        }

        else if (canlaunch)
        {
          // Opening with no attempt in progress starts the next one. Example: 2 finished gives
          // current 3.
          if (loRes.LearnerAttemptInfo.CurrentAttemptNumber == 0)
          {
            loRes.LearnerAttemptInfo.CurrentAttemptNumber = loRes.LearnerAttemptInfo.AttemptsFinishedCount + 1;

            parentLO.LearnerAttemptInfo.CurrentAttemptNumber = loRes.LearnerAttemptInfo.AttemptsFinishedCount + 1;
          }
          // NONE with a reset counts the current attempt as finished and moves on. Example:
          // current 3 gives finished 3 and current 4.
          if (loRes.MultipleAttempt.AttemptEndCriteria.Equals("NONE") && i_qp_reset)
          {
            loRes.LearnerAttemptInfo.AttemptsFinishedCount = loRes.LearnerAttemptInfo.CurrentAttemptNumber;
            parentLO.LearnerAttemptInfo.AttemptsFinishedCount = loRes.LearnerAttemptInfo.CurrentAttemptNumber;

            loRes.LearnerAttemptInfo.CurrentAttemptNumber = loRes.LearnerAttemptInfo.AttemptsFinishedCount + 1;
            parentLO.LearnerAttemptInfo.CurrentAttemptNumber = loRes.LearnerAttemptInfo.AttemptsFinishedCount + 1;

          }
        }
      }
      //save module info here

      Task.Run(async () => await (new CourseDownloader()).saveLoObject(lo, true));
    }

    /// <summary>
    /// Reports the page the user returns to, which is the page just below the top of the stack, the
    /// player being on top. Home, catalog, search and learner pages get their own state; any other
    /// page is reported as an LO page with the origin from trackPlayerLaunch. With one page or
    /// fewer nothing is reported, but ClosePlayer is still broadcast.
    /// </summary>
    public void closePlayer()
    {
      // ToList copies the stack so its count is taken once.
      int listLength = Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack.ToList().Count;
      if (listLength > 1)
      {
        IPlatformServices platformServices = DependencyService.Get<IPlatformServices>();
        Page pageType = Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack[listLength - 2];
        if (pageType.GetType() == typeof(LearnerPage))
        {
          platformServices.trackState1("MyJobAidPageVisited", null);
        }
        else if (pageType.GetType() == typeof(CatalogPage))
        {
          platformServices.trackState1("CatalogPageVisited", null);
        }
        else if (pageType.GetType() == typeof(SearchPage))
        {
          platformServices.trackState1("SearchPageVisited", null);
        }
        else if (pageType.GetType() == typeof(HomeScreen))
        {
          platformServices.trackState1("HomePageVisited", null);

        }
        else if (pageType.GetType() == typeof(HomeScreenImmersive))
        {
          platformServices.trackState1("HomePageVisited", null);
        }
        else
        {
          // The origin saved by trackPlayerLaunch goes with the LO page state.
          Dictionary<string, string> eventProperties = new Dictionary<string, string>
            {
              { "PlayerLaunchedFrom",  _playerLaunchedFrom}
              };
          platformServices.trackState1("LOPageVisited", eventProperties);
        }
      }
      // Broadcast every time, whatever page is below.
      MessagingCenter.Send("", "ClosePlayer");
      ShouldHideStatus = false;
    }

    /// <summary>
    /// Sent on the calling thread, unlike stopLoadingActivity, which posts to the main thread.
    /// </summary>
    public void closeLoader()
    {
        MessagingCenter.Send("", "CloseLoader");
    }

    /// <summary>
    /// Posted to the main thread so that subscribers can update the UI directly.
    /// </summary>
    public void stopLoadingActivity()
    {
      Device.BeginInvokeOnMainThread(() =>
      {
        MessagingCenter.Send("", "StopLoadingActivity");
      });
      
      }

    /// <summary>
    /// Extracts each file entry of the zip into directory through platformServices.saveToFile, one
    /// extraction at a time under lockObject. ZipFile reads the archive's central directory, so the
    /// stream must support seeking.
    /// </summary>
    public void UnzipFromStream(string directory, Stream stream)
    {
      lock (lockObject)
      {
        try
        {
          using (var zf = new ZipFile(stream))
          {
            foreach (ZipEntry zipEntry in zf)
            {
              // Directory entries are skipped; the files inside them carry full relative names,
              // and saveToFile gets those full paths.
              if (!zipEntry.IsDirectory)
              {
                var entryPath = Path.Combine(directory, zipEntry.Name);
                // Entries whose resolved path lands outside directory, such as names containing
                // "../", are skipped without an error.
                if (!IsPathInsideDirectory(directory, entryPath))
                {
                  continue;
                }
                using (var s = zf.GetInputStream(zipEntry))
                {
                  platformServices.saveToFile(entryPath, s);
                }
              }
            }
          }
        }
        catch (Exception e)
        {
          // Failures reach the caller, and the lock is released as the exception leaves it.
          throw e;
        }
      }
    }

    /// <summary>
    /// Resolves both paths to full form and compares them ordinally after giving the base a
    /// trailing separator, so "/d/app" does not accept "/d/app2/x". Example: base "/d" with entry
    /// "../x" resolves to "/x" and fails; "a/b.txt" resolves to "/d/a/b.txt" and passes. An empty
    /// directory means the current directory.
    /// </summary>
    private static bool IsPathInsideDirectory(string directory, string path)
    {
      var basePath = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
      // Without the trailing separator, a sibling folder whose name starts with the same text
      // would pass the StartsWith test.
      if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
      {
        basePath += Path.DirectorySeparatorChar;
      }
      return Path.GetFullPath(path).StartsWith(basePath, StringComparison.Ordinal);
    }


    /// <summary>
    /// Puts a new home page under the current page and pops the current one without animation, so
    /// the home appears as though the user went back to it. The new page is cached under its
    /// view-model type name.
    /// </summary>
    public void PushHomePage()
    {
      INavigationService navigationService = Locator.CurrentMutable.GetService<INavigationService>();
      var firstPage = navigationService.GetCurrentPage();
      Page pageView;
      // Blocks the calling thread until CheckIfImmersiveAsync finishes, which can include a server
      // refresh of the account.
      if (CheckIfImmersiveAsync().GetAwaiter().GetResult())
      {
        pageView = new HomeScreenImmersive(true);
        SetCachedPages(typeof(HomeScreenImmersiveViewModel).ToString(), (IViewFor)pageView);
      }
      else
      {
        pageView = new HomeScreen(true);
        SetCachedPages(typeof(HomeScreenViewModel).ToString(), (IViewFor)pageView);
      }
      // Inserted before the pop so the stack is never empty in between.
      navigationService.InsertPageBefore(pageView, firstPage);
      navigationService.PopAsync(false);
    }
    public void CachePages()
    {
      INavigationService navigationService = Locator.CurrentMutable.GetService<INavigationService>();
      // The views are built on the main thread, where their bindings apply; built on a pool
      // thread, a binding could parent a view there while the constructor still adds to it.
      Device.BeginInvokeOnMainThread(() =>
      {
        SetCachedPages(typeof(LearnerPageViewModel).ToString(),navigationService.InstantiateView(new LearnerPageViewModel()));
        SetCachedPages(typeof(CatalogPageViewModel).ToString(), navigationService.InstantiateView(new CatalogPageViewModel()));
      });
      // Starts right away, without waiting for the views posted above to be built.
      FetchDataFromServer();

    }
    /// <summary>
    /// Starts background loads, none awaited: account info and the first page ("_0") of the
    /// my-learning and catalog lists. Each list is cached under its name, filter and "_0", so
    /// readers must build the same key. Both lists share one new token source.
    /// </summary>
    private void FetchDataFromServer()
    {
      // My learning: courses, programs and certifications in the enrolled, started or completed
      // states, ordered by due date.
      string learnerFilterParam = "filter.loTypes=course,learningProgram,certification&filter.learnerState=enrolled,started,completed&sort=dueDate&filter.ignoreEnhancedLP=false";
      // Catalog: the same types plus job aids, newest first; the leading "&" means it is appended
      // after other query text.
      string filterParam = "&filter.loTypes=course,learningProgram,certification,jobAid&sort=-date&filter.ignoreEnhancedLP=false";
      CancellationTokenSource tokenSource = new CancellationTokenSource();
      Task.Run(()=> DataStore.Instance.UpdateAccountInfo(false));
      Task.Run(() => DataStore.Instance.GetPaginatedObjectFromServer<LearningObject>("mylearning" + learnerFilterParam + "_0", learnerFilterParam, new Func<string, CancellationToken, Task<HttpResponseMessage>>(FetchFunctions.GetMyLearning).Partial(learnerFilterParam, tokenSource.Token), null, tokenSource, false));
      Task.Run(() => DataStore.Instance.GetPaginatedObjectFromServer<LearningObject>("catalog" + filterParam + "_0", filterParam, new Func<string, CancellationToken, Task<HttpResponseMessage>>(FetchFunctions.GetCatalogObjects).Partial(filterParam, tokenSource.Token), null, tokenSource, false));
    }
   
    /// <summary>
    /// Call this on the UI thread at start-up, so IsOnMainThread has the right id to compare
    /// against.
    /// </summary>
    public void InitializeMainThreadId(int id)
    {
      MainThreadId = id;
    }
    /// <summary>
    /// Compares the current managed thread id with the stored one; false before
    /// InitializeMainThreadId runs, unless the current id happens to equal 0.
    /// </summary>
    public bool IsOnMainThread => Environment.CurrentManagedThreadId == MainThreadId;

    /// <summary>
    /// Creates a command that fetches the user record under "&lt;userId&gt;_user" and runs it once
    /// at once. A result sets the app culture from the user's UILocale, or the device's current
    /// culture when that is missing, then saves the culture name under EXTENSION_LOCALE. Calling
    /// this again creates a new command with its own subscriptions.
    /// </summary>
    public void setUserLocale()
    {
      var securedDataProvider = DependencyService.Get<ISecuredDataProvider>();
      // The command wraps the data store call, so its result and its failures come out through the
      // command's streams below.
      SetUserLocale = ReactiveCommand.CreateFromTask(async () => await DataStore.Instance.GetObjectAndUpdate<UserInfo>(
        Authorize.Instance.getUserID() + "_user",
        FetchFunctions.GetUserInfo, false,true));
        Observable.Return(Unit.Default).InvokeCommand(SetUserLocale);
        SetUserLocale.Subscribe(x=>{

        CultureInfo cultureInfo = null;
        // A null user or empty UILocale falls back to the device culture.
        if (x != null && !string.IsNullOrEmpty(x.UILocale))
        {
          cultureInfo = DependencyService.Get<ILocalize>().GetCultureInfo(x.UILocale);
        }
        else
        {
          cultureInfo = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
        }

        // Sets the resource culture, the default culture for new threads, and the platform locale
        // together, so strings and formatting match.
        Strings.Culture = cultureInfo;
        CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
        CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
        DependencyService.Get<ILocalize>().SetLocale(cultureInfo);
        securedDataProvider.StoreRecord(EXTENSION_LOCALE, cultureInfo?.Name);
      });
      // A failed fetch comes out of the command's ThrownExceptions, not its results.
      SetUserLocale.ThrownExceptions.Subscribe((ex)=> {
        // On failure the device culture is used, but the default thread cultures are not changed
        // on this path.
        CultureInfo cultureInfo = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
        Strings.Culture = cultureInfo;
        DependencyService.Get<ILocalize>().SetLocale(cultureInfo);
        securedDataProvider.StoreRecord(EXTENSION_LOCALE, cultureInfo?.Name);
        
      });
    }

    /// <summary>
    /// Broadcasts "UpdateModuleDownloaded" followed by msgSubId, so each listener subscribes to its
    /// own suffix.
    /// </summary>
    public void updateModuleCompletion(string msgSubId)
    {
      MessagingCenter.Send("", "UpdateModuleDownloaded" + msgSubId);
   }


    /// <summary>
    /// Replaces each "{key}" with its value; placeholders without an entry stay as they are.
    /// Example: "/users/{userId}" with userId "7" gives "/users/7". Values are inserted as given,
    /// without URL encoding.
    /// </summary>
    public string BuildUri(string uri, Dictionary<string, string> components)
    {
      foreach (KeyValuePair<string, string> item in components)
        uri = uri.Replace("{" + item.Key + "}", item.Value);
      return uri;
    }

    public string NormalizeUri(string uri)
    {
      var normalizedUri = uri;
      try
      {
        // The lookbehind (?<!https:) protects only the https scheme separator.
        normalizedUri = Regex.Replace(uri, "(?<!https:)\\/\\/", "/");
      }
      catch (Exception e)
      {
      }
      return normalizedUri;
    }

    /// <summary>
    /// Drops each parameter that starts with cp_oauth_jwt and rebuilds the rest as "?a&amp;b".
    /// Example: "?x=1&amp;cp_oauth_jwt=t" gives "?x=1". An empty input, or nothing left, gives "".
    /// </summary>
    public string RemoveJwtTokenFromQueryParams(string qs)
    {
      var newQs = "";
      if (!string.IsNullOrEmpty(qs))
      {
        // TrimStart removes the leading "?" that Uri.Query carries.
        var queryParams = qs.TrimStart('?').Split('&').Where(qp => !qp.StartsWith("cp_oauth_jwt")).ToArray();
        if (queryParams.Length != 0)
        {
          newQs = "?" + string.Join("&", queryParams);
        }
      }

      return newQs;
    }

    /// <summary>
    /// Rebuilds scheme, host, path and the filtered query; the port and any fragment are not
    /// included in the result. Input that cannot be parsed as a Uri is returned unchanged.
    /// </summary>
    public string RemoveJwtToken(string uri)
    {
      try
      {
        var tmpUri = new Uri(NormalizeUri(uri));
        // NormalizeUri runs first, so double slashes in the path are already collapsed here.
        return tmpUri.Scheme + "://" + tmpUri.Host + tmpUri.AbsolutePath + RemoveJwtTokenFromQueryParams(tmpUri.Query);
      }
      catch (Exception e)
      {
        return uri;
      }
    }
    /// <summary>
    /// Total size of a course's offline content, from the resources of the enrolled instance.
    /// Requires an enrolment, or the property chain throws.
    /// </summary>
    public async Task<long> getCourseSize(LearningObject lo)
    {
      ReactiveList<LearningObjectResource> loRes = lo.EnrolledLO.EnrolledLOInstance.LOResources;
      List<OfflineModule> modulelist = await getOfflineModuleDetails(loRes);
      return getTotalModuleSize(modulelist);
    }

    /// <summary>
    /// Builds one OfflineModule per resource in each module; modules without resources add nothing.
    /// It uses the private getOfflineResourceAndSize, which never returns null, and unlike
    /// GetOfflineModuleDetails it does not set DownloadUrl.
    /// </summary>
    async Task<List<OfflineModule>> getOfflineModuleDetails(IList<LearningObjectResource> loRes)
    {
      List<OfflineModule> listOfModules = new List<OfflineModule>();
      foreach (var lores in loRes)
      {
        if (lores.Resources != null)
        {
          foreach (var res in lores.Resources)
          {
            OfflineModule om = new OfflineModule();
            om.ResourceId = res.Id;
            om.InternalResourceId = res.InternalResourceId;
            om.LoResourceId = lores.Id;
            om.ContentType = res.ContentType;
            om.Location = res.Location;
            om.ContentStructureInfo = res.ContentStructureInfoUrl;
            // ConfigureAwait(false) lets the rest of the loop continue on a pool thread instead of
            // the caller's context.
            var offlineContent = await getOfflineResourceAndSize(res).ConfigureAwait(false);
            om.ContentSize = offlineContent.Item2;
            om.ContentUrl = offlineContent.Item1;
            om.IsZip = offlineContent.Item3;
            om.IsBoxContent = offlineContent.Item4;
            listOfModules.Add(om);
          }
        }
      }
      return listOfModules;
    }

    /// <summary>
    /// Adds sizes only for modules that have an address. A media module whose lookup found no
    /// source has address "" and size 0, so it adds 0; a failed lookup has a null address and is
    /// skipped.
    /// </summary>
    long getTotalModuleSize(IList<OfflineModule> modules)
    {
      long moduleSize = 0;
      foreach (var module in modules)
      {
        if (module.ContentUrl != null)
        {
          moduleSize += module.ContentSize;
        }
      }
      return moduleSize;
    }

    /// <summary>
    /// Read by GetUnreadAnnouncementsOnHomeScreenAppear, which shows nothing while the menu is
    /// open.
    /// </summary>
    public void SetHamburgerMenuOpened(bool val)
    {
      hamburgerMenuOpened = val;
    }

    public bool IsHamburgerMenuOpened()
    {
      return hamburgerMenuOpened;
    }

    public void setCurrentRunningOfflineLOId(string s)
    {
      currentRunningOfflineLOId = s;
    }

    public string getCurrentRunningOfflineLOId()
    {
      return currentRunningOfflineLOId;
    }

    public void SetIsAppOpenedFromDeepLink(bool val)
    {
      isAppOpenedFromDeepLink = val;
    }

    public bool IsAppOpenedFromDeepLink()
    {
      return isAppOpenedFromDeepLink;
    }

    /// <summary>
    /// Setter overload of AnnouncementsCountInSession; the overload with no argument returns the
    /// stored value.
    /// </summary>
    public void AnnouncementsCountInSession(int val)
    {
      _announcementsCountInSession = val;
    }

    public int AnnouncementsCountInSession()
    {
      return _announcementsCountInSession;
    }

    public void SetIsAnnouncementPageOpened(bool val)
    {
      isAnnouncementPageOpened = val;
    }

    public bool IsAnnouncementPageOpened()
    {
      return isAnnouncementPageOpened;
    }

    /// <summary>
    /// Setting a URL here does not parse it; ParseAndStoreDeepLinkResult is what fills
    /// deepLinkResult.
    /// </summary>
    public void SetDeepLinkUrl(string url)
    {
      deepLinkUrl = url;
    }

    public string GetDeepLinkUrl()
    {
      return deepLinkUrl;
    }

    public void SetIsAlreadyCheckngForLOL(bool val)
    {
      isAlreadyCheckngForLOL = val;
    }

    public bool IsAlreadyCheckngForLOL()
    {
      return isAlreadyCheckngForLOL;
    }

    public void setCheckForLOLLater(bool val)
    {
      checkForLOLLater = val;
    }
    public bool CheckForLOLLater()
    {
      return checkForLOLLater;
    }

    /// <summary>
    /// Setter overload; ShowNextCard() with no argument returns the flag, true until set otherwise.
    /// </summary>
    public void ShowNextCard(bool val)
    {
      _showNextCard = val;
    }

    public bool ShowNextCard()
    {
      return _showNextCard;
    }

    /// <summary>
    /// Returns Unit so it can serve as the body of a reactive command.
    /// </summary>
    public async Task<Unit> FetchAndSetPlayerPath()
    {
      _latestPlayerPath = await platformServices.playerLatestPathAsync();
      return Unit.Default;
    }

    public void ParseAndSetContentServer(string playerPath)
    {
      try
      {
        Uri uriResult = new Uri(playerPath);
        // The host keeps its port, as the fallback below does.
        platformServices.setContentServerHostname(uriResult.GetLeftPart(UriPartial.Authority));
      }
      catch (Exception e)
      {
        var hostnameIndex = playerPath.IndexOf("//");
        if (hostnameIndex != -1)
        {
          var portionAfterHostname = playerPath.Substring(hostnameIndex + 2);
          var scheme = playerPath.Substring(0, hostnameIndex + 2);
          hostnameIndex = portionAfterHostname.IndexOf("/");
          if (hostnameIndex != -1)
          {
            var hostName = portionAfterHostname.Substring(0, hostnameIndex);
            var contentServerHostname = scheme + hostName;
            platformServices.setContentServerHostname(contentServerHostname);
          }
        }
      }
    }

    /// <summary>
    /// Prefers the fetched latest path when both it and the offline player file exist; otherwise
    /// the online player directory followed by "?".
    /// </summary>
    public string GetPlayerPath()
    {
      var offlinePath = Paths.getOfflinePlayerFilePath();
      // The file check uses the offline player file path, while the returned value is the fetched
      // path.
      if (offlinePath != null && _latestPlayerPath != null && platformServices.fileExists(offlinePath)) {
        return _latestPlayerPath;
      }
      return Paths.getOnlinePlayerDirectory() + "?";
    }

    /// <summary>
    /// Reports an app launch with device type, OS version, app version and account id. Offline it
    /// returns without sending; send failures are ignored.
    /// </summary>
    public async Task RecordLaunch()
    {
      IPlatformServices platformServices = DependencyService.Get<IPlatformServices>();
      if (!platformServices.CheckNetworkConnection())
      {
        return;
      }
      Dictionary<string, object> launchDevice = new Dictionary<string, object>();
      launchDevice.Add("launch", true);
      launchDevice.Add("deviceType", Device.RuntimePlatform);
      launchDevice.Add("deviceOs", platformServices.GetOsVersion());
      launchDevice.Add("appVersion", platformServices.GetAppVersion());
      launchDevice.Add("accountId", Authorize.Instance.getAccountId());
      IPrimeApiService<IAuthPrimeApi> authorizedApiService = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
      try
      {
        // Awaited, so a caller that awaits RecordLaunch waits for the post to finish.
        await authorizedApiService.UserInitiated.postMobileAppFeedback(launchDevice, Authorize.Instance.getAuthForHeader(false));
      }
      catch (Exception e)
      {
      }
    }

    /// <summary>
    /// Stored only in memory; it starts false.
    /// </summary>
    public void SetShouldShowEffectivenessIndex(bool showEffectiveness)
    {
      _shouldShowEffectiveness = showEffectiveness;
    }
    public bool ShouldShowEffectivenessIndex()
    {
      return _shouldShowEffectiveness;
    }

    public string GetBrowseByCatalogId()
    {
      return _browseBycatalogID;
    }

    /// <summary>
    /// The value stored is whatever the caller passes, here named catalogName.
    /// </summary>
    public void SetBrowseByCatalogId(string catalogName)
    {
      _browseBycatalogID = catalogName;
    }

    /// <summary>
    /// The home screen setters save in the background and set their flag right away, so the flag
    /// can be true before the save is done. The catalogues are also kept in memory under
    /// "CatalogList", the key the home reads them back by.
    /// </summary>
    public void SetCatalogData(ReactiveList<Catalog> data)
    {
      SetObjectInStore("CatalogList", data);
      Task.Run(async () => await DataStore.Instance.SaveHomeScreenData<ReactiveList<Catalog>>("homescreen_catalog", data));
        hasCatalogList = true;
    }
    /// <summary>
    /// Any key works: a missing one gives a new empty list from GetObjectFromStore.
    /// </summary>
    public ReactiveList<Catalog> GetCatalogData(string key)
    {
      return GetObjectFromStore<ReactiveList<Catalog>>(key);
    }
    /// <summary>
    /// Only sets the flag; data is not stored here.
    /// </summary>
    public void SetUserInfo(UserInfo data)
    {
      hasUserInfo = true;
    }
    public UserInfo GetUserInfo(string key)
    {
      return GetObjectFromStore<UserInfo>(key);
    }
    /// <summary>
    /// Saved on a pool thread under "homescreen_mashead"; the list is not kept in objectStore.
    /// </summary>
    public void SetMastheadData(ReactiveList<MastheadAnnouncementData> data)
    {
      Task.Run(async () => await DataStore.Instance.SaveHomeScreenData<ReactiveList<MastheadAnnouncementData>>("homescreen_mashead", data));
      hasMastHeadData = true;
    }

    /// <summary>
    /// Returns Data of the page stored under key; a missing key gives the Data of a new, empty
    /// page.
    /// </summary>
    public ReactiveList<MastheadAnnouncementData> GetMastheadData(string key)
    {
      return GetObjectFromStore<PaginatedObject<MastheadAnnouncementData>>(key)?.Data;
    }

    public void SetCalendarData(ReactiveList<UserCalendar> data)
    {
      Task.Run(async () => await DataStore.Instance.SaveHomeScreenData<ReactiveList<UserCalendar>>("homescreen_calendar", data));
      hasCalendarData = true;
    }
    public ReactiveList<UserCalendar> GetCalendarData(string key)
    {
      return GetObjectFromStore<PaginatedObject<UserCalendar>>(key)?.Data;
    }
    /// <summary>
    /// Kept in memory only; nothing is saved to the data store.
    /// </summary>
    public void SetSocialPosts(ReactiveList<Post> data)
    {
      socialPostData = data;
      hasSocialPostData = true;
    }

    public ReactiveList<Post> GetSocialPosts(string key)
    {
      return GetObjectFromStore<PaginatedObject<Post>>(key)?.Data;
    }
    /// <summary>
    /// Kept in the field for GetLeaderboardData and saved on a pool thread under
    /// "homescreen_leaderboard".
    /// </summary>
    public void SetLeaderboardData(ReactiveList<Leaderboard> data)
    {
      leaderboardData = data;
      Task.Run(async () => await DataStore.Instance.SaveHomeScreenData<ReactiveList<Leaderboard>>("homescreen_leaderboard", data));
      hasLeaderboardData = true;
    }
    /// <summary>
    /// Returns the field whatever key is passed.
    /// </summary>
    public ReactiveList<Leaderboard> GetLeaderboardData(string key)
    {
      return leaderboardData;
    }

    /// <summary>
    /// Kept in the field and saved under "homescreen_userRank"; GetUserRankEntry returns the field.
    /// </summary>
    public void SetUserRankEntry(ReactiveList<Leaderboard> data)
    {
      userRankEntry = data;
      Task.Run(async () => await DataStore.Instance.SaveHomeScreenData<ReactiveList<Leaderboard>>("homescreen_userRank", data));
      hasUserRankEntry = true;
    }
    public ReactiveList<Leaderboard> GetUserRankEntry()
    {
      return userRankEntry;
    }
    /// <summary>
    /// The data is saved on a pool thread under "homescreen_recoPeer", not kept in objectStore, so
    /// GetRecoPeerData reads only what other code put in the store.
    /// </summary>
    public void SetRecoPeerData(PaginatedObject<Recommendation> data)
    {
      Task.Run(async () => await DataStore.Instance.SaveHomeScreenData<PaginatedObject<Recommendation>>("homescreen_recoPeer", data));
      hasRecoPeer = true;
    }
    public PaginatedObject<Recommendation> GetRecoPeerData(string key)
    {
      return GetObjectFromStore<PaginatedObject<Recommendation>>(key);
    }

        /// <summary>
        /// Saved under "homescreen_recoAdmin" in the background; the flag is set right away.
        /// </summary>
        public void SetRecoAdminData(PaginatedObject<Recommendation> data)
        {
            Task.Run(async () => await Utils.DataStore.Instance.SaveHomeScreenData<PaginatedObject<Recommendation>>("homescreen_recoAdmin", data));
            hasRecoAdmin = true;
        }

        public PaginatedObject<Recommendation> GetRecoAdminData(string key)
        {
            return GetObjectFromStore<PaginatedObject<Recommendation>>(key);
        }

        /// <summary>
        /// Saved under "homescreen_recoSkill" in the background; the flag is set right away.
        /// </summary>
        public void SetRecoSkillData(PaginatedObject<Recommendation> data)
        {
            Task.Run(async () => await Utils.DataStore.Instance.SaveHomeScreenData<PaginatedObject<Recommendation>>("homescreen_recoSkill", data));
            hasRecoSkill = true;
        }

        public PaginatedObject<Recommendation> GetRecoSkillData(string key)
        {
            return GetObjectFromStore<PaginatedObject<Recommendation>>(key);
        }

        /// <summary>
        /// The caller picks the save key, so the reader has to load it by the same key.
        /// </summary>
        public void SetMyLearningData(string key, PaginatedObject<LearningObject> data)
        {
            Task.Run(async () => await Utils.DataStore.Instance.SaveHomeScreenData<PaginatedObject<LearningObject>>(key, data));
            hasMyLearning = true;
        }

        public PaginatedObject<LearningObject> GetMyLearningData(string key)
        {
            return GetObjectFromStore<PaginatedObject<LearningObject>>(key);
        }

        /// <summary>
        /// Refreshes the offline copy of a course unless it is a candidate that changed on the
        /// server since the date stored under "DateUpdated". Example: candidate, stored date
        /// earlier than EffectiveModifiedDate gives no refresh; not a candidate, or no stored date,
        /// refreshes. All errors are swallowed.
        /// </summary>
        public async Task updateOfflineCourseStatus(string loid, bool candidateForLOL = false)
        {
            try
            {
                // Loads the LO under CreateKey(loid) with GetModules as the fetch function.
                LearningObject lo =  await DataStore.Instance.GetObjectAndUpdate<LearningObject>(Helper.Instance.CreateKey(loid), () => FetchFunctions.GetModules(loid), false);
                String stored= await DataStore.Instance.GetFromCache("DateUpdated", loid);
                String fetched = lo.EffectiveModifiedDate;
                DateTime storedDate = new DateTime();
                if (stored != null)
                {
                    storedDate = DateTime.Parse(stored, CultureInfo.InvariantCulture);
                }
                DateTime fetchedDate = DateTime.Parse(fetched, CultureInfo.InvariantCulture);
                // Same as skipping only when candidateForLOL, a stored date exists, and the server
                // date is later.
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

        /// <summary>
        /// Picks the fetch function from the id text: ids containing "course" or "jobAid" use
        /// GetModules; ids containing learningProgram or certification use GetSubLo; anything else
        /// falls back to GetModules. The result is stored under CreateKey(loid).
        /// </summary>
        public async Task<LearningObject> FetchLO(string loid)
        {
            Func<Task<HttpResponseMessage>> fetchModules = () => FetchFunctions.GetModules(loid);
            Func<Task<HttpResponseMessage>> fetchSubLo = () => FetchFunctions.GetSubLo(loid);
            Func<Task<HttpResponseMessage>> fetch = fetchModules;
            // Course and job aid tests come first, so an id matching both a course and a program
            // name uses GetModules.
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

        /// <summary>
        /// Returns an entry naming the LO when a date is stored under "DateUpdated" and the
        /// server's EffectiveModifiedDate is later; otherwise null. Both dates must be in
        /// MM/dd/yyyy HH:mm:ss; another format throws, is swallowed, and gives null.
        /// </summary>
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
                    storedDate = DateTime.ParseExact(stored, "MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                }
                DateTime fetchedDate = DateTime.ParseExact(fetched, "MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

                // With no stored date there is nothing to compare, so the LO is not reported.
                if (stored != null && fetchedDate > storedDate)
                {
                    return new LoLEntry(lo.Id, lo.Name, lo.LoType);
                }
            }
            catch (Exception e){}
            return null;
        }

        /// <summary>
        /// Same rule as updateOfflineCourseStatus, for learning programs and certifications: loaded
        /// with GetSubLo and refreshed through LPCertDownloader.
        /// </summary>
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
                    storedDate = DateTime.Parse(stored, CultureInfo.InvariantCulture);
                }
                DateTime fetchedDate = DateTime.Parse(fetched, CultureInfo.InvariantCulture);
                // Example: candidate with stored and server dates equal refreshes, because the
                // server date is not later.
                if (!candidateForLOL || stored == null || !(fetchedDate > storedDate))
                {
                    await new LPCertDownloader().updateLOCache(lo);
                    await DataStore.Instance.UpdateMyLearningObject(lo);
                }
            }
            catch (Exception e) {}

        }

        /// <summary>
        /// Deletes downloaded LOs that the server no longer serves. It runs only when signed in,
        /// online, and the account hides retired trainings. An HTTP 400 for an LO's basic data
        /// counts as retired; other failures keep the download.
        /// </summary>
        public async Task RemoveRetiredOfflineLOs()
        {
            if (!Authorize.Instance.isAuthorized() || !DependencyService.Get<IPlatformServices>().CheckNetworkConnection()) 
            {
                return;
            }
            if (_accountInfo == null || _accountInfo.HideRetiredTrainings == false) 
            {
                return;
            }
            // The list of downloaded LOs is read once before the loop, and the LOs are checked one
            // at a time.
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
                    if (loBasicResponseMsg != null && loBasicResponseMsg.StatusCode == HttpStatusCode.BadRequest) 
                    {
                        // if the server throws a bad request for loBasic, delete the LO here.
                        LearningObjectType loType;
                        // The type is taken from substrings of the id in this order; an id
                        // matching none is treated as a learning program.
                        if (loid.Contains("course")) loType = LearningObjectType.course;
                        else if (loid.Contains("jobaid")) loType = LearningObjectType.jobAid;
                        else if (loid.Contains("certification")) loType = LearningObjectType.certification;
                        else loType = LearningObjectType.learningProgram;
                        await CrossPlatformDownloader.Instance.DeleteLO(loid, loType);
                    }
                }
                // Reset so a response from this LO is not checked for the next one.
                loBasicResponseMsg = null;
            }
        }

        /// <summary>
        /// Delegates to the platform; the request and the result depend on the device.
        /// </summary>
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

        /// <summary>
        /// Runs on a pool thread, in sequence: courses to update are deleted and downloaded again,
        /// then courses to delete are deleted, then the same for job aids, learning programs and
        /// certifications. Each item's delete finishes before its download starts. Nothing is
        /// caught, so an exception stops the remaining items.
        /// </summary>
        public void UpdateLoLContent(List<string> coursesToUpdate, List<string> coursesToDelete, List<string> LPToUpdate, List<string> LPToDelete, List<string> certToUpdate, List<string> certToDelete, List<string> jaToUpdate, List<string> jaToDelete) {
            
            Task.Run(async () =>
            {
                // Every list must be non-null; foreach over null throws.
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

        /// <summary>
        /// Starts on a pool thread and returns at once. Unless the player is showing, it waits one
        /// second and asks the data store to update offline status; errors are swallowed.
        /// </summary>
        public void CheckForLoL(bool isAppInForeground)
        {
            Task.Run(async () =>
            {
                try
                {
                        // Checked once at the start; a player opened during the one-second wait
                        // does not stop the update.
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

        /// <summary>
        /// True when a WebViewPage is the main page, is the current page of a navigation main page,
        /// or is the top modal page.
        /// </summary>
        public bool IsAppOnPlayerPage()
        {
            Page currentPage = Application.Current.MainPage;
            // Reads Application.Current.MainPage and the page stack without switching to the main
            // thread.
            if (currentPage is WebViewPage ||
               (currentPage is NavigationPage && ((NavigationPage)currentPage).CurrentPage is WebViewPage) ||
               (currentPage.Navigation != null && currentPage.Navigation.ModalStack.LastOrDefault() is WebViewPage))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Holds whatever value SetAppOrientation stored, 0 until set.
        /// </summary>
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

        /// <summary>
        /// Delegates to the platform hash; the algorithm is whatever the platform uses.
        /// </summary>
        public string CreateHash(string input)
        {
            return platformServices.getHash(input);
        }

        /// <summary>
        /// Two lowercase hex digits per byte. Example: {0x0A, 0xFF} gives "0aff"; an empty array
        /// gives "".
        /// </summary>
        public string ByteArrayToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString().ToLower();
        }

        /// <summary>
        /// Common properties for analytics events: account id, hashed user id, online or offline,
        /// the user UI locale, and app version. A new dictionary is made each call, so Add does not
        /// meet duplicate keys.
        /// </summary>
        public Dictionary<string, string> globalVarsForTracking()
        {
            IPlatformServices platformServices = DependencyService.Get<IPlatformServices>();
            Dictionary<string, String> globalMetaData = new Dictionary<string, String>();
            globalMetaData.Add("accountId", Authorize.Instance.getAccountId());
            // Only the hash of the user id is sent; a null hash becomes "".
            globalMetaData.Add("userIdentifier", (this.platformServices.getHash(Authorize.Instance.getUserID()) ?? ""));
            globalMetaData.Add("networkState", (platformServices.CheckNetworkConnection() ? "Online" : "Offline"));
            // Slot 1 is the user UI locale; calling it also refreshes the other slots.
            globalMetaData.Add("interfaceLanguage", Helper.Instance.GetPreferredLanguage(1));
            globalMetaData.Add("AppVersion", this.platformServices.GetAppVersion());
            return globalMetaData;
        }


        /// <summary>
        /// One OfflineModule per resource in each module, with ids, content type, location and
        /// download URL, plus the address, size and flags from GetOfflineResourceAndSize. Modules
        /// without resources add nothing.
        /// </summary>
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
                        // Can be null, for example when the media request fails, so each field
                        // below has a fallback.
                        var loOfflineData = await GetOfflineResourceAndSize(res).ConfigureAwait(false);
                        // With a null lookup: size 0, null address, and both flags false, so
                        // GetTotalModuleSize skips the module.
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

        /// <summary>
        /// Same rule as getTotalModuleSize: only modules with an address count.
        /// </summary>
        public long GetTotalModuleSize(IList<OfflineModule> modules)
        {
            long totSize = 0;
            foreach (OfflineModule om in modules)
            {
                if (om.ContentUrl != null)
                {
                    totSize += om.ContentSize;
                }
            }
            return totSize;
        }

        /// <summary>
        /// Changes ItemSource in place rather than replacing it, so whatever is bound to it keeps
        /// the same list instance. Exceptions are swallowed.
        /// </summary>
        public void PopulateUpdatedData<V>(List<V> x, ReactiveList<V> ItemSource)
        {
            try
            {
                int originalCount = ItemSource.Count;
                // Growing: the first originalCount items are overwritten and the rest appended.
                // Example: 3 items now and 5 new ones overwrite positions 0 to 2 and append x[3]
                // and x[4].
                if (originalCount < x.Count)
                {
                    int numItemsToAdd = x.Count - originalCount;

                    // x.Count - numItemsToAdd equals originalCount, so only existing positions are
                    // overwritten.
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
                    if (originalCount > 10)
                    {
                        ItemSource.RemoveRange(x.Count, 10 - x.Count);
                    }
                    else
                    {
                        // Ten or fewer items: the extra tail is removed first. Example: 8 items
                        // and 5 new ones remove 3 from position 5, then overwrite positions 0 to
                        // 4.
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

        /// <summary>
        /// Order matters: sign-out starts with the current tokens, UserSignOut is broadcast, the
        /// first page is pushed and the pages below it are removed, analytics and view mode are
        /// reset, the account and name are forgotten, player feedback is deleted, the platform is
        /// signed out, and the home cache flags are cleared.
        /// </summary>
        public void Signout()
        {
            var accToken = Authorize.Instance.GetAuthToken(true);
            var refToken = Authorize.Instance.GetAuthToken(false);
            // Started here, not on a pool thread, so that its client is made and the push
            // registration removed while the server and the session are known: "UserSignOut"
            // below forgets them.
            _ = Authorize.Instance.signOutAsync(accToken, refToken);
            MessagingCenter.Send<string>("", "UserSignOut");
            var navigationService = Locator.Current.GetService<INavigationService>();
            // RemovePagesFromStack, when it runs on the main thread, removes every page except the
            // top of the stack.
            navigationService.PushAsync(new FirstPageViewModel());
            // Posted to the main thread, so it can run after the rest of Signout.
            RemovePagesFromStack();
            platformServices.removeAnalyticsKey();
            platformServices.setCurrentViewMode(VIEWMODE.GRIDVIEW);

            // Clearing the account puts tile colours back on the default palette and makes
            // getEnableOffline report true until a new account is stored.
            _accountInfo = null;
            _userName = null;

            // Delete all the player feedback items in DB now that the user has signed out
            PlayerFeedbackDatabase.Instance.DeleteAllPlayerFeedbackAsync();

            platformServices.handleSignout();

            // Clear the cached homepage data
            ClearHomePageCache();

        }

        /// <summary>
        /// Clears only the flags; the lists themselves stay in their fields until overwritten.
        /// </summary>
        public void ClearHomePageCache()
        {
            hasMastHeadData = false;
            hasCalendarData = false;
            hasSocialPostData = false;
            hasLeaderboardData = false;
            hasUserRankEntry = false;
            hasUserInfoData = false;
            hasRecoSkill = false;
            hasRecoPeer = false;
            hasRecoAdmin = false;
            hasMyLearning = false;
            hasCatalogList = false;
            hasUserInfo = false;
            // The layout is the account's, so it is read again for the next user.
            immersiveAlreadyChecked = false;
            // The next user's home is the current tab, so its first appearance loads it.
            IsHomeTabCurrentTab = true;
        }

        public void DisableAccountListView()
        {
            MessagingCenter.Send<string>("", "DisableAccountListView");
        }

        public void DisableFirstPageView()
        {
            MessagingCenter.Send<string>("", "DisableFirstPageView");
        }

        /// <summary>
        /// On the main thread, removes every page except the last, the top one. A SearchPage has
        /// its search text cleared before it is removed. Each failure is ignored so the remaining
        /// pages are still removed.
        /// </summary>
        public void RemovePagesFromStack()
        {
            Device.BeginInvokeOnMainThread(() => {
                var navigationService = Locator.Current.GetService<INavigationService>();
                
                List<Page> PageNavigationList = navigationService.GetNavStack();
                // Drops the last entry from the list, which keeps the top page on the stack.
                if (PageNavigationList.Count > 0)
                {
                    PageNavigationList = PageNavigationList.GetRange(0, PageNavigationList.Count - 1);
                }
                foreach (Page testPage in PageNavigationList)
                {
                    try
                    {
                        // The type is compared by its full name as a string.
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

        /// <summary>
        /// Fills the maps only when both are empty, that is once after start or after
        /// InvalidateStore. A null account does nothing.
        /// </summary>
        public void CheckAndPopulateTerminologies(AccountInfo accountInfo)
        {
            if(accountInfo == null)
            {
                return;
            }
            // Maps filled earlier are not refreshed here; PopulateTerminologies overwrites them
            // directly.
            if (singularNames.Count==0 && pluralNames.Count == 0)
            {
                PopulateTerminologies(accountInfo);
            }
        }

        /// <summary>
        /// Adds or overwrites each entity type's singular and plural names. A null list does
        /// nothing.
        /// </summary>
        public void PopulateTerminologies(AccountInfo accountInfo)
        {
            ReactiveList<Terminology> Terminologies = accountInfo.AccountTerminologies;
            if(Terminologies == null) { return; }
            // All with a lambda that always returns true is used as a for-each: every item is
            // visited. A later item with the same EntityType overwrites an earlier one.
            Terminologies.All(terminology =>
            {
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


        /// <summary>
        /// Replaces "|||X|||" with the plural name of entity X and "||X||" with the singular.
        /// Plurals go first, since the singular pattern would also match inside a plural marker. An
        /// unknown X keeps its first letter and lower-cases the rest, and every "_" in the string
        /// becomes a space. Example, no names loaded: "All |||LEARNING_PROGRAM|||" gives "All
        /// Learning program".
        /// </summary>
        public string GetTerminology(string str)
        {
            string ssep = "||";
            string psep = "|||";
            Regex rpg = new Regex("\\|\\|\\|(.+?)\\|\\|\\|");
            Regex rsg = new Regex("\\|\\|(.+?)\\|\\|");
            // Lazy .+? keeps two markers in one string separate.
            List<string> plurals = rpg.Matches(str).Cast<Match>().Select(s => s.Groups[1].Value).ToList();
            plurals.All(p => {
                if (pluralNames.ContainsKey(p))
                {
                    str = str.Replace(psep + p + psep, pluralNames[p]);
                }
                else
                {
                    // The underscore replacement runs on the whole string, not just the replaced
                    // name, so any "_" elsewhere in the text becomes a space too.
                    str = str.Replace(psep + p + psep, p.Substring(0, 1) + p.Substring(1).ToLower());
                    str = str.Replace('_', ' ');
                }
                return true;
            });
            // Run on the string already changed by the plural pass, so a plural name that contains
            // "||" could be matched here.
            List<string> Singulars = rsg.Matches(str).Cast<Match>().Select(s => s.Groups[1].Value).ToList();
            Singulars.All(s => {
                if (singularNames.ContainsKey(s))
                {
                    str = str.Replace(ssep + s + ssep, singularNames[s]);
                }
                else
                {
                    str = str.Replace(ssep + s + ssep, s.Substring(0, 1) + s.Substring(1).ToLower());
                    str = str.Replace('_', ' ');
                }
                return true;
            });

            return str;
        }

        /// <summary>
        /// Uses the default image when there is no user, no avatar, or an SVG avatar; the name
        /// becomes "" when missing.
        /// </summary>
        public void SetAvatarUrl(UserInfo ui)
        {
            var defaultAvatarUrl = "profile_default.png";
            // Any URL containing ".svg" gets the default image.
            if (ui == null || ui.AvatarUrl == null || ui.AvatarUrl.Contains(".svg"))
            {
                _avatarUrl = defaultAvatarUrl;
            }
            else
            {
                _avatarUrl = ui.AvatarUrl;
            }
            // Set on every call, so a null user also clears the stored name to "".
            _userName = ui?.Name != null ? ui.Name : "";
        }

        /// <summary>
        /// null becomes "", so GetUserName has a non-null value to return.
        /// </summary>
        public void SetUserName(String username)
        {
            _userName = username == null ? "" : username;
        }

        /// <summary>
        /// Returns the default image until SetAvatarUrl has run.
        /// </summary>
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


        /// <summary>
        /// Merges source into the object stored under key, creating it if missing, and returns the
        /// stored object. Different runtime types: nothing is copied. Lists: source items are
        /// appended, so calling twice with the same list adds them twice. Other objects: matching
        /// properties are copied. source must be non-null.
        /// </summary>
        public V CopyToObjectStore<V>(string key, V source)
        {
            V dest = GetObjectFromStore<V>(key);

            // Compared by runtime type, so a derived-type source is refused even when V matches.
            if (!dest.GetType().Equals(source.GetType()))
            {
                return dest;
            }

            // Each item is added separately; an item the list rejects is skipped and the rest are
            // still added.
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
                // Copies each readable source property onto a writable destination property with
                // the same name and a compatible type.
                IEnumerable<PropertyInfo> destProps = dest.GetType().GetRuntimeProperties();
                foreach (PropertyInfo src in source.GetType().GetRuntimeProperties())
                {
                    foreach (PropertyInfo d in destProps)
                    {
                        if (d.Name == src.Name && d.CanWrite && src.CanRead && d.PropertyType.GetTypeInfo().IsAssignableFrom(src.PropertyType.GetTypeInfo()))
                        {
                            // Null source values are skipped, so they never clear a stored value.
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

        /// <summary>
        /// Same merge as CopyToObjectStore, but into dest; an exception on one property is ignored
        /// and the next is tried.
        /// </summary>
        public V CopyObject<V>(V dest, V source)
        {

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
                                // Only non-null values are copied; break stops at the first
                                // property with the name.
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

        /// <summary>
        /// Processes posts one after another. For each post whose text contains "http" or "www",
        /// the first URL found is sent to GetIframelyData unless it is already a key in
        /// objectStore. A failure on one post does not stop the others.
        /// </summary>
        public async Task GetIframelyForPosts(List<Post> posts)
        {
            String type;
            foreach (Post p in posts)
            {
                type = p?.Resource?.ContentType;
                if (p != null && p.Text != null)
                {

                    // A cheap test before the platform URL detector; text that passes can still
                    // hold no URL.
                    if (p.Text.ToLower().Contains("http") || p.Text.ToLower().Contains("www"))
                    {
                        // Only the first URL in the text is looked up.
                        String url = platformServices.DetectFirstPostUrl(p.Text);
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

        /// <summary>
        /// For each VIDEO or AUDIO post whose Resource.Data is not yet cached, fetches the media
        /// info and stores the first https source under Resource.Data. For video the thumbnail is
        /// also stored, under Resource.Data + "_thumbnail". A failure on one post skips to the
        /// next.
        /// </summary>
        public async System.Threading.Tasks.Task GetVideosFromVideoID(List<Post> posts)
        {
            foreach (var post in posts)
            {
                if (post.Resource?.ContentType != null && (post.Resource.ContentType.Equals("VIDEO") || post.Resource.ContentType.Equals("AUDIO")))
                {

                    // Resource.Data doubles as the cache key; once cached, the post is not fetched
                    // again.
                    if (!string.IsNullOrEmpty(post.Resource.Data) && !Instance.objectStore.ContainsKey(post.Resource.Data))
                    {
                        var prime = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
                        var jsonApiConverter = Locator.CurrentMutable.GetService<IJsonApiConverter>();

                        try
                        {
                            var videoResponse =
                                await prime.UserInitiated.GetNewVideoFromId("informal", post.Resource.Data, "post", post.Id, Authorize.Instance.getAuthForHeader(false));
                            var jsonVideoResponse = await jsonApiConverter.ExtractJsonContent(videoResponse);

                            // First source whose address starts with "https:"; with none, sources
                            // is null and the indexer below throws into the catch.
                            var sources = jsonVideoResponse["sources"]?.Where(x => x["src"] != null && x["src"].ToString().StartsWith("https:")).FirstOrDefault();
                            if (post.Resource.ContentType.Equals("VIDEO"))
                            {
                                // Stored before the source address, so the thumbnail can be cached
                                // even when the address step fails.
                                var thumbnail = jsonVideoResponse["thumbnail"];
                                Instance.SetObjectInStore(post.Resource.Data + "_thumbnail", thumbnail);
                            }
                           
                            Instance.SetObjectInStore(post.Resource.Data, sources["src"]);
                          
                        }
                        catch (Exception e)
                        {
                            
                            // Moves on to the next post; nothing is cached for the source address.
                            continue;
                            
                        }
                    }

                }
            }
        }
        /// <summary>
        /// Single-post version of GetVideosFromVideoID, with the same caching keys and the same
        /// https filter.
        /// </summary>
        public async System.Threading.Tasks.Task GetVideoFromVideoID(Post post)
        {
            if (post.Resource?.ContentType != null && (post.Resource.ContentType.Equals("VIDEO") || post.Resource.ContentType.Equals("AUDIO")))
            {

                if (!string.IsNullOrEmpty(post.Resource.Data) && !Instance.objectStore.ContainsKey(post.Resource.Data))
                {
                    var prime = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
                    try
                    {
                        var jsonApiConverter = Locator.CurrentMutable.GetService<IJsonApiConverter>();
                        var videoResponse =
                            await prime.UserInitiated.GetNewVideoFromId("informal", post.Resource.Data, "post", post.Id, Authorize.Instance.getAuthForHeader(false));
                        var jsonVideoResponse = await jsonApiConverter.ExtractJsonContent(videoResponse);

                        var sources = jsonVideoResponse["sources"]?.Where(x => x["src"] != null && x["src"].ToString().StartsWith("https:")).FirstOrDefault();
                        if (post.Resource.ContentType.Equals("VIDEO"))
                        {
                            var thumbnail = jsonVideoResponse["thumbnail"];
                            Instance.SetObjectInStore(post.Resource.Data + "_thumbnail", thumbnail);
                        }
                        Instance.SetObjectInStore(post.Resource.Data, sources["src"]);
                      
                    }
                    catch (Exception e)
                    {
                        
                    }
                }

            }
        }
        /// <summary>
        /// Returns the cached address for the content id, or fetches one, requiring "https:" at the
        /// start and "mp4" in the address, stores it on the announcement and in objectStore, and
        /// returns it. Non-media content, a missing id, or a failed fetch give null.
        /// </summary>
        public async Task<string> GetVideoForAnnouncement(PushNotificationData announcement)
        {
            if (announcement?.Announcement != null && announcement?.Announcement?.ContentType != null && (announcement.Announcement.ContentType.Equals("VIDEO") || announcement.Announcement.ContentType.Equals("AUDIO")))
            {

                // A cached value is returned as text; the announcement object itself is not
                // updated on this path.
                if (!string.IsNullOrEmpty(announcement.Announcement.ContentId) && Instance.objectStore.ContainsKey(announcement.Announcement.ContentId))
                {
                    return Instance.objectStore[announcement.Announcement.ContentId].ToString();
                }
                else if (!string.IsNullOrEmpty(announcement.Announcement.ContentId) && !Instance.objectStore.ContainsKey(announcement.Announcement.ContentId))
                {
                    var prime = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
                    try
                    {
                        var jsonApiConverter = Locator.CurrentMutable.GetService<IJsonApiConverter>();
                        var videoResponse =
                            await prime.UserInitiated.GetNewVideoFromId("formal", announcement.Announcement.ContentId, "announcement", announcement.ModelIds[0], Authorize.Instance.getAuthForHeader(false));
                        var jsonVideoResponse = await jsonApiConverter.ExtractJsonContent(videoResponse);

                        // This filter is stricter than the one for posts: the address must also
                        // contain "mp4".
                        var sources = jsonVideoResponse["sources"]?.Where(x => x["src"] != null && x["src"].ToString().StartsWith("https:") && x["src"].ToString().Contains("mp4")).FirstOrDefault();

                        announcement.Announcement.VideoUrl = sources["src"].ToString();
                        Instance.SetObjectInStore(announcement.Announcement.ContentId, sources["src"]);
                        return sources["src"].ToString();

                    }catch(Exception e)
                    {

                    }
                }

            }
            return null;
        }

        /// <summary>
        /// Fills VideoUrl on each media announcement, from the cache or from the server. It loops
        /// over a copy, so the loop keeps working if the live list changes, and writes through
        /// index into the live list as well. Failures are ignored per item.
        /// </summary>
        public async System.Threading.Tasks.Task GetVideosForAnnouncements(ReactiveList<PushNotificationData> announcements)
        {
            // The copy and the live list share the same item objects, so index lines them up while
            // no items are inserted or removed.
            var innerList = announcements.ToList();
            int index = 0;
            foreach (var announcement in innerList)
            {
            
                if (announcement?.Announcement?.ContentType != null && (announcement.Announcement.ContentType.Equals("VIDEO") || announcement.Announcement.ContentType.Equals("AUDIO")))
                {

                    if(!string.IsNullOrEmpty(announcement.Announcement.ContentId) && Instance.objectStore.ContainsKey(announcement.Announcement.ContentId))
                    {
                        // Cache hit: the stored address is copied onto the live item.
                        announcements.ElementAt(index).Announcement.VideoUrl = Instance.objectStore[announcement.Announcement.ContentId].ToString();
                    }
                    else if (!string.IsNullOrEmpty(announcement.Announcement.ContentId) && !Instance.objectStore.ContainsKey(announcement.Announcement.ContentId))
                    {
                        var prime = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
                        try
                        {
                            var jsonApiConverter = Locator.CurrentMutable.GetService<IJsonApiConverter>();
                            var videoResponse =
                                await prime.UserInitiated.GetNewVideoFromId("formal", announcement.Announcement.ContentId, "announcement", announcement.ModelIds[0], Authorize.Instance.getAuthForHeader(false));
                            var jsonVideoResponse = await jsonApiConverter.ExtractJsonContent(videoResponse);

                            // This filter tests that the address contains "https:" and ".mp4", not
                            // that it starts with "https:".
                            var sources = jsonVideoResponse["sources"]?.Where(x => x["src"] != null && x["src"].ToString().Contains("https:") && x["src"].ToString().Contains(".mp4")).FirstOrDefault();

                            announcement.Announcement.VideoUrl = sources["src"].ToString();
                            Instance.SetObjectInStore(announcement.Announcement.ContentId, sources["src"]);
                            announcements.ElementAt(index).Announcement.VideoUrl = sources["src"].ToString();

                        }catch(Exception e)
                        {

                        }
                    }

                }
                index++;
            }
        }
        /// <summary>
        /// Same as GetVideosForAnnouncements for masthead items, using only the first content
        /// metadata entry, with ContentUrl as the cache key.
        /// </summary>
        public async System.Threading.Tasks.Task GetVideosForMastheadAnnouncements(ReactiveList<MastheadAnnouncementData> announcements)
        {
            var innerList = announcements.ToList();
            int index = 0;
            foreach (var announcement in innerList)
            {

                // The ?[0] guards only a null list; an empty metadata list makes the index throw.
                if (announcement?.ContentMetaData?[0].ContentType != null && (announcement.ContentMetaData[0].ContentType.Equals("VIDEO") || announcement.ContentMetaData[0].ContentType.Equals("AUDIO")))
                {

                    if(!string.IsNullOrEmpty(announcement.ContentMetaData[0].ContentUrl) && Instance.objectStore.ContainsKey(announcement.ContentMetaData[0].ContentUrl))
                    {
                        announcements.ElementAt(index).ContentMetaData[0].VideoUrl = Instance.objectStore[announcement.ContentMetaData[0].ContentUrl].ToString();

                    }
                    else if (!string.IsNullOrEmpty(announcement.ContentMetaData[0].ContentUrl) && !Instance.objectStore.ContainsKey(announcement.ContentMetaData[0].ContentUrl))
                    {
                        var prime = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
                        try
                        {
                            var jsonApiConverter = Locator.CurrentMutable.GetService<IJsonApiConverter>();
                            var videoResponse =
                                await prime.UserInitiated.GetNewVideoFromId("formal", announcement.ContentMetaData[0].ContentUrl, "announcement", announcement.Id, Authorize.Instance.getAuthForHeader(false));
                            var jsonVideoResponse = await jsonApiConverter.ExtractJsonContent(videoResponse);

                            var sources = jsonVideoResponse["sources"]?.Where(x => x["src"] != null && x["src"].ToString().StartsWith("https:")).FirstOrDefault();
                            announcement.ContentMetaData[0].VideoUrl = sources["src"].ToString();
                            Instance.SetObjectInStore(announcement.ContentMetaData[0].ContentUrl, sources["src"]);
                            announcements.ElementAt(index).ContentMetaData[0].VideoUrl = sources["src"].ToString();

                        }
                        catch (Exception e)
                        {

                        }
                    }

                }
                index++;
            }
        }

        /// <summary>
        /// Single-item version of GetVideosForMastheadAnnouncements, with the same key and https
        /// filter.
        /// </summary>
        public async System.Threading.Tasks.Task GetVideosForMastheadAnnouncement(MastheadAnnouncementData mastheadAnnouncement)
        {
            

                if (mastheadAnnouncement?.ContentMetaData?[0].ContentType != null && (mastheadAnnouncement.ContentMetaData[0].ContentType.Equals("VIDEO") || mastheadAnnouncement.ContentMetaData[0].ContentType.Equals("AUDIO")))
                {

                    if (!string.IsNullOrEmpty(mastheadAnnouncement.ContentMetaData[0].ContentUrl) && Instance.objectStore.ContainsKey(mastheadAnnouncement.ContentMetaData[0].ContentUrl))
                    {
                        mastheadAnnouncement.ContentMetaData[0].VideoUrl = Instance.objectStore[mastheadAnnouncement.ContentMetaData[0].ContentUrl].ToString();

                    }
                    else if (!string.IsNullOrEmpty(mastheadAnnouncement.ContentMetaData[0].ContentUrl) && !Instance.objectStore.ContainsKey(mastheadAnnouncement.ContentMetaData[0].ContentUrl))
                    {
                        var prime = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
                        try
                        {
                            var jsonApiConverter = Locator.CurrentMutable.GetService<IJsonApiConverter>();
                            var videoResponse =
                                await prime.UserInitiated.GetNewVideoFromId("formal", mastheadAnnouncement.ContentMetaData[0].ContentUrl, "announcement", mastheadAnnouncement.Id, Authorize.Instance.getAuthForHeader(false));
                            var jsonVideoResponse = await jsonApiConverter.ExtractJsonContent(videoResponse);

                            var sources = jsonVideoResponse["sources"]?.Where(x => x["src"] != null && x["src"].ToString().StartsWith("https:")).FirstOrDefault();
                            mastheadAnnouncement.ContentMetaData[0].VideoUrl = sources["src"].ToString();
                            Instance.SetObjectInStore(mastheadAnnouncement.ContentMetaData[0].ContentUrl, sources["src"]);
                            mastheadAnnouncement.ContentMetaData[0].VideoUrl = sources["src"].ToString();

                        }
                        catch (Exception e)
                        {

                        }
                    }

                }
           

        }

        public bool IsUrlPost(string text)
        {

            // A post counts as a URL post when the detector finds a link in its text; null or
            // empty text has none.
            string url = platformServices.DetectFirstPostUrl(text);
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            else
            {
                return true;
            }

        }

        /// <summary>
        /// An empty or null id does nothing; otherwise the board page is pushed onto the stack.
        /// </summary>
        public void NavigateToBoardPage(string boardId)
        {
            if (!string.IsNullOrEmpty(boardId))
            {
                Locator.Current.GetService<INavigationService>().PushAsync(new BoardViewModel(boardId));
            }
        }

        /// <summary>
        /// Opens the post modally; showKeyboard is passed to the view model. An empty id does
        /// nothing.
        /// </summary>
        public void NavigateToViewPostPage(string postId, bool showKeyboard = false)
        {
            if (!string.IsNullOrEmpty(postId) )
            {
                 Locator.Current.GetService<INavigationService>().PushModalAsync(new ViewPostViewModel(postId, showKeyboard));
            }
        }

        /// <summary>
        /// Opens the replies for a comment modally; an empty id does nothing.
        /// </summary>
        public void NavigateToRepliesPage(string commentId)
        {
            if (!string.IsNullOrEmpty(commentId))
            {
                Locator.Current.GetService<INavigationService>().PushModalAsync(new ViewRepliesViewModel(commentId));
            }
        }

        /// <summary>
        /// Refreshes whichever of the three page types is on top; any other page is left alone.
        /// </summary>
        public void RefreshPostDelete()
        {
            var _page = Locator.Current.GetService<INavigationService>().GetCurrentPage();
            if (_page != null && _page.GetType().Equals(typeof(MyBoardsPage)))
            {
                (_page as MyBoardsPage).RefreshPage();
            }
            else if (_page != null && _page.GetType().Equals(typeof(BoardPage)))
            {
                (_page as BoardPage).RefreshPage();
            }
            else if (_page != null && _page.GetType().Equals(typeof(SearchPage)))
            {
                (_page as SearchPage).RefreshSocialPage();
            }
        }

        /// <summary>
        /// Refreshes the post view only when it is the top modal page.
        /// </summary>
        public void RefreshCommentDelete()
        {
            var modalPage = Locator.Current.GetService<INavigationService>().GetCurrentModalPage();
            if (modalPage != null && modalPage is ViewPostPage)
            {
                (modalPage as ViewPostPage).RefreshPage();
            }
        }

        /// <summary>
        /// Refreshes the replies view only when it is the top modal page.
        /// </summary>
        public void RefreshReplyDelete()
        {
            var modalPage = Locator.Current.GetService<INavigationService>().GetCurrentModalPage();
            if (modalPage != null && modalPage is ViewRepliesPage)
            {
                (modalPage as ViewRepliesPage).RefreshPage();
            }
        }
        /// <summary>
        /// Expects the extension with its leading dot. Example: ".JPG" gives "jpg", which is Image;
        /// unknown or empty input gives Document.
        /// </summary>
        public String GetMediaPostType(string fileExtension)
        {
            var resourceType = "Document";
            if (String.IsNullOrEmpty(fileExtension))
            {
                return resourceType;
            }
            // Substring(1) drops the first character, which assumes a leading dot.
            var fileExt = fileExtension.Substring(1).ToLower(); // Ex. .jpg
            switch (fileExt)
            {
                //Document
                case "pdf":
                case "doc":
                case "docx":
                case "ppt":
                case "pptx":
                case "xls":
                case "xlsx":
                    resourceType = "Document";
                    break;
                //Video
                case "mp4":
                case "mpg":
                case "mpeg":
                case "m4v":
                case "mov":
                case "wmv":
                case "f4v":
                case "asf":
                case "3gp":
                case "3g2":
                case "avi":
                case "h264":
                    resourceType = "Video";
                    break;
                //Audio
                case "mp3":
                case "amr":
                case "m4a":
                case "wav":
                case "wma":
                case "aac":
                    resourceType = "Audio";
                    break;
                //Image
                case "jpg":
                case "jpeg":
                case "png":
                case "bmp":
                case "gif":
                    resourceType = "Image";
                    break;
            }
            return resourceType;
        }

        /// <summary>
        /// Accepts a bare extension or a full file name. Example: "a.b.mp4" and "mp4" both give
        /// "mp4". The cases fall through, so every listed document, video, audio and image type
        /// gives true.
        /// </summary>
        public bool IsMediaSupported(String fileExtension)
        {


            string fileExt = "";
            try
            {
                // LastIndexOf returns -1 without a dot, so +1 keeps the whole text; null throws
                // and the catch returns false.
                fileExt = fileExtension.Substring(fileExtension.LastIndexOf('.') + 1);
            }catch(Exception e)
            {
                return false;
            }
            // Compared lower-case, so ".PDF" is accepted.
            switch (fileExt.ToLower())
            {
                //Document
                case "pdf":
                case "doc":
                case "docx":
                case "ppt":
                case "pptx":
                case "xls":
                case "xlsx":
                    //Video
                    
                case "mp4":
                case "mpg":
                case "mpeg":
                case "m4v":
                case "mov":
                case "wmv":
                case "f4v":
                case "asf":
                case "3gp":
                case "3g2":
                case "avi":
                case "h264":
                    
                //Audio
                case "mp3":
                case "amr":
                case "m4a":
                case "wav":
                case "wma":
                case "aac":
                    //Image
                case "jpg":
                case "jpeg":
                case "png":
                case "bmp":
                case "gif":
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// A narrower list than IsMediaSupported: only pdf, doc, docx, jpg, jpeg, png and gif can
        /// be submitted.
        /// </summary>
        public bool IsMediaSupportedForSubmission(String fileExtension)
        {
            string fileExt = "";
            try
            {
                fileExt = fileExtension.Substring(fileExtension.LastIndexOf('.') + 1);
            }catch(Exception e)
            {
                return false;
            }
            // Same extraction as IsMediaSupported, so "x.DOCX" gives true and "x.ppt" gives false.
            switch (fileExt.ToLower())
            {
                //Document
                case "pdf":
                case "doc":
                case "docx":
                //Image
                case "jpg":
                case "jpeg":
                case "png":
                case "gif":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Tracks the visit, marks home as no longer the current tab, and pushes the search page.
        /// </summary>
        public void openSearchPage()
        {
            var platformServices = (Xamarin.Forms.DependencyService.Get<IPlatformServices>());
            platformServices.trackState1("SearchPageVisited", null);
            var navigationService = Splat.Locator.Current.GetService<INavigationService>();
            IsHomeTabCurrentTab = false;
            var page = navigationService.GetCurrentPage();
            // From the boards page, the search view model is created with true; from anywhere
            // else, with false.
            if (page != null && page.GetType() == typeof(MyBoardsPage))
            {
                navigationService.PushAsync(new SearchPageViewModel(true));
            }
            else
            {
                navigationService.PushAsync(new SearchPageViewModel(false));
            }

        }

        public void SwitchNetwork()
        {
            MessagingCenter.Send<string>("", "SwitchNetwork");
        }

        /// <summary>
        /// Example: "ja-JP" gives "ja"; "en-GB" is not in the table and gives "en"; a null locale
        /// is treated as "en-US".
        /// </summary>
        public string GetCurrentLocaleInTwoChars()
        {
            // The locale is read fresh on each call.
            var uiLocale = DataStore.Instance.getUserUILocale() ?? "en-US"; ;
            var localeInTwo = "en";
            if (localeMap.ContainsKey(uiLocale))
            {
                localeInTwo = localeMap[uiLocale];
            }
            return localeInTwo;
        }

        /// <summary>
        /// Stored in memory only; it starts false.
        /// </summary>
        public bool PlayerAlreadyLaunched()
        {
            return _isPlayerAlreadyLaunched;
        }

        public void SetPlayerAlreadyLaunched(bool val)
        {
            _isPlayerAlreadyLaunched = val;
        }

        /// <summary>
        /// Reads the in-memory value; setIsSocialEnabled is what also stores it.
        /// </summary>
        public bool isSocialEnabled()
        {
            return _isSocialEnabled;
        }

        /// <summary>
        /// Saves "Enabled" or "Disabled" under SOCIAL_STATUS on every call as well as in memory.
        /// </summary>
        public void setIsSocialEnabled(bool status)
        {
            _isSocialEnabled = status;
            ISecuredDataProvider secureProvider = DependencyService.Get<ISecuredDataProvider>();
            if (status == true)
                secureProvider.StoreRecord(Helper.SOCIAL_STATUS, "Enabled");
            else
                secureProvider.StoreRecord(Helper.SOCIAL_STATUS, "Disabled");
        }

        /// <summary>
        /// The text comes from the current resource culture.
        /// </summary>
        public string cancelButtonText()
        {
            return Strings.Cancel;
        }



        /// <summary>
        /// Null until setStoredAccountInfo runs, and again after Signout.
        /// </summary>
        public AccountInfo getStoredAccountInfo()
        {

            return _accountInfo;
        }

        /// <summary>
        /// With no account stored, offline use counts as enabled.
        /// </summary>
        public bool getEnableOffline()
        {
            return _accountInfo == null ? true : _accountInfo.EnableOffline;
        }

        /// <summary>
        /// The setter does not touch currentTheme, so a theme name read earlier keeps being used
        /// for tile colours.
        /// </summary>
        public void setStoredAccountInfo(AccountInfo ai)
        {
            _accountInfo = ai;
        }

        public string getAppVersion()
        {
            return DependencyService.Get<IPlatformServices>().GetAppVersion();
        }

        /// <summary>
        /// For each of the two cached filter pages that exists, installs a fresh view model for its
        /// key and resets it against page. A cache entry that is missing is skipped. The cached
        /// objects must be the expected page types, since the casts are unchecked.
        /// </summary>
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

        /// <summary>
        /// True when the account's DisabledApps contains "mobile"; no account, or no list, gives
        /// false.
        /// </summary>
        public bool IsDisabledApp()
        {
            AccountInfo ai = DataStore.Instance.getAccountInfoIfExistsSync();
            if (ai != null && ai.DisabledApps != null)
            {
                if (ai.DisabledApps.Contains("mobile"))
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Starts five cache saves, under full server URLs, without awaiting them, then awaits
        /// CheckAndStoreBCov. Signed out, it does nothing.
        /// </summary>
        public async Task DownloadMetaInfo()
        {
            if (Authorize.Instance.isAuthorized())
            {
                var baseUrl = Paths.getBLServerHostName();
                var apiService = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();

                // USER_INFO_WITH_ACCOUNT starts with "/", so this key is "<host>/primeapi/...".
                DataStore.Instance.SaveAsCache(baseUrl + USER_INFO_WITH_ACCOUNT, () => { return apiService.UserInitiated.GetUserWithAccountDetails(Authorize.Instance.getAuthForHeader(false)); }, false);
                // The same response cached again under "<host>//primeapi/...", so both spellings
                // of the URL have an entry.
                DataStore.Instance.SaveAsCache(baseUrl + "/" + USER_INFO_WITH_ACCOUNT, () => { return apiService.UserInitiated.GetUserWithAccountDetails(Authorize.Instance.getAuthForHeader(false)); }, true);
                // The ACCOUNT_INFO key is filled with the response of GetBrightCoveMetaData.
                DataStore.Instance.SaveAsCache(baseUrl + ACCOUNT_INFO, () => { return apiService.UserInitiated.GetBrightCoveMetaData(Authorize.Instance.getAuthForHeader(false)); }, false);
                DataStore.Instance.SaveAsCache(baseUrl + ADDITIONAL_ACCOUNT_INFO, () => { return apiService.UserInitiated.GetAccountInfo(Authorize.Instance.getAuthForHeader(false)); }, false);
                DataStore.Instance.SaveAsCache(baseUrl + USER_INFO, () => { return apiService.UserInitiated.GetUserDetails(Authorize.Instance.getAuthForHeader(false)); }, false);
                // Only this step is awaited; the saves above may still be running when the method
                // returns.
                await CheckAndStoreBCov();
            }
        }

        /// <summary>
        /// Fetches the BCOV metadata only when the stored record lacks BRIGHTCOVE_ACCOUNT_ID, then
        /// stores every field of the response as strings under the BCOV record. Any failure is
        /// ignored; Unit is returned for reactive use.
        /// </summary>
        public async Task<Unit> CheckAndStoreBCov()
        {
            try
            {
                ISecuredDataProvider secureProvider = DependencyService.Get<ISecuredDataProvider>();
                // Once the id is stored, later calls do not ask the server again.
                if (!secureProvider.Retreive(PROVIDER_NAME, BRIGHTCOVE_KEY).ContainsKey("BRIGHTCOVE_ACCOUNT_ID"))
                {
                    var apiService = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();
                    var convertService = Locator.Current.GetService<IJsonApiConverter>();
                    var response = await apiService.UserInitiated.GetBrightCoveMetaData(Authorize.Instance.getAuthForHeader(false));
                    response.EnsureSuccessStatusCode();
                    var result = await convertService.ExtractJsonContent(response);
                    // Every value in the response must convert to a string, or the conversion
                    // throws into the catch.
                    Dictionary<string, string> dict = result.ToObject<Dictionary<string, string>>();
                    secureProvider.Store(BRIGHTCOVE_KEY, PROVIDER_NAME, dict);
                }

            }
            catch (Exception ex)
            {
            }
            return Unit.Default;
        }

        /// <summary>
        /// Reads the id from secure storage until a stored id is found, then keeps it in memory for
        /// later calls.
        /// </summary>
        public string GetBrightCoveId()
        {
            // Until an id has been found, every call reads secure storage again.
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

        /// <summary>
        /// Read and cached like GetBrightCoveId, from the BRIGHTCOVE_ACCOUNT_POLICY field.
        /// </summary>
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

            // Always prefixed with "BCOV-Policy ".
            return "BCOV-Policy " + _bCovPolicy;
        }

        /// <summary>
        /// Asks for the current player URL and compares it with the one cached under "player". When
        /// they differ, it starts a native download of player.zip into the root folder and unpacks
        /// the bundled media player from assets into the offline video folder.
        /// </summary>
        public async Task DownloadPlayerAtLaunch()
        {
            IPlatformServices dm = DependencyService.Get<IPlatformServices>();
            IPlatformDownloadManager nativedm = DependencyService.Get<IPlatformDownloadManager>();
            var service = Locator.Current.GetService<IPrimeApiService<INonAuthPrimeApi>>();
            string playerUrl = await service.UserInitiated.GetPlayerPathUrl();
            var playerLocalUrl = await DataStore.Instance.GetFromCache("player", "");
            var cpRootFolder = dm.getCPRootFolder();
            // Held while the download starts and the bundled zip is unpacked; UnzipFromStream
            // takes the same lock again on this thread.
            lock (lockObject)
            {
                // An unchanged URL skips both the download and the unpack.
                if (!string.Equals(playerLocalUrl, playerUrl))
                {
                    // The new URL is cached only when the download completes, so a failed download
                    // leaves the old value and is tried again on the next launch.
                    nativedm.Download(playerUrl, cpRootFolder, "player.zip", true, "CaptivatePrimePlayer")
                        .Subscribe(x => { }, e => { }, async () =>
                         {
                             await DataStore.Instance.SaveAsCache("player", playerUrl);
                         });
                    // A missing asset gives a null stream, and the unpack is skipped.
                    using (Stream s = dm.getFromAssetFolder("cdn/mediaelementplayer.zip"))
                    {
                        using (var streamToReadFrom = new MemoryStream())
                        {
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

        /// <summary>
        /// True when the text contains an "errors": member; null gives false.
        /// </summary>
        public bool ContainsMetaError(string result)
        {
            if (result == null)
                return false;
            return result.Contains(@"""errors"":");
        }


        /// <summary>
        /// Fetches unread announcements with a new HttpClient and the JSON:API Accept header,
        /// stores the parsed page under "announcements_0", and returns the raw body. A failure or
        /// non-success status returns "{\"data\":[]}", which callers parse as no announcements.
        /// </summary>
        public async Task<string> GetAsyncAnnouncementsHttpCall()
        {
            try
            {
                // The base address is the server host; the relative ANNOUNCEMENT_INFO path is
                // resolved against it.
                using (HttpClient client = new HttpClient()
                {
                    BaseAddress = new Uri(Paths.getBLServerHostName()),
                    DefaultRequestHeaders = { Accept = { new MediaTypeWithQualityHeaderValue("application/vnd.api+json") } }
                })
                {

                    // Added without validation, so the header value is sent as it is.
                    client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", Authorize.Instance.getAuthForHeader(false));

                    var userId = Authorize.Instance.getUserID();
                    var userLocale = Helper.Instance.GetPreferredLanguage();
                    var url = ANNOUNCEMENT_INFO.Replace("{userId}", userId).Replace("{userLocale}", userLocale);
                    // .Result blocks this thread until the response arrives.
                    using (HttpResponseMessage response = client.GetAsync(url).Result)
                    {

                        if (response.IsSuccessStatusCode)
                        {
                            // GetAsync buffers the response content by default, so the converter
                            // below can read the same content again.
                            var notifications = response.Content.ReadAsStringAsync().Result;
                            // The parsed page is stored under the same key that
                            // fetchLatestAnnouncements converts to.
                            var paginatedAnnouncements = await jsonApiConverter.ConvertPaginatedObject<PushNotificationData>(response, "announcements_0", Helper.Instance.TokenSource);
                            Helper.Instance.SetObjectInStore("announcements_0", paginatedAnnouncements);
                            return notifications;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                
            }
            // The empty page keeps callers from having to handle null.
            return "{\"data\":[]}";
        }

        /// <summary>
        /// Stores the count and, on the main thread, shows the header indicator for a positive
        /// count or hides it for 0; a negative value sends nothing.
        /// </summary>
        public void setUnreadAnnouncementCount(int val)
        {
            _unreadAnnouncementCount = val;
            Device.BeginInvokeOnMainThread(() =>
            {
                // Sent from the main thread so listeners can change the header directly.
                if (val > 0)
                    MessagingCenter.Send<string>("", "ShowAnnOnHeader");
                else if (val == 0)
                    MessagingCenter.Send<string>("", "HideAnnFromHeader");
            });
        }

        /// <summary>
        /// Returns the count last stored by setUnreadAnnouncementCount.
        /// </summary>
        public int getUnreadAnnouncementCount()
        {
            return _unreadAnnouncementCount;
        }

        /// <summary>
        /// Example: 3 unread gives the label followed by " (3)"; 0 gives the label alone.
        /// </summary>
        public string AnnouncementMenuString()
        {
            if (_unreadAnnouncementCount == 0)
                return Strings.Announcements;
            return Strings.Announcements + " (" + _unreadAnnouncementCount.ToString() + ")";
        }

        /// <summary>
        /// Fills the {{{nameN}}} and {{nameN}} placeholders with the Nth model name. Example:
        /// "Course {{{name0}}} ready" with ["Intro"] gives "Course Intro ready". A null name list
        /// throws and the default notification message is returned.
        /// </summary>
        public string parseNotifData(PushNotificationData payload, string notifMessage)
        {
            try
            {
                List<string> modelNames = payload.ModelNames;
                string message = notifMessage;
                int index = 0;
                foreach (string name in modelNames)
                {
                    // Triple braces are replaced first; doing the double-brace pass first would
                    // leave "{Intro}" behind.
                    message = message.Replace("{{{name" + index.ToString() + "}}}", name);
                    message = message.Replace("{{name" + index.ToString() + "}}", name);
                    index++;
                }
                return message;
            }
            catch (Exception ex)
            {
                // Returned for any failure, including a null message.
                return Strings.DefaultNotificationMessage;
            }
        }

        /// <summary>
        /// Light when the weighted sum 0.299R + 0.587G + 0.114B of the brand colour is at least
        /// 128. Missing account, theme or colour gives true.
        /// </summary>
        public bool isBackgroundColorLight()
        {
            AccountInfo accountInfo = Helper.Instance.getStoredAccountInfo();
            try
            {
                string brandColor = JObject.Parse(accountInfo.ThemeData)["brandColor"].ToString();
                int red, green, blue;
                // Short "#RGB" form: each digit is doubled, so "#abc" becomes aa, bb, cc.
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
                // Example: "#808080" gives 128 and counts as light; "#1e1e1e" gives 30 and counts
                // as dark.
                if (red * 0.299 + green * 0.587 + blue * 0.114 >= 128d)
                    return true;
                return false;
            }
            catch (Exception ex)
            {
                // Any parse failure also counts as light.
                return true;
            }
        }

        /// <summary>
        /// Holds whatever setiOSDeviceToken stored last.
        /// </summary>
        public string iOSDeviceToken()
        {
            return _iOSDeviceToken;
        }

        public void setiOSDeviceToken(string token)
        {
            _iOSDeviceToken = token;
        }

        /// <summary>
        /// Resolved from the locator on every access, not cached.
        /// </summary>
        private IJsonApiConverter jsonApiConverter
        {
            get
            {
                return Locator.Current.GetService<IJsonApiConverter>();
            }
        }

        /// <summary>
        /// Returns the enum name, e.g. "GRIDVIEW".
        /// </summary>
        public string getCurrentViewMode()
        {          

            return Enum.GetName(typeof(VIEWMODE), platformServices.getCurrentViewMode());
        }

        /// <summary>
        /// Returns 0 in every case.
        /// </summary>
        public int setCurrentViewMode(VIEWMODE viewMode)
        {
            
            platformServices.setCurrentViewMode(viewMode);
            return (0);
        }

        //used to get fileName from url
        public string GetFileNameFromUrl(string url)
        {
            // A relative input is resolved against a fixed absolute base so that LocalPath exists.
            // Only the last path segment is returned, without the query. Example:
            // "a/b/file.pdf?x=1" gives "file.pdf".
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                uri = new Uri(new Uri("https://learning.example/primeapi/v2"), url);
            
            // A URL ending in "/" gives "".
            return Path.GetFileName(uri.LocalPath);
        }

        /// <summary>
        /// Copies the files of a folder, overwriting existing ones, and with copySubDirs recurses
        /// into each subfolder. The source folder must exist, or GetDirectories throws.
        /// </summary>
        public void DirectoryCopy(string sourceDirName, string destDirName,
bool copySubDirs)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            bool exists = dir.Exists;

            // Read before the destination is created, so copying a folder into its own subfolder
            // does not pick up the new folder.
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
                // The true argument overwrites files already at the destination.
                file.CopyTo(temppath, true);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                // Each subfolder is copied into a folder of the same name under the destination.
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }

        /// <summary>
        /// Same request as GetAsyncAnnouncementsHttpCall, but returns the parsed page; any failure
        /// gives null.
        /// </summary>
        public async Task<PaginatedObject<PushNotificationData>> fetchLatestAnnouncements()
        {
            try
            {
                var convertService = Locator.Current.GetService<IJsonApiConverter>();

                using (var client = new HttpClient { BaseAddress = new Uri(Paths.getBLServerHostName()), DefaultRequestHeaders = { Accept = { new MediaTypeWithQualityHeaderValue("application/vnd.api+json") } } })
                {
                    client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", Authorize.Instance.getAuthForHeader(false));

                    var userId = Authorize.Instance.getUserID();
                    var userLocale = Helper.Instance.GetPreferredLanguage();
                    var url = ANNOUNCEMENT_INFO.Replace("{userId}", userId).Replace("{userLocale}", userLocale);
                    // .Result blocks until the response arrives, and the status is not tested
                    // before the conversion.
                    using (var response = client.GetAsync(url).Result)
                    {
                        var pageItem = await convertService.ConvertPaginatedObject<PushNotificationData>(response, "announcements_0", Helper.Instance.TokenSource);
                        return pageItem;
                    }
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }


        /// <summary>
        /// For non-TEXT content, replaces the item with the matching one from the latest page; an
        /// item not on that page becomes null. When the fetch fails, the item passed in is
        /// returned.
        /// </summary>
        public PushNotificationData updateNotificationObjectFromAPI(PushNotificationData notificationData)
        {
            PaginatedObject<PushNotificationData> paginatedAnnouncements = null;
            // A null announcement or content type counts as not TEXT.
            var isHTML = notificationData?.Announcement?.ContentType != "TEXT";
            if (isHTML)
            {
                // .Result blocks the calling thread until the fetch finishes.
                paginatedAnnouncements = fetchLatestAnnouncements().Result;
                if(paginatedAnnouncements != null && paginatedAnnouncements.Data != null)
                notificationData = paginatedAnnouncements.Data.FirstOrDefault(p => p.Id == notificationData?.Id);
            }
            return notificationData;
        }

        /// <summary>
        /// True when every node below the root is a text node.
        /// </summary>
        private bool HtmlIsJustText(HtmlNode rootNode)
        {
            return rootNode.Descendants().All(n => n.NodeType == HtmlNodeType.Text);
        }

        /// <summary>
        /// Example: "hello" gives false; "&lt;b&gt;x&lt;/b&gt;" gives true. Any element or comment
        /// counts.
        /// </summary>
        public bool ContainsHTMLElements(string text)
        {
            HtmlDocument htmlDocument = new HtmlDocument();
            htmlDocument.LoadHtml(text);
            return !HtmlIsJustText(htmlDocument.DocumentNode);
        }

        /// <summary>
        /// Offline it returns false, so offline use is not reported as disabled. Online it asks the
        /// server; offline use is disabled when EnableOffline is false, and any error counts as
        /// disabled.
        /// </summary>
        public async Task<bool> IsOfflineDisabledAsync()
        {
            bool isOfflineDisabled;
            var platformServices = DependencyService.Get<IPlatformServices>();
            // Tested first, so no request is made without a connection.
            if (!platformServices.CheckNetworkConnection())
                return false;
            var apiService = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();

            try
            {
                var acRes = await apiService.UserInitiated.GetAccountInfo(Authorize.Instance.getAuthForHeader(false));
                // This local hides the field, so the stored account is not changed.
                var _accountInfo = await jsonApiConverter.Convert<AccountInfo>(acRes);
                // A null result makes Equals throw into the catch, which also gives true.
                isOfflineDisabled = _accountInfo.Equals(null) ? true : !_accountInfo.EnableOffline;

            }
            catch (Exception ex) { isOfflineDisabled = true; }
            return isOfflineDisabled;
        }

        /// <summary>
        /// A "?access_token" query is cut off entirely; an "&amp;access_token=..." pair is removed
        /// and the rest kept. Example: "u?a=1&amp;access_token=t&amp;b=2" gives "u?a=1&amp;b=2";
        /// "u?access_token=t&amp;b=2" gives "u". The url must not be null.
        /// </summary>
        public string RemoveAccessToken(string url)
        {
            string result = url;
            if (result.Contains("access_token"))
            {
                // The whole query is dropped, including any parameters after the token.
                if (result.Contains("?access_token"))
                {
                    result = result.Substring(0, result.IndexOf("?"));
                }
                else if (result.Contains("&access_token"))
                {
                    // remainder starts after the "&", so its first "&" marks the end of the token
                    // pair.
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

        /// <summary>
        /// Opens the announcement page modally only when a home screen is on top of the stack.
        /// </summary>
        private async void ShowAnnouncementPageIfOnHomeScreen()
        {
            var navigationService = Locator.Current.GetService<INavigationService>();
            List<Page> navStack = navigationService.GetNavStack();
            if (navStack != null && navStack.Count > 0)
            {
                var topPageType = navStack[navStack.Count - 1].GetType();
                // Both home layouts count.
                if (topPageType == typeof(HomeScreenImmersive) || topPageType == typeof(HomeScreen))
                {
                    navigationService.PushModalAsync(new AnnouncementPageViewModel(null, "Auto Popup"));
                    IsHomeTabCurrentTab = false;
                }
            }
        }

        /// <summary>
        /// Asks first; declining clears the opened flag so a later check can show announcements
        /// again.
        /// </summary>
        private async void ConfirmAndShowAnnouncementPage()
        {
            if (await platformServices.ShowAlert(Strings.Notification, Strings.NewAnnouncementNotice, Strings.Open, Strings.ReadLater))
            {
                Locator.Current.GetService<INavigationService>().PushModalAsync(new AnnouncementPageViewModel(null, "Auto Popup"));
                IsHomeTabCurrentTab = false;
            }
            else
            {
                // Cleared only on decline; when the page opens, the flag stays set while it is
                // shown.
                Helper.Instance.SetIsAnnouncementPageOpened(false);
            }
        }

        /// <summary>
        /// Names returned by getCurrentViewMode; Signout sets GRIDVIEW.
        /// </summary>
        public enum VIEWMODE
        {
            GRIDVIEW,
            LISTVIEW
        }

        public enum Languages
        {
            FirstLang,
            SecondLang,
            ThirdLang,
            FourthLang
        }

        /// <summary>
        /// Filled by ParseAndStoreDeepLinkResult and read by NavigateToDeepLink. The ids are digit
        /// strings; loType is one of the tested names or "unknown".
        /// </summary>
        public struct DeepLinkResult
        {
            public string accountId;
            public string userId;
            public string loId;
            public string loType;
            public bool openHomePage;
            public bool openMyLearningPage;
            public bool openCatalogPage;
            public bool isNonLearner;
        }

        /// <summary>
        /// Returns the LO's sub-LOs, followed by the LO itself when it is a course. For each sub-LO
        /// it also loads that sub-LO's modules through the data store.
        /// </summary>
        public async Task<List<LearningObject>> GetSupplementaryTabs(LearningObject lo)
        {
            // A null SubLOs gives an empty list to start from.
            List<LearningObject> subLos = new List<LearningObject>(lo.SubLOs ?? Enumerable.Empty<LearningObject>());
            List<LearningObject> supplementaryLos = new List<LearningObject>();
            foreach (var item in subLos)
            {
                var network = !(Xamarin.Forms.DependencyService.Get<IPlatformServices>().CheckNetworkConnection() && !lo.Type.Equals(LearningObjectType.course));
                var resp = await DataStore.Instance.GetObjectAndUpdate<LearningObject>(Helper.Instance.CreateKey(item.Id), () => FetchFunctions.GetModules(item.Id), network);
                var suppLos = resp?.SupplementaryLOs?.Where(x => x.EnrolledLO!=null).Select(x =>x).ToList();                
            }
            subLos.AddRange(supplementaryLos ?? Enumerable.Empty<LearningObject>());
            var contentLos = lo.SupplementaryLOs?.Where(x => x.EnrolledLO!=null).Select(x=>x).ToList();
            // Compared with LoType, while the network flag above reads lo.Type.
            if (lo.LoType.Equals(LearningObjectType.course))
            {
                subLos.Add(lo);
            }
            return subLos;
        }

        /// <summary>
        /// Media: asks the server for the video info and picks the first https source containing
        /// ".mp4", giving (address, size, false, false), or ("", 0, false, false) when none
        /// matches. A failed request falls through to null. Other content gives (zip address, zip
        /// size, isZip, isPdf); callers store the last item as IsBoxContent.
        /// </summary>
        public async Task<Tuple<string, long, bool, bool>> GetAudioVideoURL(Resource res)
        {
            if (res.ContentType == "VIDEO" || res.ContentType == "AUDIO")
            {
                var apiService = Splat.Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
                try
                {
                    var bcVideoModel = await apiService.UserInitiated.GetNewVideoInfoFromId(
                    "formal",
                    res.Location,
                    "resource",
                    res.InternalResourceId,
                    Authorize.Instance.getAuthForHeader());
                    VideoSource videoUrlObj = null;
                    if (bcVideoModel != null)
                    {
                        // Only https ".mp4" sources are used; other formats are ignored.
                        var sourceList = bcVideoModel.sources.Where(x => x.src != null && x.src.StartsWith("https:") && x.src.Contains(".mp4"));
                        videoUrlObj = sourceList.FirstOrDefault();
                    }
                    return Tuple.Create<string, long, bool, bool>(videoUrlObj?.src ?? "", videoUrlObj != null ? videoUrlObj.size : 0L, false, false);
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // A PDF is a zip address ending in ".pdf" or with ".pdf?" followed by a query.
                // Example: ".../doc.pdf?sig=1" gives (address, size, false, true); ".../pkg.zip"
                // gives (address, size, true, false).
                var pdfHtml = Regex.Matches(res.ContentZipUrl ?? string.Empty, @"\.pdf\?.*$").Count == 1 || Regex.Matches(res.ContentZipUrl ?? string.Empty, @"\.pdf$").Count == 1;
                return Tuple.Create(res?.ContentZipUrl, res?.ContentZipSize ?? 0, !pdfHtml, pdfHtml);
            }
            // Reached only when the media request threw.
            return null;
        }

        /// <summary>
        /// Only one check runs at a time: the opened flag is tested and set under
        /// announcementPageLock. The method counts unread items that carry an announcement and
        /// updates the header count, then shows nothing, opens the page, or asks first.
        /// </summary>
        public async Task GetUnreadAnnouncementsOnHomeScreenAppear(bool showDialog)
        {
            // A check already under way, or a page already open, makes this call return at once.
            lock (announcementPageLock)
            {
                if (!Helper.Instance.IsAnnouncementPageOpened())
                    Helper.Instance.SetIsAnnouncementPageOpened(true);
                else
                    return;
            }
            var jsonResponse = await Helper.Instance.GetAsyncAnnouncementsHttpCall();
            var unreadAnnouncements = 0;
            // The empty fallback body parses to zero announcements.
            JToken json = JToken.Parse(jsonResponse);
            // Items are counted only if their attributes include an announcement member.
            foreach (var a in json.Children<JProperty>().FirstOrDefault(x => x.Name == "data").Value.Children())
            {
                if (((JObject)a.Children<JProperty>().FirstOrDefault(x => x.Name == "attributes").Value).ContainsKey("announcement"))
                    unreadAnnouncements++;
            }
            // Without a dialog, stays quiet unless the count has grown past the session count.
            // Example: session count 2 and 2 unread return with the flag cleared; 3 unread
            // continue.
            if (unreadAnnouncements <= Helper.Instance.AnnouncementsCountInSession() && !showDialog)
            {
                Helper.Instance.SetIsAnnouncementPageOpened(false);
                return;
            }                
            // Updated before the page decision, so the header shows the count even when no page
            // opens.
            setUnreadAnnouncementCount(unreadAnnouncements);

            // Zero unread clears the flag so later checks can run.
            if (json != null && unreadAnnouncements == 0)
                Helper.Instance.SetIsAnnouncementPageOpened(false);
            else if (json != null && unreadAnnouncements != 0 && !showDialog && !IsHamburgerMenuOpened())
                Device.BeginInvokeOnMainThread(async () =>
                {
                    var navigationService = Splat.Locator.CurrentMutable.GetService<INavigationService>();
                    var stack = navigationService.GetNavStack();
                    // Opens the page only when a home screen is on top at the moment the main
                    // thread runs this.
                    if (stack != null && stack.Count > 0 && ((stack[stack.Count - 1].GetType() == typeof(HomeScreenImmersive)) || (stack[stack.Count - 1].GetType() == typeof(HomeScreen))))
                    {
                        navigationService.PushModalAsync(new AnnouncementPageViewModel(null, "Auto Popup"));
                        IsHomeTabCurrentTab = false;
                    }
                });
            else if (json != null && unreadAnnouncements != 0 && showDialog && !IsHamburgerMenuOpened())
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // The flag is cleared only if the user declines.
                    var result = await platformServices.ShowAlert(Strings.Notification, Strings.NewAnnouncementNotice, Strings.Open, Strings.ReadLater);
                    if (result)
                    {
                        Splat.Locator.CurrentMutable.GetService<INavigationService>().PushModalAsync(new AnnouncementPageViewModel(null, "Auto Popup"));
                        IsHomeTabCurrentTab = false;
                    }
                    else
                    {
                        Helper.Instance.SetIsAnnouncementPageOpened(false);
                    }
                });
        }

        /// <summary>
        /// The courses and job aids an item needs offline: a course or job aid is its own, and a
        /// learning program or certification needs every course and job aid under it, nested
        /// programs included, each once.
        /// </summary>
        public async Task<List<LearningObject>> GetAllDependentCourses(LearningObject lo)
        {
            var courses = new List<LearningObject>();
            await AddDependentCourses(lo, courses, new HashSet<string>());
            return courses;
        }

        private async Task AddDependentCourses(LearningObject lo, List<LearningObject> courses, HashSet<string> seen)
        {
            // seen stops a program reached twice, or a loop of programs, from being walked again;
            // an LO without an id is skipped.
            if (lo?.Id == null || !seen.Add(lo.Id))
            {
                return;
            }
            // Courses and job aids are leaves and are added as they are.
            if (lo.LoType == LearningObjectType.course || lo.LoType == LearningObjectType.jobAid)
            {
                courses.Add(lo);
                return;
            }
            List<LearningObject> subLos;
            if (lo.SubLOs == null)
            {
                return;
            }
            // The snapshot is taken under the list's lock; the awaits below then work on the copy,
            // since a lock cannot be held across await.
            lock (lo.SubLOs)
            {
                subLos = lo.SubLOs.ToList();
            }
            bool online = DependencyService.Get<IPlatformServices>()?.CheckNetworkConnection() ?? false;
            foreach (var sub in subLos)
            {
                if (sub?.Id == null)
                {
                    continue;
                }
                // Leaves, and programs whose items are already loaded, are walked directly.
                if (sub.LoType == LearningObjectType.course || sub.LoType == LearningObjectType.jobAid || sub.SubLOs != null)
                {
                    await AddDependentCourses(sub, courses, seen);
                    continue;
                }
                // A nested program listed without its own items is loaded first.
                string subId = sub.Id;
                // Loaded under CreateKey(subId) with GetSubLo; the copy in subId keeps the lambda
                // bound to this item's id.
                var full = await DataStore.Instance.GetObjectAndUpdate<LearningObject>(CreateKey(subId), () => FetchFunctions.GetSubLo(subId), !online);
                // Falls back to the listed item when loading gives nothing with items; that item
                // has no SubLOs, so it adds nothing.
                await AddDependentCourses(full?.SubLOs != null ? full : sub, courses, seen);
            }
        }

        /// <summary>
        /// After a 3000 ms delay, either a pending deep link is consumed and opened on the main
        /// thread, or, when the app was not launched from a deep link, unread announcements are
        /// checked. The launch flag is cleared in both cases.
        /// </summary>
        public void FollowDeepLinkAfterSignIn()
        {
            // Runs on a pool thread, and the caller returns at once.
            Task.Run(async () => {
                await Task.Delay(3000);
                if (IsAppOpenedFromDeepLink())
                {
                    SetIsAppOpenedFromDeepLink(false);
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        NavigateToDeepLink(GetDeepLinkUrl());
                    });
                }
                else if (!IsAppOpenedFromDeepLink() && !isAppLaunchedFromDeepLink)
                {
                    // No pending link and not started from one: checks announcements without a
                    // dialog.
                    await CheckForUnreadAnnouncements(false);
                }
                // Cleared at the end in every case, so the next sign-in check starts fresh.
                isAppLaunchedFromDeepLink = false;
            });
        }

        /// <summary>
        /// Looks for unread announcements and shows them (showDialog asks first); skipped when
        /// signed out or offline.
        /// </summary>
        public async Task CheckForUnreadAnnouncements(bool showDialog)
        {
            if (!Authorize.Instance.isAuthorized() || !(DependencyService.Get<IPlatformServices>()?.CheckNetworkConnection() ?? false))
            {
                return;
            }
            try
            {
                await GetUnreadAnnouncementsOnHomeScreenAppear(showDialog);
            }
            catch (Exception)
            {
                // A failed check must not keep later checks from opening the page.
                SetIsAnnouncementPageOpened(false);
            }
        }

        /// <summary>
        /// Keeps a home screen recommendation category: the three with their own slot go there,
        /// any other is saved under "homescreen_reco_" and its name.
        /// </summary>
        public void SetCategoryData(string category, PaginatedObject<Recommendation> data)
        {
            // Categories are matched as exact strings.
            switch (category)
            {
                case "peer_based":
                    SetRecoPeerData(data);
                    break;
                case "admin_generated":
                    SetRecoAdminData(data);
                    break;
                case "skill_based":
                    SetRecoSkillData(data);
                    break;
                default:
                    // Example: category "trending" is saved under "homescreen_reco_trending"; no
                    // has-flag is set for these categories.
                    Task.Run(async () => await DataStore.Instance.SaveHomeScreenData<PaginatedObject<Recommendation>>("homescreen_reco_" + category, data));
                    break;
            }
        }

        /// <summary>
        /// Keeps the recently viewed list in the object store and saves it for the next start.
        /// </summary>
        public void SetRecentlyViewedData(ReactiveList<LearningObject> data)
        {
            // Kept in memory under the same key as the save, so the current session reads it
            // without loading.
            SetObjectInStore("homescreen_recentlyViewed", data);
            Task.Run(async () => await DataStore.Instance.SaveHomeScreenData<ReactiveList<LearningObject>>("homescreen_recentlyViewed", data));
        }

        /// <summary>
        /// True when the learning server answers within five seconds, whatever the status.
        /// </summary>
        public async Task<bool> CheckInternetConnectionTest()
        {
            try
            {
                // A HEAD request keeps the answer small; SendAsync does not throw for error status
                // codes, so only a timeout or a failed connection gives false.
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                using (var request = new HttpRequestMessage(HttpMethod.Head, Paths.getBLServerHostName()))
                using (await client.SendAsync(request))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Where a module's offline content is and how big it is: (address, size, isZip,
        /// isBoxContent), or null when it cannot be found.
        /// </summary>
        public async Task<Tuple<string, long, bool, bool>> GetOfflineResourceAndSize(Resource res)
        {
            return await GetAudioVideoURL(res);
        }

        /// <summary>
        /// Replaces a null result with (null, 0, false, false), so getOfflineModuleDetails can read
        /// each item without a null check.
        /// </summary>
        private async Task<Tuple<string, long, bool, bool>> getOfflineResourceAndSize(Resource res)
        {
            return await GetAudioVideoURL(res) ?? Tuple.Create<string, long, bool, bool>(null, 0L, false, false);
        }

        /// <summary>
        /// The home masthead's state, kept for the app's run.
        /// </summary>
        public HomeScreenMasthead homeScreenMasthead { get; } = new HomeScreenMasthead();
    }
}
