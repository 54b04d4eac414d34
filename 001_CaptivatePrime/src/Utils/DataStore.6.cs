#pragma warning disable CA1822
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CaptivatePrime.Models;
using CaptivatePrime.Model;
using CaptivatePrime.API;
using CaptivatePrime.Helpers;
using CaptivatePrime.Services;
using Newtonsoft.Json;
using ReactiveUI;
using Xamarin.Forms;
using Splat;
#if __MOBILE__
using System.Reactive;
#else
using System.Reactive.Linq;
using System.Reactive;
#endif
using Akavache;

namespace CaptivatePrime.Utils
{
    public sealed partial class DataStore
    {
        public async Task<Unit> SaveLearningObject(LearningObject loObject)
        {
            await BlobCache.UserAccount.InsertObject(loObject.Key, loObject);
            Helper.Instance.SetObjectInStore(loObject.Key, loObject);
            return await BlobCache.UserAccount.Flush();
        }

        public async Task<Unit> InsertLearningObject(LearningObject loObject)
        {
            return await BlobCache.UserAccount.InsertObject(loObject.Key, loObject);
        }

        public async Task<Unit> DownloadNotesActivity(string loid)
        {
            var key = loid + "_notes";
            var networkReply = await apiService.UserInitiated.GetNotes(loid, Authorize.Instance.getAuthForHeader());
            var _ = await jsonApiConverter.ConvertList<Notes>(networkReply, key, Helper.Instance.TokenSource);

            await Task.Delay(2000);
            var notes = Helper.Instance.GetObjectFromStore<ReactiveList<Notes>>(key);
            ReactiveList<Notes> newNotes;
            lock (notes)
            {
                newNotes = new ReactiveList<Notes>(notes);
            }

            await BlobCache.UserAccount.InsertObject(key, newNotes);
            await BlobCache.UserAccount.Flush();
            return Unit.Default;
        }

        public async Task<Unit> InsertDictionary(string key, Dictionary<string, string> val)
        {
            await BlobCache.UserAccount.InsertObject(key, val);
            return await BlobCache.UserAccount.Flush();
        }

        public async Task<int> DownloadLoLActivity(bool lolIsEnabled)
        {
            var tokenList = await this.getListOfDownloadedLO();
            var alldownloadedKeysAndOthers = await Observable.GetAwaiter(BlobCache.UserAccount.GetAllKeys());
            if (lolIsEnabled)
            {
				var listofLoLCandidates = await this.getListOfLOLCandidates(tokenList);
				Device.BeginInvokeOnMainThread
				(
					() =>
					{
						DependencyService.Get<IPlatformServices>();
						if (listofLoLCandidates.Count > 0)
						{
							Device.BeginInvokeOnMainThread
							(
								() =>
								{
									Locator.CurrentMutable.GetService<INavigationService>().PushAsync(new ViewModels.LoLPageViewModel(listofLoLCandidates));
								}
							);
						}
						else
						{
							Helper.Instance.SetIsAlreadyCheckngForLOL(false);
						}
					}
				);
				if (Device.RuntimePlatform == "Android")
				{
					return 0;
				}
			}

            List<string> downloadedStringCourses
                = alldownloadedKeysAndOthers.Where(x => x.Contains("_downloaded")).ToList()
                                            .Where(x => x.StartsWith("course:")).ToList();
            var courseKeys = new List<string>();
            downloadedStringCourses.All(x => { courseKeys.Add(x.Replace("_downloaded", "")); return true; });
            foreach (string key in courseKeys)
            {
                bool isDownloaded = tokenList.Contains(key);
                await Helper.Instance.updateOfflineCourseStatus(key, isDownloaded);
            }

            List<string> downloadedStringLOs
                = alldownloadedKeysAndOthers.Where(x => x.Contains("_downloaded")).ToList()
                                                     .Where(x => !(x.StartsWith("course:"))).ToList();
            var loKeys = new List<string>();
            downloadedStringLOs.All(x => { loKeys.Add(x.Replace("_downloaded", "")); return true; });
            foreach (string key in loKeys)
            {
                bool isDonwloaded = tokenList.Contains(key);
                await Helper.Instance.updateOfflineLOStatus(key, isDonwloaded);
            }
            await BlobCache.UserAccount.Flush();

            return 0;
        }

        async Task<List<LoLEntry>> getListOfLOLCandidates(List<string>loList)
        {
            var allKeysTask = Observable.GetAwaiter(BlobCache.UserAccount.GetAllKeys());
            var alreadyChanged = await allKeysTask;
            var alreadyChangedLoL = alreadyChanged.Where(x => x.Contains("_downloaded") && (!x.StartsWith("course:"))).ToList();
            var loKeys = new List<string>();
            alreadyChangedLoL.All(x => { loKeys.Add(x.Replace("_downloaded", "")); return true; });

            var newloList = new List<LoLEntry>();
            foreach (var fileID in loList)
            {
                var loList_fileID = fileID.Replace("_downloaded", "");
                if (!loKeys.Contains(loList_fileID))
                {
                    var dummyLoLEntry = await this.apiService.UserInitiated.DummyMethodForLoList(loList_fileID);
                    newloList.Add(dummyLoLEntry);
                }
            }
            return newloList;
        }
    }
}
#pragma warning restore CA1822
