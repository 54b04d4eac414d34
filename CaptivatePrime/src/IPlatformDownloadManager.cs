/*
 * Declares a platform download whose progress arrives as an observable stream of integers.
 */
using System;

namespace CaptivatePrime
{
    public interface IPlatformDownloadManager
    {
        IObservable<int> Download(string uri, string rootpath, string filename, bool isZipFile,string identifier);
    }
}
