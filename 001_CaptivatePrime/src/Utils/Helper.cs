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
using CaptivatePrime.Commands;
using System.Threading;
using System.Collections.Generic;
using Splat;
using Plugin.DownloadManager;
using System.Globalization;
using Plugin.Connectivity;
using System.Collections.Concurrent;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Views;
using CaptivatePrime.Views.LearningActivity;
using CaptivatePrime.Views.Users;
using CaptivatePrime.Views.Feedback;
using CaptivatePrime.Views.LearningActivity.DiscussionBoard;
using CaptivatePrime.Views.LearningActivity.ProgressBoard;
using Microsoft.AppCenter.Crashes;
using System.Reactive.Concurrency;
using FFImageLoading.Svg.Forms;
using FFImageLoading.Forms;
using PanCardView.Controls;
using Newtonsoft.Json.Linq;

namespace CaptivatePrime.Utils
{
    public partial class Helper
    {
        /// <summary>
        /// The constructor is private, so this eagerly created instance is the only one; it is
        /// reached through Instance.
        /// </summary>
        private static readonly Helper instance = new Helper();
        private IPlatformServices platformServices;

        public ReactiveCommand<System.Reactive.Unit, string> GetCacheInfo { get; protected set; }

        public ReactiveCommand<System.Reactive.Unit, LearningObject> GetCacheLOInfo { get; protected set; }

        public ReactiveCommand<System.Reactive.Unit, UserInfo> SetUserLocale { get; protected set; }

        public static IFastCellCache FastCellCache { get; set; }

        static object lockObject = new object();

        static string PROVIDER_NAME = "captivatePrimeMobile";

        static string SEARCH_RESULTS = "SearchResults";

        public static string SOCIAL_STATUS = "SocialStatus";

        public static string EXTENSION_LOCALE = "ExtensionLocale";

        public static string EXTENSION_TERMINOLOGIES = "ExtensionTerminologies";

        /// <summary>
        /// There are four fixed slots, all starting as null: 0 is the device language, 1 the user
        /// UI locale, 2 the current UI culture and 3 the account locale.
        /// </summary>
        private static List<string> langPrefrences = new List<string>(new string[4]);

        private static ConcurrentDictionary<string, IViewFor> CachedPages = new ConcurrentDictionary<string, IViewFor>();

        static bool hasSignedIn = false;

        private static string currentRunningOfflineLOId = "";

        private bool checkForLOLLater = false;

        private bool isAlreadyCheckngForLOL = false;

        private bool isAppOpenedFromDeepLink = false;

        public static bool isAppLaunchedFromDeepLink = false;

        private int _announcementsCountInSession = 0;

        public DeepLinkResult deepLinkResult;

        private int appOrientation;

        public System.Threading.CancellationTokenSource UploadCancellationTokenSource { get; set; }

        private int MainThreadId;

        private bool _shouldShowEffectiveness = false;

        public bool IsSocialChecked { get; set; }

        private string deepLinkUrl = "";

        private bool _isSocialEnabled = false;

        private AccountInfo _accountInfo = null;
        private string _playerLaunchedFrom = "Course";

        public static DateTime starttime;

        public static DateTime endtime;

        public bool IsLODownloaded;

        public string _latestPlayerPath;

        public static string ANNOUNCEMENT_INFO = "primeapi/v2/users/{userId}/userNotifications?page[limit]=10&read=false&announcementsOnly=true&language={userlocale}";

        private static string BRIGHTCOVE_KEY = "BCOVKey";

        private static string _bCovKey = "";

        private static string _bCovPolicy = "";

        private bool isAnnouncementPageOpened;

        public static readonly object announcementPageLock = new object();

        public bool ShouldHideStatus;

        private string _avatarUrl;

        private string _userName;

        public bool IsImmersive;

        public bool BoardPageLoaded;

        public bool QRScannedPageIsActive;

        public bool SchemeRegistered;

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

        public ConcurrentDictionary<string, object> objectStore = new ConcurrentDictionary<string, object>();

        public IDictionary<string, object> tempObjectStore = new Dictionary<string, object>();

        public IDictionary<string, CancellationTokenSource> tokenStore = new Dictionary<string, CancellationTokenSource>();

        public IDictionary<string, string> singularNames = new Dictionary<string, string>();

        public IDictionary<string, string> pluralNames = new Dictionary<string, string>();

        public CancellationTokenSource TokenSource = new CancellationTokenSource();

        public List<Task> taskList = new List<Task>();

        public Dictionary<string, int> retryCount = new Dictionary<string, int>();

        public readonly string ACCOUNT_INFO = "/primeapi/v2/account";

        public readonly string ADDITIONAL_ACCOUNT_INFO = "/primeapi/v2/additionalAccountSettings";

        public readonly string USER_INFO = "/primeapi/v2/user";

        public readonly string USER_INFO_WITH_ACCOUNT = "/primeapi/v2/user?include=account";

        private string _browseBycatalogID = "";

        public bool ShouldRegisterUrlProtocol = true;

        private Dictionary<string, List<Color>> ThemeTileColors = new Dictionary<string, List<Color>>();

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



        private Helper()
        {

            // Subscribing here means the download manager is already initialised when the
            // singleton is built.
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
        /// These keys must match the theme "name" values read from the account theme data; an
        /// unmatched name falls back to the Prime Default palette.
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

        public string GetBytesReadable(double byteCount)
        {
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            int i;
            // The value is divided by 1024 until it drops below 1024 or the largest suffix is
            // reached. For example, 1536 gives "1.5 KB", and anything at or above 1024 TB stays in
            // TB.
            for (i = 0; byteCount >= 1024 && i < suffix.Length - 1; i++, byteCount /= 1024)
            {
            }

            // The "0.#" format keeps at most one decimal place and drops a trailing zero, so 2048
            // prints as "2 KB".
            return String.Format("{0:0.#} {1}", byteCount, suffix[i]);
        }

        private bool _showNextCard = true;

        public string PopulateSkills(ReactiveList<Skill> skills)
        {
            String skillString = GetTerminology(Strings.SkillsWithColon);
            if (skills != null)
            {
                foreach (Skill skill in skills)
                {
                    skillString += skill.Name + ", ";
                }

                // This strips the trailing ", " after the last skill. If the list is empty, it
                // instead cuts the last two characters off the terminology label.
                skillString = skillString.Substring(0, skillString.Length - 2);
            }
            return skillString;
        }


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





        public void RefreshUploadCancellationTokenSource()
        {
            // The previous upload is cancelled before being replaced, so uploads tied to the old
            // token stop. A source that is already cancelled is simply replaced.
            if (UploadCancellationTokenSource != null && !UploadCancellationTokenSource.IsCancellationRequested)
            {
                UploadCancellationTokenSource.Cancel();
            }
            UploadCancellationTokenSource = new CancellationTokenSource();
        }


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

        public Dictionary<string, object> GeneratePostBodyParams(string contentType, string title, string postData, string postingType = "DEFAULT", string pollData = null, string type = "post", string id = null, bool isOriginalResource = false)
        {
            Dictionary<string, Object> resource;

            // A plain-text post without an id sends a null resource, while a plain-text item with
            // an id sends an empty resource object. Both cases differ from
            // GenerateCreatePostParams, which always sends an empty object for TEXT.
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
        /// All body builders share the JSON:API shape { data: { type, attributes, id } }. Here the
        /// id may be null for new items, and the state is always "ACTIVE".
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


        public String CourseType(IList<LearningObjectResource> LOResources)
        {

            // This counts resources whose module type differs from the first one's. Zero means
            // every resource shares one module type; a null list also lands here, because the
            // null-conditional chain yields null and null is not 0.
            if (LOResources?.Select(x => x?.ModuleType).Where(y => y != LOResources?[0]?.ModuleType).Count() == 0)
            {
                // If the first resource or its module type is null, the Equals calls below throw a
                // NullReferenceException.
                var tlo = LOResources[0]?.ModuleType;

                // Any uniform module type other than these three is labelled self-paced; these
                // three are passed to the terminology lookup under their own names.
                if (!tlo.Equals("Activity") && !tlo.Equals("Classroom") && !tlo.Equals("Virtual Classroom"))
                {
                    return Instance.GetTerminology(Strings.SelfPaced);
                }
                return Instance.GetTerminology(tlo);
            }

            // Resources of mixed module types are labelled blended, and so is a null list.
            return Instance.GetTerminology(Strings.Blended);
        }

        public IList<string> GetRecentSearches()
        {
            Dictionary<string, string> data = DependencyService.Get<ISecuredDataProvider>().Retreive(PROVIDER_NAME, SEARCH_RESULTS);

			// Searches are stored as one comma-separated string, so a search that itself contains
			// a comma comes back split into several entries.
			if(!data.ContainsKey("search_result")) 
            {
				return new List<string>();
			}

			string searches = data["search_result"];
			return searches.Split(',');
        }


        public bool GetHasSignedIn()
        {
            return hasSignedIn;
        }

        public void SetHasSignedIn(bool signedIn)
        {
            hasSignedIn = signedIn;
        }

        public void SaveDeviceLanguage(String devicelang)
        {
            langPrefrences[0] = devicelang;
        }

        /// <summary>
        /// Slots 1 to 3 are refreshed on every call, while slot 0 holds only what
        /// SaveDeviceLanguage last stored. A null slot returns an empty string, and any index
        /// outside 0 to 3 also returns an empty string.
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

        private bool immersiveAlreadyChecked = false;
        public bool GotRecoDataInBackgroundOnce_homeScreen = false;

        public ReactiveList<MastheadAnnouncementData> mastheadData = new ReactiveList<MastheadAnnouncementData>();
        public ReactiveList<UserCalendar> calendarData = new ReactiveList<UserCalendar>();
        public ReactiveList<Catalog> catalogData = new ReactiveList<Catalog>();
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

        public UserInfo homePageUserInfo = null;
        public bool hasUserInfoData = false;

        public bool hasRecoSkill = false;
        public bool hasRecoPeer = false;
        public bool hasRecoAdmin = false;

        public bool hasMyLearning = false;
        public bool hasCatalogList = false;
        public bool hasUserInfo = false;

        private string currentTheme;

        private bool hamburgerMenuOpened = false;

        private int _unreadAnnouncementCount = 0;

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

                    // ".Result" blocks inside the background task. Any failure here, including a
                    // non-success status, is swallowed, so nothing is opened.
                    var result = JsonConvert.DeserializeObject<LinkedInInfo>(apiResult.Content.ReadAsStringAsync().Result);

                    string url = result.Location;

                    // Only locations containing "linkedin.com" are opened, and opening happens on
                    // the main thread as the URL call requires.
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


        public Color GetTileColor(string imageurl, string lotype, string loid)
        {
            // A tile with an image gets a transparent background, so the picture shows through;
            // colour is only picked for tiles without an image.
            if (imageurl != null) {
				return Color.Transparent;
			}

			// The id is parsed either whole or with its "lotype:" prefix removed, so "course:27"
			// with lotype "course" gives 27. If parsing fails, TryParse sets the value to 0 and
			// the first colour is used.
			var subStr = lotype + ":";
			var indexOfSubStr = loid.IndexOf(subStr, StringComparison.CurrentCulture);
			if (indexOfSubStr < 0)
			{
				Int32.TryParse(loid, out indexOfSubStr);
			}
			else
			{
				Int32.TryParse(loid.Remove(indexOfSubStr, subStr.Length), out indexOfSubStr);
			}

			// This maps any id onto one of the 12 colours in each palette, so every palette must
			// keep exactly 12 entries. For example, id 27 gives 27 % 12 = 3. A negative parsed id
			// gives a negative remainder, which would index out of range.
			indexOfSubStr = indexOfSubStr % 12;

			try
			{
				if (_accountInfo != null)
				{
                    // The theme name is read from the account's theme JSON once and cached. Later
                    // changes to _accountInfo's theme are not picked up while currentTheme is set.
                    if(currentTheme == null){
                        var currentThemeJsonData = JObject.Parse(_accountInfo.ThemeData);
                        currentTheme = (currentThemeJsonData["name"]).ToString();

                    }
					// An unknown theme name, bad JSON or a missing "name" field throws inside the
					// try, and the default palette is used instead.
					return ThemeTileColors[currentTheme][indexOfSubStr];
				}
			}
			catch (Exception)
			{
			}
			return PrimeDefault_colors[indexOfSubStr];
		}

        public Color GetRandomTileColor(string imageurl, string name, string loid)
        {
            if (imageurl != null)
            {
                return Color.Transparent;
            }

            // A new Random is created per call, so calls made close together can return the same
            // colour.
            var rnd = new Random();
            // Random.Next is never negative, so the remainder is always between 0 and 11.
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

        public IViewFor GetCachedPages(string key)
        {
            if (CachedPages.ContainsKey(key))
            {
                return CachedPages[key];
            }
            return null;
        }

        public void SetCachedPages(string key, IViewFor view)
        {
            CachedPages[key] = view;
        }

        public V GetObjectFromStore<V>(string key)
        {
            {
                // BadgeModel entries get a "_badgeModel" suffix, so a badge and another object
                // type can share a caller key without colliding. The temp store methods apply the
                // same rule, so callers must use the same V for get, set and remove.
                if (typeof(V).Equals(typeof(BadgeModel)))
                {
                    key += "_badgeModel";
                }
                try
                {
                    // A missing key is filled with a fresh default instance of V, so the getter
                    // never returns a missing entry. V therefore needs a public parameterless
                    // constructor.
                    if (!objectStore.ContainsKey(key))
                    {
                        objectStore.TryAdd(key, (V)Activator.CreateInstance(typeof(V)));
                    }

                    return (V)objectStore[key];
                }
                catch (InvalidCastException)
                {
                    // If the stored object is of a different type, a new unstored instance is
                    // returned and the stored value is left as it is.
                    return (V)Activator.CreateInstance(typeof(V));
                }
            }
        }

        /// <summary>
        /// The key is used exactly as given, with no BadgeModel suffix, so a BadgeModel stored here
        /// is not found by GetObjectFromStore&lt;BadgeModel&gt; with the same key.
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

        public V GetTempObjectFromStore<V>(string key)
        {
            if (typeof(V).Equals(typeof(BadgeModel)))
            {
                key += "_badgeModel";
            }

            // tempObjectStore is a plain Dictionary, so every access goes through this lock.
            lock (tempObjectStore)
            {
                if (!tempObjectStore.ContainsKey(key))
                {
                    tempObjectStore.Add(key, (V)Activator.CreateInstance(typeof(V)));
                }

                return (V)tempObjectStore[key];
            }
        }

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
        /// This returns null when no token source has been stored under the key.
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
        /// Cancellation tokens and cached pages are not cleared here.
        /// </summary>
        public void InvalidateStore()
        {
            objectStore.Clear();
            tempObjectStore.Clear();
            singularNames.Clear();
            pluralNames.Clear();
        }


        /// <summary>
        /// The key has the form "&lt;id&gt;_learningObject", for example "42_learningObject".
        /// </summary>
        public string CreateKey(string id)
        {
            return id + "_" + "learningObject";
        }

        public string CreateKey(string id, string type)
        {
            return id + "_" + type;
        }

        public string GetContentButtonState(LearningObject LearningObjectInfo,int loIindex)
        {
            String ButtonTitle = "";
            if (LearningObjectInfo.EnrolledLO == null)
            {
                try
                {
                    // Enroll is shown only when the instance list exists, the instance at loIindex
                    // is not "Retired", and the object is a certification or its completion
                    // deadline falls today or later. Otherwise the button invites the user to
                    // register interest.
                    ButtonTitle = LearningObjectInfo.LearningObjInstance != null && LearningObjectInfo.LearningObjInstance[loIindex].State != "Retired" && (LearningObjectInfo.LoType == LearningObjectType.certification || DateTime.Compare(DateTime.ParseExact(LearningObjectInfo.LearningObjInstance[loIindex].CompletionDeadline, "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture).ToLocalTime(), DateTime.Today) >= 0) ? Strings.EnrollButton : Strings.RegisterInterestButton;
                }
                catch (Exception)
                {
                    ButtonTitle = Strings.EnrollButton;
                }
            }
            else
            {
                // States are matched by exact, case-sensitive string. Any state other than
                // ENROLLED, STARTED, WAITING or PENDING_APPROVAL, including null, shows the
                // Revisit label.
                ButtonTitle = (LearningObjectInfo.EnrolledLO.State == "ENROLLED") ? Strings.StartButton : (LearningObjectInfo.EnrolledLO.State == "STARTED") ? Strings.ContinueButton : (LearningObjectInfo.EnrolledLO.State == "WAITING") ? Strings.WaitlistedButton : (LearningObjectInfo.EnrolledLO.State == "PENDING_APPROVAL") ? Strings.PendingApprovalButton : Strings.RevisitButton;
            }

            return ButtonTitle;
        }
        public string GetLearningObjectState(LearningObject LearningObjectInfo)
        {
            return LearningObjectInfo.EnrolledLO.State;
        }

        public void SaveRecentSearches(String newSearchString)
        {
        }
    }
}
