/*
 * Starts a download through the Android DownloadManager and reports it as an observable percentage
 * stream, unzipping archives once they arrive. Download turns rootpath into a path relative to the
 * app's external files directory, picks a file name and an unzip target, and builds the request.
 * Each subscription to the returned observable runs UpdateDownloadProgress on a Task.Run thread.
 * That method enqueues the request, polls its status row, pushes percentages, and on success
 * either completes or extracts the zip before completing. Extraction tries Helper's unzip first
 * and falls back to SharpZipLib, which uses IsInsideDirectory to keep entries under the target
 * directory.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Database;
using Android.Net;
using CaptivatePrime.Utils;
using Splat;
using Uri = Android.Net;
using System.Reactive.Disposables;
using System.Reactive.Linq;

[assembly: Xamarin.Forms.Dependency(typeof(CaptivatePrime.Droid.AndroidDownloadManager))]

namespace CaptivatePrime.Droid
{
    public class AndroidDownloadManager : IPlatformDownloadManager
    {

        /// <summary>
        /// Queues a hidden download and emits percent progress. DistinctUntilChanged drops repeated
        /// values from polling.
        /// </summary>
        public IObservable<int> Download(string uri, string rootpath, string filename, bool isZipFile, string identifier)
        {
            // The system download service is taken from the application context, so it does not
            // depend on an activity being alive.
            DownloadManager _downloadManager = (DownloadManager)Android.App.Application.Context.GetSystemService(Context.DownloadService);
            // Escapes spaces only; other characters are passed to Uri.Parse as given.
            Uri.Uri Uri = Android.Net.Uri.Parse(uri.Replace(" ", "%20"));
            var appendLocation = rootpath;

            string sdCardRoot = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
            var platformService = Xamarin.Forms.DependencyService.Get<Services.IPlatformServices>();
            // appRoot is the base that SetDestinationInExternalFilesDir resolves against, which is
            // why it is stripped from rootpath below.
            string appRoot = Xamarin.Forms.Forms.Context.GetExternalFilesDir(null).ToString();
            var unzipfilelocation = rootpath;

            // The destination must be relative to the external files directory, so the app root
            // plus its separator is removed. Example: "<root>/a/b" becomes "a/b".
            if (appendLocation.Contains(appRoot))
            {
                appendLocation = appendLocation.Substring(appRoot.Length+1);
            }

            // A zip without a name gets a unique temporary file name, because Request needs one.
            if (isZipFile && string.IsNullOrEmpty(filename))
            {
                // Only the name is kept; Path.GetTempFileName also creates an empty file under the
                // temp directory.
                filename = Path.GetFileName(Path.GetTempFileName());
            }
            // The player archive is always unpacked into the offline players directory instead of
            // rootpath.
            if (filename.Equals("player.zip"))
            {
                unzipfilelocation = Paths.getOfflinePlayersDirectory();
            }
            DownloadManager.Request request = new DownloadManager.Request(Uri);

            // Either Wi-Fi or mobile data may carry the download, but not while roaming.
            request.SetAllowedNetworkTypes(DownloadNetwork.Wifi | DownloadNetwork.Mobile);
            request.SetAllowedOverRoaming(false);
            // With rootpath "<root>/a/b" and filename "x.zip", the file lands at
            // "<root>/a/b/x.zip", the same path later built with Path.Combine(rootpath, filename)
            // and opened for unzipping.
            request.SetDestinationInExternalFilesDir(Android.App.Application.Context, appendLocation, filename);
            // With no Downloads entry and no notification, the observable returned below is how
            // progress is reported.
            request.SetVisibleInDownloadsUi(false);
            request.SetNotificationVisibility(DownloadVisibility.Hidden);

            // Nothing is enqueued until someone subscribes, and each subscription runs its own
            // Task.Run and so enqueues its own download. Completion and errors come from
            // UpdateDownloadProgress calling the observer directly.
            return Observable.Create<int>(observer =>
                Task.Run(() => UpdateDownloadProgress(_downloadManager, request, observer, isZipFile, Path.Combine(rootpath, filename), unzipfilelocation))).DistinctUntilChanged();
        }

        /// <summary>
        /// Polls the download every 400 ms until it succeeds, fails, or throws, pushing progress
        /// and completion to the observer on the calling thread.
        /// </summary>
        public IDisposable UpdateDownloadProgress(DownloadManager _downloadManager, DownloadManager.Request request, IObserver<int> observer, bool isZipFile, string filelocation, string unziplocation)
        {
            bool flag = true;
            // Enqueue hands the request to the system and returns the id that every query in the
            // loop filters on.
            long downloadId = _downloadManager.Enqueue(request);
            var platformService = Xamarin.Forms.DependencyService.Get<Services.IPlatformServices>();
            ICursor cursor = null;

            try
            {

                // flag is cleared on success, on failure and after extraction ends; each pass
                // queries a fresh cursor, reports, then closes it and sleeps.
                while (flag)
                {
                    int per;
                    DownloadManager.Query query = new DownloadManager.Query();
                    query.SetFilterById(downloadId);
                    cursor = _downloadManager.InvokeQuery(query);

                    if (cursor.MoveToFirst())
                    {
                        // A failed status closes the cursor and returns at once, so no progress
                        // value is sent for that pass, and the exception carries no message.
                        if (((DownloadStatus)cursor.GetInt(cursor.GetColumnIndex(DownloadManager.ColumnStatus))).Equals(DownloadStatus.Failed))
                        {
                            cursor.Close();
                            observer.OnError(new Exception());
                            flag = false;
                            return Disposable.Empty;
                        }
                    }
                    int bytes_downloaded = cursor.GetInt(cursor.GetColumnIndex(DownloadManager.ColumnBytesDownloadedSoFar));
                    int bytes_total = cursor.GetInt(cursor.GetColumnIndex(DownloadManager.ColumnTotalSizeBytes));
                    // Widened to long so that bytes × 100 does not overflow int. A total of zero
                    // throws DivideByZeroException, which ends in OnError.
                    per = (int)((((long)bytes_downloaded) * 100L / (long)bytes_total));
                    // Example: 512000 of 2048000 bytes gives 51200000 / 2048000 = 25; repeated 25s
                    // from later polls are dropped by DistinctUntilChanged in Download.
                    observer.OnNext(per);

                    // Progress is sent before this status check, so a successful download reports
                    // its final percentage before completing or unzipping.
                    if (cursor.GetInt(cursor.GetColumnIndex(DownloadManager.ColumnStatus)) == (int)DownloadStatus.Successful)
                    {
                        var dataUriString = cursor.GetString(cursor.GetColumnIndex(DownloadManager.ColumnLocalUri));
                        if (isZipFile)
                        {
                            // filelocation is the rootpath-based absolute path, not dataUriString,
                            // so it must match where SetDestinationInExternalFilesDir put the
                            // file.
                            using (Stream input = File.Open(filelocation, FileMode.Open))
                            {

                                // A zero-length archive is reported as an error without attempting
                                // either unzip path.
                                if (input.Length != 0)
                                {
                                    try
                                    {
                                        // The observer completes before the downloaded archive is
                                        // deleted, so subscribers can see completion while the zip
                                        // still exists.
                                        Helper.Instance.UnzipFromStream(unziplocation, input);
                                        flag = false;
                                        observer.OnCompleted();
                                        File.Delete(filelocation);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Retry saving zip file with SharpZipLib
                                        FileStream zipFile = null;
                                        ICSharpCode.SharpZipLib.Zip.ZipInputStream zipInput = null;
                                        FileStream outputFile = null;
                                        try
                                        {
                                            ICSharpCode.SharpZipLib.Zip.ZipEntry zipEntry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(Path.GetFileNameWithoutExtension(filelocation));

                                            // The fallback reopens the archive and reads its
                                            // entries in sequence with ZipInputStream, writing
                                            // each file beneath unziplocation.
                                            zipFile = new FileStream(filelocation, FileMode.Open, FileAccess.Read);
                                            zipInput = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(zipFile);

                                            zipEntry = zipInput.GetNextEntry();
                                            // Extraction stops at the end of the archive or at the
                                            // first entry that cannot be decompressed; entries
                                            // after that one are not written.
                                            while (zipEntry != null && zipEntry.CanDecompress)
                                            {
                                                // Entry names are joined with "/", e.g.
                                                // unziplocation "/x/out" and entry "img/a.png" give
                                                // "/x/out/img/a.png".
                                                string targetFile = unziplocation + "/" + zipEntry.Name;

                                                // Entries that resolve outside the target directory,
                                                // such as "../x", are skipped.
                                                if (!IsInsideDirectory(unziplocation, targetFile))
                                                {
                                                    zipEntry = zipInput.GetNextEntry();
                                                    continue;
                                                }

                                                string parentDirectory = Path.GetDirectoryName(targetFile);

                                                // Creating the parent here also covers directory
                                                // entries: for "img/" the target is "/x/out/img/",
                                                // whose directory name is "/x/out/img".
                                                if (!Directory.Exists(parentDirectory))
                                                {
                                                    Directory.CreateDirectory(parentDirectory);
                                                }

                                                if (zipEntry.IsFile)
                                                {
                                                    // FileMode.Create overwrites a file left by an
                                                    // earlier extraction.
                                                    outputFile = new FileStream(targetFile, FileMode.Create, FileAccess.Write);

                                                    int size;
                                                    byte[] data = new byte[4096];

                                                    // Reads until the entry's stream returns 0; writing
                                                    // zero bytes on the last pass is harmless.
                                                    do
                                                    {
                                                        size = zipInput.Read(data, 0, data.Length);
                                                        outputFile.Write(data, 0, size);
                                                    } while (size > 0);

                                                    outputFile.Close();
                                                }

                                                zipEntry = zipInput.GetNextEntry();
                                            }

                                            zipInput.Close();
                                            zipFile.Close();

                                            flag = false;
                                            observer.OnCompleted();
                                            File.Delete(filelocation);

                                        }
                                        catch (Exception ex1)
                                        {
                                            // Any failure in the fallback closes whichever streams
                                            // were opened and reports that exception, ending the
                                            // loop.
                                            outputFile?.Close();
                                            zipInput?.Close();
                                            zipFile?.Close();
                                            flag = false;
                                            observer.OnError(ex1);
                                        }
                                    }
                                }
                                else
                                {
                                    flag = false;
                                    observer.OnError(new Exception());
                                }


                            }
                        }
                        else
                        {

                            // A non-zip download completes as soon as the system reports success;
                            // the file stays where the request put it.
                            flag = false;
                            observer.OnCompleted();
                        }
                    }
                    cursor.Close();
                    // The sleep also runs after the pass that cleared flag, so the method returns
                    // about 400 ms after completion or an unzip error.
                    System.Threading.Thread.Sleep(400);
                }
            }
            catch (Exception e)
            {
                // Any exception from the query, the byte columns or the file work ends polling and
                // goes to OnError; the cursor is closed if one was opened.
                cursor?.Close();
                observer.OnError(e);
            }
            return Disposable.Empty;
        }

        /// <summary>
        /// Appends a trailing separator so that "/a/bc" is not counted as inside "/a/b".
        /// </summary>
        private static bool IsInsideDirectory(string baseDirectory, string path)
        {
            string basePath = Path.GetFullPath(baseDirectory);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            // Ordinal comparison makes the check case-sensitive. Example: base "/data/out" becomes
            // "/data/out/"; the path "/data/out/../x" resolves to "/data/x" and is rejected.
            return fullPath.StartsWith(basePath, StringComparison.Ordinal);
        }
    }
}
