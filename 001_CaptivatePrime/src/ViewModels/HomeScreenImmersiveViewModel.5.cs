using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using CaptivatePrime.Services;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using PanCardView.EventArgs;
using ReactiveUI;
using Splat;
using Xamarin.Forms;

namespace CaptivatePrime.ViewModels
{
    public partial class HomeScreenImmersiveViewModel : BaseViewModel
    {
        private async void PerformActionOnLearningCardTapped(LearningObject x)
        {
            // Taps on the same item may arrive more than once; shouldOpen filters them so a single
            // tap opens at most one page.
            if (!shouldOpen(x.Id))
            {
                return;
            }
            // Enhanced learning paths cannot be shown here, so the learner gets an alert and
            // nothing is opened.
            if (x.IsEnhancedLP)
            {
                await _platfromServices.ShowAlert(Strings.Alert, Strings.EnhancedLPNotSupported, Strings.Ok);
                return;
            }

            // DisableView is set before navigating so the view stops taking further taps while the
            // page is pushed.
            DisableView = true;
            Helper.Instance.NavigateToPage(x.Id);
        }


        private IObservable<ReactiveList<Recommendation>> FetchMoreRecoBasedOnSkill(Recommendation reco)
        {
            // A null Next marks the last page. Setting the threshold to -1 stops the list from
            // asking for more items, and the empty observable completes without emitting anything.
            if (this.PaginatedRecoBasedOnSkill.Next == null)
            {
                ItemTresholdRecoSkill = -1;
                return Observable.Empty<ReactiveList<Recommendation>>();
            }

            IsLoading = true;
            // The request stops emitting once CancelSubscrption fires, so a page that finishes
            // after navigation never reaches the receiving handler.
            return
                Observable.StartAsync(() => DataStore.Instance.getNextData<Recommendation>(PaginatedRecoBasedOnSkill, this.getKey("myReco_skill_interest", true), Helper.Instance.TokenSource, true))
                         .TakeUntil(Observable.Merge(_navService.CancelSubscrption));
        }

        /// <summary>
        /// Takes one fetched page of skill-based recommendations. A page that already has items is
        /// appended at once. An empty page is appended only when its ShouldReset signal fires, and
        /// then only the first time.
        /// </summary>
        private void PerformActionOnReceivingDataRecoSkill(ReactiveList<Recommendation> x)
        {
            bool alreadyReset = false;
            bool alreadyAdded = false;
            IDisposable fetchmore = null;

            // x is dereferenced below without a null check, so a null page would throw at
            // ShouldReset.
            if (x != null && !x.IsEmpty)
            {
                // Marks the page as added so the ShouldReset handler cannot append the same items
                // a second time.
                alreadyAdded = true;
                RecoItemSource.AddRange(x);
                IsLoading = false;
            }
            fetchmore = x.ShouldReset
                .TakeUntil(_navService.CancelSubscrption)
                .Subscribe(async z =>
                {
                    // ShouldReset can fire more than once. These flags keep the items from being
                    // added twice.
                    if (!alreadyReset && !alreadyAdded)
                    {
                        alreadyReset = true;
                        RecoItemSource.AddRange(x);
                        // Disposes the subscription after the first delayed add. fetchmore is null
                        // only if ShouldReset fires synchronously during Subscribe, and the null
                        // check covers that case.
                        fetchmore?.Dispose();
                        IsLoading = false;

                    }
                });
            // Clears the loading flag whatever the outcome, so the spinner never stays up while an
            // empty page waits for ShouldReset.
            IsLoading = false;

        }

        private IObservable<ReactiveList<Recommendation>> FetchMoreRecoBasedOnPeer(Recommendation reco)
        {
            if (this.PaginatedRecoBasedOnPeer.Next == null)
            {
                ItemThresholdRecoPeer = -1;
                return Observable.Empty<ReactiveList<Recommendation>>();
            }

            IsLoading = true;
            return
                Observable.StartAsync(() => DataStore.Instance.getNextData<Recommendation>(PaginatedRecoBasedOnPeer, this.getKey("myReco_peer_group", true), Helper.Instance.TokenSource, true))
                         .TakeUntil(Observable.Merge(_navService.CancelSubscrption));
        }

        /// <summary>
        /// Same flow as the skill handler, but the items go into RecoPeerItemSource.
        /// </summary>
        private void PerformActionOnReceivingDataRecoPeer(ReactiveList<Recommendation> x)
        {
            bool alreadyReset = false;
            bool alreadyAdded = false;
            IDisposable fetchmore = null;

            if (x != null && !x.IsEmpty)
            {
                alreadyAdded = true;
                RecoPeerItemSource.AddRange(x);
                IsLoading = false;

            }
            fetchmore = x.ShouldReset
                .TakeUntil(_navService.CancelSubscrption)
                .Subscribe(async z =>
                {
                    if (!alreadyReset && !alreadyAdded)
                    {
                        alreadyReset = true;
                        RecoPeerItemSource.AddRange(x);
                        fetchmore?.Dispose();
                        IsLoading = false;
                    }
                });
            IsLoading = false;
        }

        private IObservable<ReactiveList<Recommendation>> FetchMoreRecoByAdmin(Recommendation reco)
        {
            if (this.PaginatedRecoByAdmin.Next == null)
            {
                ItemThresholdRecoAdmin = -1;
                return Observable.Empty<ReactiveList<Recommendation>>();
            }

            IsLoading = true;
            return
                Observable.StartAsync(() => DataStore.Instance.getNextData<Recommendation>(PaginatedRecoByAdmin, this.getKey("myReco_admin_group", true), Helper.Instance.TokenSource, true))
                         .TakeUntil(Observable.Merge(_navService.CancelSubscrption));
        }

        /// <summary>
        /// Same flow as the skill handler, but the items go into RecoAdminItemSource. Unlike the
        /// other two handlers, it does not clear IsLoading after subscribing.
        /// </summary>
        private void PerformActionOnReceivingDataRecoAdmin(ReactiveList<Recommendation> x)
        {
            bool alreadyReset = false;
            bool alreadyAdded = false;
            IDisposable fetchmore = null;

            if (x != null && !x.IsEmpty)
            {
                alreadyAdded = true;
                RecoAdminItemSource.AddRange(x);
                IsLoading = false;

            }
            fetchmore = x.ShouldReset
                .TakeUntil(_navService.CancelSubscrption)
                .Subscribe(async z =>
                {
                    if (!alreadyReset && !alreadyAdded)
                    {
                        alreadyReset = true;
                        RecoAdminItemSource.AddRange(x);
                        fetchmore?.Dispose();
                        IsLoading = false;
                    }
                });
        }

        private void PerformActionOnMyBoardsCardTapped()
        {
            // Logs the visit before the boards page is pushed.
            _platfromServices.trackState1("SocialPageVisited");
            _navService.PushAsync(new MyBoardsViewModel());
            // Tells the footer to refresh its selection for the boards page.
            MessagingCenter.Send(this, "UpdateFooter");           
        }

        /// <summary>
        /// ShowLearning guards this method, so repeated taps push the learner page only once while
        /// it is showing.
        /// </summary>
        private void PerformActionOnSeeAllMyLearning()
        {
            if (!ShowLearning)
            {
                ShowLearning = true;
                 _platfromServices.trackState1("SeeAllMyLearningClicked");
                _navService.PushCachedTopPageAsync(typeof(LearnerPageViewModel));
                // Resets the learner filters on the cached page so it opens without filters left
                // over from its last use.
                Helper.Instance.ResetFilterPages("LearnerFilter", "LearnerCatalogFilter", Helper.Instance.GetCachedPages(typeof(LearnerPageViewModel).ToString()));
                MessagingCenter.Send(this, "UpdateButton");
            }
        }

        private void PerformActionOnBrowseCatalogButtonTapper()
        {
            _platfromServices.trackState1("BrowseToCatalogClicked");
            _navService.PushCachedTopPageAsync(typeof(CatalogPageViewModel));
            // Resets the catalog filters on the cached page so a browse always starts unfiltered.
            Helper.Instance.ResetFilterPages("CatalogFilter", "CatalogCatalogFilter", Helper.Instance.GetCachedPages(typeof(CatalogPageViewModel).ToString()));
            MessagingCenter.Send(this, "UpdateCatalogButton");

        }
        private IObservable<PaginatedObject<LearningObject>> FetchMoreLO(string s)
        {
            // The spinner is shown only in the immersive layout and only while no my-learning data
            // is cached.
            if (ShowImmersiveLayout && !Helper.Instance.hasMyLearning)
                this.IsLoading = true;
            
            // Clearing _lastloid makes the next fetch start over from the first page.
            this._lastloid = "";
            // The fetch function has s and the cancellation token bound in advance. DataStore then
            // handles caching and updating under the mylearning_home key.
            return Observable.StartAsync(() => DataStore.Instance.GetPaginatedObjectAndUpdate<LearningObject>(this.getKey("mylearning_home", false), s, new Func<string, CancellationToken, Task<HttpResponseMessage>>(FetchFunctions.GetHomeLearning).Partial(s, Helper.Instance.TokenSource.Token), Helper.Instance.TokenSource))
                             .TakeUntil(Observable.Merge(_navService.CancelSubscrption));
        }

        private void PerformActionOnReceivingDataLO(PaginatedObject<LearningObject> x)
        {
            if(ShowImmersiveLayout)
            {
                // An empty-training message is shown only when online, because offline an empty
                // list may just mean the data could not be loaded.
                NoTrainingMsgVisible = this.IsOnline;
                IsLoading = false;
            }
        }

        /// <summary>
        /// In the immersive layout with cached my-learning data, this handler only stores the new
        /// page. Otherwise it rebuilds the recently visited list, then updates it again when the
        /// data signals a reset.
        /// </summary>
        private void PerformActionOnReceivingDataLO2(PaginatedObject<LearningObject> x) {
            if (ShowImmersiveLayout && Helper.Instance.hasMyLearning)
            {
                Helper.Instance.SetMyLearningData(this.getKey("mylearning_home", false), x);
            } else {
                bool alreadyReset = false;
                // A new list is created on every call, so items from earlier pages never carry
                // over.
                RecentlyVisitedItemSource = new ReactiveList<LearningObject>();
                if (x != null && x.Data != null)
                {
                    PaginatedLO = x;
                    RecentlyVisitedItemSource.AddRange(x.Data);
                    MyLearningEmptyList = false;

                    // lodisp keeps the subscription so it can dispose itself after handling the
                    // first reset.
                    lodisp = x.Data.ShouldReset
                                 .TakeUntil(Observable.Merge(_navService.CancelSubscrption))
                                 .Subscribe(y =>
                                 {
                                     if (!alreadyReset)
                                     {
                                         alreadyReset = true;
                                         // Copies the data to a list before merging it into the
                                         // visible list.
                                         List<LearningObject> l = x.Data.ToList();
                                         Helper.Instance.PopulateUpdatedData(l, RecentlyVisitedItemSource);

                                         if (RecentlyVisitedItemSource != null && RecentlyVisitedItemSource.Count > 0)
                                         {
                                             MyLearningEmptyList = false;
                                         }
                                         else
                                         {
                                             MyLearningEmptyList = true;
                                         }
                                         // The cached my-learning data is updated only after the
                                         // merge, so it always matches what is shown.
                                         Helper.Instance.SetMyLearningData(this.getKey("mylearning_home", false), x);
                                         if (ShowImmersiveLayout && x.Data.Count > 0)
                                             NoTrainingMsgVisible = false;

                                         lodisp?.Dispose();
                                     }
                                 });
                    if (ShowImmersiveLayout)
                    {
                        // Because x.Data is not null inside this branch, only Count == 0 can be
                        // true here.
                        if (x.Data == null || x.Data?.Count == 0)
                        {
                            NoTrainingMsgVisible = this.IsOnline;
                            MyLearningEmptyList = true;
                        }
                        else
                        {
                            NoTrainingMsgVisible = false;
                            MyLearningEmptyList = false;
                        }
                    }                        
                }
                if (ShowImmersiveLayout)
                {
                    IsLoading = false;
                }
            }          
        }

        private void PerformActionOnRefresh()
        {
            // A refresh is started only when online, but IsRefreshing is set either way, so the
            // pull indicator always gets its state.
            if (this.IsOnline)
                Refresh();

            IsRefreshing = true;
        }

        private async void PerformActionOnRecCardTapped(Recommendation RecParam)
        {
            if (RecParam != null && RecParam.LO != null)
            {
                if (RecParam.LO?.IsEnhancedLP ?? false)
                {
                    await _platfromServices.ShowAlert(Strings.Alert, Strings.EnhancedLPNotSupported, Strings.Ok);
                    return;
                }

                // When the button reads Start, the item is enrolled and then launched straight
                // away. Any other label opens the details page instead.
                if (Helper.Instance.RecoButtonValue(RecParam.LO).Equals(Strings.Start))
                {
                    await this.enrollLOAsync(RecParam);
                    // On iOS, vendor content turns off URL protocol registration before launch.
                    if (RecParam.LO.IsFromVendor && Xamarin.Forms.Device.OS == TargetPlatform.iOS)
                    {
                        Helper.Instance.ShouldRegisterUrlProtocol = false;
                    }

                    if (RecParam.LO?.AuthorNames?.Contains("LinkedIn Learning") ?? false)
                    {
                        // Finds the instance the learner is enrolled in. If there is no match,
                        // IndexOf returns -1 and the launch is skipped. If there are no instances
                        // at all, the index falls back to 0.
                        int lio_index = RecParam.LO.LearningObjInstance?.IndexOf(RecParam.LO.LearningObjInstance.Where(y => y.Id == RecParam.LO.EnrolledLO?.EnrolledLOInstance?.Id).FirstOrDefault()) ?? 0;
                        if (lio_index >= 0)
                        {
                            Helper.Instance.handleLinkedInContent(RecParam.LO.Id, RecParam.LO.LearningObjInstance?[lio_index].LOResources[0].Id, RecParam.LO.LearningObjInstance?[lio_index].LOResources[0]?.Resources[0].Id);
                        }
                    }
                    else if (RecParam.LO.EnrolledLO != null)
                    {
                        LearningObject RVParam = RecParam.LO;

                        if (RVParam?.AuthorNames?.Contains("LinkedIn Learning") ?? false)
                        {

                            // Locally held instance or resource data may be incomplete. If
                            // launching from it throws, the minimal object is fetched from the API
                            // and the launch is tried again.
                            try
                            {
                                int lio_index = RVParam.LearningObjInstance?.IndexOf(RVParam.LearningObjInstance.Where(y => y.Id == RVParam.EnrolledLO?.EnrolledLOInstance?.Id).FirstOrDefault()) ?? 0;
                                if (lio_index >= 0)
                                {
                                    Helper.Instance.handleLinkedInContent(RVParam.Id, RVParam.LearningObjInstance?[lio_index].LOResources[0].Id, RVParam.LearningObjInstance?[lio_index].LOResources[0]?.Resources[0].Id);
                                }
                            }
                            catch (Exception e)
                            {
                                var api = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();
                                var convertService = Locator.Current.GetService<IJsonApiConverter>();
                                var result = await api.UserInitiated.GetMinimalLearningObject(RVParam.Id, Authorize.Instance.getAuthForHeader());
                                try
                                {
                                    // A failed status throws here, which leads to the fallback of
                                    // opening the item's details page.
                                    result.EnsureSuccessStatusCode();
                                    var res = await convertService.Convert<LearningObject>(result, null);
                                    var loResult = res as LearningObject;

                                    int lio_index = loResult.LearningObjInstance?.IndexOf(loResult.LearningObjInstance.Where(y => y.Id == loResult.EnrolledLO?.EnrolledLOInstance?.Id).FirstOrDefault()) ?? 0;
                                    if (lio_index >= 0)
                                    {
                                        Helper.Instance.handleLinkedInContent(loResult.Id, loResult.LearningObjInstance?[lio_index].LOResources[0].Id, loResult.LearningObjInstance?[lio_index].LOResources[0]?.Resources[0].Id);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    DisableView = true;
                                    Helper.Instance.NavigateToPage(RVParam.Id);
                                }

                            }


                        }
                        else
                        {
                            DisableView = true;
                            // Enrolled content that is not LinkedIn Learning opens in a web view
                            // by its id.
                            _navService.PushAsync(new WebViewPageViewModel(RecParam.LO.Id, null, false, "", "", false));
                        }
                    }
                }
                else
                {
                    Helper.Instance.NavigateToPage(RecParam.LO.Id, RecParam.LO);

                }


            }
        }

        /// <summary>
        /// Opens a recently visited card. LinkedIn Learning content launches through its enrolled
        /// instance. Any other content opens in a web view unless it is an enhanced learning path.
        /// </summary>
        private async void PerformActionOnRvCardTapped(LearningObject RVParam)
        {
            if (RVParam != null)
            {
                if (RVParam.IsFromVendor && Xamarin.Forms.Device.OS == TargetPlatform.iOS)
                {
                    Helper.Instance.ShouldRegisterUrlProtocol = false;
                }

                if (RVParam?.AuthorNames?.Contains("LinkedIn Learning") ?? false)
                {
                    try
                    {
                        int lio_index = RVParam.LearningObjInstance?.IndexOf(RVParam.LearningObjInstance.Where(y => y.Id == RVParam.EnrolledLO?.EnrolledLOInstance?.Id).FirstOrDefault()) ?? 0;
                        if (lio_index >= 0)
                        {
                            Helper.Instance.handleLinkedInContent(RVParam.Id, RVParam.LearningObjInstance?[lio_index].LOResources[0].Id, RVParam.LearningObjInstance?[lio_index].LOResources[0]?.Resources[0].Id);
                        }
                    }
                    catch (Exception e)
                    {
                        var api = Locator.Current.GetService<IPrimeApiService<IAuthPrimeApi>>();
                        var convertService = Locator.Current.GetService<IJsonApiConverter>();
                        var result = await api.UserInitiated.GetMinimalLearningObject(RVParam.Id, Authorize.Instance.getAuthForHeader());
                        try
                        {
                            result.EnsureSuccessStatusCode();
                            var res = await convertService.Convert<LearningObject>(result, null);
                            var loResult = res as LearningObject;

                            int lio_index = loResult.LearningObjInstance?.IndexOf(loResult.LearningObjInstance.Where(y => y.Id == loResult.EnrolledLO?.EnrolledLOInstance?.Id).FirstOrDefault()) ?? 0;
                            if (lio_index >= 0)
                            {
                                Helper.Instance.handleLinkedInContent(loResult.Id, loResult.LearningObjInstance?[lio_index].LOResources[0].Id, loResult.LearningObjInstance?[lio_index].LOResources[0]?.Resources[0].Id);
                            }
                        }
                        catch (Exception ex)
                        {
                            // When the LinkedIn launch fails twice, the item's details page is
                            // opened instead, without DisableView.
                            Helper.Instance.NavigateToPage(RVParam.Id);
                        }

                    }


                }
                else
                {
                    if (RVParam.IsEnhancedLP)
                    {
                        await _platfromServices.ShowAlert(Strings.Alert, Strings.EnhancedLPNotSupported, Strings.Ok);
                        return;
                    }

                    DisableView = true;
                    _navService.PushAsync(new WebViewPageViewModel(RVParam.Id, null, false, "", "", false));
                }

            }
        }

        private async void PerformActionOnRecommendationTapped(Recommendation RecParam)
        {
            // Offline taps raise the error state instead of navigating.
            if (!IsOnline)
            {
                ErrorHandling = true;
                return;
            }
            if (RecParam != null && RecParam.LO != null)
            {
                if (RecParam.LO.IsEnhancedLP)
                {
                    await _platfromServices.ShowAlert(Strings.Alert, Strings.EnhancedLPNotSupported, Strings.Ok);
                    return;
                }

                DisableView = true;
                Helper.Instance.NavigateToPage(RecParam.LO.Id, RecParam.LO);
                // Stops the home screen from reloading when it appears again after this page is
                // closed.
                shouldNotRefreshOnAppearing = true;

            }
        }

        private async void PerformActionOncardview(LearningObject LO)
        {
            if (!IsOnline)
            {
                ErrorHandling = true;
                return;
            }

            if (LO != null)
            {
                if (LO.IsEnhancedLP)
                {
                    await _platfromServices.ShowAlert(Strings.Alert, Strings.EnhancedLPNotSupported, Strings.Ok);
                    return;
                }

                DisableView = true;
                Helper.Instance.NavigateToPage(LO.Id, LO);
                shouldNotRefreshOnAppearing = true;
            }
        }
        private void PerformActionOncatalogCardview(Catalog catalog)
        {
            if (catalog != null)
            {
                DisableView = true;
                Helper.Instance.SetBrowseByCatalogId(catalog.Id);
                _navService.PushCachedTopPageAsync(typeof(CatalogPageViewModel));
                Helper.Instance.ResetFilterPages("CatalogFilter", "CatalogCatalogFilter", Helper.Instance.GetCachedPages(typeof(CatalogPageViewModel).ToString()));
                MessagingCenter.Send(this, "UpdateCatalogButton");

            }
        }

        private void performActionOnPostCardTap(Post post)
        {
            // Also false when post is null, so a null post is ignored.
            if (post is Post)
            {
                DisableView = true;
                Helper.Instance.NavigateToViewPostPage(post.Id,false);
                shouldNotRefreshOnAppearing = true;
            }
        }

        private void PerformActionOnAnnouncementTapped(MastheadAnnouncementData ann)
        {
            if (ann != null)
            {
                _platfromServices.OpenUrl(ann.ActionUrl);
            }
        }

        private void PerformActionOnImageSwiped(ItemSwipedEventArgs ann)
        {
            // Only the first metadata entry of the selected masthead item sets its content type.
            // If there is none, the swipe does nothing.
            if(SelectedMastHeadItem?.ContentMetaData[0]?.ContentType is null)
            {
                return;
            }
            string contentType = SelectedMastHeadItem?.ContentMetaData[0]?.ContentType;

            if (contentType.Equals("VIDEO") || contentType.Equals("AUDIO"))
            {
                // Media still playing on the card being swiped away is paused.
                DependencyService.Get<IPlatformServices>()?.PauseVideos();
            }
        }

        private void performActionOnRecoRefresh()
        {
            // Re-runs the pending-list command with the stored parameter and shows the refresh
            // indicator.
            Observable.Return(this.immersiveRV_param).InvokeCommand(GetPendingLOList);
            IsRefreshing = true;
        }
        private void performActionOnRecoAdminRefresh()
        {
            Observable.Return("announcement").InvokeCommand(GetHomeAdminRecommendations);
            IsRefreshing = true;
        }
        private void performActionOnRecoPeerRefresh()
        {
            Observable.Return("peer_group").InvokeCommand(GetHomePeerRecommendations);
            IsRefreshing = true;
        }
        private void performActionOnRecoSkillRefresh()
        {
            Observable.Return("skill_interest").InvokeCommand(GetHomeRecommendations);
            IsRefreshing = true;
        }

        private void PerformActionOnNoBoardDataReceived(Exception ex) {
            // A failed boards load is shown as an empty catalog list.
            BrowseByCatalogEmptyList = true;
        }
        private async Task<Recommendation> performActionOnEnroll(Recommendation x)
        {
            return await enrollLOAsync(x);
        }
    }
}
