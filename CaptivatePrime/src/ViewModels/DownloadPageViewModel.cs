/*
 * Builds the state for a page that lists learning objects being downloaded and already stored
 * offline. At construction it runs GetDownloadList, which copies the downloader's active
 * downloads, fetches each one's minimal record from the API, and then appends the
 * "MyOfflineLearning" and "MyOfflineJobAid" lists from the user-account cache. A subscriber
 * attaches progress handlers, adds folder sizes to TotalSize and publishes DownloadList.
 * IsDeleteVisible and AvailableSpace are recomputed whenever TotalSize changes. DeleteContent
 * deletes each cached item through the downloader, invalidates both cache keys, and resets
 * TotalSize and DownloadList.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Akavache;
using CaptivatePrime.Model;
using CaptivatePrime.Services;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using ReactiveUI;
using Splat;
using Xamarin.Forms;

namespace CaptivatePrime.ViewModels
{
    public class DownloadPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Null after DeleteContent, an empty list while GetDownloadList runs, then the list built
        /// by that command.
        /// </summary>
        IList<LearningObject> _downloadList;

        public bool IsDeleteVisible => _isDeleteVisible.Value;

        /// <summary>
        /// Sum of LOSize over listed items; an item still downloading adds its size only when its
        /// progress stream completes.
        /// </summary>
        long _totalSize;

        /// <summary>
        /// Backing field for RemoveContent, which DeleteContentPopUp sets to true.
        /// </summary>
        public bool _removeContent;

        readonly ObservableAsPropertyHelper<bool> _isDeleteVisible;

        bool _downloadFailed;

        /// <summary>
        /// Refreshed only when TotalSize changes, by asking the platform service for free disk
        /// space.
        /// </summary>
        readonly ObservableAsPropertyHelper<long> _availableSpace;

        /// <summary>
        /// Set true at the start of both commands and cleared when each finishes; GetDownloadList
        /// also clears it on error.
        /// </summary>
        bool _isLoading;

        public IList<LearningObject> DownloadList
        {
            get => _downloadList;
            set => this.RaiseAndSetIfChanged(ref _downloadList, value);
        }

        public long TotalSize
        {
            get => _totalSize;
            set => this.RaiseAndSetIfChanged(ref _totalSize, value);
        }

        public bool RemoveContent
        {
            get => _removeContent;
            set => this.RaiseAndSetIfChanged(ref _removeContent, value);
        }

        public bool DownloadFailed
        {
            get => _downloadFailed;
            set => this.RaiseAndSetIfChanged(ref _downloadFailed, value);
        }

        public long AvailableSpace => _availableSpace.Value;

        public bool IsLoading
        {
            get => _isLoading;
            set => this.RaiseAndSetIfChanged(ref _isLoading, value);
        }

        public ReactiveCommand<Unit, Unit> DeleteContent { get; protected set; }

        public ReactiveCommand<Unit, Unit> DeleteContentPopUp { get; protected set; }

        public ReactiveCommand<Unit, List<LearningObject>> GetDownloadList { get; protected set; }

        public DownloadPageViewModel()
        {
            // Platform service used for free disk space, the root data folder and folder sizes.
            var dm = DependencyService.Get<IPlatformServices>();
            // Any nonzero total shows delete: TotalSize 0 gives false, 1200 gives true.
            _isDeleteVisible = this.WhenAnyValue(e => e.TotalSize)
                .Select(e => {
                    if (e == 0)
                    {
                        return false;
                    }

                    return true;
                }).ToProperty(this, e => e.IsDeleteVisible);

            // Only raises RemoveContent; nothing in this class sets it back to false.
            DeleteContentPopUp = ReactiveCommand.Create(() => {
                RemoveContent = true;
            });

            // WhenAnyValue also emits the current value on subscription, so the free space is read
            // once at construction as well as after every TotalSize change.
            _availableSpace = this
                .WhenAnyValue(e => e.TotalSize)
                .Select(e => dm.getAvailableDiskSpace())
                .ToProperty(this, e => e.AvailableSpace);

            // Deletes the offline learning group first, then the job aid group, awaiting each
            // deletion in turn.
            DeleteContent = ReactiveCommand.CreateFromTask(async () => {
                IsLoading = true;
                var MyOfflineObservable = BlobCache
                    .UserAccount
                    .GetObject<PaginatedObject<LearningObject>>("MyOfflineLearning")
                    .FirstOrDefaultAsync();
                PaginatedObject<LearningObject> MyOfflineLearning = null;
                // A failed cache read, such as an absent key, is swallowed and leaves null, so
                // that group is skipped.
                try
                {
                    MyOfflineLearning = await MyOfflineObservable;
                }
                catch (Exception)
                {
                }

                if (MyOfflineLearning != null)
                {
                    var LOList = MyOfflineLearning.Data;
                    foreach (var LOInfo in LOList)
                    {
                        // Courses go through DeleteCourse, every other type through DeleteLO.
                        if (LOInfo.LoType == LearningObjectType.course)
                        {
                            await CrossPlatformDownloader.Instance
                                  .DeleteCourse(LOInfo.Id, LOInfo.LoType);
                        }
                        else
                        {
                            var LOModules = LOInfo.SubLOs.Select(i => i.Id)
                                                 .ToList();

                            await CrossPlatformDownloader.Instance
                                  .DeleteLO(LOInfo.Id, LOInfo.LoType);
                        }
                        // The kept object that the course's page shows loses its download state,
                        // as RemoveCourse clears it for one course.
                        if (Helper.Instance.objectStore.TryGetValue(Helper.Instance.CreateKey(LOInfo.Id), out var kept) && kept is LearningObject keptLO)
                        {
                            keptLO.IsAvailableOffline = false;
                            keptLO.DownloadProgress = null;
                            keptLO.DownloadPercentageProgress = 0;
                        }
                    }
                    // The key is invalidated only after every item in it has been deleted.
                    await BlobCache.UserAccount.Invalidate("MyOfflineLearning");
                }
                var MyOfflineJobAidObservable = BlobCache
                    .UserAccount
                    .GetObject<PaginatedObject<LearningObject>>("MyOfflineJobAid")
                    .FirstOrDefaultAsync();
                PaginatedObject<LearningObject> MyOfflineJobAid = null;
                try
                {
                    MyOfflineJobAid = await MyOfflineJobAidObservable;
                }
                catch (Exception)
                {
                }

                if (MyOfflineJobAid != null)
                {
                    var LOList = MyOfflineJobAid.Data;
                    foreach (var LOInfo in LOList)
                    {
                        // Job aids all go through DeleteCourse, whatever their LoType.
                        await CrossPlatformDownloader.Instance
                              .DeleteCourse(LOInfo.Id, LOInfo.LoType);
                    }

                    await BlobCache.UserAccount.Invalidate("MyOfflineJobAid");

                }
                // Zero makes IsDeleteVisible false and triggers a fresh AvailableSpace reading.
                TotalSize = 0;

                DownloadList = null;
                IsLoading = false;
            });

            // Returns, in order, active downloads, then cached offline learning, then cached job
            // aids.
            GetDownloadList = ReactiveCommand.CreateFromTask(async () => {
                IsLoading = true;
                var Downloads = CrossPlatformDownloader
                                .Instance.GetCurrentDownloads();

                // Shows an empty list while the command runs; the subscriber replaces it with the
                // finished list.
                DownloadList = new List<LearningObject>();

                var list = new List<LearningObject>();

                List<KeyValuePair<string, IObservable<int>>> snapshot;
                // Copies the entries under a lock on the collection, so the loop, which awaits
                // between entries, works on a fixed set.
                lock (Downloads)
                {
                    snapshot = Downloads.ToList();
                }
                foreach (var i in snapshot)
                {
                    var id = i.Key;

                    // Services are resolved from the Splat locator on each pass.
                    var Service = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
                    var Converter = Locator.CurrentMutable.GetService<IJsonApiConverter>();

                    var LObjectResponse = await Service.UserInitiated
                                                       .GetMinimalLearningObject(id, Utils
                                                                                 .Authorize
                                                                                 .Instance
                                                                                 .getAuthForHeader(false));

                    var LObject = await Converter
                                        .Convert<LearningObject>(LObjectResponse);
                    // Entries whose response converts to null are dropped from the list.
                    if (LObject != null)
                    {
                        // The entry's observable is kept so the subscriber below can follow its
                        // progress.
                        LObject.DownloadProgress = i.Value;
                        list.Add(LObject);
                    }
                }
                PaginatedObject<LearningObject> MyOfflineLearning = null;
                try
                {
                    var MyOfflineObservable = BlobCache
                                              .UserAccount
                                              .GetObject<PaginatedObject<LearningObject>>("MyOfflineLearning")
                                              .FirstOrDefaultAsync();
                    MyOfflineLearning = await MyOfflineObservable;
                }
                catch (Exception)
                {
                }
                if (MyOfflineLearning != null)
                {
                    var items = MyOfflineLearning.Data;
                    // All is used only to visit each item; the lambda returns true so it never
                    // stops early.
                    items.All(item => { item.IsAvailableOffline = true; return true; });
                    list.AddRange(items);
                }

                PaginatedObject<LearningObject> MyOfflineJobAids = null;
                try
                {
                    var MyOfflineJobAidObservable = BlobCache
                                               .UserAccount
                                               .GetObject<PaginatedObject<LearningObject>>("MyOfflineJobAid")
                                               .FirstOrDefaultAsync();
                    MyOfflineJobAids = await MyOfflineJobAidObservable;
                }
                catch (Exception)
                {
                }
                if (MyOfflineJobAids != null)
                {
                    var items = MyOfflineJobAids.Data;
                    items.All(item => { item.IsAvailableOffline = true; return true; });
                    list.AddRange(items);
                }
                return list;
            });


            // With this subscription, an error sets ErrorHandling and does not surface as an
            // unhandled exception. IsLoading is cleared here as well as on the success path below.
            GetDownloadList.ThrownExceptions.Subscribe(ex => {
                ErrorHandling = true;
                IsLoading = false;
            });

            // Runs on each successful result of GetDownloadList and wires up sizes and progress.
            GetDownloadList.Subscribe(list => {
                foreach (LearningObject LearningObjectInfo in list)
                {
                    if (LearningObjectInfo.DownloadProgress != null)
                    {
                        LearningObjectInfo.DownloadProgress.Subscribe(x => {
                            // Progress arrives as a percentage; 45 becomes 0.45.
                            LearningObjectInfo.DownloadPercentageProgress = (x / 100.0);
                        }, exception => {
                            // On error only DownloadFailed is set; the item keeps its place in the
                            // list but never adds to TotalSize.
                            DownloadFailed = true;
                        }, () => {
                            // On completion the item is marked offline and its Modules folder,
                            // named by Id under the root folder, is measured and added to
                            // TotalSize.
                            LearningObjectInfo.IsAvailableOffline = true;
                            var LocalDataPath = dm.getCPRootFolder();
                            var DestinationPath = Path.Combine(LocalDataPath, "Modules", LearningObjectInfo.Id);
                            LearningObjectInfo.LOSize = dm.CalculateFolderSize(DestinationPath);
                            TotalSize += LearningObjectInfo.LOSize;
                        });
                    }
                    else
                    {
                        // Items with no progress stream are already on disk, so their folder is
                        // measured at once.
                        var LocalDataPath = dm.getCPRootFolder();
                        var DestinationPath = Path.Combine(LocalDataPath, "Modules", LearningObjectInfo.Id);
                        LearningObjectInfo.LOSize = dm.CalculateFolderSize(DestinationPath);
                        TotalSize += LearningObjectInfo.LOSize;
                    }
                }
                // Published after the progress subscriptions are attached; sizes of running
                // downloads still arrive later.
                DownloadList = list;
                IsLoading = false;
            });

            // The command runs once at construction, so the list loads as soon as the view model
            // exists; it starts after the subscription above, which would miss a list made at once.
            GetDownloadList.InvokeCommand(Observable.Return(Unit.Default));

        }

    }
}
