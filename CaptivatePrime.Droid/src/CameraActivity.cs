/*
 * Runs a short-lived, transparent activity that gets camera permission, offers one chooser to take
 * a new photo or video or pick one from the gallery, and hands the result to the shared
 * Xamarin.Forms layer. OnCreate checks or requests permission. ShowFileChooser launches the
 * chooser with request code 0 for images or 1 for video. OnActivityResult turns either a camera
 * capture or a picked content URI into a local temp file. The capturedFile field carries the
 * camera's output target from ShowFileChooser to OnActivityResult, and each result goes through
 * UpdateCapturedMediaFile, which stores the file in Helper's object store and sets CaptureMedia on
 * the waiting page.
 */
using System;
using System.IO;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Database;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Preferences;
using Android.Provider;
using Android.Runtime;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Xamarin.Forms;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Utils;
using CaptivatePrime.Services;
using Application = Android.App.Application;
using Splat;

namespace CaptivatePrime.Droid
{
    /// <summary>
    /// Listing screen size and orientation as handled configuration changes stops Android from
    /// recreating the activity on rotation, so capturedFile, set before the camera opens, is still
    /// there when the result arrives.
    /// </summary>
    [Activity(Theme = "@style/Theme.Transparent.NoActionBar", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class CameraActivity : Activity
    {
        /// <summary>
        /// Request code for the camera permission prompt; OnRequestPermissionsResult ignores
        /// results that carry any other code.
        /// </summary>
        private readonly int REQUEST_CAMERA_PERMISSION = 201;
        /// <summary>
        /// Camera output target created in ShowFileChooser. It is later replaced by the copied
        /// gallery image or by the rotated JPEG from CheckCapturedFile, and OnActivityResult reads
        /// its length to tell a camera capture from a gallery pick.
        /// </summary>
        private Java.IO.File capturedFile;

        /// <summary>
        /// Declared async void so the settings alert can be awaited; the lifecycle caller does not
        /// wait for it.
        /// </summary>
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            if (ContextCompat.CheckSelfPermission(this, Manifest.Permission.Camera) == Permission.Granted)
            {
                ShowFileChooser();
            }
            else
            {
                ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(Application.Context);

                // The preference records that the system prompt has been shown once. Before that,
                // ShouldShowRequestPermissionRationale returns false just as it does after a
                // permanent denial, so this flag is what tells the two cases apart.
                if (!pref.Contains("isCameraPermissionAskedAlready"))
                {
                    //Mark as seen
                    pref.Edit().PutString("isCameraPermissionAskedAlready", "1").Commit();
                    ActivityCompat.RequestPermissions(this, new string[] { Manifest.Permission.Camera }, REQUEST_CAMERA_PERMISSION);
                }
                else if (ActivityCompat.ShouldShowRequestPermissionRationale(this, Manifest.Permission.Camera))
                {
                    // A true rationale result means the user denied once without blocking further
                    // prompts, so requesting again still shows the system dialog.
                    ActivityCompat.RequestPermissions(this, new string[] { Manifest.Permission.Camera }, REQUEST_CAMERA_PERMISSION);
                }
                else
                {
                    // Remaining case: the prompt was shown before and the system will not show it
                    // again, so the only way forward is the app settings screen the alert offers.
                    // The activity is finished before the alert is awaited.
                    Finish();
                    if (await AndroidUtils.DisplayAlert(CaptivatePrime.Resources.Strings.CameraPermissionTitle, CaptivatePrime.Resources.Strings.CameraPermissionMessage,
                        CaptivatePrime.Resources.Strings.OpenSettings, CaptivatePrime.Resources.Strings.NotNow))
                    {
                        DependencyService.Get<IPlatformServices>().OpenAppSettings();
                    }
                }
            }
        }

        private void ShowFileChooser()
        {
            var extras = Intent.Extras;
            // The extra chooses the mode; with no extras, or with the flag false, the activity
            // falls through to video.
            if (extras != null && extras.GetBoolean("IsImageCapture"))
            {
                capturedFile = Java.IO.File.CreateTempFile("temp", ".jpg");
                // The authority must match a FileProvider declared for this package or
                // GetUriForFile throws; the content URI lets the camera app write into this app's
                // file.
                Android.Net.Uri photoURI = FileProvider.GetUriForFile(this, this.PackageName + ".provider", capturedFile);

                Intent cameraIntent = new Intent(MediaStore.ActionImageCapture);
                cameraIntent.PutExtra(MediaStore.ExtraOutput, photoURI);

                Intent pickIntent = new Intent(Intent.ActionPick);
                pickIntent.SetType("image/*");
                Intent chooserIntent = Intent.CreateChooser(pickIntent, string.Empty);
                // The gallery picker is the chooser's main target and the camera intent is added
                // as an extra initial option, so both appear in one list; the chooser title is
                // empty.
                chooserIntent.PutExtra(Intent.ExtraInitialIntents, new Intent[] { cameraIntent });

                // Request code 0 marks an image request for OnActivityResult.
                StartActivityForResult(chooserIntent, 0);
            }
            else
            {
                capturedFile = Java.IO.File.CreateTempFile("temp", ".mp4");
                Android.Net.Uri videoURI = FileProvider.GetUriForFile(this, this.PackageName + ".provider", capturedFile);

                Intent cameraIntent = new Intent(MediaStore.ActionVideoCapture);
                cameraIntent.PutExtra(MediaStore.ExtraOutput, videoURI);

                Intent pickIntent = new Intent(Intent.ActionPick);
                pickIntent.SetType("video/*");
                Intent chooserIntent = Intent.CreateChooser(pickIntent, string.Empty);
                chooserIntent.PutExtra(Intent.ExtraInitialIntents, new Intent[] { cameraIntent });

                // Request code 1 marks a video request for OnActivityResult.
                StartActivityForResult(chooserIntent, 1);
            }
        }

        /// <summary>
        /// Handles the answer to the prompt raised in OnCreate. On denial,
        /// UpdateCapturedMediaFile(null, null) still flags the waiting page, so that page is
        /// notified although no file is stored.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            if (requestCode == REQUEST_CAMERA_PERMISSION)
            {
                // Received permission result for camera permission.
                if (grantResults.Length > 0 && grantResults[0] == Permission.Granted)
                {
                    ShowFileChooser();
                }
                else
                {
                    UpdateCapturedMediaFile(null, null);
                    Finish();
                }
            }
        }

        /// <summary>
        /// A non-empty capturedFile means the camera wrote its output there; otherwise the data URI
        /// of the returned intent is the picked gallery item, which is copied into a new temp file.
        /// A result that is neither Ok nor Canceled, or Ok with an unknown request code, stores
        /// nothing and notifies no page before Finish.
        /// </summary>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (requestCode == 0 && resultCode == Result.Ok)
            {
                // The empty temp file from ShowFileChooser only gains bytes when the camera saved
                // into it; a gallery pick leaves it at length 0, so control falls to the data
                // branch.
                if (capturedFile.Length() > 0)
                {
                    // Rotation is fixed before the file is published, because CheckCapturedFile
                    // may replace capturedFile with a new JPEG.
                    CheckCapturedFile();
                    UpdateCapturedMediaFile(AndroidUtils.CAPTURED_IMAGE, capturedFile);
                }
                else if (data != null)
                {
                    //User Selected Gallery image
                    var uri = data.Data;
                    if (uri != null)
                    {
                        // The DisplayName column of the content URI gives the original file name,
                        // whose extension drives the support check and the temp file suffix.
                        ICursor cursor = this.ContentResolver.Query(uri, null, null, null, null);
                        string imageFileName = null;
                        if (cursor != null)
                        {
                            try
                            {
                                int nameIndex = cursor.GetColumnIndex(IOpenableColumns.DisplayName);
                                if (nameIndex >= 0 && cursor.MoveToFirst())
                                {
                                    imageFileName = cursor.GetString(nameIndex);
                                }
                            }
                            finally
                            {
                                cursor.Close();
                            }
                        }

                        //Handle scenarios where user has displayed unsupported file in Gallery. Although app filters out the same.
                        if (!Helper.Instance.IsMediaSupported(System.IO.Path.GetExtension(imageFileName)))
                        {
                            AndroidUtils.DisplayToast(CaptivatePrime.Resources.Strings.FileNotSupported);
                            UpdateCapturedMediaFile(null, null);
                            Finish();
                            return;
                        }

                        // Reassigning capturedFile lets CheckCapturedFile read the copied gallery
                        // image; the copy is registered for deletion on exit.
                        capturedFile = Java.IO.File.CreateTempFile("temp", System.IO.Path.GetExtension(imageFileName));
                        capturedFile.DeleteOnExit();

                        using (var inputStream = ContentResolver.OpenInputStream(uri))
                        using (var outStream = new FileStream(capturedFile.Path, FileMode.Create, FileAccess.Write))
                        {
                            inputStream.CopyTo(outStream);
                        }
                        CheckCapturedFile();
                        UpdateCapturedMediaFile(AndroidUtils.CAPTURED_IMAGE, capturedFile);
                    }
                }
                else
                {
                    // Ok with an empty file and no returned intent: nothing is stored, but the
                    // waiting page is still flagged.
                    UpdateCapturedMediaFile(null, null);
                }
            }
            else if (requestCode == 1 && resultCode == Result.Ok)
            {
                // Video uses the same camera-or-gallery test as images but skips
                // CheckCapturedFile, which decodes its file as a bitmap.
                if (capturedFile.Length() > 0)
                {
                    UpdateCapturedMediaFile(AndroidUtils.CAPTURED_VIDEO, capturedFile);
                }
                else if (data != null)
                {
                    var uri = data.Data;
                    if (uri != null)
                    {
                        ICursor cursor = this.ContentResolver.Query(uri, null, null, null, null);
                        string videoFileName = null;
                        if (cursor != null)
                        {
                            try
                            {
                                int nameIndex = cursor.GetColumnIndex(IOpenableColumns.DisplayName);
                                if (nameIndex >= 0 && cursor.MoveToFirst())
                                {
                                    videoFileName = cursor.GetString(nameIndex);
                                }
                            }
                            finally
                            {
                                cursor.Close();
                            }
                        }

                        //Handle scenarios where user has displayed unsupported file in Gallery. Although app filters out the same.
                        if (!Helper.Instance.IsMediaSupported(System.IO.Path.GetExtension(videoFileName)))
                        {
                            AndroidUtils.DisplayToast(CaptivatePrime.Resources.Strings.FileNotSupported);
                            UpdateCapturedMediaFile(null, null);
                            Finish();
                            return;
                        }

                        try
                        {
                            // The picked video is copied into its own temp file while capturedFile
                            // keeps the empty camera target; any failure while creating or copying
                            // reports no file.
                            Java.IO.File videoFile = Java.IO.File.CreateTempFile("temp", System.IO.Path.GetExtension(videoFileName));
                            videoFile.DeleteOnExit();
                            using (var inputStream = ContentResolver.OpenInputStream(uri))
                            using (var outStream = new FileStream(videoFile.Path, FileMode.Create, FileAccess.Write))
                            {
                                inputStream.CopyTo(outStream);
                            }

                            UpdateCapturedMediaFile(AndroidUtils.CAPTURED_VIDEO, videoFile);
                        }
                        catch (Exception)
                        {
                            UpdateCapturedMediaFile(null, null);
                        }
                    }
                }
                else
                {
                    UpdateCapturedMediaFile(null, null);
                }
            }
            else if (resultCode == Result.Canceled)
            {
                // A cancel from either request still notifies the waiting page, with no file.
                UpdateCapturedMediaFile(null, null);
            }

            // Reached on every path through this method, including unknown request codes and
            // result codes other than Ok or Canceled.
            Finish();
        }

        /// <summary>
        /// Stores the file under key only when both arguments are non-null, then flags the top
        /// modal page and the top navigation page, so pages are notified even when nothing was
        /// stored.
        /// </summary>
        private void UpdateCapturedMediaFile(string key, Java.IO.File capturedfile)
        {
            if (key != null && capturedfile != null)
            {
                Helper.Instance.objectStore[key] = capturedfile;
            }

            CheckModalStack();
            CheckNavigationStack();
        }

        /// <summary>
        /// Only the first matching page type is flagged; any other modal page, or no modal page at
        /// all, leaves everything unchanged.
        /// </summary>
        private void CheckModalStack()
        {
            INavigationService navigationService = Splat.Locator.CurrentMutable.GetService<INavigationService>();
            Page page = navigationService.GetCurrentModalPage();

            if (page == null)
                return;

            if (page is ViewPostPage)
            {
                (page as ViewPostPage).ViewModel.CaptureMedia = true;
                return;
            }

            if (page is ViewRepliesPage)
            {
                (page as ViewRepliesPage).ViewModel.CaptureMedia = true;
                return;
            }

            if (page is CreatePostPage)
            {
                (page as CreatePostPage).ViewModel.CaptureMedia = true;
                return;
            }
        }

        /// <summary>
        /// Runs after CheckModalStack, so a FileUploadPage on the main stack is flagged even when a
        /// modal page was flagged as well.
        /// </summary>
        private void CheckNavigationStack()
        {
            INavigationService navigationService = Splat.Locator.CurrentMutable.GetService<INavigationService>();
            Page page = navigationService.GetCurrentPage();

            if (page == null)
                return;

            if (page is FileUploadPage)
            {
                (page as FileUploadPage).ViewModel.CaptureMedia = true;
                return;
            }

        }

        /// <summary>
        /// Rewrites capturedFile upright according to its EXIF orientation tag. Tag 1, which is
        /// also the default when the tag is missing, and any value other than the three rotations
        /// leave the file untouched. Example: a tag of Rotate90 gives rotate = 90, the bitmap is
        /// turned a quarter turn, the original file is deleted, and a new temp .jpg is written at
        /// quality 95 without the EXIF tag, so it is not rotated twice.
        /// </summary>
        private void CheckCapturedFile()
        {
            if (capturedFile == null)
            {
                return;
            }

            Bitmap bitmap = BitmapFactory.DecodeFile(capturedFile.AbsolutePath);
            ExifInterface exif = new ExifInterface(capturedFile.AbsolutePath);
            int orientation = exif.GetAttributeInt(ExifInterface.TagOrientation, 1);

            int rotate = 0;
            switch (orientation)
            {
                case (int)Android.Media.Orientation.Rotate90:
                    rotate = 90;
                    break;
                case (int)Android.Media.Orientation.Rotate180:
                    rotate = 180;
                    break;
                case (int)Android.Media.Orientation.Rotate270:
                    rotate = 270;
                    break;
            }

            if (rotate != 0)
            {
                Matrix matrix = new Matrix();
                matrix.SetRotate(rotate, bitmap.Width, bitmap.Height);

                // CreateBitmap applies the matrix and returns a bitmap sized to the rotated
                // bounds, so a 4000x3000 input turned 90 degrees becomes 3000x4000; filtering is
                // on to smooth the result.
                Bitmap rotatedBitmap = Bitmap.CreateBitmap(bitmap, 0, 0, bitmap.Width, bitmap.Height, matrix, true);

                capturedFile.Delete();
                capturedFile = Java.IO.File.CreateTempFile("temp", ".jpg");

                using (var fileStream = new FileStream(capturedFile.AbsolutePath, FileMode.Create))
                {
                    rotatedBitmap.Compress(Bitmap.CompressFormat.Jpeg, 95, fileStream);
                }
            }
        }
    }
}
