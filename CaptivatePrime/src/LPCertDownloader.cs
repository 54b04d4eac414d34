/*
 * Downloads every course that a learning program, certification or course depends on and merges
 * their progress into one percentage. DownloadLPCert fetches the learning object, builds a stream
 * from downloadLOCourses and passes its values to the caller's observer. When that stream
 * completes, the item's own data and download count are saved, unless the item is a course.
 * downloadLOCourses keeps one percentage per dependent course and reports their average after each
 * change, counting a course already on the device as 100. Stored download counts keep a course
 * shared by several items until the last of them is deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using CaptivatePrime.Utils;
using CaptivatePrime.Model;
using CaptivatePrime.Services;
using CaptivatePrime.Services.Api;

using Splat;
using Xamarin.Forms;

namespace CaptivatePrime
{
  public class LPCertDownloader
  {
    /// <summary>
    /// Static, so each call replaces the stream stored by the previous one.
    /// </summary>
    public static IObservable<int> LPCertDownloadProgress
    {
      get;
      set;
    }

    private enum CourseDownloadState
    {
      Success,
      Error
    }

    public async Task<IDisposable> DownloadLPCert(string loid, IObserver<int> observerlo, bool isCourse = false)
    {
      LearningObject lo = null;

      // Courses load their modules and other items load their sub-items; both are read through
      // GetObjectAndUpdate under a key built from the id.
      if (!isCourse)
      {
        lo = await DataStore.Instance.GetObjectAndUpdate<LearningObject>(Helper.Instance.CreateKey(loid), FuncExtensions.Partial<string, Task<HttpResponseMessage>>(FetchFunctions.GetSubLo, loid),false);
      }
      else
      {
        lo = await DataStore.Instance.GetObjectAndUpdate<LearningObject>(Helper.Instance.CreateKey(loid), FuncExtensions.Partial<string, Task<HttpResponseMessage>>(FetchFunctions.GetModules, loid),false);
      }

      // The function passed to Create runs only when the Subscribe below attaches.
      LPCertDownloadProgress = Observable.Create<Int32>(async observer =>
      {
        return await downloadLOCourses(lo, observer,isCourse);
      }).DistinctUntilChanged();

      LPCertDownloadProgress.Subscribe((int x) =>
      {
        observerlo.OnNext(x);
      }, (Exception exception) =>
      {
        observerlo.OnError(exception);
      }, async () =>
      {
        // Only programs and certifications store their own data and count here; for a course only
        // its dependent courses are handled.
        try
        {
          if(!isCourse)
            await saveLPCertData(lo);
        }
        catch (Exception e)
        {
          observerlo.OnError(e);
          return;
        }
        observerlo.OnCompleted();
      });

      return Disposable.Empty;
    }



    /// <summary>
    /// toShow is passed on to CourseDownloader for every dependent course except job aids, which
    /// always use true.
    /// </summary>
    private async Task<IDisposable> downloadLOCourses(LearningObject DownloadLo, IObserver<Int32> downloadobserver,bool toShow)
    {
     var platformService= DependencyService.Get<IPlatformServices>();
      var dependentcourses = await Helper.Instance.GetAllDependentCourses(DownloadLo);
      // With no dependent courses the loops do not run, and no value or completion is sent.
      int totalCourses = dependentcourses.Count;
      int courseDownloaded = 0;
      // Every course starts at 0 so that courses not yet started pull the average down; for
      // example, three courses at 100, 50 and 0 report 150 / 3 = 50.
      Dictionary<string, long> downloadedPercentage = new Dictionary<string, long>();
      foreach (LearningObject dependentcourse in dependentcourses)
      {
        downloadedPercentage[dependentcourse.Id] = 0;
      }
      foreach (LearningObject course in dependentcourses)
      {
        int isCourseAlreadyDownloaded = await DataStore.Instance.GetDownloadCount(course.Id + "_downloaded");

        // The course is already on the device: it counts as 100 and its count is raised, because
        // this item now also uses it and deleting one item must not remove it.
        if (isCourseAlreadyDownloaded > 0)
        {
          int alreadyPercentage;
          lock (downloadedPercentage)
          {
            downloadedPercentage[course.Id] = 100;
            // Integer division rounds down, so two courses at 100 and 33 report 66.
            alreadyPercentage = (int)(downloadedPercentage.Sum(z => z.Value) / totalCourses);
          }
          int downloadedSoFar = Interlocked.Increment(ref courseDownloaded);
          downloadobserver.OnNext(alreadyPercentage);
          await DataStore.Instance.AddOrIncreaseDownoadCount(course.Id + "_downloaded");

          if (downloadedSoFar == totalCourses)
          {
            downloadobserver.OnNext(100);
            downloadobserver.OnCompleted();
          }
        }
        else
        {
          bool show = course.LoType.Equals(LearningObjectType.jobAid) ? true : toShow;
          Observable.Create<Int32>(observer =>
          {
            return new CourseDownloader().DownloadCourse(course.Id, observer, show);
          }).DistinctUntilChanged().Subscribe(
          (int x) =>
          {
            int calculateddownloadedPercentage = x;
            // The lock keeps the update and the sum together, so another course's value cannot
            // change partway through the sum.
            lock (downloadedPercentage)
            {
              downloadedPercentage[course.Id] = x;
              calculateddownloadedPercentage = (int)(downloadedPercentage.Sum(z => z.Value) / totalCourses);
            }
            downloadobserver.OnNext(calculateddownloadedPercentage);
          }, (Exception exception) =>
          {
            // A failure in any one course fails the whole combined stream.
            downloadobserver.OnError(exception);
          }, () =>
          {
            int percentage = 0;
            lock (downloadedPercentage)
            {
              downloadedPercentage[course.Id] = 100;
              percentage = (int)(downloadedPercentage.Sum(z => z.Value) / totalCourses);
            }
            downloadobserver.OnNext(percentage);
            // courseDownloaded is shared with the already-downloaded branch above, so completion
            // is sent once every course has finished either way.
            if (Interlocked.Increment(ref courseDownloaded) == totalCourses)
            {
              downloadobserver.OnCompleted();
            }
          });
        }

      }
      return Disposable.Empty;
    }
   
    /// <summary>
    /// Saves the item, raises its own download count and flushes the store, so the item counts as
    /// downloaded for later Download calls.
    /// </summary>
    private async Task saveLPCertData(LearningObject lo)
    {
      try
      {
        await saveLoObject(lo);
        await DataStore.Instance.AddOrIncreaseDownoadCount(lo.Id + "_downloaded");

        await DataStore.Instance.flush();
      }
      catch (Exception e)
      {
        throw e;
      }
    }

    /// <summary>
    /// With shouldshow true the item is added to the user's learning list and its modified date is
    /// stored for the player; with false only the existing list entry is updated.
    /// </summary>
    private async Task<Unit> saveLoObject(LearningObject lo, bool shouldshow = true)
    {
      var primeApi = Splat.Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();
      var baseAPIURL = Paths.getBLServerHostName();
      var userId = Authorize.Instance.getUserID();

      await DataStore.Instance.SaveSubLOObject(lo);
      if (shouldshow)
      {
        var costomDict = new Dictionary<string, string>();
        costomDict["DateUpdated"] = lo.EffectiveModifiedDate;
        await DataStore.Instance.SaveLODataForPlayer(lo.Id, costomDict);
        return await DataStore.Instance.SaveMyLearningObject(lo);
      }
      else {
        await DataStore.Instance.UpdateMyLearningObject(lo);
       return   await Task.Run(() => Unit.Default);
      }
    }

    private long getTotalLOSize(IList<OfflineModule> modules)
    {
      long size = 0;
      foreach (OfflineModule module in modules)
      {
        if (module.ContentUrl != null)
        {
          size = size + module.ContentSize;
        }
      }
      return size;
    }

    /// <summary>
    /// Refreshes the cached copy of an item without adding it to the learning list, then flushes.
    /// </summary>
    public async Task updateLOCache(LearningObject lo)
    {
      try
      {
        await saveLoObject(lo, false);
        await DataStore.Instance.flush();
      }
      catch (Exception e)
      {
        throw e;
      }
    }
  }
}
