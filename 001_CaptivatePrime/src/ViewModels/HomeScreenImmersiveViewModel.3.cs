using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using CaptivatePrime.Utils;
using CaptivatePrime.Views;
using FFImageLoading.Forms;
using Microsoft.AppCenter.Analytics;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using XamForms.Controls;

namespace CaptivatePrime.ViewModels
{
    public partial class HomeScreenImmersiveViewModel : BaseViewModel
    {
        public override void Refresh()
        {
            var Duration = DateTime.Now - StartTime;
           
            // A skipped refresh consumes the flag and marks the home tab current, so the next
            // appearance runs a full refresh. Nothing is loaded on the skipped call.
            if (shouldNotRefreshOnAppearing || !Helper.Instance.IsHomeTabCurrentTab)
            {
                shouldNotRefreshOnAppearing = false;
                Helper.Instance.IsHomeTabCurrentTab = true;
                return;
            }

            if (Helper.Instance.hasUserInfo)
            {
                FillAndUpdateUserInfo();
            }
            else
            {
                // Each server request is recorded in the shared task list under the shared
                // cancellation token, so pending loads can be tracked and cancelled together.
                Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetUserInfo); }, Helper.Instance.TokenSource.Token));
            }

            if (AdminWidgetSettingsModel?.HasCalendar ?? false)
            {
                if (Helper.Instance.hasCalendarData)
                {
                    FillAndUpdateCalendarData();
                }
                else
                {
                    // The calendar has no offline-store step; it goes straight to the server after
                    // a device-dependent wait.
                    Task.Run(() =>
                    {
                     
                        // Tablets use a longer wait so calendar loading is spread out from the
                        // other widgets.
                        if (Device.Idiom == TargetIdiom.Tablet)
                        {
                            WaitBeforeMakingNetworkCall(8000, 4000);
                        }
                        else
                        {
                            WaitBeforeMakingNetworkCall(2000, 2000);
                        }
                        Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetCalendarEvents); }, Helper.Instance.TokenSource.Token)); });
                }
            }

            if (AdminWidgetSettingsModel?.HasMastHead ?? false)
            {
                if (Helper.Instance.hasMastHeadData)
                {
                    // The masthead refill is delayed so it does not run at the same moment as the
                    // other widgets.
                    Task.Run(() => {
                        WaitBeforeMakingNetworkCall(2000, 0);
                        // The cached announcements are applied on the UI thread because they
                        // replace a bound collection.
                        Device.BeginInvokeOnMainThread(FillAndUpdateMastheadData);
                    });

                }
                else
                {
                    Task.Run(() =>
                    {
                        // The offline store is read synchronously inside this background task. The
                        // server is called only when nothing was stored.
                        if (!FilledMastheadFromDataStore().GetAwaiter().GetResult())
                        {
                            Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetMastheadAnnouncements); }, Helper.Instance.TokenSource.Token));
                        }
                    });
                }
            }

            if (AdminWidgetSettingsModel?.HasMyLearning ?? false)
            {
                if (Helper.Instance.hasMyLearning)
                {
                    FillAndUpdateMyLearningData();
                }
                else
                {
                    // The wait runs on a background task so the UI thread is not blocked.
                    Task.Run(() =>
                    {
                        WaitBeforeMakingNetworkCall(0, 1000);

                        var forceFetchMyLearning = Device.OS == TargetPlatform.iOS && Device.Idiom == TargetIdiom.Phone;
                        // On an iOS phone the server call is always made. The short-circuit also
                        // means the offline store is not read at all there.
                        if (forceFetchMyLearning || !FilledMyLearningFromDataStore().GetAwaiter().GetResult())
                        {
                            Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(immersiveRV_param).InvokeCommand(GetPendingLOList); }, Helper.Instance.TokenSource.Token));
                        }
                    });
                }
            }

            if (AdminWidgetSettingsModel?.HasSkillReco ?? false)
            {
                if (Helper.Instance.hasRecoSkill)
                {
                    FillAndUpdateRecoSkillData();
                }
                else
                {
                    Task.Run(() =>
                    {
                        // Android tablets wait 5000 before this request and all other devices wait
                        // 3000, which staggers the recommendation requests.
                        int extraWait = Device.Idiom == TargetIdiom.Tablet && Device.OS == TargetPlatform.Android ? 5000 : 3000;
                        WaitBeforeMakingNetworkCall(extraWait, 3000);
                        if (!FilledRecoSkillFromDataStore().GetAwaiter().GetResult())
                        {
                            Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(OpenSkillReco); }, Helper.Instance.TokenSource.Token));
                        }
                    });
                }
            }

            // Peer and admin recommendations are handled together on one background task, away
            // from the UI thread.
            Task.Run(() =>
            {
                if (AdminWidgetSettingsModel?.HasPeerReco ?? false)
                {
                    if (Helper.Instance.hasRecoPeer)
                    {
                        FillAndUpdateRecoPeerData();
                    }
                    else
                    {
                        Task.Run(() =>
                        {
                            int extraWait = Device.Idiom == TargetIdiom.Tablet && Device.OS == TargetPlatform.Android ? 5000 : 3000;
                            WaitBeforeMakingNetworkCall(extraWait, 5000);

                            var forceFetchPeerReco = Device.OS == TargetPlatform.iOS && Device.Idiom == TargetIdiom.Phone;
                            var canFetchPeerReco = Device.Idiom == TargetIdiom.Tablet || Device.OS == TargetPlatform.Android;

                            // && binds tighter than ||, so an iOS phone always calls the server
                            // and skips the offline store. Tablets and Android devices call it
                            // only when the store has nothing. Any other device fetches nothing
                            // here.
                            if (forceFetchPeerReco || canFetchPeerReco && !FilledRecoPeerFromDataStore().GetAwaiter().GetResult())
                            {
                                Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(OpenPeerReco); }, Helper.Instance.TokenSource.Token));
                            }
                        });
                    }
                }

                if (AdminWidgetSettingsModel?.HasAdminReco ?? false)
                {
                    if (Helper.Instance.hasRecoAdmin)
                    {
                        FillAndUpdateRecoAdminData();
                    }
                    else
                    {
                        Task.Run(() =>
                        {
                            WaitBeforeMakingNetworkCall(3000, 5000);

                            var forceFetchAdminReco = Device.Idiom == TargetIdiom.Phone;

                            // Phones always fetch without reading the offline store. Tablets fetch
                            // only when the store is empty. Other idioms never load admin
                            // recommendations here.
                            if (forceFetchAdminReco || Device.Idiom == TargetIdiom.Tablet && !FilledRecoAdminFromDataStore().GetAwaiter().GetResult())
                            {
                                Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(OpenAdminReco); }, Helper.Instance.TokenSource.Token));
                            }
                        });
                    }
                }
            });

            if (AdminWidgetSettingsModel?.HasBrowseCatalog ?? false)
            {
                if (Helper.Instance.hasCatalogList)
                {
                    FillAndUpdateCatalogData();
                }
                else
                {
                    Task.Run(() =>
                    {
                        // Catalog, leaderboard and social feed get the longest waits, so they load
                        // after the widgets above them.
                        WaitBeforeMakingNetworkCall(4000, 6000);
                        Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetCatalogList); }, Helper.Instance.TokenSource.Token));
                    });
                }
            }

            if (AdminWidgetSettingsModel?.HasLeaderBoard ?? false)
            {
                if (Helper.Instance.hasLeaderboardData)
                {
                    FillAndUpdateLeaderboardData();
                }
                else
                {
                    Task.Run(() =>
                    {
                        WaitBeforeMakingNetworkCall(5000, 6000);
                        Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetLeaderboard); }, Helper.Instance.TokenSource.Token));
                    });
                }
            }

            // The social feed needs both the admin setting and the local visibility flag.
            if ((AdminWidgetSettingsModel?.HasSocial ?? false) && ShouldShowSocialWidget)
            {
                if (Helper.Instance.hasSocialPostData)
                {
                    FillAndUpdateSocialData();
                }
                else
                {
                    Task.Run(() =>
                    {
                        WaitBeforeMakingNetworkCall(7000, 5000);
                        Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetSocialPosts); }, Helper.Instance.TokenSource.Token));
                    });
                }
            }
           
        }

        bool shouldOpen(string loid)
        {
            // The lookup runs on the thread pool and this method blocks until it finishes. The
            // download count is keyed by the object id plus "_downloaded".
            Task<int> task = Task.Run(async () =>
            {
                return await DataStore.Instance.GetDownloadCount(loid + "_downloaded");
            });
            task.Wait();
            bool isDownloaded = task.Result > 0;
            // Opening is refused only when the device is offline and nothing is downloaded. That
            // case also raises the error flag.
            if (!IsOnline && !isDownloaded)
            {
                ErrorHandling = true;
                return false;
            }
            return true;
        }

        private void FillLeaderBoard()
        {
            var leaderboardList = new List<Leaderboard>();
            int maxItemSize = 5;
            int userSize = UserLeaderboard.Count;
            // Shows at most five entries. With 3 users size is 3; with 12 users size is 5.
            int size = (maxItemSize < userSize) ? maxItemSize : userSize;

            int currentUserRank = -1;
            userId = Authorize.Instance.getUserID();

            int i = 0;
            for (i = 0; i < size; ++i)
            {
                Leaderboard item = new Leaderboard();
                item.AvatarUrl = UserLeaderboard[i].AvatarUrl;
                item.Ranking = ((i + 1).ToString() + ". ");
                item.UserName = UserLeaderboard[i].Name;
                item.Points = UserLeaderboard[i].PointsEarned;
                // A null user id is compared as an empty string, so no entry is marked as the
                // current user.
                item.IsCurrentUser = UserLeaderboard[i].Id.Equals(userId ?? "");
                if (item.IsCurrentUser)
                {
                    // The current user is in the top five, so no separate rank row is needed.
                    ShowRankSeparately = false;
                    currentUserRank = i;
                }
                leaderboardList.Add(item);
            }

            LeaderboardItemSource.Clear();
            LeaderboardItemSource.AddRange(leaderboardList);
            // The displayed top list is also stored in the shared cache for later refreshes.
            Helper.Instance.SetLeaderboardData(LeaderboardItemSource);
            if(currentUserRank == -1)
            {
                // The search continues from where the top-five loop stopped, so i is the user's
                // real position and the rank shown is i + 1.
                for(; i < userSize; ++i)
                {
                    if (UserLeaderboard[i].Id.Equals(userId))
                    {
                        Leaderboard item = new Leaderboard();
                        item.AvatarUrl = UserLeaderboard[i].AvatarUrl;
                        item.Ranking = ((i + 1).ToString() + ". ");
                        item.UserName = UserLeaderboard[i].Name;
                        item.Points = UserLeaderboard[i].PointsEarned;
                        item.IsCurrentUser = true;
                        // The current user's rank is shown in its own row below the top list.
                        ShowRankSeparately = true;
                        UserRankEntry.Clear();
                        UserRankEntry.Add(item);
                        Helper.Instance.SetUserRankEntry(UserRankEntry);
                        return;
                    }
                }
                // The current user is not in this page of ranks. The offset grows by the whole
                // page size before the next page is requested.
                alreadyCountedUsers += userSize;
                Observable.Return(Unit.Default).InvokeCommand(FetchMoreRanks);
            }
        }

        public void AddSpecialDateWithCalendarEvent()
        {
            var attendences = new List<SpecialDate>();
            foreach (UserCalendar item in CalendarEventsItemSource)
            {
                // Event start strings are parsed with the invariant culture and shown in local
                // time, so the highlighted day can differ from the UTC date.
                var info = Convert.ToDateTime(item.DateStart, CultureInfo.InvariantCulture);
                var localTime = info.ToLocalTime();
                attendences.Add(new SpecialDate(localTime)
                {
                    BackgroundColor = Color.Gray,
                    BorderColor = Color.Gray,
                    BorderWidth = 2,
                    Selectable = true,
                    TextColor = Color.White
                });
            }

            // Today is added last in the highlight colour, after all event dates.
            attendences.Add(new SpecialDate(DateTime.Now)
            {
                BackgroundColor = Color.FromHex("306EB5"),
                BorderColor = Color.FromHex("306EB5"),
                BorderWidth = 2,
                Selectable = true,
                TextColor = Color.White
            });

            // Dates are appended, not replaced, so repeated calls add duplicate highlights.
            Attendances.AddRange(attendences);
            // Setting this flag makes the calendar view redraw with the new special dates.
            RefreshCalendar = true;
        }

        public void AddSpecialDateWithCalendar()
        {
            var attendences = new List<SpecialDate>();
            //***-Add special dates normally-***//
            attendences.Add(new SpecialDate(DateTime.Now.AddDays(2))
            {
                BackgroundColor = Color.Red,
                TextColor = Color.White,
                BorderColor = Color.DarkBlue,
                BorderWidth = 2,
                Selectable = true
            });

            attendences.Add(new SpecialDate(DateTime.Now.AddDays(3))
            {
                BackgroundColor = Color.Red,
                TextColor = Color.Blue,
                Selectable = true
            });

            //***-Add special dates with Background-Pattern-***//
            attendences.Add(new SpecialDate(DateTime.Now.AddDays(4))
            {
                Selectable = true,
                BackgroundPattern = new BackgroundPattern(1)
                {
                    Pattern = new List<Pattern>()
                        {
                            new Pattern()
                            {
                                // Two patterns, each full width and half height, split the cell
                                // into a red half and a purple half.
                                WidthPercent = 1,
                                HightPercent = 0.5f,
                                Color = Color.Red
                            },
                            new Pattern()
                            {
                                WidthPercent = 1,
                                HightPercent = 0.5f,
                                Color = Color.Purple
                            }
                        }
                },
                BackgroundImage = ImageSource.FromFile("Bronze.png") as FileImageSource
            });

            Attendances.AddRange(attendences);

        }

        public void AddEventsForSelectedDate(DateTime? selectedDate)
        {
            // The caller must pass a date. Reading Value on a null argument throws
            // InvalidOperationException.
            var date = selectedDate.Value;
            DateSelectedItemSource.Clear();
            // The list and its count are reset first, so repeated selections do not accumulate
            // events.
            EventListSize = 0;
            foreach (var calendarEvent in CalendarEventsItemSource)
            {
                var dummyDate = Convert.ToDateTime(calendarEvent.DateStart, CultureInfo.InvariantCulture);
                var localTime = dummyDate.ToLocalTime();
                // Only day and month are compared, so an event on the same calendar day of any
                // year is listed for the selected date.
                if (localTime.Day == date.Day && localTime.Month == date.Month)
                {
                    LearningObject learningObject = new LearningObject();
                    learningObject.Name = calendarEvent.CourseName;
                    learningObject.Id = calendarEvent.Course?.Id;
                    learningObject.ImageUrl = calendarEvent.Course?.ImageUrl;
                    // Enrolled events are labelled as enrolled whatever their type. Otherwise "VC"
                    // selects virtual training and any other type means classroom. A null
                    // CourseType throws here.
                    learningObject.Description = calendarEvent.Enrolled ? Strings.Enrolled : calendarEvent.CourseType.Equals("VC") ? Strings.VirtualTraining : Strings.ClassRoomTraining; ;
                    DateSelectedItemSource.Add(learningObject);
                    EventListSize += 1;
                }
            }
            if (EventListSize > 0)
            {
                EnableCalendarList = true;
            }
            else
            {
                EnableEmptyCalendarList = true;
            }
        }

        void FillAndUpdateMastheadData()
        {
            try
            {
                MastheadItemSource.Clear();
                MastheadItemSource.AddRange(Helper.Instance.GetMastheadData("MastheadAnnouncement"));
                ShowMastHeadCarouselView = true;
            }
            catch (Exception)
            {
                // If the cached data cannot be read, the flag is cleared, so the next refresh
                // loads from the offline store or the server instead.
                Helper.Instance.hasMastHeadData = false;
            }
            Task.Run(() =>
            {
            });
        }

        async Task<bool> FilledMastheadFromDataStore()
        {
            var mastheadData = await
                                DataStore.Instance.FetchFromOfflineStore<ReactiveList<MastheadAnnouncementData>>("homescreen_mashead", false);
            // A missing or default stored list counts as no data. The caller then fetches from the
            // server.
            if (mastheadData == null || mastheadData.Equals(default(ReactiveList<MastheadAnnouncementData>)))
            {
                return false;
            }
            // Stored data is shown on the UI thread, and the method returns true before this has
            // run.
            Device.BeginInvokeOnMainThread(() =>
            {
                MastheadItemSource.Clear();
                ShowMastHeadCarouselView = true;
                // The stored list replaces the bound collection instead of being copied into it.
                MastheadItemSource = mastheadData;
            });
            // After the stored data is shown, a server refresh follows if the wait check allows
            // it.
            Task.Run(() =>
            {
                if (WaitCheckIfNetworkCallShouldBeMade(10000))
                {
                    Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetMastheadAnnouncements); }, Helper.Instance.TokenSource.Token));
                }
            });
            return true;
        }

        void FillAndUpdateCalendarData()
        {
            CalendarEventsItemSource.Clear();
            try
            {
                CalendarEventsItemSource.AddRange(Helper.Instance.GetCalendarData("home_calendarEvent").AsEnumerable());
            }
            catch (Exception)
            {
                // A failed read clears the flag, but special dates are still rebuilt from whatever
                // the list holds.
                Helper.Instance.hasCalendarData = false;
            }
            // Highlights are rebuilt after the event list is filled, because they are derived from
            // it.
            AddSpecialDateWithCalendarEvent();
            Task.Run(() =>
            {
            });
        }

        async Task<bool> FilledCalendarFromDataStore()
        {
            var calendarData = await
                                DataStore.Instance.FetchFromOfflineStore<ReactiveList<UserCalendar>>("homescreen_calendar", false);
            if (calendarData == null || calendarData.Equals(default(ReactiveList<UserCalendar>)))
            {
                return false;
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                CalendarEventsItemSource.Clear();
                CalendarEventsItemSource.AddRange(calendarData.AsEnumerable());
                AddSpecialDateWithCalendarEvent();
            });

            // Stored events are shown first, and the server is queried after a shorter wait than
            // for the other widgets.
            Task.Run(() =>
            {
                if (WaitCheckIfNetworkCallShouldBeMade(5000))
                {
                    Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetCalendarEvents); }, Helper.Instance.TokenSource.Token));
                }
            });
            return true;
        }

        void FillAndUpdateCatalogData()
        {
            try
            {
                CatalogItemSource.Clear();
                CatalogItemSource.AddRange(Helper.Instance.GetCatalogData("CatalogList").AsEnumerable());
            }
            catch (Exception)
            {
                // The failure is handled only when nothing is displayed. In that case the empty
                // state is shown, the flag is cleared and a fetch is retried after the wait check.
                if (CatalogItemSource.Count == 0)
                {
                    BrowseByCatalogEmptyList = true;
                    Helper.Instance.hasCatalogList = false;
                    Task.Run(() =>
                    {
                        if (WaitCheckIfNetworkCallShouldBeMade(4000))
                        {
                            Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetCatalogList); }, Helper.Instance.TokenSource.Token));
                        }
                    });
                }
            }

            // This is reached only when the read succeeded, because the catch above clears the
            // flag. The cached catalog is then refreshed from the server.
            if (Helper.Instance.hasCatalogList)
            {
                Task.Run(() =>
                {
                    if (WaitCheckIfNetworkCallShouldBeMade(10000))
                    {
                        Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetCatalogList); }, Helper.Instance.TokenSource.Token));
                    }
                });
            }
        }

        async Task<bool> FilledCatalogFromDataStore()
        {
            var catalogData = await
                                DataStore.Instance.FetchFromOfflineStore<ReactiveList<Catalog>>("homescreen_catalog", false);
            if (catalogData == null || catalogData.Equals(default(ReactiveList<Catalog>)))
            {
                return false;
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                CatalogItemSource.Clear();
                CatalogItemSource.AddRange(catalogData.AsEnumerable());
            });

            Task.Run(() =>
            {
                // Stored catalog data waits longest before its server refresh.
                if (WaitCheckIfNetworkCallShouldBeMade(12000))
                {
                    Helper.Instance.taskList.Add(Task.Run(() => { Observable.Return(Unit.Default).InvokeCommand(GetCatalogList); }, Helper.Instance.TokenSource.Token));
                }
            });
            return true;
        }
    }
}
