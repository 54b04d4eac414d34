/*
 * Stand-in for the Plugin.DownloadManager package, with the members that the app calls: the app
 * listens to the manager's queue and tells it where a downloaded file goes; it starts no download
 * through it.
 */
using System;
using System.Collections.Specialized;

namespace Plugin.DownloadManager.Abstractions
{
    public interface IDownloadFile
    {
        string Url { get; }
    }

    public interface IDownloadManager
    {
        /// <summary>Raised when a download joins or leaves the queue.</summary>
        event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>Gives the full path to write a download to.</summary>
        Func<IDownloadFile, string> PathNameForDownloadedFile { get; set; }
    }
}

namespace Plugin.DownloadManager
{
    using Plugin.DownloadManager.Abstractions;

    public static class CrossDownloadManager
    {
        static readonly Lazy<IDownloadManager> implementation = new Lazy<IDownloadManager>(() => new DownloadManagerImplementation());

        public static IDownloadManager Current => implementation.Value;
    }

    public class DownloadManagerImplementation : IDownloadManager
    {
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public Func<IDownloadFile, string> PathNameForDownloadedFile { get; set; }
    }
}
