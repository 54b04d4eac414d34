using System;
using CaptivatePrime.Resources;
using System.Collections.Generic;
using ReactiveUI;
using Akavache;
using System.Reactive;
using System.Reactive.Linq;
using CaptivatePrime.Model;
using CaptivatePrime.Utils;
using CaptivatePrime.Services.Plarform;
using CaptivatePrime.Services.Api;
using Splat;
using Newtonsoft.Json;
using System.Threading.Tasks;
using CaptivatePrime.Helpers;
using System.Windows.Input;
using Xamarin.Forms;
using Plugin.Connectivity;
using System.Net.Http;

namespace CaptivatePrime.ViewModels
{
    public partial class HomeScreenImmersiveViewModel : BaseViewModel
    {
        /// <summary>
        /// Shows cached social posts synchronously. Only if reading them throws and the list is
        /// still empty is a delayed server fetch scheduled.
        /// </summary>
        void FillAndUpdateSocialData()
        {
            try
            {
                PostListSource.Clear();
                PostListSource.AddRange(Helper.Instance.GetSocialPosts("home_socialposts"));
                SocialFeedEmptyList = false;
            }
            catch (Exception)
            {
                // Earlier posts are kept if the cache read fails after Clear. Since Clear has
                // already run, in practice this count is usually zero here.
                if (PostListSource.Count == 0)
                {
                    Task.Run(() =>
                    {
                        // Marks the cache as lacking posts before the network retry, so other code
                        // consulting the flag does not expect a cached copy.
                        Helper.Instance.hasSocialPostData = false;
                        // The 4000 ms delay goes through the tab-aware wait, so no fetch happens
                        // if the user has left the home tab.
                        if (WaitCheckIfNetworkCallShouldBeMade(4000))
                        {
                            // Tracked in the shared task list with the shared token so pending
                            // refreshes can be cancelled together. The token only prevents a
                            // start; it does not stop a running command.
                            Helper.Instance.taskList.Add(Task.Run(() =>
                            {
                                Observable.Return(Unit.Default).InvokeCommand(GetSocialPosts);
                            }, Helper.Instance.TokenSource.Token));
                        }
                    });
                }
            }

            Task.Run(() =>
            {
            });
        }

        void FillAndUpdateLeaderboardData()
        {
            try
            {
                LeaderboardItemSource.Clear();
                LeaderboardItemSource.AddRange(Helper.Instance.GetLeaderboardData("homescreen_leaderboard"));
                // The separate rank row is only filled when the helper reports the user has their
                // own rank entry.
                if (Helper.Instance.hasUserRankEntry)
                {
                    UserRankEntry.Clear();
                    UserRankEntry.AddRange(Helper.Instance.GetUserRankEntry());
                    ShowRankSeparately = true;
                }
            }
            catch (Exception)
            {
                if (LeaderboardItemSource.Count == 0)
                {
                    Task.Run(() =>
                   {
                       Helper.Instance.hasLeaderboardData = false;
                       if (WaitCheckIfNetworkCallShouldBeMade(4000))
                       {
                            Helper.Instance.taskList.Add(Task.Run(() =>
                            {
                                Observable.Return(Unit.Default).InvokeCommand(GetLeaderboard);
                            }, Helper.Instance.TokenSource.Token));
                       }
                   });
                }
            }
            Task.Run(() =>
            {
            });

        }

        /// <summary>
        /// Returns false only when there is no cached leaderboard. The user-rank cache is optional
        /// and is applied only if present.
        /// </summary>
        async Task<bool> FilledLeaderboardFromDataStore()
        {
            var leaderboardData = await DataStore.Instance.FetchFromOfflineStore<ReactiveList<Leaderboard>>("homescreen_leaderboard", false);
            if (leaderboardData == null || leaderboardData.Equals(default(ReactiveList<Leaderboard>)))
            {
                return false;
            }
            var userRankData = await DataStore.Instance.FetchFromOfflineStore<ReactiveList<Leaderboard>>("homescreen_userRank", false);

            // Collections bound to the UI are modified on the main thread because this method
            // continues after awaits, possibly off that thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                LeaderboardItemSource.Clear();
                LeaderboardItemSource.AddRange(leaderboardData as IEnumerable<Leaderboard>);
                if (userRankData != null && !userRankData.Equals(default(ReactiveList<Leaderboard>)))
                {
                    UserRankEntry.Clear();
                    UserRankEntry.AddRange(userRankData as IEnumerable<Leaderboard>);
                }
            });

            Task.Run(() =>
            {
                // Even with cached data shown, a server refresh follows after 8000 ms if the home
                // tab is still open.
                if (WaitCheckIfNetworkCallShouldBeMade(8000))
                {
                    Helper.Instance.taskList.Add(Task.Run(() =>
                    {
                        Observable.Return(Unit.Default).InvokeCommand(GetLeaderboard);
                    }, Helper.Instance.TokenSource.Token));
                }
            });

            return true;
        }

        void FillAndUpdateRecoPeerData()
        {
            // Null data means the cache entry is unusable. The key is removed and a network load
            // is queued instead.
            PaginatedRecoBasedOnPeer = Helper.Instance.GetRecoPeerData(getRecommendationKey("myReco_peer_group"));
            if (PaginatedRecoBasedOnPeer != null && PaginatedRecoBasedOnPeer.Data != null)
            {
                RecoPeerItemSource = PaginatedRecoBasedOnPeer.Data;
                if (RecoPeerItemSource.Count > 0)
                    RecoPeerEmptyList = false;

                // A threshold of 2 triggers incremental loading near the list end while a next
                // page exists. A value of -1 disables it.
                ItemThresholdRecoPeer = (PaginatedRecoBasedOnPeer.Next != null) ? 2 : -1;
            }
            else
            {
                Helper.Instance.hasRecoPeer = false;
                Helper.Instance.RemoveKeyFromStore(getRecommendationKey("myReco_peer_group"));

                Task.Run(() =>
               {
                   if (WaitCheckIfNetworkCallShouldBeMade(5000))
                   {
                        Helper.Instance.taskList.Add(Task.Run(() =>
                       {
                           Observable.Return(Unit.Default).InvokeCommand(OpenPeerReco);

                       }, Helper.Instance.TokenSource.Token));
                   }
               });
            }

            Task.Run(() =>
            {
            });
        }

        /// <summary>
        /// Returns false only when no cache exists. An empty cached list still returns true, but
        /// queues an immediate fetch in addition to the delayed refresh below.
        /// </summary>
        async Task<bool> FilledRecoPeerFromDataStore()
        {
            var recoPeerData = await DataStore.Instance.FetchFromOfflineStore<PaginatedObject<Recommendation>>("homescreen_recoPeer", false);
            if (recoPeerData == null || recoPeerData.Equals(default(PaginatedObject<Recommendation>)))
            {
                return false;
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                PaginatedRecoBasedOnPeer = recoPeerData;

                RecoPeerItemSource = PaginatedRecoBasedOnPeer.Data;
                // The null-conditional guards cached objects whose Data is null. A null count
                // compares false, which leads to the immediate fetch.
                if (RecoPeerItemSource?.Count > 0)
                    RecoPeerEmptyList = false;
                else
                {
                    Helper.Instance.taskList.Add(Task.Run(() =>
                   {
                       Observable.Return(Unit.Default).InvokeCommand(OpenPeerReco);

                   }, Helper.Instance.TokenSource.Token));
                }

                ItemThresholdRecoPeer = (PaginatedRecoBasedOnPeer.Next != null) ? 2 : -1;
            });

            Task.Run(() =>
            {
                // The longer 10000 ms delay staggers this refresh behind the other sections'
                // calls.
                if (WaitCheckIfNetworkCallShouldBeMade(10000))
                {
                    Helper.Instance.taskList.Add(Task.Run(() =>
                    { Observable.Return(Unit.Default).InvokeCommand(OpenPeerReco); }, Helper.Instance.TokenSource.Token));

                }
            });


            return true;
        }

        void FillAndUpdateRecoSkillData()
        {
            PaginatedRecoBasedOnSkill = Helper.Instance.GetRecoSkillData(getRecommendationKey("myReco_skill_interest"));
            if (PaginatedRecoBasedOnSkill != null && PaginatedRecoBasedOnSkill.Data != null)
            {
                RecoItemSource = PaginatedRecoBasedOnSkill.Data;
                if (RecoItemSource.Count > 0)
                    RecoInterestEmptyList = false;

                ItemTresholdRecoSkill = (PaginatedRecoBasedOnSkill.Next != null) ? 2 : -1;
            }
            else
            {
                Helper.Instance.hasRecoSkill = false;
                Helper.Instance.RemoveKeyFromStore(getRecommendationKey("myReco_skill_interest"));
                Task.Run(() =>
               {
                   if (WaitCheckIfNetworkCallShouldBeMade(4000))
                   {
                       Helper.Instance.taskList.Add(Task.Run(() =>
                      {
                          Observable.Return(Unit.Default).InvokeCommand(OpenSkillReco);
                      }, Helper.Instance.TokenSource.Token));
                   }
               });
            }

            Task.Run(() =>
            {
            });
        }

        async Task<bool> FilledRecoSkillFromDataStore()
        {
            var recoSkillData = await DataStore.Instance.FetchFromOfflineStore<PaginatedObject<Recommendation>>("homescreen_recoSkill", false);
            if (recoSkillData == null || recoSkillData.Equals(default(PaginatedObject<Recommendation>)))
            {
                return false;
            }

            Device.BeginInvokeOnMainThread(() =>
            {

                PaginatedRecoBasedOnSkill = recoSkillData;

                RecoItemSource = PaginatedRecoBasedOnSkill.Data;
                if (RecoItemSource?.Count > 0)
                    RecoInterestEmptyList = false;
                else
                {
                    Helper.Instance.taskList.Add(Task.Run(() =>
                   {
                       Observable.Return(Unit.Default).InvokeCommand(OpenSkillReco);
                   }, Helper.Instance.TokenSource.Token));
                }

                ItemTresholdRecoSkill = (PaginatedRecoBasedOnSkill.Next != null) ? 2 : -1;
            });

            Task.Run(() =>
            {
                if (WaitCheckIfNetworkCallShouldBeMade(10000))
                {
                    Helper.Instance.taskList.Add(Task.Run(() =>
                    { Observable.Return(Unit.Default).InvokeCommand(OpenSkillReco); }, Helper.Instance.TokenSource.Token));

                }
            });


            return true;
        }

        void FillAndUpdateRecoAdminData()
        {
            PaginatedRecoByAdmin = Helper.Instance.GetRecoAdminData(getRecommendationKey("myReco_announcement"));
            if (PaginatedRecoByAdmin != null && PaginatedRecoByAdmin.Data != null)
            {
                RecoAdminItemSource = PaginatedRecoByAdmin.Data;
                if (RecoAdminItemSource.Count > 0)
                    RecoAdminEmptyList = false;

                ItemThresholdRecoAdmin = (PaginatedRecoByAdmin.Next != null) ? 2 : -1;
            }
            else
            {
                Helper.Instance.hasRecoAdmin = false;
                Helper.Instance.RemoveKeyFromStore(getRecommendationKey("myReco_announcement"));

                Task.Run(() =>
               {
                   if (WaitCheckIfNetworkCallShouldBeMade(4000))
                   {
                       Helper.Instance.taskList.Add(Task.Run(() =>
                      {
                          Observable.Return(Unit.Default).InvokeCommand(OpenAdminReco);
                      }, Helper.Instance.TokenSource.Token));
                   }
               });
            }

            Task.Run(() =>
            {
            });
        }

        async Task<bool> FilledRecoAdminFromDataStore()
        {
            var recoAdminData = await DataStore.Instance.FetchFromOfflineStore<PaginatedObject<Recommendation>>("homescreen_recoAdmin", false);
            if (recoAdminData == null || recoAdminData.Equals(default(PaginatedObject<Recommendation>)))
            {
                return false;
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                PaginatedRecoByAdmin = recoAdminData;

                RecoAdminItemSource = PaginatedRecoByAdmin.Data;
                if (RecoAdminItemSource?.Count > 0)
                    RecoAdminEmptyList = false;
                else
                {
                    Helper.Instance.taskList.Add(Task.Run(() =>
                   {
                       Observable.Return(Unit.Default).InvokeCommand(OpenAdminReco);
                   }, Helper.Instance.TokenSource.Token));
                }

                ItemThresholdRecoAdmin = (PaginatedRecoByAdmin.Next != null) ? 2 : -1;
            });

            Task.Run(() =>
            {
                if (WaitCheckIfNetworkCallShouldBeMade(7000))
                {
                    Helper.Instance.taskList.Add(Task.Run(() =>
                    { Observable.Return(Unit.Default).InvokeCommand(OpenAdminReco); }, Helper.Instance.TokenSource.Token));

                }
            });


            return true;
        }




        /// <summary>
        /// A valid cache schedules a delayed refresh. A missing one schedules a sooner uncached
        /// fetch. cacheDisableflag keeps the two from both firing.
        /// </summary>
        void FillAndUpdateMyLearningData()
        {
            bool cacheDisableflag = false;
            PaginatedLO = Helper.Instance.GetMyLearningData(getKey("mylearning_home"));
            // Created before Clear so Clear never runs on null. The list is replaced anyway when
            // cached data exists.
            if (RecentlyVisitedItemSource == null) RecentlyVisitedItemSource = new ReactiveList<LearningObject>();
            RecentlyVisitedItemSource.Clear();

            if (PaginatedLO != null && PaginatedLO.Data != null)
            {
                RecentlyVisitedItemSource = PaginatedLO.Data;
                if (RecentlyVisitedItemSource.Count > 0)
                    MyLearningEmptyList = false;
            }

            else
            {
                // Set explicitly because a stale false could remain from an earlier fill.
                MyLearningEmptyList = true;
                Helper.Instance.RemoveKeyFromStore(getKey("mylearning_home"));
                Helper.Instance.hasMyLearning = false;
                cacheDisableflag = true;

                Task.Run(() =>
                {

                    // Shortest delay of the sections, since pending courses are missing entirely.
                    if (WaitCheckIfNetworkCallShouldBeMade(2000))
                    {
                        Helper.Instance.taskList.Add(Task.Run(() =>
                      {
                          Observable.Return(immersiveRV_param_withoutcache).InvokeCommand(GetPendingLOList);
                      }, Helper.Instance.TokenSource.Token));
                    }

                });

            }


            if (!cacheDisableflag)
            {
                Task.Run(() =>
                {
                    if (WaitCheckIfNetworkCallShouldBeMade(10000))
                    {
                        Helper.Instance.taskList.Add(Task.Run(() =>
                      {
                          Observable.Return(immersiveRV_param_withoutcache).InvokeCommand(GetPendingLOList);
                      }, Helper.Instance.TokenSource.Token));

                    }
                });
            }
        }


        async Task<bool> FilledMyLearningFromDataStore()
        {
            var myLearningData = await DataStore.Instance.FetchFromOfflineStore<PaginatedObject<LearningObject>>(getKey("mylearning_home"), false);
            if (myLearningData == null || myLearningData.Equals(default(PaginatedObject<LearningObject>)))
            {
                return false;
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                PaginatedLO = myLearningData;

                RecentlyVisitedItemSource = PaginatedLO.Data;
                if (RecentlyVisitedItemSource != null && RecentlyVisitedItemSource.Count > 0)
                    MyLearningEmptyList = false;
            });

            Task.Run(() =>
            {
                // Android tablets wait 15000 ms, other devices 6000 ms. This refresh passes the
                // cache-enabled parameter, unlike the uncached fetch in
                // FillAndUpdateMyLearningData.
                int time = ((Device.Idiom == TargetIdiom.Tablet) && (Device.OS == TargetPlatform.Android)) ? 15000 : 6000;

                if (WaitCheckIfNetworkCallShouldBeMade(time))
                {
                    Helper.Instance.taskList.Add(Task.Run(() =>
                    {
                        Observable.Return(immersiveRV_param).InvokeCommand(GetPendingLOList);
                    }, Helper.Instance.TokenSource.Token));

                }
            });


            return true;
        }



        void FillAndUpdateUserInfo()
        {
            // The user cache key is the user id followed by "_user". Points are recomputed from
            // whatever object this returns, including null.
            UserObjInfo = Helper.Instance.GetUserInfo(Authorize.Instance.getUserID() + "_user");
            UpdateGamificationPoints();
            Task.Run(() =>
            {
            });
        }

        void UpdateGamificationPoints()
        {
            if (UserObjInfo != null && !string.IsNullOrEmpty(UserObjInfo.PointsEarned))
            {
                // int.Parse throws on a non-numeric or out-of-range PointsEarned. Only null and
                // empty strings are filtered above.
                int points = int.Parse(UserObjInfo.PointsEarned);
               

                // Points above 5000 fall through every band to the achieved-level string. The
                // bands are upper-inclusive: 1500 is Bronze, 1501 is Silver, 2501 is Gold and 3501
                // is Platinum.
                var Level = (points <= 5000 && points > 3500 ) ? Strings.Platinum.ToUpper()
                            : (points <= 3500 && points > 2500) ? Strings.Gold.ToUpper()
                            : (points <= 2500 && points > 1500) ? Strings.Silver.ToUpper()
                            : (points <= 1500) ? Strings.Bronze.ToUpper() 
                            : Strings.GamLevelAchieved;

                // Distance to the top of the current band. Example: 3000 points is Gold, needing
                // 3500 - 3000 = 500. Above 5000 the result is -1, which selects the level-only
                // text below.
                var NextLevel = (points <= 5000 && points > 3500) ? 5000 - points
                                : (points <= 3500 && points > 2500) ? 3500 - points
                                : (points <= 2500 && points > 1500) ? 2500 - points
                                : (points <= 1500) ? 1500 - points
                                : -1;

                // At exactly 5000 points NextLevel is 0, not -1. The "0 to next level" text is
                // therefore still shown for the top band.
                if (NextLevel == -1)
                {
                    GamiLevelString = Level;
                    return;
                }
                GamiLevelString = NextLevel.ToString() + Strings.GamNextLevel + Level;
            }
        }

        //Returns true if we should go ahead and call the network, false otherwise.
        bool WaitCheckIfNetworkCallShouldBeMade(int millisec)
        {
            // Polls the home-tab flag every 2000 ms while waiting, so leaving the tab abandons the
            // wait within one gap instead of after the full delay. Example: 5000 ms runs as 2000 +
            // 2000 + 1000 ms, with the flag checked before each slice.
            int gapCheck = 2000;
            int waitTime = millisec;
            while (waitTime > 0)
            {
                // Strict "<" means a remaining wait equal to the gap is slept in one final slice
                // by the branch below. A non-positive millisec skips the loop entirely, and the
                // result then depends only on the final tab check.
                if (Helper.Instance.IsHomeTabCurrentTab && gapCheck < waitTime)
                {
                    Task.Delay(gapCheck).Wait();
                    waitTime -= gapCheck;
                }
                else if (Helper.Instance.IsHomeTabCurrentTab)
                {
                    Task.Delay(waitTime).Wait();
                    waitTime = 0;
                }

                else
                {
                    return false;
                }
            }
            // Checked again after the last sleep because the user may have switched tabs during
            // it. A network call only fires if the home tab is still current at the end.
            if (Helper.Instance.IsHomeTabCurrentTab)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Unlike WaitCheckIfNetworkCallShouldBeMade, this returns nothing, so callers cannot tell
        /// a completed wait from one cut short by leaving the home tab. Non-Android phones return
        /// immediately without waiting at all.
        /// </summary>
        void WaitBeforeMakingNetworkCall(int androidMillisec, int iOSMillisec = 0)
        {
            int millisec = 0;
            // Android uses androidMillisec whatever the idiom. The iOS value applies only to
            // non-Android tablets.
            if (Device.OS == TargetPlatform.Android)
            {
                millisec = androidMillisec;
            }
            else if (Device.Idiom == TargetIdiom.Tablet)
            {
                millisec = iOSMillisec;
            }
            else
            {
                return;
            }

            int gapCheck = 2000;

            int waitTime = millisec;
            while (waitTime > 0)
            {
                if (Helper.Instance.IsHomeTabCurrentTab && gapCheck < waitTime)
                {
                    Task.Delay(gapCheck).Wait();
                    waitTime -= gapCheck;
                }
                else if (Helper.Instance.IsHomeTabCurrentTab)
                {
                    Task.Delay(waitTime).Wait();
                    waitTime = 0;
                }

                else
                {
                    return;
                }
            }

        }


        /// <summary>
        /// Always returns the same recommendation, with state flags set on its LO. Failures are
        /// reported through LOEnrollFailed rather than thrown.
        /// </summary>
        async Task<Recommendation> enrollLOAsync(Recommendation x)
        {

            try
            {
                // Offline enrollment fails up front, setting the error flags without any request.
                if (!IsOnline)
                {
                    x.LO.ActivityIndicatorVisible = false;
                    x.LO.LOEnrollFailed = true;
                    ErrorHandling = true;
                    return x;
                }
               
                // The tick icon means the card already shows as enrolled, so no request is made.
                if (x.LO.LOCardEnrollIcon != null && x.LO.LOCardEnrollIcon.Equals("tick.png"))
                {
                    return x;
                }

                // incase we have an enrolled instance object return it. 
                if (x.LO.EnrolledLO != null)
                {
                    return x;
                }
                // Enhanced learning paths cannot be enrolled here; the user is alerted and nothing
                // is sent.
                if (x.LO.IsEnhancedLP)
                {
                    await _platfromServices.ShowAlert(Strings.Alert, Strings.EnhancedLPNotSupported, Strings.Ok, "");
                    return x;
                }
                x.LO.ActivityIndicatorVisible = true;
                var enrollService = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
                var convertService = Locator.CurrentMutable.GetService<IJsonApiConverter>();
                // Without instance data, it is fetched first, because enrollment posts the first
                // instance's id.
                if (x.LO.LearningObjInstance == null)
                {
                    var jobAidApiResult = await enrollService.UserInitiated.GetJobAidForEnrollment(x.LO.Id, Authorize.Instance.getAuthForHeader(false));
                    var d = await convertService.Convert<LearningObject>(jobAidApiResult, null);
                    x.LO.LearningObjInstance = d.LearningObjInstance;


                }
                // Indexing [0] throws when the instance list is empty. The catch below then marks
                // the enrollment as failed.
                var LOInstApiResult = await enrollService.UserInitiated.PostEnrollWithoutResources(x.LO.Id, x.LO.LearningObjInstance[0].Id, null, Authorize.Instance.getAuthForHeader(false));
                var result = await convertService.Convert<LearningObjectInstanceEnrollment>(LOInstApiResult, null);

                x.LO.EnrolledLO = result;
                x.LO.ActivityIndicatorVisible = (x.LO.EnrolledLO != null) ? false : true;

                // If the enrollment response lacks the first resource's module, the full learning
                // object is re-fetched and its enrolled data used. LOResources[0] throws on an
                // empty resource list.
                if (result.EnrolledLOInstance == null || result.EnrolledLOInstance.LOResources == null || result.EnrolledLOInstance.LOResources[0].ModuleResource == null)
                {
                    var apiResult2 = await enrollService.UserInitiated.GetLearningObject(x.LO.Id, Authorize.Instance.getAuthForHeader(false));
                    var result2 = await convertService.Convert<LearningObject>(apiResult2, null);
                    result = result2.EnrolledLO;
                }
                x.LO.EnrolledLO = result;

                x.LO.ActivityIndicatorVisible = false;
            }
            catch (Exception)
            {
                x.LO.ActivityIndicatorVisible = false;
                x.LO.LOEnrollFailed = true;
            }

            return x;
        }

        /// <summary>
        /// The parameter is ignored; executability depends only on whether a recommendation is
        /// selected.
        /// </summary>
        bool CanOpenRecommendation(Recommendation x)
        {
            return RecSelectedItem != null;
        }


        void OpenRecommendation(Recommendation x)
        {
            if (!shouldOpen(x.LO.Id)) return;
            // Disables the view before navigating, so repeated taps cannot trigger a second
            // navigation.
            DisableView = true;
            Helper.Instance.NavigateToPage(x.LO.Id);
        }
                

        async void OpenSupportedRecommendation(Recommendation x)
        {
            // Unlike OpenRecommendation, this checks the recommendation's own Id with shouldOpen,
            // not its LO's Id.
            if (!shouldOpen(x.Id)) return;
            if (x.LO.IsEnhancedLP)
            {
                await _platfromServices.ShowAlert(Strings.Alert, Strings.EnhancedLPNotSupported, Strings.Ok, "");
                return;
            }
            DisableView = true;
           Helper.Instance.NavigateToPage(x.LO.Id);
        }


        bool CanOpenLearningObject(LearningObject x)
        {
            return LoSelectedItem != null;
        }


        void OpenLearningObject(LearningObject x)
        {
            if (!shouldOpen(x.Id)) return;
            DisableView = true;        
            Helper.Instance.NavigateToPage(x.Id);

        }
    }
}
