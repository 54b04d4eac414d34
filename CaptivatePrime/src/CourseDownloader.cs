/*
 * Downloads a learning object for offline use and records the API responses its player needs.
 * DownloadCourse loads the object through DataStore, then fetches the player package and the
 * supplementary files. It then starts one native download per module and merges their progress
 * into a single percentage weighted by each module's ContentSize. When that progress stream
 * completes, saveCourseData fetches the object, note, player-state and account responses and puts
 * each one in OfflineCache, keyed by the full request URL. It then hands that map to DataStore,
 * next to the module file mappings written during the download. OfflineCache is instance state
 * that DownloadCourse creates and updateCourseCache reloads, so it must exist before any
 * addEntryToCache call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CaptivatePrime.Model;
using CaptivatePrime.Services;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using ModernHttpClient;
using Newtonsoft.Json.Linq;
using Plugin.Connectivity;
using Splat;
using Xamarin.Forms;

namespace CaptivatePrime
{
	/// <summary>
	/// One instance keeps its OfflineCache across all of its download and save callbacks, so one
	/// instance should drive one course download at a time.
	/// </summary>
	public class CourseDownloader
	{
		/// <summary>
		/// Static, so it is shared by all instances; it serializes the player staleness check and
		/// the start of the player download in downloadPlayer.
		/// </summary>
		private static object lockObject = new object();
		/// <summary>
		/// Relative API paths: each is joined to the host from Paths.getBLServerHostName, with
		/// placeholders filled by Helper.BuildUri, and the resulting string becomes an OfflineCache
		/// key. Editing a path therefore changes the key written for that response.
		/// </summary>
		private static readonly string ACCOUNT_INFO = "/primeapi/v2/account";
		private static readonly string ADDITIONAL_ACCOUNT_INFO = "/primeapi/v2/additionalAccountSettings";
		private static readonly string USER_INFO = "/primeapi/v2/user";
		private static readonly string USER_INFO_WITH_ACCOUNT = "/primeapi/v2/user?include=account";
		/// <summary>
		/// The four learning object variants differ only in whether resources include room and
		/// whether showLoContentSource is set; saveLO caches all four.
		/// </summary>
		private static readonly string LO_INFO = "/primeapi/v2/learningObjects/{loId}?include=enrollment.loResourceGrades,enrollment.loInstance.loResources.resources";
		private static readonly string LO_INFO_WITH_ROOM = "/primeapi/v2/learningObjects/{loId}?include=enrollment.loResourceGrades,enrollment.loInstance.loResources.resources.room";
		private static readonly string LO_INFO_WITH_SOURCE = "/primeapi/v2/learningObjects/{loId}?include=enrollment.loResourceGrades,enrollment.loInstance.loResources.resources&showLoContentSource=true";
		private static readonly string LO_INFO_WITH_ROOM_SOURCE = "/primeapi/v2/learningObjects/{loId}?include=enrollment.loResourceGrades,enrollment.loInstance.loResources.resources.room&showLoContentSource=true";
		private static readonly string LO_INFO_NEW = "/primeapi/v2/learningObjects/{loId}?include=enrollment.loInstance.subLoInstances.learningObject.enrollment";
		private static readonly string LO_NOTES = "/primeapi/v2/learningObjects/{loId}/note";
		/// <summary>
		/// Unlike the resource templates below, this one has no resourceId, so it resolves to the
		/// same URL for every resource of one object.
		/// </summary>
		private static readonly string LO_STATE = "/primeapi/v2/users/{userId}/playerLOState?loId={loId}";
		private static readonly string LO_RESOURCE_NOTES = "/primeapi/v2/learningObjects/{loId}/resources/{resourceId}/note";
		private static readonly string LO_RESOURCE_STATE = "/primeapi/v2/users/{userId}/playerState?loId={loId}&loResourceId={resourceId}";
		private static readonly string LO_RESOURCE_LO_STATE = "/primeapi/v2/users/{userId}/playerLOState?loId={loId}&loResourceId={resourceId}";

		/// <summary>
		/// Prefixed to a ResourceId; the value stored under it is
		/// ModuleDownloadState.Success.ToString() once that module's download completes.
		/// </summary>
		private static readonly string MODULE_DOWNLOADED_KEY = "module_downloaded_";

		/// <summary>
		/// Built per download in DownloadCourse; DistinctUntilChanged drops repeated percentages,
		/// so callbacks that round to the same value reach the caller once.
		/// </summary>
		private IObservable<int> CourseDownloadProgress { get; set; }

		/// <summary>
		/// Maps request URLs (or file keys) to response text or local file paths; addEntryToCache
		/// writes it under a lock because download callbacks also write to it.
		/// </summary>
		private IDictionary<string, string> OfflineCache;

		private enum ModuleDownloadState
		{
			Success,
			Error
		}

		/// <summary>
		/// Gets the object through DataStore.GetObjectAndUpdate, using a key built from loid and a
		/// fetch function with loid already applied. Progress, errors and completion reach the
		/// caller only through observerlo; the returned value is Disposable.Empty on every path.
		/// shouldShow is passed on to saveLoObject.
		/// </summary>
		public async Task<IDisposable> DownloadCourse(string loid, IObserver<int> observerlo, bool shouldShow = true)
		{
			var lo = await CaptivatePrime.Utils.DataStore.Instance.GetObjectAndUpdate<LearningObject>(Helper.Instance.CreateKey(loid), FuncExtensions.Partial<string, Task<HttpResponseMessage>>(FetchFunctions.GetModules, loid));
			try
			{
				// The player is awaited before the supplementary resources start; an exception
				// from either goes to OnError and the method returns before any module download
				// begins.
				await downloadPlayer();
				downloadResources(lo);


			}
			catch (Exception e)
			{
				observerlo.OnError(e);
				return Disposable.Empty;
			}

			// A new map for each download; it must exist before downloadCourseModules runs,
			// because addEntryToCache locks on it.
			OfflineCache = new Dictionary<string, string>();
            // Observable.Create defers the work, so the module downloads begin only when the
            // Subscribe call below subscribes.
            CourseDownloadProgress = Observable.Create<int>(observer =>
			{
				return downloadCourseModules(lo, observer);
			}).DistinctUntilChanged();

			CourseDownloadProgress.Subscribe(x =>
			{
				// Module progress fills 95% of the bar, e.g. 50 gives (int)47.5 = 47 and 100 gives
				// 95; the caller is told the course is done only through OnCompleted after saving.
				observerlo.OnNext((int)(x * 0.95));
			},
			  exception => { observerlo.OnError(exception); },
			  async () =>
			  {
				  try
				  {
					  // Runs only after the module stream completes, so every stored response
					  // refers to files that are already on disk.
					  await saveCourseData(lo, shouldShow);
				  }
				  catch (Exception e3333)
				  {
					  observerlo.OnError(e3333);
					  //Deleting the course, if there is an exception during saving the downloaded course data
					  await CrossPlatformDownloader.Instance.DeleteCourse(loid, lo.LoType);
					  return;
				  }
				  // The caller is told of completion before duplicate cleanup, which is awaited
				  // afterwards and cannot raise errors to the caller.
				  observerlo.OnCompleted();
				  await RemoveDuplicateResources(lo);
			  });

			return Disposable.Empty;
		}

		/// <summary>
		/// Only on Android does it ask the platform service to remove duplicate resources, passing
		/// the object and its ordered module details; exceptions are caught here.
		/// </summary>
		private async Task<IDisposable> RemoveDuplicateResources(LearningObject downloadLO)
		{
			try
			{
				IPlatformServices dm = DependencyService.Get<IPlatformServices>();
				var offlineResources = downloadLO.EnrolledLO.EnrolledLOInstance.LOResources;
				List<OfflineModule> orderedModules = await Helper.Instance.GetOfflineModuleDetails(offlineResources);
				if (Device.RuntimePlatform == Device.Android)
				{
					dm.removeDuplicateResources(downloadLO, orderedModules);
				}
			}
			catch (Exception e)
			{
			}
			return Disposable.Empty;
		}

		/// <summary>
		/// For each module with a ContentUrl it creates rootPath/LoResourceId/ResourceId, records
		/// where the player will find the content, and starts a native download. It returns once
		/// every download has started; completion is signalled later, from a completion callback,
		/// through observer.OnCompleted.
		/// </summary>
		private async Task<IDisposable> downloadCourseModules(LearningObject DownloadLo, IObserver<int> observer)
		{
			IPlatformServices dm = DependencyService.Get<IPlatformServices>();
			IPlatformDownloadManager nativedm = DependencyService.Get<IPlatformDownloadManager>();
			var offlineResources = DownloadLo.EnrolledLO.EnrolledLOInstance.LOResources;
			var dmroot = "";
			var subDirToStoreResult = "";
			var rootPath = Path.Combine(dm.getCPRootFolder(), "Modules", DownloadLo.Id);
			List<OfflineModule> orderedModules = await Helper.Instance.GetOfflineModuleDetails(offlineResources);
			var totalmodulesize = Helper.Instance.GetTotalModuleSize(orderedModules);

			// With nothing to download it reports 100 and completes at once, so the completion
			// callback in DownloadCourse still saves course data.
			if (totalmodulesize == 0)
			{
				observer.OnNext(100);
				observer.OnCompleted();
				return Disposable.Empty;
			}
			// Keyed by LoResourceId + ResourceId, holding the estimated bytes downloaded so far
			// for each module; progress percentages are derived from its sum.
			var downloadedsize = new Dictionary<string, long>();

			foreach (var res in orderedModules)
			{
				if (res.ContentUrl != null)
				{
					subDirToStoreResult = String.Empty;
					dmroot = Path.Combine(rootPath, res.LoResourceId, res.ResourceId);
					dm.CreatePathIfNotExists(dmroot);
					var moduleDirectory = dmroot;
					// For a single file the URL's file name becomes the target name and dmroot
					// becomes the file path. For example, a path ending in /a/file.mp4 gives
					// "file.mp4". moduleDirectory keeps the folder either way.
					if (!res.IsZip)
					{
						Uri uri;
						Uri.TryCreate(res.ContentUrl, UriKind.Absolute, out uri);
						subDirToStoreResult = Path.GetFileName(uri.LocalPath);
						dmroot = Path.Combine(dmroot, Path.GetFileName(uri.LocalPath));
					}

					try
                    {

						string where;
						string key = null;
						var platService = DependencyService.Get<IPlatformServices>();

						

						// Audio and video keep their raw Location as the key, and box content
						// keeps its Location with the token removed; both map straight to dmroot.
						if (res.ContentType == "VIDEO" || res.ContentType == "AUDIO")
						{
							where = dmroot;
							key = res.Location;
						}
						else if (res.IsBoxContent)
						{
							where = dmroot;
							key = Helper.Instance.RemoveJwtToken(res.Location);
						}
						else
						{
							// For other content the local target is a path under dmroot: "assets"
							// for PDF, otherwise whatever follows "/content/" in the location,
							// otherwise the file name plus the query string with the token
							// removed.
							String finalDestination = null;
							if (res.ContentType == "PDF")
							{
								finalDestination = "assets";
							}
							else
							{
								var urlString = Helper.Instance.RemoveJwtToken(res.Location);
								var indexOfContent = urlString.IndexOf("/content/");
								if (indexOfContent != -1)
								{
									// For example, a location ending "/content/c1/index.html"
									// gives finalDestination "c1/index.html", so where becomes
									// dmroot/c1/index.html.
									indexOfContent = indexOfContent + "/content/".Length;
									finalDestination = urlString.Substring(indexOfContent);
								}
								else
								{
									var myUri2 = new Uri(res.ContentUrl);
									finalDestination = Path.GetFileName(myUri2.LocalPath) + Helper.Instance.RemoveJwtTokenFromQueryParams(myUri2.Query);
								}
							}
							key = Helper.Instance.RemoveJwtToken(res.Location);
							where = Path.Combine(dmroot, finalDestination);
						}

						var currlen = OfflineCache.Count;
						addEntryToCache(key, where);

						// The structure file is saved into the module folder under a fixed name;
						// its URL, without the token, is mapped to that file, and its progress is
						// not counted in the percentage.
						if(res.ContentStructureInfo != null)
						{
							var csjf = Path.Combine(dmroot, "ContentStructureInfoJsonFile");
							nativedm.Download(res.ContentStructureInfo, dmroot, "ContentStructureInfoJsonFile", false, "ContentStructureInfoJsonFile" + DownloadLo.Id + res.LoResourceId + res.ResourceId);
							addEntryToCache(Helper.Instance.RemoveJwtToken(res.ContentStructureInfo), csjf);
						}


						var downloadingUrl = res.ContentUrl;
                        // HTML modules download from DownloadUrl rather than ContentUrl; the cache
                        // key above still comes from Location.
                        if (res.ContentType?.Equals("HTML") == true)
                        {
                            downloadingUrl = res.DownloadUrl;
                        }

						nativedm.Download(downloadingUrl, moduleDirectory, subDirToStoreResult, res.IsZip, DownloadLo.Id + res.LoResourceId + res.ResourceId).Subscribe(b => 
                              {
                                  var per = b;
                                  try
                                  {
                                      lock (downloadedsize)
                                      {
                                         // b is this module's percentage turned into bytes. For
                                         // modules of 5,000,000 and 15,000,000 bytes with the
                                         // first at 40% and the second at 0, the sum is 2,000,000
                                         // and per is 2,000,000 / 20,000,000 * 100 = 10.
                                         downloadedsize[res.LoResourceId + res.ResourceId] = (long)(((double)b / 100) * (res.ContentSize));
										  per = (int)((downloadedsize.Sum(z => z.Value) / (double)totalmodulesize) * 100);
                                      }

                                  }
                                  catch (DivideByZeroException)
                                  {
                                  }
                                  observer.OnNext(per);

                              },
                              exception => { observer.OnError(exception); },
                              () =>
                              {
                                  // Marks the module as downloaded so the player's offline data
                                  // records it.
                                  addEntryToCache(MODULE_DOWNLOADED_KEY + res.ResourceId, ModuleDownloadState.Success.ToString());
                                  lock (downloadedsize)
                                  {
                                      // The exact ContentSize replaces the rounded estimate, so
                                      // the sum can equal the total; completion is raised only
                                      // once every module's size has been added this way.
                                      downloadedsize[res.LoResourceId + res.ResourceId] = res.ContentSize;
                                      if (totalmodulesize == downloadedsize.Sum(z => z.Value))
                                      {
                                          observer.OnCompleted();
                                      }
                                  }

                              });
					}
					catch(Exception e)
                    {
                        throw e;
                     }


				}
			}
			return Disposable.Empty;
		}


		/// <summary>
		/// Saves each supplementary resource with a Location into the course root under its Name;
		/// the result is not awaited or reported, so these files do not affect course progress.
		/// </summary>
		private void downloadResources(LearningObject DownloadLo)
		{
			IPlatformServices dm = DependencyService.Get<IPlatformServices>();
			IPlatformDownloadManager nativedm = DependencyService.Get<IPlatformDownloadManager>();
			var rootPath = Path.Combine(dm.getCPRootFolder(), "Modules", DownloadLo.Id);
			if (DownloadLo.SupplementaryResources != null && DownloadLo.SupplementaryResources.Count > 0)
			{
				foreach (var res in DownloadLo.SupplementaryResources)
				{
					if (!string.IsNullOrEmpty(res.Location))
					{
						nativedm.Download(res.Location, rootPath, res.Name, false, res.Name).Subscribe(x=> {
						}, e => { }, () => { });
					}
				}
			}
		}

		/// <summary>
		/// The player is downloaded only when the player URL from the API differs from the one
		/// stored under "player". The stored value is updated only when the download completes, so
		/// an unfinished download leaves the old value and a later call tries again.
		/// </summary>
		private async Task downloadPlayer()
		{
			IPlatformServices dm = DependencyService.Get<IPlatformServices>();
			IPlatformDownloadManager nativedm = DependencyService.Get<IPlatformDownloadManager>();
			var service = Locator.CurrentMutable.GetService<IPrimeApiService<INonAuthPrimeApi>>();
			var playerUrl = await service.UserInitiated.GetPlayerPathUrl();
			var prevPlayerUrl = await DataStore.Instance.GetFromCache<String>("player", "");
			var rootPath = dm.getCPRootFolder();
			//Download Player only if it is stale (or) doesnt exists
			lock (lockObject)
			{
				if (!String.Equals(prevPlayerUrl, playerUrl))
				{
					nativedm.Download(playerUrl, rootPath, "player.zip", true, "CaptivatePrimePlayer").Subscribe(_ => { },
						e => { },
							   async () =>
							   {
								   await DataStore.Instance.SaveAsCache("player", playerUrl);
							   });
					//Load the offline video player
					using (var stream = dm.getFromAssetFolder("cdn/mediaelementplayer.zip"))
					{

						using (var memStream = new MemoryStream())
						{
							if (stream != null)
							{
								stream.CopyTo(memStream);
								Helper.Instance.UnzipFromStream(Paths.getOfflineVideoPlayerDirectory(), memStream);
							}
						}
					}

				}
			}
		}

		/// <summary>
		/// Starts the user and account requests, then the theme request, saves the object's
		/// responses, and then awaits the account tasks. Notes are saved except for job aids.
		/// Exceptions are rethrown to the completion callback in DownloadCourse, which deletes the
		/// course.
		/// </summary>
		private async Task saveCourseData(LearningObject lo, bool shouldShow)
		{
		    var prefetchAPIService = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
			var BaseUri = Paths.getBLServerHostName();
			var userDetails = Authorize.Instance.getUserID();
			try
            {
				var metaDataTasks = saveUserAndAccountInfo(BaseUri, prefetchAPIService);
				saveThemeData();
				await saveLO(userDetails, lo, BaseUri, prefetchAPIService, true);
				await Task.WhenAll(metaDataTasks);
				if (lo.LoType != LearningObjectType.jobAid)
				{
					await saveLONotes(lo.Id);
				}
				// Added before the cache is handed over, so the modified date is stored with the
				// player data.
				addEntryToCache("DateUpdated", lo.EffectiveModifiedDate);
                //To Make player get the data in offline
                await DataStore.Instance.SaveLODataForPlayer(lo.Id, (Dictionary<string, string>)OfflineCache);
                // The object is saved only after the player data is stored.
                await saveLoObject(lo, shouldShow);
                await DataStore.Instance.AddOrIncreaseDownoadCount(lo.Id + "_downloaded");
                await DataStore.Instance.flush();
            }
			catch(Exception e)
			{
				throw e;
			}

		}

		/// <summary>
		/// Refreshes an already downloaded course: it loads the stored metadata into OfflineCache
		/// and overwrites the entries whose fetch results are returned. Exceptions end the refresh
		/// without being reported. With updateDateUpdated false, the stored DateUpdated is kept.
		/// </summary>
		public async Task updateCourseCache(LearningObject lo, bool updateDateUpdated = true)
		{
			OfflineCache = await DataStore.Instance.GetCourseMetaData(lo.Id);
			var APIService = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
			var BaseUri = Paths.getBLServerHostName();
			var userDetails = Authorize.Instance.getUserID();
			try
			{
				await saveLO(userDetails, lo, BaseUri, APIService, true);
				await saveLoObject(lo, false);
				await saveLONotes(lo.Id);
				await DataStore.Instance.UpdateMyLearningObject(lo);
				if (updateDateUpdated)
				{
					addEntryToCache("DateUpdated", lo.EffectiveModifiedDate);
				}
				await Task.Delay(1000);
				await DataStore.Instance.SaveLODataForPlayer(lo.Id, (Dictionary<string, string>)OfflineCache);
				await DataStore.Instance.flush();
			}
			catch (Exception e)
			{
			}
		}

		/// <summary>
		/// Fetches four player-state and note responses for one resource through
		/// DataStore.GetDataForKey, with the full URL as the key, and stores each reply under that
		/// URL. Since the LO_STATE key has no resourceId, each resource fetches and writes the same
		/// entry again.
		/// </summary>
		private async Task<Unit> saveResource(string userid, string loId, string resourceId, string baseUri, IPrimeApiService<IAuthPrimeApi> apiService)
		{
			Dictionary<string, string> dict = new Dictionary<string, string>
			{
				{ "loId",loId },
				{ "resourceId",resourceId },
				{ "userId",userid }
			};

            string keyUrl;
            string responseText;
            keyUrl = baseUri + Helper.Instance.BuildUri(LO_STATE, dict);
			responseText = await DataStore.Instance.GetDataForKey(keyUrl, () => apiService.UserInitiated.GetPlayerLOState(userid, loId, Authorize.Instance.getAuthForHeader(false)));
			addEntryToCache(keyUrl, responseText);

			keyUrl = baseUri + Helper.Instance.BuildUri(LO_RESOURCE_NOTES, dict);
			responseText = await DataStore.Instance.GetDataForKey(keyUrl, () => apiService.UserInitiated.GetLONotesDetails(loId, resourceId, Authorize.Instance.getAuthForHeader(false)));
			addEntryToCache(keyUrl, responseText);

			keyUrl = baseUri + Helper.Instance.BuildUri(LO_RESOURCE_STATE, dict);
			responseText = await DataStore.Instance.GetDataForKey(keyUrl, () => apiService.UserInitiated.GetPlayerStateDetails(userid, loId, resourceId, Authorize.Instance.getAuthForHeader(false)));
			addEntryToCache(keyUrl, responseText);

			//old lo states
			keyUrl = baseUri + Helper.Instance.BuildUri(LO_RESOURCE_LO_STATE, dict);
			responseText = await DataStore.Instance.GetDataForKey(keyUrl, () => apiService.UserInitiated.GetPlayerLOStateDetails(userid, loId, resourceId, Authorize.Instance.getAuthForHeader(false)));
			addEntryToCache(keyUrl, responseText);


			return await Task.Run(() => Unit.Default);
		}

		/// <summary>
		/// Resources are fetched one at a time in list order; the first exception stops the loop
		/// and goes to the caller.
		/// </summary>
		private async Task<Unit> saveResources(string userId, string loId, IList<LearningObjectResource> resourceIds, string baseUri, IPrimeApiService<IAuthPrimeApi> apiService)
		{
			foreach (var id in resourceIds)
			{
				await saveResource(userId, loId, id.Id, baseUri, apiService);
			}
			return await Task.Run(() => Unit.Default);
		}

		/// <summary>
		/// The object is always saved; only when shouldShow is true is it marked available offline
		/// and added to the learning list, or to the job aid list for job aids.
		/// </summary>
		public async Task<Unit> saveLoObject(LearningObject lo, bool shouldShow)
		{
			await DataStore.Instance.SaveLOObject(lo);
			if (shouldShow)
			{
				lo.IsAvailableOffline = true;
				if (lo.LoType != LearningObjectType.jobAid)
				{
					return await DataStore.Instance.SaveMyLearningObject(lo);
				}
				else
				{
					return await DataStore.Instance.SaveMyJobAid(lo);
				}
			}

			return await Task.Run(() => Unit.Default);
		}

		/// <summary>
		/// Caches six object-level responses in a fixed order, then the per-resource responses for
		/// every resource in the enrolled instance.
		/// </summary>
		private async Task<Unit> saveLO(string userid, LearningObject lo, string baseUri, IPrimeApiService<IAuthPrimeApi> apiService, bool addToMyLearningList)
		{
			var metaDataTasks = new List<Task<string>>();
			string keyUrl;
			string responseText;

			keyUrl = baseUri + Helper.Instance.BuildUri(LO_INFO, new Dictionary<string, string> { { "loId", lo.Id } });
			responseText = await DataStore.Instance.GetDataForKey(keyUrl, () => apiService.UserInitiated.GetLearningObjectForPlayer(lo.Id, Authorize.Instance.getAuthForHeader(false)));
			addEntryToCache(keyUrl, responseText);

			keyUrl = baseUri + Helper.Instance.BuildUri(LO_INFO_WITH_SOURCE, new Dictionary<string, string> { { "loId", lo.Id } });
			responseText = await DataStore.Instance.GetDataForKey(keyUrl, () => apiService.UserInitiated.GetLearningObjectForPlayerWithShowContent(lo.Id, Authorize.Instance.getAuthForHeader(false)));
			addEntryToCache(keyUrl, responseText);

			keyUrl = baseUri + Helper.Instance.BuildUri(LO_INFO_WITH_ROOM_SOURCE, new Dictionary<string, string> { { "loId", lo.Id } });
			responseText = await DataStore.Instance.GetDataForKey(keyUrl, () => apiService.UserInitiated.GetLearningObjectForPlayerWithRoomAndShowContent(lo.Id, Authorize.Instance.getAuthForHeader(false)));
			addEntryToCache(keyUrl, responseText);

			keyUrl = baseUri + Helper.Instance.BuildUri(LO_INFO_NEW, new Dictionary<string, string> { { "loId", lo.Id } });
			responseText = await DataStore.Instance.GetDataForKey(keyUrl, () => apiService.UserInitiated.GetLearningObjectForPlayerNew(lo.Id, Authorize.Instance.getAuthForHeader(false)));
			addEntryToCache(keyUrl, responseText);

			keyUrl = baseUri + Helper.Instance.BuildUri(LO_INFO_WITH_ROOM, new Dictionary<string, string> { { "loId", lo.Id } });
			responseText = await DataStore.Instance.GetDataForKey(keyUrl, () => apiService.UserInitiated.GetLearningObjectForPlayerWithRoom(lo.Id, Authorize.Instance.getAuthForHeader(false)));
			addEntryToCache(keyUrl, responseText);

			keyUrl = baseUri + Helper.Instance.BuildUri(LO_NOTES, new Dictionary<string, string> { { "loId", lo.Id } });

			responseText = await DataStore.Instance.GetDataForKey(keyUrl, () => apiService.UserInitiated.GetNotes(lo.Id, Authorize.Instance.getAuthForHeader(false)));
			addEntryToCache(keyUrl, responseText);
			return await saveResources(userid, lo.Id, lo.EnrolledLO.EnrolledLOInstance.LOResources, baseUri, apiService);
		}

        /// <summary>
        /// Reads "url" from the stored account ThemeData JSON; if parsing fails or the key is
        /// absent, the exception is caught and an empty list is returned. The query string is cut
        /// off, so "…/theme.css?v=3" becomes "…/theme.css", which serves as both the request URL
        /// and the cache key.
        /// </summary>
        List<Task<string>> saveThemeData()
        {
            string AccountThemeUrl = null;
            try
            {
                JObject json = (JObject)JObject.Parse(Helper.Instance.getStoredAccountInfo().ThemeData);
                AccountThemeUrl = json["url"].ToString();
            }
            catch (Exception e)
            {
            }
            if (AccountThemeUrl == null)
            {
                return new List<Task<string>>();
            }
            var queryIndex = AccountThemeUrl.IndexOf('?');
            if (queryIndex >= 0)
            {
                AccountThemeUrl = AccountThemeUrl.Substring(0, queryIndex);
            }
            var metaDataTasks = new List<Task<string>>{
                DataStore.Instance.SaveAsCache(AccountThemeUrl, async () =>
                {
                    using (HttpClient client = new HttpClient())
                    {
                        return await client.GetAsync(AccountThemeUrl);
                    }
                }, false)

            };
            return metaDataTasks;
        }

        /// <summary>
        /// All four requests are started when the list is built; saveCourseData awaits them
        /// together with Task.WhenAll after saving the object's responses.
        /// </summary>
        List<Task<string>> saveUserAndAccountInfo(string baseUri, IPrimeApiService<IAuthPrimeApi> apiService)
        {
            var metaDataTasks = new List<Task<string>>{
                //Account Info Download
                DataStore.Instance.SaveAsCache(baseUri + ACCOUNT_INFO, () => apiService.UserInitiated.GetAccountInfo(Authorize.Instance.getAuthForHeader(false)), false),

                 // Bright Cove MetaData Download
                 DataStore.Instance.SaveAsCache(baseUri + ADDITIONAL_ACCOUNT_INFO, () => apiService.UserInitiated.GetBrightCoveMetaData(Authorize.Instance.getAuthForHeader(false)), false),


                //UserWithAccount Details
                DataStore.Instance.SaveAsCache(baseUri + USER_INFO_WITH_ACCOUNT, () => apiService.UserInitiated.GetUserWithAccountDetails(Authorize.Instance.getAuthForHeader(false)), false),

                //User Details
                DataStore.Instance.SaveAsCache(baseUri + USER_INFO, () => apiService.UserInitiated.GetUserDetails(Authorize.Instance.getAuthForHeader(false)), false)
                        
            };
            return metaDataTasks;
        }


		private async Task<Unit> saveLONotes(string id)
		{
			return await DataStore.Instance.SaveLONotes(id);
		}



		/// <summary>
		/// Entries with a null key or a null response are skipped, and a later write for the same
		/// key replaces the earlier one.
		/// </summary>
		private void addEntryToCache(string keyUrl, string response)
		{
			if (keyUrl != null && response != null)
			{
				try
				{
					lock (OfflineCache)
					{
						OfflineCache[keyUrl] = response;
					}
				}
				catch (Exception e) { }
			}
		}
	}
}
