using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reactive;
using System.Reactive.Linq;
using CaptivatePrime.Utils.Rest;
using CaptivatePrime.Model;
using System.Reactive.Disposables;
using CaptivatePrime.Utils;
using Xamarin.Forms;
using PanCardView;
using XamForms.Controls;
using DLToolkit.Forms.Controls;
using CaptivatePrime.Views;
using ReactiveUI;
using Xamarin.Forms.Internals;

namespace CaptivatePrime.ViewModels
{
    public partial class HomeScreenImmersiveViewModel : BaseViewModel
    {
        private void OnCatalogListLoaded (ReactiveList<Catalog> x)
        {
            // In the immersive layout with a catalog already held by Helper, only the cached
            // catalog is replaced; the bound list and empty flag stay as they are.
            if (ShowImmersiveLayout && Helper.Instance.hasCatalogList) {
                if (x != null) {
                    Helper.Instance.SetCatalogData (x);
                }
                return;
            }
            if (x == null) {
                BrowseByCatalogEmptyList = true;
                return;
            }
            // Captured by the ShouldReset handler so it acts on the first reset only, even if the
            // subscription is not yet assigned when that reset arrives.
            bool alreadyReset = false;
            CatalogItemSource.Clear ();
            // The same lock on x is taken inside the handler, so a reset cannot copy the list
            // while the initial fill is still running.
            lock (x) {
                CatalogItemSource.AddRange (x);
                Helper.Instance.SetCatalogData (x);
                BrowseByCatalogEmptyList = false;
                // The subscription ends at the first reset or when navigation signals
                // CancelSubscrption, whichever comes first.
                catalogdisp = x.ShouldReset
                    .TakeUntil (_navService.CancelSubscrption)
                    .Subscribe (y => {
                        if (!alreadyReset) {
                            alreadyReset = true;
                            List<Catalog> updated;
                            lock (x) {
                                // Copied under the lock so the merge below iterates a snapshot
                                // rather than the live list.
                                updated = x.ToList ();
                            }
                            lock (CatalogItemSource) {
                                // Only catalogs not already shown are added; entries that vanished
                                // from x stay visible.
                                foreach (var catalog in updated) {
                                    if (!CatalogItemSource.Contains (catalog)) {
                                        CatalogItemSource.Add (catalog);
                                    }
                                }
                            }
                            Helper.Instance.SetCatalogData (x);
                            // Disposed after handling so later resets of x no longer touch this
                            // view model.
                            catalogdisp?.Dispose ();
                            if (CatalogItemSource.Count == 0) {
                                BrowseByCatalogEmptyList = true;
                                return;
                            }
                            BrowseByCatalogEmptyList = false;
                        }
                    });
            }
        }

        /// <summary>
        /// Clears _lastrecid before a fresh first page; the request is abandoned if
        /// CancelSubscrption fires before it completes.
        /// </summary>
        private IObservable<PaginatedObject<Recommendation>> GetRecoBasedOnSkill (Func<Task<PaginatedObject<Recommendation>>> request)
        {
            _lastrecid = "";
            return Observable.StartAsync (request)
                .TakeUntil (Observable.Merge<Unit> (_navService.CancelSubscrption));
        }

        private void OnRecoBasedOnSkillLoaded (PaginatedObject<Recommendation> x)
        {
            // In the immersive layout with skill recommendations already cached, only the Helper
            // copy is updated and the bound list is left untouched.
            if (ShowImmersiveLayout && Helper.Instance.hasRecoSkill) {
                if (x != null && x.Data != null) {
                    Helper.Instance.SetRecoSkillData (x);
                }
                return;
            }
            // Guards the handler below so only the first ShouldReset of x.Data rebuilds the list.
            bool alreadyReset = false;
            NoTrainingMsgVisible = false;
            // A new list replaces the old one, so the view rebinds instead of seeing individual
            // removals.
            RecoItemSource = new ReactiveList<Recommendation> ();
            if (x != null && x.Data != null) {
                PaginatedRec = x;
                PaginatedRecoBasedOnSkill = x;
                // A threshold of 2 lets the list ask for more when two items from the end; -1
                // turns that off when there is no next page.
                ItemTresholdRecoSkill = PaginatedRecoBasedOnSkill.Next != null ? 2 : -1;
                RecoItemSource.AddRange (x.Data);
                Helper.Instance.SetRecoSkillData (x);
                recSkilllodisp = x.Data.ShouldReset
                    .TakeUntil (Observable.Merge<Unit> (_navService.CancelSubscrption))
                    .Subscribe (y => {
                        if (!alreadyReset) {
                            alreadyReset = true;
                            var updated = x.Data.ToList ();
                            // If the list was still empty it is filled directly; otherwise it is
                            // cleared and rebuilt through PopulateUpdatedData from the snapshot. A
                            // reset to zero items changes nothing.
                            if (RecoItemSource.Count == 0 && x.Data.Count > 0) {
                                RecoItemSource.AddRange (x.Data);
                                RecoInterestEmptyList = false;
                                Helper.Instance.SetRecoSkillData (x);
                            } else if (x.Data.Count > 0) {
                                RecoItemSource.Clear ();
                                Helper.Instance.PopulateUpdatedData (updated, RecoItemSource);
                                RecoInterestEmptyList = false;
                                Helper.Instance.SetRecoSkillData (x);
                            }
                            recSkilllodisp?.Dispose ();
                        }
                    });
                IsLoading = false;
            }
            // Reached with a null page or an empty Data; the no-training message only shows while
            // online, so offline users do not see it for a list that simply could not load.
            if (RecoItemSource.Count == 0) {
                NoTrainingMsgVisible = IsOnline;
                RecoInterestEmptyList = true;
                return;
            }
            NoTrainingMsgVisible = false;
            RecoInterestEmptyList = false;
        }

        private IObservable<PaginatedObject<Recommendation>> GetRecoBasedOnPeer (Func<Task<PaginatedObject<Recommendation>>> request)
        {
            _lastrecid = "";
            return Observable.StartAsync (request)
                .TakeUntil (Observable.Merge<Unit> (_navService.CancelSubscrption));
        }

        /// <summary>
        /// Same flow as the skill list, writing to the peer list, its threshold and
        /// RecoPeerEmptyList.
        /// </summary>
        private void OnRecoBasedOnPeerLoaded (PaginatedObject<Recommendation> x)
        {
            if (ShowImmersiveLayout && Helper.Instance.hasRecoPeer) {
                if (x != null && x.Data != null) {
                    Helper.Instance.SetRecoPeerData (x);
                }
                return;
            }
            bool alreadyReset = false;
            NoTrainingMsgVisible = false;
            RecoPeerItemSource = new ReactiveList<Recommendation> ();
            if (x != null && x.Data != null) {
                // PaginatedRec is shared by all three recommendation lists and ends up holding
                // whichever page was loaded last.
                PaginatedRec = x;
                PaginatedRecoBasedOnPeer = x;
                ItemThresholdRecoPeer = PaginatedRecoBasedOnPeer.Next != null ? 2 : -1;
                RecoPeerItemSource.AddRange (x.Data);
                Helper.Instance.SetRecoPeerData (x);
                recPeerlodisp = x.Data.ShouldReset
                    .TakeUntil (Observable.Merge<Unit> (_navService.CancelSubscrption))
                    .Subscribe (y => {
                        if (!alreadyReset) {
                            alreadyReset = true;
                            var updated = x.Data.ToList ();
                            if (RecoPeerItemSource.Count == 0 && x.Data.Count > 0) {
                                RecoPeerItemSource.AddRange (x.Data);
                                RecoPeerEmptyList = false;
                                Helper.Instance.SetRecoPeerData (x);
                            } else if (x.Data.Count > 0) {
                                RecoPeerItemSource.Clear ();
                                Helper.Instance.PopulateUpdatedData (updated, RecoPeerItemSource);
                                RecoPeerEmptyList = false;
                                Helper.Instance.SetRecoPeerData (x);
                            }
                            recPeerlodisp?.Dispose ();
                        }
                    });
                IsLoading = false;
            }
            if (RecoPeerItemSource.Count == 0) {
                NoTrainingMsgVisible = IsOnline;
                RecoPeerEmptyList = true;
                return;
            }
            NoTrainingMsgVisible = false;
            RecoPeerEmptyList = false;
        }

        private IObservable<PaginatedObject<Recommendation>> GetRecoByAdmin (Func<Task<PaginatedObject<Recommendation>>> request)
        {
            _lastrecid = "";
            return Observable.StartAsync (request)
                .TakeUntil (Observable.Merge<Unit> (_navService.CancelSubscrption));
        }

        /// <summary>
        /// Same flow as the skill list, writing to the admin list, its threshold and
        /// RecoAdminEmptyList.
        /// </summary>
        private void OnRecoByAdminLoaded (PaginatedObject<Recommendation> x)
        {
            if (ShowImmersiveLayout && Helper.Instance.hasRecoAdmin) {
                if (x != null && x.Data != null) {
                    Helper.Instance.SetRecoAdminData (x);
                }
                return;
            }
            bool alreadyReset = false;
            NoTrainingMsgVisible = false;
            RecoAdminItemSource = new ReactiveList<Recommendation> ();
            if (x != null && x.Data != null) {
                PaginatedRec = x;
                PaginatedRecoByAdmin = x;
                ItemThresholdRecoAdmin = PaginatedRecoByAdmin.Next != null ? 2 : -1;
                RecoAdminItemSource.AddRange (x.Data);
                Helper.Instance.SetRecoAdminData (x);
                recAdminlodisp = x.Data.ShouldReset
                    .TakeUntil (Observable.Merge<Unit> (_navService.CancelSubscrption))
                    .Subscribe (y => {
                        if (!alreadyReset) {
                            alreadyReset = true;
                            var updated = x.Data.ToList ();
                            if (RecoAdminItemSource.Count == 0 && x.Data.Count > 0) {
                                RecoAdminItemSource.AddRange (x.Data);
                                RecoAdminEmptyList = false;
                                Helper.Instance.SetRecoAdminData (x);
                            } else if (x.Data.Count > 0) {
                                RecoAdminItemSource.Clear ();
                                Helper.Instance.PopulateUpdatedData (updated, RecoAdminItemSource);
                                RecoAdminEmptyList = false;
                                Helper.Instance.SetRecoAdminData (x);
                            }
                            recAdminlodisp?.Dispose ();
                        }
                    });
                IsLoading = false;
            }
            if (RecoAdminItemSource.Count == 0) {
                NoTrainingMsgVisible = IsOnline;
                RecoAdminEmptyList = true;
                return;
            }
            NoTrainingMsgVisible = false;
            RecoAdminEmptyList = false;
        }

        /// <summary>
        /// async void: exceptions from the video lookup are not returned to the caller.
        /// </summary>
        private async void OnMastheadLoaded (PaginatedObject<MastheadAnnouncementData> x)
        {
            // Unlike the other lists, cached masthead data is not refreshed here at all in the
            // immersive layout.
            if (ShowImmersiveLayout && Helper.Instance.hasMastHeadData) {
                return;
            }
            // An empty page hides the carousel, but still waits for the first reset of Data so the
            // carousel appears once cached announcements arrive.
            if (x == null || x.Data == null || x.Data.IsEmpty) {
                ShowMastHeadCarouselView = false;
                if (x?.Data != null) {
                    bool alreadyReset = false;
                    anndisp = x.Data.ShouldReset
                        .TakeUntil (Observable.Merge<Unit> (_navService.CancelSubscrption))
                        .Subscribe (async y => {
                            if (!alreadyReset) {
                                alreadyReset = true;
                                // A reset that leaves Data empty keeps the carousel hidden.
                                if (x.Data.Count > 0) {
                                    // Videos are looked up before the items are bound so the
                                    // carousel receives announcements with their videos attached.
                                    await Helper.Instance.GetVideosForMastheadAnnouncements (x.Data);
                                    MastheadItemSource.Clear ();
                                    MastheadItemSource.AddRange (x.Data);
                                    ShowMastHeadCarouselView = true;
                                    Helper.Instance.SetMastheadData (x.Data);
                                }
                                anndisp?.Dispose ();
                            }
                        });
                }
                return;
            }
            // The carousel is shown before the await, so it may briefly bind the previous items.
            ShowMastHeadCarouselView = true;
            await Helper.Instance.GetVideosForMastheadAnnouncements (x.Data);
            MastheadItemSource.Clear ();
            MastheadItemSource.AddRange (x.Data);
            Helper.Instance.SetMastheadData (x.Data);
        }

        /// <summary>
        /// Builds a one-shot ShouldReset handler; each call captures its own flag, so handlers for
        /// different pages do not share state.
        /// </summary>
        private Action<Unit> CreateSocialPostsResetHandler (PaginatedObject<Post> x)
        {
            bool alreadyReset = false;
            return async y => {
                if (!alreadyReset) {
                    alreadyReset = true;
                    // An empty reset leaves the current posts and SocialFeedEmptyList unchanged.
                    if (x.Data.Count > 0) {
                        SocialFeedEmptyList = false;
                        PostListSource.Clear ();
                        PostListSource.AddRange (x.Data);
                        Helper.Instance.SetSocialPosts (x.Data);
                    }
                    socialdisp?.Dispose ();
                }
            };
        }

        private Action<Unit> CreateCalendarResetHandler (PaginatedObject<UserCalendar> x)
        {
            bool alreadyReset = false;
            return async y => {
                if (!alreadyReset) {
                    alreadyReset = true;
                    if (x.Data.Count > 0) {
                        CalendarEventsItemSource.Clear ();
                        CalendarEventsItemSource.AddRange (x.Data);
                        // Called after the list is refilled so the special dates reflect the new
                        // events.
                        AddSpecialDateWithCalendarEvent ();
                        Helper.Instance.SetCalendarData (x.Data);
                    }
                    caldisp?.Dispose ();
                }
            };
        }

        private Action<Unit> CreateLeaderboardResetHandler (PaginatedObject<UserInfo> x)
        {
            bool alreadyReset = false;
            return async y => {
                if (!alreadyReset) {
                    alreadyReset = true;
                    if (x.Data.Count > 0) {
                        UserLeaderboard.Clear ();
                        UserLeaderboard.AddRange (x.Data);
                        // Rebuilds the leaderboard display from UserLeaderboard, so it must follow
                        // the refill.
                        FillLeaderBoard ();
                    }
                    leaderboarddisp?.Dispose ();
                }
            };
        }
    }
}
