/*
 * Starts offline downloads of learning objects and deletes them again, sharing one progress stream
 * per id among all callers. Download checks a stored count under the id plus "_downloaded", then
 * creates or reuses an entry in a static dictionary of published streams. A subscription made here
 * removes that entry once the stream ends or fails. DeleteCourse and DeleteLO drop the entry and
 * lower or clear the stored count, and they remove cached data only when no other item still
 * counts the content. Changes to the dictionary are made under a lock on the dictionary itself.
 */
using Plugin.DownloadManager.Abstractions;
using System;
using System.Reactive.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Reactive;
using System.Threading.Tasks;
using CaptivatePrime.Utils;
using CaptivatePrime.Model;
using Xamarin.Forms;
using CaptivatePrime.Services;

namespace CaptivatePrime
{
  public sealed class CrossPlatformDownloader
  {

    /// <summary>
    /// Created once in the static constructor and returned by Instance; the private constructor
    /// keeps other code from making a second one.
    /// </summary>
    private static readonly CrossPlatformDownloader instance;
    /// <summary>
    /// Maps a learning-object id to the shared progress stream of its running download; the entry
    /// is removed when that stream completes, fails or the item is deleted.
    /// </summary>
    private static Dictionary<String, IObservable<int>> CurrentsDownloads;
    static CrossPlatformDownloader()
    {
      CrossPlatformDownloader.instance = new CrossPlatformDownloader();
      CurrentsDownloads = new Dictionary<string, IObservable<int>>();
    }

    private CrossPlatformDownloader()
    {

    }

    public static CrossPlatformDownloader Instance
    {
      get
      {
        return CrossPlatformDownloader.instance;
      }
    }
   
    /// <summary>
    /// Returns an empty stream when the content is already counted as downloaded and force is
    /// false, so a subscriber completes at once without receiving any progress values.
    /// </summary>
    public async Task<IObservable<int>> Download(string loid, LearningObjectType lotype, bool hasSupplemataryLos = false,bool force = false)
    {
      // A count above zero means some earlier download recorded this id; the same count is lowered
      // again by the delete methods.
      bool isCourseAlreadydownloaded = ((await DataStore.Instance.GetDownloadCount(loid + "_downloaded")) > 0);

      if (Device.RuntimePlatform == "Android")
      {
        // On Android this runs before the early return, so it happens even when nothing is
        // downloaded.
        DependencyService.Get<IPlatformServices>().AddNoMediaFile();
      }


      if (isCourseAlreadydownloaded && !force)
      {
        return Observable.Empty<int>();
      }
      // Holding the lock across the check and the insert means two callers for the same id get one
      // stream instead of starting two downloads.
      IObservable<int> stream;
      lock (CurrentsDownloads)
      {
        if (CurrentsDownloads.ContainsKey(loid))
        {
          return CurrentsDownloads[loid];
        }
        // Publish().RefCount() runs the download once while any subscriber is attached, and
        // DistinctUntilChanged drops repeats, so progress of 40, 40, 55 reaches subscribers as 40,
        // 55.
        CurrentsDownloads[loid] =
                  Observable.Create<int>(
                      observer =>
                      {
                        return new LearningObjectDownloader().DownloadLearningObject(loid, lotype,hasSupplemataryLos, observer);
                      }).DistinctUntilChanged().Publish().RefCount();
        stream = CurrentsDownloads[loid];
      }

      // This first subscription starts the download through RefCount and keeps it running even if
      // the caller never subscribes; its error and completion handlers remove the entry, so a
      // later Download call can start afresh.
      stream.Subscribe(x => { }, (Exception) =>
       {
         lock (CurrentsDownloads)
         {
           CurrentsDownloads.Remove(loid);
         }
       }, () =>
       {
         lock (CurrentsDownloads)
         {
           CurrentsDownloads.Remove(loid);
         }
       });

      return stream;
    }

    /// <summary>
    /// The stored count is lowered first; if it stays above zero another item still uses this
    /// course, so only the stream entry is dropped and the cached content is kept.
    /// </summary>
    public async Task<Unit> DeleteCourse(string loid,LearningObjectType lotype)
    {
      lock (CurrentsDownloads)
      {
        if (CurrentsDownloads.ContainsKey(loid))
        {
          CurrentsDownloads.Remove(loid);
        }
      }

      int downloadCount = await DataStore.Instance.ReduceOrRemoveDownloadCount(loid + "_downloaded");

      if (downloadCount > 0)
      {
        return Unit.Default;
      }

      await DataStore.Instance.RemoveFromCache(loid);

      // Job aids have no separate notes entry to remove.
      if (lotype != LearningObjectType.jobAid)
        await DataStore.Instance.RemoveFromCache(loid + "_notes");
      return await DataStore.Instance.RemoveFromMyLearningObject(loid,lotype);
    }

    /// <summary>
    /// Loads the item to find its dependent courses and releases each one through DeleteCourse, so
    /// courses shared with other items stay; it then clears this item's own count and cache
    /// outright.
    /// </summary>
    public async Task<Unit> DeleteLO(string loid,LearningObjectType lotype)
    {

      LearningObject lo;
      if (lotype.Equals(LearningObjectType.course))
      {
        lo = await DataStore.Instance.GetObjectAndUpdate<LearningObject>(Helper.Instance.CreateKey(loid), FuncExtensions.Partial<string, Task<HttpResponseMessage>>(FetchFunctions.GetModules, loid),true);
      }
      else
      {
        lo = await DataStore.Instance.GetObjectAndUpdate<LearningObject>(Helper.Instance.CreateKey(loid), FuncExtensions.Partial<string, Task<HttpResponseMessage>>(FetchFunctions.GetSubLo, loid), true);

      }
      var dependentcourses = await Helper.Instance.GetAllDependentCourses(lo);

      lock (CurrentsDownloads)
      {
        if (CurrentsDownloads.ContainsKey(loid))
        {
          CurrentsDownloads.Remove(loid);
        }
      }

      foreach (LearningObject dependentcourse in dependentcourses)
      {
        await DeleteCourse(dependentcourse.Id, dependentcourse.LoType);
      }

      await DataStore.Instance.RemoveFromCache(loid + "_downloaded");
      await DataStore.Instance.RemoveFromCache(loid);
      return await DataStore.Instance.RemoveFromMyLearningObject(loid, LearningObjectType.learningProgram);
    }

    /// <summary>
    /// True while the id has a stream entry; a null id returns false instead of reaching
    /// ContainsKey, which throws on null.
    /// </summary>
    public bool IsLODownloading(string loid)
    {
      lock (CurrentsDownloads)
      {
        if (loid != null && CurrentsDownloads.ContainsKey(loid))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// With no running download this returns an empty stream, so a subscriber completes immediately
    /// instead of waiting.
    /// </summary>
    public IObservable<int> GetDownloadingStream(string loid)
    {
      lock (CurrentsDownloads)
      {
        if (CurrentsDownloads.ContainsKey(loid))
        {
          return CurrentsDownloads[loid];
        }
        return Observable.Empty<int>();
      }
    }


    /// <summary>
    /// Returns the shared dictionary itself rather than a copy, so any change a caller makes alters
    /// the set of tracked downloads.
    /// </summary>
    public Dictionary<String, IObservable<int>> GetCurrentDownloads()
    {
      return CurrentsDownloads;
    }
  }
}
