/*
 * Renders the Android page where a learner attaches one file or one captured photo, uploads it to
 * S3 and then submits it against a learning object. A camera tap starts CameraActivity and waits
 * for the page's CaptureMedia event; an attachment tap runs the file picker inline. Both routes go
 * through an UploadFileToS3 overload, which shows a progress panel and runs SignedUpload on a
 * long-running task. The string it returns is kept in AWSPostData, and that field alone decides
 * whether Submit is enabled. Submit sends AWSPostData in a PATCH to either the
 * external-certificate or the learning-object-resource endpoint, then clears the attachment and
 * pops the page whatever the outcome.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Widget;
using CaptivatePrime.Model;
using CaptivatePrime.Resources;
using CaptivatePrime.Services;
using CaptivatePrime.Services.Api;
using CaptivatePrime.Utils;
using FFImageLoading;
using FFImageLoading.Views;
using Newtonsoft.Json.Linq;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;
using Splat;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Auth;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Launcher = Xamarin.Essentials.Launcher;
using View = Android.Views.View;
using Button = Android.Widget.Button;
using ProgressBar = Android.Widget.ProgressBar;
using RelativeLayout = Android.Widget.RelativeLayout;
using Color = Android.Graphics.Color;
using Path = System.IO.Path;
using Uri = Android.Net.Uri;
using Activity = Android.App.Activity;

[assembly: ExportRenderer(typeof(CaptivatePrime.FileUploadPage), typeof(CaptivatePrime.Droid.FileUploadRenderer))]
namespace CaptivatePrime.Droid
{
    /// <summary>
    /// Holds one attachment at a time: either attachedFile from the picker or mediaFile from the
    /// camera, never both at once.
    /// </summary>
    public class FileUploadRenderer : PageRenderer
    {
        /// <summary>
        /// Resolved from the Splat locator and used only to pop the page after a submit.
        /// </summary>
        private readonly INavigationService _navService;
        /// <summary>
        /// Resolved through the Xamarin.Forms DependencyService global instance; its network check
        /// gates the camera, attachment and submit actions.
        /// </summary>
        private readonly IPlatformServices _platformServices;

        private View view;
        private Activity activity;

        /// <summary>
        /// Records the most recent choice passed to ToggleMenuOption; the icons show the same
        /// state.
        /// </summary>
        private MenuItems selectedMenu;
        enum MenuItems
        {
            None,
            Image,
            Attachment
        }

        private Button submitButton;
        private ImageView menuImage;
        private ImageView menuAttachment;

        private ProgressBar fileUploadProgressBar;
        private RelativeLayout fileUploadLayout;
        private TextView fileUploadPercent;
        private TextView fileUploadLabel;
        private TextView fileUploadCancel;

        private TextView fileName;
        private TextView fileDetails;
        private RelativeLayout fileLayout;
        private ImageView fileClose;

        private RelativeLayout cameraLayout;
        private ImageViewAsync cameraImage;
        private TextView cameraClose;

        private TextView description1;
        private TextView description2;

        /// <summary>
        /// Services are resolved here, before any element is attached, so every handler can use
        /// them.
        /// </summary>
        public FileUploadRenderer(Context context) : base(context)
        {
            _navService = Splat.Locator.CurrentMutable.GetService<INavigationService>();
            _platformServices = DependencyService.Get<IPlatformServices>(DependencyFetchTarget.GlobalInstance);
        }

        /// <summary>
        /// Set by the picker and released through Dispose in DisposeAttachedObjects.
        /// </summary>
        FileData attachedFile;
        /// <summary>
        /// Taken from the shared object store after a capture, and deleted from disk when the
        /// attachment is discarded.
        /// </summary>
        Java.IO.File mediaFile;
        /// <summary>
        /// Result of the last successful S3 upload. Non-null means an upload finished and can be
        /// submitted, and it is the value placed in the PATCH body.
        /// </summary>
        string AWSPostData;
        LearningObject LOInfo;
        LearningObjectResource LOResource;

        /// <summary>
        /// Builds the native view only the first time a page is attached. A call that replaces an
        /// old element, or one that has no element, returns at once, so handlers are never
        /// subscribed twice.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
        {
            base.OnElementChanged(e);
            if (e.OldElement != null || Element == null)
            {
                return;
            }

            try
            {
                activity = Context as Activity;
                // Inflates with attachToRoot false and then adds the view explicitly, so OnLayout
                // can size it itself.
                view = activity.LayoutInflater.Inflate(Resource.Layout.FileUploadLayout, this, false);
                AddView(view);

                submitButton = view.FindViewById<Button>(Resource.Id.btnSubmit);
                menuImage = view.FindViewById<ImageView>(Resource.Id.menuImage);
                menuAttachment = view.FindViewById<ImageView>(Resource.Id.menuAttachment);

                fileLayout = view.FindViewById<RelativeLayout>(Resource.Id.fileLayout);
                fileName = view.FindViewById<TextView>(Resource.Id.fileName);
                fileDetails = view.FindViewById<TextView>(Resource.Id.fileDetails);
                fileClose = view.FindViewById<ImageView>(Resource.Id.fileClose);

                fileUploadProgressBar = view.FindViewById<ProgressBar>(Resource.Id.fileProgress);
                fileUploadLayout = view.FindViewById<RelativeLayout>(Resource.Id.fileUploadLayout);
                fileUploadPercent = view.FindViewById<TextView>(Resource.Id.fileUploadPercent);
                fileUploadLabel = view.FindViewById<TextView>(Resource.Id.fileUploadLabel);
                fileUploadCancel = view.FindViewById<TextView>(Resource.Id.fileUploadCancel);

                cameraLayout = view.FindViewById<RelativeLayout>(Resource.Id.cameraLayout);
                cameraImage = view.FindViewById<ImageViewAsync>(Resource.Id.cameraImage);
                cameraClose = view.FindViewById<TextView>(Resource.Id.cameraClose);

                description1 = view.FindViewById<TextView>(Resource.Id.UploadDescription1);
                description2 = view.FindViewById<TextView>(Resource.Id.UploadDescription2);

                var fileUploadPage = Element as FileUploadPage;
                // CaptureMedia is raised on the Forms page, not here. Once CameraActivity stores a
                // photo and the page is shown again, Handle_CaptureMedia picks that photo up.
                fileUploadPage.CaptureMedia += Handle_CaptureMedia;

                // Both values may be null. Later code relies on null-conditional checks against
                // them.
                LOInfo = (Element as FileUploadPage).ViewModel?.LOInfo;
                LOResource = (Element as FileUploadPage).ViewModel?.LOResource;

                menuImage.Click += MenuImage_Click;
                menuAttachment.Click += MenuAttachment_Click;
                fileClose.Click += FileClose_Click;
                cameraClose.Click += CameraClose_Click;

                submitButton.Click += SubmitButton_Click;
                fileUploadCancel.Click += CancelUpload;

                SetLocalizationStrings();
                // Starts with Submit disabled, because AWSPostData is still null.
                ToggleSubmitButton();

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Lays the inflated view out to exactly fill the renderer. For l=0, t=0, r=1080, b=1920
        /// the view is measured and placed at 1080×1920.
        /// </summary>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);
            if (view == null)
                return;
            int msw = MeasureSpec.MakeMeasureSpec(r - l, MeasureSpecMode.Exactly);
            int msh = MeasureSpec.MakeMeasureSpec(b - t, MeasureSpecMode.Exactly);

            view.Measure(msw, msh);
            view.Layout(0, 0, r - l, b - t);
        }

        /// <summary>
        /// The resource type takes precedence over the learning object type. A resource type other
        /// than "Classroom" or "Activity" leaves description1 at its layout text and does not fall
        /// through to the certification check.
        /// </summary>
        void SetLocalizationStrings()
        {
            if (LOResource?.ResourceType != null)
            {
                if (LOResource.ResourceType.Equals("Classroom"))
                {
                    description1.Text = Strings.ClassroomSubmissionLabel;
                }
                else if (LOResource.ResourceType.Equals("Activity"))
                {
                    description1.Text = Strings.ActivitySubmissionLabel;
                }
            }
            else if (LOInfo?.LoType != null)
            {
                if (LOInfo.LoType.Equals(LearningObjectType.certification))
                {
                    description1.Text = Strings.ExtCertSubmissionLabel;
                }
            }

            description2.Text = Strings.UploadOneFileLabel;
            submitButton.Text = Strings.Submit;
            fileUploadLabel.Text = Strings.UploadingFile;
            cameraClose.Text = Strings.RemoveMedia;
        }

        /// <summary>
        /// Inverts the platform connectivity check, so true means no connection.
        /// </summary>
        private bool IsOffline()
        {
            return !_platformServices.CheckNetworkConnection();
        }

        /// <summary>
        /// True when either source is present. Both menu handlers use it to warn before replacing
        /// an attachment.
        /// </summary>
        private bool FileAttachmentExists()
        {
            if (attachedFile != null || mediaFile != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resets the page to "nothing attached". It hides both preview panes, disposes the picked
        /// file, deletes the captured file from storage and clears AWSPostData. It then resets the
        /// menu, and that step also disables Submit. It does not hide the upload progress panel.
        /// </summary>
        private void DisposeAttachedObjects()
        {
            fileLayout.Visibility = ViewStates.Gone;
            cameraLayout.Visibility = ViewStates.Gone;

            if (attachedFile != null)
            {
                attachedFile.Dispose();
                attachedFile = null;
            }

            if (mediaFile != null)
            {
                mediaFile.Delete();
                mediaFile = null;
            }

            AWSPostData = null;
            ToggleMenuOption(MenuItems.None);
        }

        /// <summary>
        /// Swaps the two menu icons so only the chosen option looks active, then re-evaluates
        /// Submit. With None, both icons show their off images.
        /// </summary>
        private void ToggleMenuOption(MenuItems newMenu)
        {
            selectedMenu = newMenu;

            if (newMenu == MenuItems.Image)
            {
                menuImage.SetImageResource(Resource.Drawable.camera);
                menuAttachment.SetImageResource(Resource.Drawable.attachments_off);
            }
            else if (newMenu == MenuItems.Attachment)
            {
                menuImage.SetImageResource(Resource.Drawable.capture_off);
                menuAttachment.SetImageResource(Resource.Drawable.attachment);
            }
            else if (newMenu == MenuItems.None)
            {
                menuImage.SetImageResource(Resource.Drawable.capture_off);
                menuAttachment.SetImageResource(Resource.Drawable.attachments_off);
            }

            ToggleSubmitButton();
        }

        /// <summary>
        /// Submit is enabled exactly when AWSPostData is non-null. It gets one fixed tint when
        /// enabled and another when disabled.
        /// </summary>
        private void ToggleSubmitButton()
        {
            if (AWSPostData != null)
            {
                submitButton.BackgroundTintList = ColorStateList.ValueOf(Color.ParseColor("#4283D0"));
                submitButton.Enabled = true;
            }
            else
            {
                submitButton.BackgroundTintList = ColorStateList.ValueOf(Color.ParseColor("#ADADAD"));
                submitButton.Enabled = false;
            }
        }

        /// <summary>
        /// Runs after the camera flow returns. If the shared store has no CAPTURED_IMAGE entry,
        /// nothing was captured and the menu simply resets. A stored null is treated as a failed
        /// capture.
        /// </summary>
        private async void Handle_CaptureMedia(object sender, EventArgs e)
        {
            if (Helper.Instance.objectStore.ContainsKey(AndroidUtils.CAPTURED_IMAGE))
            {
                mediaFile = (Java.IO.File)Helper.Instance.objectStore[AndroidUtils.CAPTURED_IMAGE];
                if (mediaFile == null)
                {
                    AndroidUtils.DisplayToast(Strings.NetworkError);
                    DisposeAttachedObjects();
                    return;
                }

                // Submit stays disabled until this upload returns a non-null result. A fresh token
                // source lets a cancel of this upload be told apart from an earlier one.
                Helper.Instance.RefreshUploadCancellationTokenSource();
                AWSPostData = await UploadFileToS3(mediaFile.Name, mediaFile.Path);

                // A null result means the upload failed or was cancelled. If the token source
                // reports a cancel request, the user cancelled and no error toast is shown.
                if (AWSPostData == null)
                {
                    if (Helper.Instance.UploadCancellationTokenSource != null)
                    {
                        if (!Helper.Instance.UploadCancellationTokenSource.IsCancellationRequested)
                        {
                            AndroidUtils.DisplayToast(Strings.NetworkError);
                        }
                    }
                    else {
                        AndroidUtils.DisplayToast(Strings.NetworkError);
                    }

                    // The store key is cleared on failure too, so the same failed capture is not
                    // retried on the next CaptureMedia.
                    Helper.Instance.RemoveKeyFromStore(AndroidUtils.CAPTURED_IMAGE);
                    DisposeAttachedObjects();
                    return;
                }

                // mediaFile is checked again because a cancel or close tap during the await may
                // already have run DisposeAttachedObjects. In that case the finished upload is
                // dropped rather than shown.
                if (mediaFile == null)
                {
                    AWSPostData = null;
                    Helper.Instance.RemoveKeyFromStore(AndroidUtils.CAPTURED_IMAGE);
                    return;
                }

                cameraLayout.Visibility = ViewStates.Visible;
                cameraImage.Visibility = ViewStates.Visible;

                // Loads the preview from the local file and retries up to 3 times, 200 ms apart.
                FFImageLoading.ImageService.Instance.LoadFile(mediaFile.Path)
                                                    .Retry(3, 200)
                                                    .Into(cameraImage);

                // The key is removed after success as well, so a later CaptureMedia does not pick up
                // the same photo again.
                Helper.Instance.RemoveKeyFromStore(AndroidUtils.CAPTURED_IMAGE);
                ToggleSubmitButton();
            }
            else
            {
                ToggleMenuOption(MenuItems.None);
            }
        }

        /// <summary>
        /// Warns before replacing an existing attachment, then opens CameraActivity for a still
        /// image. The result arrives later through Handle_CaptureMedia, not here.
        /// </summary>
        private async void MenuImage_Click(object sender, EventArgs e)
        {
            if (IsOffline())
            {
                AndroidUtils.DisplayToast(Strings.InternetTryAgain);
                return;
            }

            if (FileAttachmentExists())
            {
                bool shouldContinue = await AndroidUtils.DisplayAlert(Strings.Warning, Strings.MenuSwitchWarning, Strings.Continue, Strings.Cancel);
                if (!shouldContinue)
                {
                    return;
                }

                DisposeAttachedObjects();
            }

            ToggleMenuOption(MenuItems.Image);
            Intent i = new Intent(activity, typeof(CameraActivity));
            i.PutExtra("IsImageCapture", true);
            // Sets NewTask on API 23 and below and above 27. For example, SdkInt 26 starts the
            // activity without the flag, and 28 or 21 start it with the flag.
            if ((int)Build.VERSION.SdkInt <= 23 || (int)Build.VERSION.SdkInt > 27)
            {
                i.SetFlags(ActivityFlags.NewTask);
            }
            activity.StartActivity(i);
        }

        /// <summary>
        /// Picks a file, checks it and uploads it in one flow. If the user cancels the picker,
        /// PickFile yields null and the menu returns to None with nothing uploaded.
        /// </summary>
        private async void MenuAttachment_Click(object sender, EventArgs e)
        {

            if (IsOffline())
            {
                AndroidUtils.DisplayToast(Strings.InternetTryAgain);
                return;
            }
            if (FileAttachmentExists())
            {
                bool shouldContinue = await AndroidUtils.DisplayAlert(Strings.Warning, Strings.MenuSwitchWarning, Strings.Continue, Strings.Cancel);
                if (!shouldContinue)
                {
                    return;
                }

                DisposeAttachedObjects();
            }

            ToggleMenuOption(MenuItems.Attachment);
            try
            {
                attachedFile = await CrossFilePicker.Current.PickFile();
                if (attachedFile == null)
                {
                    ToggleMenuOption(MenuItems.None);
                    return;
                }

                if (LOInfo?.LoType != null)
                {
                    // Only certification submissions restrict file types, and the check uses the
                    // extension of the picked name. Path.GetExtension includes the dot, for
                    // example ".pdf".
                    if (LOInfo.LoType.Equals(LearningObjectType.certification) && !Helper.Instance.IsMediaSupportedForSubmission(Path.GetExtension(attachedFile.FileName)))
                    {
                        AndroidUtils.DisplayToast(Strings.FileNotSupported);
                        ToggleMenuOption(MenuItems.None);
                        DisposeAttachedObjects();
                        return;
                    }
                }

                Stream fileStream = attachedFile.GetStream();

                try
                {
                    fileName.Text = attachedFile.FileName;
                    string extension = Path.GetExtension(attachedFile.FileName);
                    fileDetails.Text = extension.ToUpper();

                    Stream fallBackStream = null;

                    // A stream that cannot seek has no usable Length, so the details show only the
                    // extension. A second stream is opened from FilePath parsed as a content URI
                    // and handed to SignedUpload as a fallback.
                    if (!fileStream.CanSeek)
                    {
                        var fileStreamURI = Uri.Parse(attachedFile.FilePath);
                        fallBackStream = Android.App.Application.Context.ContentResolver.OpenInputStream(fileStreamURI);
                    }
                    else
                    {
                        string sizeReadable = Helper.Instance.GetBytesReadable(fileStream.Length);
                        // For "report.pdf" on a seekable stream this shows ".PDF FILE / " followed
                        // by the readable size from GetBytesReadable.
                        fileDetails.Text = extension.ToUpper() + " FILE / " + sizeReadable;
                    }

                    AWSPostData = await UploadFileToS3(attachedFile.FileName,
                                                            fileStream,
                                                            fallBackStream);

                    // The fallback stream is opened in this method, so it is closed here once the
                    // upload returns.
                    if (fallBackStream != null)
                    {
                        fallBackStream.Close();
                    }

                    if (AWSPostData == null)
                    {
                        if (Helper.Instance.UploadCancellationTokenSource != null)
                        {
                            if (!Helper.Instance.UploadCancellationTokenSource.IsCancellationRequested)
                            {
                                AndroidUtils.DisplayToast(Strings.NetworkError);
                            }
                        }
                        else {
                            AndroidUtils.DisplayToast(Strings.NetworkError);
                        }

                        // On this path the progress panel is hidden explicitly, because the upload
                        // helper leaves it visible when it returns null after an exception.
                        fileUploadLayout.Visibility = ViewStates.Gone;
                        DisposeAttachedObjects();
                        return;
                    }

                    fileUploadLayout.Visibility = ViewStates.Gone;
                    fileLayout.Visibility = ViewStates.Visible;
                    ToggleSubmitButton();
                }
                finally
                {
                    fileStream?.Close();
                    fileStream = null;
                }
            }
            catch (Exception)
            {
                AndroidUtils.DisplayToast(Strings.NetworkError);
                DisposeAttachedObjects();
            }
        }

        /// <summary>
        /// Requests cancellation only once and then discards the attachment straight away. The
        /// pending upload call later returns null, and its caller sees IsCancellationRequested and
        /// skips the error toast.
        /// </summary>
        void CancelUpload(object sender, EventArgs ev)
        {
            if (Helper.Instance.UploadCancellationTokenSource != null)
            {
                if (!Helper.Instance.UploadCancellationTokenSource.IsCancellationRequested)
                {
                    Helper.Instance.UploadCancellationTokenSource.Cancel();
                }
            }

            DisposeAttachedObjects();
            ToggleSubmitButton();
        }

        /// <summary>
        /// Dropping the picked file also clears AWSPostData, so Submit turns off.
        /// </summary>
        void FileClose_Click(object sender, EventArgs e)
        {
            DisposeAttachedObjects();
            ToggleSubmitButton();
        }
        /// <summary>
        /// Same reset as closing a file; one DisposeAttachedObjects covers both kinds of
        /// attachment.
        /// </summary>
        void CameraClose_Click(object sender, EventArgs e)
        {
            DisposeAttachedObjects();
            ToggleSubmitButton();
        }

        /// <summary>
        /// Disables Submit first so a second tap cannot send another PATCH while one is in flight.
        /// Certification learning objects patch the external certificate by enrolled LO id; all
        /// others patch the resource under the learning object.
        /// </summary>
        private async void SubmitButton_Click(object sender, EventArgs e)
        {
            if (IsOffline())
            {
                AndroidUtils.DisplayToast(Strings.InternetTryAgain);
                return;
            }

            submitButton.BackgroundTintList = ColorStateList.ValueOf(Color.ParseColor("#ADADAD"));
            submitButton.Enabled = false;

            HttpResponseMessage response = null;
            try
            {
                var certificateApi = Locator.CurrentMutable.GetService<IPrimeApiService<IAuthPrimeApi>>();

                if (LOInfo?.LoType != null && LOInfo.LoType.Equals(LearningObjectType.certification))
                {
                    var data = Helper.Instance.GenerateExtCertParams(LOInfo?.EnrolledLO?.Id, AWSPostData);
                    response = await certificateApi.UserInitiated.PatchExternalCertificate(LOInfo?.EnrolledLO?.Id, data, Authorize.Instance.getAuthForHeader());
                }
                else
                {
                    var data = Helper.Instance.GeneratePatchResourceParams(LOResource?.Id, AWSPostData);
                    response = await certificateApi.UserInitiated.PatchLearningObjectResource(LOInfo?.Id, LOResource?.Id, data, Authorize.Instance.getAuthForHeader());
                }

                // On success only a toast is shown. Both outcomes then reach the reset and page
                // pop below.
                if (response.IsSuccessStatusCode)
                {
                    AndroidUtils.DisplayToast(Strings.FileUploadSuccess);
                }
                else
                {
                    // Error bodies are read as JSON, and a message at source.info is shown if it
                    // is present and non-empty. If source has no info, the null token throws and
                    // the outer catch shows the network error instead.
                    JObject json = JObject.Parse(new StreamReader(await response.Content.ReadAsStreamAsync()).ReadToEnd());

                    if (json.ContainsKey("source"))
                    {
                        string errorMsg = json.SelectToken("$.source").SelectToken("$.info").ToString();

                        if (errorMsg != null && !errorMsg.Equals(""))
                        {
                            AndroidUtils.DisplayToast(errorMsg);
                        }
                        else {
                            AndroidUtils.DisplayToast(Strings.NetworkError);
                        }
                    }
                    else
                    {
                        AndroidUtils.DisplayToast(Strings.NetworkError);
                    }
                }
            }
            catch (Exception)
            {
                AndroidUtils.DisplayToast(Strings.NetworkError);
            }

            // Runs after success, server error or exception alike. The attachment is released and
            // the page closes, so a failed submit cannot be retried without reopening the page.
            DisposeAttachedObjects();
            _navService.PopAsync(animated: true);

        }

        /// <summary>
        /// SignedUpload calls this from its worker thread, so the UI update is posted to the main
        /// thread. A percent of 57.8 is truncated to 57 and shown as "57%".
        /// </summary>
        private void UploadPartProgressEventCallback(long bytesSent, long totalBytesToSend, double progressPercent)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                fileUploadProgressBar.Progress = (int)progressPercent;
                fileUploadPercent.Text = ((int)progressPercent).ToString() + "%";
            });
        }

        /// <summary>
        /// Only this overload creates a fresh cancellation source and passes it to SignedUpload, so
        /// only picker uploads receive the token that CancelUpload cancels.
        /// </summary>
        private async Task<string> UploadFileToS3(string fname, Stream stream, Stream fallbackStream = null)
        {
            fileUploadPercent.Text = "0%";
            fileUploadProgressBar.Progress = 0;
            fileUploadLayout.Visibility = ViewStates.Visible;

            DisableMenuOptions();

            try
            {
                Helper.Instance.RefreshUploadCancellationTokenSource();
                // StartNew with a Task-returning lambda yields Task<Task<string>>, so both layers
                // are awaited to get the string. LongRunning keeps the upload work off the
                // thread-pool queue.
                string ret = await await Task.Factory.StartNew(() => SignedUpload.Instance.UploadFileToS3(fname, stream,
                                                                                  Helper.Instance.UploadCancellationTokenSource,
                                                                                  UploadPartProgressEventCallback,
                                                                                  AndroidUtils.Instance.GetMaxUploadPayloadSize(),
                                                                                  fallbackStream),
                                                                 CancellationToken.None,
                                                                 TaskCreationOptions.LongRunning,
                                                                 TaskScheduler.Default);
                fileUploadLayout.Visibility = ViewStates.Gone;
                EnableMenuOptions();
                return ret;
            }
            catch (Exception)
            {
                EnableMenuOptions();
                return null;
            }
        }

        /// <summary>
        /// Used for camera captures. The stored path is resolved through FilePath.ResolvePath, and
        /// SignedUpload opens the file from that path.
        /// </summary>
        private async Task<string> UploadFileToS3(string fname, string fpath)
        {
            fileUploadPercent.Text = "0%";
            fileUploadProgressBar.Progress = 0;
            fileUploadLayout.Visibility = ViewStates.Visible;

            DisableMenuOptions();

            try
            {
                // Unlike the stream overload, this call passes no cancellation source to
                // SignedUpload.
                string ret = await await Task.Factory.StartNew(() => SignedUpload.Instance.UploadFileToS3(fname, FilePath.ResolvePath(fpath),
                                                                              UploadPartProgressEventCallback,
                                                                              AndroidUtils.Instance.GetMaxUploadPayloadSize()),
                                                                 CancellationToken.None,
                                                                 TaskCreationOptions.LongRunning,
                                                                 TaskScheduler.Default);
                // On success the panel is hidden and the menu icons accept taps again.
                fileUploadLayout.Visibility = ViewStates.Gone;
                EnableMenuOptions();
                return ret;

            }
            catch (Exception)
            {
                EnableMenuOptions();
                return null;
            }
        }

        /// <summary>
        /// Takes an in-memory buffer and follows the same pattern of progress panel, background
        /// upload and null on exception as the other overloads.
        /// </summary>
        private async Task<string> UploadFileToS3(string fname, byte[] data)
        {
            fileUploadPercent.Text = "0%";
            fileUploadProgressBar.Progress = 0;
            fileUploadLayout.Visibility = ViewStates.Visible;

            DisableMenuOptions();

            try
            {
                string ret = await await Task.Factory.StartNew(() => SignedUpload.Instance.UploadFileToS3(fname, data,
                                                                              UploadPartProgressEventCallback,
                                                                              AndroidUtils.Instance.GetMaxUploadPayloadSize()),
                                                                 CancellationToken.None,
                                                                 TaskCreationOptions.LongRunning,
                                                                 TaskScheduler.Default);
                fileUploadLayout.Visibility = ViewStates.Gone;
                EnableMenuOptions();
                return ret;
            }
            catch (Exception)
            {
                EnableMenuOptions();
                return null;
            }
        }
        /// <summary>
        /// Called after every upload attempt, whether it succeeds or fails, to undo
        /// DisableMenuOptions.
        /// </summary>
        void EnableMenuOptions()
        {
            menuImage.Enabled = true;
            menuAttachment.Enabled = true;
        }
        /// <summary>
        /// Blocks switching between camera and attachment while an upload is running, so a second
        /// upload cannot start alongside it.
        /// </summary>
        void DisableMenuOptions()
        {
            menuImage.Enabled = false;
            menuAttachment.Enabled = false;
        }
    }
}
