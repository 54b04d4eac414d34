using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using CaptivatePrime.BusinessLogic;
using CaptivatePrime.Model;
using CaptivatePrime.Services;
using CaptivatePrime.Utils;
using PanCardView.EventArgs;
using ReactiveUI;
using XamForms.Controls;
using Xamarin.Forms;
using System.Globalization;
using System.Threading.Tasks;
using System.Diagnostics;
using HtmlAgilityPack;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CaptivatePrime.ViewModels
{
    public partial class HomeScreenImmersiveViewModel : BaseViewModel
    {
        private AdminWidgetSettings _adminWidgetSettings = new AdminWidgetSettings();

        private ReactiveList<LearningObject> _dateSelectedItemSource = new ReactiveList<LearningObject>();
        private ReactiveList<Catalog> _catalogItemSource = new ReactiveList<Catalog>();
        private ReactiveList<MastheadAnnouncementData> _mastheadItemSource = new ReactiveList<MastheadAnnouncementData>();
        private ReactiveList<Post> _postListSource = new ReactiveList<Post>();
        private ReactiveList<UserCalendar> _calendarEventsItemSource = new ReactiveList<UserCalendar>();
        private ReactiveList<UserInfo> _userLeaderboard = new ReactiveList<UserInfo>();
        private ReactiveList<Leaderboard> _leaderboardItemSource = new ReactiveList<Leaderboard>();
        private ReactiveList<Leaderboard> _userRankEntry = new ReactiveList<Leaderboard>();
        private ReactiveList<XamForms.Controls.SpecialDate> attendances = new ReactiveList<XamForms.Controls.SpecialDate>();

        private string userId = "";
        private DateTime StartTime = DateTime.Now;

        #region Immersive View parameters

        public string FilterParam = "sort=dueDate&filter.loTypes=course,learningProgram,certification&filter.learnerState=enrolled,started";
        public string immersiveRV_param = "filter.loTypes=course%2ClearningProgram%2Ccertification%2CjobAid&include=enrollment" +
                                                        "%2Cskills.skillLevel.skill&useCache=true&filter.learnerState=enrolled%2Cstarted&sort=-dateEnrolled&page%5Blimit%5D=10&omitDeprecated=true&showLoContentSource=true&filter.ignoreEnhancedLP=false";
        public string immersiveRV_param_withoutcache = "filter.loTypes=course%2ClearningProgram%2Ccertification%2CjobAid&include=enrollment" +
                                                        "%2Cskills.skillLevel.skill&filter.learnerState=enrolled%2Cstarted&sort=-dateEnrolled&page%5Blimit%5D=10&omitDeprecated=true&showLoContentSource=true&filter.ignoreEnhancedLP=false";

        #endregion

        public HomeScreenImmersiveViewModel(bool showSkeleton = false)
        {
            RecentlyVisitedItemSource = new ReactiveList<LearningObject>();
            RecoItemSource = new ReactiveList<Recommendation>();
            RecoPeerItemSource = new ReactiveList<Recommendation>();
            RecoAdminItemSource = new ReactiveList<Recommendation>();

            RecoInterestEmptyList = true;
            RecoPeerEmptyList = true;
            RecoAdminEmptyList = true;
            SocialFeedEmptyList = true;
            MyLearningEmptyList = true;
            shouldNotRefreshOnAppearing = false;
            ItemThresholdRecoAdmin = 2;
            ItemThresholdRecoPeer = 2;
            ItemTresholdRecoSkill = 2;

            MyCommand = new Command(() => RefreshCommand.Execute(null));

            _platfromServices = DependencyService.Get<IPlatformServices>();

            // A selected recommendation that wraps a learning object is resolved against the
            // recently visited list by id. If no match exists, null is passed to
            // HomeRVStartButton.
            this.WhenAnyValue(x => x.RecSelectedItem)
                            .Where(d => d != null)
                            .Where(d => d.learningObject != null)
                            .Subscribe(d =>
                            {
                                HomeRVStartButton.Execute(RecentlyVisitedItemSource.Where(x => x.id == d.learningObject.id).FirstOrDefault());
                            });

            // A recommendation with no learning object goes to the generic start handler instead.
            this.WhenAnyValue(x => x.RecSelectedItem)
                            .Where(d => d != null)
                            .Where(d => d.learningObject == null)
                            .Subscribe(d => { HomeStartButton.Execute(d); });


            // Both subscriptions below run the same command. Any item with an id opens its detail
            // page whether or not it wraps a learning object.
            this.WhenAnyValue(x => x.LoSelectedItem)
                            .Where(x => x != null && x.id != null)
                            .Where(d => d.learningObject != null)
                            .Subscribe(d => OpenLO.Execute(d));

            this.WhenAnyValue(x => x.LoSelectedItem)
                            .Where(x => x != null && x.id != null)
                            .Where(d => d.learningObject == null)
                            .Subscribe(d => OpenLO.Execute(d));



            MoreRecoBasedonSkill = ReactiveCommand.CreateFromObservable((Recommendation details) => //IObservable runs in worker thread.
              {
                  var result = fetchdetails_loadReco(_adminWidgetSettings.MoreInterestsItem, details);

                  return result;
              });

            MoreRecoBasedonSkill.Subscribe((items) =>
            {
                // Only this handler checks for null. The peer and admin handlers below call
                // AddRange and LastOrDefault on items without that check.
                if (items != null)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        RecoItemSource.AddRange(items);

                    });
                    // The empty flag is cleared, and the next page is requested right away using
                    // the last item as the anchor, while AddRange is still queued on the main
                    // thread.
                    RecoInterestEmptyList = false;
                    FetchMoreReco.Execute(items.LastOrDefault());
                    Analytics.TrackEvent("Load_Reco_Skill",
                                                  attributes: new Dictionary<string, string>()
                                                  {
                                                      {GrowthKeys.TYPE, "Recommendation" },
                                                      {GrowthKeys.SUBTYPE, "More_Interests" } }
                                               );
                }

            });

            MoreRecoBasedonPeer = ReactiveCommand.CreateFromObservable((Recommendation details) => //IObservable runs in worker thread.
                {
                    var result = fetchdetails_loadReco(_adminWidgetSettings.MorePopularItem, details);
                    return result;
                });

            MoreRecoBasedonPeer.Subscribe((items) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    RecoPeerItemSource.AddRange(items);
                });

                RecoPeerEmptyList = false;
                FetchMoreReco.Execute(items.LastOrDefault());
                Analytics.TrackEvent("Load_Reco_Skill",
                                              attributes: new Dictionary<string, string>()
                                              {
                                                      {GrowthKeys.TYPE, "Recommendation" },
                                                      {GrowthKeys.SUBTYPE, "More_Popular" } }
                                           );
            });

            MoreRecoByAdmin = ReactiveCommand.CreateFromObservable((Recommendation details) => //IObservable runs in worker thread.
            {
                var result = fetchdetails_loadReco(_adminWidgetSettings.MoreForYouItem, details);

                return result;
            });

            MoreRecoByAdmin.Subscribe((items) =>
            {
                Device.BeginInvokeOnMainThread(() =>
               {
                   RecoAdminItemSource.AddRange(items);
               });

                RecoAdminEmptyList = false;
                FetchMoreReco.Execute(items.LastOrDefault());
                Analytics.TrackEvent("Load_Reco_Skill",
                                                  attributes: new Dictionary<string, string>()
                                                  {
                                                      {GrowthKeys.TYPE, "Recommendation" },
                                                      {GrowthKeys.SUBTYPE, "More_ForYou" } }
                                               );
            });

            DateTime userInfotime = DateTime.Now;
            GetUserInfo = ReactiveCommand.CreateFromObservable(() => //IObservable runs in worker thread.
            {
                var cacheIndex = webapi.GetAbsoluteUrl("me/getMyUserProfile/");
                Logger.WriteLine("CACHE_LOAD", "CATALOG", userInfotime.ToString(), (DateTime.Now - userInfotime).TotalSeconds.ToString());
                return webapi.GetMeUserInfoAsync(null, cacheIndex);
            });
            GetUserInfo.Subscribe(async homedata =>
            {
                if (homedata != null)
                {
                    if (homedata.acl != null && homedata.acl.acl.ViewPointsLeader == false)
                    {
                        userId = homedata.id;
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            // A short delay on the main thread before requesting the leaderboard.
                            await Task.Delay(500);
                            try
                            {
                                var recs = await webapi.GetLeaderboardAsync(new Pagination(PaginationType.leaderboard, Pagination.FIRST_PAGE));
                                if (recs?.items?.Count > 0)
                                {
                                    // Overwrites the page size with the first-page constant, so
                                    // later paging sizes its requests from that value rather than
                                    // from the server's reply.
                                    recs.pageInfo.take = Pagination.FIRST_PAGE;
                                    Leaderboards = recs;
                                    var currentUser = recs.items.Where(x => x.userId == userId).FirstOrDefault();
                                    // Only a user with a positive rank triggers the widget
                                    // configuration check and the skill recommendations. Otherwise
                                    // the leaderboard is cleared.
                                    if (currentUser?.currentRank > 0)
                                    {
                                        LeaderboardTabWidget leaderboardWidget = new LeaderboardTabWidget();
                                        leaderboardWidget = await webapi.GetLeaderboardConfigAsync(PaginationType.LeaderboardWidgetsettings);
                                        if (!leaderboardWidget.useAdvancedPolicy)
                                        {
                                            if (!string.IsNullOrEmpty(leaderboardWidget.loRestriction))
                                            {
                                                var reccentries = await webapi.GetLeaderboardAsync(new Pagination(PaginationType.leaderboardentries, Pagination.FIRST_PAGE, leaderboardWidget.loRestriction));
                                                if (reccentries?.items.Count > 0)
                                                {
                                                    // When restricted entries exist, the number already
                                                    // counted is taken from the local rank list, which
                                                    // keeps FetchMoreRanks from asking for those users
                                                    // again.
                                                    alreadyCountedUsers = _userRankEntry.Count;
                                                }
                                            }
                                        }
                                        GetHomeRecommendations?.Execute(null);
                                    }
                                    else
                                    {
                                        // Leaderboards is set to null on the line just before, so
                                        // the following check reads items from a null object
                                        // whenever currentUser is not null.
                                        Leaderboards = null;
                                        if (currentUser != null && Leaderboards.items.Count < 3)
                                        {
                                            currentUser.currentRank = 1;
                                            _userRankEntry.Add(currentUser);
                                        }
                                    }
                                    LeaderboardVisible = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.WriteLine("LEADERBOARD_ERR", "EXCEPTION", ex.Message, ex.StackTrace);
                            }
                        });
                    }

                    //Get Settings for Leaderboard         
                    try
                    {
                        var data = await InstanceParametersList.GetSettings();
                        if (data != null)
                        {
                            // Only the first settings entry is examined, and only if its key
                            // mentions "leaderboard". An empty settings list makes FirstOrDefault
                            // return a default pair whose Key is null.
                            if (data.FirstOrDefault().Key.Contains("leaderboard"))
                            {
                                var leaderboardOptions = JsonConvert.DeserializeObject<LeaderBoardSettings>(data.FirstOrDefault().Value);
                                // Points are fetched only when both the instance setting and the
                                // account's home page option allow them. With only the instance
                                // setting on, the leaderboard is shown without loading points.
                                if (leaderboardOptions.showLeaderboard && AccountInfo?.showPointsOnHomePage == true)
                                {
                                    LeaderboardTabWidget leaderboardWidget = new LeaderboardTabWidget();
                                    leaderboardWidget = await webapi.GetLeaderboardConfigAsync(PaginationType.LeaderboardWidgetsettings);
                                    GetPoints.Execute(null);
                                }
                                else if (leaderboardOptions.showLeaderboard)
                                {
                                    LeaderboardVisible = true;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.WriteLine("EXCEPTION_GET_LEADERBOARD", "GETLEADERBOARD", e.Message, e.StackTrace);
                    }

                }
            });

            ///Fetch social posts
            DateTime socialtime = DateTime.Now;
            GetSocialPosts = ReactiveCommand.CreateFromObservable<PaginatedObject<Post>>(() => //IObservable runs in worker thread.
            {
                logger.Info("CatalogViewModel." + "GetSocialPosts Executed");
                var cacheIndex = webapi.GetAbsoluteUrl("feed?sort=-dateCreated&page%5Blimit%5D=10&page%5Boffset%5D=0&filter.targetTypes=course%2CchannelWithCustomField&include=author%2CcheckLike%2CvisibilityGroups.group");
                Logger.WriteLine("CACHE_LOAD", "SOCIAL", socialtime.ToString(), (DateTime.Now - socialtime).TotalSeconds.ToString());
                return webapi.GetPostsAsync(null, cacheIndex);
            });

            GetSocialPosts.Subscribe(posts =>
            {
                try
                {
                    if (posts != null && posts.items != null)
                    {
                        _postListSource.Clear();
                        _postListSource.AddRange(posts.items);
                        // If a stored leaderboard tracker exists, its social post count is updated
                        // to the number of posts just loaded and written back.
                        CacheData store = App.Database.GetData("Leaderboard_Tracker");
                        if (store != null)
                        {
                            Leaderboard leaderboard = JsonConvert.DeserializeObject<Leaderboard>(store.value);
                            leaderboard.social.postcount = _postListSource?.Count ?? 0;
                            store.value = JsonConvert.SerializeObject(leaderboard);
                            App.Database.InsertUpdateData(store);
                        }
                        this.sociallastRefreshTime = DateTime.Now;
                    }
                }
                catch (Exception e)
                {
                    Logger.WriteLine("EXCEPTION_GET_POSTS", "GETPOSTS", e.Message, e.StackTrace);
                }
                finally
                {
                    // Clears the refresh flag whether the load succeeded or threw, so a failed
                    // fetch is not retried automatically on every appearance.
                    shouldRefreshSocial = false;
                }


            });

            ///Fetch Learner Calendar Events
            DateTime calendarTime = DateTime.Now;
            GetCalendarEvents = ReactiveCommand.CreateFromObservable<PaginatedObject<UserCalendar>>(() => //IObservable runs in worker thread.
            {
                logger.Info("CatalogViewModel." + "GetCalendarEvents Executed");
                var cacheIndex = webapi.GetAbsoluteUrl("learner/calendarEvents?page%5Boffset%5D=0&filter.fromDate=" + DateTime.UtcNow.Year + "-" + DateTime.UtcNow.Month + "&filter.toDate=" + DateTime.UtcNow.Year + "-" + DateTime.UtcNow.Month + "&showCanceled=false");
                Logger.WriteLine("CACHE_LOAD", "CALENDAR", calendarTime.ToString(), (DateTime.Now - calendarTime).TotalSeconds.ToString());
                return webapi.GetCalendarEventsAsync(null, cacheIndex);
            });

            GetCalendarEvents.Subscribe(events =>
            {
                try
                {
                    if (events != null && events.items != null)
                    {
                        _calendarEventsItemSource.Clear();
                        foreach (var ev in events.items)
                        {
                            // Keeps only events that are still ahead: those due after now, or
                            // those whose endTime is later than the current tick count. Past
                            // events are dropped before the calendar markers are built.
                            if (ev.dueDate > DateTime.Now || (ev.endTime != null && ev.endTime > DateTime.Now.Ticks))
                            {
                                _calendarEventsItemSource.Add(ev);
                            }
                        }
                    }
                    // The markers are rebuilt from scratch on every load so stale dates don't
                    // build up. This runs even when the response was null, in which case the
                    // previous event list is reused.
                    if (attendances.Any())
                        attendances.Clear();
                    //Converting Calendar UserCalendar items to SpecialDate.
                    foreach (var item in _calendarEventsItemSource)
                    {
                        SpecialDate special = new SpecialDate(item.dueDate);
                        attendances.Add(special);
                    }
                    // Today is always added as a marker, even when there are no events, so the
                    // calendar never shows an empty set.
                    attendances.Add(new SpecialDate(DateTime.Now));
                }
                catch (Exception e)
                {
                    Logger.WriteLine("EXCEPTION_GET_CALENDAR_EVENTS", "GET_CALENDAR_EVENTS", e.Message, e.StackTrace);
                }
            });


            DateTime leaderboardtime = DateTime.Now;
            GetLeaderboard = ReactiveCommand.CreateFromObservable(() =>
            {
                alreadyCountedUsers = 0;
                var orderby = Pagination.FIRST_PAGE;
                var url = webapi.GetAbsoluteUrl("leaderboard?filter.leaderboardTypes=points&filter.users=all&page%5Blimit%5D=20&page%5Boffset%5D=0");
                Logger.WriteLine("CACHE_LOAD", "LEADERBOARD", leaderboardtime.ToString(), (DateTime.Now - leaderboardtime).TotalSeconds.ToString());
                return webapi.GetLeaderboardAsync(new Pagination(PaginationType.leaderboard, Pagination.FIRST_PAGE), starttime: leaderboardtime, Absurl: url);
            });


            GetLeaderboard.Subscribe(rec =>
            {
                if (rec?.items?.Count > 0)
                {
                    rec.pageInfo.take = Pagination.FIRST_PAGE;
                    Leaderboards = rec;
                    var currentUser = rec.items.Where(x => x.userId == userId).FirstOrDefault();
                    // The current user is added as a separate rank entry when they fall outside
                    // the top three, or when fewer than three leaderboard items are shown. In the
                    // second case the rank is forced to 1.
                    if (currentUser != null &&
                        ((currentUser.currentRank > 3)
                        || _leaderboardItemSource.Count < 3))
                    {
                        if (_leaderboardItemSource.Count < 3)
                        {
                            currentUser.currentRank = 1;
                        }
                        _userRankEntry.Add(currentUser);
                        alreadyCountedUsers++;
                    }
                    fetchLeaderboardCount = true;
                    LeaderboardVisible = true;
                }
                else if (_leaderboardItemSource.Count == 0)
                {
                    LeaderboardVisible = false;
                }
            });


            /* MastHead Announcements */
            DateTime mastheadTime = DateTime.Now;
            GetMastheadAnnouncements = ReactiveCommand.CreateFromObservable(() =>
            {
                logger.Info("MastheadAnnouncements." + "GetMastheadAnnouncements Executed");
                var cacheIndex = webapi.GetAbsoluteUrl("learner/activity?sort=-dateCreated&filter.deleted=false&filter.verbs=AnnouncementMasthead&include=sourceObject,target");
                Logger.WriteLine("CACHE_LOAD", "MASTHEAD", mastheadTime.ToString(), (DateTime.Now - mastheadTime).TotalSeconds.ToString());
                return webapi.GetMastheadAnnouncementsAsync(null, cacheIndex);
            });

            // Subscribe to get results when executed  
            GetMastheadAnnouncements.Subscribe(anns =>
            {
                _mastheadItemSource.Clear();

                if (anns != null && anns.items != null)
                {
                    _mastheadItemSource.AddRange(anns.items);
                }
            });

            // Catch any exceptions on the background thread 
            GetMastheadAnnouncements.ThrownExceptions.Subscribe(async ex =>
            {
                await UserDialogs.Instance.AlertAsync(ex.Message);
            });

            NavigateToSocialPage = ReactiveCommand.Create(() =>
            {
                try
                {
                    MessagingCenter.Send(Application.Current as App, CaptivatePrime.App.GO_TO_SOCIALSCREEN);
                    Analytics.TrackEvent("UnifiedSocialShareScreen", new Dictionary<string, string>
                       {
                           { GrowthKeys.ACTION , "OpenSocialPageFromCarousel" }
                       });
                }
                catch (Exception e)
                {
                    Logger.WriteLine("ERROR_IN_NAVIGATETOSOCIALPAGE", "COMMAND", e.Message, e.StackTrace);
                }

            });

            SeeAllLearningCommand = ReactiveCommand.Create(() =>
            {
                try
                {
                    MessagingCenter.Send(Application.Current as App, CaptivatePrime.App.OPEN_LEARNING_LIST);
                }
                catch (Exception e)
                {
                    Logger.WriteLine("ERROR_IN_SEEALLLEARNING", "COMMAND", e.Message, e.StackTrace);
                }
            });

            BrowseToCatalogCommand = ReactiveCommand.Create(() =>
            {
                try
                {
                    MessagingCenter.Send(Application.Current as App, CaptivatePrime.App.OPEN_CATALOG_SCREEN);
                }
                catch (Exception e)
                {
                    Logger.WriteLine("ERROR_IN_BROWSETOCATALOG", "COMMAND", e.Message, e.StackTrace);
                }
            });

            GetPendingLOList = ReactiveCommand.CreateFromObservable((string index) => //IObservable runs in worker thread.
            {
                logger.Info("HomeScreenImmersiveViewModel." + "GetPendingLOList Executed");
                var results = GetPendingLOListDetails(false, 0, 0);

                return results;
            });

            // Two subscriptions share this command. This one fills the recently visited list with
            // local content only and marks each item as mandatory. The other builds skill
            // recommendations from the same result.
            GetPendingLOList.Where(items => items != null).Subscribe(items =>
            {
                try
                {
                    if (items == null)
                    {
                        return;
                    }

                    // The channel title is computed but not used after this point.
                    string title = null;
                    if (items.includedData != null && items.includedData.references != null && items.includedData.references.channels != null)
                    {
                        title = Resources.Strings.ChannelBasedOnYourInterest + items.includedData.references.channels.name;
                    }
                    Device.BeginInvokeOnMainThread(() => //Original Item Source
                    {
                        RecentlyVisitedItemSource.AddRange(items.items
                        .Where(x => x.contentSource == CaptivatePrime.Model.Content_Source.localcontent_lo)
                        .Select(x => { x.IsMandatory = true; return x; }).ToList());
                        MyLearningEmptyList = false;
                    });

                }
                catch (Exception e)
                {
                    Logger.WriteLine("EXCEPTION_GET_PENDING_LO_LIST", "GET_PENDING_LO_LIST", e.Message, e.StackTrace);
                }
            });

            GetPendingLOList.Where(items => items != null).Subscribe(items =>
            {
                try
                {
                    if (items == null)
                    {
                        return;
                    }
                    Device.BeginInvokeOnMainThread(() => { RecommendationBasedOnSkills(items); });

                }
                catch (Exception e)
                {
                    Logger.WriteLine("EXCEPTION_GET_PENDING_LO_LIST", "GET_PENDING_LO_LIST", e.Message, e.StackTrace);
                }
            });

            RefreshCommand = ReactiveCommand.Create(() =>
            {
                logger.Info("HomeScreenImmersiveViewModel." + "RefreshCommand Executed");
                try
                {
                    // The immersive data is refreshed first and the models are cleared afterwards.
                    // If either step throws, IsBusy is reset so the spinner does not stick.
                    RefreshImmersive();
                    ClearModels();
                }
                catch (Exception e)
                {
                    Logger.WriteLine("ERROR_IN_REFRESH", "COMMAND", e.Message, e.StackTrace);
                    Analytics.TrackEvent("Refresh_FAILURE", new Dictionary<string, string> { { "REFRESH_HOME", e.Message } });
                    IsBusy = false;
                }
            });

						HomeStartButton = ReactiveCommand.Create((Recommendation recommendation) =>
							{
								try
								{
									// Only the learning object is copied into a new
									// recommendation, so list type and other fields are not sent
									// to the review page.
									Recommendation recommendation1 = new Recommendation() { learningObject = recommendation.learningObject };
									MessagingCenter.Send(Application.Current as App, App.REVIEW_PAGE, recommendation1);
									Analytics.TrackEvent("Event_02_Recommendation_" + recommendation.learningObject?.title, new Dictionary<string, string>
                    {
                        { GrowthKeys.LO_TYPE , recommendation.learningObject?.loType},
                        { GrowthKeys.ACTION , "Home_Start"}
                    });
								}
								catch (Exception e)
								{
									// A failure is reported as a null recommendation. If
									// recommendation itself is null, building this event throws
									// inside the catch block.
									Logger.WriteLine("ERROR_IN_STARTBUTTON", "COMMAND", e.Message, e.StackTrace);
                    Analytics.TrackEvent("Event_02_Recommendation_RECO_NULL", new Dictionary<string, string>
                    {
                        { GrowthKeys.LO_TYPE , recommendation.learningObject?.loType},
                        { GrowthKeys.ACTION , "Home_Start"}
                    });
								}
							});

            HomeRVStartButton = ReactiveCommand.Create((LearningObject learningObject) =>
            {
                try
                {
                    Recommendation recommendation1 = new Recommendation() { learningObject = learningObject, listType = Content_List_Type.com_Recently_Visited };
                    MessagingCenter.Send(Application.Current as App, App.REVIEW_PAGE, recommendation1);
                    Analytics.TrackEvent("Event_02_Recommendation_" + learningObject.title, new Dictionary<string, string>
                    {
                        { GrowthKeys.LO_TYPE ,  learningObject.loType},
                        { GrowthKeys.ACTION , "Home_Start"}
                    });
                }
                catch (Exception e)
                {
                    Logger.WriteLine("ERROR_IN_STARTBUTTON", "COMMAND", e.Message, e.StackTrace);
                }
            });

            OpenRec = ReactiveCommand.Create((Recommendation reco) =>
            {
                try
                {
                    MessagingCenter.Send(Application.Current as App, App.OPEN_LO_DETAIL_PAGE, reco.learningObject);
                    Analytics.TrackEvent("Event_02_RecommendationCard_" + reco.learningObject.title, new Dictionary<string, string>
                        {
                            { GrowthKeys.LO_TYPE , reco.learningObject.loType},
                            { GrowthKeys.SOURCE , reco.@ref}
                        });
                }
                catch (Exception e)
                {
                    Logger.WriteLine("ERROR_IN_OPENLODETAIL", "COMMAND", e.Message, e.StackTrace);
                }
            });

            OpenLO = ReactiveCommand.Create((LearningObject lo) =>
            {
                try
                {
                    MessagingCenter.Send(Application.Current as App, App.OPEN_LO_DETAIL_PAGE, lo);
                    Analytics.TrackEvent("Event_02_RecentlyVisited_" + lo.title, new Dictionary<string, string>
                        {
                            { GrowthKeys.LO_TYPE , lo.loType },
                            { GrowthKeys.EVENT , "Home Immersive" }
                        });
                }
                catch (Exception e)
                {
                    Logger.WriteLine("ERROR_IN_OPENLODETAIL", "COMMAND", e.Message, e.StackTrace);
                }
            });

            OpenCatalog = ReactiveCommand.Create((Catalog catalog) =>
            {
                MessagingCenter.Send(Application.Current as App, App.GO_TO_CATALOGDETAILS, catalog);
                Analytics.TrackEvent("Event_02_CatalogCard_" + catalog.name, new Dictionary<string, string>
                    {
                        { GrowthKeys.EVENT , "Home Immersive" }
                    });
            });

            OpenPost = ReactiveCommand.Create((Post Post) =>
            {
                try
                {
                    MessagingCenter.Send(Application.Current as App, App.GO_TO_SOCIALPOST, Post);
                    Analytics.TrackEvent("Event_06_UnifiedSocialPost PostCarouselPost", new Dictionary<string, string>
                    {
                        { GrowthKeys.USERID , Post.author.userId },
                        { GrowthKeys.OBJECTID , Post.objectId },
                        { GrowthKeys.TYPE , Post.verb },
                        { GrowthKeys.TARGET_ID , Post.target.targetId },
                        { GrowthKeys.TARGET_TYPE , Post.target.targetType }
                    });
                }
                catch (Exception e)
                {
                    Logger.WriteLine("ERROR_IN_HOMESCREEN_SOCIALPOSTS", "COMMAND", e.Message, e.StackTrace);
                }
            });

            LearnMoreButton = ReactiveCommand.Create((MastheadAnnouncementData mastheadAnnouncementData) =>
            {
                try
                {
                    // A target id routes to catalog details or to a web view, depending on the URL
                    // pages setting, and only while online. Without a target id, the plain text
                    // body is shown.
                    if (mastheadAnnouncementData.targetId != null)
                    {
                        if (!CaptivatePrime.App.AppDefinedSettings.URLPages)
                        {
                            if (DataGateway.IsConnected())
                            { //Take to catalog details
                                MessagingCenter.Send(Application.Current as App, CaptivatePrime.App.GO_TO_CATALOGDETAILS, mastheadAnnouncementData.targetId);
                            }
                            else
                            {
                                //Do nothing
                            }
                        }
                        else
                        {
                            if (DataGateway.IsConnected())
                            { //Take to webview
                                MessagingCenter.Send(Application.Current as App, App.TAPPED_ON_MASTHEAD_ANNOUNCEMENT, mastheadAnnouncementData.targetId);
                            }
                            else
                            {
                                //Do nothing
                            }
                        }
                    }
                    else
                    {
                        MessagingCenter.Send(Application.Current as App, App.TAPPED_ON_MASTHEAD_ANNOUNCEMENT_PLAINTEXT, mastheadAnnouncementData.plainTextBody);
                    }

                }
                catch (Exception e)
                {
                    Logger.WriteLine("ERROR_IN_LEARNMOREBUTTON", "COMMAND", e.Message, e.StackTrace);
                }
            });

            MastHeadItemSwiped = ReactiveCommand.Create((ItemSwipedEventArgs _) =>
            {
                MessagingCenter.Send(Application.Current as App, App.RESET_MASTHEAD_TIMER);
            });
            OpenRecentlyVisited = ReactiveCommand.Create(() =>
            {
                try
                {
                    Lo_Sources = Content_Source.localcontent_lo;
                    Tab_Type = Content_Type.com_Recently_Visited;
                    MessagingCenter.Send(Application.Current as App, App.OPEN_LEARNING_LIST, new Recommendation() { listType = Content_List_Type.com_Recently_Visited });
                    // The learning list message is sent twice, first with a recently visited
                    // recommendation and then with no payload.
                    MessagingCenter.Send(Application.Current as App, CaptivatePrime.App.OPEN_LEARNING_LIST);
                }
                catch (System.Exception e)
                {
                    Logger.WriteLine("EXCEPTION_IN_GOT_TO_LEARNINGOBJECTS", "MY_LEARNING_COMMAND", e.Message, e.StackTrace);
                }
            });

            OpenAdminReco = ReactiveCommand.Create(() =>
            {
                try
                {
                    Content_List_Type custom_header_name = Content_List_Type.com_Admin_Reco;
                    Lo_Sources = Content_Source.learningcontent_override;
                    Tab_Type = Content_Type.com_AdminList;
                    IsLoadmore = false;
                    // The list opens with paging size checks off and no preloaded items, so the
                    // next screen fetches its own data. The same setup is used for peer and skill
                    // lists.
                    Recommendation recommendation = new Recommendation() { listType = custom_header_name, items = new List<Recommendation>(), learningObject = null, checkPageSize = false };

                    MessagingCenter.Send(Application.Current as App, App.OPEN_LEARNING_LIST, recommendation);
                }
                catch (System.Exception e)
                {
                    Logger.WriteLine("EXCEPTION_IN_GOT_TO_MORE_RECO_FROM_REC_ADMIN", "ADMIN_COMMAND", e.Message, e.StackTrace);
                }

            });

            OpenPeerReco = ReactiveCommand.Create(() =>
            {
                try
                {
                    Content_List_Type custom_header_name = Content_List_Type.com_Peer_Reco;
                    Lo_Sources = Content_Source.learningcontent_override;
                    Tab_Type = Content_Type.com_PeerList;
                    IsLoadmore = false;
                    Recommendation recommendation = new Recommendation() { listType = custom_header_name, items = new List<Recommendation>(), learningObject = null, checkPageSize = false };
                    MessagingCenter.Send(Application.Current as App, App.OPEN_LEARNING_LIST, recommendation);
                }
                catch (System.Exception e)
                {
                    Logger.WriteLine("EXCEPTION_IN_GOT_TO_MORE_RECO_FROM_REC_PEER", "PEER_COMMAND", e.Message, e.StackTrace);
                }
            });

            OpenSkillReco = ReactiveCommand.Create(() =>
            {
                try
                {
                    Content_List_Type custom_header_name = Content_List_Type.com_Recommended;
                    Lo_Sources = Content_Source.learningcontent_override;
                    Tab_Type = Content_Type.com_SkillsList;
                    IsLoadmore = false;
                    Recommendation recommendation = new Recommendation() { listType = custom_header_name, items = new List<Recommendation>(), learningObject = null, checkPageSize = false };
                    MessagingCenter.Send(Application.Current as App, App.OPEN_LEARNING_LIST, recommendation);
                }
                catch (System.Exception e)
                {
                    Logger.WriteLine("EXCEPTION_IN_GOT_TO_SEE_ALL_FROM_REC_SKILLS", "RECO_SKILL COMMAND", e.Message, e.StackTrace);
                }

            });

            DateTime catalogtime = DateTime.Now;
            GetCatalogList = ReactiveCommand.CreateFromTask(async () => //Renderthread.
            {
                // Clears the source before the catalog page is loaded.
                mycourses.Source = "";
                logger.Info("HomeScreenImmersiveViewModel." + "GetCatalogList Subscribed");

                try
                {
                    HtmlWeb web = new HtmlWeb();
                    HtmlDocument document = await web.LoadFromWebAsync(clientCatalogUrl);
                    if (document == null)
                    {
                        // With no document, the current catalog list is returned unchanged.
                        return _catalogItemSource;
                    }

                    var mediaNodes = document.DocumentNode.SelectNodes("//cp-clk[@class=\"cardCategory nope\"]");

                    var rows = document.DocumentNode.SelectNodes("//table[@class=\"box\"]/tr");

                    var nodes = document.DocumentNode.SelectNodes("//table[@class=\"box\"]");
                    var NodesProcessed = new List<Catalog>();
                    var AllItems = new ReactiveList<Catalog>();


                    if (nodes != null)
                    {
                        foreach (var node in nodes)
                        {
                            // Each table starts as a placeholder "no catalogs" card with the
                            // pathway image, and is then filled from whichever labelled rows it
                            // contains.
                            Catalog current_catalog = new Catalog() { image = "ic_pathwayplans.png", name = Resources.Strings.NoCatalogsFound };
                            string catalog_type = "path";
                            var ResultDataTable = node?.SelectNodes("tbody/tr/td");
                            // SelectNodes returns null when a table has no matching cells, so this
                            // loop can throw. The catch below then logs it as a download failure.
                            foreach (var sub_node in ResultDataTable)
                            {
                                var key_node = sub_node?.SelectSingleNode("div/dl/dt");
                                string key = key_node?.InnerText;
                                if (key == "Category Name:")
                                {
                                    var value = sub_node?.SelectSingleNode("div/dl/dd/ul/li");
                                    current_catalog.categoryName = value?.InnerText;
                                }
                                else if (key == "Category Type:")
                                {
                                    var value = sub_node?.SelectSingleNode("div/dl/dd");
                                    // Collapses repeated spaces and line breaks, splits on spaces
                                    // and keeps the first token that contains a letter. An empty
                                    // result becomes "".
                                    var valuesExtracted = value.InnerText?.Replace("  ", " ")?.Replace("  ", " ").Replace("\r", "").Replace("\n", "").Split(' ').Where(x => x.ToString().Any(y => Char.IsLetter(y))).FirstOrDefault() ?? "";
                                    // The first character of that token picks the icon: P for
                                    // pathway, C and L for learning programs, anything else for
                                    // courses. An empty token gives '\0', not "path".
                                    catalog_type = valuesExtracted?.FirstOrDefault().ToString() ?? "path";
                                    current_catalog.itemCount = valuesExtracted;
                                    if (catalog_type == "P")//PathwayPlan
                                    {
                                        current_catalog.image = "ic_pathwayplans.png";
                                    }
                                    else if (catalog_type == "C")//Channel
                                    {
                                        current_catalog.image = "ic_learningprograms.png";
                                    }
                                    else if (catalog_type == "L")
                                    {
                                        current_catalog.image = "ic_learningprograms.png";
                                    }
                                    else//Course
                                    {
                                        current_catalog.image = "ic_courses.png";
                                    }
                                }
                                else if (key == "Description:")
                                {
                                    var value = sub_node?.SelectSingleNode("div/dl/dd");
                                    current_catalog.description = value?.InnerText;
                                }
                                else if (key == "Catalog Metric value1:")//opencount
                                {
                                    var value = sub_node?.SelectSingleNode("div/dl/dd");
                                    current_catalog.openCount = value?.InnerText;
                                }
                                else if (key == "Catalog ID:")
                                {
                                    var value = sub_node?.SelectSingleNode("div/dl/dd");
                                    current_catalog.id = value?.InnerText;
                                }
                                else if (key == "Catalog Name:")
                                {
                                    var value = sub_node?.SelectSingleNode("div/dl/dd/ul/li");
                                    current_catalog.name = value?.InnerText;
                                    current_catalog.heading = value?.InnerText;
                                }
                                else if (key == "Catalog Type:")
                                {
                                    var value = sub_node?.SelectSingleNode("div/dl/dd");
                                    // A catalog type of "3" marks a channel.
                                    current_catalog.isChannel = value?.InnerText == "3";
                                }
                                else if (key == "View Preview:")
                                {
                                    var value = sub_node?.SelectSingleNode("div/dl/dd");
                                    current_catalog.previewPermission = value?.InnerText;
                                }
                                else if (key == "Mandatory:")
                                {
                                    var value = sub_node?.SelectSingleNode("div/dl/dd/font");
                                    current_catalog.isMandatory = value?.InnerText?.Trim() == "True";
                                }
                                else
                                {
                                    // Any unrecognised key resets the image to the pathway icon,
                                    // overriding any icon set earlier from the category type.
                                    current_catalog.image = "ic_pathwayplans.png";
                                }
                            }
                            AllItems.Add(current_catalog);
                        }
                    }
                    // Results are handed to GetCatalogResults. The command still returns
                    // _catalogItemSource, which the subscriber then assigns back to itself.
                    GetCatalogResults(AllItems);
                }
                catch (Exception e)
                {
                    Logger.WriteLine("UNABLE_TO_DOWNLOAD", "HOME_IMMERSIVE", clientCatalogUrl, e.Message);
                }
                Logger.WriteLine("CACHE_LOAD", "CATALOG", catalogtime.ToString(), (DateTime.Now - catalogtime).TotalSeconds.ToString());
                return _catalogItemSource;
            });

            GetCatalogList.ThrownExceptions.Subscribe(async ex =>
            {
                await UserDialogs.Instance.AlertAsync(ex.Message);
            });

            GetCatalogList.Subscribe((items) =>
            {
                if (items != null)
                {
                    _catalogItemSource = items;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        IsFilterView = _catalogItemSource.Count > 0;
                    });
                }
            });

            EnrollLO = ReactiveCommand.CreateFromTask(async (Recommendation recommendation) =>
            {
                try
                {
                    // The chosen pathway is always stored, even when it is null, before any
                    // enrolment is attempted.
                    await App.Database.InsertUpdateDataAsync(new CacheData() { key = "pathway_selected", value = JsonConvert.SerializeObject(recommendation?.pathwayPlan) });
                    if (recommendation?.pathwayPlan != null)
                        Analytics.TrackEvent("PathwayEnroll", new Dictionary<string, string>
                        {
                            { GrowthKeys.ID , recommendation?.learningObject?.id },
                            { GrowthKeys.TITLE , recommendation?.learningObject?.title },
                            { GrowthKeys.MEMBERSHIP_CATEGORY , recommendation?.learningObject?.previewPermission }
                        });
                    // A pathway with learning paths is enrolled as a plan. Otherwise a single
                    // learning object is enrolled.
                    if (recommendation?.pathwayPlan?.learningPaths != null && recommendation?.pathwayPlan?.learningPaths?.Count > 0)
                    {
                        string key = System.Guid.NewGuid().ToString("N");
                        var pathway = await webapi.EnrollObject(recommendation.pathwayPlan).ConfigureAwait(false);
                        if (pathway != null)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                MessagingCenter.Send(Application.Current as App, App.OPEN_CUSTOM_PLANS, pathway);
                            });
                        }
                    }
                    else if (recommendation?.learningObject != null)
                    {
                        // For pathway list types the pathway id is enrolled, so pathwayPlan must
                        // not be null there. Otherwise the learning object id is used.
                        if (await webapi.EnrollCatalogLO(llist: new List<string>() { (recommendation.listType == Content_List_Type.PathwayList.ToString() || recommendation.listType == "CustomPathway" ? recommendation.pathwayPlan.id : recommendation.learningObject.id) }, isCat: false, solo: (recommendation.listType == Content_List_Type.PathwayList.ToString() || recommendation.listType == "CustomPathway" ? recommendation.pathwayPlan.id : recommendation.learningObject.id)).ConfigureAwait(false))
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                MessagingCenter.Send(Application.Current as App, App.OPEN_ENROLL_ALERT, (recommendation.listType == Content_List_Type.PathwayList.ToString() || recommendation.listType == "CustomPathway" ? (recommendation.pathwayPlan.learningPathId) : (recommendation.learningObject.previewPermission == null ? "" : recommendation.learningObject.previewPermission)));
                            });

                            Analytics.TrackEvent("Enroll_Finished_" + recommendation.learningObject.id, new Dictionary<string, string>
                            {
                                { GrowthKeys.TYPE , recommendation.learningObject.loType },
                                { GrowthKeys.TARGET_ID , recommendation.learningObject.targetId },
                            });
                            // The short delay on the main thread runs before app data is reloaded
                            // and the pathway or catalog screens are told to refresh.
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await Task.Delay(100);
                                RefreshAppData();
                                if (recommendation.listType == Content_List_Type.PathwayList.ToString())
                                {
                                    MessagingCenter.Send(Application.Current as App, App.RELOAD_PATHWAYS);
                                }
                                else
                                {
                                    MessagingCenter.Send(Application.Current as App, App.RELOAD_CATALOGDETAILS);
                                }
                            });
                        }
                    }
                    return recommendation;
                }
                catch (Exception e)
                {
                    Logger.WriteLine("EXCEPTION_IN_ENROLL_LO", "ENROLL_LO", e.Message, e.StackTrace);

                    await UserDialogs.Instance.AlertAsync(e.Message);
                    return recommendation;
                }
            });

            DateTime recoskilltime = DateTime.Now;
            GetHomeRecommendations = ReactiveCommand.CreateFromObservable((string index) =>
            {
                StartTime = DateTime.Now;
                GridToken = index;
                logger.Info("HomeScreenImmersiveViewModel." + "GetHomeRecommendations Executed");
                var cacheIndex = webapi.GetAbsoluteUrl("recommended/learningObjects?filter.recommendationType=Skill&page%5Blimit%5D=" + _adminWidgetSettings.SkillsItem + "&page%5Boffset%5D=0");
                Logger.WriteLine("CACHE_LOAD", "RECO_SKILL", recoskilltime.ToString(), (DateTime.Now - recoskilltime).TotalSeconds.ToString());
                return webapi.GetHomeRecommendationsAsync(new CaptivatePrime.Services.Pagination(Services.PaginationType.home) { stringToken = "&page%5Boffset%5D=" }, cacheIndex);
            });

            GetHomeRecommendations.Subscribe((results) =>
            {
                if (results != null)
                {
                    if (results.pageInfo != null)
                    {
                        if (results.includedData != null && results.includedData.references != null && results.includedData.references.skills != null)
                        {
                            string title = Resources.Strings.SkillBasedOnYourInterest;
                            foreach (var item in results.includedData.references.skills)
                            {
                                title += item.name + ", ";
                            }
                            // Trims the trailing ", " left after the last skill. For example,
                            // skills A and B give "<prefix>A, B". An empty skill list trims two
                            // characters from the prefix itself.
                            title = title.Substring(0, title.Length - 2);
                            recommendationBasedOnSkillTitle = title;
                        }
                        // Records the admin-configured page size, so paging continues in steps of
                        // the skill widget size.
                        results.pageInfo.take = _adminWidgetSettings.SkillsItem;
                    }

                    // Replaces the list only when a result arrives. A null result leaves the
                    // previous recommendations on screen.
                    if (RecoItemSource.Any())
                        RecoItemSource.Clear();

                    RecoItemSource.AddRange(results.items);
                }
            });

            DateTime recopeertime = DateTime.Now;
            GetHomePeerRecommendations = ReactiveCommand.CreateFromObservable((string index) =>
            {
                StartTime = DateTime.Now;
                logger.Info("HomeScreenImmersiveViewModel." + "GetHomePeerRecommendations Executed");
                var cacheIndex = webapi.GetAbsoluteUrl("recommended/learningObjects?filter.recommendationType=Popular&page%5Blimit%5D=" + _adminWidgetSettings.PopularItem + "&page%5Boffset%5D=0");
                Logger.WriteLine("CACHE_LOAD", "RECO_PEER", recopeertime.ToString(), (DateTime.Now - recopeertime).TotalSeconds.ToString());
                return webapi.GetHomePeerRecommendationsAsync(new CaptivatePrime.Services.Pagination(Services.PaginationType.home) { stringToken = "&page%5Boffset%5D=" }, cacheIndex);
            });

            GetHomePeerRecommendations.Subscribe((results) =>
            {
                // Unlike the skill list, empty peer or admin results leave the existing items in
                // place instead of clearing them.
                if (results != null && results.items?.Count > 0)
                {
                    if (results.pageInfo != null)
                    {
                        if (results.includedData != null && results.includedData.references != null && results.includedData.references.peerGroup != null)
                        {
                            string title = Resources.Strings.LearnersLikeYou;
                            foreach (var item in results.includedData.references.peerGroup)
                            {
                                // Peer group titles are joined directly, with no separator between
                                // them.
                                title += item.Title;
                            }
                            recommendationBasedOnPeersTitle = title;
                        }
                        results.pageInfo.take = _adminWidgetSettings.PopularItem;
                    }
                    if (RecoPeerItemSource.Any())
                        RecoPeerItemSource.Clear();
                    RecoPeerItemSource.AddRange(results.items);
                }
            });

            DateTime recoadmintime = DateTime.Now;
            GetHomeAdminRecommendations = ReactiveCommand.CreateFromObservable((string index) =>
            {
                StartTime = DateTime.Now;
                logger.Info("HomeScreenImmersiveViewModel." + "GetHomeAdminRecommendations Executed");
                var cacheIndex = webapi.GetAbsoluteUrl("recommended/learningObjects?filter.recommendationType=Admin&page%5Blimit%5D=" + _adminWidgetSettings.ForYouItem + "&page%5Boffset%5D=0");
                Logger.WriteLine("CACHE_LOAD", "RECO_ADMIN", recoadmintime.ToString(), (DateTime.Now - recoadmintime).TotalSeconds.ToString());
                return webapi.GetHomeAdminRecommendationsAsync(new CaptivatePrime.Services.Pagination(Services.PaginationType.home) { stringToken = "&page%5Boffset%5D=" }, cacheIndex);
            });

            GetHomeAdminRecommendations.Subscribe((results) =>
            {
                if (results != null && results.items?.Count > 0)
                {
                    if (results.pageInfo != null)
                    {
                        results.pageInfo.take = _adminWidgetSettings.ForYouItem;

                    }
                    if (RecoAdminItemSource.Any())
                        RecoAdminItemSource.Clear();

                    RecoAdminItemSource.AddRange(results.items);
                }
            });

            FetchMoreData = ReactiveCommand.CreateFromObservable((LearningObject learningObject) =>
            {
                Logger.WriteLine("EMPTY_launch_lp", learningObject.id, learningObject.title, "empty launchLP " + learningObject.title + "(" + learningObject.id + ")");
                // Paging is blocked until the subscriber below sets CanLoadMore back to true. That
                // happens for null results as well, so a failed page never leaves scrolling
                // blocked.
                CanLoadMore = false;
                // An empty list starts at offset zero. Otherwise the next page starts at the
                // number of items already shown, for example offset 10 after 10 items.
                if (RecentlyVisitedItemSource.Count == 0)
                {
                    CaptivatePrime.Services.Pagination paging = new CaptivatePrime.Services.Pagination(Services.PaginationType.lo) { stringToken = "&page%5Boffset%5D=" };
                    return webapi.GetHomeErollmentsLoAsync(paging, learningObject);
                }
                else
                {

                    CaptivatePrime.Services.Pagination paging = new CaptivatePrime.Services.Pagination(Services.PaginationType.lo) { stringToken = "&page%5Boffset%5D=" + RecentlyVisitedItemSource.Count };

                    return webapi.GetHomeErollmentsLoAsync(paging, learningObject);
                }
            });

            FetchMoreData.Subscribe((items) =>
            {
                if (items != null)
                {

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        var paginatedItems = items;
                        if (paginatedItems.Count > 0)
                        {
                            // Tags each appended item as recently visited, so a later tap opens it
                            // with that list type.
                            RecentlyVisitedItemSource.AddRange(paginatedItems.Select(x => { x.listType = Content_List_Type.com_Recently_Visited; return x; }));
                            Analytics.TrackEvent("Load_MyLearning_WhileScrolling");
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine("FETCHMOREDATA FAILURE");
                        }
                    });
                }

                CanLoadMore = true;
            });

            FetchMoreReco = ReactiveCommand.CreateFromObservable((Recommendation value) =>
            {
                // With no items yet for this list type, it fetches the first page of admin
                // recommendations from offset zero. Otherwise it continues from the current item
                // count of that list.
                if (GetCount(value.listType) == 0)
                {
                    CanLoadMore = false;
                    CaptivatePrime.Services.Pagination paging = new CaptivatePrime.Services.Pagination(PaginationType.Global_Reco) { stringToken = "&page%5Boffset%5D=" };
                    return webapi.GetMoreRecosFromAdminAsync(paging, getRecommendationKey("null"));

                }
                else
                {
                    CaptivatePrime.Services.Pagination paging = new CaptivatePrime.Services.Pagination(PaginationType.Global_Reco) { stringToken = "&page%5Boffset%5D=" + GetCount(value.listType) };
                    return GetMoreRecoData(value, paging);
                }
            });

            FetchMoreReco.Subscribe(items =>
                                        {
                                            if (items != null)
                                            {
                                                Device.BeginInvokeOnMainThread(() =>
                                                {
                                                    AddToModel(items);
                                                    Analytics.TrackEvent("Load_More_Reco_While_Scrolling",
                                                            attributes: new Dictionary<string, string>()
                                                            {
                                                                {GrowthKeys.TYPE, "Recommendation" },
                                                                {GrowthKeys.SUBTYPE, "More_Recommendations" } }
                                                         );
                                                });
                                            }
                                        });

            FetchMoreRanks = ReactiveCommand.CreateFromObservable((Unit _) =>
                               {

                                   // Returns null rather than an observable when every transaction
                                   // is already counted. The command then has nothing to subscribe
                                   // to, so this path depends on how ReactiveCommand treats a null
                                   // observable. Leaderboards must be set before this runs, or the
                                   // property access throws.
                                   if ((Leaderboards.pageInfo.transactionCount - alreadyCountedUsers) == 0)
                                       return null;

                                   CanLoadMore = false;
#pragma warning disable CS0618 // Type or member is obsolete
                                   // The string is built from left to right, so "+ 1" is appended
                                   // as text and not added to the count. For example, a count of 4
                                   // gives "&page%5Boffset%5D=41". When GetData returns null, the
                                   // count is empty and the token ends in "=1".
                                   CaptivatePrime.Services.Pagination paging = new CaptivatePrime.Services.Pagination(PaginationType.Global_Reco) { stringToken = "&page%5Boffset%5D=" + App.Database.GetData(userId)?.Count + 1 };
#pragma warning restore CS0618 // Type or member is obsolete
                                   // Shrinks the page to the number of entries still left once
                                   // fewer than a full first page remain. For example, 27
                                   // transactions with 20 counted gives take = 7.
                                   if (Leaderboards.pageInfo.transactionCount - alreadyCountedUsers < Pagination.FIRST_PAGE)
                                       paging.take = (Leaderboards.pageInfo.transactionCount - alreadyCountedUsers);

                                   return webapi.GetRankEntries(paging, Leaderboards);
                               });

            FetchMoreRanks.Subscribe(items =>
                                          {
                                              if (items != null)
                                              {
                                                  try
                                                  {
                                                      AddToModelRanks(items);
                                                  }
                                                  catch (System.Exception e)
                                                  {
                                                      Logger.WriteLine("ERROR_IN_FETCHMOREDATA", "RANKS", e.Message, e.StackTrace);
                                                      UserDialogs.Instance.AlertAsync(e.Message);
                                                  }
                                                  // The counter is reset only after a non-null batch,
                                                  // so the next page's remaining count starts again
                                                  // from zero.
                                                  alreadyCountedUsers = 0;
                                              }
                                          });

            FetchMoreRanksNew = ReactiveCommand.CreateFromObservable((Unit _) =>
            {
                if ((Leaderboards.pageInfo.transactionCount - alreadyCountedUsers) == 0)
                    return null;

                CanLoadMore = false;
#pragma warning disable CS0618 // Type or member is obsolete
                // As in FetchMoreRanks, "+ 1" is appended as text after the count, not added to
                // it.
                CaptivatePrime.Services.Pagination paging = new CaptivatePrime.Services.Pagination(PaginationType.Global_Reco) { stringToken = "&page%5Boffset%5D=" + App.Database.GetData(userId)?.Count + 1 };
#pragma warning restore CS0618 // Type or member is obsolete
                if (Leaderboards.pageInfo.transactionCount - alreadyCountedUsers < Pagination.FIRST_PAGE)
                    paging.take = (Leaderboards.pageInfo.transactionCount - alreadyCountedUsers);

                return webapi.GetRankEntries(paging, Leaderboards);
            });

            FetchMoreRanksNew.Subscribe(items =>
            {
                if (items != null)
                {
                    try
                    {
                        AddToModelRanksNew(items);
                    }
                    catch (System.Exception e)
                    {
                        Logger.WriteLine("ERROR_IN_FETCHMOREDATA", "RANKS", e.Message, e.StackTrace);
                        UserDialogs.Instance.AlertAsync(e.Message);
                    }
                }
            });

            GetPendingLOCount = ReactiveCommand.CreateFromObservable<ReactiveList<Count>>(() => //IObservable runs in worker thread.
            {
                logger.Info("HomeScreenImmersiveViewModel." + "GetPendingLOCount Executed");
                var cacheId = webapi.GetAbsoluteUrl("me/learningObjects/pending/count?fields%5Bcounts%5D=mandatoryPast&filter.mandatory=true&filter.learnerState=pending,enrolled,registered,invited,started");
                return webapi.GetLearningObjectCountsAsync(cacheId);
            });

            AccountInfo _accountInfo = DataStore.Instance.getAccountInfoIfExistsSync();
            if (_accountInfo != null)
            {
                Helper.Instance.CheckAndPopulateTerminologies(_accountInfo);

                bool ShowImmersive = true;

                if (ShowImmersive)
                {
                    UpdateImmersiveList = true;
                }

                // The immersive layout is shown only when account info exists and the device is
                // online.
                ShowImmersiveLayout = ShowImmersive && IsOnline;
            }

            if (ShowImmersiveLayout)
            {
                haveImmersiveDetails = true;
                AdminRecoLabel = _accountInfo?.Name ?? Resources.Strings.Admin;
            }

            GetUserInfo.ThrownExceptions.Merge().Subscribe(async ex =>
            {
                await UserDialogs.Instance.AlertAsync(ex.Message);
            });

            // Filter options are loaded in the background and are not awaited, so the constructor
            // does not block.
            Task.Run(async () => await DataStore.Instance.getFilterOptionsFromDB());

        }
        /// <summary>
        /// Builds a cache key from the prefix, the enrolled/started filter and the page number of
        /// the recently visited list, counting ten items per page. For example, 25 loaded items
        /// give page 2, and useListSize false always gives page 0.
        /// </summary>
        private string getKey(string prefix, bool useListSize = true)
        {
            return prefix + FilterParam + "_" + (useListSize ? (this.RecentlyVisitedItemSource.Count() / 10).ToString() : "0");
        }

        /// <summary>
        /// Builds a key from the prefix and the page of the skill recommendation list, at ten per
        /// page. For example, "null" with 14 items gives "null_1".
        /// </summary>
        private string getRecommendationKey(string prefix, bool useListSize = true)
        {
            return prefix + "_" + (useListSize ? (this.RecoItemSource.Count() / 10).ToString() : "0");
        }

        /// <summary>
        /// Builds a key from the prefix and the number of rank entries already counted, at ten per
        /// page. For example, 23 counted users give "_2".
        /// </summary>
        private string getLeaderboardKey(string prefix, bool useListSize = true)
        {
            return prefix + "_" + (useListSize ? (alreadyCountedUsers / 10).ToString() : "0");
        }
    }
}
