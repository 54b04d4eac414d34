/*
 * Implements the shared platform-services contract for Android, and the assembly attribute
 * registers it with the Xamarin.Forms dependency service so shared code resolves it through
 * DependencyService. Construction starts a connectivity broadcast receiver; each broadcast
 * re-reads the network state into IsConnected, and a connected result enqueues a unique
 * WorkManager sync job. The other members cover file work under the app folder in app-specific
 * external storage, WebClient downloads, replay of queued record posts, runtime permissions,
 * shared-preference settings, analytics calls, window flags, and intents that open links, files,
 * video, settings and the store. Several members read the shared _context field; some fill it from
 * MainActivity.Instance first, while others, such as checkPermissions and the status-bar methods,
 * use it as it stands.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.Runtime;
using Android.Text;
using Android.Text.Method;
using Android.Text.Style;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Preferences;
using Xamarin.Forms;
using CaptivatePrime.Services;
using System.ComponentModel;
using Java.Lang;
using Android.App;
using System.Net;
using CaptivatePrime.Utils;
using CaptivatePrime.Droid;
using System.Security.Cryptography;
using AndroidX.Core.App;
using System.Collections.Generic;
using AndroidX.Work;
using CaptivatePrime.Model;
using System.Text;
using System.Net.Http;
using System.Reactive;
using System.Text.RegularExpressions;
using AndroidX.Core.Content;
using System.Linq;
using CaptivatePrime.Resources;
using Com.Adobe.Mobile;
using Config = Com.Adobe.Mobile.Config;

[assembly: Dependency(typeof(AndroidPlatfromServices))]
namespace CaptivatePrime.Droid
{

    /// <summary>
    /// Keeps per-instance state: the connectivity receiver, the activity used for dialogs and
    /// permission checks, saved window visibility, the analytics flag and the last tracked
    /// analytics state.
    /// </summary>
    public class AndroidPlatfromServices : IPlatformServices
    {
        /// <summary>
        /// Set once by Start. A non-null value means monitoring is active, and a second Start call
        /// then throws.
        /// </summary>
        private NetworkStatusBroadcastReceiver _broadcastReceiver;
        private Android.App.Job.JobInfo _syncJob;
        private Android.App.Job.JobInfo _pingJob;
        /// <summary>
        /// Activity for permission checks, dialogs, window flags and package queries.
        /// GetAppPermissions, CheckLocationPermission, OpenAppSettings, GetAppVersion and
        /// CheckForAnalyticsPermission fill it from MainActivity.Instance when it is null; the
        /// other readers need one of those calls to have run first.
        /// </summary>
        private Activity _context;
        /// <summary>
        /// Decor-view visibility captured by HideStatusBar before it applies immersive flags.
        /// </summary>
        private StatusBarVisibility _systemUiVisibility;
        /// <summary>
        /// In-memory analytics consent. It starts false for each new instance and changes only
        /// through setAnalyticsPermsission and removeAnalyticsKey; the stored preference is not
        /// read back here.
        /// </summary>
        private bool _hasAnalyticsPermission;
        /// <summary>
        /// The last state name and data passed to trackState1, excluding the foreground and
        /// background lifecycle states, so that trackPreviousValidState can send them again. An
        /// empty name means nothing has been stored yet.
        /// </summary>
        private Dictionary<string, Java.Lang.Object> _prevTrackedData;
        private string _prevTrackedState = "";
        public event EventHandler NetworkStatusChanged;

        /// <summary>
        /// The network watch starts with the service; back online, the offline sync job runs.
        /// </summary>
        public AndroidPlatfromServices()
        {
            // A new instance has no receiver, so Start registers one here and does not throw.
            // Start must run before the handler below is attached, because the handler depends on
            // the receiver it creates.
            Start();
            // Each raise that finds IsConnected true calls ScheduleJob. ScheduleJob uses a unique
            // name with ExistingWorkPolicy.Keep, so repeated raises while a sync is already queued
            // or running do not add a second one.
            NetworkStatusChanged += (sender, e) =>
            {
                // OnNetworkStatusChanged has just refreshed IsConnected through
                // CheckNetworkConnection, so this reads the value from that same broadcast.
                if (IsConnected)
                {
                    ScheduleJob();
                }
            };
        }

        /// <summary>
        /// Start monitoring to network connectivity status.
        /// </summary>
        public void Start()
        {
            if (_broadcastReceiver != null)
            {
                throw new InvalidOperationException("Network status monitoring already active.");
            }

            _broadcastReceiver = new NetworkStatusBroadcastReceiver();
            _broadcastReceiver.ConnectionStatusChanged += OnNetworkStatusChanged;

            // Registers with the application context, so the receiver is not tied to the lifetime
            // of any one Activity.
            Android.App.Application.Context.RegisterReceiver(_broadcastReceiver, new IntentFilter(ConnectivityManager.ConnectivityAction));
        }

        /// <summary>
        /// Cached connectivity. It is written by every CheckNetworkConnection call, including calls
        /// from other code, and between checks it can be out of date.
        /// </summary>
        public bool IsConnected { get; set; }

        /// <summary>
        /// Fires NetworkStatusChanged event.
        /// </summary>
        private void OnNetworkStatusChanged(object sender, EventArgs e)
        {
            // Read the cached value before CheckNetworkConnection overwrites it. The event fires
            // when the state flips, and on every broadcast that ends connected: the check comes
            // five seconds after the broadcast, off the main thread, so a shorter loss or another
            // caller's check may hide the flip.
            var wasConnected = IsConnected;

            var isConnected = CheckNetworkConnection();

            // Of the four combinations of old and new state, only a false-to-false result stays
            // silent. A transition from true to false still raises the event, but the
            // constructor's handler ignores it because IsConnected is now false.
            if ((wasConnected != isConnected || isConnected) && NetworkStatusChanged != null)
            {
                NetworkStatusChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// File.Exists returns false for directories and for null or malformed paths instead of
        /// throwing.
        /// </summary>
        public bool fileExists(string path)
        {
            return (System.IO.File.Exists(path));
        }

        public bool CheckNetworkConnection()
        {
            // ActiveNetworkInfo is null when the device has no default network, and that case
            // counts as offline.
            var activeNetworkInfo = ((ConnectivityManager)Android.App.Application.Context.GetSystemService(Android.App.Application.ConnectivityService)).ActiveNetworkInfo;
            // IsConnectedOrConnecting also counts a network that is still connecting, so a true
            // result can arrive before traffic can actually flow.
            if (activeNetworkInfo != null && activeNetworkInfo.IsConnectedOrConnecting)
                this.IsConnected = true;
            else
                this.IsConnected = false;

            // The method updates the cached property as a side effect and returns the same value.
            return this.IsConnected;
        }

        /// <summary>
        /// Starts an asynchronous download and returns at once. For a non-zip download, location is
        /// the target file path. For a zip, the archive first goes to a temporary file and is then
        /// extracted into the location folder. Results arrive only through the event handlers
        /// attached here.
        /// </summary>
        public void CreateDownloadTask(string urlToDownload, string location, bool isZipFile, AsyncCompletedEventHandler CompleteHandler, AsyncProgressHandler ProgressChanged)
        {
            string downloc = location;

            if (isZipFile)
            {
                // Path.GetTempFileName creates an empty file and returns its absolute path.
                // Path.Combine returns an absolute second argument unchanged, so downloc becomes
                // that temp file path.
                downloc = Path.Combine(Path.GetTempPath(), Path.GetTempFileName());
            }
            // A new WebClient is created for each call. In the zip branch, the completion delegate
            // below disposes it after the caller's handler has run.
            WebClient Client = new WebClient();

            // The progress delegate is kept in a variable so that the zip completion handler can
            // unsubscribe this exact instance.
            System.Net.DownloadProgressChangedEventHandler downprogress = null;
            if (ProgressChanged != null)
            {
                // Turns the WebClient progress into the app's own progress type.
                downprogress = delegate (object sender, System.Net.DownloadProgressChangedEventArgs e) {
                    DownloadBytesProgress d = new DownloadBytesProgress(e.TotalBytesToReceive, e.BytesReceived, e.ProgressPercentage);
                    ProgressChanged?.Invoke(sender, d);
                };
                Client.DownloadProgressChanged += downprogress;
            }

            if (isZipFile)
            {
                // The delegate starts as null and is assigned next, so the lambda can refer to
                // itself when it unsubscribes.
                AsyncCompletedEventHandler completeDelegate = null;
                try
                {
                    completeDelegate = new AsyncCompletedEventHandler(delegate (object sender, AsyncCompletedEventArgs e) {
                        WebClient wc = (WebClient)sender;
                        // Unsubscribing first means that this client's event references are
                        // removed before the WebClient is disposed.
                        wc.DownloadFileCompleted -= completeDelegate;
                        if (downprogress != null)
                        {
                            wc.DownloadProgressChanged -= downprogress;
                        }
                        // Extraction runs only on success. CompleteHandler is invoked even on
                        // error, so callers must check e.Error themselves. The temporary zip file
                        // is deleted after extraction.
                        if (e.Error == null)
                        {
                            // FileMode.Open throws if the temporary file is gone. Any exception
                            // from opening or unzipping leaves this handler before the delete and
                            // before the caller's handler runs.
                            using (Stream zipStream = System.IO.File.Open(downloc, FileMode.Open))
                            {
                                Helper.Instance.UnzipFromStream(location, zipStream);
                            }
                        }
                        if (System.IO.File.Exists(downloc))
                        {
                            System.IO.File.Delete(downloc);
                        }
                        // The handler is called without a null check, so zip downloads need a
                        // non-null CompleteHandler. The sender passed on is the WebClient itself.
                        CompleteHandler.Invoke(sender, e);
                        wc.Dispose();
                    });

                    Client.DownloadFileCompleted += completeDelegate;
                }
                catch (System.Exception e)
                {
                    throw e;
                }
            }
            else
            {
                try
                {
                    // For non-zip downloads the caller's handler is attached directly. It receives
                    // the raw completion arguments, with no extraction or cleanup step in between.
                    Client.DownloadFileCompleted += CompleteHandler;
                }
                catch (System.Exception e)
                {
                }
            }

            // The download starts only after all subscriptions are in place, so no event is
            // missed. System.Uri throws UriFormatException on a relative or malformed string
            // before anything is downloaded.
            Client.DownloadFileAsync(new System.Uri(urlToDownload), downloc);
        }

        /// <summary>
        /// Directory.CreateDirectory also creates every missing parent directory, so a deep path is
        /// built in one call.
        /// </summary>
        public void CreatePathIfNotExists(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Deletes the directory recursively. All exceptions are absorbed, so a missing path or a
        /// partial failure returns silently and can leave some files behind.
        /// </summary>
        public void DeleteDirectory(string path)
        {
            try
            {
                Directory.Delete(path, true);
            }
            catch (DirectoryNotFoundException e)
            {

            }
            catch (FileNotFoundException e)
            {

            }
            catch (System.Exception e)
            {

            }
        }

        /// <summary>
        /// Sums the lengths of the files at each level and recurses into the subfolders. For
        /// example, a folder with files of 100 and 200 bytes and a subfolder holding one 50-byte
        /// file gives 350. A missing folder gives 0. When a level throws
        /// UnauthorizedAccessException, the total gathered so far for that level is returned and
        /// added to its parent.
        /// </summary>
        public long CalculateFolderSize(string folder)
        {
            long folderSize = 0;
            try
            {
                if (!Directory.Exists(folder))
                    return folderSize;
                try
                {
                    foreach (string file in Directory.GetFiles(folder))
                    {
                        // The existence check skips files that were removed between the listing
                        // and the measurement.
                        if (System.IO.File.Exists(file))
                        {
                            FileInfo finfo = new FileInfo(file);
                            folderSize += finfo.Length;
                        }
                    }

                    foreach (string dir in Directory.GetDirectories(folder))
                        folderSize += CalculateFolderSize(dir);
                }
                catch (NotSupportedException ex)
                { }
            }
            catch (UnauthorizedAccessException ex)
            { }

            return folderSize;
        }

        public string getCPRootFolder()
        {
            // This is the app-specific directory on external storage with a fixed subfolder added.
            // Every call creates the folder if it is missing, so callers that build paths from it
            // also create it as a side effect.
            string cpFolder = Path.Combine(Forms.Context.GetExternalFilesDir(null).ToString(), "CaptivatePrimeMobile");
            if (!Directory.Exists(cpFolder))
            {
                Directory.CreateDirectory(cpFolder);
            }
            return cpFolder;
        }

        /// <summary>
        /// Measures the volume that holds the shared external storage root, in bytes. For example,
        /// 1,000,000 available blocks of 4096 bytes each gives 4,096,000,000.
        /// </summary>
        public long getAvailableDiskSpace()
        {
            var path = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
            var availableSpace = new StatFs(path);

            return (availableSpace.AvailableBlocksLong * availableSpace.BlockSizeLong);
        }

        public string getDeviceIdentifier()
        {
            var serialKey = Android.OS.Build.Serial;
            // The model and the serial are joined by a colon and a space, then percent-escaped.
            // For model "X1" and serial "ABC" the result is "X1%3A%20ABC", because
            // EscapeDataString encodes both the colon and the space.
            var identifier = System.Uri.EscapeDataString(Android.OS.Build.Model + ": " + serialKey);
            return identifier;
        }

        /// <summary>
        /// On this platform the check always reports false.
        /// </summary>
        public bool IsOSVersion_13()
        {
            return false;
        }

        public void handleSignout()
        {
            // Removes every notification this app has posted, both from the shade and from the
            // status bar.
            NotificationManagerCompat.From(Android.App.Application.Context).CancelAll();
        }

        public void handleSignIn()
        {
            // The device's push token goes to the server for the user now signed in.
            Task.Run(() => AndroidAuthorize.Register());
        }

        public string[] GetDirectoryListing(string path, string pattern)
        {
            // Directory.GetFiles returns full paths, not bare names, and throws
            // DirectoryNotFoundException when the path does not exist.
            return Directory.GetFiles(path, pattern);
        }

        public void saveToFile(string filename, Stream content)
        {
            // The parent directory is created first, because File.Create fails when the folder is
            // missing.
            var dir = Directory.GetParent(filename).ToString();
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // File.Create overwrites an existing file. Copying starts at content's current
            // position, and the caller keeps ownership of content and disposes it.
            using (var file = System.IO.File.Create(filename))
            {
                content.CopyTo(file);
            }
        }

        public Stream getFromAssetFolder(string path)
        {
            // A missing asset gives null: the callers then go without it.
            try
            {
                // The caller owns the returned asset stream and must dispose it.
                return Android.App.Application.Context.Assets.Open(path);
            }
            catch (IOException)
            {
                return null;
            }
        }

        public string getPathFromAssetFolder(string path)
        {
            return "/android_asset/" + path;
        }

        public async Task<string> fetchUrl(string url)
        {
            // A failed request surfaces to the awaiting caller as a WebException, and the client
            // is disposed in either case.
            using (WebClient wc = new WebClient())
            {
                return await wc.DownloadStringTaskAsync(url);
            }
        }

        public async Task<Unit> downloadUrl(string url, string filePath)
        {
            using (WebClient wc = new WebClient())
            {
                await wc.DownloadFileTaskAsync(url, filePath);
            }

            // Unit.Default stands in for a result that carries no value. Callers learn of failure
            // only through the exception propagated from the download.
            return Unit.Default;
        }

        /// <summary>
        /// Waits for the given delay and then replays every queued record post. Each queued tuple
        /// holds the URL, the path of the body file, the content type and the HTTP method. The
        /// method always returns 0, whatever happens during the replay.
        /// </summary>
        public async Task<int> DelayActionAsync(int delay)
        {
            await Task.Delay(delay);
            try
            {
                var postDataList = await DataStore.Instance.GetLRSPostAsync();

                if (postDataList == null)
                    return 0;

                foreach (var postData in postDataList)
                {
                    var byteArr = new byte[0];
                    var lrsUrl = postData.Item1;

                    if (lrsUrl.Contains("offlineNoteID:"))
                    {
                        lrsUrl = Regex.Replace(lrsUrl, @"/offlineNoteID.*", "");
                    }
                    var request = (HttpWebRequest)WebRequest.Create(lrsUrl);
                    request.Method = postData.Item4;
                    request.ContentType = postData.Item3;
                    string dataFilePath = postData.Item2;

                    bool dataFilePresent = System.IO.File.Exists(dataFilePath);
                    // An entry is sent only when its body file exists, or when it is a DELETE,
                    // which may go without a body. Any other entry without a file is skipped, but
                    // it still leaves the queue when the queue is cleared at the end.
                    if (dataFilePresent || request.Method.Equals("DELETE"))
                    {
                        if (dataFilePresent)
                        {
                            byteArr = System.IO.File.ReadAllBytes(dataFilePath);
                        }
                        // The authorization header is fetched again for each entry, so a token
                        // refreshed partway through the pass is used for the entries that follow.
                        var authString = Authorize.Instance.getAuthForHeader();
                        request.Headers.Add("Authorization", authString);

                        // GET requests cannot carry a body. Every other method writes one, and a
                        // DELETE without a file sends a zero-length body with ContentLength set to
                        // 0.
                        if (!request.Method.Equals("GET"))
                        {
                            request.ContentLength = byteArr.Length;                            
                            using (Stream stream = request.GetRequestStream())
                            {
                                stream.Write(byteArr, 0, byteArr.Length);
                                stream.Flush();
                                stream.Close();
                            }
                        }

                        try
                        {
                            // GetResponse is synchronous, so the thread running this method blocks
                            // for each round trip.
                            using (var response = (HttpWebResponse)request.GetResponse())
                            {
                                string responseString = "";

                                // Use the charset the server declares, or UTF-8 when it declares
                                // none; an unknown charset still throws.
                                Encoding enc = string.IsNullOrEmpty(response.CharacterSet) ? Encoding.UTF8 : Encoding.GetEncoding(response.CharacterSet);

                                using (Stream responseStream = response.GetResponseStream())
                                using (var readStream = new StreamReader(responseStream, enc))
                                {
                                    responseString = readStream.ReadToEnd();
                                }

                                // The server's reply is cached under the URL. An empty reply
                                // caches the sent body instead, decoded as UTF-8. For example, a
                                // PUT answered with an empty 204 caches the record that was just
                                // sent.
                                if (responseString.Length > 0)
                                {

                                    await DataStore.Instance.SaveAsCache(lrsUrl, responseString);
                                }
                                else
                                {
                                    await DataStore.Instance.SaveAsCache(lrsUrl, Encoding.UTF8.GetString(byteArr));
                                }
                            }
                        }
                        catch (WebException e) when (e.Response != null)
                        {
                            // The server answered and refused the record, which it would refuse
                            // again: it is dropped. Without an answer the failure reaches the outer
                            // catch, and the file and the queue are kept.
                        }

                        // The data file is deleted once the server has answered.
                        if (dataFilePresent)
                        {
                            System.IO.File.Delete(dataFilePath);
                        }
                    }

                }

                // The whole queue is cleared after one pass, including entries that were skipped
                // or refused. An exception partway through skips this clear.
                DataStore.Instance.ClearLRSPost();
            }
            catch (System.Exception e)
            { }

            return 0;
        }

        public async Task<int> updateOfflineStatus(int delay)
        {
            await Task.Delay(delay);

            // Waits for the delay and then passes on the DataStore result unchanged.
            return await Utils.DataStore.Instance.updateOfflineStatus();
        }

        public void GetAppPermissions()
        {
            if (_context == null)
                _context = MainActivity.Instance;
            // Below API 23 permissions are granted at install time, so nothing is requested.
            if ((int)Android.OS.Build.VERSION.SdkInt >= (int)BuildVersionCodes.M)
            {
                var permissions = new string[] {
                    Android.Manifest.Permission.WriteExternalStorage,
                    Android.Manifest.Permission.Camera,
                    Android.Manifest.Permission.RecordAudio
                };
                // All three permissions are requested together as soon as any one of them is
                // missing. The user's answer arrives later in the activity's permission-result
                // callback, not here.
                if (_context.CheckSelfPermission(permissions[0]) == Permission.Granted && _context.CheckSelfPermission(permissions[1]) == Permission.Granted && _context.CheckSelfPermission(permissions[2]) == Permission.Granted)
                {
                    return;
                }
                else
                {
                    ActivityCompat.RequestPermissions(_context, permissions, 0);
                }
            }
        }

        public bool CheckCameraPermission()
        {
            // Checks only and never prompts. Below API 23 the result is always true.
            return checkPermissions(Android.Manifest.Permission.Camera, 1);
        }

        public bool CheckStoragePermission()
        {
            return checkPermissions(Android.Manifest.Permission.WriteExternalStorage, 1);
        }

        public bool CheckLocationPermission()
        {
            // Below API 23 location is treated as granted. From API 23 on, the first check needs
            // both fine and coarse location before it returns true.
            if ((int)Android.OS.Build.VERSION.SdkInt >= (int)BuildVersionCodes.M)
            {
                var permissionsLocation = new string[] {
                    Android.Manifest.Permission.AccessFineLocation,
                    Android.Manifest.Permission.AccessCoarseLocation
                };
                if (_context == null)
                    _context = MainActivity.Instance;
                if (_context.CheckSelfPermission(permissionsLocation[0]) == Permission.Granted && _context.CheckSelfPermission(permissionsLocation[1]) == Permission.Granted)
                {
                    return true;
                }
                else
                {
                    // RequestPermissions does not wait for the user, and the calling thread is not
                    // blocked, so the dialog can be answered. Only fine location is checked again
                    // at once; a grant counts from the next check.
                    ActivityCompat.RequestPermissions(_context, permissionsLocation, 2);
                    return checkPermissions(Android.Manifest.Permission.AccessFineLocation, 2);
                }
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Checks a permission without requesting it. It reads _context directly and does not fill
        /// it, so a method that sets _context must have run first.
        /// </summary>
        public bool checkPermissions(string permission, int code)
        {
            if ((int)Android.OS.Build.VERSION.SdkInt >= (int)BuildVersionCodes.M)
            {

                if (_context.CheckSelfPermission(permission) == Permission.Granted)
                {
                    return true;
                }
                else
                {

                    return false;
                }
            }
            else
            {
                return true;
            }
        }

        public void removeCourseFolder(string courseid) 
        {
            // Removes Modules/<courseid> under the root folder together with everything inside it.
            // A missing folder is a no-op.
            var loPath = Path.Combine(getCPRootFolder(), "Modules", courseid);
            if (Directory.Exists(loPath))
            {
                Directory.Delete(loPath, true);
            }
        }
        /// <summary>
        /// For each module, looks at Modules/&lt;LO id&gt;/&lt;LoResourceId&gt;/&lt;ResourceId&gt;.
        /// When that folder holds exactly two files, the one matching "*-1.*" is deleted. For
        /// example, a folder with "a.zip" and "a-1.zip" keeps only "a.zip". If neither file matches
        /// the pattern, indexing the empty listing throws, the exception is absorbed, and the
        /// folder stays as it is.
        /// </summary>
        public void removeDuplicateResources(LearningObject downloadLO, List<OfflineModule> listOfModules)
        {
            foreach (var module in listOfModules)
            {
                var resourcePath = Path.Combine(getCPRootFolder(), "Modules", downloadLO.Id, module.LoResourceId, module.ResourceId);
                if (Directory.Exists(resourcePath))
                {
                    try
                    {
                        // GetFiles counts files only, so subfolders do not affect the check for
                        // exactly two entries.
                        if (GetDirectoryListing(resourcePath, "*").Count() == 2)
                        {
                            var fileList = GetDirectoryListing(resourcePath, "*-1.*");
                            // GetFiles already returned a full path, and Path.Combine returns an
                            // absolute second argument unchanged.
                            var fileToDelete = Path.Combine(resourcePath, fileList[0]);
                            if (System.IO.File.Exists(fileToDelete))
                            {
                                System.IO.File.Delete(fileToDelete);
                            }
                        }
                    }
                    catch (System.Exception e)
                    {
                    }
                }
            }
        }

        public void removeCookies()
        {
            Android.Webkit.CookieManager.Instance.RemoveAllCookie();
            // Flush writes the cleared cookie store to disk, so the removed cookies do not return
            // after the process restarts.
            Android.Webkit.CookieManager.Instance.Flush();
        }

        /// <summary>
        /// Moves the legacy folder from the shared external storage root into the app-specific
        /// external directory, then rewrites the stored file paths for each downloaded item.
        /// Directory.Move throws if the destination already exists. The catch then leaves the
        /// folders and all the metadata unchanged, and any item not reached before an exception
        /// keeps its old paths.
        /// </summary>
        public async Task MoveToAppStorage()
        {
            var oldCPDirectory = Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "CaptivatePrimeMobile");
            if (Directory.Exists(oldCPDirectory))
            {
                try
                {
                    var CPDirectory = Path.Combine(Forms.Context.GetExternalFilesDir(null).ToString(), "CaptivatePrimeMobile");

                    Directory.Move(oldCPDirectory, CPDirectory);

                    var listOfDownloads = await DataStore.Instance.getListOfDownloadedLO();

                    foreach (string loid in listOfDownloads)
                    {
                        await replaceFilePathsInLOData(loid);
                    }

                    // Rewrites every metadata value that contains the old root. For example,
                    // "<old>/Modules/7/index.html" becomes "<new>/Modules/7/index.html". Changes
                    // are gathered first and applied after the loop, so the dictionary is never
                    // written while its keys are being enumerated.
                    async Task replaceFilePathsInLOData(string loid)
                    {
                        Dictionary<string, string> loData = await DataStore.Instance.GetCourseMetaData(loid);

                        var allKeys = loData.Keys;
                        Dictionary<string, string> replaceKeyValues = new Dictionary<string, string>();
                        foreach (string key in allKeys)
                        {
                            if (loData[key].Contains(oldCPDirectory))
                            {
                                replaceKeyValues.Add(key, loData[key].Replace(oldCPDirectory, CPDirectory));
                            }
                        }
                        foreach (string key in replaceKeyValues.Keys)
                        {
                            loData[key] = replaceKeyValues[key];
                        }
                        await DataStore.Instance.SaveLODataForPlayer(loid, loData);
                    }
                }
                catch (System.Exception e)
                {
                }
            }
        }

        public void AddNoMediaFile() 
        {
            // Without storage permission, nothing is created.
            if (CheckStoragePermission())
            {
                try
                {
                    var cpFolder = getCPRootFolder();
                    if (Directory.Exists(cpFolder))
                    {
                        var noMediaFilePath = Path.Combine(cpFolder, ".nomedia");
                        if (!System.IO.File.Exists(noMediaFilePath))
                        {

                            // A .nomedia file keeps the media scanner from indexing course media
                            // into the gallery. The stream returned by File.Create is disposed
                            // right away.
                            System.IO.File.Create(noMediaFilePath).Dispose();
                            // The Hidden attribute is set after the stream is closed, on the file
                            // that now exists.
                            System.IO.File.SetAttributes(noMediaFilePath, FileAttributes.Hidden);
                        }
                    }
                }
                catch (System.Exception e)
                { }
            }
        }

        public void DeleteFile(string path) {
            // A missing file is a no-op; other I/O failures still propagate to the caller.
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
        }

        public void OpenAppSettings()
        {
            if (_context == null)
                _context = MainActivity.Instance;
            // Opens this app's system details page, where the user can change permissions it was
            // denied.
            Intent intent = new Intent(global::Android.Provider.Settings.ActionApplicationDetailsSettings, global::Android.Net.Uri.Parse("package:" + global::Android.App.Application.Context.PackageName));
            // The same SDK test recurs throughout this class: NewTask is added on API 23 and below
            // and on 28 and above, and left off for 24 to 27. For example, API 26 gets no flag,
            // while API 30 does.
            if ((int)Android.OS.Build.VERSION.SdkInt <= 23 || (int)Android.OS.Build.VERSION.SdkInt > 27)
            {
                intent.SetFlags(ActivityFlags.NewTask);
            }
            _context.StartActivity(intent);
        }
        public string getResourceUrl(string filename, string id) 
        {
            // Returns a plain local file path rather than a URL with a scheme, or an empty string
            // when the file does not exist.
            var fileUrl = Path.Combine(getCPRootFolder(), "Modules", id, filename);

            if (!System.IO.File.Exists(fileUrl))
            {
                return string.Empty;
            }
            return fileUrl;
        }
        public bool OpenUrl(string uri)
        {
            if (uri == null)
            {
                return false;
            }

            global::Android.Net.Uri newUri = global::Android.Net.Uri.Parse(uri);
            if (newUri == null)
            {
                return false;
            }

            if (newUri.Scheme == null)
            {
                // add https scheme
                newUri = global::Android.Net.Uri.Parse("https://" + uri);
                if (newUri == null)
                {
                    return false;
                }
            }
            try
            {
                Intent intent = new Intent(Intent.ActionView);
                intent.SetData(newUri);
                if ((int)Android.OS.Build.VERSION.SdkInt <= 23 || (int)Android.OS.Build.VERSION.SdkInt > 27)
                {
                    intent.SetFlags(ActivityFlags.ClearWhenTaskReset | ActivityFlags.NewTask);
                }
                else
                {
                    intent.SetFlags(ActivityFlags.ClearWhenTaskReset);
                }
                // The activity is started from the application context, not an Activity, which is
                // why the NewTask flag above is needed on newer API levels.
                global::Android.App.Application.Context.StartActivity(intent);
            }
            catch (System.Exception e)
            {
                if (e != null)
                    return false;
            }

            return true;
        }

        public bool checkAnalyticsPermission()
        {
            // Reports only the in-memory flag and does not read the stored preference.
            return _hasAnalyticsPermission;
        }
        public void setAnalyticsPermsission(bool val)
        {
            _hasAnalyticsPermission = val;
            // The preference is stored as "1" or "0" and written with a synchronous Commit.
            PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context).Edit().PutString("hasAnalyticsPermissionNew", val ? "1" : "0").Commit();

            MobilePrivacyStatus newStatus = val ? MobilePrivacyStatus.MobilePrivacyStatusOptIn : MobilePrivacyStatus.MobilePrivacyStatusOptOut;
            // The analytics library's privacy status is written only when it differs from the new
            // value.
            if (Config.PrivacyStatus != newStatus)
            {
                Config.PrivacyStatus = val ? MobilePrivacyStatus.MobilePrivacyStatusOptIn : MobilePrivacyStatus.MobilePrivacyStatusOptOut;
            }
        }
        public void removeAnalyticsKey()
        {
            // Clears the in-memory flag and the stored key. The analytics library's privacy status
            // is left as it is.
            _hasAnalyticsPermission = false;
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(global::Android.App.Application.Context);

            try
            {
                if (prefs.Contains("hasAnalyticsPermissionNew"))
                {
                    prefs.Edit().Remove("hasAnalyticsPermissionNew").Commit();
                }
            }
            catch (System.Exception e)
            {
            }
        }

        public async Task<string> playerLatestPathAsync()
        {
            string playerpath = Paths.getOnlinePlayerDirectory() + "?";

            var handler = new System.Net.Http.HttpClientHandler()
            {
                AllowAutoRedirect = false
            };
            string url = Paths.getOnlinePlayerDirectory();
            try
            {
                using (var client = new HttpClient(handler))
                using (var response = await client.GetAsync((url)))
                {
                    // HttpHeaders.GetValues throws InvalidOperationException when the header is
                    // absent. The catch below turns that into the fallback path.
                    var urls = response?.Headers?.GetValues("Location");

                    if (urls != null && urls.Count() != 0)
                    {
                        playerpath = urls.ElementAt(0);
                        // The redirect target also updates the content server setting through the
                        // helper, before "&" is appended.
                        Helper.Instance.ParseAndSetContentServer(playerpath);
                        playerpath += "&";
                    }
                }
            }
            catch (System.Exception e)
            {
                
            }
            return playerpath;
        }

        public void setContentServerHostname(string val)
        {
            // Updates both the static in-memory value and the stored preference.
            // getContentServerHostname reads only the stored one.
            Paths.ContentServerHostName = val;
            PreferenceManager.GetDefaultSharedPreferences(global::Android.App.Application.Context).Edit().PutString("ContentServerHostName", val).Commit();
        }
        public string getContentServerHostname()
        {
            // Returns an empty string if no hostname has ever been saved.
            return PreferenceManager.GetDefaultSharedPreferences(global::Android.App.Application.Context).GetString("ContentServerHostName", "");
        }

        /// <summary>
        /// Shows a dialog that lists the updated entries through the row adapter. It cannot be
        /// cancelled, so the only way to close it is the single button. Forms.Context must be an
        /// Activity for the cast, and any exception is absorbed, in which case no dialog appears.
        /// </summary>
        public void updateDialog(List<LoLEntry> loData)
        {
            try
            {
                if (loData == null)
                    return;
                Dialog updateContentsDIalog = new Dialog(Forms.Context);

                updateContentsDIalog.RequestWindowFeature((int)WindowFeatures.NoTitle);
                updateContentsDIalog.SetContentView(Resource.Layout.updatecontentlayout);
                updateContentsDIalog.SetCancelable(false);
                updateContentsDIalog.FindViewById<TextView>(Resource.Id.tvHeader).Text = Strings.ContentUpdated;
                updateContentsDIalog.FindViewById<TextView>(Resource.Id.tvMessage).Text = Strings.updateDialogMessage1 + "\n" + Strings.updateDialogMessage2Android;
                updateContentsDIalog.FindViewById<TextView>(Resource.Id.tv_type).Text = Strings.Content;
                updateContentsDIalog.FindViewById<TextView>(Resource.Id.tv_download).Text = Strings.Download;
                updateContentsDIalog.FindViewById<TextView>(Resource.Id.tv_delete).Text = Strings.Delete;
                updateContentsDIalog.FindViewById<TextView>(Resource.Id.btn_1).Text = Strings.UpdateContent;
                var dialogUpdateAdapter = new UpdateDialogRowAdapter((Activity)Forms.Context, loData);
                updateContentsDIalog.FindViewById<Android.Widget.ListView>(Resource.Id.lst).Adapter = dialogUpdateAdapter;
                (updateContentsDIalog.FindViewById(Resource.Id.btn_1) as Android.Widget.Button).Click += (a, b) =>
                {
                    updateContentsDIalog.Dismiss();
                };

                updateContentsDIalog.Show();
            }
            catch(System.Exception e)
            {
            }
        }

        /// <summary>
        /// Enqueues one DataSyncService run under a unique name. With ExistingWorkPolicy.Keep, a
        /// request made while one with that name is still queued or running is dropped. The request
        /// has no constraints, so WorkManager may start it right away.
        /// </summary>
        public void ScheduleJob()
        {
            var periodicTask = "DataSyncService";
            var network = Android.App.Application.Context;
            OneTimeWorkRequest workRequest = new OneTimeWorkRequest.Builder(typeof(DataSyncService))
                                    .AddTag(periodicTask)
                                    .Build();
            WorkManager.GetInstance(network).BeginUniqueWork(periodicTask, ExistingWorkPolicy.Keep, workRequest).Enqueue();                 
        }

        /// <summary>
        /// Works like ScheduleJob, but for InvalidateUserDataService. RecordLaunch runs on every
        /// call, even when Keep drops the new request.
        /// </summary>
        public void SchedulePingJob()
        {
            var periodicTask = "InvalidateUserDataService";
            var network = Android.App.Application.Context;
            OneTimeWorkRequest workRequest = new OneTimeWorkRequest.Builder(typeof(InvalidateUserDataService))
                                    .AddTag(periodicTask)                                    
                                    .Build();
            WorkManager.GetInstance(network).BeginUniqueWork(periodicTask, ExistingWorkPolicy.Keep, workRequest).Enqueue();
            Helper.Instance.RecordLaunch();
        }
        public int GetBuildVersion()
        {
            // Gives the API level as a number, such as 29.
            return (int) Android.OS.Build.VERSION.SdkInt;
        }
        public string GetAppVersion()
        {
            if (this._context == null)
            {
                this._context = MainActivity.Instance;
            }
            // Returns the manifest versionName of the installed package.
            return this._context.PackageManager.GetPackageInfo(this._context.PackageName, 0).VersionName;
        }
        public string GetOsVersion()
        {
            // Gives the user-visible release string, such as "10", not the API level.
            return Android.OS.Build.VERSION.Release;
        }

        public void setAnalyticsUserIdentifier(string identifier)
        {
            Config.UserIdentifier = identifier;
        }

        /// <summary>
        /// Converts the input to ASCII bytes, turns those into a string with the helper, and hashes
        /// that string's ASCII bytes with SHA-1. Characters outside ASCII become '?' under
        /// Encoding.ASCII. The 20-byte digest comes out as 40 lowercase hex characters, because the
        /// dashes from BitConverter are removed.
        /// </summary>
        public string getHash(string val)
        {
            SHA1CryptoServiceProvider cryptoProvider = new SHA1CryptoServiceProvider();
            string stringHex = Helper.Instance.ByteArrayToString(Encoding.ASCII.GetBytes(val));
            var targetHexBytes = Encoding.ASCII.GetBytes(stringHex);
            return BitConverter.ToString(cryptoProvider.ComputeHash(targetHexBytes)).Replace("-", "").ToLower();
        }

        public void trackState(string key1, string value1)
        {            
        }
        public void trackAction(string key1, string value1)
        {            
        }

        /// <summary>
        /// Sends the last stored state again on a background task. It does nothing until
        /// trackState1 has stored a state.
        /// </summary>
        public void trackPreviousValidState()
        {
            if (!_prevTrackedState.Equals(""))
            {
                Task.Run(() =>
                {
                    Analytics.TrackState(_prevTrackedState, _prevTrackedData);
                });
            }
        }
        /// <summary>
        /// Merges the caller's data with the global tracking variables and sends the state on a
        /// background task. Union compares whole key-value pairs, so a key present in both with
        /// different values yields two pairs, and ToDictionary then throws ArgumentException to the
        /// caller.
        /// </summary>
        public void trackState1(string stateName, Dictionary<string, string> cData1)
        {
            if (!checkAnalyticsPermission())
            {
                return;
            }

            if (cData1 == null)
                cData1 = new Dictionary<string, string>();

            var cDatatmp = cData1.Union(Helper.Instance.globalVarsForTracking());

            var cData = cDatatmp.ToDictionary(pair => pair.Key, pair => (Java.Lang.Object)pair.Value);

            Task.Run(() =>
            {
                Analytics.TrackState(stateName, cData);
            });

            // Lifecycle states are not stored, so a replay restores the last real state rather
            // than a foreground or background event.
            if (!stateName.Equals("AppInForeground") && !stateName.Equals("AppInBackground"))
            {
                _prevTrackedData = cData;
                _prevTrackedState = stateName;
            }
        }
        /// <summary>
        /// Uses the same merge and permission gate as trackState1, but actions are never stored for
        /// replay.
        /// </summary>
        public void trackAction1(string actionName, Dictionary<string, string> cData1)
        {
            if (!checkAnalyticsPermission())
            {
                return;
            }

            if (cData1 == null)
                cData1 = new Dictionary<string, string>();

            var cDatatmp = cData1.Union(Helper.Instance.globalVarsForTracking());

            var cData = cDatatmp.ToDictionary(pair => pair.Key, pair => (Java.Lang.Object)pair.Value);

            Task.Run(() =>
            {
                Analytics.TrackAction(actionName, cData);
            });
        }
        public void destroyNetworkCache()
        {
            
        }

        public void CheckForAnalyticsPermission()
        {
            // Views have to be built on the UI thread, so the whole dialog setup is posted to the
            // main thread.
            Device.BeginInvokeOnMainThread(() => {
                if (_context == null)
                    _context = MainActivity.Instance;
                Dialog analyticsPermissionDialog = new Dialog(_context);

                analyticsPermissionDialog.RequestWindowFeature((int)WindowFeatures.NoTitle);
                analyticsPermissionDialog.SetContentView(Resource.Layout.analyticspermissionlayout);
                analyticsPermissionDialog.SetCancelable(false);
                (analyticsPermissionDialog.FindViewById(Resource.Id.tvHeader) as TextView).Text = Strings.Analytics;

                // FromHtml followed by ToString drops the markup and keeps only the text. The
                // clickable span is then placed where the learn-more text first appears. If that
                // text is not found, IndexOf returns -1 and SetSpan throws.
                var spanText = Html.FromHtml(Strings.AnalyticsMessage + Strings.LearnMoreText + "<br>").ToString();
                SpannableString string1 = new SpannableString(spanText);
                var textIndex = spanText.IndexOf(Strings.LearnMoreText);
                string1.SetSpan(new MyClickableSpan(_context), textIndex, textIndex + Strings.LearnMoreText.Length, SpanTypes.ExclusiveExclusive);

                var textView = (analyticsPermissionDialog.FindViewById(Resource.Id.tvMessage) as TextView);
                // LinkMovementMethod passes touches to clickable spans; without it, tapping the
                // span would do nothing.
                textView.MovementMethod = LinkMovementMethod.Instance;
                textView.TextFormatted = (string1);

                Android.Widget.Button button = (Android.Widget.Button)analyticsPermissionDialog.FindViewById(Resource.Id.btn_1);
                button.Text = Strings.Continue;
                // Continue is the only way out of the dialog, and it always records consent as
                // granted.
                button.Click += (sender, e) =>
                {
                    setAnalyticsPermsission(true);
                    analyticsPermissionDialog.Dismiss();
                };
                // Showing a dialog on a finishing activity throws, so in that case the dialog is
                // skipped.
                if (!_context.IsFinishing)
                    analyticsPermissionDialog.Show();
            });
        }

        public void EnableLayoutResizing(bool resize)
        {
            KeyboardSoftInputResize.ResizeLayout(_context, resize);
        }

        /// <summary>
        /// Makes the window fullscreen through both its attributes and its flags, and saves the
        /// current decor visibility. It then applies immersive-sticky mode with the navigation bar
        /// hidden. On API 29 and up the flags stay in place and the helper is told the status bar
        /// is hidden. Below 29 the decor visibility is reset to Visible, leaving only the window's
        /// fullscreen flag.
        /// </summary>
        public void HideStatusBar()
        {
            var window = _context.Window;
            var attrs = window.Attributes;
            attrs.Flags |= WindowManagerFlags.Fullscreen;
            window.Attributes = attrs;
            window.ClearFlags(WindowManagerFlags.ForceNotFullscreen);
            window.AddFlags(WindowManagerFlags.Fullscreen);
            var decor = window.DecorView;
            _systemUiVisibility = decor.SystemUiVisibility;
            // Xamarin types SystemUiVisibility as StatusBarVisibility, so the SystemUiFlags value
            // has to be cast.
            var flags = (StatusBarVisibility)(SystemUiFlags.ImmersiveSticky | SystemUiFlags.HideNavigation);
            decor.SystemUiVisibility = flags;

            if ((int)Android.OS.Build.VERSION.SdkInt >= 29)
            {
                window.DecorView.SystemUiVisibility = flags;
                Helper.Instance.ShouldHideStatus = true;
            }
            else
            {
                _context.Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.Visible;
            }
        }

        /// <summary>
        /// Swaps the fullscreen flag for ForceNotFullscreen and clears the helper's hidden flag.
        /// The decor visibility ends as Visible.
        /// </summary>
        public void ShowStatusBar()
        {
            var window = _context.Window;
            var attrs = window.Attributes;
            attrs.Flags |= WindowManagerFlags.ForceNotFullscreen;
            window.Attributes = attrs;
            window.ClearFlags(WindowManagerFlags.Fullscreen);
            window.AddFlags(WindowManagerFlags.ForceNotFullscreen);
            window.DecorView.SystemUiVisibility = _systemUiVisibility;
            window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.Visible;
            Helper.Instance.ShouldHideStatus = false;
        }

        public string DetectFirstPostUrl(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            SpannableString stringPostFirstUrl = new SpannableString(text);
            Android.Text.Util.Linkify.AddLinks(stringPostFirstUrl, Android.Text.Util.MatchOptions.WebUrls);
            var x = stringPostFirstUrl.GetSpans(0, stringPostFirstUrl.Length(), Java.Lang.Class.FromType(typeof(URLSpan)));
            if (x.Length > 0)
                return ((URLSpan)x[0]).URL;
            return null;
        }

        public void ShowToast(string message)
        {
            AndroidUtils.DisplayToast(message);
        }

        public async Task<bool> ShowAlert(string title, string message, string pButton, string nButton = "")
        {
            return await AndroidUtils.DisplayAlert(title, message, pButton, nButton);
        }

        public async Task<bool> ShowAlertWithReturnStatus(string title, string message, string pButton, string nButton = "")
        {
            return await AndroidUtils.DisplayAlert(title, message, pButton, nButton);
        }

        /// <summary>
        /// Returns which of the three buttons was chosen, as a string, rather than a bool.
        /// </summary>
        public async Task<string> ShowAlertWithReturnStatus(string title, string message, string pButton, string nButton, string neutralButton)
        {
            return await AndroidUtils.DisplayAlert(title, message, pButton, nButton, neutralButton);
        }

        /// <summary>
        /// Compacts the large object heap once during the next full blocking collection, after
        /// which the setting returns to its default. It then forces that collection and waits for
        /// the pending finalizers to run.
        /// </summary>
        public void RunGarbageCollector()
        {
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Disables the deep-link activity by its class name. DontKillApp keeps the running process
        /// alive during the change.
        /// </summary>
        public void DisableDeepLink()
        {
            var componentName = new ComponentName(Android.App.Application.Context,
                    "com.adobe.captivateprime.DeepLinkActivity");

            Android.App.Application.Context?.PackageManager?.SetComponentEnabledSetting(
                    componentName,
                    ComponentEnabledState.Disabled,
                    ComponentEnableOption.DontKillApp);
        }

        /// <summary>
        /// Re-enables the same deep-link activity without stopping the process.
        /// </summary>
        public void EnableDeepLink()
        {
            var componentName = new ComponentName(Android.App.Application.Context,
                    "com.adobe.captivateprime.DeepLinkActivity");

            Android.App.Application.Context?.PackageManager?.SetComponentEnabledSetting(
                    componentName,
                    ComponentEnabledState.Enabled,
                    ComponentEnableOption.DontKillApp);
        }

        /// <summary>
        /// Starts the in-app video player with the URL and the audio-background flag as intent
        /// extras.
        /// </summary>
        public void PlayVideo(string url, bool audioBackGroundImage = false)
        {
            var intent = new Android.Content.Intent(Android.App.Application.Context, typeof(VideoPlayerActivity));
            intent.PutExtra("url", url);
            intent.PutExtra("audiobackGroundImage", audioBackGroundImage);

            if ((int)Android.OS.Build.VERSION.SdkInt <= 23 || (int)Android.OS.Build.VERSION.SdkInt > 27)
            {
                intent.SetFlags(ActivityFlags.NewTask);
            }

            Android.App.Application.Context.StartActivity(intent);
        }

        public void PauseVideos()
        {

        }

        /// <summary>
        /// Opens a downloaded file in an external viewer. The URI points either to the given full
        /// path or to a fixed subfolder of the public Downloads directory. The MIME type is chosen
        /// by substring, so "notes.docx" matches ".doc", and a ".png" file is labelled image/jpeg.
        /// Any other extension leaves both intents with no type.
        /// </summary>
        public void openFileLocation(string filename, bool useFileNameAsFullPath = false)
        {
            string directory_path = Path.Combine(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads).AbsolutePath,
                                                 "CaptivatePrimeMobile");

            var uri = useFileNameAsFullPath ? (Android.Net.Uri.Parse("file://" + filename)) : (global::Android.Net.Uri.Parse("file:///" + directory_path + "/" + filename));

            Intent intent = new Intent(Intent.ActionView);
            // This typeless copy is used only to find which installed apps can view the MIME type.
            Android.Content.Intent dummyintent = new Android.Content.Intent(Android.Content.Intent.ActionView);            
            if (filename.Contains(".doc") || filename.Contains(".docx"))
            {
                intent.SetDataAndType(uri, "application/msword");
                dummyintent.SetType("application/msword");
            }
            else if (filename.Contains(".pdf"))
            {
                intent.SetDataAndType(uri, "application/pdf");
                dummyintent.SetType("application/pdf");
            }
            else if (filename.Contains(".jpg") || filename.Contains(".jpeg") || filename.Contains(".png"))
            {
                intent.SetDataAndType(uri, "image/jpeg");
                dummyintent.SetType("image/jpeg");
            }
            Intent chooserIntent = Intent.CreateChooser(intent, Strings.ChooseTheApp);
            if ((int)Android.OS.Build.VERSION.SdkInt <= 23 || (int)Android.OS.Build.VERSION.SdkInt > 27)
            {
                chooserIntent.SetFlags(ActivityFlags.NewTask);
            }
            chooserIntent.AddFlags(ActivityFlags.GrantReadUriPermission);
            intent.AddFlags(ActivityFlags.NoHistory);
            intent.AddFlags(ActivityFlags.ClearWhenTaskReset);

            // Each app that can handle the type is granted read access to the URI before the
            // chooser opens.
            var resInfoList = global::Android.App.Application.Context.PackageManager.QueryIntentActivities(dummyintent, 0);
            foreach (var resolveInfo in resInfoList)
            {
                string packageName = resolveInfo.ActivityInfo.PackageName;
                global::Android.App.Application.Context.GrantUriPermission(packageName, uri, ActivityFlags.GrantReadUriPermission);
            }
            if (resInfoList.Count > 0)
            {
                try
                {
                    global::Android.App.Application.Context.StartActivity(chooserIntent);
                }
                catch (System.Exception e)
                {
                    if (e != null)
                    {
                        Xamarin.Forms.DependencyService.Get<IPlatformServices>().ShowToast(Strings.SupportedFileAppsNotAvailable);
                    }
                }
            }
            else
            {
                // When no external app handles the type, a PDF opens in the in-app
                // WebViewActivity, and any other type shows a toast.
                try
                {
                    if (filename.Contains(".pdf"))
                    {
                        var _fileName = useFileNameAsFullPath ? filename : directory_path + "/" + filename;
                        var intent2 = new Android.Content.Intent(Android.App.Application.Context, typeof(WebViewActivity));
                        intent2.PutExtra("url", _fileName);
                        if ((int)Android.OS.Build.VERSION.SdkInt <= 23 || (int)Android.OS.Build.VERSION.SdkInt > 27)
                        {
                            intent2.SetFlags(ActivityFlags.NewTask);
                        }
                        Android.App.Application.Context.StartActivity(intent2);
                    }
                    else
                    {
                        Xamarin.Forms.DependencyService.Get<IPlatformServices>().ShowToast(Strings.SupportedFileAppsNotAvailable);
                    }
                }
                catch (System.Exception e)
                {
                    if (e != null)
                    {
                        Xamarin.Forms.DependencyService.Get<IPlatformServices>().ShowToast(Strings.SupportedFileAppsNotAvailable);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the system content picker for any file type. The data URI is built from a plain
        /// path with no scheme.
        /// </summary>
        public void openFolderLocation()
        {
           var uri = Android.Net.Uri.Parse(Path.Combine(Android.OS.Environment.GetExternalStoragePublicDirectory
                                (Android.OS.Environment.DirectoryDownloads).AbsolutePath,"CaptivatePrimeMobile"));

            var intent = new Intent(Intent.ActionGetContent);
            intent.SetDataAndType(uri, "*/*");
            if ((int)Android.OS.Build.VERSION.SdkInt <= 23 || (int)Android.OS.Build.VERSION.SdkInt > 27)
            {
                intent.SetFlags(ActivityFlags.NewTask);
            }
            global::Android.App.Application.Context.StartActivity(intent);
        }

        public void setwkwebviewconfig()
        {

        }

        public void unsetwkwebviewconfig()
        {

        }

        /// <summary>
        /// Removes script elements and then every other tag, and reports whether any text is left.
        /// Whitespace and entities count as visible. For example, "&lt;p&gt; &lt;/p&gt;" gives
        /// true, "&lt;br/&gt;" gives false, and "&lt;script&gt;x&lt;/script&gt;ok" leaves "ok" and
        /// gives true.
        /// </summary>
        public bool StripHTMLAndCheckVisible(string HTMLText)
        {
            if (string.IsNullOrEmpty(HTMLText))
            {
                return false;
            }
            // The lazy match ends each script at the first "/>" or closing script tag. Singleline
            // mode lets the match run across line breaks.
            HTMLText = System.Text.RegularExpressions.Regex.Replace(HTMLText, @"(?s)<\s?script.*?(/\s?>|<\s?/\s?script\s?>)", "", RegexOptions.IgnoreCase);
            HTMLText = System.Text.RegularExpressions.Regex.Replace(HTMLText, "<[^>]+>", "", RegexOptions.IgnoreCase);

            return !string.IsNullOrEmpty(HTMLText);
        }

        /// <summary>
        /// Returns the stored view mode. On the first read it stores 0 and returns 0, and any
        /// exception also gives 0.
        /// </summary>
        public int getCurrentViewMode()
        {
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(global::Android.App.Application.Context);

            try
            {
                if (prefs.Contains("UserPrefViewMode"))
                {
                    return prefs.GetInt("UserPrefViewMode", 0);
                }
                else
                {
                    prefs.Edit().PutInt("UserPrefViewMode", 0).Commit();
                }
            }
            catch (System.Exception e)
            {
            }
            return 0;
        }

        public void setCurrentViewMode(Helper.VIEWMODE viewMode)
        {
            // The enum is stored as its integer value, which getCurrentViewMode later reads back.
            PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context).Edit().PutInt("UserPrefViewMode", (int)viewMode).Commit();
        }

        /// <summary>
        /// Tries the store app's market scheme first. If no app handles it, the same store page
        /// opens over https in a browser. Only ActivityNotFoundException is caught, so a failure in
        /// the fallback propagates.
        /// </summary>
        public void openPlayStore()
        {
            var app = global::Android.App.Application.Context;
            try
            {
                Intent intent = new Intent(Intent.ActionView, global::Android.Net.Uri.Parse("market://details?id=" + app.PackageName));
                if ((int)Android.OS.Build.VERSION.SdkInt <= 23 || (int)Android.OS.Build.VERSION.SdkInt > 27)
                {
                    intent.SetFlags(ActivityFlags.NewTask);
                }

                global::Android.App.Application.Context.StartActivity(intent);
            }
            catch (Android.Content.ActivityNotFoundException)
            {
                Intent intent = new Intent(Intent.ActionView, global::Android.Net.Uri.Parse("https://play.google.com/store/apps/details?id=" + app.PackageName));
                if ((int)Android.OS.Build.VERSION.SdkInt <= 23 || (int)Android.OS.Build.VERSION.SdkInt > 27)
                {
                    intent.SetFlags(ActivityFlags.NewTask);
                }

                global::Android.App.Application.Context.StartActivity(intent);
            }
        }

        /// <summary>
        /// Counts player launches after installation and decides when to show the feedback dialog.
        /// With the key absent it returns true and writes nothing. Otherwise each call adds one and
        /// returns false, until a call finds 6, removes the key and returns true. Starting from 1,
        /// the sixth call returns true.
        /// </summary>
        public bool showFeedBackDialog()
        {
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);

            try
            {
                if (!prefs.Contains("PlayerLaunchAfterInstallationCount"))
                {
                    return true;
                }
                if (prefs.GetInt("PlayerLaunchAfterInstallationCount", 1) == 6)
                {
                    prefs.Edit().Remove("PlayerLaunchAfterInstallationCount").Commit();
                    return true;
                }
                else
                {
                    prefs.Edit().PutInt("PlayerLaunchAfterInstallationCount", prefs.GetInt("PlayerLaunchAfterInstallationCount", 1) + 1).Commit();
                }
            }
            catch (System.Exception e)
            {
            }
            return false;
        }

        public void RegisterOrUnregisterURLProtocol()
        {

        }

        /// <summary>
        /// Link span for the learn-more text in the analytics dialog. A click opens a help page
        /// whose address ends in the two-letter locale.
        /// </summary>
        class MyClickableSpan : global::Android.Text.Style.ClickableSpan
        {
            Activity mainActivity;
            public MyClickableSpan(Activity mainActivity)
            {
                this.mainActivity = mainActivity;
            }
            public override void OnClick(Android.Views.View widget)
            {
                try
                {
                    string languageCode = Helper.Instance.GetCurrentLocaleInTwoChars();
                    var learnMoreUrl = $"https://docs.example/go/mobile-usage-faq-linkfree_{languageCode}";

                    var intent = new Intent(Intent.ActionView);
                    intent.SetData(Android.Net.Uri.Parse(learnMoreUrl));
                    // The activity is started from the application context, so NewTask is set
                    // unconditionally here.
                    intent.SetFlags(ActivityFlags.ClearWhenTaskReset | ActivityFlags.NewTask);
                    Android.App.Application.Context.StartActivity(intent);
                }
                catch(System.Exception e)
                {
                    
                }
            }

            /// <summary>
            /// The base call applies the default link colour and underline, and the two lines after
            /// it override both.
            /// </summary>
            public override void UpdateDrawState(TextPaint ds)
            {
                base.UpdateDrawState(ds);
                ds.Color = Android.Graphics.Color.Blue;
                ds.UnderlineText = false;
            }
        }
    }
}
