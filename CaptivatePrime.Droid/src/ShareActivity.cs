/*
 * Receives content shared from other apps through the send action, turns it into either a text
 * string or the path of a local temp copy of the shared file, and relaunches MainActivity with
 * these values as extras. When a navigation service is registered, it then checks in turn the
 * network, authorization, whether social features are on and whether the file type is supported.
 * It shows a toast for the first failed check or opens the share page as a modal.
 */
using System;
using System.IO;
using System.Reactive.Linq;
using Xamarin.Forms;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Database;
using Android.OS;
using CaptivatePrime.ViewModels;
using CaptivatePrime.Utils;
using CaptivatePrime.Services;
using Plugin.DownloadManager;
using AndroidX.Core.Content;
using Splat;

namespace CaptivatePrime.Droid
{
    /// <summary>
    /// The filter accepts send actions for text, image, video, audio and application types; the
    /// activity name given here is what other apps target when sharing.
    /// </summary>
    [Activity(Name = "com.adobe.captivateprime.ShareExtension", Label = "Captivate Prime", Icon = "@drawable/icon", Theme = "@style/Theme.Splash", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    [IntentFilter(new[] { Intent.ActionSend }, Categories = new[] { Intent.CategoryDefault }, DataMimeTypes = new[]
    {
        "text/*",
        "image/*",
        "video/*",
        "audio/*",
        "application/*"
    })]
    public class ShareActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            if (Intent.Action == Intent.ActionSend)
            {
                INavigationService _navService = Splat.Locator.CurrentMutable.GetService<INavigationService>();
                string intentType = Intent.Type;
                string intentInfo = null;
                string intentFileName = null;

                // Text shares carry their content in the extra and skip both the file copy and the
                // later media-type check.
                if (intentType.StartsWith("text/"))
                {
                    //For Text
                    intentInfo = Intent.GetStringExtra(Intent.ExtraText);
                }
                else
                {
                    //For Common Media types
                    if ("com.google.android.inputmethod.latin".Equals(Referrer?.Host) || (Intent.Package != null && Intent.Package.Equals("com.adobe.captivateprime")))
                    {
                        if (_navService != null)
                        {
                            Page page = _navService.GetCurrentPage();
                            Page modalPage = _navService.GetCurrentModalPage();

                            //Display toast for Search Page and Child Pages
                            if ((page != null && page is SearchPage) || (modalPage != null && (modalPage is ViewPostPage || modalPage is ViewRepliesPage || modalPage is CreatePostPage || modalPage is SearchBoardPage)))
                            {
                                Finish();
                                AndroidUtils.DisplayToast(CaptivatePrime.Resources.Strings.ItemNotSupported);
                                return;
                            }
                        }
                    }

                    // The shared stream is read from the first ClipData item only.
                    var clipDataItem = Intent.ClipData.GetItemAt(0);

                    ICursor cursor = this.ContentResolver.Query(clipDataItem.Uri, null, null, null, null);
                    if (cursor != null)
                    {
                        try
                        {
                            // The display name column gives the original file name; if it is
                            // missing, intentFileName stays null and the temp file gets the
                            // default suffix.
                            int nameIndex = cursor.GetColumnIndex("_display_name");
                            if (nameIndex >= 0 && cursor.MoveToFirst())
                            {
                                intentFileName = cursor.GetString(nameIndex);
                            }
                        }
                        finally
                        {
                            cursor.Close();
                        }
                    }


                    var file = Java.IO.File.CreateTempFile("temp", Path.GetExtension(intentFileName));

                    using (var inputStream = ContentResolver.OpenInputStream(clipDataItem.Uri))
                    using (var outStream = new FileStream(file.Path, FileMode.Create, FileAccess.Write))
                    {
                        inputStream.CopyTo(outStream);
                    }

                    // IntentInfo holds the temp copy's path, which is still read after this
                    // activity finishes, so the file is only registered for deletion on exit.
                    intentInfo = file.Path;
                    file.DeleteOnExit();
                }

                //Launch Main Activity
                var intent = new Intent(this, typeof(MainActivity));
                intent.PutExtra("IsShareExtension", true);
                intent.PutExtra("IntentType", intentType);
                intent.PutExtra("IntentInfo", intentInfo);
                intent.PutExtra("IntentFileName", intentFileName);

                // 5.1, 6, 7, 8
                if ((int)Build.VERSION.SdkInt <= 23 || (int)Build.VERSION.SdkInt > 27)
                {
                    intent.SetFlags(ActivityFlags.NewTask);
                }
                StartActivity(intent);

                // With no registered navigation service only MainActivity is started. The checks
                // below run in order, so an offline device sees only the connection toast.
                if (_navService != null)
                {
                    if (!DependencyService.Get<IPlatformServices>().CheckNetworkConnection())
                    {
                        AndroidUtils.DisplayToast(CaptivatePrime.Resources.Strings.InternetTryAgain);
                    }
                    else if (Authorize.Instance.isAuthorized())
                    {
                        //Display toast if Social is disabled
                        if (!Helper.Instance.isSocialEnabled())
                        {
                            AndroidUtils.DisplayToast(CaptivatePrime.Resources.Strings.SocialDisabled);
                        }
                        //Display toast if file type is not supported
                        else if (!intentType.StartsWith("text/") && !Helper.Instance.IsMediaSupported(Path.GetExtension(intentFileName)))
                        {
                            AndroidUtils.DisplayToast(CaptivatePrime.Resources.Strings.FileNotSupported);
                        }
                        else
                        {
                            // Reached only with a network connection, authorization, social
                            // enabled and, for files, a supported extension; unauthorized users
                            // get MainActivity alone, with no toast.
                            _navService.PushModalAsync(new SharePageViewModel(intentType, intentInfo, intentFileName));
                        }
                    }
                }
            }
            // Runs for every action, so a launch with any other action simply closes.
            Finish();
        }
    }
}
