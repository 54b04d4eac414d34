using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using CaptivatePrime.Model;
using CaptivatePrime.Utils;
using CaptivatePrime.Views;
using ReactiveUI;
using Xamarin.Forms;

namespace CaptivatePrime.ViewModels
{
    public partial class HomeScreenImmersiveViewModel : BaseViewModel
    {
        IObservable<ReactiveList<LearningObject>> CheckForReachEndRL(LearningObject lo)
        {
            // With no paging state or no next link there is nothing more to load.
            if (PaginatedLO == null || PaginatedLO.Next == null)
                return Observable.Empty<ReactiveList<LearningObject>>();
            // More is fetched only when the list holds a whole multiple of 10 items and the item
            // shown is the last one; a short page means nothing more is expected.
            if (ShowImmersiveLayout && RecentlyVisitedItemSource.Count() > 0 && RecentlyVisitedItemSource.Count() % 10 == 0 && RecentlyVisitedItemSource.ToList().FindIndex(z => z.Id == lo.Id) == RecentlyVisitedItemSource.Count() - 1)
            {
                // Remembering the last trigger item keeps repeated appearance of the same last
                // cell from fetching the same page twice.
                if (_lastloid != lo.Id)
                {
                    IsLoading = true;
                    _lastloid = lo.Id;
                    // The fetch is abandoned when the navigation service signals cancellation, so
                    // a page arriving after leaving the screen is dropped.
                    return Observable.StartAsync(()=> DataStore.Instance.getNextData(PaginatedLO, getKey("home_mylearning", true), Helper.Instance.TokenSource, true)).TakeUntil(Observable.Merge(_navService.CancelSubscrption));
                }
            }
            return Observable.Empty<ReactiveList<LearningObject>>();
        }

        async void CheckReachedToEndRL(ReactiveList<LearningObject> x)
        {
            bool alreadyReset = false;
            bool alreadyAdded = false;
            IDisposable fetchmore = null;
            // A non-empty result is added at once; otherwise the items may arrive later and are
            // added when the list signals a reset.
            if (!x.IsEmpty)
            {
                alreadyAdded = true;
                var list = x.ToList();
                // Each item's offline flag is set from its stored download count before it is
                // shown.
                foreach (var item in list ?? Enumerable.Empty<LearningObject>())
                {
                    var count = await DataStore.Instance.GetDownloadCount(item.Id + "_downloaded");
                    item.IsAvailableOffline = count > 0 ? true : false;
                }
                RecentlyVisitedItemSource.AddRange(list);
                IsLoading = false;
            }
            fetchmore = x.ShouldReset.TakeUntil(_navService.CancelSubscrption).Subscribe(async z =>
            {
                // The two flags make sure one page is added at most once, whether it came filled
                // or arrived through the reset signal.
                if (!alreadyReset && !alreadyAdded)
                {
                    alreadyReset = true;
                    var list = x.ToList();
                    foreach (var item in list ?? Enumerable.Empty<LearningObject>())
                    {
                        var count = await DataStore.Instance.GetDownloadCount(item.Id + "_downloaded");
                        item.IsAvailableOffline = count > 0 ? true : false;
                    }
                    RecentlyVisitedItemSource.AddRange(list);
                    // Once the late items are added the reset subscription is no longer needed.
                    fetchmore?.Dispose();
                    IsLoading = false;
                }
            });
            IsLoading = false;
        }

        IObservable<ReactiveList<Recommendation>> CheckForReachEndReco(Recommendation rec)
        {
            // Matching is by the recommended object's id, while the duplicate check below uses the
            // recommendation's own id.
            if (RecoItemSource.Count() > 0 && RecoItemSource.Count() % 10 == 0 && RecoItemSource.ToList().FindIndex(z => z.LO.Id == rec.LO.Id) == RecoItemSource.Count() - 1)
            {
                if (_lastrecid != rec.Id)
                {
                    IsLoading = true;
                    _lastrecid = rec.Id;
                    return Observable.StartAsync(()=> DataStore.Instance.getNextData(PaginatedRec, getRecommendationKey("home_recommendation", true), Helper.Instance.TokenSource, true)).TakeUntil(Observable.Merge(_navService.CancelSubscrption));
                }
            }
            return Observable.Empty<ReactiveList<Recommendation>>();
        }

        void CheckReachedToEndReco(ReactiveList<Recommendation> x)
        {
            bool alreadyReset = false;
            bool alreadyAdded = false;
            IDisposable fetchmore = null;
            if (!x.IsEmpty)
            {
                alreadyAdded = true;
                // A new list holding old and new items is assigned instead of appending, so the
                // property change is raised and bindings refresh.
                var list = new ReactiveList<Recommendation>();
                list.AddRange(RecoItemSource);
                list.AddRange(x);
                this.RecoItemSource = list;
                IsLoading = false;
                // Replacing the list leaves the previous one for collection, which is why a
                // collection check follows.
                checkGCNeeded();
            }
            fetchmore = x.ShouldReset.TakeUntil(Observable.Merge(_navService.CancelSubscrption)).Subscribe(async z =>
            {
                if (!alreadyReset && !alreadyAdded)
                {
                    alreadyReset = true;
                    var list = new ReactiveList<Recommendation>();
                    list.AddRange(RecoItemSource);
                    list.AddRange(x);
                    this.RecoItemSource = list;
                    fetchmore?.Dispose();
                    IsLoading = false;
                }
            });
            IsLoading = false;
        }

        IObservable<ReactiveList<UserInfo>> LoadMoreRanksNew(Unit async)
        {
            if (PaginatedLeaderBoard == null || PaginatedLeaderBoard.Next == null)
            {
                return Observable.Empty<ReactiveList<UserInfo>>();
            }
            return Observable.StartAsync(() => DataStore.Instance.getNextData(PaginatedLeaderBoard, getLeaderboardKey("home_ranks", true), Helper.Instance.TokenSource, true)).TakeUntil(Observable.Merge(_navService.CancelSubscrption));
        }

        void UpdateRankCountNew(ReactiveList<UserInfo> x)
        {
            if (x == null || x.Count == 0)
                return;
            for (int i = 0; i < x.Count; i++)
            {
                if (x[i].Id.Equals(userId))
                {
                    Leaderboard userMe = new Leaderboard();
                    userMe.AvatarUrl = x[i].AvatarUrl;
                    // Rank is 1-based and counts every user on pages already scanned: with 20
                    // users counted and the user at index 4 of this page, the rank is 25.
                    userMe.Ranking = (alreadyCountedUsers + i + 1) + ". ";
                    userMe.UserName = x[i].Name;
                    userMe.Points = x[i].PointsEarned;
                    userMe.IsCurrentUser = true;
                    ShowRankSeparately = true;

                    UserRankEntry.Clear();
                    UserRankEntry.Add(userMe);
                    Helper.Instance.SetUserRankEntry(UserRankEntry);
                    return;
                }
            }

            // The user is not on this page, so its size is added to the running offset before the
            // next page is requested; the recursion stops when a page is empty or no next page
            // exists.
            alreadyCountedUsers += x.Count;
            // Re-entering the fetch command makes this page walk continue until the user is found,
            // which can load the whole leaderboard.
            Observable.Return(Unit.Default).InvokeCommand(FetchMoreRanksNew);
        }

        IObservable<ReactiveList<UserInfo>> LoadMoreRanks(Unit async)
        {
            if (PaginatedLeaderBoard == null || PaginatedLeaderBoard.Next == null)
            {
                return Observable.Empty<ReactiveList<UserInfo>>();
            }
            return Observable.StartAsync(() => DataStore.Instance.getNextData(PaginatedLeaderBoard, getLeaderboardKey("home_ranks", true), Helper.Instance.TokenSource, true)).TakeUntil(Observable.Merge(_navService.CancelSubscrption));
        }

        async void UpdateRankCount(ReactiveList<UserInfo> x)
        {
            if (x == null || x.Count == 0)
                return;
            for (int i = 0; i < x.Count; i++)
            {
                if (x[i].Id.Equals(userId))
                {
                    Leaderboard userMe = new Leaderboard();
                    userMe.AvatarUrl = x[i].AvatarUrl;
                    userMe.Ranking = (alreadyCountedUsers + i + 1) + ". ";
                    userMe.UserName = x[i].Name;
                    userMe.Points = x[i].PointsEarned;
                    userMe.IsCurrentUser = true;
                    ShowRankSeparately = true;
                   
                    UserRankEntry.Clear();
                    UserRankEntry.Add(userMe);
                    Helper.Instance.SetUserRankEntry(UserRankEntry);
                    return;
                }
            }

            alreadyCountedUsers += x.Count;
            Observable.Return(Unit.Default).InvokeCommand(FetchMoreRanks);
        }
       
        IObservable<ReactiveList<Count>> GetLOCountAsync()
        {
            return Observable.StartAsync(() => DataStore.Instance.GetObjectListAndUpdate<Count>("locounts", FetchFunctions.GetPendingLOCount, Helper.Instance.TokenSource)).TakeUntil(Observable.Merge(_navService.CancelSubscrption));
        }

        /// <summary>
        /// Clearing the loading flag here keeps the spinner from staying on after a failed fetch.
        /// </summary>
        void HandleErrors(Exception ex)
        {
            IsLoading = false;
            ErrorHandling = true;
        }
       
    }
}
