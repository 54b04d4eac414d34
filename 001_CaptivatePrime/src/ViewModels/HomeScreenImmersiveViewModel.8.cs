using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CaptivatePrime.Model;
using CaptivatePrime.Resx;
using CaptivatePrime.Utils;
using CaptivatePrime.Views;
using Microsoft.AppCenter.Crashes;
using ReactiveUI;
using Xamarin.Forms;

namespace CaptivatePrime.ViewModels
{
	public partial class HomeScreenImmersiveViewModel: BaseViewModel
	{
		#region ENUM
        /// <summary>
        /// The order of these values matches the tile titles built in InitloUnitSkills before any
        /// reversal.
        /// </summary>
        public enum ImmersiveTab
        {
            RecentlyVisited,
            AdminReco,
            SkillReco,
            PeerReco
        }
		#endregion
        
		#region Public Methods
		public void InitloUnitSkills(bool allowTabPosChange = true)
		{
            try
            {

                List<string> tiles = new List<string>()
            {
                AppResources.Continue_Learning,
                AppResources.Admin_Reco_Text,
                AppResources.Skillbased_Reco_Title,
                AppResources.Peer_Reco_Text
            };


                // Only the first call reverses the tiles, because the flag is cleared right after.
                // For example, the first call yields Peer, Skill, Admin, Continue, and every later
                // call yields Continue, Admin, Skill, Peer.
                if (AllowTabPositionChange)
                {
                    tiles.Reverse();
                    AllowTabPositionChange = false;
                   


                }
                TabList = tiles;
            }
            catch(Exception ex) { Crashes.TrackError(ex); }
		}
        #region property
        private bool AllowTabPositionChange { get; set; } = true;

        #endregion property
		#endregion

		#region supporting methods

		private void GetCatalog()
		{
			var alreadyReset = false;
			CatalogDataSource = DataStore.Instance.GetCatalogActivitiesAndUpdate(async (x) =>
			{
				// The callback applies only the first delivery it receives for this call to
				// GetCatalog. A later delivery to the same callback is ignored until GetCatalog
				// runs again with a fresh flag.
				if (!alreadyReset)
				{
					alreadyReset = true;
					var temp = x.ToList();
                    // The lock guards the shared collection while it is merged. Contains skips
                    // items already present, so a repeated catalog fetch adds no duplicates, as
                    // judged by Catalog's equality.
                    lock (fmw.CatalogItemSource)
                    {
                        foreach (Catalog item in temp)
						{
							if (!fmw.CatalogItemSource.Contains(item))
								fmw.CatalogItemSource.Add(item);
						}
                    }
					Helper.Instance.SetCatalogData(x);
					// The pending catalog subscription is disposed once the first data has been
					// applied.
					fmw.catalogdisp?.Dispose();

					// The empty flag is derived from the merged list, not from x. If nothing new
					// arrives but items remain from before, the flag stays false.
					if (fmw.CatalogItemSource.Count == 0)
					{
						fmw.BrowseByCatalogEmptyList = true;
					}
					else
					{
						fmw.BrowseByCatalogEmptyList = false;
					}
				}
			}, x => x.Id != null && x.LoType == LearningObjectType.course, false, true);
		}


		private void GetSkillReco()
		{
			var alreadyReset = false;

			CheckCategoryToUpdateAndRefetch();

			// The cache key is built from the "myReco_" prefix plus the category, so each
			// recommendation type is cached apart.
			var key = fmw.getRecommendationKey("myReco_" + "skill_based");
			var category = "skill_based";
            RecoSkillDataSource = DataStore.Instance.GetPaginatedObjectAndUpdate(key, category, FuncExtensions.Partial(FetchFunctions.GetHomeRecommendations, category, Helper.Instance.TokenSource.Token), Helper.Instance.TokenSource ,null,true,3).Subscribe(async x =>
            {
                if (!alreadyReset)
                {
                    alreadyReset = true;
                     var temp = x.Data.ToList();
                    // On the first fill, the items are appended directly. After that, the list is
                    // cleared and rebuilt from the new data. A delivery with no items changes
                    // neither the list, the empty flag nor the stored data.
                    if(fmw.RecoItemSource.Count==0 && x.Data.Count>0)
                    {
                        fmw.RecoItemSource.AddRange(x.Data);
                        fmw.RecoInterestEmptyList=false;
                        Helper.Instance.SetRecoSkillData(x);
                    }
                    else if(x.Data.Count>0)
                    {
                        fmw.RecoItemSource.Clear();
                        Helper.Instance.PopulateUpdatedData(temp, fmw.RecoItemSource);
                        fmw.RecoInterestEmptyList=false;
                        Helper.Instance.SetRecoSkillData(x);
                    }

                    // The loader subscription is disposed after the first delivery, even when that
                    // delivery had no items.
                    fmw.recSkilllodisp?.Dispose();
                }
            }, x => (x != null)
              , x => (x == null));

		}

		private void GetPeerReco()
		{
			var alreadyReset = false;

			CheckCategoryToUpdateAndRefetch();

			var key = fmw.getRecommendationKey("myReco_" + "peer_based");
			var category = "peer_based";
            RecoPeerDataSource = DataStore.Instance.GetPaginatedObjectAndUpdate(key, category, FuncExtensions.Partial(FetchFunctions.GetHomeRecommendations, category, Helper.Instance.TokenSource.Token), Helper.Instance.TokenSource,null,true,3).Subscribe(async x =>
            {
                if (!alreadyReset)
                {
                    alreadyReset = true;
                    var temp = x.Data.ToList();
                   if(fmw.RecoPeerItemSource.Count==0 && x.Data.Count>0)
                   {
                        fmw.RecoPeerItemSource.AddRange(x.Data);
                        fmw.RecoPeerEmptyList=false;
                        Helper.Instance.SetRecoPeerData(x);
                   }
                   else if(x.Data.Count >0)
                   {
                        fmw.RecoPeerItemSource.Clear();
                        Helper.Instance.PopulateUpdatedData(temp,fmw.RecoPeerItemSource);
                        fmw.RecoPeerEmptyList=false;
                       Helper.Instance.SetRecoPeerData(x);
                   }

                    fmw.recPeerlodisp?.Dispose();
                }
            }, x => (x != null)
              , x => (x == null));
		}

		private void GetAdminReco()
		{
			var alreadyReset = false;

			CheckCategoryToUpdateAndRefetch();

			var key = fmw.getRecommendationKey("myReco_" + "admin_generated");
			var category = "admin_generated";
            RecoAdminDataSource = DataStore.Instance.GetPaginatedObjectAndUpdate(key, category, FuncExtensions.Partial(FetchFunctions.GetHomeRecommendations, category, Helper.Instance.TokenSource.Token), Helper.Instance.TokenSource,false,true,3).Subscribe(async x =>
            {
                if (!alreadyReset)
                {
                    alreadyReset = true;
                    var temp = x.Data.ToList();
                    if(fmw.RecoAdminItemSource.Count==0 && x.Data.Count>0)
                    {
                        fmw.RecoAdminItemSource.AddRange(x.Data);
                        fmw.RecoAdminEmptyList = false;
                        Helper.Instance.SetRecoAdminData(x);
                    }
                    else if(x.Data.Count >0)
                    {
                        fmw.RecoAdminItemSource.Clear();
                        Helper.Instance.PopulateUpdatedData(temp, fmw.RecoAdminItemSource);
                        fmw.RecoAdminEmptyList = false;
                        Helper.Instance.SetRecoAdminData(x);
                    }

                    fmw.recAdminlodisp?.Dispose();
                }
            }, x => (x != null), x => (x == null));
        }

		private void RecoDataGetter()
		{
			var alreadyReset = false;
            IsRefreshing = true;
            // Do runs this side effect once per subscriber for each emitted value. The
            // alreadyReset flag limits the loading and refreshing updates to the first value, and
            // records which category was fetched last.
            fmw.RecoDataSource = DataStore.Instance.GetPaginatedObjectAndUpdate<Recommendation>(fmw.getRecommendationKey("myReco_" + fmw.catView), fmw.catView, FuncExtensions.Partial(FetchFunctions.GetHomeRecommendations, fmw.catView, Helper.Instance.TokenSource.Token), Helper.Instance.TokenSource, null, false, 3).Do(x => {
                if (!alreadyReset)
                {
                    if (!(fmw.RecommendationSource is null) && fmw.RecommendationSource.Count == 0)
                    {
                        IsRecommendationLoading = true;
                    }
                    else
                    {
                        IsRecommendationLoading = false;
                    }
                    IsRefreshing = false;
                    fmw.lastFetchedRecoCategory = fmw.catView;
                    alreadyReset = true;
                }
            });


            fmw.RecoDataSource.Subscribe(x =>
			{
                IsRefreshing = false;
				fmw.isRecoFilterLoading = true;

				// The recommendation container must exist at index 0 before its source list is
				// filled. It is inserted only if it is missing.
				if (!ItemSource.Where(y => y is RecommendationContainer).Any())
				{
					fmw.Insert(0, new RecommendationContainer());
				}

				// Null data empties the list. A non-null but empty page returns early and leaves
				// the current items and empty flags as they were.
				if (x?.Data == null) { fmw.RecommendationSource.Clear(); return; }
				if (x.Data.Count == 0)	return;

				// Items without an LO id, and job aids and none-typed objects, are dropped before
				// they are shown and before the empty flags are set.
				var recoitems = x.Data.Where(y => y.LO?.Id != null && y.LO.LoType != LearningObjectType.jobAid && y.LO.LoType != LearningObjectType.none);

				fmw.RecommendationSource.Clear();
				// A category not listed here updates no empty flag, but its items are still shown.
				switch (fmw.catView)
				{
					case "popular":
						if (!recoitems.Any()) {fmw.PopularRecommendationEmptyList = true;}
						else fmw.PopularRecommendationEmptyList = false;
						break;
					case "admin_generated":
						if (!recoitems.Any()) {fmw.AdminRecommendationEmptyList = true;}
						else fmw.AdminRecommendationEmptyList = false;
						break;
					case "peer_based":
						if (!recoitems.Any()) {fmw.PeerRecommendationEmptyList = true;}
						else fmw.PeerRecommendationEmptyList = false;
						break;
					case "skill_based":
						if (!recoitems.Any()) {fmw.InterestRecommendationEmptyList = true;}
						else fmw.InterestRecommendationEmptyList = false;
						break;
				}

				fmw.RecommendationSource.AddRange(recoitems);
				Helper.Instance.SetCategoryData(fmw.catView, x);

				// The trailing loading placeholder is removed once, and only if it is still the
				// last item.
				if (fmw.testCancelLoad)
				{
					fmw.testCancelLoad = false;
					if (ItemSource.Last() is LoadingPlaceholder)
						ItemSource.Remove(ItemSource.Last());
				}

				fmw.lodisp?.Dispose();
				// The field is set to null after disposal, so a later ?.Dispose() is a no-op.
				fmw.lodisp = null;
			});
		}

		private void GetRecentlyViewed()
		{
			var alreadyReset = false;
			RecentlyViewedDataSource = DataStore.Instance.GetBookmarksNotInRecoAndUpdate(async (x) =>
			{
				if (!alreadyReset)
				{
					alreadyReset = true;

					var temp = x.ToList();

					// Merges new bookmarks into a list capped at maxRecords. For instance, with a
					// cap of 5 and a full list, temp[0] goes on top and the last entry is dropped,
					// so the count stays 5.
					if (fmw.RecentlyViewedItemSource.Count > 0)
					{
						if (fmw.RecentlyViewedItemSource.Count == fmw.maxRecords)
						{
							fmw.RecentlyViewedItemSource.Insert(0, temp[0]);
							fmw.RecentlyViewedItemSource.RemoveAt(fmw.RecentlyViewedItemSource.Count - 1);
						}
						else if (fmw.RecentlyViewedItemSource.Count < fmw.maxRecords)
						{
							// Appends from temp, starting at the current count, until either temp
							// or the cap runs out. With 3 shown, a cap of 5 and temp holding 10,
							// temp[3] and temp[4] are added.
							var updatedListCount = fmw.RecentlyViewedItemSource.Count;
							for (int i = updatedListCount; i < fmw.maxRecords; i++)
							{
								if (i == temp.Count || i >= fmw.maxRecords) { break; };
								fmw.RecentlyViewedItemSource.Add(temp[i]);
							}
							// When temp itself is at the cap, the last shown entry is swapped for
							// temp[0] at the top, so the count does not grow past the cap.
							if (temp.Count == fmw.maxRecords)
							{
								fmw.RecentlyViewedItemSource.RemoveAt(fmw.RecentlyViewedItemSource.Count - 1);
								fmw.RecentlyViewedItemSource.Insert(0, temp[0]);
							}
						}
					}

					// An empty list is filled with all of temp, without the cap being applied.
					if (fmw.RecentlyViewedItemSource.Count == 0)
					{
						foreach (var item in temp)
						{
							fmw.RecentlyViewedItemSource.Add(item);
						}
					}

					Helper.Instance.SetRecentlyViewedData(x);
					fmw.recviewlodisp?.Dispose();

					if (fmw.RecentlyViewedItemSource.Count == 0)
					{
						fmw.RecentlyViewedEmptyList = true;
					}
					else
					{
						fmw.RecentlyViewedEmptyList = false;
					}
				}
			}, x => (x != null && x.LoType != LearningObjectType.jobAid && x.LoType != LearningObjectType.none && x.LoType != LearningObjectType.sp));
		}

		private void GetAnnouncements()
		{
			var page = 1;
			var alreadyReset = false;
            ulong antilagtimestamp = 0;
			// The first callback handles the value passed straight in, and the second handles a
			// task that is awaited first. Both apply the same rules.
			AnnouncementsDataSource = DataStore.Instance.GetAnnouncementsAndUpdate(page, async x => {
				if (!alreadyReset)
				{
					// Null data or an empty page clears the list and marks it empty without
					// setting alreadyReset, so a later delivery can still fill it.
					if (x == null)
					{
                        Announcements.Clear();
                        CurrentAnnouncementsCount = 0;
						IsAnnouncementLoading = false;

                        if (Announcements.Count == 0 && CurrentAnnouncementsCount == 0)
                        {
                            IsAnnouncementEmpty = true;
                        }
                        return;
					}

					if (x.Data.Count == 0) {
						Announcements.Clear();
                        CurrentAnnouncementsCount = 0;
                        IsAnnouncementLoading = false;
                        IsAnnouncementRead = false;

                        if (Announcements.Count == 0 && CurrentAnnouncementsCount == 0)
                        {
                            IsAnnouncementEmpty = true;
                        }
                        return;
					}

					foreach (var item in x.Data)
					{
						// A plain description is wrapped in an HTML page that links the
						// announcement stylesheet. An HtmlDescription that is already set is left
						// untouched.
						if (item.HtmlDescription == null)
						{
							item.HtmlDescription = "<html><head><link href=\"AnnouncementStyle.css\"rel=\"stylesheet\"type=\"text/css\"></head><body>" + item.Description + "</body></html>";
						}
					}

					// This is set only once there is real data to show, after the null and empty
					// checks have returned.
					alreadyReset = true;

                    if (Announcements.Count== 0 && x.Data.Count > 0)
                    {
                        Announcements.AddRange(x.Data);

                        // The first successful load marks the home masthead as seen, and does so
                        // only once per view model.
                        if (IsFirstTimeLoad is true)
                        {
                            IsFirstTimeLoad = false;
                            //Setting seen to True for DynamicMastHead from Announcements
                            Helper.Instance.homeScreenMasthead.Seen = true;
                        }

                        antilagtimestamp = this.RollTotalTimestamp;
                    }
                    else if (x.Data.Count > 0)
					{
						Announcements.Clear();
						var temp = x.Data.ToList();
                        this.Helper.PopulateUpdatedData(temp, Announcements);
                        antilagtimestamp = this.RollTotalTimestamp;

                        if (IsFirstTimeLoad is true)
                        {
                            IsFirstTimeLoad = false;
                            //Setting seen to True for DynamicMastHead from Announcements
                            Helper.Instance.homeScreenMasthead.Seen = true;
                        }
					}

					if (Announcements.Count == 0)
					{
                        CurrentAnnouncementsCount = 0;
                        IsAnnouncementEmpty = true;
                    }

					// A 150 ms pause comes before the loading indicator is cleared.
					await Task.Delay(150);

					IsAnnouncementLoading = false;

                    // If the device reports a connection but the internet test fails,
                    // GetAnnouncements starts over. The new call has its own page, flag and
                    // timestamp.
                    if (!await Helper.Instance.CheckInternetConnectionTest() && DataStore.Instance.Connectivity.IsConnected)
                    {
                        GetAnnouncements();
						return;
                    }
                }
			}, async x => {
				if (!alreadyReset)
				{
					// The fetch task is awaited here. A null result is handled the same way as a
					// null cached value.
					var feact = await x;

					if (feact == null)
					{
                        Announcements.Clear();
                        CurrentAnnouncementsCount = 0;
                        IsAnnouncementLoading = false;

                        if (Announcements.Count == 0 && CurrentAnnouncementsCount == 0)
                        {
                            IsAnnouncementEmpty = true;
                        }
                        return;
					}

					if (feact.Data.Count == 0) {
						Announcements.Clear();
                        CurrentAnnouncementsCount = 0;
                        IsAnnouncementLoading = false;
                        IsAnnouncementRead = false;

                        if (Announcements.Count == 0 && CurrentAnnouncementsCount == 0)
                        {
                            IsAnnouncementEmpty = true;

                        }
                        return;
					}

					foreach (var item in feact.Data)
					{
						if (item.HtmlDescription == null)
						{
							item.HtmlDescription = "<html><head><link href=\"AnnouncementStyle.css\"rel=\"stylesheet\"type=\"text/css\"></head><body>" + item.Description + "</body></html>";
						}
					}

					alreadyReset = true;

                    if (Announcements.Count == 0 && feact.Data.Count > 0)
                    {
                        Announcements.AddRange(feact.Data);

                        if (IsFirstTimeLoad is true)
                        {
                            IsFirstTimeLoad = false;
                            //Setting seen to True for DynamicMastHead from Announcements
                            Helper.Instance.homeScreenMasthead.Seen = true;
                        }

                        antilagtimestamp = this.RollTotalTimestamp;
                    }
                    else if (feact.Data.Count > 0)
					{
						Announcements.Clear();
						var temp = feact.Data.ToList();

                        this.Helper.PopulateUpdatedData(temp, Announcements);
                        antilagtimestamp = this.RollTotalTimestamp;
					}

					if (Announcements.Count == 0)
					{
                        CurrentAnnouncementsCount = 0;
                        IsAnnouncementEmpty = true;
                    }

					await Task.Delay(150);

					IsAnnouncementLoading = false;

                    if (!await Helper.Instance.CheckInternetConnectionTest() && DataStore.Instance.Connectivity.IsConnected)
                    {
                        GetAnnouncements();
						return;
                    }
                }
			});
        }
		#endregion
	}
}
