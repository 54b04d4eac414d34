/*
 * Declares the progress payload for downloads, the handler delegate that receives it, and
 * IPlatformServices. IPlatformServices is the contract for platform work: file storage, downloads,
 * permissions, analytics, alerts, video, view mode and sign-in handling. CreateDownloadTask takes
 * both a completion handler and a progress handler, so a caller learns of progress and of the end
 * through separate callbacks. Nothing here holds state.
 */
using System.ComponentModel;
using System.Threading.Tasks;

namespace CaptivatePrime.Services
{
    /// <summary>
    /// Holds an immutable snapshot of one progress report; each value is set once in the
    /// constructor.
    /// </summary>
    public class DownloadBytesProgress
    {
        /// <summary>Gets the total number of bytes that will be downloaded.</summary>
        public long TotalBytesToReceive { get; }

        /// <summary>Gets the number of bytes that have been downloaded.</summary>
        public long BytesReceived { get; }

        /// <summary>Gets the asynchronous task's completion percentage.</summary>
        public int ProgressPercentage { get; }

        /// <summary>
        /// Stores the three values as given; the caller works out the percentage, e.g. 500 of 2000
        /// bytes is 25.
        /// </summary>
        public DownloadBytesProgress(long totalBytesToReceive, long bytesReceived, int progressPercentage)
        {
            this.TotalBytesToReceive = totalBytesToReceive;
            this.BytesReceived = bytesReceived;
            this.ProgressPercentage = progressPercentage;
        }
    }
    /// <summary>
    /// Progress callback shape passed to CreateDownloadTask.
    /// </summary>
    public delegate void AsyncProgressHandler(object sender,DownloadBytesProgress e);
    /// <summary>
    /// Platform contract that the shared code calls for device-specific work, from storage paths to
    /// status bar control.
    /// </summary>
    public interface IPlatformServices
    {
        void CreatePathIfNotExists(string path);

        /// <summary>
        /// Reports the end through AsyncCompletedEventHandler and progress through the delegate
        /// above; isZipFile marks the payload as an archive.
        /// </summary>
        void CreateDownloadTask(string urlToDownload, string location, bool isZipFile, AsyncCompletedEventHandler CompleteHandler, AsyncProgressHandler progessReporter);

        /// <summary>
        /// Returns the root folder path for CaptivatePrime application for each of the platforms
        /// </summary>
        string getCPRootFolder();

        long CalculateFolderSize(string folder);

        long getAvailableDiskSpace();

        void DeleteDirectory(string path);

        void saveToFile(string filename, System.IO.Stream content);

        void DeleteFile(string path);

        string getDeviceIdentifier();

        bool fileExists(string path);

        bool CheckNetworkConnection();

        string[] GetDirectoryListing(string path, string pattern);

        System.IO.Stream getFromAssetFolder(string path);

        string getPathFromAssetFolder(string path);

        Task<string> fetchUrl(string url);

        /// <summary>
        /// Completes with Unit once done, giving no value beyond the signal.
        /// </summary>
        Task<System.Reactive.Unit> downloadUrl(string url, string filePath);

        Task<int> DelayActionAsync(int delay);

        Task<int> updateOfflineStatus(int delay);

        bool CheckCameraPermission();

        bool CheckStoragePermission();

        bool CheckLocationPermission();

        void removeCourseFolder(string courseid);

        void GetAppPermissions();

        void OpenAppSettings();

        void updateDialog(System.Collections.Generic.List<LoLEntry> loData);

        void ScheduleJob();
        void SchedulePingJob();

        string getResourceUrl(string filename,string id);
        string getHash(string val);

        Task MoveToAppStorage();

        void removeCookies();

        void AddNoMediaFile();

        bool OpenUrl(string uri);

        void removeDuplicateResources(Model.LearningObject downloadLO, System.Collections.Generic.List<Model.OfflineModule> listOfModules);

        void destroyNetworkCache();

        bool checkAnalyticsPermission();

        void setAnalyticsPermsission(bool val);

        void CheckForAnalyticsPermission();

        int GetBuildVersion();

        void HideStatusBar();

        void ShowStatusBar();

        void EnableLayoutResizing(bool resize);

        string GetAppVersion();

        string DetectFirstPostUrl(string text);

        //Analytics EVents
        void setAnalyticsUserIdentifier(string accountId);

        void removeAnalyticsKey();

        void trackPreviousValidState();

        void trackState(string key1, string value1);

        void trackAction(string key1, string value1);

        /// <summary>
        /// cData defaults to null, so callers may send a state or action with no extra data.
        /// </summary>
        void trackState1(string statename, System.Collections.Generic.Dictionary<string, string> cData = null);
        void trackAction1(string actionname, System.Collections.Generic.Dictionary<string, string> cData = null);
        void ShowToast(string message);

        /// <summary>
        /// The two ShowAlertWithReturnStatus overloads differ by the neutral button: without it the
        /// answer is a bool, with it a string.
        /// </summary>
        Task<bool> ShowAlert(string title, string message, string pButton, string nButton = "");
        /// <summary>
        /// A three- or four-argument call binds here, since the five-argument form has no optional
        /// parameters.
        /// </summary>
        Task<bool> ShowAlertWithReturnStatus(string title, string message, string pButton, string nButton = "");
        Task<string> ShowAlertWithReturnStatus(string title, string message, string pButton, string nButton, string neutralButton);
        void RunGarbageCollector();

        void DisableDeepLink();

        void EnableDeepLink();

        void PlayVideo(string url, bool audioBackGroundImage = false);

        void PauseVideos();

        Task<string> playerLatestPathAsync();

        void setContentServerHostname(string val);

        string getContentServerHostname();

        bool StripHTMLAndCheckVisible(string HTMLText);

        /// <summary>
        /// Takes the Helper.VIEWMODE enum, while getCurrentViewMode returns an int.
        /// </summary>
        void setCurrentViewMode(CaptivatePrime.Utils.Helper.VIEWMODE viewMode);

        int getCurrentViewMode();

        bool IsOSVersion_13();

        void handleSignout();

        void handleSignIn();

        // Set UserAgent for WebView
        void setwkwebviewconfig();

        // Reset UserAgent for WebView to default
        void unsetwkwebviewconfig();

        // Open folder location
        void openFolderLocation();

        void openFileLocation(string fileName, bool useFileNameAsFullPath=false);

        void openPlayStore();

        string GetOsVersion();

        bool showFeedBackDialog();

        void RegisterOrUnregisterURLProtocol();
    }
}
