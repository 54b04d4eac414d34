/*
 * Sends one learning-object download to the matching worker and forwards its progress to the
 * observer supplied by CrossPlatformDownloader. Courses without supplementary items and job aids
 * go to CourseDownloader as a single unit. Everything else goes to LPCertDownloader, which
 * downloads each dependent course. Each branch stores its stream in LODownloadProgress, subscribes
 * once and passes values, errors and completion through unchanged.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Plugin.DownloadManager.Abstractions;
using CaptivatePrime.Utils;
using CaptivatePrime.Model;

namespace CaptivatePrime
{
  public sealed class LearningObjectDownloader
  {

    /// <summary>
    /// Static, so each new download replaces the stream of the previous one.
    /// </summary>
    public static IObservable<int> LODownloadProgress
    {
      get;
      set;
    }

    public IDisposable DownloadLearningObject(string loid, LearningObjectType lotype, bool hasSupplemataryLos, IObserver<int> downloadobserver)
    {
      IDisposable subscription;

      // For example, a course with hasSupplemataryLos true takes the else branch, and
      // LPCertDownloader is told that it is a course.
      if ((lotype.Equals(LearningObjectType.course) && !hasSupplemataryLos) || lotype.Equals(LearningObjectType.jobAid))
      {
        LODownloadProgress = Observable.Create<Int32>(observer =>
      {
        return new CourseDownloader().DownloadCourse(loid, observer, true);
      }).DistinctUntilChanged();


        subscription = LODownloadProgress.Subscribe(x =>
         {
           downloadobserver.OnNext(x);
         }, exception =>
          {
            downloadobserver.OnError(exception);
          }, () =>
          {
            downloadobserver.OnCompleted();
          });
      }
      else
      {
        LODownloadProgress = Observable.Create<Int32>(observer =>
          {
            // The last argument is true only for courses; it makes LPCertDownloader fetch modules
            // rather than sub-items and skip saving the item itself.
            return new LPCertDownloader().DownloadLPCert(loid, observer, lotype.Equals(LearningObjectType.course));
          }).DistinctUntilChanged();
        subscription = LODownloadProgress.Subscribe(x =>
         {
           downloadobserver.OnNext(x);
         }, exception =>
          {
            downloadobserver.OnError(exception);
          }, () =>
          {
            downloadobserver.OnCompleted();
          });
      }
      // Disposing the returned value ends the subscription made above; the download goes on.
      return subscription;
    }
  }
}
